/*
 * These tests cover VpnProxySite in two ways, through a signed-in harness and directly. The first
 * test sends a 90000-byte random payload from the host to the client, then from the site to the
 * gateway, and checks that it arrives unchanged each way. The second feeds hand-built control
 * packets into HandleControlPacket and records which messages the shared device raises. The third
 * builds two gateways and checks which one a failing Connect marks dead.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Proxy;
using Shared.Vpn;
using Tests.Support;
using Xunit;

namespace Tests;

/// <summary>Rules of the sites through the proxy VPN driver in VpnProxySite: control-packet framing, fragments (over 64 KiB both ways), gateway selection.</summary>
public class VpnProxySiteTests
{
    /// <summary>
    /// This device is shared by all tests, so each receive handler is removed once its test
    /// finishes.
    /// </summary>
    private static readonly ProxyVpnDevice Device = new();

    [Fact]
    public async Task MessagesOver64KiBTravelAsFragmentsBothWays()
    {
        using var harness = new ClientHarness();
        await harness.SignInAtGatewayAsync();
        // 90000 bytes encode to 120000 base64 characters, which is above 65535, so the message
        // can't fit in one packet.
        var big = Convert.ToBase64String(RandomNumberGenerator.GetBytes(90000));

        var answer = await harness.Hosts.SendToClientAsync("display-message", new JsonObject { ["message"] = big, ["actionIdentifier"] = "big" }, "alice", TimeSpan.FromSeconds(10));
        Assert.Null(answer["error"]);
        var model = await harness.Ui.WaitForModelAsync(m => GatewayRequestTests.Has(m, "big"));
        Assert.Equal(big, (string)model["pendingActions"]!.AsArray().Single(a => (string)a!["id"] == "big")!["message"]);

        var proxy = SdpProxyWrapper.All().Last();
        VpnProxySite site;
        lock (proxy)
            site = (VpnProxySite)GCHandle.FromIntPtr(proxy.Gateways.Values.Single(g => g.Name == "Site A").CtrlParam).Target!;
        var notification = new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "unreachable-sites", ["params"] = new JsonObject { ["sites"] = new JsonArray(big), ["version"] = 1 } };
        Assert.True(site.SendTo(notification.ToJsonString()));
        await harness.Hosts.WaitForAsync("gateway.unreachable-sites", r => (string)r.Data?["sites"]?.AsArray().FirstOrDefault() == big, TimeSpan.FromSeconds(10));
    }

    [Theory]
    [InlineData("plain", true)]
    [InlineData("zlib", true)]
    [InlineData("length off by one", false)]
    [InlineData("unknown compression", false)]
    [InlineData("fragment announcing a wrong rest", false)]
    [InlineData("too short fragment", false)]
    public void ControlPacketFramingDecidesWhatReachesTheChannel(string packets, bool delivered)
    {
        var body = "{\"jsonrpc\":\"2.0\",\"method\":\"display-message\",\"params\":{}}"u8.ToArray();
        // A fragment is subtype 8, then byte 7, four zero bytes, a rest count and a slice of the
        // body.
        byte[] Fragment(int from, int to, int rest) => Packet(8, [7, 0, 0, 0, 0, (byte)rest, .. body[from..to]]);
        var zlib = new MemoryStream();
        using (var z = new ZLibStream(zlib, CompressionLevel.Optimal, true))
            z.Write(body);
        byte[][] sent = packets switch
        {
            "plain" => [Packet(7, [0, .. body])],
            "zlib" => [Packet(7, [2, .. zlib.ToArray()])],
            "length off by one" => [Packet(7, [0, .. body], 1)],
            "unknown compression" => [Packet(7, [1, .. body])],
            "fragment announcing a wrong rest" => [Fragment(0, 20, body.Length - 20), Fragment(20, body.Length, 3)],
            _ => [Packet(8, [7, 0, 0, 0, 0, 0, .. body[..5]])]
        };
        var received = new List<object>();
        ControlChannelMessageReceivedDelegate receive = (_, message) => received.Add(message);
        Device.OnControlChannelMessageReceived += receive;
        var site = new VpnProxySite(new VpnSite { Name = "Site A" }, Device);
        foreach (var packet in sent)
            site.HandleControlPacket(packet, packet.Length, true);
        Device.OnControlChannelMessageReceived -= receive;

        // A packet that is delivered yields exactly one display-message, and a refused packet
        // yields nothing.
        Assert.Equal(delivered ? ["display-message"] : [], received.Select(m => (string)((JsonNode)m)["method"]));
    }

    /// <summary>
    /// Frames the payload as marker 250, the subtype and a big-endian 16-bit length. For example, a
    /// 57-byte payload gives 0x00 0x39, and lengthError 1 writes 58 instead.
    /// </summary>
    private static byte[] Packet(byte subtype, byte[] payload, int lengthError = 0) =>
        [250, subtype, (byte)((payload.Length + lengthError) >> 8), (byte)(payload.Length + lengthError), .. payload];

    /// <summary>
    /// Cases in order: a zero weight loses, and a tie at zero weight goes to gw0. A gateway dead
    /// 10s ago loses. A gateway dead 40s ago beats one with an unhealthy app. When both are dead,
    /// the one that died longer ago is picked. With both dead, an unhealthy count of 2 loses to 1.
    /// </summary>
    [Theory]
    [InlineData(0, 100, 0, 0, 0, 0, 1)]
    [InlineData(0, 0, 0, 0, 0, 0, 0)]
    [InlineData(100, 100, 10, 0, 0, 0, 1)]
    [InlineData(0, 0, 10, 0, 0, 0, 1)]
    [InlineData(100, 100, 40, 0, 0, 1, 0)]
    [InlineData(100, 100, 20, 10, 0, 0, 0)]
    [InlineData(100, 100, 20, 10, 2, 1, 1)]
    public void GatewayIsPickedByWeightHealthAndFailures(int weight0, int weight1, int deadSecondsAgo0, int deadSecondsAgo1, uint unhealthy0, uint unhealthy1, int picked)
    {
        var now = DateTime.Now;
        // A deadSecondsAgo of 0 means the gateway was never dead, so DeadAt is DateTime.MinValue.
        VpnGateway Gateway(string id, int weight, int deadSecondsAgo, uint unhealthy) => new()
        {
            Id = id, Hostname = "127.0.0.1", Port = 9, Protocol = "tls", Weight = weight, AppsUnhealthy = unhealthy,
            DeadAt = deadSecondsAgo == 0 ? DateTime.MinValue : now.AddSeconds(-deadSecondsAgo)
        };
        List<VpnGateway> gateways = [Gateway("gw0", weight0, deadSecondsAgo0, unhealthy0), Gateway("gw1", weight1, deadSecondsAgo1, unhealthy1)];
        var site = new VpnProxySite(new VpnSite { Name = "Site A", Gateways = gateways }, Device);

        // Empty certificate strings make Connect fail after it has chosen a gateway.
        Assert.Equal(VpnErrorCode.BadCACertificate, site.Connect("", ""));
        // Only the gateway that was tried gets a DeadAt at or after now.
        Assert.Equal([picked], Enumerable.Range(0, 2).Where(i => gateways[i].DeadAt >= now));
    }
}
