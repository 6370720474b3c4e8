namespace IxviTix.Sync.Engine;

using IxviTix.Sync.Api;

/// <summary>
/// Sends a user's authenticated requests: only under that user's gate hold, with the access token
/// of the binding the caller read. Each call sends at most once; a 401 makes the next call force a
/// refresh, and the caller decides whether to try again.
/// </summary>
public sealed class BoundSender
{
    private readonly string _serverUser;
    private readonly TokenCoordinator _tokens;
    private readonly PlatformTransport _transport;
    private volatile bool _forceRefresh;

    public BoundSender(string serverUser, TokenCoordinator tokens, PlatformTransport transport)
    {
        _serverUser = serverUser;
        _tokens = tokens;
        _transport = transport;
    }

    /// <summary>Token errors (NeedsRelink, LinkChanged, TemporarilyUnavailable) pass through; a
    /// <paramref name="beforeSend"/> that says no throws <see cref="SendWithheldException"/>.</summary>
    public async Task<ApiAnswer> SendAsync(GateHold hold, LinkBinding link, HttpMethod method, string path, byte[]? body,
        string? idempotencyKey, CancellationToken ct, Func<bool>? beforeSend = null)
    {
        hold.Require(_serverUser);
        var token = await _tokens.AccessTokenAsync(link, _forceRefresh, ct).ConfigureAwait(false);
        _forceRefresh = false;
        if (beforeSend is not null && !beforeSend()) throw new SendWithheldException();
        var answer = await _transport.SendAsync(method, path, token, body, idempotencyKey, ct).ConfigureAwait(false);
        if (answer.Kind == AnswerKind.Unauthorized) _forceRefresh = true;
        return answer;
    }
}
