using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Localization;
using MelriVan.Services;
using MelriVan.Services.Backend;

namespace MelriVan;

/// <summary>
/// 登录窗口：手机号 + 密码；网关要求时弹图形验证码后重试；勾选「记住密码」时存入 RememberStore
/// 供下次启动自动登录。可转到注册与找回密码。
/// </summary>
public partial class LoginWindow : Window
{
    private readonly AuthManager _auth;
    private bool _busy;

    public LoginWindow(AuthManager auth, AppConfig config)
    {
        _auth = auth;
        InitializeComponent();
        var remembered = RememberStore.Load();
        if (remembered != null)
        {
            PhoneBox.Text = remembered.Phone;
            PasswordBox.Password = remembered.Password;
            RememberBox.IsChecked = true;
        }
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && !_busy) { e.Handled = true; BtnLogin_Click(this, e); }
        };
        Loaded += (_, _) => { if (PhoneBox.Text.Length == 0) PhoneBox.Focus(); else PasswordBox.Focus(); };
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e) => DragMove();

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void Phone_PreviewTextInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(char.IsDigit);

    private async void BtnLogin_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var phone = PhoneBox.Text.Trim();
        var password = PasswordBox.Password;
        if (!RegisterWindow.IsValidCnMobile(phone)) { ShowError("手机号格式不正确，应为 11 位 1 开头的手机号"); return; }
        if (string.IsNullOrEmpty(password)) { ShowError("请输入密码"); return; }

        SetBusy(true, "正在登录…");
        try
        {
            try
            {
                await _auth.LoginAsync(phone, password, UiStrings.ecf(), UiStrings.ecf());
            }
            catch (ObnevelApiException ex) when (ex.NeedCaptcha)
            {
                // 网关要求验证码：解出后带着验证码再登录一次
                SetBusy(false);
                var win = new CaptchaWindow(_auth, UiStrings.hjo()) { Owner = this };
                if (win.ShowDialog() != true) { ShowError(UiStrings.hqj()); return; }
                SetBusy(true, "正在登录…");
                await _auth.LoginAsync(phone, password, win.CaptchaId, win.CaptchaAnswer);
            }

            if (RememberBox.IsChecked == true) RememberStore.Save(phone, password);
            else RememberStore.Clear();
            DialogResult = true;
            Close();
        }
        catch (ObnevelApiException ex) when (ex.Banned)
        {
            ShowError(string.IsNullOrEmpty(ex.BanReason) ? "账号已被封禁" : "账号已被封禁：" + ex.BanReason);
        }
        catch (ObnevelApiException ex)
        {
            ShowError(string.IsNullOrEmpty(ex.Message) ? $"登录失败（{ex.Code}）" : ex.Message);
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn("[登录] 失败：" + ex.Message);
            ShowError("网络错误：" + ex.Message);
        }
        finally { SetBusy(false); }
    }

    private void BtnRegister_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var win = new RegisterWindow(_auth) { Owner = this };
        // 注册成功后注册窗已自动登录，登录窗随之关闭
        if (win.ShowDialog() == true && _auth.IsLoggedIn)
        {
            DialogResult = true;
            Close();
        }
    }

    private void BtnForgot_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var win = new PasswordRecoveryWindow(_auth) { Owner = this };
        if (win.ShowDialog() == true)
        {
            // 密码已重置，清掉旧密码等用户用新密码登录
            PasswordBox.Clear();
            PasswordBox.Focus();
        }
    }

    private void SetBusy(bool busy, string status = "")
    {
        _busy = busy;
        PhoneBox.IsEnabled = !busy;
        PasswordBox.IsEnabled = !busy;
        RememberBox.IsEnabled = !busy;
        BtnLogin.IsEnabled = !busy;
        if (busy) { ErrorText.Text = status; ErrorText.Foreground = Brushes.Gray; ErrorText.Visibility = Visibility.Visible; }
    }

    private void ShowError(string msg)
    {
        ErrorText.Text = msg; ErrorText.Foreground = Brushes.Red; ErrorText.Visibility = Visibility.Visible;
    }
}
