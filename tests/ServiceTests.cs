/*
 * Starts the headless service app on a background task with a Unix configurator socket, then
 * drives it as a configurator would: one JSON line out, one JSON line back. Bad and incomplete
 * commands are refused first. Then wrong credentials and the profile URL are set, and status is
 * polled until the invalid-password error appears. The right credentials make the service sign in
 * by itself until it reports Connected and the gateway logs a login for alice. The finally block
 * disposes the service before stopping the hosts and deleting the temporary folder.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Hosts;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Factory;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Service;
using Xunit;

namespace Tests;

/// <summary>The headless service, configured over its configurator socket, signs in by itself.</summary>
public class ServiceTests
{
    [Fact]
    public async Task ConfiguredServiceSignsInAndRecoversFromWrongCredentials()
    {
        var root = Directory.CreateTempSubdirectory("sdp-test-").FullName;
        var dir = Path.Combine(root, "client");
        Log.Initialize(Path.Combine(dir, "logs", "application"));
        var hosts = StandInHosts.Start(Path.Combine(root, "hosts"), HostsConfig.Load(Path.Combine(AppContext.BaseDirectory, "hosts.json")));
        var factory = new LogicFactory(dir, ClientType.Service, LogicFactory.ProxyDriver);
        var service = new ServiceApp(factory.StatusProvider, new UnixSocketServerCommunicationFactory(Path.Combine(dir, "service.sock")),
            factory.ConfiguratorManager, new AlwaysOnHeadlessPlatformTools(), factory, dir);
        var run = Task.Run(() => service.StartService(blocking: true));
        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            // The service creates its socket after starting, so connect is retried every 100 ms;
            // the filter lets the 101st failed attempt's exception through and fail the test.
            for (var tries = 0; !socket.Connected; tries++)
            {
                try
                {
                    await socket.ConnectAsync(new UnixDomainSocketEndPoint(Path.Combine(dir, "service.sock")));
                }
                catch (SocketException) when (tries < 100)
                {
                    await Task.Delay(100);
                }
            }
            using var stream = new NetworkStream(socket);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            // Replies are read back strictly in order from one reader, so each helper must be
            // awaited before the next one is called.
            async Task<JsonNode> Send(string line)
            {
                await stream.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"));
                return JsonNode.Parse(await reader.ReadLineAsync())!;
            }
            Task<JsonNode> Command(object command) => Send(System.Text.Json.JsonSerializer.Serialize(command));
            async Task<JsonNode> StatusAsync(Func<JsonNode, bool> match)
            {
                // Polls status every 200 ms; after 30 s the last status is returned unmatched, so
                // the assertions below fail showing it instead of waiting forever.
                for (var deadline = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(200))
                {
                    var status = await Command(new { command = "status" });
                    if (match(status) || DateTime.UtcNow > deadline) return status;
                }
            }

            // A non-JSON line gets ok false, an unknown command gets an error text, a profile URL
            // the service does not take is refused, and set-credentials without a password is
            // refused.
            Assert.False((bool)(await Send("not json"))["ok"]);
            Assert.Contains("Unknown command", (string)(await Command(new { command = "reboot" }))["error"]);
            Assert.False((bool)(await Command(new { command = "set-profile-url", url = "evsatix://profile" }))["ok"]);
            Assert.False((bool)(await Command(new { command = "set-credentials", username = "alice" }))["ok"]);

            // The wrong password is accepted as a setting; the failure only shows once the profile
            // is set and the service tries to sign in.
            Assert.True((bool)(await Command(new { command = "set-credentials", username = "alice", password = "wrong" }))["ok"]);
            var profile = await Command(new { command = "set-profile-url", url = hosts.ProfileUrl });
            Assert.True((bool)profile["ok"]);
            var failed = await StatusAsync(s => s["errorMessage"] != null);
            Assert.Equal(DisplayMessages.InvalidPassword, (string)failed["errorMessage"]);
            Assert.NotEqual("Connected", (string)failed["connectionStatus"]);
            // The failed status still names the profile that set-profile-url returned.
            Assert.Equal((string)profile["profile"], (string)failed["profile"]);

            // New credentials alone make the service try again, without the profile being set a
            // second time.
            Assert.True((bool)(await Command(new { command = "set-credentials", username = "alice", password = "alice-password" }))["ok"]);
            var signedIn = await StatusAsync(s => (string)s["connectionStatus"] == "Connected");
            Assert.Equal("Connected", (string)signedIn["connectionStatus"]);
            Assert.Null(signedIn["errorMessage"]);
            // The hosts must log a gateway login for alice that carries no error.
            Assert.Equal("alice", (await hosts.WaitForAsync("gateway.login", r => r.Data?["error"] == null)).User);
        }
        finally
        {
            service.Dispose();
            // The wait on the service task is bounded at 20 s before the hosts are stopped.
            run.Wait(TimeSpan.FromSeconds(20));
            hosts.Dispose();
            try
            {
                // An IOException while deleting the temporary folder is ignored, so cleanup does
                // not fail the test.
                Directory.Delete(root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
