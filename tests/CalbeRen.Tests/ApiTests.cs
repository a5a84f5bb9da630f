/*
 * Tests the HTTP client and the sign-in service against the test server that ApiServerFixture
 * shares across the class. Tests that need a short token lifetime or a small free quota start
 * their own server and dispose it through await using. Tokens are kept in an in-memory
 * ITokenStore, so a second AuthService built on the same store can take over the session. Each API
 * call passes the key and device id of a signed-in AuthService.
 */
using CalbeRen.Core.Api;
using CalbeRen.Core.Auth;

namespace CalbeRen.Tests;

public class ApiTests(ApiServerFixture server) : IClassFixture<ApiServerFixture>
{
    /// <summary>
    /// Token store that lives only in memory. Data holds exactly what AuthService last saved, and
    /// Clear sets it to null. The refresh test reads Data directly to check sign-out, and
    /// DictationTests reuses this class.
    /// </summary>
    internal sealed class MemoryStore : ITokenStore
    {
        public string? Data;
        public string? Load() => Data;
        public void Save(string data) => Data = data;
        public void Clear() => Data = null;
    }

    /// <summary>
    /// Signs in under an address made unique by a fresh GUID, so every caller gets its own account
    /// on the server. Tokens go to the given store, or to a new in-memory one when none is given.
    /// </summary>
    static async Task<AuthService> SignedInAsync(string baseUrl, ITokenStore? store = null)
    {
        var auth = new AuthService(store ?? new MemoryStore(), "device-1", "Tests", baseUrl);
        await auth.SignInAsync($"{Guid.NewGuid():N}@example.test", "secret");
        return auth;
    }

    [Fact]
    public async Task Sign_in_lasts_in_the_store_and_a_wrong_password_is_refused()
    {
        var store = new MemoryStore();
        var auth = new AuthService(store, "device-1", "Tests", server.BaseUrl);
        var events = new List<bool>();
        // Records every AuthStateChanged value, so the assert below proves sign-in raised the
        // event exactly once, with true.
        auth.AuthStateChanged += events.Add;
        await auth.SignInAsync("ann@example.test", "secret");
        Assert.Equal([true], events);

        // A new service that only reads the store reports the same email, user id and key, so the
        // session is restored without signing in again.
        var again = new AuthService(store, "device-1", "Tests", server.BaseUrl);
        Assert.True(again.IsLoggedIn);
        Assert.Equal(("ann@example.test", auth.UserId, auth.EffectiveApiKey), (again.UserEmail, again.UserId, again.EffectiveApiKey));

        // The wrong password is tried from another device and an empty store, so nothing saved
        // earlier can help the sign-in. The failure must surface as an ApiException with status
        // 401 and IsAuthError set.
        var refused = await Assert.ThrowsAsync<ApiException>(() =>
            new AuthService(new MemoryStore(), "device-2", "Tests", server.BaseUrl).SignInAsync("ann@example.test", "wrong"));
        Assert.True(refused is { StatusCode: 401, IsAuthError: true });
    }

    [Fact]
    public async Task An_expired_token_is_refreshed_and_a_refused_refresh_signs_out()
    {
        // With tokenMinutes set to 0, every access token is already expired, so
        // EnsureValidAccessTokenAsync has to take the refresh path.
        await using var expiring = await ApiServerFixture.StartNewAsync(tokenMinutes: 0);
        var store = new MemoryStore();
        var first = await SignedInAsync(expiring.BaseUrl, store);
        var second = new AuthService(store, "device-1", "Tests", expiring.BaseUrl);
        Assert.True(await second.EnsureValidAccessTokenAsync(false));
        Assert.NotEqual(first.EffectiveApiKey, second.EffectiveApiKey);

        // That refresh rotated the refresh token, so the one the first service holds is refused.
        var events = new List<bool>();
        first.AuthStateChanged += events.Add;
        // The first service still holds the old refresh token, so its refresh fails. It then
        // reports false, raises a single false event, empties its key and clears the shared store.
        Assert.False(await first.EnsureValidAccessTokenAsync(false));
        Assert.Equal([false], events);
        Assert.Equal((false, "", null), (first.IsLoggedIn, first.EffectiveApiKey, store.Data));
    }

