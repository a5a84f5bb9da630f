using System.Text.Json;

namespace CalbeRen.Core.Api;

// A non-2xx answer of the service: its status and the body's `error` text.
public class ApiException(int statusCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
    public bool IsAuthError => StatusCode is 401 or 403;
    // The service's own words for a spent quota (402 and 429 only).
    public string? LimitMessage { get; init; }

    internal static ApiException From(int status, string body, string? reason)
    {
        string? error = null, limit = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                error = Text(doc.RootElement, "error");
                limit = status is 402 or 429 ? Text(doc.RootElement, "limitMessage") : null;
            }
        }
        catch (JsonException) { }
        return new ApiException(status, error ?? reason ?? $"HTTP {status}") { LimitMessage = limit };
    }

    static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
