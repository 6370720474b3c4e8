using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IxviTix.Sync.Api;
using IxviTix.Sync.Core;
using IxviTix.Sync.Persistence;

namespace IxviTix.Sync.Engine
{
    /// <summary>
    /// The outbound work, one run at a time. A run takes a batch of due requests, re-checks each against what it
    /// was built from, sends it through the one shared sender and records the answer against the request's items.
    /// Availability only holds back work the sender was never given.
    /// </summary>
    public sealed class OutboxRunner
    {
        private const int DuePerRun = 20;

        /// <summary>
        /// Two plays of one item within this distance count as the same play when a lost answer is reconciled
        /// against history.
        /// </summary>
        public static readonly TimeSpan SamePlay = TimeSpan.FromMinutes(10);

        private static readonly TimeSpan DefaultWait = TimeSpan.FromSeconds(30);

        private readonly ISqlDatabase _db;
        private readonly Scope _scope;
        private readonly BoundSender _sender;
        private readonly Api.Pacer _pacer;
        private readonly IMediaServerHost _host;
        private readonly Func<DateTimeOffset> _now;
        private readonly IdentityResolver _resolver;
        private readonly Func<SyncSwitches> _switches;

        /// <summary>How long a run stands off when Trakt's standing refuses sync.</summary>
        public static readonly TimeSpan BlockedWait = TimeSpan.FromMinutes(5);

        public OutboxRunner(ISqlDatabase db, Scope scope, BoundSender sender, Api.Pacer pacer, IMediaServerHost host, Func<DateTimeOffset> now = null, IdentityResolver resolver = null, Func<SyncSwitches> switches = null)
        {
            _db = db;
            _scope = scope;
            _sender = sender;
            _pacer = pacer;
            _host = host;
            // The clock can be injected. Every time check in a run goes through it.
            _now = now ?? (() => DateTimeOffset.UtcNow);
            _resolver = resolver;
            // By default unwatches are shared. Turning that off makes every live unwatch obsolete
            // in revalidation.
            _switches = switches ?? (() => new SyncSwitches { UnwatchToMp = true });
        }

