/*
 * Runs AuthManager against the shared backend through the account flows. These cover login with a
 * captcha after wrong passwords, startup with site config and a remembered login, a forced update,
 * logout and being kicked by a second login, and registration with invite credit. They also cover
 * password reset and change, phone binding, a skewed clock and reconnection. Each test makes its
 * own phone number and account, so users don't collide. RememberStore and the site config are
 * shared, and each test that changes them restores them in a finally block.
 */
using Localization;
using MelriVan.Services.Backend;
using Xunit;

namespace MelriVan.Tests.Backend;

/// <summary>
/// Joining the backend collection gives these tests the one BackendFixture and keeps them from
/// running beside the service tests.
/// </summary>
[Collection("backend")]
public sealed class AccountTests(BackendFixture fx)
{
    private const string Pwd = BackendFixture.Pwd;

    /// <summary>
    /// Fetches an image captcha for the scene and reads its answer from the server by id, so no
    /// test reads the image; the base64 decode only proves that image data came back.
    /// </summary>
    private async Task<(string id, string answer)> SolveCaptchaAsync(AuthManager auth, string scene)
    {
        var ch = await auth.GetCaptchaAsync(scene);
        Assert.True(ch.IsImageInput);
        Assert.NotEmpty(Convert.FromBase64String(ch.Image));
        return (ch.CaptchaId, fx.Server.CaptchaAnswer(ch.CaptchaId)!);
    }

    [Fact]
    public async Task Login_WrongPasswordTwiceThenCaptchaRequired_ThenSucceedsAndAnswersNonce()
    {
        string phone = fx.NewPhone();
        fx.Server.AddUser(phone, Pwd);
        using var auth = new AuthManager(fx.Config);
        int loggedIn = 0, changed = 0;
        auth.LoggedIn += (_, _) => loggedIn++;
        auth.UserInfoChanged += (_, _) => changed++;

        // Two wrong passwords fail without asking for a captcha; the third attempt, even with the
        // right password, is refused until a captcha is solved.
        for (int i = 0; i < 2; i++)
        {
            var wrong = await Assert.ThrowsAsync<ObnevelApiException>(() => auth.LoginAsync(phone, "badpass", UiStrings.ecf(), UiStrings.ecf()));
            Assert.False(wrong.NeedCaptcha);
        }
        var need = await Assert.ThrowsAsync<ObnevelApiException>(() => auth.LoginAsync(phone, Pwd, UiStrings.ecf(), UiStrings.ecf()));
        Assert.True(need.NeedCaptcha);
        Assert.False(auth.IsLoggedIn);

        var (badId, badAnswer) = await SolveCaptchaAsync(auth, UiStrings.hjo());
        // A wrong answer is refused, and a fresh captcha is fetched for the real attempt.
        await Assert.ThrowsAsync<ObnevelApiException>(() => auth.LoginAsync(phone, Pwd, badId, badAnswer + "9"));

        var (id, answer) = await SolveCaptchaAsync(auth, UiStrings.hjo());
        await auth.LoginAsync(phone, Pwd, id, answer);
        Assert.True(auth.IsLoggedIn);
        Assert.Equal(phone, auth.Username);
        Assert.Equal(phone, auth.UserInfo!.Username);
        Assert.Equal(1, loggedIn);
        // UserInfoChanged may fire more than once during a login, so only at least one call is
        // required.
        Assert.True(changed >= 1);
        Assert.Equal(2, auth.CloudDeviceCount);   // free account's cap
        // Nonce verification is seen on the server after LoginAsync returns, so the test polls for
        // it for up to 5 s.
        await Wait.Until(() => fx.Server.NonceVerified(phone));
    }

    [Fact]
    public async Task Initialize_ReadsSiteConfigAndBanners_AndRestoresRememberedLogin()
    {
        string phone = fx.NewPhone();
        fx.Server.AddUser(phone, Pwd);
        // Saved before InitializeAsync so that startup finds the credentials and logs in; the
        // Clear in finally keeps them from reaching other tests.
        RememberStore.Save(phone, Pwd);
        try
        {
            using var auth = new AuthManager(fx.Config);
            int ready = 0, initialized = 0;
            auth.AppConfigReady += (_, _) => ready++;
            auth.Initialized += (_, _) => initialized++;
            await auth.InitializeAsync();

            Assert.True(ready >= 1);
            Assert.Equal(1, initialized);
            Assert.Equal(fx.Server.SiteConfig.PcVersion, auth.AppConfig!.Version);
            Assert.Equal(fx.Server.SiteConfig.DownloadUrl, auth.GetAoaAppDownloadUrl());
            Assert.Equal(fx.Server.Vars["contact_qq"], auth.AppConfig.ContactQq);
            Assert.Equal("", auth.AppConfig.ContactWx);
            Assert.Equal(fx.Server.Vars["qq_group"], await auth.EnsureQqGroupAsync());
            var banner = Assert.Single(auth.AppConfig.Carousels);
            // Banner image URLs are expected to be absolute, starting with the site base URL.
            Assert.StartsWith(fx.Server.SiteBaseUrl, banner.ImageUrl);
            Assert.True(auth.IsLoggedIn);
            Assert.Equal(phone, auth.Username);
        }
        finally
        {
            RememberStore.Clear();
        }
    }

