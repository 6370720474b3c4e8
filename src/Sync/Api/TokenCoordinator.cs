using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxviTix.Sync.Api;

/// <summary>A token answer, accepted only with both tokens and a positive lifetime.</summary>
public sealed class TokenResponse
{
    [JsonPropertyName("access_token")] public string? AccessToken { get; set; }
    [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
    [JsonPropertyName("scope")] public string? Scope { get; set; }

    public static TokenResponse? Read(ApiAnswer answer)
    {
        if (answer.Kind != AnswerKind.Ok) return null;
        TokenResponse? tokens;
        try
        {
            tokens = answer.Json<TokenResponse>();
        }
        catch (JsonException)
        {
            return null;
        }
        // Whitespace tokens and a zero or negative lifetime are rejected as if the body had not
        // parsed.
        if (tokens is null
            || string.IsNullOrWhiteSpace(tokens.AccessToken)
            || string.IsNullOrWhiteSpace(tokens.RefreshToken)
            || tokens.ExpiresIn <= 0)
            return null;
        return tokens;
    }
}

/// <summary>The connection must be linked again before any authenticated request.</summary>
public sealed class NeedsRelinkException : Exception
{
    public NeedsRelinkException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// The token exchange: one instance per process, serializing concurrent refreshes and
/// recording the in-flight condition before the request so a restart can show it.
/// Success persists the new pair. A refresh that does not complete marks the connection
/// NeedsRelink, and nothing retries it, because the old refresh token is already
/// presumed spent.
/// </summary>
public sealed class TokenCoordinator
{
    /// <summary>Refresh before an access token's own expiry, so a signed request never
    /// races the clock.</summary>
    public static readonly TimeSpan RefreshMargin = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Runs once at plugin start: the process may have died with RefreshInFlight on disk
    /// and no way to know whether the answer was heard, so that state becomes NeedsRelink.
    /// </summary>
    public async Task RecoverAsync(CancellationToken ct)
    {
        // Taken under the same lock as refreshes, so recovery never rewrites a state a live
        // refresh has just saved.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ConnectionRecord? rec = await _store.LoadAsync(ct).ConfigureAwait(false);
            if (rec is { State: ConnectionState.RefreshInFlight })
            {
                rec.State = ConnectionState.NeedsRelink;
                await _store.SaveAsync(rec, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    private readonly IConnectionStore _store;
    private readonly PlatformTransport _transport;
    private readonly string _clientId;
    private readonly string _resource;
    private readonly Func<DateTimeOffset> _now;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public TokenCoordinator(
        IConnectionStore store,
        PlatformTransport transport,
        string clientId,
        string resource,
        Func<DateTimeOffset>? now = null)
    {
        _store = store;
        _transport = transport;
        _clientId = clientId;
        _resource = resource;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// A usable access token for the binding the caller read, refreshing only when forced
    /// or when this token is within the margin of its expiry. Throws
    /// <see cref="NeedsRelinkException"/> when the connection is not linked or the refresh
    /// does not complete, <see cref="LinkChangedException"/> when the stored binding differs
    /// from <paramref name="expected"/>, and <see cref="TemporarilyUnavailableException"/>
    /// when the service sheds the refresh.
    /// </summary>
    public async Task<string> AccessTokenAsync(LinkBinding expected, bool force, CancellationToken ct)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ConnectionRecord? rec = await _store.LoadAsync(ct).ConfigureAwait(false);
            if (rec is null || rec.State != ConnectionState.Linked)
                throw new NeedsRelinkException("the connection is not linked");
            if (!rec.Binding.Equals(expected))
                throw new LinkChangedException(expected, rec.Binding);
            // Refresh when within 60 s of expiry: a token with 90 s left is returned, one with 45
            // s left is refreshed.
            if (!force && rec.AccessExpiresAt - _now() > RefreshMargin)
                return rec.AccessToken;

            string spent = rec.RefreshToken;
            // RefreshInFlight is saved before the request, so a crash mid-exchange is seen at
            // restart as an unknown outcome.
            rec.State = ConnectionState.RefreshInFlight;
            await _store.SaveAsync(rec, ct).ConfigureAwait(false);
            ApiAnswer answer = await _transport.PostFormAsync(
                "oauth/token",
                new[]
                {
                    new KeyValuePair<string, string>("grant_type", "refresh_token"),
                    new KeyValuePair<string, string>("refresh_token", spent),
                    new KeyValuePair<string, string>("client_id", _clientId),
                    new KeyValuePair<string, string>("resource", _resource),
                },
                CancellationToken.None).ConfigureAwait(false);
            if (answer.Kind == AnswerKind.Ok)
            {
                TokenResponse? tokens = TokenResponse.Read(answer);
                if (tokens is not null)
                {
                    ConnectionRecord next = rec.Copy();
                    next.State = ConnectionState.Linked;
                    next.AccessToken = tokens.AccessToken!;
                    next.RefreshToken = tokens.RefreshToken!;
                    next.AccessExpiresAt = _now().AddSeconds(tokens.ExpiresIn);
                    if (!string.IsNullOrEmpty(tokens.Scope)) next.Scope = tokens.Scope!;
                    // Saved with CancellationToken.None so a caller's cancellation cannot drop
                    // tokens the server has already issued.
                    await _store.SaveAsync(next, CancellationToken.None).ConfigureAwait(false);
                    return next.AccessToken;
                }
            }
            else if (answer.Status == 429 && answer.ErrorCode == "temporarily_unavailable")
            {
                // Shed by the service: keep the connection and say when to retry.
                rec.State = ConnectionState.Linked;
                await _store.SaveAsync(rec, CancellationToken.None).ConfigureAwait(false);
                // With no Retry-After header, the caller waits 30 seconds.
                throw new TemporarilyUnavailableException(answer.Headers.RetryAfter ?? TimeSpan.FromSeconds(30));
            }

            // Lost in flight, refused, or a 200 that did not parse: no request may retry.
            rec.State = ConnectionState.NeedsRelink;
            await _store.SaveAsync(rec, CancellationToken.None).ConfigureAwait(false);
            throw new NeedsRelinkException("the refresh did not complete: link again");
        }
        finally
        {
            _lock.Release();
        }
    }
}

/// <summary>The service shed the refresh exchange: the connection is intact, and the
/// next attempt may be made after <see cref="RetryAfter"/>.</summary>
public sealed class TemporarilyUnavailableException : Exception
{
    public TemporarilyUnavailableException(TimeSpan retryAfter)
        : base("the IxviTix sign-in service is busy") => RetryAfter = retryAfter;

    public TimeSpan RetryAfter { get; }
}
