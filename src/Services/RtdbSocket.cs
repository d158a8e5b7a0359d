using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace CylaRex.Services;

/// <summary>
/// Persistent Firebase RTDB connection over the realtime (.ws) protocol.
/// Best-effort: when not connected, IsReady is false and every caller
/// falls back to plain HTTPS.
/// </summary>
public sealed class RtdbSocket : IDisposable
{
    /// <summary>
    /// Only the host (and port) is kept; the scheme and any path are dropped before building the
    /// socket URL, which is ws:// when the database URL is http://.
    /// </summary>
    static readonly Uri DbUri = new(FirebaseService.DatabaseUrl);
    static readonly string DbHost = DbUri.Authority;
    static readonly string WsScheme = DbUri.Scheme == "http" ? "ws://" : "wss://";
    /// <summary>
    /// The first DNS label is the database namespace, e.g. host "abc.firebaseio.com" gives ns
    /// "abc".
    /// </summary>
    static readonly string Namespace = DbHost.Split('.')[0];

    readonly CancellationTokenSource _life = new();
    readonly SemaphoreSlim _sendLock = new(1, 1);
    readonly Dictionary<string, (string Op, JsonNode Data)> _pending = new();
    readonly object _gate = new();
    ClientWebSocket? _ws;
    int _r;                       // frame counter
    int _authR;                   // counter of the in-flight auth frame
    volatile bool _ready;
    bool _disposed;
    DateTime _authedAt;           // last successful auth (UTC); refreshed before expiry

    public bool IsReady => _ready && _ws?.State == WebSocketState.Open;

    public void Start() => _ = RunAsync();

    async Task RunAsync()
    {
        var host = DbHost;
        int backoffMs = 1000;
        while (!_life.IsCancellationRequested)
        {
            var ws = new ClientWebSocket();
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            // Published before connecting so FlushAsync and SendRawAsync always target the newest
            // socket.
            _ws = ws;
            _ready = false;
            string? redirect = null;
            try
            {
                using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
                connectCts.CancelAfter(TimeSpan.FromSeconds(10));
                await ws.ConnectAsync(new Uri(WsScheme + host + "/.ws?v=5&ns=" + Namespace), connectCts.Token);
                // Backoff resets only after a connect succeeds, so repeated connect failures keep
                // growing the delay.
                backoffMs = 1000;
                // A normal close or a socket error returns null and goes to backoff. Only an
                // explicit redirect gives a host.
                redirect = await ReceiveLoopAsync(ws);   // blocks until the socket closes
            }
            catch { /* connect/socket failure -> caller falls back to HTTPS, we reconnect below */ }
            finally
            {
                _ready = false;
                try { ws.Abort(); } catch { }
                ws.Dispose();
            }
            if (_life.IsCancellationRequested) break;
            // A redirect reconnects at once with no delay and keeps the current backoff value.
            if (redirect is not null) host = redirect;   // RTDB asked us to move to another node
            else
            {
                try { await Task.Delay(backoffMs, _life.Token); } catch { break; }
                // Delays run 1s, 2s, 4s, 8s, then stay capped at 15s.
                backoffMs = Math.Min(backoffMs * 2, 15000);
                redirect = null;
            }
        }
    }

