/*
 * Provides one started backend server for every test in the backend collection, with config and
 * logs pointed at a temporary directory. It adds helpers that create unique accounts and wait on
 * asynchronous events. xUnit creates the fixture once for the collection and disposes it after the
 * last test, which stops the server and deletes the directory.
 */
extern alias stub;
using Localization;
using MelriVan.Services;
using MelriVan.Services.Backend;
using stub::MelriVan.Stubs.Backend;
using Xunit;

namespace MelriVan.Tests.Backend;

/// <summary>One backend stand-in on 127.0.0.1 for all account tests; each test makes its own accounts.</summary>
public sealed class BackendFixture : IDisposable
{
    public const string Pwd = "secret1";
    /// <summary>
    /// Static and advanced with Interlocked, so every NewPhone call gets a distinct number.
    /// </summary>
    private static int _phoneSeq;
    public BackendServer Server { get; } = new();
    public string Dir { get; } = Directory.CreateTempSubdirectory("melrivan-backend").FullName;

    public BackendFixture()
    {
        Server.SeedCatalog();
        Server.Start();
        // Both are static settings, so config and log files go into the temporary directory for
        // the whole run.
        ConfigManager.Dir = Dir;
        FileLogger.LogDir = Path.Combine(Dir, "logs");
    }

    /// <summary>
    /// Builds a fresh AppConfig on each read, so no test shares a config instance with another.
    /// </summary>
    public AppConfig Config => new()
    {
        GatewayAddress = Server.GatewayAddress,
        SiteBaseUrl = Server.SiteBaseUrl,
        GatewayPublicKeyPem = Server.PublicKeyPem,
    };

    /// <summary>
    /// D8 pads to eight digits, so the first call gives 13900000001.
    /// </summary>
    public string NewPhone() => "139" + Interlocked.Increment(ref _phoneSeq).ToString("D8");

    /// <summary>A new account made on the server side, logged in through AuthManager.</summary>
    public async Task<(AuthManager auth, string phone)> LoggedInAsync(double points = 0, bool needBindPhone = false)
    {
        string phone = NewPhone();
        Server.AddUser(phone, Pwd, needBindPhone, points);
        var auth = new AuthManager(Config);
        await auth.LoginAsync(phone, Pwd, UiStrings.ecf(), UiStrings.ecf());
        return (auth, phone);
    }

    public void Dispose()
    {
        Server.Dispose();
        // Errors from deleting the directory are ignored.
        try { Directory.Delete(Dir, true); } catch { }
    }
}

/// <summary>
/// DisableParallelization stops this collection from running beside others, since the fixture sets
/// static paths and server state is shared.
/// </summary>
[CollectionDefinition("backend", DisableParallelization = true)]
public sealed class BackendCollection : ICollectionFixture<BackendFixture>
{
}

internal static class Wait
{
    public static async Task<T> For<T>(TaskCompletionSource<T> tcs, int ms = 5000)
        => await tcs.Task.WaitAsync(TimeSpan.FromMilliseconds(ms));

    /// <summary>
    /// Polls cond every 20 ms and throws TimeoutException once the deadline passes.
    /// </summary>
    public static async Task Until(Func<bool> cond, int ms = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!cond())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting test code from running inline inside the
    /// event handler that completes the source.
    /// </summary>
    public static TaskCompletionSource<T> Tcs<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
