using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace CylaRex.Services;

/// <summary>
/// Anonymous sign-in for the realtime database over the sign-in service's REST calls
/// (accounts:signUp, token refresh). The refresh token is kept in the preference "fb_refresh";
/// the ID token is cached in memory until shortly before it expires. CYLAREX_AUTH_URL overrides
/// both sign-in hosts when set.
/// </summary>
public sealed class FirebaseAuthService
{
    public static FirebaseAuthService Instance { get; } = new();

    private const string ApiKey = "YOUR_FIREBASE_API_KEY";
    private const string RefreshKey = "fb_refresh";

    public static string DatabaseUrl => FirebaseService.DatabaseUrl;

    private static string? AuthUrl =>
        Environment.GetEnvironmentVariable("CYLAREX_AUTH_URL") is { Length: > 0 } env ? env.TrimEnd('/') : null;
    private static string SignUpUrl => (AuthUrl ?? "https://identitytoolkit.googleapis.com") + "/v1/accounts:signUp?key=" + ApiKey;
    private static string RefreshUrl => (AuthUrl ?? "https://securetoken.googleapis.com") + "/v1/token?key=" + ApiKey;

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string? _idToken;
    private long _mono;              // Stopwatch timestamp when _idToken was received
    private TimeSpan _lifetime;      // usable lifetime of _idToken (expiry less a minute)
    private string _uid = "";

    /// <summary>The signed-in user's id; "" when signed out.</summary>
    public string Uid => _uid;

    public async Task EnsureSignedInAsync() => await GetIdTokenAsync();

    public async Task<string?> GetIdTokenAsync() => (await GetIdTokenWithReceiptAsync())?.Token;

    /// <summary>The current ID token with the Stopwatch timestamp it was received at; null when
    /// signing in fails.</summary>
    public async Task<(string Token, long Mono)?> GetIdTokenWithReceiptAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (_idToken != null && Stopwatch.GetElapsedTime(_mono) < _lifetime) return (_idToken, _mono);
            var refresh = Preferences.Get(RefreshKey, "");
            bool? ok = refresh.Length > 0 ? await RefreshAsync(refresh) : false;
            // Only a refused refresh token starts a new anonymous account; a network failure does not.
            if (ok == false) ok = await SignUpAsync();
            return ok == true && _idToken != null ? (_idToken, _mono) : null;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Takes over another device's session (its refresh token). Keeps the current session
    /// when the token is refused.</summary>
    public async Task<bool> AdoptSessionAsync(string refreshToken)
    {
        await _gate.WaitAsync();
        try { return await RefreshAsync(refreshToken) == true; }
        finally { _gate.Release(); }
    }

    /// <summary>Forgets the cached ID token; the next call signs in again from "fb_refresh".</summary>
    public void ResetCachedToken()
    {
        _idToken = null;
        _uid = "";
    }

    // true: signed in; false: token refused; null: network failure.
    private async Task<bool?> RefreshAsync(string refreshToken)
    {
        try
        {
            using var resp = await _http.PostAsync(RefreshUrl, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken,
            }));
            if (!resp.IsSuccessStatusCode) return (int)resp.StatusCode >= 500 ? null : false;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var r = doc.RootElement;
            Store(r.GetProperty("id_token").GetString()!, r.GetProperty("refresh_token").GetString()!,
                  r.GetProperty("user_id").GetString()!, r.GetProperty("expires_in").GetString());
            return true;
        }
        catch { return null; }
    }

    private async Task<bool?> SignUpAsync()
    {
        try
        {
            using var resp = await _http.PostAsync(SignUpUrl,
                new StringContent("{\"returnSecureToken\":true}", Encoding.UTF8, "application/json"));
            if (!resp.IsSuccessStatusCode) return false;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var r = doc.RootElement;
            Store(r.GetProperty("idToken").GetString()!, r.GetProperty("refreshToken").GetString()!,
                  r.GetProperty("localId").GetString()!, r.GetProperty("expiresIn").GetString());
            return true;
        }
        catch { return null; }
    }

    private void Store(string idToken, string refreshToken, string uid, string? expiresIn)
    {
        _idToken = idToken;
        _mono = Stopwatch.GetTimestamp();
        _lifetime = TimeSpan.FromSeconds((int.TryParse(expiresIn, out var s) ? s : 3600) - 60);
        _uid = uid;
        Preferences.Set(RefreshKey, refreshToken);
    }
}
