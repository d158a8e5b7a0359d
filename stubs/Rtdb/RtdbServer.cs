// Stand-in for the realtime database CylaRex talks to (its REST API: GET with shallow=true, PUT,
// PATCH with multi-path keys, POST push ids, DELETE, null deletes, {".sv":"timestamp"}; and the
// ".ws" socket RtdbSocket speaks: handshake, auth, put/merge), and for the anonymous sign-in
// service FirebaseAuthService calls (under /auth: v1/accounts:signUp and v1/token refresh), which
// answers JWT-shaped ID tokens whose iat is now. JSON tree in memory, served on loopback only.
// It starts empty: it holds no promo, invite, teacher or licence codes, so those checks refuse.
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CylaRex.Rtdb;

/// <summary>
/// Serves an in-memory JSON tree over REST and a websocket, and issues anonymous sign-in tokens,
/// all behind one lock. Writes pass through Normalize and reads through Out, so stored and answered
/// shapes match the real database. The data lasts only while the process runs.
/// </summary>
public sealed class RtdbServer : IDisposable
{
    /// <summary>Path prefix of the sign-in calls; CYLAREX_AUTH_URL = BaseUrl + AuthPrefix.</summary>
    public const string AuthPrefix = "/auth";
    const string PushChars = "-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz";

    readonly WebApplication _app;
    readonly object _gate = new();
    JsonObject _root = new();
    readonly Dictionary<string, string> _refresh = new();   // refresh token → uid
    /// <summary>
    /// The signing key is drawn anew for each server, and refresh tokens live only in _refresh, so
    /// ID and refresh tokens stop working after a restart. The real sign-in service's tokens stay
    /// valid across its restarts.
    /// </summary>
    readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    long _lastPushMs;
    readonly int[] _lastRand = new int[12];

    /// <summary>Database base URL, no trailing slash.</summary>
    public string BaseUrl { get; }
    /// <summary>Sign-in base URL.</summary>
    public string AuthUrl => BaseUrl + AuthPrefix;

    RtdbServer(string url)
    {
        var uri = new Uri(url);
        var ip = uri.IsLoopback && !IPAddress.TryParse(uri.Host, out _) ? IPAddress.Loopback
               : IPAddress.TryParse(uri.Host, out var a) && IPAddress.IsLoopback(a) ? a
               : throw new ArgumentException("The stand-in serves loopback addresses only.", nameof(url));
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.UseKestrel(o => o.Listen(ip, uri.Port));
        _app = b.Build();
        _app.UseWebSockets();
        _app.Run(HandleAsync);
        _app.StartAsync().GetAwaiter().GetResult();
        BaseUrl = _app.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/');
    }

    /// <summary>Starts serving; port 0 picks a free loopback port.</summary>
    public static RtdbServer Start(string url = "http://127.0.0.1:0") => new(url);

    public void Dispose()
    {
        try { _app.StopAsync().GetAwaiter().GetResult(); } catch { }
        ((IDisposable)_app).Dispose();
    }

    /// <summary>Serves on the port or URL given as argument, else CYLAREX_DATABASE_URL, else
    /// http://127.0.0.1:9000, until stopped.</summary>
    public static async Task Main(string[] args)
    {
        string url = args.Length > 0
            ? (args[0].All(char.IsDigit) ? "http://127.0.0.1:" + args[0] : args[0])
            : Environment.GetEnvironmentVariable("CYLAREX_DATABASE_URL") is { Length: > 0 } env ? env : "http://127.0.0.1:9000";
        using var server = Start(url);
        Console.WriteLine($"Rtdb stand-in: CYLAREX_DATABASE_URL={server.BaseUrl} CYLAREX_AUTH_URL={server.AuthUrl}");
        await server._app.WaitForShutdownAsync();
    }

