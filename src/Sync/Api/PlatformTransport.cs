/*
 * Builds authenticated HTTP requests against one base URI, sends each exactly once, and turns
 * every result into an ApiAnswer. SendAsync (JSON body, bearer token, optional Idempotency-Key)
 * and PostFormAsync (form body, no Authorization header) both go through SendRawAsync.
 * SendRawAsync buffers the response and maps any transport failure other than the caller's own
 * cancellation to a lost answer. Classify then pulls an error code and detail from either error
 * envelope, and KindOf turns the status and code into the kind callers branch on, with parsed rate
 * headers attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IxviTix.Sync.Api;

/// <summary>The thin platform adapter: authorization header, user agent, JSON
/// read; no retry logic (the reconciler owns retries — they must replay the
/// SAME key, which only holds if no layer underneath sends twice).
///
/// Transport status can arrive as a 200 REGARDLESS of outcome (a refused
/// history event is a 200 with processed:false), so every caller reading a
/// write answer must check BOTH the body outcome and these headers.</summary>
public sealed class PlatformTransport
{
    private readonly HttpClient _http;
    /// <summary>
    /// Paths resolve by standard Uri rules, so a path starting with "/" replaces the base's whole
    /// path, and a relative path replaces the last segment unless the base ends in "/".
    /// </summary>
    private readonly Uri _base;
    private readonly string _userAgent;

    public PlatformTransport(HttpClient http, Uri baseUri, string userAgent)
    {
        _http = http;
        _base = baseUri;
        _userAgent = userAgent;
    }

    public async Task<ApiAnswer> SendAsync(
        HttpMethod method,
        string pathAndQuery,
        string accessToken,
        byte[]? jsonBody,
        string? idempotencyKey,
        CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, new Uri(_base, pathAndQuery));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // Added without validation, so the user agent string goes out exactly as configured
        // instead of being parsed into product tokens.
        req.Headers.TryAddWithoutValidation("User-Agent", _userAgent);
        // The key header is only sent when a key is supplied, so reads and form posts carry none.
        if (idempotencyKey is not null)
            req.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey);
        if (jsonBody is not null)
        {
            req.Content = new ByteArrayContent(jsonBody);
            // ByteArrayContent carries no content type of its own, so it is set explicitly here.
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }

        return await SendRawAsync(req, ct).ConfigureAwait(false);
    }

    /// <summary>The platform's one non‑JSON endpoint: POST /oauth/token takes
    /// an OAuth form‑encoded body (docs/platform/api/open-api.md §Authorize);
    /// everything else is JSON. Same header contract, same answer shape.</summary>
    public async Task<ApiAnswer> PostFormAsync(
        string path,
        IEnumerable<KeyValuePair<string, string>> form,
        CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, path));
        // No Authorization header is set on this path; any credentials travel inside the form
        // fields.
        req.Headers.TryAddWithoutValidation("User-Agent", _userAgent);
        req.Content = new FormUrlEncodedContent(form);
        return await SendRawAsync(req, ct).ConfigureAwait(false);
    }

    private async Task<ApiAnswer> SendRawAsync(HttpRequestMessage req, CancellationToken ct)
    {
        HttpResponseMessage resp;
        byte[] body;
        try
        {
            // ResponseContentRead buffers the whole body before returning, so the read below works
            // on data already in memory.
            resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct)
                .ConfigureAwait(false);
            body = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }
        // Cancellation of the CALLER's token is honored (pushes disband on
        // local events); anything else is a lost answer — the reconciler
        // treats it as “the attempt remains unknown”, never as success.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { return ApiAnswer.Lost(); }

        // The body was copied into a byte array first, so disposing the response here leaves the
        // returned answer complete.
        using (resp)
            return Classify(
                (int)resp.StatusCode,
                ReadHeaders(resp),
                body);
    }

    /// <summary>
    /// A 2xx status returns Ok without parsing. Otherwise the three error shapes are tried in
    /// order: top-level string "code", then an "error" object, then an "error" string. For example,
    /// a 400 with {"error":"invalid_grant"} yields code invalid_grant and kind Refused.
    /// </summary>
    internal static ApiAnswer Classify(int status, RateHeaders headers, byte[] body)
    {
        if (status >= 200 && status < 300)
            return new ApiAnswer(AnswerKind.Ok, status, headers, body, null, null);

        // Error envelope: {"code","detail"} under /v1, or the OAuth-shaped
        // {"error","error_description"} at /oauth/token.
        string? code = null;
        string? detail = null;
        try
        {
            // An empty body is parsed as an empty object so it yields no code instead of throwing;
            // a non-JSON body throws JsonException, which is caught below.
            using var doc = JsonDocument.Parse(body.Length == 0 ? Encoding.UTF8.GetBytes("{}") : body);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("code", out var c)
                && c.ValueKind == JsonValueKind.String)
            {
                code = c.GetString();
                // Detail is read only alongside a string code; a missing or non-string detail
                // stays null.
                detail = root.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String
                    ? d.GetString() : null;
            }
            else if (root.ValueKind == JsonValueKind.Object
                     && root.TryGetProperty("error", out var e))
            {
                if (e.ValueKind == JsonValueKind.Object)
                {
                    // Object-shaped error: its code and message fields become code and detail.
                    code = e.TryGetProperty("code", out var ec) && ec.ValueKind == JsonValueKind.String
                        ? ec.GetString() : null;
                    detail = e.TryGetProperty("message", out var em) && em.ValueKind == JsonValueKind.String
                        ? em.GetString() : null;
                }
                else if (e.ValueKind == JsonValueKind.String)
                {
                    code = e.GetString();
                    detail = root.TryGetProperty("error_description", out var ed)
                             && ed.ValueKind == JsonValueKind.String
                        ? ed.GetString() : null;
                }
            }
        }
        catch (JsonException) { /* non-JSON error body stays raw */ }

        // The code stays null when no shape matched, so only the status-only arms of KindOf can
        // apply.
        return new ApiAnswer(KindOf(status, code), status, headers, body, code, detail);
    }

    /// <summary>
    /// Arms are checked top to bottom, so 503 is Retryable before the &gt;= 500 arm makes other
    /// server errors LostAnswer. A 409, 422 or 404 without a listed code falls to Refused; for
    /// example, 409 with "conflict" is Refused, while 401 is Unauthorized whatever its code.
    /// </summary>
    internal static AnswerKind KindOf(int status, string? code) => status switch
    {
        429 => AnswerKind.Retryable,
        409 when code == "idempotency_key_expired" => AnswerKind.ReplayExpired,
        409 when code == "in_progress" => AnswerKind.Retryable,
        409 when code == "integration_busy" => AnswerKind.Retryable,
        422 when code == "idempotency_mismatch" => AnswerKind.IdempotencyMismatch,
        422 when code == "occurred_at_out_of_range" => AnswerKind.ReplayExpired,
        404 when code == "not_found" => AnswerKind.Retryable,
        503 => AnswerKind.Retryable,
        401 => AnswerKind.Unauthorized,
        >= 500 => AnswerKind.LostAnswer,
        _ => AnswerKind.Refused
    };

    /// <summary>
    /// Headers that are absent or don't parse stay null in the result rather than failing the
    /// answer.
    /// </summary>
    internal static RateHeaders ReadHeaders(HttpResponseMessage resp)
    {
        static string? Header(HttpResponseMessage r, string name)
        {
            // Response headers are checked before content headers, and only the first value of a
            // repeated header is used.
            if (r.Headers.TryGetValues(name, out var v))
                return v.FirstOrDefault();
            if (r.Content is not null && r.Content.Headers.TryGetValues(name, out var cv))
                return cv.FirstOrDefault();
            return null;
        }

        // Invariant culture with NumberStyles.Integer allows surrounding whitespace and a sign; an
        // absent header or a value outside the int range gives null.
        static int? Int(HttpResponseMessage r, string name) =>
            int.TryParse(Header(r, name), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;
        static long? Long(HttpResponseMessage r, string name) =>
            long.TryParse(Header(r, name), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;

        var headers = new RateHeaders
        {
            Limit = Int(resp, "X-RateLimit-Limit"),
            Remaining = Int(resp, "X-RateLimit-Remaining"),
            ResetSeconds = Int(resp, "X-RateLimit-Reset"),
            Policy = Header(resp, "X-RateLimit-Policy"),
            ItemsRemaining = Long(resp, "X-Items-Remaining"),
            FullReadsRemaining = Int(resp, "X-FullReads-Remaining"),
            RequestId = Header(resp, "X-Request-Id")
        };

        // Without the header, EventProcessed keeps its default; any value other than "true" (in
        // any case) sets it false.
        var processed = Header(resp, "X-MP-Event-Processed");
        if (processed is not null)
            headers.EventProcessed = string.Equals(processed, "true", StringComparison.OrdinalIgnoreCase);

        // Retry-After: delta-seconds (this platform's form) or HTTP-date.
        if (resp.Headers.RetryAfter is { } ra)
        {
            if (ra.Delta is { } d)
                headers.RetryAfter = d;
            else if (ra.Date is { } date)
            {
                // An HTTP-date becomes a wait measured from now, and a date already past clamps to
                // zero: a date 30 s ahead gives 30 s, and one 5 s behind gives 0.
                var wait = date - DateTimeOffset.UtcNow;
                headers.RetryAfter = wait > TimeSpan.Zero ? wait : TimeSpan.Zero;
            }
        }

        return headers;
    }
}
