using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Gets a new token from an external identity provider through the user's browser: the link goes to the UI
/// and the provider's answer comes back to a listener on 127.0.0.1.
/// </summary>
public abstract class ProviderHandler
{
    private readonly object _lock = new();
    private HttpListener _listener;

    /// <summary>
    /// Starts getting a new token. True: the token is there already (no user input needed); false: onInput runs
    /// when the provider has answered (with or without a token).
    /// </summary>
    public abstract bool RenewToken(System.Action onInput, Guid? liveAppInstance, bool switchUser, bool autoLoginOngoing);

    public virtual void CleanUp()
    {
        StopListener();
    }

    /// <summary>
    /// Listens on http://127.0.0.1:&lt;free port&gt;/&lt;path&gt;/ and returns that URL. handleRequest returns null
    /// while the request is not the provider's answer (400, keep listening); otherwise the browser gets a
    /// closing page, the listener stops and the returned action runs.
    /// </summary>
    protected string StartListener(string path, Func<NameValueCollection, Task<System.Action>> handleRequest)
    {
        StopListener();
        var url = $"http://127.0.0.1:{FreePort()}/{path}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        lock (_lock)
        {
            _listener = listener;
        }

        Log.Debug($"Listening for the identity provider's answer on '{url}'.");
        _ = Task.Run(() => ServeAsync(listener, handleRequest));
        return url;
    }

    protected void StopListener()
    {
        HttpListener listener;
        lock (_lock)
        {
            listener = _listener;
            _listener = null;
        }

        if (listener == null)
        {
            return;
        }

        try
        {
            listener.Close();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    protected static string AppendQuery(string url, string query)
    {
        return url + (url.Contains('?') ? "&" : "?") + query;
    }

    private async Task ServeAsync(HttpListener listener, Func<NameValueCollection, Task<System.Action>> handleRequest)
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            System.Action completion;
            try
            {
                completion = await handleRequest(await ReadParametersAsync(context.Request));
            }
            catch (Exception e)
            {
                Log.Warn($"Handling the identity provider's answer failed: {e.Message}");
                completion = null;
            }

            Respond(context.Response, completion != null);
            if (completion == null)
            {
                continue;
            }

            lock (_lock)
            {
                if (_listener == listener)
                {
                    _listener = null;
                }
            }

            listener.Close();
            completion();
            return;
        }
    }

    /// <summary>
    /// The query parameters, and those of a form body.
    /// </summary>
    private static async Task<NameValueCollection> ReadParametersAsync(HttpListenerRequest request)
    {
        var parameters = new NameValueCollection(request.QueryString);
        if (request.HasEntityBody &&
            (request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
        {
            using var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8);
            parameters.Add(HttpUtility.ParseQueryString(await reader.ReadToEndAsync()));
        }

        return parameters;
    }

    private static void Respond(HttpListenerResponse response, bool done)
    {
        try
        {
            var text = done
                ? "<html><body>Sign-in finished. You can close this window.</body></html>"
                : "<html><body>This is not a sign-in answer.</body></html>";
            var body = Encoding.UTF8.GetBytes(text);
            response.StatusCode = done ? 200 : 400;
            response.ContentType = "text/html; charset=utf-8";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body);
            response.Close();
        }
        catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException)
        {
            Log.Debug($"Answering the browser failed: {e.Message}");
        }
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
