using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IxviTix.Sync.Api;
using IxviTix.Sync.Persistence;

namespace IxviTix.Sync.Engine
{
    // Device authorization for linking a media server user to a platform
    // account. The service owns the device code, the poller, the claim and
    // the release of tokens that are not kept.
    //
    // The ordering serves three rules:
    //   1. The attempt is written before the code is returned.
    //   2. The binding is written only after the claim succeeds.
    //   3. Tokens of an attempt that loses are recorded as a release
    //      obligation and revoked on the platform.
    public sealed class LinkService
    {
        /// <summary>
        /// A busy integration is waited out for at most this long from the first claim request;
        /// after that the 409 is treated as a refusal.
        /// </summary>
        public static readonly TimeSpan ClaimBusyLimit = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Six requests in all: the first, then up to five repeats after lost or retryable answers.
        /// </summary>
        private const int LostAnswerRetries = 5;
        /// <summary>
        /// Upper bound on the recovery backoff in Due, so a stuck attempt is retried at least every
        /// 30 minutes.
        /// </summary>
        private static readonly TimeSpan MaxAttemptRetry = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Upper bound on the release backoff in Retry, so an obligation is retried at least
        /// hourly.
        /// </summary>
        private static readonly TimeSpan MaxReleaseBackoff = TimeSpan.FromHours(1);

        private readonly ISqlDatabase _db;
        private readonly PlatformTransport _transport;
        private readonly LinkGate _gate;
        private readonly IMediaServerHost _host;
        private readonly Func<LinkOptions> _options;
        private readonly Action<string> _wake;
        private readonly Func<DateTimeOffset> _now;
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;

        private sealed class PendingCode
        {
            public LinkStart Start = null!;
            public string AttemptId = "";
            public Task Poll = Task.CompletedTask;
        }

        /// <summary>
        /// At most one code per server user; a newer StartAsync overwrites the entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, PendingCode> _codes =
            new ConcurrentDictionary<string, PendingCode>(StringComparer.Ordinal);
        /// <summary>
        /// Attempt ids being worked by the live path or a recovery pass. Entries are added with
        /// TryAdd and removed only in Released.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _working =
            new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        /// <summary>
        /// Recovery backoff per attempt id. It is kept only in memory, so a restart lets every
        /// approved or claimed attempt be tried at once.
        /// </summary>
        private readonly ConcurrentDictionary<string, (int Tries, DateTimeOffset NextAt)> _backoff =
            new ConcurrentDictionary<string, (int, DateTimeOffset)>(StringComparer.Ordinal);
        /// <summary>
        /// Cancelled only by Stop; every poller runs on this token, not on the caller's token.
        /// </summary>
        private readonly CancellationTokenSource _life = new CancellationTokenSource();