    // Returns a non-null string when the server asked us to move to another node.
    async Task<string?> ReceiveLoopAsync(ClientWebSocket ws)
    {
        var buf = new byte[8192];
        var msg = new StringBuilder();
        while (ws.State == WebSocketState.Open && !_life.IsCancellationRequested)
        {
            msg.Clear();
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(buf, _life.Token);
                // A server close ends this connection. RunAsync then backs off and reconnects.
                if (r.MessageType == WebSocketMessageType.Close) return null;
                msg.Append(Encoding.UTF8.GetString(buf, 0, r.Count));
            } while (!r.EndOfMessage);

            JsonNode? nodeRoot;
            try { nodeRoot = JsonNode.Parse(msg.ToString()); }
            catch { continue; }
            if (nodeRoot is not JsonObject msgJ) continue;
            var t = (string?)msgJ["t"];
            var data = msgJ["d"];
            if (t == "c" && data is not null)               // control message
            {
                var ct = (string?)data["t"];
                if (ct == "h") await AuthAsync(ws);         // handshake → authenticate
                else if (ct == "r") return (string?)data["d"]; // redirect to another node
            }
            else if (t == "d" && data is not null)          // data message (our auth ack)
            {
                int r2 = (int?)data["r"] ?? 0;
                var st = (string?)data["b"]?["s"];
                // Only the ack for the latest auth frame changes readiness. r == 0 means the reply
                // had no request id and is ignored.
                if (r2 != 0 && r2 == _authR)
                {
                    _ready = st == "ok";
                    // Writes queued while not ready go out as soon as auth succeeds.
                    if (_ready) { _authedAt = DateTime.UtcNow; await FlushAsync(); }
                }
            }
            // Refresh before the ~1h idToken expiry so a long-lived connection
            // keeps its authenticated handle.
            if (_ready && DateTime.UtcNow - _authedAt > TimeSpan.FromMinutes(45))
            {
                // Stamped before awaiting so later frames don't trigger a second refresh while
                // this one is in flight.
                _authedAt = DateTime.UtcNow;
                await AuthAsync(ws);
            }
        }
        return null;
    }

    async Task AuthAsync(ClientWebSocket ws)
    {
        var token = await FirebaseAuthService.Instance.GetIdTokenAsync();
        if (token is null) return;
        // Shares the frame counter with writes so every request id on the connection is unique.
        _authR = Interlocked.Increment(ref _r);
        await SendRawAsync(ws, new JsonObject
        {
            ["t"] = "d",
            ["d"] = new JsonObject
            {
                ["r"] = _authR,
                ["a"] = "auth",
                ["b"] = new JsonObject { ["cred"] = token },
            },
        });
    }

    /// <summary>Queue a write and flush through the socket. Coalesces per path so
    /// a slow moment never backs up redundant writes. Only queues until ready.</summary>
    public void Put(string path, JsonNode? data)
    {
        // Last write per path wins. An earlier unsent value for the same path is replaced, not
        // sent.
        lock (_gate) _pending[path] = ("p", data!);
        // When not ready the entry stays queued until a successful auth flushes it.
        if (IsReady) _ = FlushAsync();
    }

    async Task FlushAsync()
    {
        var ws = _ws;
        if (ws is null) return;
        List<KeyValuePair<string, (string Op, JsonNode Data)>> batch;
        lock (_gate)
        {
            if (_pending.Count == 0) return;
            // Snapshot under the lock and send outside it, so Put is never blocked behind network
            // I/O.
            batch = _pending.ToList();
            _pending.Clear();
        }
        foreach (var (path, (op, data)) in batch)
        {
            await SendRawAsync(ws, new JsonObject
            {
                ["t"] = "d",
                ["d"] = new JsonObject
                {
                    ["r"] = Interlocked.Increment(ref _r),
                    ["a"] = op,
                    ["b"] = new JsonObject { ["p"] = "/" + path, ["d"] = data?.DeepClone() },
                },
            });
        }
    }

    async Task SendRawAsync(ClientWebSocket ws, JsonNode msg)
    {
        var bytes = Encoding.UTF8.GetBytes(msg.ToJsonString());
        // ClientWebSocket allows only one send at a time. This serializes auth and write frames.
        await _sendLock.WaitAsync();
        try
        {
            // A socket that is no longer open drops the frame silently. Its data is not requeued.
            if (ws.State == WebSocketState.Open)
                await ws.SendAsync(bytes, WebSocketMessageType.Text, true, _life.Token);
        }
        catch { _ready = false; /* send failed -> not ready until the next auth */ }
        finally { _sendLock.Release(); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _ready = false;
        // Cancelling ends the receive loop and the backoff delay, so RunAsync exits without
        // reconnecting.
        _life.Cancel();
        try { _ws?.Abort(); } catch { }
    }
}
