/*
 * Drives a window that either resets a forgotten password through an SMS code sent to a phone
 * number, or changes the password of the logged-in account. The mode is fixed once in the
 * constructor and picks which panel is shown and which branch of the submit handler runs. In
 * recovery mode the user first requests a code, which may require a captcha dialog and then starts
 * a 60-second resend countdown, and then submits the code with the new password. Both handlers
 * share one busy flag and one message line, which SetBusy, ShowStatus and ShowError keep in step.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MelriVan.Services;
using MelriVan.Services.Backend;

namespace MelriVan;

public partial class PasswordRecoveryWindow : Window
{
    private const int SmsResendSeconds = 60;

    private readonly AuthManager _auth;
    /// <summary>
    /// Set once in the constructor; the recovery panel stays visible unless this is true.
    /// </summary>
    private readonly bool _isChangeMode;
    private bool _busy;
    /// <summary>
    /// Non-null exactly while a resend countdown runs, so the send handler and UpdateSmsButton use
    /// it as the "countdown active" test.
    /// </summary>
    private DispatcherTimer? _smsTimer;
    private int _smsCountdown;

    public PasswordRecoveryWindow(AuthManager auth, string? prefillAccount = null)
    {
        _auth = auth;
        // Change mode needs both a non-empty account and a logged-in session; with only one of
        // them the window falls back to phone recovery.
        _isChangeMode = !string.IsNullOrEmpty(prefillAccount) && auth.IsLoggedIn;
        InitializeComponent();

        if (_isChangeMode)
        {
            TitleText.Text = "修改密码";
            RecoveryPanel.Visibility = Visibility.Collapsed;
            ChangePanel.Visibility = Visibility.Visible;
        }

        // Enter submits from any focused control unless a request is in flight; marking it handled
        // keeps the focused control from also acting on the key.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter && !_busy)
            {
                e.Handled = true;
                BtnSubmit_Click(this, e);
            }
        };

        // Stopping the timer on close keeps ticks from updating the buttons of a closed window.
        Closed += (_, _) => _smsTimer?.Stop();
    }

    private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double click on the title bar closes the window; a single press starts dragging it.
        if (e.ClickCount == 2) { Close(); return; }
        DragMove();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

    private void Phone_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(char.IsDigit);

    /// <summary>
    /// Only string data made entirely of digits may be pasted; any other data format is refused.
    /// </summary>
    private void Phone_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject.GetDataPresent(typeof(string)))
        {
            var text = (string)e.DataObject.GetData(typeof(string))!;
            if (!text.All(char.IsDigit)) e.CancelCommand();
        }
        else
        {
            e.CancelCommand();
        }
    }

    private async void BtnSendSms_Click(object sender, RoutedEventArgs e)
    {
        // A running countdown blocks another request as well as an in-flight one.
        if (_busy || _smsTimer != null) return;

        var phone = PhoneBox.Text.Trim();
        if (!RegisterWindow.IsValidCnMobile(phone))
        {
            ShowError(/*手机号格式不正确，应为 11 位 1 开头的手机号*/"手机号格式不正确，应为 11 位 1 开头的手机号");
            return;
        }

        SetBusy(true, /*获取验证码...*/"获取验证码...");
        try
        {
            // 免验证码时直接继续；否则弹出验证码窗口，把 captchaId 与答案一并提交。
            var challenge = await _auth.GetCaptchaAsync(CaptchaScene.ForgotPwdChallenge);
            var captchaId = "";
            var captchaAnswer = "";
            if (!challenge.NoCaptcha)
            {
                // Busy is cleared while the captcha dialog is open; if the user cancels, the
                // finally block sees the flag already false and does nothing.
                SetBusy(false);
                var captchaWindow = new CaptchaWindow(_auth, CaptchaScene.ForgotPwdChallenge) { Owner = this };
                if (captchaWindow.ShowDialog() != true)
                {
                    ShowError(/*需要完成验证码验证才能继续*/"需要完成验证码验证才能继续");
                    return;
                }
                captchaId = captchaWindow.CaptchaId;
                captchaAnswer = captchaWindow.CaptchaAnswer;
                SetBusy(true, /*获取验证码...*/"获取验证码...");
            }

            await _auth.ForgotPwdCheckAsync(phone, captchaId, captchaAnswer);
            // The countdown starts only after the server accepted the request, so a failed request
            // leaves the button ready to try again.
            StartSmsCountdown();
            SetBusy(false);
            // The status is shown after busy is cleared, because clearing busy hides any gray text
            // that is on the line.
            ShowStatus(/*验证码已发送至你的手机，请注意查收*/"验证码已发送至你的手机，请注意查收");
        }
        catch (ObnevelApiException exc)
        {
            // Prefers the server's message and falls back to text carrying the error code.
            ShowError(!string.IsNullOrEmpty(exc.Message) ? exc.Message : $"获取验证码失败（{exc.Code}）");
        }
        catch (Exception exc)
        {
            ShowError(/*网络错误：*/"网络错误：" + exc.Message);
        }
        finally
        {
            if (_busy) SetBusy(false);
        }
    }

    /// <summary>
    /// Checks run in order (non-empty, at least 6 characters, matching confirmation, then the
    /// mode-specific fields), and the first failure stops the handler before any request is sent.
    /// </summary>
    private async void BtnSubmit_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        var newPwd = NewPasswordBox.Password;
        var confirm = ConfirmPasswordBox.Password;
        if (string.IsNullOrEmpty(newPwd))
        {
            ShowError(/*请输入新密码*/"请输入新密码"); return;
        }
        if (newPwd.Length < 6)
        {
            ShowError(/*新密码至少 6 个字符*/"新密码至少 6 个字符"); return;
        }
        if (newPwd != confirm)
        {
            ShowError(/*两次输入的新密码不一致*/"两次输入的新密码不一致"); return;
        }

        if (_isChangeMode)
        {
            var oldPwd = OldPasswordBox.Password;
            if (string.IsNullOrEmpty(oldPwd))
            {
                ShowError(/*请输入当前密码*/"请输入当前密码"); return;
            }
            // In change mode the new password must differ from the current one.
            if (newPwd == oldPwd)
            {
                ShowError(/*新密码不能与当前密码相同*/"新密码不能与当前密码相同"); return;
            }

            SetBusy(true, /*提交中...*/"提交中...");
            try
            {
                // Change mode goes through the gateway of the logged-in session, while recovery
                // mode calls the auth manager directly with the phone number.
                var gw = await _auth.EnsureGatewayAsync();
                await gw.ChangePwdAsync(oldPwd, newPwd);
                // 改密成功后顺手把记住的密码同步掉，免得下次自动登录用旧密码失败
                RememberStore.UpdatePasswordIfRemembered(_auth.Username, newPwd);
                MsgBox.Show(this, /*密码修改成功*/"密码修改成功", /*修改密码*/"修改密码", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
            catch (ObnevelApiException exc)
            {
                ShowError(!string.IsNullOrEmpty(exc.Message) ? exc.Message : $"操作失败（{exc.Code}）");
            }
            catch (Exception exc)
            {
                ShowError(/*网络错误：*/"网络错误：" + exc.Message);
            }
            finally { SetBusy(false); }
        }
        else
        {
            var phone = PhoneBox.Text.Trim();
            if (!RegisterWindow.IsValidCnMobile(phone))
            {
                ShowError(/*手机号格式不正确，应为 11 位 1 开头的手机号*/"手机号格式不正确，应为 11 位 1 开头的手机号"); return;
            }
            var smsCode = SmsCodeBox.Text.Trim();
            // The code must be exactly six digits: "123456" passes, while "12345" or "12a456"
            // fail.
            if (smsCode.Length != 6 || !smsCode.All(char.IsDigit))
            {
                ShowError(/*请输入 6 位数字验证码*/"请输入 6 位数字验证码"); return;
            }

            SetBusy(true, /*提交中...*/"提交中...");
            try
            {
                await _auth.ForgotPwdResetAsync(phone, smsCode, newPwd);
                RememberStore.UpdatePasswordIfRemembered(phone, newPwd);
                MsgBox.Show(this, /*密码修改成功，请使用新密码登录*/"密码修改成功，请使用新密码登录", /*找回密码*/"找回密码", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
            catch (ObnevelApiException exc)
            {
                ShowError(!string.IsNullOrEmpty(exc.Message) ? exc.Message : $"操作失败（{exc.Code}）");
            }
            catch (Exception exc)
            {
                ShowError(/*网络错误：*/"网络错误：" + exc.Message);
            }
            finally { SetBusy(false); }
        }
    }

    /// <summary>
    /// With 60 seconds the button shows "60s". Each tick lowers the count first, so the 59th tick
    /// shows "1s" and the 60th reaches 0 and resets the button.
    /// </summary>
    private void StartSmsCountdown()
    {
        _smsCountdown = SmsResendSeconds;
        UpdateSmsButton();
        _smsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _smsTimer.Tick += (_, _) =>
        {
            if (_smsCountdown > 0) _smsCountdown--;
            if (_smsCountdown <= 0) { ResetSmsCountdown(); return; }
            UpdateSmsButton();
        };
        _smsTimer.Start();
    }

    /// <summary>
    /// Clearing the timer before UpdateSmsButton is what returns the button to its normal text.
    /// </summary>
    private void ResetSmsCountdown()
    {
        _smsTimer?.Stop();
        _smsTimer = null;
        _smsCountdown = 0;
        UpdateSmsButton();
    }

    /// <summary>
    /// While counting down the button is always disabled; otherwise it follows the busy flag.
    /// </summary>
    private void UpdateSmsButton()
    {
        if (_smsTimer != null)
        {
            BtnSendSms.IsEnabled = false;
            BtnSendSms.Content = $"{_smsCountdown}s";
        }
        else
        {
            BtnSendSms.IsEnabled = !_busy;
            BtnSendSms.Content = /*获取验证码*/"获取验证码";
        }
    }

    /// <summary>
    /// Busy mode locks every input and refreshes the SMS button, and the status text is shown in
    /// gray.
    /// </summary>
    private void SetBusy(bool busy, string status = "")
    {
        _busy = busy;
        PhoneBox.IsEnabled = !busy;
        SmsCodeBox.IsEnabled = !busy;
        OldPasswordBox.IsEnabled = !busy;
        NewPasswordBox.IsEnabled = !busy;
        ConfirmPasswordBox.IsEnabled = !busy;
        SubmitBtn.IsEnabled = !busy;
        UpdateSmsButton();

        if (busy)
        {
            ErrorText.Text = status;
            ErrorText.Foreground = System.Windows.Media.Brushes.Gray;
            ErrorText.Visibility = Visibility.Visible;
        }
        else
        {
            // On leaving busy, only empty or gray status text is hidden, so a red error from
            // ShowError stays visible.
            if (string.IsNullOrEmpty(ErrorText.Text) || ErrorText.Foreground == System.Windows.Media.Brushes.Gray)
                ErrorText.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowStatus(string msg)
    {
        ErrorText.Text = msg;
        ErrorText.Foreground = System.Windows.Media.Brushes.Gray;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void ShowError(string msg)
    {
        ErrorText.Text = msg;
        ErrorText.Foreground = System.Windows.Media.Brushes.Red;
        ErrorText.Visibility = Visibility.Visible;
    }
}
