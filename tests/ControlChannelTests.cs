/*
 * The first test puts JSON-RPC over an in-memory stream pair and plays the gateway. It reads the
 * update-tokens request line and answers with an error code, then checks which exception the
 * handler's GetResult throws and the TokenId it carries. The second test signs in, cuts the Site A
 * tunnel through the SSL shim, and waits for a disconnect followed by a newer error-free login for
 * that site.
 */
using System.Text;
using System.Text.Json.Nodes;
using Nerdbank.Streams;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens;
using Shared.Proxy;
using Shared.Ssl;
using StreamJsonRpc;
using Tests.Support;
using Xunit;

namespace Tests;

/// <summary>Rules under the sites and the gateway requests: the gateway's error codes become the failures GatewayLogic handles; a lost channel is rebuilt.</summary>
public class ControlChannelTests
{
    [Theory]
    [InlineData(0, typeof(SessionNotFoundException), null)]
    [InlineData(1, typeof(OperationFailedException), null)]
    [InlineData(3, typeof(ClaimsTokenInvalidException), "claims-1")]
    [InlineData(4, typeof(NewEntitlementTokenRequiredException), "entitlement-1")]
    [InlineData(5, typeof(NewClaimsTokenRequiredException), "claims-1")]
    [InlineData(9, typeof(InvalidDeviceClaimsException), null)]
    [InlineData(-32000, typeof(OperationFailedException), null)]
    public async Task GatewayErrorCodeBecomesItsFailure(int code, Type failure, string tokenId)
    {
        // Two connected streams: the client end is wrapped in newline-delimited JSON-RPC, and the
        // server end is read and written as raw lines.
        var (client, server) = FullDuplexStream.CreatePair();
        var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(client, client, new SystemTextJsonFormatter()));
        rpc.StartListening();
        using var channel = new ControlChannelClient(rpc, 1, "test");
        // Token ids are set so that failures carrying one can be matched. Code 4 yields
        // entitlement-1, codes 3 and 5 yield claims-1, and the rest carry none.
        var handler = channel.BeginUpdateTokens(TokenParser.ParseClaimsToken(Jwt(new JsonObject { ["jti"] = "claims-1" })), null,
            TokenParser.ParseEntitlementToken(Jwt(new JsonObject { ["jti"] = "entitlement-1", ["site"] = new JsonObject { ["name"] = "Site A" } })));

        var request = JsonNode.Parse((await new StreamReader(server).ReadLineAsync())!)!;
        Assert.Equal("update-tokens", (string)request["method"]);
        // The request's id is echoed so JSON-RPC pairs this error with the pending call.
        var error = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = request["id"]!.DeepClone(), ["error"] = new JsonObject { ["code"] = code, ["message"] = "refused" } };
        await server.WriteAsync(Encoding.UTF8.GetBytes(error.ToJsonString() + "\n"));
        // Polls for up to 500 × 10 ms, about 5 s. GetResult is called even if the wait runs out.
        for (var wait = 0; !handler.ResultCollected() && wait < 500; wait++)
            await Task.Delay(10);

        var e = Assert.Throws(failure, () => handler.GetResult());
        // For exception types without a TokenId property, GetProperty is null, so the ?. gives
        // null, which matches the null rows.
        Assert.Equal(tokenId, failure.GetProperty("TokenId")?.GetValue(e));
    }

    [Fact]
    public async Task LostTunnelGetsANewChannelThatLogsInAgain()
    {
        using var harness = new ClientHarness();
        await harness.SignInAtGatewayAsync();
        var proxy = SdpProxyWrapper.All().Last();
        uint tunnel;
        // The proxy is locked while its Gateways map is read.
        lock (proxy)
            tunnel = proxy.Gateways.Values.Single(g => g.Name == "Site A").Tunnel;
        // Taken before the drop, so the initial login cannot satisfy the wait below.
        var dropped = DateTime.UtcNow;

        SslWrapper.shim_disconnect(tunnel);
        await harness.Hosts.WaitForAsync("gateway.disconnected", r => (string)r.Data["site"] == "Site A");
        await harness.Hosts.WaitForAsync("gateway.login", r => r.Time > dropped && (string)r.Data["site"] == "Site A" && r.Data["error"] == null);
    }

    /// <summary>
    /// Base64url of the payload (padding removed, + to -, / to _) between a fixed first segment and
    /// an empty last one.
    /// </summary>
    internal static string Jwt(JsonNode payload) =>
        "eyJhbGciOiJub25lIn0." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.ToJsonString())).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".";
}