    [Fact]
    public async Task Initialize_ForcedNewerVersion_RaisesVersionBlocked()
    {
        var site = fx.Server.SiteConfig;
        (site.PcForceUpdate, site.PcVersion, site.PcDownloadUrl) = (1, "99.0.0", fx.Server.SiteBaseUrl + "/files/setup.exe");
        try
        {
            using var auth = new AuthManager(fx.Config);
            int blocked = 0;
            auth.VersionBlocked += (_, _) => blocked++;
            await auth.InitializeAsync();
            Assert.Equal(1, blocked);
            // With the download URL under SiteBaseUrl, UpdateSourceVerified is expected to be
            // true.
            Assert.True(auth.AppConfig!.UpdateSourceVerified);
        }
        finally
        {
            (site.PcForceUpdate, site.PcVersion, site.PcDownloadUrl) = (0, "1.0.0", "");
        }
    }

    [Fact]
    public async Task Logout_EndsSession_AndKickedWhenSameAccountLogsInElsewhere()
    {
        var (first, phone) = await fx.LoggedInAsync();
        // Completed with the reason by the Kicked handler; Wait.For fails after 5 s if the event
        // never comes.
        var kicked = Wait.Tcs<string>();
        first.Kicked += (_, reason) => kicked.TrySetResult(reason);

        using var second = new AuthManager(fx.Config);
        // A second login to the same account pushes the first session out, which clears its login
        // state and UserInfo.
        await second.LoginAsync(phone, Pwd, UiStrings.ecf(), UiStrings.ecf());
        Assert.False(string.IsNullOrEmpty(await Wait.For(kicked)));
        Assert.False(first.IsLoggedIn);
        Assert.Null(first.UserInfo);
        // The newer session still works after the kick.
        await second.RefreshUserInfoAsync();

        int loggedOut = 0;
        second.LoggedOut += (_, _) => loggedOut++;
        await second.LogoutAsync();
        Assert.Equal(1, loggedOut);
        Assert.False(second.IsLoggedIn);
        // Logout drops the gateway, and a later refresh fails with code 401.
        Assert.Null(second.Gateway);
        var ex = await Assert.ThrowsAsync<ObnevelApiException>(() => second.RefreshUserInfoAsync());
        Assert.Equal(401, ex.Code);
        // LoggedInAsync hands ownership of the manager to the caller, so the test disposes it.
        first.Dispose();
    }

    [Fact]
    public async Task Register_WithCaptchaAndSms_ThenAutoLogin_CreditsInviter()
    {
        var (inviter, _) = await fx.LoggedInAsync();
        string code = inviter.UserInfo!.InviteCode;
        string phone = fx.NewPhone();
        using var auth = new AuthManager(fx.Config);

        var (wrongId, wrongAnswer) = await SolveCaptchaAsync(auth, UiStrings.hss());
        await Assert.ThrowsAsync<ObnevelApiException>(() => auth.CheckRegisterAsync(phone, wrongId, wrongAnswer + "1"));
        var (id, answer) = await SolveCaptchaAsync(auth, UiStrings.hss());
        // Registration takes three steps: a captcha check yields a ticket, the ticket sends the
        // SMS, and the SMS code then registers the account with the invite code.
        string ticket = await auth.CheckRegisterAsync(phone, id, answer);
        Assert.NotEmpty(ticket);
        await auth.SendRegisterSmsAsync(ticket);
        string sms = fx.Server.LastSms(phone)!;
        // Picks a code that must differ from the real one, so the wrong-code case can't pass by
        // chance.
        await Assert.ThrowsAsync<ObnevelApiException>(() => auth.RegisterAsync(phone, Pwd, sms == "000000" ? "111111" : "000000", code));
        await auth.RegisterAsync(phone, Pwd, sms, code);
        await auth.LoginAsync(phone, Pwd, UiStrings.ecf(), UiStrings.ecf());
        Assert.True(auth.IsLoggedIn);

        var (invites, total) = await (await inviter.EnsureGatewayAsync()).GetMyInvitesAsync(1, 20);
        // The inviter, who starts at 0 points, sees one invite and, after a refresh, 20 points.
        Assert.Equal(1, total);
        await inviter.RefreshUserInfoAsync();
        Assert.Equal(20, inviter.Points);
        inviter.Dispose();
    }

