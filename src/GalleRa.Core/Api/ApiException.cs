/*
 * Wraps API failures in one exception type that carries an optional HTTP status and error code.
 * FromResponse builds one from a non-2xx status and its raw body, and the Is* properties classify
 * it from those two values alone. An instance made without a status counts as a network error.
 */
using System.Net;
using System.Text.Json;

namespace GalleRa.Core.Api;

/// <summary>
/// The API returns `{"error":"..","message":".."}` (friendly `detail.message`
/// on premium errors) for every non-2xx — surface those messages verbatim.
/// </summary>
public sealed class ApiException : Exception
{
    public HttpStatusCode? StatusCode { get; }
    public string? ErrorCode { get; }

    /// <summary>
    /// True for status 402 even without a code, or for the premium_required code whatever the
    /// status.
    /// </summary>
    public bool IsPremiumRequired =>
        StatusCode == HttpStatusCode.PaymentRequired || ErrorCode == "premium_required";

    public bool IsUnauthorized => StatusCode == HttpStatusCode.Unauthorized;

    public bool IsNetworkError => StatusCode is null;

    public ApiException(string message, HttpStatusCode? status = null, string? errorCode = null, Exception? inner = null)
        : base(message, inner)
    {
        StatusCode = status;
        ErrorCode = errorCode;
    }

    /// <summary>
    /// Top-level error and message take priority. A string detail fills only a missing message, and
    /// an object detail fills only whichever of code or message is still null. A body that is not
    /// JSON, or not an object, yields just the status: for example, 503 gives the message "HTTP
    /// 503" with a null code.
    /// </summary>
    internal static ApiException FromResponse(HttpStatusCode status, string body)
    {
        string? message = null;
        string? code = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                if (root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                    code = e.GetString();
                if (root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                    message = m.GetString();
                if (root.TryGetProperty("detail", out var d))
                {
                    if (d.ValueKind == JsonValueKind.String) message ??= d.GetString();
                    else if (d.ValueKind == JsonValueKind.Object)
                    {
                        if (d.TryGetProperty("error", out var dc) && dc.ValueKind == JsonValueKind.String && code is null)
                            code = dc.GetString();
                        if (d.TryGetProperty("message", out var dm) && dm.ValueKind == JsonValueKind.String && message is null)
                            message = dm.GetString();
                    }
                }
            }
        }
        catch (JsonException) { }
        return new ApiException(message ?? $"HTTP {(int)status}", status, code);
    }
}
