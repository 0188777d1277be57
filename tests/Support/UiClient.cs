/*
 * Acts as a UI on the client's Unix socket. It connects, retrying for up to 20 s, and starts a
 * background reader that adds each incoming JSON line to a shared list. CallAsync sends a JSON-RPC
 * request with the next id and polls that list every 50 ms for the reply with the same id;
 * notifications such as setModel are read from the same list. Forget clears the list, so later
 * waits only see what arrives after it. The list is only touched under its lock, since the reader
 * adds to it while tests read it.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Tests.Support;

/// <summary>A UI as its user runs one: newline-delimited JSON-RPC 2.0 on the client's UI socket.</summary>
public sealed class UiClient : IDisposable
{
    private readonly Socket _socket = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
    private readonly StreamReader _reader;
    private readonly List<JsonNode> _received = new();
    private int _nextId;

    public UiClient(string socketPath)
    {
        // Connect is retried every 100 ms until 20 s have passed; after that the filter lets the
        // SocketException through to the caller.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            try
            {
                _socket.Connect(new UnixDomainSocketEndPoint(socketPath));
                break;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(100);
            }
        }
        _reader = new StreamReader(new NetworkStream(_socket), Encoding.UTF8);
        // The reader runs unawaited for the life of the socket and sets Closed when it stops.
        _ = Task.Run(ReadAsync);
    }

    public bool Closed { get; private set; }

    /// <summary>The notifications (method + params) received so far.</summary>
    public List<JsonNode> Notifications(string method)
    {
        // The filter runs on the list under the lock and returns a copy, so callers can enumerate
        // it while the reader keeps adding.
        lock (_received) return _received.Where(m => (string)m["method"] == method).ToList();
    }

    /// <summary>
    /// setModel params may come as an array holding the model or as the model itself; Unwrap takes
    /// the first element in the array case.
    /// </summary>
    public JsonNode LastModel => Notifications("setModel").LastOrDefault()?["params"] is JsonNode p ? Unwrap(p) : null;

    /// <summary>Calls a method with named params and returns the whole answer (result or error).</summary>
    public async Task<JsonNode> CallAsync(string method, object parameters = null)
    {
        var id = Interlocked.Increment(ref _nextId);
        // Parameters are serialized into a JSON object with the property names used as they stand;
        // null gives {}.
        var request = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(parameters ?? new { })) };
        Send(request);
        return await WaitAsync(() => Received().FirstOrDefault(m => (int?)m["id"] == id), $"answer to {method}");
    }

    /// <summary>Drops what was received so far: later waits see only what comes after.</summary>
    public void Forget()
    {
        lock (_received) _received.Clear();
    }

    /// <summary>Waits for a setModel whose state matches (among those after the first <paramref name="after"/>).</summary>
    public Task<JsonNode> WaitForModelAsync(Func<JsonNode, bool> match, int seconds = 30, int after = 0) =>
        WaitAsync(() => Notifications("setModel").Skip(after).Select(n => Unwrap(n["params"])).LastOrDefault(m => m != null && match(m)), "model", seconds);

    public async Task<T> WaitAsync<T>(Func<T> probe, string what, int seconds = 30) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            // The first non-null probe result is returned; on timeout the exception names what was
            // awaited and includes the last model, to show the state that was reached.
            if (probe() is { } found) return found;
            await Task.Delay(50);
        }
        throw new TimeoutException($"No {what} within {seconds} s. Last model: {LastModel?.ToJsonString()}");
    }

    public static JsonNode Pending(JsonNode model, string type) =>
        model["pendingActions"]!.AsArray().FirstOrDefault(a => (string)a!["type"] == type);

    public static bool HasPending(JsonNode model, string type) => Pending(model, type) != null;

    public void Dispose() => _socket.Dispose();

    private static JsonNode Unwrap(JsonNode p) => p is JsonArray a ? a.FirstOrDefault() : p;

    private List<JsonNode> Received()
    {
        lock (_received) return _received.ToList();
    }

    private void Send(JsonNode message)
    {
        // The socket lock keeps the lines of concurrent calls from interleaving.
        lock (_socket) _socket.Send(Encoding.UTF8.GetBytes(message.ToJsonString() + "\n"));
    }

    private async Task ReadAsync()
    {
        try
        {
            // ReadLineAsync returns null at end of stream, which ends the loop; IO and dispose
            // exceptions end it too.
            while (await _reader.ReadLineAsync() is { } line)
            {
                var message = JsonNode.Parse(line);
                lock (_received) _received.Add(message);
            }
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        Closed = true;
    }
}
