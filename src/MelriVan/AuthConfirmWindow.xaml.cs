using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using MelriVan.Services;
using MelriVan.Services.Backend;

namespace MelriVan;

/// <summary>
/// 浏览器协议链接带来的投屏授权请求：用户确认后，以当前登录用户的身份把 session 提交到站点确认地址
/// （<c>UiStrings.DefaultConfirmUrl()</c>，相对地址拼在站点 BaseUrl 之后）。
/// </summary>
public partial class AuthConfirmWindow : Window
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly string _session;

    public AuthConfirmWindow(string session)
    {
        InitializeComponent();
        _session = session;
        var auth = App.Auth;
        MessageText.Text = auth is { IsLoggedIn: true }
            ? $"网页请求以账号「{FileLogger.MaskUser(auth.Username)}」授权投屏，是否确认？"
            : "网页请求授权投屏，请先登录后再确认。";
    }

    /// <summary>已打开时再次收到请求：恢复并提到最前。</summary>
    public void BringToForeground()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private async void BtnConfirm_Click(object sender, RoutedEventArgs e)
    {
        var auth = App.Auth;
        if (auth == null || !auth.IsLoggedIn)
        {
            StatusText.Text = "尚未登录，请先在主窗口登录后再从网页发起授权。";
            return;
        }
        BtnConfirm.IsEnabled = false;
        StatusText.Text = "正在提交授权…";
        try
        {
            await ConfirmAsync(auth);
            FileLogger.LogInfo("协议授权已确认");
            ToastService.Show("投屏授权已确认", ToastType.Success);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn("协议授权提交失败：" + ex.Message);
            StatusText.Text = "授权失败：" + ex.Message;
            BtnConfirm.IsEnabled = true;
        }
    }

    /// <summary>POST {session, token} 到确认地址；应答为站点信封 {code, msg}，code 0 为成功。</summary>
    private async Task ConfirmAsync(AuthManager auth)
    {
        var url = global::App.Models.ConfirmDefaults.DefaultConfirmUrl;
        if (!Uri.TryCreate(url, UriKind.Absolute, out _))
            url = SiteApiClient.BaseUrl + "/" + url.TrimStart('/');
        string token = auth.Gateway?.SessionTokenProvider?.Invoke() ?? "";
        using var resp = await Http.PostAsJsonAsync(url, new { session = _session, token });
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        var root = doc.RootElement;
        int code = root.TryGetProperty("code", out var c) && c.TryGetInt32(out var ci) ? ci : -1;
        if (code != 0)
            throw new InvalidOperationException(root.TryGetProperty("msg", out var m) ? m.GetString() : "code " + code);
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }
}
