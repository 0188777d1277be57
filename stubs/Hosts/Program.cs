// The stand-in hosts as a console program: `dotnet run --project stubs/Hosts -- [--dir DIR]`
// (default DIR ./hosts-data). Starts the controller, gateway, identity provider and VPN driver service
// stand-ins on 127.0.0.1, writes DIR/profile-url.txt and runs until Ctrl+C or SIGTERM.
using System.Runtime.InteropServices;

namespace Hosts;

public static class Program
{
    public static void Main(string[] args)
    {
        var at = Array.IndexOf(args, "--dir");
        var dir = at >= 0 && at + 1 < args.Length ? args[at + 1] : "hosts-data";
        using var hosts = StandInHosts.Start(dir);
        Console.WriteLine($"controller:        {hosts.ControllerUrl}");
        Console.WriteLine($"gateway:           127.0.0.1:{hosts.GatewayPort}");
        Console.WriteLine($"identity provider: http://127.0.0.1:{hosts.IdentityProviderPort}");
        Console.WriteLine($"driver service:    {hosts.DriverSocketPath}");
        Console.WriteLine($"CA:                {Path.Combine(hosts.Dir, "ca.pem")}");
        Console.WriteLine($"profile URL:       {hosts.ProfileUrl}");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
        stop.Wait();
    }
}
