// Plumbing of the stand-in web hosts (controller, identity providers): a Kestrel server on
// 127.0.0.1 only, HTTPS when given a certificate, without logging noise.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Hosts;

internal static class HttpHost
{
    public static WebApplication Create(string dir, int port, X509Certificate2 certificate)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = dir, Args = [] });
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o =>
        {
            if (certificate != null)
                o.UseHttps(certificate);
        }));
        return builder.Build();
    }

    /// <summary>Starts the host and returns the port it listens on.</summary>
    public static int Start(WebApplication app)
    {
        app.StartAsync().GetAwaiter().GetResult();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        return new Uri(address).Port;
    }
}
