/*
 * Shows a captcha challenge fetched from the backend through AuthManager for a given scene, lets
 * the user solve it, and returns the result through DialogResult, CaptchaId and CaptchaAnswer.
 * Loading runs when the window loads and on refresh. Each load replaces _challenge and shows one
 * of three panels: typed characters, ordered clicks on words, or a dragged tile. Click points and
 * the tile position are kept in bitmap pixel coordinates and turned into a comma-separated answer
 * on confirm. A NoCaptcha challenge closes the window at once with an empty answer, and busy and
 * error texts share one element, told apart by colour.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelriVan.Services.Backend;

namespace MelriVan;

public partial class CaptchaWindow : Window
{
    /// <summary>
    /// Starts as a blank challenge (no type, NoCaptcha false) so the members that read it have an
    /// object before the first load finishes; Confirm on it shows an error instead of accepting.
    /// </summary>
    private CastCaptchaChallenge _challenge = new();
    /// <summary>
    /// Clicks on the click-word image in the order made, already converted to bitmap pixels and
    /// rounded; index i pairs with Texts[i].
    /// </summary>
    private readonly List<Point> _clickPoints = [];
    private readonly AuthManager _auth;
    private readonly string _scene;

    // drag state
    private Point _dragStart;
    private double _tileStartX;
    private double _tileStartY;
    private bool _dragging;

    /// <summary>
    /// Read by the caller together with CaptchaAnswer once the dialog returns true; it follows the
    /// latest loaded challenge, so a refresh changes it.
    /// </summary>
    public string CaptchaId => _challenge.CaptchaId;
    public string CaptchaAnswer { get; private set; } = "";

    public CaptchaWindow(AuthManager auth, string scene)
    {
        _auth = auth;
        _scene = scene;
        InitializeComponent();
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // A double click closes without setting DialogResult, so ShowDialog reports false.
        if (e.ClickCount == 2) { Close(); return; }
        DragMove();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private async void Window_Loaded(object sender, RoutedEventArgs e) => await LoadChallengeAsync();

    private async Task LoadChallengeAsync()
    {
        // SetError(null) only hides a gray message; any red error left from an earlier attempt is
        // overwritten by the busy text set next.
        SetError(null);
        ShowBusy("加载验证码…");

        try
        {
            // If this throws, the assignment never happens and the previous challenge stays in
            // _challenge.
            _challenge = await _auth.GetCaptchaAsync(_scene);
        }
        catch (ObnevelApiException ex)
        {
            ShowBusy(null);
            // Uses the server's message when there is one, else falls back to showing the error
            // code.
            SetError(string.IsNullOrEmpty(ex.Message) ? $"加载失败（{ex.Code}）" : ex.Message);
            return;
        }
        catch (Exception ex)
        {
            ShowBusy(null);
            SetError("网络异常：" + ex.Message);
            return;
        }

        ShowBusy(null);

        // No challenge is required, so close at once as a success with an empty answer.
        if (_challenge.NoCaptcha)
        {
            CaptchaAnswer = "";
            DialogResult = true;
            Close();
            return;
        }

        try
        {
            if (_challenge.IsImageInput)
            {
                ImagePanel.Visibility = Visibility.Visible;
                ClickWordPanel.Visibility = Visibility.Collapsed;
                DragPanel.Visibility = Visibility.Collapsed;
                // Decoding errors, such as an invalid base64 string, land in the catch at the end
                // and are shown as a load failure.
                ImageBox.Source = DecodeBase64Image(_challenge.Image);
                TipText.Text = "请输入图片上的字符";
            }
            else if (_challenge.IsClickWord)
            {
                ImagePanel.Visibility = Visibility.Collapsed;
                ClickWordPanel.Visibility = Visibility.Visible;
                DragPanel.Visibility = Visibility.Collapsed;
                // A fresh click-word challenge starts with no points; UpdateClickSeqText also
                // redraws the word bar.
                _clickPoints.Clear();
                UpdateClickSeqText();
                ClickWordBox.Source = DecodeBase64Image(_challenge.Image);
                TipText.Text = "请点击图中文字";
            }
            else if (_challenge.IsDrag)
            {
                ImagePanel.Visibility = Visibility.Collapsed;
                ClickWordPanel.Visibility = Visibility.Collapsed;
                DragPanel.Visibility = Visibility.Visible;

                DragMaster.Source = DecodeBase64Image(_challenge.MasterImage);
                DragTile.Source = DecodeBase64Image(_challenge.TileImage);
                // Put the tile back at the top-left corner, which is also the lower bound of the
                // drag.
                Canvas.SetLeft(DragTile, 0);
                Canvas.SetTop(DragTile, 0);

                var masterBmp = DragMaster.Source as BitmapSource;
                // The canvas takes the master image's pixel size, so canvas coordinates equal
                // image pixels and the tile position can be sent unscaled; 300 by 200 is used when
                // the image did not decode to a bitmap.
                DragCanvas.Width = masterBmp?.PixelWidth ?? 300;
                DragCanvas.Height = masterBmp?.PixelHeight ?? 200;

                // NaN lets the tile size itself from its image when the challenge gives no
                // positive size.
                DragTile.Width = _challenge.TileWidth > 0 ? _challenge.TileWidth : double.NaN;
                DragTile.Height = _challenge.TileHeight > 0 ? _challenge.TileHeight : double.NaN;

                // The tile starts at the left edge and cannot go below 0, so every drag type is a
                // drag to the right.
                TipText.Text = "向右拖动滑块完成验证";
            }
        }
        catch (Exception ex) { SetError($"验证码加载失败：{ex.Message}"); }
    }

    private static BitmapSource DecodeBase64Image(string base64)
    {
        // A missing image yields null, which leaves the target Image empty.
        if (string.IsNullOrEmpty(base64)) return null;

        // A data URI such as "data:image/png;base64,<payload>" is cut after its first comma so
        // only the payload is decoded; plain base64 passes through unchanged.
        int comma = base64.IndexOf(',');
        if (base64.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma >= 0)
            base64 = base64[(comma + 1)..];

        var bytes = Convert.FromBase64String(base64);
        var bitmap = new BitmapImage();
        using var ms = new MemoryStream(bytes);
        bitmap.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the MemoryStream can be disposed when
        // the method returns; Freeze makes the bitmap read-only and usable from other threads.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = ms;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    private static Point ToPixelCoord(Image img, Point rel, BitmapSource bmp)
    {
        // Without a bitmap, or with a zero pixel width, the position is returned unscaled.
        if (bmp == null || bmp.PixelWidth == 0) return rel;
        // Scales from displayed size to source pixels: a 400-pixel-wide image shown 200 wide gives
        // scaleX 2, so a click at X 50 becomes 100. Results are clamped at 0 from below only.
        double scaleX = bmp.PixelWidth / img.ActualWidth;
        double scaleY = bmp.PixelHeight / img.ActualHeight;
        return new Point(Math.Max(0, rel.X * scaleX), Math.Max(0, rel.Y * scaleY));
    }

    private void ChallengeImage_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Image img) return;
        var bmp = img.Source as BitmapSource;

        if (_challenge.IsClickWord && bmp != null)
        {
            // Once every listed word is chosen, further clicks add nothing to the answer.
            if (_challenge.Texts.Count > 0 && _clickPoints.Count >= _challenge.Texts.Count) return;
            var pos = e.GetPosition(img);
            var pixel = ToPixelCoord(img, pos, bmp);
            // Rounded here, so the integer cast in BtnConfirm_Click is exact.
            _clickPoints.Add(new Point(Math.Round(pixel.X), Math.Round(pixel.Y)));
            UpdateClickSeqText();
        }
        else if (_challenge.IsImageInput)
        {
            // Clicking the character image fetches a new challenge, acting as a refresh.
            _ = LoadChallengeAsync();
        }
    }

    private void UpdateClickSeqText()
    {
        // One click per listed text; DotSize is a dot diameter in pixels, not a count.
        int required = _challenge.Texts.Count;
        // Shows progress while listed words remain; otherwise any click yields the completion
        // text, and no clicks yield an empty line.
        ClickWordSeqText.Text = required > 0 && _clickPoints.Count < required
            ? $"请按顺序点击 {required} 个文字（已选 {_clickPoints.Count}/{required}）"
            : _clickPoints.Count > 0 ? "已选择所有文字" : "";

        BuildClickWordTexts();
    }

    private void BuildClickWordTexts()
    {
        // Rebuilds the whole bar on each call: clicked words are struck through, the next is bold
        // in the brand colour, and later ones are greyed. With three words and one click, word 1
        // is struck, word 2 bold and word 3 grey.
        var texts = _challenge.Texts;
        ClickWordTextsBar.Visibility = texts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (texts.Count == 0) return;

        var app = Application.Current;
        // FindResource throws if a key is missing from the application resources.
        var textPrimary = (Brush)app.FindResource("TextPrimary");
        var brandPrimary = (Brush)app.FindResource("BrandPrimary");
        var textDisabled = (Brush)app.FindResource("TextDisabled");

        ClickWordTextsText.Inlines.Clear();
        ClickWordTextsText.Inlines.Add(new Run("依次点击: ") { FontSize = 11, Foreground = textPrimary });

        for (int i = 0; i < texts.Count; i++)
        {
            var run = new Run($"{i + 1}.「{texts[i]}」") { FontSize = 15 };
            if (i < _clickPoints.Count)
            {
                run.TextDecorations = TextDecorations.Strikethrough;
                run.Foreground = textPrimary;
            }
            else if (i == _clickPoints.Count)
            {
                run.FontWeight = FontWeights.Bold;
                run.Foreground = brandPrimary;
            }
            else
            {
                run.Foreground = textDisabled;
            }
            ClickWordTextsText.Inlines.Add(run);

            if (i < texts.Count - 1)
                ClickWordTextsText.Inlines.Add(new Run("   ") { FontSize = 11 });
        }
    }

    private void DragTile_Down(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Image img) return;
        _dragging = true;
        // The pointer start is taken in canvas coordinates, as in DragTile_Move, so the offset
        // stays right while the tile moves under the pointer.
        _dragStart = e.GetPosition(DragCanvas);
        _tileStartX = Canvas.GetLeft(img);
        _tileStartY = Canvas.GetTop(img);
        // Capture keeps Move and Up events coming to the tile when the pointer leaves it mid-drag.
        img.CaptureMouse();
        e.Handled = true;
    }

    private void DragTile_Move(object sender, MouseEventArgs e)
    {
        if (!_dragging || sender is not Image img) return;

        var pos = e.GetPosition(DragCanvas);
        // Clamped so the tile stays inside the canvas: with a canvas 300 wide and a tile 60 wide,
        // X stays within 0 to 240; an unmeasured tile (ActualWidth 0) is bounded by the full
        // canvas width.
        double newX = Math.Max(0, Math.Min(_tileStartX + pos.X - _dragStart.X, DragCanvas.Width - (img.ActualWidth > 0 ? img.ActualWidth : 0)));
        double newY = Math.Max(0, Math.Min(_tileStartY + pos.Y - _dragStart.Y, DragCanvas.Height - (img.ActualHeight > 0 ? img.ActualHeight : 0)));

        Canvas.SetLeft(img, newX);
        Canvas.SetTop(img, newY);
        e.Handled = true;
    }

    private void DragTile_Up(object sender, MouseEventArgs e)
    {
        // Ignores releases that were not preceded by a press on the tile.
        if (!_dragging) return;
        _dragging = false;
        (sender as Image)?.ReleaseMouseCapture();
    }

    /// <summary>
    /// Fire-and-forget; LoadChallengeAsync catches the load and display failures it meets and shows
    /// them itself.
    /// </summary>
    private void BtnRefresh_Click(object sender, RoutedEventArgs e) => _ = LoadChallengeAsync();

    private void BtnConfirm_Click(object sender, RoutedEventArgs e)
    {
        // A NoCaptcha challenge needs no answer; CaptchaAnswer keeps its current value.
        if (_challenge.NoCaptcha)
        {
            DialogResult = true;
            Close();
            return;
        }

        if (_challenge.IsImageInput)
        {
            var input = ImageAnswerBox.Text.Trim();
            if (string.IsNullOrEmpty(input)) { SetError("请输入验证码"); return; }
            CaptchaAnswer = input;
        }
        else if (_challenge.IsClickWord)
        {
            if (_clickPoints.Count == 0) { SetError("请先点击文字"); return; }
            // Flattens the points into x,y pairs in click order: clicks at (12,34) and (56,78)
            // give "12,34,56,78". Fewer clicks than listed words are still accepted.
            CaptchaAnswer = string.Join(",", _clickPoints.Select(p => $"{(int)p.X},{(int)p.Y}"));
        }
        else if (_challenge.IsDrag)
        {
            double left = Canvas.GetLeft(DragTile);
            double top = Canvas.GetTop(DragTile);
            // The tile's offset from the canvas origin, in master-image pixels; a tile dropped at
            // 187.6 without moving down gives "188,0".
            CaptchaAnswer = $"{Math.Round(left)},{Math.Round(top)}";
        }
        else
        {
            // The blank starting challenge, or any type the three branches do not match, ends here
            // and the window stays open.
            SetError($"不支持的验证码类型: {_challenge.Type}");
            return;
        }

        DialogResult = true;
        Close();
    }

    private void ShowBusy(string? msg)
    {
        if (msg == null)
        {
            // Hiding only a gray message means ShowBusy(null) leaves a red error visible.
            if (ErrorText.Foreground == Brushes.Gray)
                ErrorText.Visibility = Visibility.Collapsed;
        }
        else
        {
            ErrorText.Text = msg;
            ErrorText.Foreground = Brushes.Gray;
            ErrorText.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Shares ErrorText with ShowBusy, with red marking an error; the null case behaves like
    /// ShowBusy(null) and hides only a gray busy text.
    /// </summary>
    private void SetError(string? msg)
    {
        if (msg == null)
        {
            if (ErrorText.Foreground == Brushes.Gray)
                ErrorText.Visibility = Visibility.Collapsed;
        }
        else
        {
            ErrorText.Text = msg;
            ErrorText.Foreground = Brushes.Red;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
