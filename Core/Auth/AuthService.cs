using System.Net.Http.Json;
using System.Text.Json;
using CalbeRen.Core.Api;

namespace CalbeRen.Core.Auth;

// The signed-in session: sign-in, token refresh, sign-out and the billing portal.
// The session lives in the token store, so a new AuthService on the same store starts signed in.
public class AuthService
{
    readonly ITokenStore _store;
    readonly string _deviceName;
    readonly HttpClient _http;
    readonly SemaphoreSlim _refreshing = new(1, 1);
    Session? _session;

    public event Action<bool>? AuthStateChanged;

    public AuthService(ITokenStore store, string deviceId, string deviceName, string? baseUrl = null)
    {
        _store = store;
        DeviceId = deviceId;
        _deviceName = deviceName;
        _http = CalbeRenApi.CreateClient(baseUrl);
        try { _session = store.Load() is { Length: > 0 } data ? JsonSerializer.Deserialize<Session>(data) : null; }
        catch (JsonException) { }
    }

    public string DeviceId { get; }
    public bool IsLoggedIn => _session != null;
    public string? UserEmail => _session?.Email;
    public string? UserId => _session?.UserId;
    // The access token sent with every call; "" when signed out.
    public string EffectiveApiKey => _session?.AccessToken ?? "";

    // Throws ApiException (401) when the e-mail and password are refused.
    public async Task SignInAsync(string email, string password)
    {
        Keep(await Post<TokenAnswer>("v1/auth/login", new { email, password, deviceId = DeviceId, deviceName = _deviceName }));
        AuthStateChanged?.Invoke(true);
    }

    public void SignOut()
    {
        var refreshToken = _session?.RefreshToken;
        var apiKey = EffectiveApiKey;
        _session = null;
        _store.Clear();
        // Best effort: the local session is gone whether or not the service hears of it.
        if (refreshToken != null)
            _ = Post<JsonElement>("v1/auth/logout", new { refreshToken }, apiKey);
        AuthStateChanged?.Invoke(false);
    }

    // False when signed out. Refreshes when forced or within a minute of expiry; a refused refresh signs out.
    public async Task<bool> EnsureValidAccessTokenAsync(bool force)
    {
        var seen = _session;
        if (seen == null) return false;
        if (!force && seen.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1)) return true;
        await _refreshing.WaitAsync();
        try
        {
            // Another caller refreshed (or signed out) while this one waited.
            if (_session != seen) return _session != null;
            try
            {
                Keep(await Post<TokenAnswer>("v1/auth/refresh", new { refreshToken = seen.RefreshToken, deviceId = DeviceId }));
                return true;
            }
            catch (ApiException e) when (e.IsAuthError)
            {
                SignOut();
                return false;
            }
        }
        finally { _refreshing.Release(); }
    }

    // An empty result when signed out or when the service fails.
    public async Task<BillingPortalResult> RequestBillingPortalAsync()
    {
        try
        {
            if (!await EnsureValidAccessTokenAsync(false)) return new BillingPortalResult();
            return await Post<BillingPortalResult>("v1/billing/portal", null, EffectiveApiKey) ?? new BillingPortalResult();
        }
        catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException)
        {
            return new BillingPortalResult();
        }
    }

    Task<T?> Post<T>(string path, object? body, string? apiKey = null) =>
        CalbeRenApi.SendAsync<T>(_http, HttpMethod.Post, path, body == null ? null : JsonContent.Create(body, options: CalbeRenApi.Json),
            apiKey, apiKey == null ? null : DeviceId, default);

    void Keep(TokenAnswer? answer)
    {
        _session = new Session(answer!.AccessToken, answer.RefreshToken, DateTimeOffset.UtcNow.AddSeconds(answer.ExpiresIn),
            answer.User?.Id, answer.User?.Email);
        _store.Save(JsonSerializer.Serialize(_session));
    }

    sealed record Session(string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt, string? UserId, string? Email);
    sealed record TokenAnswer(string AccessToken, string RefreshToken, int ExpiresIn, AccountInfo? User);
}

public sealed class BillingPortalResult
{
    public string? Url { get; set; }
    public bool NoStripeCustomer { get; set; }
    public string? Provider { get; set; }
}
