/*
 * ProtocolUrl.Parse must accept only links that start with UiStrings.gis() and take the session
 * from them. Links passed on through ProtocolIpc's named pipe or ProtocolAuthCoordinator.Enqueue
 * are queued until the UI registers its handler. The queue then hands them on in arrival order,
 * and later links go straight through.
 */
using MelriVan.Services;
using Xunit;
using UiStrings = Localization.UiStrings;

namespace MelriVan.Tests;

public class ProtocolLinkTests
{
    [Fact]
    public void ParseTakesTheSessionAndRefusesForeignOrBrokenLinks()
    {
        // The prefix matches in any case, the trailing slash is dropped, and %2D decodes to '-'.
        // Links are refused when the prefix is not at the start, the session is empty, or the
        // session holds a space, quote or ampersand.
        Assert.Equal("abc-123_X.y", ProtocolUrl.Parse(UiStrings.gis() + "abc-123_X.y/")!.Session);
        Assert.Equal("a-b", ProtocolUrl.Parse(UiStrings.gis().ToUpperInvariant() + "a%2Db")!.Session);
        Assert.Null(ProtocolUrl.Parse("https://example.org/" + UiStrings.gis() + "abc"));
        Assert.Null(ProtocolUrl.Parse(UiStrings.gis()));
        Assert.Null(ProtocolUrl.Parse(UiStrings.gis() + "ab c"));
        Assert.Null(ProtocolUrl.Parse(UiStrings.gis() + "a\"&calc"));
        Assert.Null(ProtocolUrl.Parse(null));
    }

    [Fact]
    public async Task LinkFromSecondInstanceIsHeldUntilUiReadyThenHandedOnInOrder()
    {
        // A random pipe name keeps concurrent runs from reaching each other's listener.
        ProtocolIpc.PipeName = "mv-test-" + Guid.NewGuid().ToString("N")[..12];
        ProtocolAuthCoordinator.Start();
        var got = new List<string>();

        Assert.True(await ProtocolIpc.SendToRunningInstanceAsync(UiStrings.gis() + "first", 3000));
        ProtocolAuthCoordinator.Enqueue(UiStrings.gis() + "second");
        Assert.True(await ProtocolIpc.SendToRunningInstanceAsync(UiStrings.gis() + "third", 3000));
        Assert.Empty(got);

        // Registering the handler drains the three held links in the order they came, whichever
        // route each took. The fourth link then goes straight to the handler.
        ProtocolAuthCoordinator.SetUiReady(url => { lock (got) got.Add(ProtocolUrl.Parse(url)!.Session); return Task.CompletedTask; });
        Assert.True(await ProtocolIpc.SendToRunningInstanceAsync(UiStrings.gis() + "fourth", 3000));
        lock (got) Assert.Equal(new[] { "first", "second", "third", "fourth" }, got);

        // 无人监听的管道：转发失败而不是挂起
        ProtocolIpc.PipeName = "mv-test-none-" + Guid.NewGuid().ToString("N")[..8];
        Assert.False(await ProtocolIpc.SendToRunningInstanceAsync(UiStrings.gis() + "x", 300));
    }
}
