using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxviTix.Sync.Core;

namespace IxviTix.Sync.Api;

/// <summary>
/// The start of a device authorization: the codes to show and poll with, the lifetime
/// of the flow and the polling interval.
/// </summary>
public sealed class DeviceAuthorization
{
    // The codes are opaque to the plugin: it copies the user code, shows the verification
    // URI, and polls with the device code. It never parses either.
    [JsonPropertyName("device_code")] public string DeviceCode { get; set; } = "";
    [JsonPropertyName("user_code")] public string UserCode { get; set; } = "";
    [JsonPropertyName("verification_uri")] public string VerificationUri { get; set; } = "";
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
    [JsonPropertyName("interval")] public int Interval { get; set; }
}

/// <summary>
/// Device poller state kept pure and synchronous so the throttle rules are testable
/// without a clock or a transport. The interval is at least five seconds, and each
/// slow_down adds five more for the rest of the flow.
/// </summary>
public sealed class DevicePoller
{
    private readonly DateTimeOffset _deadline;

    public DevicePoller(DeviceAuthorization start, DateTimeOffset now)
    {
        // A server interval below five seconds is raised to five; 0 or 2 both become 5 s.
        Interval = TimeSpan.FromSeconds(Math.Max(start.Interval, 5));
        NextWait = Interval;
        // The deadline is fixed at creation from ExpiresIn; slow_down raises the interval but
        // never extends it.
        _deadline = now.AddSeconds(start.ExpiresIn);
    }

    public TimeSpan Interval { get; private set; }

    /// <summary>The wait before the NEXT poll: Interval normally, raised to Retry-After
    /// when temporarily_unavailable carries one beyond the flow's interval.</summary>
    public TimeSpan NextWait { get; private set; }

    public bool Expired(DateTimeOffset now) => now >= _deadline;

    /// <summary>The token answer, set exactly when an answer read as one.</summary>
    public TokenResponse? Tokens { get; private set; }

    public DevicePollResult OnAnswer(ApiAnswer answer)
    {
        // Reset first so that one Retry-After raise lasts for a single poll only.
        NextWait = Interval;
        if (answer.Kind == AnswerKind.Ok)
        {
            Tokens = TokenResponse.Read(answer);
            // A 200 whose body is not a full token answer ends the flow rather than polling again.
            return Tokens is null ? DevicePollResult.Ended : DevicePollResult.Approved;
        }
        switch (answer.ErrorCode)
        {
            case "authorization_pending":
                return DevicePollResult.Pending;
            case "slow_down":
                Interval += TimeSpan.FromSeconds(5);
                NextWait = Interval;
                return DevicePollResult.Pending;
            case "temporarily_unavailable" when answer.Status == 429:
                // Retry-After only lengthens the wait; a shorter hint keeps the interval.
                if (answer.Headers.RetryAfter is { } delay && delay > Interval)
                    NextWait = delay;
                return DevicePollResult.Pending;
            default:
                // expired_token, access_denied, device_code_already_used, a malformed 400,
                // anything else: the flow ends.
                return DevicePollResult.Ended;
        }
    }
}

/// <summary>
/// The rate and quota headers of one answer.
/// </summary>
public sealed class RateHeaders
{
    /// <summary>The per-minute window limit.</summary>
    public int? Limit { get; internal set; }

    public int? Remaining { get; internal set; }
    public int? ResetSeconds { get; internal set; }

    /// <summary>The quota policy an answer refers to, such as full_reads.</summary>
    public string? Policy { get; internal set; }

    public long? ItemsRemaining { get; internal set; }
    public int? FullReadsRemaining { get; internal set; }

    /// <summary>The server's retry hint.</summary>
    public TimeSpan? RetryAfter { get; internal set; }

    /// <summary>Whether the event was processed; anything but true means it was only
    /// admitted.</summary>
    public bool? EventProcessed { get; internal set; }

    public string? RequestId { get; internal set; }
}

/// <summary>
/// One parsed answer: the discriminated outcome, the HTTP status, the rate headers,
/// the body, and the refusal object's error_code/message when there is one. The body
/// is decoded on demand.
/// </summary>
public sealed class ApiAnswer
{
    internal ApiAnswer(
        AnswerKind kind,
        int status,
        RateHeaders headers,
        byte[] body,
        string? errorCode,
        string? errorMessage)
    {
        Kind = kind;
        Status = status;
        Headers = headers;
        Body = body;
        ErrorCode = errorCode;
        ErrorMessage = errorMessage;
    }

    public AnswerKind Kind { get; }
    public int Status { get; }
    public RateHeaders Headers { get; }
    public byte[] Body { get; }

    public string? ErrorCode { get; }
    public string? ErrorMessage { get; }

    public T? Json<T>() where T : class =>
        Body.Length == 0 ? null : JsonSerializer.Deserialize<T>(Body, Wire.Options);

    /// <summary>An answer that never arrived: a LostAnswer outcome with no status,
    /// headers or body.</summary>
    internal static ApiAnswer Lost() =>
        new(AnswerKind.LostAnswer, 0, new RateHeaders(), Array.Empty<byte>(), null, null);
}