    static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    async Task HandleAsync(HttpContext ctx)
    {
        var path = ctx.Request.Path.Value ?? "/";
        if (path.StartsWith(AuthPrefix + "/", StringComparison.Ordinal)) { await AuthAsync(ctx, path[AuthPrefix.Length..]); return; }
        if (path == "/.ws" && ctx.WebSockets.IsWebSocketRequest) { await SocketAsync(ctx); return; }
        if (!path.EndsWith(".json", StringComparison.Ordinal)) { await Reply(ctx, 404, new JsonObject { ["error"] = "Not found" }); return; }
        // Here every .json request needs an unexpired ID token that this server signed, and any
        // such token may read and write anywhere in the tree. The real database decides both by
        // its security rules.
        if (Verify(ctx.Request.Query["auth"]) == null) { await Reply(ctx, 401, new JsonObject { ["error"] = "Permission denied" }); return; }

        var segs = Segments(path[..^".json".Length]);
        var method = ctx.Request.Method;
        JsonNode? body = null;
        if (method is "PUT" or "PATCH" or "POST")
        {
            try { body = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()); }
            catch { await Reply(ctx, 400, new JsonObject { ["error"] = "Invalid data; couldn't parse JSON object, array, or value." }); return; }
        }
        JsonNode? result;
        lock (_gate)
        {
            switch (method)
            {
                // Among query parameters only shallow is honoured. The real database also filters
                // and orders by parameters such as orderBy and limitToFirst, which this stub
                // ignores and answers with the whole value.
                case "GET":
                    var v = Get(segs);
                    result = ctx.Request.Query["shallow"] == "true" && v is JsonObject o
                        ? new JsonObject(o.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)true)))
                        : Out(v);
                    break;
                case "PUT":
                    result = Out(Set(segs, body));
                    break;
                case "PATCH":
                    if (body is not JsonObject patch) { result = null; break; }
                    var done = new JsonObject();
                    foreach (var (k, pv) in patch.ToList())
                        done[k] = Out(Set(segs.Concat(Segments(k)).ToArray(), pv));
                    result = done;
                    break;
                case "POST":
                    var id = PushId();
                    Set(segs.Append(id).ToArray(), body);
                    result = new JsonObject { ["name"] = id };
                    break;
                case "DELETE":
                    Set(segs, null);
                    result = null;
                    break;
                default:
                    result = new JsonObject { ["error"] = "Method not allowed" };
                    ctx.Response.StatusCode = 405;
                    break;
            }
        }
        if (method == "PATCH" && body is not JsonObject)
        {
            await Reply(ctx, 400, new JsonObject { ["error"] = "Invalid data; couldn't parse JSON object." });
            return;
        }
        await Reply(ctx, ctx.Response.StatusCode, result);
    }

    static async Task Reply(HttpContext ctx, int status, JsonNode? body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await ctx.Response.WriteAsync(body?.ToJsonString() ?? "null");
    }

    static string[] Segments(string path) => path.Split('/', StringSplitOptions.RemoveEmptyEntries);

    // ── The tree ──

    JsonNode? Get(string[] segs)
    {
        JsonNode? cur = _root;
        foreach (var s in segs)
            cur = cur is JsonObject o && o.TryGetPropertyValue(s, out var next) ? next : null;
        return cur;
    }

    /// <summary>Writes value at the path (null or empty deletes) and returns what was stored.</summary>
    JsonNode? Set(string[] segs, JsonNode? value)
    {
        value = Normalize(value, NowMs);
        if (segs.Length == 0) { _root = value as JsonObject ?? new JsonObject(); return value; }
        var cur = _root;
        var chain = new List<(JsonObject Parent, string Key)>();
        foreach (var s in segs[..^1])
        {
            if (cur[s] is not JsonObject next)
            {
                if (value is null) return null;
                next = new JsonObject();
                cur[s] = next;
            }
            chain.Add((cur, s));
            cur = next;
        }
        if (value is null) cur.Remove(segs[^1]);
        else cur[segs[^1]] = value;
        // A parent left with no children disappears, as in the real database.
        for (int i = chain.Count - 1; i >= 0 && chain[i].Parent[chain[i].Key] is JsonObject { Count: 0 }; i--)
            chain[i].Parent.Remove(chain[i].Key);
        return value;
    }

    /// <summary>A detached copy as stored: arrays become index-keyed objects, nulls and empty
    /// objects vanish, {".sv":"timestamp"} becomes the server's milliseconds.</summary>
    static JsonNode? Normalize(JsonNode? n, long now)
    {
        switch (n)
        {
            case null: return null;
            case JsonObject o when o.Count == 1 && o.TryGetPropertyValue(".sv", out var sv):
                return (string?)sv == "timestamp" ? JsonValue.Create(now) : null;
            case JsonObject o:
                var r = new JsonObject();
                foreach (var (k, v) in o) if (Normalize(v, now) is { } c) r[k] = c;
                return r.Count == 0 ? null : r;
            case JsonArray a:
                var ra = new JsonObject();
                for (int i = 0; i < a.Count; i++) if (Normalize(a[i], now) is { } c) ra[i.ToString(CultureInfo.InvariantCulture)] = c;
                return ra.Count == 0 ? null : ra;
            default: return n.DeepClone();
        }
    }

    /// <summary>A copy as the database answers it: an object whose keys are all array indexes,
    /// more than half of them present, comes back as an array.</summary>
    static JsonNode? Out(JsonNode? n)
    {
        if (n is not JsonObject o) return n?.DeepClone();
        var idx = o.Select(kv => int.TryParse(kv.Key, NumberStyles.None, CultureInfo.InvariantCulture, out var i)
                                 && i.ToString(CultureInfo.InvariantCulture) == kv.Key ? i : -1).ToList();
        if (idx.Count > 0 && idx.All(i => i >= 0) && idx.Count * 2 > idx.Max() + 1)
        {
            var arr = new JsonArray();
            for (int i = 0; i <= idx.Max(); i++) arr.Add(Out(o[i.ToString(CultureInfo.InvariantCulture)]));
            return arr;
        }
        var r = new JsonObject();
        foreach (var (k, v) in o) r[k] = Out(v);
        return r;
    }

    /// <summary>20 characters: 8 of time, 12 random; ids made later sort later.</summary>
    string PushId()
    {
        long now = NowMs;
        if (now == _lastPushMs)
        {
            int i = 11;
            for (; i >= 0 && _lastRand[i] == 63; i--) _lastRand[i] = 0;
            if (i >= 0) _lastRand[i]++;
        }
        else for (int i = 0; i < 12; i++) _lastRand[i] = RandomNumberGenerator.GetInt32(64);
        _lastPushMs = now;
        var sb = new StringBuilder();
        for (int i = 7; i >= 0; i--) sb.Append(PushChars[(int)(now >> (6 * i)) & 63]);
        foreach (var r in _lastRand) sb.Append(PushChars[r]);
        return sb.ToString();
    }

    // ── Sign-in ──

    async Task AuthAsync(HttpContext ctx, string path)
    {
        if (ctx.Request.Method != "POST") { await Reply(ctx, 405, null); return; }
        string uid, refresh;
        // The API key query parameter that the real sign-in endpoints require is not checked here,
        // and any POST body is accepted.
        if (path == "/v1/accounts:signUp")
        {
            uid = Convert.ToHexString(RandomNumberGenerator.GetBytes(14)).ToLowerInvariant();
            refresh = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            lock (_gate) _refresh[refresh] = uid;
            var token = Token(uid);
            await Reply(ctx, 200, new JsonObject
            {
                ["kind"] = "identitytoolkit#SignupNewUserResponse",
                ["idToken"] = token, ["refreshToken"] = refresh, ["expiresIn"] = "3600", ["localId"] = uid,
            });
            return;
        }
        if (path == "/v1/token" && ctx.Request.HasFormContentType)
        {
            var form = await ctx.Request.ReadFormAsync();
            refresh = form["refresh_token"].ToString();
            bool known;
            lock (_gate) known = _refresh.TryGetValue(refresh, out uid!);
            if (form["grant_type"] != "refresh_token" || !known)
            {
                await Reply(ctx, 400, new JsonObject
                {
                    ["error"] = new JsonObject { ["code"] = 400, ["message"] = "INVALID_REFRESH_TOKEN", ["status"] = "INVALID_ARGUMENT" }
                });
                return;
            }
            var token = Token(uid);
            await Reply(ctx, 200, new JsonObject
            {
                ["access_token"] = token, ["expires_in"] = "3600", ["token_type"] = "Bearer",
                ["refresh_token"] = refresh, ["id_token"] = token, ["user_id"] = uid,
            });
            return;
        }
        await Reply(ctx, 404, new JsonObject { ["error"] = "Not found" });
    }

    static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }

    /// <summary>JWT-shaped ID token (HS256 with this server's key), iat = now, one hour long.</summary>
    string Token(string uid)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var head = B64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
        var body = B64Url(Encoding.UTF8.GetBytes(new JsonObject
        {
            ["iss"] = "rtdb-stand-in", ["aud"] = "cylarex", ["auth_time"] = now,
            ["user_id"] = uid, ["sub"] = uid, ["iat"] = now, ["exp"] = now + 3600,
            ["firebase"] = new JsonObject { ["sign_in_provider"] = "anonymous" },
        }.ToJsonString()));
        return head + "." + body + "." + B64Url(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(head + "." + body)));
    }

    /// <summary>The token's uid when this server signed it and it has not expired; else null.</summary>
    string? Verify(string? token)
    {
        try
        {
            var p = token?.Split('.');
            if (p is not { Length: 3 }) return null;
            var sig = HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(p[0] + "." + p[1]));
            if (!CryptographicOperations.FixedTimeEquals(sig, FromB64Url(p[2]))) return null;
            var claims = JsonNode.Parse(FromB64Url(p[1]))!;
            return (long)claims["exp"]! > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? (string?)claims["user_id"] : null;
        }
        catch { return null; }
    }

    // ── The .ws socket ──

    async Task SocketAsync(HttpContext ctx)
    {
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var ct = ctx.RequestAborted;
        try
        {
            await Send(ws, new JsonObject
            {
                ["t"] = "c",
                ["d"] = new JsonObject
                {
                    ["t"] = "h",
                    ["d"] = new JsonObject { ["ts"] = NowMs, ["v"] = "5", ["h"] = ctx.Request.Host.Value, ["s"] = Guid.NewGuid().ToString("N") },
                },
            }, ct);
            bool authed = false;
            var buf = new byte[8192];
            var msg = new StringBuilder();
            while (ws.State == WebSocketState.Open)
            {
                msg.Clear();
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(buf, ct);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, ct);
                        return;
                    }
                    msg.Append(Encoding.UTF8.GetString(buf, 0, r.Count));
                } while (!r.EndOfMessage);

                JsonNode? m;
                try { m = JsonNode.Parse(msg.ToString()); } catch { continue; }
                if ((string?)m?["t"] != "d" || m["d"] is not JsonObject d) continue;
                int rid = (int?)d["r"] ?? 0;
                var b = d["b"];
                string status = "ok";
                // Any action other than auth, p and m, such as a listen request, is answered ok
                // when it carries a request id. No data or change events are ever pushed to the
                // socket, whereas the real database sends the current data and then each update.
                switch ((string?)d["a"])
                {
                    case "auth":
                        authed = Verify((string?)b?["cred"]) != null;
                        status = authed ? "ok" : "invalid_token";
                        break;
                    case "p" or "m" when !authed:
                        status = "permission_denied";
                        break;
                    case "p":
                        lock (_gate) Set(Segments((string?)b?["p"] ?? "/"), b?["d"]);
                        break;
                    case "m":
                        lock (_gate)
                            if (b?["d"] is JsonObject merge)
                                foreach (var (k, v) in merge.ToList())
                                    Set(Segments((string?)b?["p"] ?? "/").Concat(Segments(k)).ToArray(), v);
                        break;
                }
                if (rid != 0)
                    await Send(ws, new JsonObject { ["t"] = "d", ["d"] = new JsonObject { ["r"] = rid, ["b"] = new JsonObject { ["s"] = status, ["d"] = "" } } }, ct);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
    }

    static Task Send(WebSocket ws, JsonNode msg, CancellationToken ct) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(msg.ToJsonString()), WebSocketMessageType.Text, true, ct);
}