        /// <summary>
        /// Sends what is due, then reports when to come back: the next eligibility of what is left, `BlockedWait`
        /// when Trakt's standing refused the run, or null when nothing is left.
        /// </summary>
        public async Task<DateTimeOffset?> RunAsync(GateHold hold, Api.LinkBinding link, CancellationToken ct, ServiceAvailability availability = null)
        {
            // The run works only under a hold for this scope's server user.
            hold.Require(_scope.ServerUser);

            // Dispatches an earlier run left unfinished are resolved first.
            In(tx => Outbox.ResolveInterruptedDispatches(tx, _scope));

            // Requests from another link generation are retired instead of sent.
            In(tx => RetireOtherGenerations(tx, link.Generation));
            // Reconciliation runs before new sends, so plays whose answer was lost are settled
            // first.
            In(ReconcilePlays);

            IReadOnlyList<OutboxEntry> snapshot;
            using (var tx = _db.Begin())
            {
                snapshot = Outbox.PendingOf(tx, _scope, link.Generation);
                tx.Commit();
            }
            // The snapshot is filtered by availability and eligibility and capped at DuePerRun
            // (20) items. Items left over wait for the next run.
            var due = snapshot
                .Where(e => availability == null || availability.Allows(e.Kind))
                .Where(e => Eligible(e) <= _now())
                .Take(DuePerRun)
                .ToList();

            foreach (var entry in due)
            {
                // Trakt's standing is checked again between items.
                if (!TraktRules.SyncAllowed(_host.TraktState(_scope.ServerUser)))
                {
                    return _now() + BlockedWait;
                }
                // Eligibility is checked again because each send feeds the pacer, which can push
                // later items past now.
                if (Eligible(entry) > _now()) continue;

                if (!await RevalidateAsync(hold, link, entry, ct).ConfigureAwait(false)) continue;
                if (!TraktRules.SyncAllowed(_host.TraktState(_scope.ServerUser)))
                {
                    return _now() + BlockedWait;
                }

                // Every non-scrobble kind is paced and observed as a checkin-class request.
                var cls = entry.Kind == "scrobble" ? RequestClass.Scrobble : RequestClass.Write;
                // The dispatch is marked before the send. If the process dies mid-send, the next
                // run's ResolveInterruptedDispatches can still find the request and treat it as
                // possibly applied remotely.
                In(tx => Outbox.BeginDispatch(tx, entry.Request.Id));
                bool blocked = false;
                ApiAnswer answer;
                try
                {
                    answer = await _sender.SendAsync(
                        hold, link, HttpMethod.Post, entry.Request.Path, entry.Request.Body,
                        entry.Request.IdempotencyKey, ct,
                        () =>
                        {
                            // The sender calls this check just before it sends. It re-reads
                            // Trakt's standing and the request's unwatch verdict at that moment.
                            // `blocked` records which of the two withheld the send, so the catch
                            // below can tell a standing refusal from a verdict on this one item.
                            blocked = !TraktRules.SyncAllowed(_host.TraktState(_scope.ServerUser));
                            return !blocked && In(tx => Revalidated(tx, entry, null)) == Verdict.Ready;
                        }).ConfigureAwait(false);
                } catch (SendWithheldException)
                {
                    In(tx => Outbox.EndDispatch(tx, entry.Request.Id, false, false));
                    // A standing refusal stops the whole run. A verdict refusal only skips this
                    // item.
                    if (blocked) return _now() + BlockedWait; // Trakt's standing, not a per-item wait
                    continue;
                } catch (Api.LinkChangedException)
                {
                    In(tx => Outbox.EndDispatch(tx, entry.Request.Id, false, false));
                    throw;
                } catch (Exception e) when (e is Api.NeedsRelinkException ||
                    e is Api.TemporarilyUnavailableException)
                {
                    In(tx => Outbox.EndDispatch(tx, entry.Request.Id, false, false));
                    throw;
                }

                _pacer.Observe(cls, answer);
                // A released integration ends the dispatch as not settled and aborts the run by
                // throwing, so no further items are sent.
                if (answer.Status == 403 && answer.ErrorCode == "integration_released")
                {
                    In(tx => Outbox.EndDispatch(tx, entry.Request.Id, false, false));
                    throw new IntegrationReleasedException();
                }
                In(tx =>
                {
                    var settled = cls == RequestClass.Scrobble
                        ? RecordScrobble(tx, entry, answer)
                        : RecordWrite(tx, entry, answer);
                    // The second flag records whether the remote side may already hold this
                    // change. Later revalidation reads it through Unknown and Dispatching.
                    Outbox.EndDispatch(tx, entry.Request.Id, settled, MayHaveRun(answer, settled));
                });
            }

            DateTimeOffset? next = null;
            // Kinds the availability holds back report its RecheckAt instead of their own
            // eligibility. The earliest value across all pending items is returned, or null when
            // nothing is pending.
            foreach (var e in In(tx => Outbox.PendingOf(tx, _scope, link.Generation)))
                next = Min(next, availability == null || availability.Allows(e.Kind)
                    ? Eligible(e) : availability.RecheckAt);
            return next;
        }

        /// <summary>
        /// Whether the request may have taken effect remotely, judged from its answer and whether the answer
        /// settled it.
        /// </summary>
        private static bool MayHaveRun(ApiAnswer answer, bool settled)
        {
            switch (answer.Kind)
            {
                // An OK answer that did not settle the request, such as a malformed body, still
                // reached the server, so the change may have been applied.
                case AnswerKind.Ok: return !settled;
                case AnswerKind.LostAnswer: return true;
                // A 5xx error or an `in_progress` answer may have been applied remotely before
                // failing. Other retryable answers are taken as not applied.
                case AnswerKind.Retryable: return answer.Status >= 500 || answer.ErrorCode == "in_progress";
                default: return false;
            }
        }

