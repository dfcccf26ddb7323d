/*
 * A dialog that reports which guide step the user picked. Each guide button carries its step
 * number in Tag. A valid number is stored in SelectedStep, and the dialog then ends with
 * DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelriVan
{
    public partial class GuideSelectWindow : Window
    {
        /// <summary>
        /// Stays -1 when the window closes without a valid choice.
        /// </summary>
        public int SelectedStep { get; private set; } = -1;

        public GuideSelectWindow()
        {
            InitializeComponent();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2) Close();
            else DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            // Opens help as a separate window owned by this one, not as a modal dialog.
            new HelpWindow(null) { Owner = this }.Show();
        }

        private void OpenGuide(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement button && button.Tag != null)
            {
                // Tag may be an int or a numeric string, so "3" gives 3; anything else gives -1
                // and the click is ignored.
                int step = button.Tag is int tagInt ? tagInt
                         : (button.Tag is string tagStr && int.TryParse(tagStr, out var parsed)) ? parsed
                         : -1;

                if (step >= 0)
                {
                    SelectedStep = step;
                    DialogResult = true;
                    Close();
                }
            }
        }
    }
}
