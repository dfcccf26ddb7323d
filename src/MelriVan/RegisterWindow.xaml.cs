/*
 * A WPF dialog that registers an account by phone number in two steps. The send-SMS button checks
 * the number, gets an image captcha answer unless the backend says none is needed, trades phone
 * and captcha for a token, asks the backend to send the SMS code, then starts a 60-second resend
 * countdown. The register button checks the password and the six-digit code locally, calls
 * RegisterAsync, then logs in with the same password, going through a captcha dialog once if the
 * login asks for one. _busy and _smsTimer are shared state: SetBusy locks the inputs, and
 * UpdateSmsButton reads both to set the SMS button.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Localization;
using MelriVan.Services.Backend;

namespace MelriVan;

/// <summary>ObnevelHam 式注册窗口 · 先发送短信验证码，输入验证码+设密码后提交注册。</summary>
public partial class RegisterWindow : Window
{
    private readonly AuthManager _auth;
    /// <summary>
    /// Changed only through SetBusy. It blocks the Enter shortcut and both submit handlers while a
    /// request is in flight.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Non-null only while a countdown runs. BtnSendSms_Click uses this as a second guard against
    /// resending.
    /// </summary>
    private DispatcherTimer? _smsTimer;
    private int _smsCountdown;
    private const int SmsResendSeconds = 60;

    public string? RegisteredUser { get; private set; }

    public RegisterWindow(AuthManager auth)
    {
        _auth = auth;
        InitializeComponent();
        // 键盘支持：回车提交
        PreviewKeyDown += (_, e) =>
        {
            // Enter runs the register handler from any field. It is skipped while busy so a
            // pending request is not sent twice.
            if (e.Key == Key.Enter && !_busy) { e.Handled = true; BtnRegister_Click(this, e); }
        };
        // Stops the timer so later ticks do not update the button of a closed window.
        Closed += (_, _) => _smsTimer?.Stop();
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2) Close(); else DragMove();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

    // 手机号 / 验证码：只允许输入数字（键入与粘贴都拦截）
    private void Phone_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Rejects the whole typed text if any character is not a digit. Pasting does not raise
        // this event, so Phone_Pasting covers it.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private void Phone_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // Cancels the paste when there is no string data or any character is not a digit, so "138
        // 0013" is refused because of its space.
        if (!e.DataObject.GetDataPresent(typeof(string)) ||
            ((string)e.DataObject.GetData(typeof(string))!).Any(c => !char.IsDigit(c)))
            e.CancelCommand();
    }

    // ---- 输入校验 ----
    internal static bool IsValidCnMobile(string phone)
        => phone.Length == 11 && phone[0] == '1' && phone.All(char.IsDigit);

    /// <summary>
    /// Returns the first failing message, or null. The checks run in order: empty, shorter than 6,
    /// mismatch. So "abc" reports the length problem even if the confirmation differs.
    /// </summary>
    private string? ValidateLocalFields(string password, string confirm)
    {
        if (string.IsNullOrEmpty(password)) return UiStrings.ezd();
        if (password.Length < 6) return UiStrings.eze();
        if (password != confirm) return UiStrings.ezf();
        return null;
    }

    /// <summary>走图片验证码（发送短信验证码时使用）。</summary>
    private async Task<(string Id, string Answer)?> SolveCaptchaAsync(string busyText)
    {
        var challenge = await _auth.GetCaptchaAsync(UiStrings.hss());
        // When no captcha is required, it returns the ecf() value as both id and answer instead of
        // opening the dialog.
        if (challenge.NoCaptcha) return (UiStrings.ecf(), UiStrings.ecf());

        // Busy is lifted while the modal dialog is open. It is restored with the caller's busy
        // text afterwards.
        SetBusy(false, UiStrings.ecf());
        var win = new CaptchaWindow(_auth, UiStrings.hss()) { Owner = this };
        // On cancel it returns null. The caller then returns early, and its finally block clears
        // the busy state.
        if (win.ShowDialog() != true) { ShowError(UiStrings.hqj()); return null; }
        SetBusy(true, busyText);
        return (win.CaptchaId, win.CaptchaAnswer);
    }

    private async void BtnSendSms_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _smsTimer != null) return;
        var phone = PhoneBox.Text.Trim();
        if (!IsValidCnMobile(phone)) { ShowError(UiStrings.hic()); return; }

        SetBusy(true, UiStrings.hil());
        try
        {
            var cap = await SolveCaptchaAsync(UiStrings.hil());
            if (cap == null) return;
            var token = await _auth.CheckRegisterAsync(phone, cap.Value.Id, cap.Value.Answer);
            // An empty token becomes an ObnevelApiException so the same catch reports it.
            if (string.IsNullOrEmpty(token)) throw new ObnevelApiException(-1, UiStrings.hsr());
            await _auth.SendRegisterSmsAsync(token);
            // The countdown starts before SetBusy(false), so UpdateSmsButton already sees the
            // timer and keeps the button disabled.
            StartSmsCountdown();
            SetBusy(false, UiStrings.ecf());
            ShowStatus(UiStrings.him());
        }
        catch (ObnevelApiException ex) { ShowError(string.IsNullOrEmpty(ex.Message) ? $"{UiStrings.hin()}{ex.Code}{UiStrings.eej()}" : ex.Message); }
        catch (Exception ex) { ShowError(UiStrings.hio() + ex.Message); }
        finally { SetBusy(false, UiStrings.ecf()); }
    }

    private async void BtnRegister_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var phone = PhoneBox.Text.Trim();
        if (!IsValidCnMobile(phone)) { ShowError(UiStrings.hic()); return; }
        var localErr = ValidateLocalFields(PasswordBox.Password, ConfirmPasswordBox.Password);
        if (localErr != null) { ShowError(localErr); return; }
        var smsCode = SmsCodeBox.Text.Trim();
        // The code must be exactly six digits.
        if (smsCode.Length != 6 || !smsCode.All(char.IsDigit)) { ShowError(UiStrings.hid()); return; }
        var invite = InviteBox.Text.Trim();

        SetBusy(true, UiStrings.hsi());
        try
        {
            // If registration fails, the outer catches also reset the countdown, so a new SMS code
            // can be requested at once.
            await _auth.RegisterAsync(phone, PasswordBox.Password, smsCode, invite);
            SetBusy(true, UiStrings.hsh());
            // Registration has already succeeded here, so a login failure shows a message but
            // leaves the countdown alone. A 403 without a captcha request shows the server
            // message; anything else shows a generic message.
            try
            {
                await AutoLoginAfterRegisterAsync(phone);
                RegisteredUser = phone;
                MsgBox.Show(this, UiStrings.hsj() + phone + UiStrings.hsk(), UiStrings.hsl(), MessageBoxButton.OK, MessageBoxImage.Information, UiStrings.hii(), null, false);
                // A true DialogResult lets the ShowDialog caller read RegisteredUser.
                DialogResult = true;
                Close();
            }
            catch (ObnevelApiException ex) when (ex.Code == 403 && !ex.NeedCaptcha)
            {
                SetBusy(false, UiStrings.ecf());
                ShowError(UiStrings.hsm() + ex.Message + UiStrings.hsn());
            }
            catch { SetBusy(false, UiStrings.ecf()); ShowError(UiStrings.hso()); }
        }
        catch (ObnevelApiException ex)
        {
            ShowError(string.IsNullOrEmpty(ex.Message) ? $"{UiStrings.hsp()}{ex.Code}{UiStrings.eej()}" : ex.Message);
            ResetSmsCountdown();
        }
        catch (Exception ex)
        {
            ShowError(UiStrings.hsq() + ex.Message);
            ResetSmsCountdown();
        }
        finally { SetBusy(false, UiStrings.ecf()); }
    }

    /// <summary>
    /// The first login uses ecf() as captcha id and answer. If the backend asks for a captcha, it
    /// shows CaptchaWindow and retries once; a second failure is passed to the caller. Cancelling
    /// the dialog throws a 403 instead.
    /// </summary>
    private async Task AutoLoginAfterRegisterAsync(string phone)
    {
        try
        {
            await _auth.LoginAsync(phone, PasswordBox.Password, UiStrings.ecf(), UiStrings.ecf());
        }
        catch (ObnevelApiException ex) when (ex.NeedCaptcha)
        {
            SetBusy(false, UiStrings.ecf());
            var win = new CaptchaWindow(_auth, UiStrings.hjo()) { Owner = this };
            if (win.ShowDialog() != true) throw new ObnevelApiException(403, UiStrings.hsg());
            SetBusy(true, UiStrings.hsh());
            await _auth.LoginAsync(phone, PasswordBox.Password, win.CaptchaId, win.CaptchaAnswer);
        }
    }

    private void StartSmsCountdown()
    {
        _smsCountdown = SmsResendSeconds;
        UpdateSmsButton();
        _smsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _smsTimer.Tick += (_, _) =>
        {
            // The label starts at 60 and shows 59 after the first tick. The 60th tick reaches 0
            // and resets the button.
            if (_smsCountdown > 0) _smsCountdown--;
            if (_smsCountdown <= 0) ResetSmsCountdown();
            else UpdateSmsButton();
        };
        _smsTimer.Start();
    }

    private void ResetSmsCountdown()
    {
        _smsTimer?.Stop();
        _smsTimer = null;
        _smsCountdown = 0;
        UpdateSmsButton();
    }

    private void UpdateSmsButton()
    {
        // A running countdown overrides the busy state. Otherwise the button is enabled only when
        // not busy.
        if (_smsTimer != null)
        {
            BtnSendSms.IsEnabled = false;
            BtnSendSms.Content = $"{_smsCountdown}{UiStrings.eeb()}";
        }
        else
        {
            BtnSendSms.IsEnabled = !_busy;
            BtnSendSms.Content = UiStrings.eec();
        }
    }

    private void SetBusy(bool busy, string status = "")
    {
        _busy = busy;
        PhoneBox.IsEnabled = !busy;
        SmsCodeBox.IsEnabled = !busy;
        PasswordBox.IsEnabled = !busy;
        ConfirmPasswordBox.IsEnabled = !busy;
        InviteBox.IsEnabled = !busy;
        SubmitBtn.IsEnabled = !busy;
        UpdateSmsButton();
        // Status text is written only when busy. SetBusy(false) leaves ErrorText untouched, so an
        // error shown just before it (as in the finally blocks) stays visible.
        if (busy) { ErrorText.Text = status; ErrorText.Foreground = Brushes.Gray; ErrorText.Visibility = Visibility.Visible; }
    }

    private void ShowStatus(string msg)
    {
        ErrorText.Text = msg; ErrorText.Foreground = Brushes.Gray; ErrorText.Visibility = Visibility.Visible;
    }

    private void ShowError(string msg)
    {
        // Same label as ShowStatus, but red for errors.
        ErrorText.Text = msg; ErrorText.Foreground = Brushes.Red; ErrorText.Visibility = Visibility.Visible;
    }
}