        /// <summary>
        /// Re-reads what the request was built from. When an unwatch target waits on a show's episode index, the
        /// index is fetched first, and the request is deferred while it is still missing.
        /// </summary>
        private async Task<bool> RevalidateAsync(
            GateHold hold, Api.LinkBinding link, OutboxEntry entry, CancellationToken ct)
        {
            var shows = new List<long>();
            var local = In(tx => Revalidated(tx, entry, _resolver == null ? null : shows));
            if (local != Verdict.NeedsIndex) return local == Verdict.Ready;

            DateTimeOffset? wait = null;
            foreach (var id in shows)
            {
                var (index, resolution) = await _resolver.IndexForAsync(hold, link, id, ct).ConfigureAwait(false);
                // Each show with a missing index sets the wait, so the last missing one decides
                // the deferral time. A null resolution falls back to UnresolvedWait from now.
                if (index == null)
                    wait = resolution?.NotBefore ?? _now() + OutboundPlanner.UnresolvedWait;
            }
            if (wait != null)
            {
                In(tx => Outbox.Defer(tx, entry.Request.Id, wait.Value));
                return false;
            }
            return In(tx => Revalidated(tx, entry, null)) == Verdict.Ready;
        }

        private enum Verdict { Ready, NeedsIndex, Held, Terminal }

        /// <summary>One transaction's decision about the request's open unwatch actions.</summary>
        private Verdict Revalidated(ISqlTransaction tx, OutboxEntry entry, List<long> needIndex)
        {
            var id = entry.Request.Id;
            if (!Outbox.IsPending(tx, id)) return Verdict.Terminal;
            var live = Actions.ItemsOf(tx, id).Where(i => !i.Settled)
                .Select(i => (i.Index, Action: Actions.Get(tx, _scope, i.ActionId)))
                .Where(x => x.Action != null && x.Action.Kind == "unplayed")
                .ToList();
            if (live.Count == 0) return Verdict.Ready;

            // If the request may already have run remotely, a superseded unwatch cannot simply be
            // retired. Retiring it could leave the remote state out of step without anyone
            // noticing, so the request goes to review instead.
            var mayHaveRun = entry.Unknown || entry.Dispatching;
            var shareOff = !_switches().UnwatchToMp;

            var superseded = new HashSet<string>(StringComparer.Ordinal);
            var anyUnresolved = false;
            var unresolved = new List<ActionRecord>();
            var needs = new List<long>();
            foreach (var x in live)
            {
                var standing = shareOff ? UnwatchStanding.Obsolete
                    : UnwatchClassifier.Classify(tx, _scope, x.Action, x.Action.TargetKey ?? "", _now());
                if (standing == UnwatchStanding.Obsolete) superseded.Add(x.Action.Id);
                else if (standing == UnwatchStanding.Unresolved)
                {
                    anyUnresolved = true;
                    unresolved.Add(x.Action);
                    if (x.Action.TargetKey != null && TryParseKey(x.Action.TargetKey, out var t, out var episode)
                        && episode != null && Identity.Index(tx, t, _now(), null, Identity.IndexFor) == null && !needs.Contains(t)) needs.Add(t);
                }
            }

            if (superseded.Count > 0)
            {
                // Silent retirement is allowed only when the request was never possibly sent.
                if (!mayHaveRun) Outbox.RetireSuperseded(tx, _scope, id, superseded, _now());
                else ToReviewUnknown(tx, id, shareOff ? "unwatch_off" : "superseded_unknown");
                return Verdict.Terminal;
            }
            if (!anyUnresolved) return Verdict.Ready;
            // An unwatch whose target is still unresolved once OutboundPlanner.WaitLimit has
            // passed since it was observed stops waiting and goes to review.
            if (unresolved.Any(a => _now() - a.ObservedAt >= OutboundPlanner.WaitLimit))
            {
                // A target still unresolved after the wait.
                ToReviewUnknown(tx, id, "unwatch_unresolved");
                return Verdict.Terminal;
            }
            // An index fetch is requested only when the caller supplied a list. The send-time
            // check passes null, so it never asks for a fetch and defers instead.
            if (needIndex != null && needs.Count > 0) { needIndex.AddRange(needs); return Verdict.NeedsIndex; }
            Outbox.Defer(tx, id, _now() + OutboundPlanner.UnresolvedWait);
            return Verdict.Held;
        }

        /// <summary>Marks the request's open items superseded and finishes the request for review.</summary>
        private void ToReviewUnknown(ISqlTransaction tx, Guid id, string reason)
        {
            foreach (var (index, _, settled) in Actions.ItemsOf(tx, id))
                if (!settled) Actions.RecordItemOutcome(tx, id, index, "superseded", reason, true, true, _now());
            Outbox.Finish(tx, id, "review", reason, null);
        }

