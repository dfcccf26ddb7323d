using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using MelriVan.Models;
using MelriVan.Services;
using PhoneStub;
using Xunit;
using static MelriVan.Services.Protocol;

namespace MelriVan.Tests;

public class WirelessServerTests
{
    /// <summary>
    /// Binding port 0 lets the OS assign a free port; the port is read and then the listener is
    /// stopped, so the server can bind that port next.
    /// </summary>
    internal static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// Fails the test if no hello ack arrives within 3000 ms; otherwise returns the payload's "ok"
    /// flag, which tells whether the server let the phone in.
    /// </summary>
    static bool AckOk(PhoneStandIn phone)
    {
        var ack = phone.WaitFor(MSG_WLAN_HELLO_ACK, 3000);
        Assert.NotNull(ack);
        return JsonDocument.Parse(ack!.Value.Payload).RootElement.GetProperty("ok").GetBoolean();
    }

    [Fact]
    public void TrustedPhoneIsAcceptedAndASessionOverItsSocketGetsItsFrames()
    {
        int port = FreePort();
        using var server = new WirelessServer(port)
        {
            AutoAcceptTrusted = true,
            IsSerialOnUsb = _ => false,
            IsTrusted = (serial, aid) => serial == "S1" && aid == "aid-S1",
        };
        var accepted = new BlockingCollection<(WirelessSocket, WlanHello)>();
        server.SessionAccepted += (t, h) => accepted.Add((t, h));
        server.StartListening();
        Assert.True(server.IsListening);

        using var phone = PhoneStandIn.ConnectTcp("127.0.0.1", port, "S1", "Pixel 8");
        Assert.True(AckOk(phone));
        var (transport, hello) = PhoneRig.Wait(accepted);
        Assert.Equal(("S1", "aid-S1", "Google Pixel 8", 1, 1), (hello.Serial, hello.AndroidId, hello.DisplayName, hello.A11y, hello.Projection));

        var device = new DeviceInfo { DevicePath = "wifi:S1", Serial = "S1", ConnectionKind = ConnectionKind.Wifi };
        using var session = new DeviceSession(device, transport) { WlanA11yReady = true };
        var nals = new BlockingCollection<byte[]>();
        session.OnVideoNal += (d, _) => nals.Add(d);
        Assert.True(session.Start());
        // Start sends a sink config to the phone, and the phone waits for it before it sends a
        // resize or frames.
        Assert.NotNull(phone.WaitFor(MSG_SINK_CONFIG));
        phone.SendResize(1080, 2400);
        phone.SendVideoFrame(new byte[] { 0, 0, 0, 1, 0x65, 7 });
        Assert.Equal(new byte[] { 0, 0, 0, 1, 0x65, 7 }, PhoneRig.Wait(nals));
        // The height comes from the 1080x2400 resize the phone sent before its frame.
        Assert.Equal(2400, device.Height);
    }

    [Theory]
    // 序列号已在 USB 上：拒绝，不询问
    [InlineData(true, true, true, WirelessTrustDecision.AllowAndRemember, false, false, false)]
    // 未信任（自动接受开）：询问，用户拒绝
    [InlineData(false, false, true, WirelessTrustDecision.Deny, false, true, false)]
    // 未信任（自动接受关）：询问，仅本次允许，不记住
    [InlineData(false, false, false, WirelessTrustDecision.AllowOnce, true, true, false)]
    // 已信任但自动接受关：仍询问；允许并记住
    [InlineData(false, true, false, WirelessTrustDecision.AllowAndRemember, true, true, true)]
    // 未信任且无确认处理：拒绝
    [InlineData(false, false, true, null, false, false, false)]
    public void AcceptDecisionFollowsUsbTrustAndTheUsersAnswer(bool onUsb, bool trusted, bool autoAccept,
        WirelessTrustDecision? answer, bool accept, bool asked, bool remembered)
    {
        int port = FreePort();
        var confirms = new List<string>();
        var remembers = new List<string>();
        // When the answer is null, ConfirmHandler is left null, so the last case covers an
        // untrusted phone with nobody to ask.
        using var server = new WirelessServer(port)
        {
            AutoAcceptTrusted = autoAccept,
            IsSerialOnUsb = s => onUsb && s == "S2",
            IsTrusted = (_, _) => trusted,
            RememberDevice = h => remembers.Add(h.Serial),
            ConfirmHandler = answer is { } a ? (h, _) => { lock (confirms) confirms.Add(h.Serial); return Task.FromResult(a); } : null,
        };
        var accepted = new BlockingCollection<WlanHello>();
        // Only the hello is checked here, so the accepted socket is disposed at once.
        server.SessionAccepted += (t, h) => { accepted.Add(h); t.Dispose(); };
        server.StartListening();

        using var phone = PhoneStandIn.ConnectTcp("127.0.0.1", port, "S2");
        Assert.Equal(accept, AckOk(phone));
        // Waits 2000 ms when acceptance is expected, but only 200 ms to confirm that nothing
        // arrives after a rejection.
        Assert.Equal(accept, accepted.TryTake(out _, accept ? 2000 : 200));
        Assert.Equal(asked ? new[] { "S2" } : Array.Empty<string>(), confirms);
        Assert.Equal(remembered ? new[] { "S2" } : Array.Empty<string>(), remembers);
    }

    [Fact]
    public void StoppedServerTakesNoConnection()
    {
        int port = FreePort();
        var server = new WirelessServer(port) { AutoAcceptTrusted = true, IsTrusted = (_, _) => true };
        server.StartListening();
        server.StopListening();
        Assert.False(server.IsListening);
        // Once StopListening has run, nothing listens on the port, so the TCP connect throws.
        Assert.ThrowsAny<SocketException>(() => PhoneStandIn.ConnectTcp("127.0.0.1", port, "S3"));
        server.Dispose();
    }
}
