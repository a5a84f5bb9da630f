// Stand-in for the program's backend service, which cannot be had here. It does the
// work it can: accounts and sessions in memory, an unpaid billing stand-in, plans from plans.json, text
// tidying in place of rewriting, the recording's length in place of speech recognition, a daily free quota.
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CalbeRen.ApiServer;

// The service's state; StartAsync serves it (again after a stop) on the given URL.
public sealed class Backend(int tokenMinutes = 60, int freeTransforms = 50)
{
    readonly object _gate = new();
    readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Session> _byAccess = [], _byRefresh = [];

    public async Task<WebApplication> StartAsync(string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();

        app.MapPost("/v1/auth/login", (LoginBody b) =>
        {
            if (string.IsNullOrWhiteSpace(b.Email) || string.IsNullOrEmpty(b.Password)) return Error(400, "E-mail and password are required");
            lock (_gate)
            {
                // The first sign-in of an e-mail registers it with that password.
                var email = b.Email.Trim();
                if (!_accounts.TryGetValue(email, out var account)) _accounts[email] = account = new Account(email, b.Password);
                else if (account.Password != b.Password) return Error(401, "Wrong e-mail or password");
                return Issue(account);
            }
        });
        app.MapPost("/v1/auth/refresh", (RefreshBody b) =>
        {
            lock (_gate)
            {
                if (b.RefreshToken == null || !_byRefresh.Remove(b.RefreshToken, out var old)) return Error(401, "Unknown refresh token");
                _byAccess.Remove(old.Access);
                return Issue(old.Account);
            }
        });
        app.MapPost("/v1/auth/logout", (RefreshBody b) =>
        {
            lock (_gate)
                if (b.RefreshToken != null && _byRefresh.Remove(b.RefreshToken, out var old)) _byAccess.Remove(old.Access);
            return Results.NoContent();
        });
        app.MapGet("/v1/account", (HttpRequest r) =>
            Caller(r) is { } a ? Results.Json(new { id = a.Id, email = a.Email, plan = "free" }) : Unauthorized());
        // Billing stand-in: nobody has paid, so there is no customer to manage.
        app.MapPost("/v1/billing/portal", (HttpRequest r) =>
            Caller(r) is null ? Unauthorized() : Results.Json(new { url = (string?)null, noStripeCustomer = true, provider = (string?)null }));
        app.MapGet("/v1/config", () =>
            Results.Json(new { plans = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "plans.json"))) }));
        app.MapPost("/v1/feedback", (HttpRequest r, FeedbackBody b) =>
        {
            if (Caller(r) is null) return Unauthorized();
            if (string.IsNullOrWhiteSpace(b.Message)) return Error(400, "The message is empty");
            app.Logger.LogInformation("Feedback ({Category}, {Type}): {Message}", b.Category, b.Type, b.Message);
            return Results.NoContent();
        });
        app.MapPost("/v1/transform", (HttpRequest r, TransformBody b) =>
        {
            if (Caller(r) is not { } a) return Unauthorized();
            if (string.IsNullOrWhiteSpace(b.Text)) return Error(400, "The text is empty");
            return Meter(a) ?? Results.Json(new { text = Transform(b.Text, b.TransformMode), language = b.TargetLanguage });
        });
        app.MapPost("/v1/transcribe", async (HttpRequest r) =>
        {
            if (Caller(r) is not { } a) return Unauthorized();
            if (!r.HasFormContentType) return Error(400, "Expected multipart form data");
            var form = await r.ReadFormAsync();
            var options = JsonSerializer.Deserialize<TranscribeOptions>(form["options"].FirstOrDefault() ?? "{}", JsonSerializerOptions.Web);
            using var wav = new MemoryStream();
            if (form.Files["audio"] is { } audio) await audio.CopyToAsync(wav);
            if (WavSeconds(wav.ToArray()) is not { } seconds) return Error(400, "The audio is not a WAV file");
            if (Meter(a) is { } refused) return refused;
            // No speech recognition here: what was "heard" is the recording's length.
            var transcript = string.Format(CultureInfo.InvariantCulture, "Recording of {0:0.0} seconds", seconds);
            return Results.Json(new { transcript, text = Transform(transcript, options?.TransformMode), meaning = transcript, language = options?.OutputLanguage });
        });

        await app.StartAsync();
        return app;
    }

    // New random tokens for the account (called under the lock).
    IResult Issue(Account account)
    {
        var s = new Session(account, Token(), Token(), DateTime.UtcNow.AddMinutes(tokenMinutes));
        _byAccess[s.Access] = s;
        _byRefresh[s.Refresh] = s;
        return Results.Json(new
        {
            accessToken = s.Access, refreshToken = s.Refresh, expiresIn = tokenMinutes * 60,
            user = new { id = account.Id, email = account.Email, plan = "free" },
        });
    }

    static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    Account? Caller(HttpRequest r)
    {
        var header = r.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        lock (_gate)
            return _byAccess.TryGetValue(header[7..], out var s) && s.Expires > DateTime.UtcNow ? s.Account : null;
    }

    // Counts one transform against the free daily quota; the 402 answer once it is spent.
    IResult? Meter(Account a)
    {
        lock (_gate)
        {
            var today = DateOnly.FromDateTime(DateTime.UtcNow);
            if (a.Day != today) (a.Day, a.Used) = (today, 0);
            if (a.Used >= freeTransforms)
                return Error(402, "Daily free limit reached",
                    $"You've used today's {freeTransforms} free transforms. Upgrade to keep going.");
            a.Used++;
            return null;
        }
    }

    // "translate" cannot translate here and returns the text; every other mode tidies it.
    static string Transform(string text, string? mode)
    {
        if (mode == "translate") return text;
        var t = Regex.Replace(text.Trim(), "[ \t]+", " ");
        t = Regex.Replace(t, @"(^|[.!?]\s+)(\p{Ll})", m => m.Groups[1].Value + m.Groups[2].Value.ToUpperInvariant());
        return t.Length == 0 || ".!?".Contains(t[^1]) ? t : t + ".";
    }

    // Seconds of audio from the RIFF/WAVE fmt and data chunks; null when it is no WAV.
    static double? WavSeconds(byte[] b)
    {
        if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return null;
        var byteRate = 0;
        for (var at = 12; at + 8 <= b.Length;)
        {
            var id = Encoding.ASCII.GetString(b, at, 4);
            var size = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at + 4));
            if (size < 0) return null;
            if (id == "fmt " && at + 20 <= b.Length) byteRate = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at + 16));
            if (id == "data") return byteRate > 0 ? size / (double)byteRate : null;
            at += 8 + size + (size & 1);
        }
        return null;
    }

    static IResult Error(int status, string error, string? limitMessage = null) =>
        Results.Json(new { error, limitMessage }, statusCode: status);

    static IResult Unauthorized() => Error(401, "Sign in again");

    sealed class Account(string email, string password)
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string Email { get; } = email;
        public string Password { get; } = password;
        public DateOnly Day { get; set; }
        public int Used { get; set; }
    }

    sealed record Session(Account Account, string Access, string Refresh, DateTime Expires);
    sealed record LoginBody(string? Email, string? Password, string? DeviceId, string? DeviceName);
    sealed record RefreshBody(string? RefreshToken, string? DeviceId);
    sealed record FeedbackBody(string? Message, string? Category, string? Type, string? Diagnostics, string? OsInfo);
    sealed record TransformBody(string? Text, string? TransformMode, string? TargetLanguage);
    sealed record TranscribeOptions(string? OutputLanguage, string? TransformMode);
}