        private DateTimeOffset Eligible(OutboxEntry entry)
        {
            var byClass = entry.Kind == "scrobble"
                ? _pacer.NotBefore(RequestClass.Scrobble)
                : _pacer.NotBeforeForItems(In(tx => Actions.OpenCost(tx, entry.Request.Id)));
            // The later of the pacer's limit and the entry's own next attempt wins. For example, a
            // pacer limit of 12:05 and a next attempt of 12:03 give 12:05.
            return byClass > entry.NextAttemptAt ? byClass : entry.NextAttemptAt;
        }

        /// <summary>
        /// Records a scrobble's answer: processed moves the play on, a premium or expired-replay answer sends the
        /// play to reconciliation, refused goes to review, and anything else is tried again later.
        /// </summary>
        private bool RecordScrobble(ISqlTransaction tx, OutboxEntry entry, ApiAnswer answer)
        {
            var requestId = entry.Request.Id;
            var play = Plays.ByRequest(tx, _scope, requestId);
            var outcome = CompletionOutcomes.FromScrobble(answer);
            switch (outcome)
            {
                case CompletionOutcome.Processed:
                    if (Actions.RecordItemOutcome(tx, requestId, 0, "processed", null, final: true, recordsFault: false, now: _now()) && play != null)
                    {
                        Plays.Transition(tx, _scope, play.Id, CompletionState.Attempted, CompletionState.Processed, _now());
                        var adopted = play.ActionId == null ? null : Actions.Get(tx, _scope, play.ActionId);
                        if (adopted?.TargetKey != null && adopted.Watch) FieldAcks.Record(tx, _scope, adopted.TargetKey, "watched", null);
                    }
                    Outbox.Finish(tx, requestId, "done", "processed", null);
                    return true;
                case CompletionOutcome.PremiumRequired:
                case CompletionOutcome.ReplayExpired:
                    ToReconcile(tx, play);
                    Outbox.Finish(tx, requestId, "review",
                        outcome == CompletionOutcome.ReplayExpired ? "replay_expired" : "premium_required", answer.ErrorCode);
                    return false;
                case CompletionOutcome.Refused:
                    Actions.RecordItemOutcome(tx, requestId, 0, "refused", answer.ErrorCode,
                        final: true, recordsFault: true, now: _now());
                    if (play != null) Plays.Transition(tx, _scope, play.Id, CompletionState.Attempted, CompletionState.Review, _now());
                    Outbox.Finish(tx, requestId, "review", "refused", answer.ErrorCode);
                    return true;
                default:
                    Outbox.RecordAttempt(tx, requestId, outcome.ToString(), answer.ErrorCode, _now() + Backoff(entry, answer));
                    return false;
            }
        }

        /// <summary>
        /// The outcome of one write answer: every item the body carries an outcome for is recorded, and the request
        /// is done once no item is open. A malformed body, or an answer to retry, leaves the request pending; a
        /// terminal answer sends it to review.
        /// </summary>
        private bool RecordWrite(ISqlTransaction tx, OutboxEntry entry, ApiAnswer answer)
        {
            var requestId = entry.Request.Id;
            var items = Actions.ItemsOf(tx, requestId);
            switch (answer.Kind)
            {
                case AnswerKind.Ok:
                    var results = Validated(answer, items.Count);
                    if (results == null)
                    {
                        Outbox.RecordAttempt(tx, requestId, "malformed", null, _now() + Backoff(entry, answer));
                        return false;
                    }
                    foreach (var (index, actionId, _) in items) RecordItem(tx, requestId, index, actionId, results[index]);
                    SettlePlay(tx, requestId);
                    if (Actions.Summary(tx, requestId).Open == 0) Outbox.Finish(tx, requestId, "done", "complete", null);
                    else Outbox.RecordAttempt(tx, requestId, "incomplete", null, _now() + (answer.Headers.RetryAfter ?? DefaultWait));
                    return true;
                case AnswerKind.IdempotencyMismatch:
                case AnswerKind.Refused:
                case AnswerKind.ReplayExpired:
                    var play = Plays.ByRequest(tx, _scope, requestId);
                    // An expired replay of a play that was already attempted is checked against
                    // history rather than refused, because the play may have landed.
                    if (play is { State: CompletionState.Attempted } && answer.Kind == AnswerKind.ReplayExpired)
                        ToReconcile(tx, play);
                    else
                    {
                        foreach (var (index, actionId, settled) in items.Where(i => !i.Settled))
                            Actions.RecordItemOutcome(tx, requestId, index, "refused",
                                answer.ErrorCode ?? answer.Kind.ToString(), final: true,
                                recordsFault: true, now: _now());
                        // A play is only moved on from Attempted. Plays in any other state are
                        // left as they are.
                        if (play is { State: CompletionState.Attempted })
                            Plays.Transition(tx, _scope, play.Id, CompletionState.Attempted, CompletionState.Review, _now());
                    }
                    Outbox.Finish(tx, requestId, "review", answer.Kind.ToString(), answer.ErrorCode);
                    return false;
                default:
                    Outbox.RecordAttempt(tx, requestId, answer.Kind.ToString(), answer.ErrorCode, _now() + Backoff(entry, answer));
                    return false;
            }
        }

