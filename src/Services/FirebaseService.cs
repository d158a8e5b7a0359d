using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace CylaRex.Services;

/// <summary>
/// The one place that names the realtime database (REST). Every service builds its URLs from
/// DatabaseUrl; CYLAREX_DATABASE_URL overrides the project URL when set.
/// Promo codes, promo subscriptions and invite codes live at:
///   promo_codes/{code}          { type, used, usedBy?, usedAt? }
///   promo_subscriptions/{device} { code, tier, expiry (ms), at }
///   invite_codes/{code}          { used }
///   server_time/{device}         written with a server timestamp to read the server's clock
/// </summary>
public class FirebaseService
{
    private const string DefaultDatabaseUrl = "https://YOUR_FIREBASE_PROJECT-default-rtdb.firebasedatabase.app";

    /// <summary>Database base URL, no trailing slash.</summary>
    public static string DatabaseUrl =>
        (Environment.GetEnvironmentVariable("CYLAREX_DATABASE_URL") is { Length: > 0 } env ? env : DefaultDatabaseUrl).TrimEnd('/');

    /// <summary>Database base URL with one trailing slash.</summary>
    public static string DbUrl => DatabaseUrl + "/";

    public static string BaseUrl => DatabaseUrl;

    /// <summary>Serialises to {".sv":"timestamp"}: the database writes its own time in ms.</summary>
    public static readonly IReadOnlyDictionary<string, string> ServerTimestamp =
        new Dictionary<string, string> { [".sv"] = "timestamp" };

    private readonly HttpClient _http = new(new FirebaseAuthHandler()) { Timeout = TimeSpan.FromSeconds(12) };

    public static string GetOrCreateDeviceId()
    {
        var id = Preferences.Get("device_id", "");
        if (string.IsNullOrEmpty(id))
        {
            id = Guid.NewGuid().ToString("N");
            Preferences.Set("device_id", id);
        }
        return id;
    }

    /// <summary>A stored time: server milliseconds, or an ISO string. UTC; null when unreadable.</summary>
    public static DateTime? ParseTimestamp(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var ms))
            return DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;
        if (el.ValueKind == JsonValueKind.String
            && DateTime.TryParse(el.GetString(), CultureInfo.InvariantCulture,
                   DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
            return dt;
        return null;
    }

    private static string Url(string path) => DbUrl + path + ".json";

    private static StringContent Json(object? body) =>
        new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    /// <summary>Server time (UTC) and whether it came from the server; device time otherwise.</summary>
    public async Task<(DateTime, bool)> GetServerTimeAsync()
    {
        try
        {
            using var resp = await _http.PutAsync(Url("server_time/" + GetOrCreateDeviceId()), Json(ServerTimestamp));
            if (resp.IsSuccessStatusCode
                && long.TryParse(await resp.Content.ReadAsStringAsync(), out var ms))
                return (DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime, true);
        }
        catch { }
        return (DateTime.UtcNow, false);
    }

    /// <summary>The device's promo subscription for this code: whether it exists, its expiry and tier.</summary>
    public async Task<(bool exists, DateTime? expiry, string? owner)> GetPromoSubscriptionAsync(string deviceId, string code)
    {
        // Network failures throw: the caller treats them as offline.
        using var resp = await _http.GetAsync(Url("promo_subscriptions/" + deviceId));
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("code", out var c) || c.GetString() != code)
            return (false, null, null);
        DateTime? expiry = root.TryGetProperty("expiry", out var e) ? ParseTimestamp(e) : null;
        string? tier = root.TryGetProperty("tier", out var t) ? t.GetString() : null;
        return (true, expiry, tier);
    }

    public async Task<bool> SavePromoSubscriptionAsync(string deviceId, string code, string tier, DateTime expiry)
    {
        try
        {
            using var resp = await _http.PutAsync(Url("promo_subscriptions/" + deviceId), Json(new
            {
                code, tier,
                expiry = new DateTimeOffset(DateTime.SpecifyKind(expiry, DateTimeKind.Utc)).ToUnixTimeMilliseconds(),
                at = ServerTimestamp
            }));
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<(bool, string promoType, string error)> ValidatePromoCodeAsync(string code)
    {
        try
        {
            using var resp = await _http.GetAsync(Url("promo_codes/" + Uri.EscapeDataString(code)));
            if (!resp.IsSuccessStatusCode) return (false, "", "تعذّر التحقق من الكود. حاول مجدداً");
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var t)
                || t.GetString() is not { Length: > 0 } type)
                return (false, "", "الكود غير صحيح");
            if (root.TryGetProperty("used", out var u) && u.ValueKind == JsonValueKind.True)
                return (false, "", "هذا الكود مستخدم بالفعل");
            return (true, type, "");
        }
        catch { return (false, "", "تعذّر التحقق من الكود. تحقق من الإنترنت"); }
    }

    public async Task MarkPromoCodeUsedAsync(string promoType, string code)
    {
        try
        {
            using var _ = await _http.PatchAsync(Url("promo_codes/" + Uri.EscapeDataString(code)), Json(new
            {
                used = true, usedBy = GetOrCreateDeviceId(), usedAt = ServerTimestamp
            }));
        }
        catch { }
    }

    public async Task<(bool, string)> ValidateInviteCodeAsync(string code)
    {
        try
        {
            using var resp = await _http.GetAsync(Url("invite_codes/" + Uri.EscapeDataString(code)));
            if (!resp.IsSuccessStatusCode) return (false, "تعذّر التحقق من كود الدعوة. حاول مجدداً");
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return (false, "كود الدعوة غير صحيح");
            if (root.TryGetProperty("used", out var u) && u.ValueKind == JsonValueKind.True)
                return (false, "كود الدعوة مستخدم بالفعل");
            return (true, "");
        }
        catch { return (false, "تعذّر التحقق من كود الدعوة. تحقق من الإنترنت"); }
    }
}
