using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Hosts;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.IdentityProviders;
using Shared.Communication.Rpc.Fetcher.Factory;
using Tests.Support;
using Xunit;

namespace Tests;

/// <summary>Device claims to the controller and the gateways; device scripts only when verified and unchanged.</summary>
public class DeviceClaimsTests
{
    private static readonly byte[] Script = Encoding.UTF8.GetBytes("echo ok\n");
    private static readonly byte[] Tampered = Encoding.UTF8.GetBytes("echo owned\n");

    [Fact]
    public async Task DeviceClaimsReachTheControllerAndTheGateways()
    {
        using var h = new ClientHarness();
        await h.SignInAsync();
        var atController = (await h.Hosts.WaitForAsync("controller.authorization", r => r.Data["deviceClaims"] != null)).Data["deviceClaims"]!;
        var atGateway = (await h.Hosts.WaitForAsync("gateway.login", r => r.Data["deviceClaims"] != null)).Data["deviceClaims"]!;
        Assert.Equal(Environment.MachineName, (string)atController["machineName"]);
        Assert.Equal(RuntimeInformation.OSDescription, (string)atController["os"]!["name"]);
        var macAddresses = atController["macAddresses"]!.AsArray().Select(m => PhysicalAddress.Parse((string)m!));
        Assert.All(NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet),
            n => Assert.Contains(n.GetPhysicalAddress(), macAddresses));
        Assert.True((bool)atController["onDemand"]!["hostsFile"]);
        Assert.True((bool)atGateway["onDemand"]!["hostsFile"]);
        Assert.Equal((string)atController["deviceId"], (string)atGateway["deviceId"]);
    }

    /// <summary>ControllerFetcher drops the scripts and runScript claims unless a DNS-name list signed with the product's key names the controller.</summary>
    [Theory]
    [InlineData("none", true, new[] { "marker" })]
    [InlineData("other-key", true, new[] { "marker" })]
    [InlineData("malformed", true, new[] { "marker" })]
    [InlineData("none", false, new[] { "script", "marker" })]
    public void ScriptsNeedAVerifiedDnsNameList(string jwts, bool withScripts, string[] claimsKept)
    {
        var dnsNames = new JsonObject { ["names"] = new JsonArray("controller.test"), ["expiration"] = DateTime.UtcNow.AddDays(1).ToString("o") };
        var response = new JsonObject
        {
            ["claimsToken"] = new Jwt().Sign(new JsonObject { ["jti"] = "c1" }),
            ["onDemandClaims"] = JsonNode.Parse("""[{"name":"script","command":"runScript","args":["check"]},{"name":"marker","command":"fileExists","args":["/x"]}]"""),
            ["deviceScriptChecksums"] = withScripts ? JsonNode.Parse("""[{"name":"check","filename":"check.sh","checksumSha256":"00"}]""") : new JsonArray(),
            ["verifiedDnsNamesJwts"] = jwts switch { "other-key" => new JsonArray(new Jwt().Sign(dnsNames)), "malformed" => new JsonArray("a.b"), _ => new JsonArray() }
        };
        var fetcher = new ControllerFetcher(new CannedFetcher(response.ToJsonString()), "controller.test");
        var data = fetcher.GetClaimsToken(new CredentialProvider(new ProviderNameObject { Name = "local" }), null, null, null);
        Assert.Empty(data.DeviceScriptChecksums);
        Assert.Equal(claimsKept, data.OnDemandClaims.Select(c => c.Name));
    }

    /// <summary>DeviceScriptHandler runs a script only when its file matches the controller's checksum, downloading it when missing or changed.</summary>
    [Theory]
    [InlineData(null, false, "ok", 1)]
    [InlineData(null, true, null, 1)]
    [InlineData("script", false, "ok", 0)]
    [InlineData("tampered", false, "ok", 1)]
    public async Task OnDemandScriptClaimRunsOnlyAVerifiedScript(string localFile, bool downloadTampered, string output, int downloads)
    {
        var dir = Directory.CreateTempSubdirectory("sdp-scripts-").FullName;
        try
        {
            var scripts = Path.Combine(dir, "scripts");
            if (localFile != null)
            {
                Directory.CreateDirectory(scripts);
                File.WriteAllBytes(Path.Combine(scripts, "check.sh"), localFile == "script" ? Script : Tampered);
            }
            var settings = new FileSettingsManager(Path.Combine(dir, "settings.json"), false, scripts);
            var handler = new DeviceClaimsHandler(new NullSystemInformationProvider(), new DefaultOnDemandClaimProvider(),
                new DeviceScriptHandler(settings, [new ShellScriptExtensionHandler()]), settings);
            var downloaded = 0;
            await handler.StartDeviceClaimsUpdateAsync(
                [new() { Name = "check", Command = "runScript", Args = ["check"] }, new() { Name = "marker", Command = "fileExists", Args = [typeof(object).Assembly.Location] }],
                [new() { Name = "check", Filename = "check.sh", ChecksumSha256 = Convert.ToHexString(SHA256.HashData(Script)) }],
                names =>
                {
                    downloaded++;
                    return [new() { Name = "check", Filename = "check.sh", File = downloadTampered ? Tampered : Script }];
                });
            var onDemand = (ComparableDictionary)handler.DeviceClaimsToken.Claims["onDemand"];
            Assert.Equal(output, ((string)onDemand["check"])?.Trim());
            Assert.Equal(true, onDemand["marker"]);
            Assert.Equal(downloads, downloaded);
            handler.CleanUp();
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    private sealed class CannedFetcher(string json) : IRestFetcher
    {
        public TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader header, int extraTimeout) where TOut : new() =>
            JsonSerializer.Deserialize<TOut>(json);

        public void Connect() { }
        public void ResetConnection() { }
        public void Upload(string location, string filePath, AuthorizationHeader header) { }
        public void Dispose() { }
    }
}