        /// <summary>A body the request's actions can be said to fit, by index.</summary>
        private static WriteItemResult[] Validated(ApiAnswer answer, int count)
        {
            WriteResponse body;
            try { body = answer.Json<WriteResponse>(); }
            catch (JsonException) { return null; }
            // The body must carry exactly one result per item, or the whole answer is treated as
            // malformed.
            if (body?.Items == null || body.Items.Count != count) return null;
            var results = new WriteItemResult[count];
            foreach (var r in body.Items)
            {
                // An index outside 0..count-1, a missing index or an unknown status rejects the
                // whole body.
                if (r == null || r.Index is null or < 0 || r.Index >= count || !r.KnownStatus) return null;
                // A duplicate index also rejects the body. Because the count matches, every slot
                // is therefore filled exactly once.
                if (results[r.Index.Value] != null) return null;
                results[r.Index.Value] = r;
            }
            return results;
        }

        /// <summary>
        /// One item's outcome. A `state_changed` conflict on a favorite, rating or unwatch is recorded again as a
        /// fresh action unless a later action or observation has superseded it; any other failure becomes a
        /// conflict; a success acknowledges the value that was written.
        /// </summary>
        private void RecordItem(ISqlTransaction tx, Guid requestId, int index, string actionId, WriteItemResult r)
        {
            var action = Actions.Get(tx, _scope, actionId);

            var okish = r.Status == "ok" || r.Status == "already";
            bool Held(string reason) =>
                r.Status == "conflict" && reason == "state_changed" && action is { Kind: "favorite" or "rating" or "unplayed" };
            // A false result means the outcome was not recorded, so nothing further is done for
            // this item.
            if (!Actions.RecordItemOutcome(tx, requestId, index, r.Status, r.Reason, final: r.Final,
                    recordsFault: r.Final && !okish && !Held(r.Reason), now: _now()) || action == null) return;
            var target = action.TargetKey ?? action.MpRef;

            if (Held(r.Reason))
            {
                var superseded = Actions.NewerForItem(tx, _scope, action.ItemId, action.ObservedAt, action.Id, new[] { action.Kind })
                    || Actions.NewerForTarget(tx, _scope, action.Kind, target, action.ObservedAt, action.Id);
                if (action.Kind is "favorite" or "rating")
                    superseded = superseded
                        || action.Lost || action.ObsTick != 0
                        && action.ObsTick != ObservedFields.TickOf(tx, _scope.ServerUser, action.ItemId, action.Kind);
                if (action.Kind == "unplayed")
                {
                    superseded = superseded || UnwatchClassifier.Classify(tx, _scope, action, target, _now()) == UnwatchStanding.Obsolete;
                }
                if (!superseded)
                {
                    // The re-recorded action keeps the original observation time, tick and
                    // sequence, so its ordering against other actions is unchanged.
                    Actions.Record(tx, _scope, action.Kind, action.ItemId, action.ObservedAt, action.Payload,
                        action.Provenance, _now(),
                        null, action.Watch, action.ObsTick, action.Seq);
                    FieldAcks.Record(tx, _scope, target, OutboundPlanner.HoldField(action.Kind), null);
                }
                return;
            }

            if (!okish)
            {
                Conflicts.Add(tx, _scope, action.ItemId, r.Reason ?? r.Status,
                    JsonSerializer.Serialize(new Dictionary<string, object>
                    {
                        ["v"] = 1, ["action"] = action.Id, ["kind"] = action.Kind, ["status"] = r.Status,
                    }), _now());
                return;
            }

            // The remote match is this device's own value: acknowledge it, so the next pull does not replay it as
            // newer remote truth.
            var payload = JsonDocument.Parse(action.Payload).RootElement;
            switch (action.Kind)
            {
                case "favorite":
                {
                    var v = payload.GetProperty("value").GetBoolean();
                    var seq = FieldAcks.Record(tx, _scope, target, action.Kind, v ? "1" : "0");
                    TargetExports.Record(tx, _scope, target, action.Kind, v ? "1" : "0", action.ObservedAt, seq);
                    Baselines.Put(tx, _scope,
                        action.BaselineKey ?? "item:" + action.ItemId, action.Kind, new FieldBaseline<bool>(v, v), target);
                    break;
                }
                case "rating":
                {
                    var v = payload.GetProperty("value").GetDouble();
                    // The "R" format with the invariant culture keeps the acknowledged atom
                    // identical to the one TargetExports and later comparisons read back.
                    var atom = v.ToString("R", CultureInfo.InvariantCulture);
                    var seq = FieldAcks.Record(tx, _scope, target, action.Kind, atom);
                    TargetExports.Record(tx, _scope, target, action.Kind, atom, action.ObservedAt, seq);
                    Baselines.Put(tx, _scope,
                        action.BaselineKey ?? "item:" + action.ItemId, action.Kind, new FieldBaseline<double?>(v, v), target);
                    break;
                }
                case "played" or "completion":
                    FieldAcks.Record(tx, _scope, target, "watched", null);
                    break;
            }
        }

