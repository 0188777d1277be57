using System.Runtime.InteropServices;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Service;

namespace Shared.Client.App;

/// <summary>
/// The start: `ui [--data DIR] [--web] [--driver proxy|service]` serves the UI on DIR/ui.sock;
/// `service [--data DIR] [--driver proxy|service]` serves configurators on DIR/service.sock.
/// </summary>
public static class Program
{
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(30);

    public static async Task<int> Main(string[] args)
    {
        var mode = args.FirstOrDefault();
        // With no --driver the proxy driver is used. Any driver other than the two named is a
        // usage error.
        var driver = Option(args, "--driver") ?? LogicFactory.ProxyDriver;
        if (mode is not ("ui" or "service") || driver is not (LogicFactory.ProxyDriver or LogicFactory.ServiceDriver))
        {
            Console.Error.WriteLine("usage: ui|service [--data DIR] [--web] [--driver proxy|service]");
            // Exit code 2 for wrong usage, before anything is logged or started.
            return 2;
        }

        // A relative or default "data" directory resolves against the working directory at start.
        // Every socket and log path below depends on it.
        var dataDirectory = Path.GetFullPath(Option(args, "--data") ?? "data");
        var isWeb = args.Contains("--web");
        Log.Initialize(Path.Combine(dataDirectory, "logs", "application"));
        App.RegisterAppExceptionHandler();
        var clientType = mode == "service" ? ClientType.Service : isWeb ? ClientType.Web : ClientType.Desktop;
        var logicFactory = new LogicFactory(dataDirectory, clientType, driver);
        var statusProvider = logicFactory.StatusProvider;
        // The registrations live until Main returns. Disposing them would restore the default
        // signal handling.
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);

        if (mode == "ui")
        {
            using var app = new App(logicFactory, new UiServiceListenerFactory(Path.Combine(dataDirectory, "ui.sock"), statusProvider, isWeb));
            // Pings the UI now and then; a UI that no longer answers gets a new listener.
            using var watchdog = new Timer(_ => _ = app.RestartServiceListenerIfNeededAsync(), null, PingInterval, PingInterval);
            await app.RunUntilExit();
        }
        else
        {
            using var service = new ServiceApp(statusProvider,
                new UnixSocketServerCommunicationFactory(Path.Combine(dataDirectory, "service.sock")),
                logicFactory.ConfiguratorManager, new AlwaysOnHeadlessPlatformTools(), logicFactory, dataDirectory);
            await service.StartService(blocking: true);
        }

        return 0;

        void Stop(PosixSignalContext context)
        {
            // Cancelling the default termination lets Shutdown run and Main return 0 normally.
            context.Cancel = true;
            statusProvider.Shutdown();
        }
    }

    private static string Option(string[] args, string name)
    {
        var index = Array.IndexOf(args, name);
        // An option's value is the next argument. An option given last gets null, so the default
        // applies. "--data --web" takes "--web" as the directory.
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }
}
