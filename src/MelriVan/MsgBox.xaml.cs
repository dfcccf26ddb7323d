/*
 * Builds and shows a borderless modal message dialog whose buttons, icon glyph and default choice
 * come from the standard WPF MessageBoxButton and MessageBoxImage values. Both Show overloads go
 * through ShowCore, which constructs the dialog, sets an owner or centres it on screen, blocks in
 * ShowDialog and returns Result. The constructor fills in the text, icon and buttons, then fixes
 * DefaultResult. Each button stores its MessageBoxResult in Tag, which the Loaded handler uses to
 * find and focus the default button. Result is set only through CloseWith, so it stays None if the
 * window closes any other way.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;

namespace MelriVan;

/// <summary>
/// 统一的自定义消息对话框，取代 WPF 原生 MessageBox。
/// 用法：MsgBox.Show([owner, ]message, title, buttons, image[, okText][, cancelText][, dangerousDefault]) → 返回对应 MessageBoxResult。
/// </summary>
public partial class MsgBox : Window
{
    /// <summary>
    /// Starts as None and only CloseWith changes it, so a title-bar double-click hands the caller
    /// None.
    /// </summary>
    public MessageBoxResult Result { get; private set; } = MessageBoxResult.None;
    private MessageBoxResult DefaultResult { get; }

    private MsgBox(string message, string title, MessageBoxButton buttons, MessageBoxImage image,
        string? okText = null, string? cancelText = null, bool dangerousDefault = false)
    {
        InitializeComponent();

        // A null or empty title falls back to the localized default text.
        TitleText.Text = string.IsNullOrEmpty(title) ? Localization.UiStrings.esi() : title;
        MessageText.Text = message;

        // 图标
        ConfigureIcon(image);

        // 按钮
        ConfigureButtons(buttons, okText, cancelText);

        // 默认按钮：危险操作（删除）产品意图默认取消/否/关闭；其余默认取主操作
        DefaultResult = dangerousDefault ? SafeResult(buttons) : PrimaryResult(buttons);

        // 初始聚焦默认按钮，Enter 触发默认、Esc 触发最安全操作（与 Windows MessageBox 一致）——
        // 避免删除/恢复默认等不可逆操作窗口弹出时聚焦落在「关闭」（MelriVan-416）
        Loaded += (_, _) =>
        {
            // Finds the button whose Tag equals DefaultResult and focuses it. If none matches,
            // nothing is focused; for example, dangerousDefault with OK alone gives Cancel, and
            // that dialog has no Cancel button.
            foreach (var child in ButtonPanel.Children)
            {
                if (child is Button b && b.Tag is MessageBoxResult r && r == DefaultResult)
                {
                    b.Focus();
                    return;
                }
            }
        };
        // Handled on the window itself: Enter closes with DefaultResult and Escape with
        // CancelResult. For YesNo with dangerousDefault both keys yield No; without it, Enter
        // yields Yes and Escape yields No.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) CloseWith(DefaultResult);
            else if (e.Key == Key.Escape) CloseWith(CancelResult(buttons));
        };
    }

    private void ConfigureIcon(MessageBoxImage image)
    {
        // Only Question and Information use this brush; Warning and Error share one geometry but
        // use different stroke brushes.
        var primary = (Brush)FindResource(Localization.UiStrings.eel());
        switch (image)
        {
            case MessageBoxImage.Warning:
                IconGlyph.Data = (Geometry)FindResource(Localization.UiStrings.ewx());
                IconGlyph.Stroke = (Brush)FindResource(Localization.UiStrings.ewy());
                break;
            case MessageBoxImage.Error:
                IconGlyph.Data = (Geometry)FindResource(Localization.UiStrings.ewx());
                IconGlyph.Stroke = (Brush)FindResource(Localization.UiStrings.edq());
                break;
            case MessageBoxImage.Question:
                IconGlyph.Data = (Geometry)FindResource(Localization.UiStrings.ewz());
                IconGlyph.Stroke = primary;
                break;
            // Besides Information, this also covers None, which is the default image in Show.
            default: // Information
                IconGlyph.Data = (Geometry)FindResource(Localization.UiStrings.exa());
                IconGlyph.Stroke = primary;
                break;
        }
    }

    private void ConfigureButtons(MessageBoxButton buttons, string? okText, string? cancelText)
    {
        // Buttons are appended to ButtonPanel with the secondary ones first and the primary one
        // last; an unrecognised value adds no buttons.
        switch (buttons)
        {
            case MessageBoxButton.OK:
                AddButton(okText ?? Localization.UiStrings.exb(), MessageBoxResult.OK, primary: true);
                break;
            case MessageBoxButton.OKCancel:
                AddButton(cancelText ?? Localization.UiStrings.edv(), MessageBoxResult.Cancel, primary: false);
                AddButton(okText ?? Localization.UiStrings.exb(), MessageBoxResult.OK, primary: true);
                break;
            case MessageBoxButton.YesNo:
                AddButton(cancelText ?? Localization.UiStrings.eoy(), MessageBoxResult.No, primary: false);
                AddButton(okText ?? Localization.UiStrings.eoz(), MessageBoxResult.Yes, primary: true);
                break;
            // okText relabels Yes and cancelText relabels Cancel; the No button always keeps its
            // localized text.
            case MessageBoxButton.YesNoCancel:
                AddButton(cancelText ?? Localization.UiStrings.edv(), MessageBoxResult.Cancel, primary: false);
                AddButton(Localization.UiStrings.eoy(), MessageBoxResult.No, primary: false);
                AddButton(okText ?? Localization.UiStrings.eoz(), MessageBoxResult.Yes, primary: true);
                break;
        }
    }

    private static MessageBoxResult PrimaryResult(MessageBoxButton buttons) => buttons switch
    {
        MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel => MessageBoxResult.Yes,
        _ => MessageBoxResult.OK
    };
    private static MessageBoxResult SafeResult(MessageBoxButton buttons) => buttons switch
    {
        MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel => MessageBoxResult.No,
        _ => MessageBoxResult.Cancel
    };
    /// <summary>
    /// Result for Escape: OK for an OK-only dialog, Cancel where a Cancel button exists, and No for
    /// YesNo.
    /// </summary>
    private static MessageBoxResult CancelResult(MessageBoxButton buttons) => buttons switch
    {
        MessageBoxButton.OK => MessageBoxResult.OK,
        MessageBoxButton.OKCancel or MessageBoxButton.YesNoCancel => MessageBoxResult.Cancel,
        MessageBoxButton.YesNo => MessageBoxResult.No,
        _ => MessageBoxResult.Cancel
    };

    /// <summary>
    /// The Tag is what the Loaded focus lookup matches, and the left margin of 8 spaces this button
    /// from the one before it.
    /// </summary>
    private void AddButton(string text, MessageBoxResult r, bool primary)
    {
        var btn = new Button
        {
            Content = text,
            Style = (Style)FindResource(primary ? Localization.UiStrings.edy() : Localization.UiStrings.edw()),
            MinWidth = 72,
            Height = 30,
            Margin = new Thickness(8, 0, 0, 0),
            Tag = r
        };
        btn.Click += (_, _) => CloseWith(r);
        ButtonPanel.Children.Add(btn);
    }

    private void CloseWith(MessageBoxResult r)
    {
        Result = r;
        Close();
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // A double-click closes without recording a result; a single press starts a window drag.
        if (e.ClickCount == 2) { Close(); return; }
        DragMove();
    }

    /// <summary>
    /// Reports Cancel even for dialogs that have no Cancel button.
    /// </summary>
    private void BtnClose_Click(object sender, RoutedEventArgs e) => CloseWith(MessageBoxResult.Cancel);

    /// <summary>同步弹出模态对话框；caption 不传则「提示」</summary>
    public static MessageBoxResult Show(string message, string title = "提示",
        MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None,
        string? okText = null, string? cancelText = null, bool dangerousDefault = false)
        => ShowCore(null, message, title, buttons, image, okText, cancelText, dangerousDefault);

    /// <summary>带 owner 变体：owner（未传则主窗）可见时作为 Owner，否则屏幕居中</summary>
    public static MessageBoxResult Show(Window? owner, string message, string title = "提示",
        MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None,
        string? okText = null, string? cancelText = null, bool dangerousDefault = false)
        => ShowCore(owner, message, title, buttons, image, okText, cancelText, dangerousDefault);

    private static MessageBoxResult ShowCore(Window? owner, string message, string title,
        MessageBoxButton buttons, MessageBoxImage image,
        string? okText, string? cancelText, bool dangerousDefault)
    {
        var dlg = new MsgBox(message, title, buttons, image, okText, cancelText, dangerousDefault);

        // A null owner falls back to the application's main window; a missing or hidden window
        // leads to screen centring instead of ownership.
        var resolvedOwner = owner ?? Application.Current?.MainWindow;
        if (resolvedOwner is { Visibility: Visibility.Visible } ownerVisible)
            dlg.Owner = ownerVisible;
        else
            dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Blocks until the dialog closes, then returns what CloseWith stored, or None.
        dlg.ShowDialog();
        return dlg.Result;
    }

}