        /// <summary>
        /// After every item outcome: an attempted play is Processed once no item is open and none was refused,
        /// otherwise Review.
        /// </summary>
        private void SettlePlay(ISqlTransaction tx, Guid requestId)
        {
            var play = Plays.ByRequest(tx, _scope, requestId);
            if (play == null || play.State != CompletionState.Attempted) return;
            var summary = Actions.Summary(tx, requestId);
            // A play with items still open stays Attempted until a later answer settles them.
            if (summary.Open > 0) return; // waits for the remaining items
            Plays.Transition(tx, _scope, play.Id, CompletionState.Attempted,
                summary.Refused == 0 ? CompletionState.Processed : CompletionState.Review, _now());
        }

        /// <summary>Moves an attempted play to reconciliation; the request is not resent.</summary>
        private void ToReconcile(ISqlTransaction tx, PlayRecord play)
        {
            if (play == null) return;
            // The marker is recorded only when the transition actually happened, so a play that
            // was not Attempted gets no hold.
            if (Plays.Transition(tx, _scope, play.Id, CompletionState.Attempted, CompletionState.Reconciling, _now()))
                FieldAcks.Record(tx, _scope, "play:" + play.Id, "reconcile", null);
        }

        /// <summary>
        /// A request left behind by another link generation is retired instead of sent again: an attempted play
        /// goes to reconciliation, otherwise its open items are refused as `link_changed`; the request goes to
        /// review.
        /// </summary>
        private void RetireOtherGenerations(ISqlTransaction tx, long generation)
        {
            foreach (var entry in Outbox.FromOtherGenerations(tx, _scope, generation))
            {
                // An attempted play may already have reached the remote side, so it is reconciled
                // against history rather than refused.
                if (Plays.ByRequest(tx, _scope, entry.Request.Id) is { State: CompletionState.Attempted } play)
                    ToReconcile(tx, play);
                else
                    foreach (var (index, _, settled) in Actions.ItemsOf(tx, entry.Request.Id).Where(i => !i.Settled))
                        Actions.RecordItemOutcome(tx, entry.Request.Id, index, "refused", "link_changed",
                            final: true, recordsFault: true, now: _now());
                Outbox.Finish(tx, entry.Request.Id, "review", "other_generation", null);
            }
        }

