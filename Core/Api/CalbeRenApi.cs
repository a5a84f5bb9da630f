/*
 * Wraps the backend's HTTP endpoints. Each public method builds a relative path and an optional
 * JSON or multipart body, then hands it to SendAsync. SendAsync adds the per-call bearer and
 * device headers, throws ApiException on a non-2xx status and deserializes the body with the
 * shared web-default options. One HttpClient is built per instance. Its base address ends in a
 * slash and it carries the hardware id on every request.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace CalbeRen.Core.Api;

// Client of the backend service: HTTP + camelCase JSON.
public class CalbeRenApi
{
    public const string DefaultBaseUrl = "https://api.product-site.example";
    /// <summary>
    /// Web defaults mean camelCase names on write and case-insensitive matching on read; internal
    /// so other callers of SendAsync and the DTO bodies share the same rules.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly HttpClient _http;

    public CalbeRenApi(string? baseUrl, string hardwareId)
    {
        _http = CreateClient(baseUrl);
        // Set on the client's default headers, so every request from this instance carries it; the
        // device id and bearer vary per call and go on each request in SendAsync instead.
        _http.DefaultRequestHeaders.Add("X-Hardware-Id", hardwareId);
    }

    // The constructor's URL, else CALBEREN_API_URL, else the service's own address.
    internal static HttpClient CreateClient(string? baseUrl)
    {
        var url = !string.IsNullOrWhiteSpace(baseUrl) ? baseUrl
            : Environment.GetEnvironmentVariable("CALBEREN_API_URL") is { Length: > 0 } env ? env
            : DefaultBaseUrl;
        // Trailing slashes are trimmed and exactly one is added. With a base ending in /api, the
        // relative path v1/config resolves under /api/; without the slash, relative resolution
        // would drop the api segment.
        return new HttpClient { BaseAddress = new Uri(url.TrimEnd('/') + "/") };
    }

    /// <summary>
    /// Sent without a bearer or device header; the device id goes in the query string, escaped so
    /// characters such as &amp; or = cannot split the query.
    /// </summary>
    public async Task<AppConfig> GetConfigAsync(string deviceId) =>
        (await SendAsync<AppConfig>(_http, HttpMethod.Get, "v1/config?deviceId=" + Uri.EscapeDataString(deviceId), null, null, null, default))!;

    /// <summary>
    /// The anonymous object's property names become camelCase JSON keys; the answer is parsed as a
    /// JsonElement and discarded, so any JSON reply counts as success.
    /// </summary>
    public Task SubmitFeedbackAsync(string message, string category, string type, string diagnostics,
        string osInfo, string apiKey, string deviceId) =>
        SendAsync<JsonElement>(_http, HttpMethod.Post, "v1/feedback",
            JsonContent.Create(new { message, category, type, diagnostics, osInfo }, options: Json), apiKey, deviceId, default);

    public async Task<TransformResponse> TransformAsync(TransformRequest request, string apiKey, string deviceId, CancellationToken ct) =>
        (await SendAsync<TransformResponse>(_http, HttpMethod.Post, "v1/transform", JsonContent.Create(request, options: Json), apiKey, deviceId, ct))!;

    // Sends the WAV as multipart `audio` with the options as JSON beside it.
    public async Task<TranscriptionResult> TranscribeAsync(string wavPath, TranscriptionOptions options,
        string apiKey, string deviceId, CancellationToken ct)
    {
        // The file stays open until the request has been answered, because the multipart part
        // streams from it; await using closes it after the form is disposed.
        await using var wav = File.OpenRead(wavPath);
        var audio = new StreamContent(wav);
        audio.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        // Disposing the form also disposes the parts added to it.
        using var form = new MultipartFormDataContent
        {
            { audio, "audio", Path.GetFileName(wavPath) },
            { JsonContent.Create(options, options: Json), "options" },
        };
        return (await SendAsync<TranscriptionResult>(_http, HttpMethod.Post, "v1/transcribe", form, apiKey, deviceId, ct))!;
    }

    public async Task<AccountInfo> GetAccountAsync(string apiKey, string deviceId) =>
        (await SendAsync<AccountInfo>(_http, HttpMethod.Get, "v1/account", null, apiKey, deviceId, default))!;

    // One call: bearer and device headers when given; a non-2xx answer throws ApiException.
    internal static async Task<T?> SendAsync<T>(HttpClient http, HttpMethod method, string path, HttpContent? content,
        string? apiKey, string? deviceId, CancellationToken ct)
    {
        // Disposing the request also disposes the content attached to it, so content passed in is
        // spent after one call.
        using var request = new HttpRequestMessage(method, path) { Content = content };
        if (apiKey != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        if (deviceId != null) request.Headers.Add("X-Device-Id", deviceId);
        using var response = await http.SendAsync(request, ct);
        // The body is read before the status check so an error's text can be handed to
        // ApiException.From.
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw ApiException.From((int)response.StatusCode, body, response.ReasonPhrase);
        // An empty body returns default(T) instead of reaching the JSON parser, which would throw
        // on empty input.
        return body.Length == 0 ? default : JsonSerializer.Deserialize<T>(body, Json);
    }
}
