using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelriVan.Services;
using MelriVan.Services.Backend;

namespace MelriVan;

/// <summary>
/// 绑定手机号：发送短信验证码（cast 绑定短信），填码后绑定；成功后刷新用户信息（NeedBindPhone 清除）并关闭。
/// 未绑定就关闭时由主窗口负责退出登录。
/// </summary>
public partial class BindPhoneWindow : Window
{
    private const int SmsResendSeconds = 60;

    private readonly AuthManager _auth;
    private bool _busy;
    private DispatcherTimer? _smsTimer;
    private int _smsCountdown;

    public BindPhoneWindow(AuthManager auth)
    {
        _auth = auth;
        InitializeComponent();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && !_busy) { e.Handled = true; BtnBind_Click(this, e); }
        };
        Closed += (_, _) => _smsTimer?.Stop();
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e) => DragMove();

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void Digits_PreviewTextInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(char.IsDigit);

    private async void BtnSendSms_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _smsTimer != null) return;
        var phone = PhoneBox.Text.Trim();
        if (!RegisterWindow.IsValidCnMobile(phone)) { ShowError("手机号格式不正确，应为 11 位 1 开头的手机号"); return; }

        SetBusy(true, "正在发送验证码…");
        try
        {
            var gw = await _auth.EnsureGatewayAsync();
            await gw.SendBindPhoneSmsAsync(phone);
            StartSmsCountdown();
            SetBusy(false);
            ShowStatus("验证码已发送，请查收短信");
        }
        catch (ObnevelApiException ex) { ShowError(string.IsNullOrEmpty(ex.Message) ? $"发送失败（{ex.Code}）" : ex.Message); }
        catch (Exception ex) { ShowError("网络错误：" + ex.Message); }
        finally { SetBusy(false); }
    }

    private async void BtnBind_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var phone = PhoneBox.Text.Trim();
        if (!RegisterWindow.IsValidCnMobile(phone)) { ShowError("手机号格式不正确，应为 11 位 1 开头的手机号"); return; }
        var code = SmsCodeBox.Text.Trim();
        if (code.Length != 6 || !code.All(char.IsDigit)) { ShowError("请输入 6 位数字验证码"); return; }

        SetBusy(true, "正在绑定…");
        try
        {
            var gw = await _auth.EnsureGatewayAsync();
            await gw.BindPhoneAsync(phone, code);
            // 刷新用户信息，NeedBindPhone 随之清除，主窗口关窗后不会再退出登录
            try { await _auth.RefreshUserInfoAsync(); }
            catch (Exception ex) { FileLogger.LogWarn("[绑定手机] 刷新用户信息失败：" + ex.Message); }
            ToastService.Show("手机号绑定成功", ToastType.Success);
            DialogResult = true;
            Close();
        }
        catch (ObnevelApiException ex) { ShowError(string.IsNullOrEmpty(ex.Message) ? $"绑定失败（{ex.Code}）" : ex.Message); }
        catch (Exception ex) { ShowError("网络错误：" + ex.Message); }
        finally { SetBusy(false); }
    }

    private void StartSmsCountdown()
    {
        _smsCountdown = SmsResendSeconds;
        _smsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _smsTimer.Tick += (_, _) =>
        {
            if (--_smsCountdown <= 0) { _smsTimer?.Stop(); _smsTimer = null; }
            UpdateSmsButton();
        };
        _smsTimer.Start();
        UpdateSmsButton();
    }

    private void UpdateSmsButton()
    {
        BtnSendSms.IsEnabled = _smsTimer == null && !_busy;
        BtnSendSms.Content = _smsTimer != null ? $"{_smsCountdown} 秒后重发" : "获取验证码";
    }

    private void SetBusy(bool busy, string status = "")
    {
        _busy = busy;
        PhoneBox.IsEnabled = !busy;
        SmsCodeBox.IsEnabled = !busy;
        BtnBind.IsEnabled = !busy;
        UpdateSmsButton();
        if (busy) ShowStatus(status);
    }

    private void ShowStatus(string msg)
    {
        ErrorText.Text = msg; ErrorText.Foreground = Brushes.Gray; ErrorText.Visibility = Visibility.Visible;
    }

    private void ShowError(string msg)
    {
        ErrorText.Text = msg; ErrorText.Foreground = Brushes.Red; ErrorText.Visibility = Visibility.Visible;
    }
}
