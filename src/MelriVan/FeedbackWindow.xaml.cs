/*
 * Collects a feedback message, tags it with the chosen category and sends it through the gateway
 * from AuthManager. Submission stops early with a red status line if the trimmed text is empty or
 * no user is logged in. While the request runs, SetBusy locks every input. On success it shows a
 * green message, clears the text and closes the window 1.2 seconds later. API errors show their
 * message, or the error code when the message is empty.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App.Models;
using MelriVan.Services;
using MelriVan.Services.Backend;

namespace MelriVan
{
    public partial class FeedbackWindow : Window
    {
        private readonly AuthManager _auth;

        public FeedbackWindow(AuthManager auth)
        {
            _auth = auth;
            InitializeComponent();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            TopmostHelper.SetOwnerTopmost(Owner, this);
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
        private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Counts the raw, untrimmed text against the 500 shown in the label; nothing here limits
        /// the length.
        /// </summary>
        private void ContentBox_TextChanged(object sender, TextChangedEventArgs e)
            => CharCount.Text = $"{ContentBox.Text.Length}/500";

        private async void BtnSubmit_Click(object sender, RoutedEventArgs e)
        {
            // Trimming makes whitespace-only input count as empty.
            var content = ContentBox.Text.Trim();
            if (string.IsNullOrEmpty(content))
            {
                ShowStatus("请填写反馈内容", true);
                return;
            }
            if (_auth == null || !_auth.IsLoggedIn)
            {
                ShowStatus("请先登录后再提交反馈", true);
                return;
            }

            var typeItem = TypeComboBox.SelectedItem as ComboBoxItem;
            // The selected item's text picks the tag. Any other item, or no selection at all,
            // falls through to the "[其他]" tag.
            string typePrefix = typeItem?.Content?.ToString() switch
            {
                "bug反馈"  => "[bug反馈] ",
                "功能建议"  => "[功能建议] ",
                _           => "[其他]  ",
            };
            // For example, choosing "bug反馈" and typing "crash" sends "[bug反馈] crash".
            var finalContent = typePrefix + content;

            SetBusy(true);
            try
            {
                var gw = await _auth.EnsureGatewayAsync();
                await gw.SubmitFeedbackAsync(finalContent);
                ShowStatus("提交成功！感谢你的反馈 ✓", false);
                ContentBox.Clear();
                // The pause keeps the success message on screen for a moment before the window
                // closes.
                await System.Threading.Tasks.Task.Delay(1200);
                Close();
            }
            catch (ObnevelApiException apiEx)
            {
                // An ObnevelApiException with an empty message is shown as its code inside the
                // failure text.
                ShowStatus(string.IsNullOrEmpty(apiEx.Message) ? $"提交失败（{apiEx.Code}）" : apiEx.Message, true);
            }
            catch (Exception ex)
            {
                ShowStatus("提交失败，请稍后重试：" + ex.Message, true);
            }
            finally
            {
                // Runs after every outcome, so a failed send leaves the form editable for another
                // try.
                SetBusy(false);
            }
        }

        private void SetBusy(bool busy)
        {
            ContentBox.IsEnabled   = !busy;
            TypeComboBox.IsEnabled = !busy;
            BtnSubmit.IsEnabled    = !busy;
            BtnCancel.IsEnabled    = !busy;
            BtnSubmit.Content      = busy ? "提交中…" : "提交反馈";
        }

        private void ShowStatus(string msg, bool isError)
        {
            StatusText.Text       = msg;
            // FindResource throws if either brush key is missing, so both brushes must be defined
            // as resources.
            StatusText.Foreground = isError
                ? (System.Windows.Media.Brush)FindResource("REDBrush")
                : (System.Windows.Media.Brush)FindResource("GREENBrush");
            StatusText.Visibility = Visibility.Visible;
        }
    }
}
