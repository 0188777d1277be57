using Hosts;
using Shared.Client.App;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Debug;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests.Support;

/// <summary>
/// The stand-in hosts and the client in UI mode, joined as the start joins them (LogicFactory, App,
/// the UI socket listener), in temporary folders; a UiClient connected to it.
/// </summary>
public sealed class ClientHarness : IDisposable
{
    private readonly Task _appTask;
    private readonly App _app;

    public ClientHarness(string driver = LogicFactory.ProxyDriver, HostsConfig config = null, bool isWeb = false, bool startHosts = true)
    {
        Root = Directory.CreateTempSubdirectory("sdp-test-").FullName;
        DataDirectory = Path.Combine(Root, "client");
        Directory.CreateDirectory(DataDirectory);
        Log.Initialize(Path.Combine(DataDirectory, "logs", "application"));
        if (startHosts)
        {
            config ??= HostsConfig.Load(Path.Combine(AppContext.BaseDirectory, "hosts.json"));
            config.DriverSocket = Path.Combine(DataDirectory, "driver.sock");
            Hosts = StandInHosts.Start(Path.Combine(Root, "hosts"), config);
        }
        Factory = new LogicFactory(DataDirectory, isWeb ? ClientType.Web : ClientType.Desktop, driver);
        _app = new App(Factory, new UiServiceListenerFactory(Path.Combine(DataDirectory, "ui.sock"), Factory.StatusProvider, isWeb));
        _appTask = Task.Run(() => _app.RunUntilExit());
        Ui = new UiClient(Path.Combine(DataDirectory, "ui.sock"));
    }

    public string Root { get; }
    public string DataDirectory { get; }
    public StandInHosts Hosts { get; }
    public LogicFactory Factory { get; }
    public UiClient Ui { get; }
    public Task AppTask => _appTask;
    public App App => _app;

    /// <summary>ready, then the stand-ins' profile URL with that identity provider: until its login action is pending.</summary>
    public async Task<System.Text.Json.Nodes.JsonNode> OpenProfileAsync(string provider = "local", string pending = "credentialsLogin")
    {
        await Ui.CallAsync("ready");
        await Ui.CallAsync("setProvidedUrl", new { url = Hosts.ProfileUrl.Replace("provider=local", "provider=" + provider) });
        return await Ui.WaitForModelAsync(m => UiClient.HasPending(m, pending));
    }

    /// <summary>A stored-settings blob (as a web client keeps it) with the stand-ins' profile selected; edit adds to it.</summary>
    public string StoredSettingsBlob(Action<FileSettingsManager, FileSecureStorage> edit)
    {
        var directory = Directory.CreateDirectory(Path.Combine(Root, "blob")).FullName;
        var settings = new FileSettingsManager(Path.Combine(directory, "settings.json"), true, directory);
        var storage = new FileSecureStorage(Path.Combine(directory, "secure-storage.json"), settings);
        settings.Profile = new Setup(storage, settings, new SessionCollection()).AddProfile(Hosts.ProfileUrl).ExtractedId;
        edit(settings, storage);
        return storage.ToBlob();
    }

    /// <summary>The profile, then user name and password: until the sites are connected.</summary>
    public async Task<System.Text.Json.Nodes.JsonNode> SignInAsync(string username = "alice", string password = null)
    {
        await OpenProfileAsync();
        await Ui.CallAsync("loginCredentials", new { username, password = password ?? username + "-password" });
        return await WaitForConnectedAsync();
    }

    public Task<System.Text.Json.Nodes.JsonNode> WaitForConnectedAsync() => Ui.WaitForModelAsync(m => (string)m["connectionStatus"] == "Connected" &&
        m["sites"]!.AsArray().Count > 0 && m["sites"]!.AsArray().All(s => (string)s!["status"] == "connected"));

    /// <summary>SignInAsync, then until the gateway has a session for every site.</summary>
    public async Task<System.Text.Json.Nodes.JsonNode> SignInAtGatewayAsync(string username = "alice")
    {
        var model = await SignInAsync(username);
        foreach (var site in model["sites"]!.AsArray().Select(s => (string)s!["name"]))
            await Hosts.WaitForAsync("gateway.login", r => r.User == username && (string)r.Data?["site"] == site && r.Data?["error"] == null);
        return model;
    }

    public void Dispose()
    {
        Factory.StatusProvider.Shutdown();
        _appTask.Wait(TimeSpan.FromSeconds(20));
        _app.Dispose();
        Ui.Dispose();
        Hosts?.Dispose();
        try
        {
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
        }
    }
}