        public LinkService(ISqlDatabase db, PlatformTransport transport, LinkGate gate, IMediaServerHost host,
            Func<LinkOptions> options, Action<string> wake,
            Func<DateTimeOffset>? now = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
        {
            this._db = db;
            this._transport = transport;
            this._gate = gate;
            this._host = host;
            this._options = options;
            this._wake = wake;
            // The clock and the delay can be replaced. All deadlines and backoffs below read time
            // only through these two fields.
            this._now = now ?? (() => DateTimeOffset.UtcNow);
            this._delay = delay ?? Task.Delay;
        }

        // The current code for a user, or none. A code stays current while its
        // attempt is still live.
        public LinkStart? PendingFor(string serverUser)
        {
            if (!this._codes.TryGetValue(serverUser, out var value)) return null;
            // Holding the code is not enough. The attempt must still be the user's live one, so a
            // failed, cancelled or replaced attempt shows no code.
            var live = this.In(tx => LinkAttempts.IsCurrentLive(tx, serverUser, value.AttemptId));
            return live ? value.Start : null;
        }

        internal Task PollOf(string serverUser) =>
            this._codes.TryGetValue(serverUser, out var value) ? value.Poll : Task.CompletedTask;

        /// <summary>Obtains a code and remembers how to finish it. Returns the attempt; the rest happens in the background.</summary>
        public async Task<LinkStart> StartAsync(string serverUser, CancellationToken ct)
        {
            var options = this._options();
            var answer = await this._transport.PostFormAsync(
                "oauth/device_authorization",
                new[]
                {
                    new KeyValuePair<string, string>("client_id", options.ClientId),
                    new KeyValuePair<string, string>("scope", options.Scope),
                    new KeyValuePair<string, string>("resource", options.Resource)
                },
                ct).ConfigureAwait(false);

            DeviceAuthorization? start = null;
            if (answer.Kind == AnswerKind.Ok)
            {
                // A body that fails to parse is handled like a missing field and ends in
                // LinkStartFailedException.
                try { start = answer.Json<DeviceAuthorization>(); }
                catch (JsonException) { start = null; }
            }
            // Anything missing means there is no code to show and no poller to
            // run.
            if (start == null || start.DeviceCode.Length == 0 ||
                start.UserCode.Length == 0 || start.VerificationUri.Length == 0)
                throw new LinkStartFailedException(answer.ErrorCode ?? "unavailable");

            // The attempt is begun under the user's gate, so it cannot race an
            // unlink.
            string attemptId;
            PendingCode pending;
            using (await this._gate.EnterAsync(serverUser, ct).ConfigureAwait(false))
            {
                // The attempt row is committed before the code is returned or any poller starts.
                attemptId = this.In(tx => LinkAttempts.Begin(tx, serverUser, this._now()));

                pending = new PendingCode
                {
                    AttemptId = attemptId,
                    Start = new LinkStart(start.UserCode, start.VerificationUri,
                        this._now().AddSeconds(start.ExpiresIn))
                };
                // Replaces any earlier code for this user. The earlier poller ends at its next check,
                // once its attempt is no longer the current live one. Held under the gate with the
                // attempt, so recovery never sees the attempt without its code.
                this._codes[serverUser] = pending;
            }

            // The poller outlives the response and the caller's cancellation;
            // only Stop ends it.
            pending.Poll = Task.Run(() => this.PollAsync(serverUser, attemptId, start, this._life.Token));

            this._wake(serverUser);
            return pending.Start;
        }

        private async Task PollAsync(string serverUser, string id, DeviceAuthorization start, CancellationToken ct)
        {
            var poller = new DevicePoller(start, this._now());

            try
            {
                while (true)
                {
                    await this._delay(poller.NextWait, ct).ConfigureAwait(false);
                    // The liveness check comes before the expiry check. An attempt that was
                    // unlinked or replaced is left as it is, not overwritten with "expired".
                    if (!this.In(tx => LinkAttempts.IsCurrentLive(tx, serverUser, id))) return;
                    if (poller.Expired(this._now()))
                    {
                        this.In(tx => LinkAttempts.Fail(tx, id, "expired", this._now()));
                        return;
                    }

                    var answer = await this._transport.PostFormAsync(
                        "oauth/token",
                        new[]
                        {
                            new KeyValuePair<string, string>("grant_type", "urn:ietf:params:oauth:grant-type:device_code"),
                            new KeyValuePair<string, string>("device_code", start.DeviceCode),
                            new KeyValuePair<string, string>("client_id", this._options().ClientId)
                        },
                        ct).ConfigureAwait(false);

                    var result = poller.OnAnswer(answer);
                    // DevicePoller decides the wait before the next request; Pending loops back to
                    // that delay.
                    if (result == DevicePollResult.Pending) continue;
                    if (result == DevicePollResult.Ended)
                    {
                        this.In(tx => LinkAttempts.Fail(tx, id, answer.ErrorCode ?? "ended", this._now()));
                        return;
                    }
                    // Any result other than Pending or Ended is taken to mean the poller now holds
                    // tokens.
                    await this.CompleteAsync(serverUser, id, poller.Tokens!, ct).ConfigureAwait(false);
                    return;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Stopped; the attempt stays in the database.
            }
        }

        private async Task CompleteAsync(string serverUser, string id, TokenResponse t, CancellationToken ct)
        {
            // Recovery may reach the same attempt while the live path still
            // holds it; the guard keeps the two passes apart.
            if (!this._working.TryAdd(id, 0)) return;

            try
            {
            var creds = new ConnectionRecord
            {
                State = ConnectionState.Linked,
                AccessToken = t.AccessToken,
                RefreshToken = t.RefreshToken,
                AccessExpiresAt = this._now().AddSeconds(t.ExpiresIn),
                Scope = t.Scope ?? this._options().Scope
            };

            // The account check runs outside the gate, so a slow platform does not block an
            // unlink.
            var me = await this.MeAsync(creds.AccessToken, ct).ConfigureAwait(false);

            // Tokens that do not belong to a known account, or whose attempt
            // can no longer be approved, are recorded for release.
            using (await this._gate.EnterAsync(serverUser, ct).ConfigureAwait(false))
            {
                var bound = this.In(tx =>
                {
                    if (me != null)
                    {
                        // Id cannot be null here, because MeAsync returns an object only when Id
                        // is set.
                        creds.Account = me.Id!.Value;
                        // Without a credential the family is stored as 0.
                        creds.Family = me.Credential?.Id ?? 0;
                        creds.Username = me.Username ?? "";
                        // Approve returning false means the attempt can no longer be approved. The
                        // tokens then fall through to the release below.
                        if (LinkAttempts.Approve(tx, id, creds, this._now())) return true;
                    }
                    else
                        LinkAttempts.Fail(tx, id, "account_unavailable", this._now());
                    // The tokens came from the platform but will not be kept, so they must be
                    // revoked there.
                    ReleaseObligations.Add(tx, serverUser, me?.Credential?.Id, creds.AccessToken,
                        creds.RefreshToken, "link_abandoned", this._now());
                    LinkAttempts.ToRevoked(tx, id, this._now());
                    return false;
                });
                if (!bound)
                {
                    this._wake(serverUser);
                    return;
                }
            }

            await this.ClaimAndPublishAsync(serverUser, id, ct).ConfigureAwait(false);
            }
            finally { this.Released(serverUser, id); }
        }

        // Frees the guard and wakes the worker when the attempt still has a
        // claim or a publish ahead of it.
        private void Released(string serverUser, string id)
        {
            this._working.TryRemove(id, out _);
            // Read after the guard is freed. An attempt left in approved or claimed, for example
            // after a lost claim answer, is handed to the worker for recovery.
            var after = this.In(tx => LinkAttempts.Get(tx, id));
            if (after != null && (after.Phase == "approved" || after.Phase == "claimed"))
                this._wake(serverUser);
        }

        internal bool IsWorking(string id) => this._working.ContainsKey(id);

        private sealed class Me
        {
            [System.Text.Json.Serialization.JsonPropertyName("id")] public long? Id { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("username")] public string? Username { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("credential")] public MeCredential? Credential { get; set; }
        }
        private sealed class MeCredential
        {
            [System.Text.Json.Serialization.JsonPropertyName("id")] public long? Id { get; set; }
        }

        // Who signed in. A body that does not name an account counts as no
        // account; lost and retryable answers are retried a bounded number of
        // times.
        private async Task<Me?> MeAsync(string accessToken, CancellationToken ct)
        {
            // Runs at most LostAnswerRetries + 1 times, that is 6 requests. Any other non-OK
            // answer stops at once.
            for (var i = 0; i <= LostAnswerRetries; i++)
            {
                var answer = await this._transport.SendAsync(HttpMethod.Get, "v1/me", accessToken, null, null, ct: ct)
                    .ConfigureAwait(false);
                if (answer.Kind == AnswerKind.Ok)
                {
                    Me? parsed;
                    try { parsed = answer.Json<Me>(); }
                    catch (JsonException) { parsed = null; }
                    // An answer that does not say who it is, is the same as one
                    // that did not arrive.
                    return parsed is { Id: not null } ? parsed : null;
                }
                if (answer.Kind != AnswerKind.LostAnswer && answer.Kind != AnswerKind.Retryable) return null;
                // The platform's Retry-After is used when present, otherwise a fixed 5 seconds.
                await this._delay(answer.Headers.RetryAfter ?? TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
            }
            return null;
        }

        // Claims the integration for an approved attempt and publishes it.
        // Recovery calls this too, with the persisted access token. The claim
        // itself runs outside the gate.
        private async Task ClaimAndPublishAsync(string serverUser, string id, CancellationToken ct)
        {
            // Recovery reads the attempt fresh, so a phase changed by an unlink in the meantime is
            // seen here.
            var a = this.In(tx => LinkAttempts.Get(tx, id));
            if (a == null) return;

            if (a.Phase == "approved")
            {
                var options = this._options();
                var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Dictionary<string, string>
                {
                    ["installation_id"] = options.InstallationId,
                    ["label"] = options.Label
                }));
                // A busy integration is waited out until this deadline; lost
                // and retryable answers are retried a bounded number of times.
                var busyUntil = this._now() + ClaimBusyLimit;
                var lost = 0;
                ApiAnswer result;
                while (true)
                {
                    result = await this._transport.SendAsync(HttpMethod.Put, "v1/integrations/media-server",
                        a.AccessToken, body, null, ct).ConfigureAwait(false);
                    if (result.Kind == AnswerKind.Ok) break;
                    // Busy answers do not count against the lost-answer limit. They stop only at
                    // the deadline.
                    if (result.Status == 409 && result.ErrorCode == "integration_busy" && this._now() < busyUntil)
                    {
                        await this._delay(result.Headers.RetryAfter ?? TimeSpan.FromSeconds(5), ct)
                            .ConfigureAwait(false);
                        continue;
                    }
                    // A busy answer past the deadline is excluded here and breaks the loop as a
                    // refusal. lost is post-incremented, so the sixth lost or retryable answer
                    // breaks.
                    if (!(result.Kind == AnswerKind.LostAnswer ||
                        result.Kind == AnswerKind.Retryable && result.ErrorCode != "integration_busy") ||
                        lost++ >= LostAnswerRetries)
                        break;
                    // With no Retry-After, the waits grow as 5, 10, 15, 20 and 25 seconds, because
                    // lost has already been incremented.
                    await this._delay(result.Headers.RetryAfter ?? TimeSpan.FromSeconds(5 * lost), ct)
                        .ConfigureAwait(false);
                }
                if (result.Kind != AnswerKind.Ok)
                {
                    // A lost or retryable failure leaves the attempt approved with its tokens.
                    // Recovery replays the claim later.
                    if (result.Kind == AnswerKind.LostAnswer ||
                        result.Kind == AnswerKind.Retryable && result.ErrorCode != "integration_busy")
                    {
                        return;
                    }
                    // integration_conflict is recorded as webhook_connected. Any other refusal
                    // keeps its own code, or claim_refused when there is none.
                    var reason = result.ErrorCode == "integration_conflict"
                        ? "webhook_connected" : result.ErrorCode ?? "claim_refused";
                    using (await this._gate.EnterAsync(serverUser, ct).ConfigureAwait(false))
                        this.In(tx => this.Release(tx, serverUser, id, reason));
                    this._wake(serverUser);
                    return;
                }
                bool claimed;
                using (await this._gate.EnterAsync(serverUser, ct).ConfigureAwait(false))
                {
                    // The attempt moves to claimed only while it is still the
                    // user's live one; otherwise it is released.
                    claimed = this.In(tx =>
                    {
                        // Move succeeds only from approved, so two passes cannot both claim.
                        if (LinkAttempts.IsCurrentLive(tx, serverUser, id) &&
                            LinkAttempts.Move(tx, id, "approved", "claimed", this._now()))
                            return true;
                        this.Release(tx, serverUser, id, null);
                        return false;
                    });
                }
                if (!claimed)
                {
                    this._wake(serverUser);
                    return;
                }
            }

            await this.PublishAsync(serverUser, id, ct).ConfigureAwait(false);
        }

        // Publishes a claimed attempt: resolves what a previous account left,
        // releases the replaced connection and adopts the new binding.
        private async Task PublishAsync(string serverUser, string id, CancellationToken ct)
        {
            var published = false;
            using (await this._gate.EnterAsync(serverUser, ct).ConfigureAwait(false))
            {
                // The current binding is read before the account comparison. The one in the
                // transaction below is read again.
                var (attempt, current) = this.In(tx => (LinkAttempts.Get(tx, id),
                    SqlConnectionStore.Load(tx, serverUser)));
                if (attempt == null || attempt.Phase != "claimed" ||
                    !this.In(tx => LinkAttempts.IsCurrentLive(tx, serverUser, id)))
                {
                    // A switch while the claim was outstanding is for someone
                    // else.
                    this.In(tx => this.Release(tx, serverUser, id, null));
                }
                else
                {
                // A different account: resolve what the previous one left
                // before publishing.
                if (current != null && current.Account != attempt.Account)
                    await LinkFlow.ResolveOldApplicationsAsync(this._host, this._db, serverUser, this._now(), ct)
                        .ConfigureAwait(false);

                // One transaction: the attempt's move decides whether this
                // pass publishes at all.
                published = this.In(tx =>
                {
                    // Only the pass whose move from claimed to done succeeds publishes. A racing
                    // pass gets false and changes nothing.
                    if (!LinkAttempts.Move(tx, id, "claimed", "done", this._now()))
                        return false;
                    var replaced = SqlConnectionStore.Load(tx, serverUser);
                    // An already unlinked connection holds no tokens that need revoking.
                    if (replaced != null && replaced.State != ConnectionState.Unlinked)
                    {
                        ReleaseObligations.AddFor(tx, serverUser, replaced, "replaced", this._now());
                    }
                    LinkTransition.Apply(tx, serverUser, LinkAttempts.Credentials(attempt), this._now());
                    // Once the binding holds the tokens, the attempt row no longer keeps a copy.
                    tx.Execute("UPDATE link_attempts SET access_token = NULL, refresh_token = NULL WHERE id = $1",
                        id);
                    return true;
                });
                }
            }
            // The code is forgotten only on publish. A failed or released attempt is hidden by the
            // liveness check in PendingFor instead.
            if (published) this._codes.TryRemove(serverUser, out _);
            this._wake(serverUser);
        }

        // Cancels the live attempt, releases every cancelled attempt and the
        // stored connection, and forgets the code.
        public async Task UnlinkAsync(string serverUser, CancellationToken ct)
        {
            using (await this._gate.EnterAsync(serverUser, ct).ConfigureAwait(false))
            {
                this.In(tx =>
                {
                    LinkAttempts.CancelLive(tx, serverUser, this._now());
                    foreach (var attempt in LinkAttempts.Unfinished(tx, serverUser))
                    {
                        // Only attempts just cancelled are released. Approved or claimed attempts
                        // are left to their own passes, which release them when they find they are
                        // no longer live.
                        if (attempt.Phase == "cancelled") this.Release(tx, serverUser, attempt.Id, null);
                    }
                    // The stored connection is released on the platform and
                    // removed locally.
                    var current = SqlConnectionStore.Load(tx, serverUser);
                    if (current != null && current.State != ConnectionState.Unlinked)
                    {
                        ReleaseObligations.AddFor(tx, serverUser, current, "unlinked", this._now());
                        LinkTransition.Unlink(tx, serverUser, this._now());
                    }
                });
            }
            this._codes.TryRemove(serverUser, out _);
            this._wake(serverUser);
        }

        // ----- Recovery: the attempt and its guarantees survive downtime -----

        /// <summary>Works the user's unfinished attempts once and reports when those still waiting on the platform are next due.</summary>
        public async Task<DateTimeOffset?> RecoverAsync(string serverUser, CancellationToken ct)
        {
            await this.RecoverOnceAsync(serverUser, ct).ConfigureAwait(false);
            DateTimeOffset? nextDue = null;
            foreach (var a in this.In(tx => LinkAttempts.Unfinished(tx, serverUser)))
            {
                if (a.Phase != "approved" && a.Phase != "claimed") continue;
                // An attempt still being worked is due again after 60 seconds. A future backoff is
                // kept unchanged; otherwise the try count grows by one.
                var due = this._working.ContainsKey(a.Id) ? this.Due(1)
                    : this._backoff.TryGetValue(a.Id, out var current) && current.NextAt > this._now() ? current
                    : this._backoff.AddOrUpdate(a.Id, _ => this.Due(1), (_, k) => this.Due(k.Tries + 1));
                nextDue = Min(nextDue, due.NextAt);
            }
            return nextDue;
        }

        /// <summary>
        /// The wait is 60·2^(tries-1) seconds, capped at 1800. For example, tries 1 gives 60 s, 3
        /// gives 240 s, and 6 gives 1920 s, cut to 1800 s.
        /// </summary>
        private (int Tries, DateTimeOffset NextAt) Due(int tries) =>
            (tries, this._now() + TimeSpan.FromSeconds(Math.Min(MaxAttemptRetry.TotalSeconds,
                60 * Math.Pow(2, Math.Min(tries - 1, 10)))));

        // One pass over the persisted attempts: approved and claimed ones are
        // carried on, a waiting one without its code is failed, and any other
        // is released.
        private async Task RecoverOnceAsync(string serverUser, CancellationToken ct)
        {
            var attempts = this.In(tx => LinkAttempts.Unfinished(tx, serverUser));
            foreach (var a in attempts)
            {
                // Respect the backoff for attempts that keep retrying; an
                // attempt that is being worked is never handed to a second
                // pass.
                if (this._working.ContainsKey(a.Id) || this._backoff.TryGetValue(a.Id, out var due) && due.NextAt > this._now()) continue;

                if (a.Phase == "approved" || a.Phase == "claimed")
                {
                    // Approved replays the claim from the persisted access
                    // token; claimed finishes the publish.
                    if (this._working.TryAdd(a.Id, 0))
                    {
                        try { await this.ClaimAndPublishAsync(serverUser, a.Id, ct).ConfigureAwait(false); }
                        finally { this.Released(serverUser, a.Id); }
                    }
                    continue;
                }

                if (a.Phase == "polling")
                {
                    // A waiting attempt is left alone only while its code is
                    // still held here.
                    using (await this._gate.EnterAsync(serverUser, ct).ConfigureAwait(false))
                    {
                        if (this._codes.TryGetValue(serverUser, out var code) && code.AttemptId == a.Id) continue;
                        this.In(tx => LinkAttempts.Fail(tx, a.Id, "restarted", this._now()));
                    }
                    continue;
                }
                {
                    // Every other phase is released. Release itself skips done and revoked
                    // attempts.
                    using (await this._gate.EnterAsync(serverUser, ct).ConfigureAwait(false))
                        this.In(tx => this.Release(tx, serverUser, a.Id, null));
                }
            }
        }

        /// <summary>Works the unfinished revocation obligations and reports the next due time, if any.</summary>
        public async Task<DateTimeOffset?> WorkReleasesAsync(string serverUser, CancellationToken ct)
        {
            DateTimeOffset? nextDue = null;
            var obligations = this.In(tx => ReleaseObligations.Of(tx, serverUser));
            foreach (var o in obligations)
            {
                // An obligation not yet due only feeds the next due time.
                if (o.NextAt > this._now()) { nextDue = Min(nextDue, o.NextAt); continue; }

                // The claim release is persisted on its own, so a later failed revoke does not
                // repeat the DELETE.
                if (!o.ClaimReleased)
                {
                    // 401, or 403 integration_released, means the platform no
                    // longer holds this token for this application. An absent
                    // access token is also success - there was nothing to
                    // revoke - while any other answer keeps the obligation
                    // alive.
                    var claimReleased = string.IsNullOrEmpty(o.AccessToken) ||
                        (await this._transport.SendAsync(HttpMethod.Delete, "v1/integrations/media-server",
                            o.AccessToken, null, null, ct).ConfigureAwait(false)) is { Kind: AnswerKind.Ok }
                        or { Status: 401 } or { Status: 403, ErrorCode: "integration_released" };
                    if (!claimReleased) { nextDue = Min(nextDue, this.Retry(o)); continue; }
                    this.In(tx => ReleaseObligations.MarkClaimReleased(tx, o.Id));
                }

                // Revokes the refresh token when there is one, otherwise the access token. With
                // neither, the obligation simply completes.
                var token = !string.IsNullOrEmpty(o.RefreshToken) ? o.RefreshToken : o.AccessToken;
                if (!string.IsNullOrEmpty(token))
                {
                    // A non-OK answer keeps the obligation retrying.
                    var revoke = await this._transport.PostFormAsync(
                        "oauth/revoke",
                        new[]
                        {
                            new KeyValuePair<string, string>("token", token),
                            new KeyValuePair<string, string>("client_id", this._options().ClientId)
                        },
                        ct).ConfigureAwait(false);
                    if (revoke.Kind != AnswerKind.Ok)
                    {
                        nextDue = Min(nextDue, this.Retry(o));
                        continue;
                    }
                }
                this.In(tx => ReleaseObligations.Complete(tx, o.Id));
            }
            return nextDue;
        }

        private DateTimeOffset Retry(ReleaseObligation o)
        {
            // The wait is 30·2^Attempts seconds, with the exponent capped at 10 and the total at
            // 3600. For example, 0 gives 30 s, 3 gives 240 s, and 7 gives 3840 s, cut to 3600 s.
            var wait = TimeSpan.FromSeconds(Math.Min(MaxReleaseBackoff.TotalSeconds,
                30 * Math.Pow(2, Math.Min(o.Attempts, 10))));
            var at = this._now() + wait;
            this.In(tx => ReleaseObligations.Retry(tx, o.Id, at));
            return at;
        }

        // One release path for every pass that loses its attempt: a named
        // failure is recorded, an attempt that may hold tokens becomes a
        // release obligation, and the attempt ends as revoked.
        private void Release(ISqlTransaction tx, string serverUser, string id, string? reason)
        {
            // The named failure is written first, so the phase checked below is the one after
            // Fail.
            if (reason != null) LinkAttempts.Fail(tx, id, reason, this._now());
            var attempt = LinkAttempts.Get(tx, id);
            // A done attempt's tokens now belong to the binding, and a revoked attempt was already
            // handled.
            if (attempt == null || attempt.Phase == "done" || attempt.Phase == "revoked") return;
            // An obligation is recorded only when the attempt still holds tokens.
            if (attempt.HoldsTokens)
                ReleaseObligations.Add(tx, serverUser, attempt.Family, attempt.AccessToken,
                    attempt.RefreshToken, reason ?? "link_abandoned", this._now());
            LinkAttempts.ToRevoked(tx, id, this._now());
        }

        /// <summary>Stops the pollers; attempts stay in the database.</summary>
        public void Stop()
        {
            this._life.Cancel();
        }

        /// <summary>
        /// A null accumulator takes the first time it sees, then keeps the earliest.
        /// </summary>
        private static DateTimeOffset? Min(DateTimeOffset? a, DateTimeOffset b) => a == null || b < a ? b : a;

        private void In(Action<ISqlTransaction> work)
        {
            // Each call is its own transaction. If work throws, Commit is skipped.
            using var tx = this._db.Begin();
            work(tx);
            tx.Commit();
        }
        private T In<T>(Func<ISqlTransaction, T> work)
        {
            using var tx = this._db.Begin();
            var value = work(tx);
            tx.Commit();
            return value;
        }
    }
}