    [Fact]
    public async Task ForgotPassword_ResetsBySms_AndRememberedPasswordFollows()
    {
        string phone = fx.NewPhone();
        fx.Server.AddUser(phone, Pwd);
        RememberStore.Save(phone, Pwd);
        try
        {
            using var auth = new AuthManager(fx.Config);
            var (id, answer) = await SolveCaptchaAsync(auth, CaptchaScene.ForgotPwdChallenge);
            // A reset needs a captcha check first and then the SMS code the server recorded.
            await auth.ForgotPwdCheckAsync(phone, id, answer);
            await auth.ForgotPwdResetAsync(phone, fx.Server.LastSms(phone)!, "newpass1");
            // Updates the remembered password so that the manager restored below logs in with the
            // new one.
            RememberStore.UpdatePasswordIfRemembered(phone, "newpass1");

            using var restored = new AuthManager(fx.Config);
            await restored.InitializeAsync();
            Assert.True(restored.IsLoggedIn);
            // The old password is now refused.
            await Assert.ThrowsAsync<ObnevelApiException>(() => auth.LoginAsync(phone, Pwd, UiStrings.ecf(), UiStrings.ecf()));
        }
        finally
        {
            RememberStore.Clear();
        }
    }

    [Fact]
    public async Task ChangePassword_NeedsOldPassword()
    {
        var (auth, phone) = await fx.LoggedInAsync();
        var gw = await auth.EnsureGatewayAsync();
        // A change needs the current password, so a wrong one is refused.
        await Assert.ThrowsAsync<ObnevelApiException>(() => gw.ChangePwdAsync("wrongold", "changed1"));
        await gw.ChangePwdAsync(Pwd, "changed1");
        await auth.LogoutAsync();
        await Assert.ThrowsAsync<ObnevelApiException>(() => auth.LoginAsync(phone, Pwd, UiStrings.ecf(), UiStrings.ecf()));
        await auth.LoginAsync(phone, "changed1", UiStrings.ecf(), UiStrings.ecf());
        auth.Dispose();
    }

    [Fact]
    public async Task BindPhone_BySms_ClearsNeedBindPhone_AndUnblocksCheckIn()
    {
        var (auth, _) = await fx.LoggedInAsync(needBindPhone: true);
        Assert.True(auth.UserInfo!.NeedBindPhone);
        var gw = await auth.EnsureGatewayAsync();
        // Check-in is refused while the account still needs a bound phone.
        await Assert.ThrowsAsync<ObnevelApiException>(() => gw.DailyCheckInAsync());

        string phone = fx.NewPhone();
        await gw.SendBindPhoneSmsAsync(phone);
        await gw.BindPhoneAsync(phone, fx.Server.LastSms(phone)!);
        await auth.RefreshUserInfoAsync();
        Assert.False(auth.UserInfo!.NeedBindPhone);
        Assert.Equal(phone, auth.UserInfo.Phone);
        await gw.DailyCheckInAsync();
        auth.Dispose();
    }

    [Fact]
    public async Task SkewedLocalClock_RequestsUseHandshakeOffset()
    {
        // The server clock runs an hour ahead; ServerTimeUnix must follow server time within 5 s
        // either way, and the later refresh must still be accepted.
        fx.Server.ClockSkewSec = 3600;
        try
        {
            var (auth, _) = await fx.LoggedInAsync();
            long serverNow = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600;
            Assert.InRange(auth.UserInfo!.ServerTimeUnix, serverNow - 5, serverNow + 5);
            await auth.RefreshUserInfoAsync();
            auth.Dispose();
        }
        finally
        {
            fx.Server.ClockSkewSec = 0;
        }
    }

    [Fact]
    public async Task DroppedConnection_ReconnectsAndResumes()
    {
        var (auth, phone) = await fx.LoggedInAsync();
        var resumed = Wait.Tcs<bool>();
        auth.GatewayResumed += (_, _) => resumed.TrySetResult(true);
        // The server drops its connections, and AuthManager must reconnect and raise
        // GatewayResumed within 10 s.
        fx.Server.DropConnections();
        await Wait.For(resumed, 10000);
        Assert.True(auth.IsLoggedIn);
        Assert.True(auth.Gateway!.LoggedIn);
        // A points change made after the resume shows on refresh, which proves the resumed session
        // is live.
        fx.Server.AdjustPoints(phone, 7, "test");
        await auth.RefreshUserInfoAsync();
        Assert.Equal(7, auth.Points);
        auth.Dispose();
    }
}