        /// <summary>
        /// Up to 50 plays in reconciliation whose hold has cleared: every open item is marked found or not found in
        /// history, and the play ends Processed, or Review when something was missing.
        /// </summary>
        private void ReconcilePlays(ISqlTransaction tx)
        {
            foreach (var play in Plays.InState(tx, _scope, CompletionState.Reconciling, 50))
            {
                // ToReconcile records this reconcile marker. While the marker is known, the play
                // is skipped.
                if (FieldAcks.Get(tx, _scope, "play:" + play.Id, "reconcile").Known) continue;
                // A play with no request has no items to look up, so it goes straight to review.
                if (play.RequestId is null)
                {
                    Plays.Transition(tx, _scope, play.Id, CompletionState.Reconciling, CompletionState.Review, _now());
                    continue;
                }
                var id = play.RequestId.Value;
                foreach (var (index, actionId, settled) in Actions.ItemsOf(tx, id).Where(i => !i.Settled))
                {
                    var found = Found(tx, Actions.Get(tx, _scope, actionId));
                    Actions.RecordItemOutcome(tx, id, index, found ? "found" : "not_found",
                        null, final: true, recordsFault: !found, now: _now());
                }
                var summary = Actions.Summary(tx, id);
                // An item marked not_found counts as a fault. The play ends in Review unless every
                // item was found or otherwise settled without refusal.
                Plays.Transition(tx, _scope, play.Id, CompletionState.Reconciling,
                    summary.Open == 0 && summary.Refused == 0 ? CompletionState.Processed : CompletionState.Review,
                    _now());
            }
        }

        /// <summary>Whether the replica's history holds a play of the action's target near the action's time.</summary>
        private bool Found(ISqlTransaction tx, ActionRecord action)
        {
            // A missing action or an unparsable key counts as not found.
            if (action?.TargetKey == null || !TryParseKey(action.TargetKey, out var t, out var episode)) return false;
            var watchedAt = JsonDocument.Parse(action.Payload).RootElement.GetProperty("at").GetDateTimeOffset();
            // SamePlay allows 10 minutes either side. For example, a history play at 20:07 matches
            // an action at 20:00, but one at 20:11 does not.
            return ReplicaView.Of(Replica.Title(tx, _scope, t)).Plays(episode)
                .Any(x => x.WatchedAt is { } w && (w - watchedAt).Duration() <= SamePlay);
        }

        /// <summary>
        /// The target keys, read back into the identity that names them: `mp:<title>` for the title-level
        /// actions, `mp:<title>/ep:<episode>` for what carries an episode.
        /// </summary>
        internal static bool TryParseKey(string key, out long title, out long? episode)
        {
            title = 0;
            episode = null;
            // Example: "mp:12/ep:34" gives title 12 and episode 34, and "mp:12" gives title 12
            // with no episode. NumberStyles.None rejects signs, spaces and separators, and more
            // than two segments fails.
            var parts = key.Split('/');
            if (!parts[0].StartsWith("mp:", StringComparison.Ordinal) ||
                !long.TryParse(parts[0].Substring(3), NumberStyles.None, CultureInfo.InvariantCulture, out title)) return false;
            if (parts.Length == 1) return true;
            if (parts.Length != 2 || !parts[1].StartsWith("ep:", StringComparison.Ordinal) ||
                !long.TryParse(parts[1].Substring(3), NumberStyles.None, CultureInfo.InvariantCulture, out var e)) return false;
            episode = e;
            return true;
        }

        /// <summary>
        /// The server's Retry-After when it gives one; otherwise 15s × 2^attempts (attempts counted up to 8),
        /// capped at one hour.
        /// </summary>
        private TimeSpan Backoff(OutboxEntry entry, ApiAnswer answer)
        {
            if (answer.Headers.RetryAfter != null) return answer.Headers.RetryAfter.Value;
            // Example: 0 attempts gives 15s, 3 attempts give 120s, and 8 attempts give 3840s,
            // capped to 3600. Counts above 8 are treated as 8, so the delay stays at one hour.
            return TimeSpan.FromSeconds(Math.Min(3600, 15 * Math.Pow(2, Math.Min(entry.Attempts, 8))));
        }

        private static DateTimeOffset? Min(DateTimeOffset? a, DateTimeOffset b) => a == null || b < a ? b : a;

        private void In(Action<ISqlTransaction> work)
        {
            using (var tx = _db.Begin()) { work(tx); tx.Commit(); }
        }

        private T In<T>(Func<ISqlTransaction, T> work)
        {
            using (var tx = _db.Begin()) { var result = work(tx); tx.Commit(); return result; }
        }
    }

}