    [Fact]
    public async Task A_transform_answers_until_the_free_quota_answers_402()
    {
        // With freeTransforms set to 1, exactly one transform succeeds and the next one gets 402.
        await using var metered = await ApiServerFixture.StartNewAsync(freeTransforms: 1);
        var auth = await SignedInAsync(metered.BaseUrl);
        var api = new CalbeRenApi(metered.BaseUrl, "hw-1");
        // Local helper that binds the signed-in key and device id and passes no cancellation
        // token.
        Task<TransformResponse> Transform(string text, string mode, string target) =>
            api.TransformAsync(new TransformRequest { Text = text, TransformMode = mode, TargetLanguage = target },
                auth.EffectiveApiKey, auth.DeviceId, default);

        // The expected output shows the improve mode collapsing the run of spaces, capitalising
        // each sentence start and ending with a full stop.
        var tidy = await Transform("hello   world. how are you", "improve", "en-US");
        Assert.Equal(("Hello world. How are you.", "en-US"), (tidy.Text, tidy.Language));

        var limit = await Assert.ThrowsAsync<ApiException>(() => Transform("one more", "direct", "en-US"));
        Assert.Equal(402, limit.StatusCode);
        // LimitMessage carries the service's own quota text, which includes the configured count
        // of 1.
        Assert.Contains("1 free transforms", limit.LimitMessage);
    }

    [Fact]
    public async Task Plans_load_from_the_service_named_by_CALBEREN_API_URL()
    {
        // The client is built with a null base URL, so the server address can only come from this
        // environment variable. The finally block resets it, so other tests never see it.
        Environment.SetEnvironmentVariable("CALBEREN_API_URL", server.BaseUrl);
        try
        {
            var plans = (await new CalbeRenApi(null, "hw-1").GetConfigAsync("device-1")).Plans;
            var pro = plans.Single(p => p.Id == "pro");
            // A savings figure of 17 fits $99.99 a year against twelve times $9.99 (119.88), which
            // is about 16.6 percent less, rounded.
            Assert.Equal((true, 17, "$9.99", "$99.99"), (pro.HasYearly, pro.YearlySavingsPercent, pro.MonthlyPriceDisplay, pro.YearlyPriceDisplay));
            var free = plans.Single(p => p.Id == "free");
            // The free plan has no yearly price, so both of its yearly fields stay at their
            // defaults.
            Assert.Equal((false, 0), (free.HasYearly, free.YearlySavingsPercent));
        }
        finally { Environment.SetEnvironmentVariable("CALBEREN_API_URL", null); }
    }

    [Fact]
    public async Task Feedback_is_accepted()
    {
        var auth = await SignedInAsync(server.BaseUrl);
        // The test passes if no exception is thrown. The two empty strings are sent as they stand.
        await new CalbeRenApi(server.BaseUrl, "hw-1").SubmitFeedbackAsync("The bubble is great", "feedback", "Feature request", "", "",
            auth.EffectiveApiKey, auth.DeviceId);
    }

    [Fact]
    public async Task The_unpaid_account_has_no_billing_customer()
    {
        var auth = await SignedInAsync(server.BaseUrl);
        var account = await new CalbeRenApi(server.BaseUrl, "hw-1").GetAccountAsync(auth.EffectiveApiKey, auth.DeviceId);
        // A fresh account has the same id as the signed-in user and is on the free plan.
        Assert.Equal((auth.UserId, "free"), (account.Id, account.Plan));
        var portal = await auth.RequestBillingPortalAsync();
        // An account that never paid gets no portal URL, only the flag saying it has no billing
        // customer.
        Assert.Equal((null, true), (portal.Url, portal.NoStripeCustomer));
    }

    [Fact]
    public async Task A_recording_transcribes_to_its_length()
    {
        var auth = await SignedInAsync(server.BaseUrl);
        // WriteWav writes a temporary WAV file 2.4 seconds long. The finally block deletes it
        // whatever the outcome.
        var wav = ApiServerFixture.WriteWav(2.4);
        try
        {
            var result = await new CalbeRenApi(server.BaseUrl, "hw-1").TranscribeAsync(wav,
                new TranscriptionOptions { InputLanguage = "de-DE", OutputLanguage = "en-US", TransformMode = "improve" },
                auth.EffectiveApiKey, auth.DeviceId, default);
            // The fixture's transcript reports the recording length. Text adds the full stop from
            // improve, Meaning repeats the plain transcript, and Language is the requested output
            // language, not the input.
            Assert.Equal(("Recording of 2.4 seconds", "Recording of 2.4 seconds.", "Recording of 2.4 seconds", "en-US"),
                (result.Transcript, result.Text, result.Meaning, result.Language));
        }
        finally { File.Delete(wav); }
    }
}
