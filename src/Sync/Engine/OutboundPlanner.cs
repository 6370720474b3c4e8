using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IxviTix.Sync.Api;
using IxviTix.Sync.Core;
using IxviTix.Sync.Persistence;

namespace IxviTix.Sync.Engine
{
    /// <summary>
    /// Turns pending records into freezable requests (§8.3, §9). Runs on the gate, planning only,
    /// so decisions cannot race the sender: the gate is taken for the whole plan, and the freeze
    /// requires its generation still current (§6.2). Returns the earliest retry time so the gate
    /// can sleep instead of hammering.
    /// </summary>
    public sealed class OutboundPlanner
    {
        public static readonly TimeSpan WaitLimit = TimeSpan.FromDays(7);   // the one bounded wait
        public static readonly TimeSpan ScrobbleFreshness = TimeSpan.FromHours(12); // older plays switch to history
        private static readonly TimeSpan KeyChangeWait = TimeSpan.FromMinutes(1);
        internal static readonly TimeSpan UnresolvedWait = TimeSpan.FromMinutes(5); // transient metadata gaps retry bounded (§8.4)
        public const int MaxItems = 100, MaxBytes = 262144, MaxPlays = 50;

        private readonly ISqlDatabase _db;
        private readonly Scope _scope;
        private readonly IdentityResolver _resolver;
        private readonly IMediaServerHost _host;
        private readonly string _playerId;
        private readonly Func<SyncSwitches> _switches;
        private readonly Func<DateTimeOffset> _now;

        public OutboundPlanner(ISqlDatabase db, Scope scope, IdentityResolver resolver,
            IMediaServerHost host, string playerId, Func<SyncSwitches> switches,
            Func<DateTimeOffset>? now = null)
        {
            _db = db; _scope = scope; _resolver = resolver; _host = host; _playerId = playerId;
            _switches = switches; _now = now ?? (() => DateTimeOffset.UtcNow);
        }

        /// <summary>Plans pending work under the gate; requires freeze permission still held (§6.2).</summary>
        public async Task<DateTimeOffset?> PlanAsync(GateHold hold, LinkBinding link, CancellationToken ct)
        {
            hold.Require(_scope.ServerUser);
            // No outbound work while the Trakt state forbids syncing (§3.1).
            if (!TraktRules.SyncAllowed(_host.TraktState(_scope.ServerUser))) return null;
            DateTimeOffset? next = null;
            void NoteWait(DateTimeOffset t) => next = next is null || t < next ? t : next;

            var open = In(tx => Actions.Open(tx, _scope, 500));
            // Playbacks first, each as a whole group: its finished actions must precede that play's
            // own auto-marks, and stop/progress are mutually exclusive.
            var batch = new List<Ready>();
            // Distinct matters because several completion actions can share one play id, and each
            // play must be planned once as a whole group.
            foreach (var playId in open.Where(a => a.Kind == "completion" && a.PlayId is not null)
                                       .Select(a => a.PlayId!).Distinct().ToList())
            {
                var playActions = In(tx => Actions.OpenForPlay(tx, _scope, playId)).ToList();
                if (playActions.Count == 0) continue;
                // The session is read from the first action only; every action in the group is
                // taken to carry the same session.
                var session = Payload(playActions[0]).GetProperty("session").GetString()!;
                if (await PlanPlayAsync(hold, link, session, playActions, ct).ConfigureAwait(false)
                    is { } wait) NoteWait(wait);
            }

            var resolved = new List<(ActionRecord Action, Resolution Target)>();
            foreach (var a in open.Where(a => a.Kind != "completion"))
            {
                var field = await ResolveFieldAsync(hold, link, a, ct).ConfigureAwait(false);
                if (field.Wait is { } t) NoteWait(t);
                if (field.Target is not null) resolved.Add((a, field.Target));
            }

            // Same-target fields and add-vs-remove must never share a batch: Emby applies a
            // watched batch in whatever order it iterates, so a remove beside a watched add decides
            // by luck. The later action is the user's intent: for a field it goes alone and any earlier
            // action on the target is dropped; an unwatch followed by a watch is dropped.
            foreach (var group in resolved
                .GroupBy(x => (x.Action.Kind == "unplayed" ? "played" : x.Action.Kind, TargetKey(x.Target))))
            {
                var ordered = group.OrderBy(x => x.Action.Seq).ToList();
                var (last, target) = ordered[ordered.Count - 1];
                // For favourite and rating only the highest Seq survives; played/unplayed keeps
                // every action so a later watch can cancel an earlier unwatch.
                if (group.Key.Item1 != "played")
                {
                    In(tx =>
                    {
                        foreach (var (a, _) in ordered.Take(ordered.Count - 1))
                            Actions.Finish(tx, _scope, a.Id, "dropped", _now());
                    });
                    ordered = new List<(ActionRecord, Resolution)> { (last, target) };
                }
                foreach (var (a, t) in ordered)
                {
                    // An unwatch with a later watch in the same group is dropped, so the two never
                    // travel together.
                    var laterWatch = a.Kind == "unplayed" && ordered.Any(o => o.Action.Watch && o.Action.Seq > a.Seq);
                    var standing = a.Kind == "unplayed" && !laterWatch
                        ? await StandingAsync(hold, link, a, t, ct).ConfigureAwait(false)
                        : UnwatchStanding.Valid;
                    // No baseline key is looked up for an action that is about to be dropped or
                    // retried.
                    var key = laterWatch || standing != UnwatchStanding.Valid
                        ? null
                        : await BaselineKeyAsync(a.ItemId, TargetKey(t), ct).ConfigureAwait(false);
                    var d = laterWatch || standing == UnwatchStanding.Obsolete
                        ? Drop(a)
                        : standing == UnwatchStanding.Unresolved
                            ? Unresolved(a)
                            : key is null ? new FieldPlan { Wait = _now() + KeyChangeWait } : DecideField(a, t, key);
                    if (d.Wait is { } w) NoteWait(w);
                    if (d.Ready is { } r) batch.Add(r);
                }
            }

            // One freeze per path; a chunk whose freeze is refused is simply never sent,
            // and its actions stay pending.
            foreach (var path in batch.Select(b => b.Path).Distinct())
                FreezeChunks(link, path, batch.Where(b => b.Path == path).ToList());
            return next;
        }

        private async Task<DateTimeOffset?> PlanPlayAsync(GateHold hold, LinkBinding link, string session,
            List<ActionRecord> actions, CancellationToken ct)
        {
            var play = In(tx => Plays.Get(tx, _scope, session));
            // Only a play still NotAttempted is planned; any other state means an attempt or
            // review already owns it.
            if (play is null || play.State != CompletionState.NotAttempted) return null;
            var targets = new List<Resolution>();
            foreach (var a in actions) targets.Add(await ResolveAsync(hold, link, Payload(a), ct).ConfigureAwait(false));
            var review = targets.FirstOrDefault(t => t.Kind == ResolutionKind.Review);
            var p0 = Payload(actions[0]);
            var at = p0.GetProperty("at").GetDateTimeOffset();
            // The seven-day limit counts from the play's own "at" time, not from when the action
            // was observed.
            if (review is null && targets.Any(t => t.Kind == ResolutionKind.Wait) && _now() - at >= WaitLimit)
                review = Resolution.Review("waited_too_long");
            if (review is not null)
            {
                In(tx =>
                {
                    foreach (var a in actions) Actions.Finish(tx, _scope, a.Id, "review", _now());
                    Conflicts.Add(tx, _scope, actions[0].ItemId, review.Reason ?? "review",
                        Json(new Dictionary<string, object?> { ["v"] = 1, ["session"] = session }), _now());
                    Plays.Transition(tx, _scope, play.Id, CompletionState.NotAttempted, CompletionState.Review, _now());
                });
                return null;
            }
            var route = play.Route;
            // Waits that nothing can confirm (catalog or structure still pending): the scrobble
            // window counts as elapsed and the play yields to history.
            var forceHistory = targets.Any(t => t.Kind == ResolutionKind.Wait && Unconfirmable(t.Reason));
            // A stale or unconfirmable scrobble becomes history; if the play was not completed and
            // reached less than 90%, there is nothing to record, so its actions are dropped.
            if (route == CompletionRoute.Scrobble && (forceHistory || _now() - at >= ScrobbleFreshness))
            {
                var watched = p0.GetProperty("completed").GetBoolean() || AtLeast90(p0);
                In(tx =>
                {
                    Plays.SwitchRoute(tx, _scope, play.Id, CompletionRoute.History, _now());
                    if (!watched) foreach (var a in actions) Actions.Finish(tx, _scope, a.Id, "dropped", _now());
                });
                if (!watched) return null;
                route = CompletionRoute.History;
            }
            // Any waiting target holds the whole play back until the earliest NotBefore, so the
            // group is never sent in part.
            var wait = targets.Where(t => t.Kind == ResolutionKind.Wait).Select(t => (DateTimeOffset?)t.NotBefore).Min();
            if (wait is not null) return wait;

            byte[] payload;
            string path;
            long cost = 0;
            if (route == CompletionRoute.Scrobble)
            {
                var t = targets[0];
                var p = new Dictionary<string, object?>
                {
                    ["action"] = "stop",
                    ["occurredAt"] = at.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                    ["playerId"] = _playerId,
                    ["sessionId"] = session,
                    ["completed"] = p0.GetProperty("completed").GetBoolean() || actions[0].Watch,
                    ["target"] = t.EpisodeRef is null ? new Dictionary<string, object?> { ["movieRef"] = t.Ref }
                        : new Dictionary<string, object?> { ["showRef"] = t.Ref, ["episodeRef"] = t.EpisodeRef },
                };
                ScrobbleTiming.Write(p, p0.GetProperty("position_ms").GetInt64(),
                    p0.TryGetProperty("duration_ms", out var dur) && dur.ValueKind == JsonValueKind.Number ? dur.GetInt64() : (long?)null);
                payload = Encoding.UTF8.GetBytes(Json(p));
                path = "v1/scrobble";
            }
            else
            {
                var items = actions.Select((a, i) =>
                {
                    var t = targets[i];
                    return HistoryItem(t, Payload(a).GetProperty("at").GetDateTimeOffset());
                }).ToList();
                payload = Encoding.UTF8.GetBytes("{\"items\":[" + string.Join(",", items) + "]}");
                path = "v1/sync/history";
                // Only the history route costs one per item; a scrobble costs nothing.
                cost = items.Count;
            }
            var req = FrozenRequest.Freeze("POST", path, payload, link.Generation, _now());
            In(tx =>
            {
                // Mapping and BeginAttempt share one transaction, so a refused attempt also undoes
                // the mappings.
                for (var i = 0; i < actions.Count; i++) Map(tx, actions[i], targets[i]);
                if (!Plays.BeginAttempt(tx, _scope, link.Generation, play.Id, actions.Select(a => a.Id).ToList(),
                    route == CompletionRoute.Scrobble ? "scrobble" : "history",
                    req, cost, _now()))
                    throw new FreezeRefusedException();
            }, typeof(FreezeRefusedException));
            return null; // sent by the next drain
        }

        private static bool Unconfirmable(string? reason) =>
            reason is "catalog_pending" or "catalog_capped" or "episode_unlisted" or "structure_changing";

        private static bool AtLeast90(JsonElement p) =>
            p.TryGetProperty("duration_ms", out var d) && d.ValueKind == JsonValueKind.Number && d.GetInt64() > 0
            && p.GetProperty("position_ms").GetInt64() * 10 >= d.GetInt64() * 9;

        /// <summary>
        /// Resolves a field action's target; records that cannot apply are dropped, and a wait past
        /// the limit goes to review.
        /// </summary>
        private async Task<FieldTarget> ResolveFieldAsync(GateHold hold, LinkBinding link, ActionRecord a, CancellationToken ct)
        {
            var payload = Payload(a);
            var type = payload.GetProperty("type").GetString();
            // Wrong-level records: drop rather than replay at the wrong id.
            if ((a.Kind == "favorite" && type == "episode") ||
                ((a.Kind == "played" || a.Kind == "unplayed") && type == "show") ||
                // Mirroring disabled.
                (a.Kind == "unplayed" && !_switches().UnwatchToMp))
            {
                In(tx => Actions.Finish(tx, _scope, a.Id, "dropped", _now()));
                return new FieldTarget();
            }
            // A newer play ON THE ACTION'S OWN target beside a watched-status action decides by timing,
            // not by rule. The scope is (kind, target), not the item: on Emby a show and each of its
            // seasons share one id, so an item scope let a season's play cancel the show's unplayed.
            if (a.Kind == "unplayed" && In(tx => UnwatchClassifier.OwnItemWatchedAgain(tx, _scope, a)))
            {
                In(tx => Actions.Finish(tx, _scope, a.Id, "dropped", _now()));
                return new FieldTarget();
            }
            var t = await ResolveAsync(hold, link, payload, ct).ConfigureAwait(false);
            // A wait older than WaitLimit, measured from ObservedAt, turns into review so that
            // nothing waits forever.
            if (t.Kind == ResolutionKind.Wait && _now() - a.ObservedAt >= WaitLimit) t = Resolution.Review("waited_too_long");
            if (t.Kind == ResolutionKind.Review)
            {
                ToReview(a, t.Reason ?? "review");
                return new FieldTarget();
            }
            return t.Kind == ResolutionKind.Wait ? new FieldTarget { Wait = t.NotBefore } : new FieldTarget { Target = t };
        }

        /// <summary>Unwatch standing, with one lazy export pull when the factual answer is unknown (§8.4).</summary>
        private async Task<UnwatchStanding> StandingAsync(GateHold hold, LinkBinding link, ActionRecord a, Resolution t, CancellationToken ct)
        {
            var key = TargetKey(t);
            var s = In(tx => UnwatchClassifier.Classify(tx, _scope, a, key, _now()));
            // The export index is pulled only for episode targets, and only once per call; a
            // second Unresolved is returned as it stands.
            if (s == UnwatchStanding.Unresolved && t.EpisodeRef is not null)
            {   // unverified unwatch: fetch once, then classify again
                await _resolver.IndexForAsync(hold, link, t.MpId, ct).ConfigureAwait(false);
                s = In(tx => UnwatchClassifier.Classify(tx, _scope, a, key, _now()));
            }
            return s;
        }

        private FieldPlan Unresolved(ActionRecord a)
        {
            if (_now() - a.ObservedAt >= WaitLimit) { ToReview(a, "unwatch_unresolved"); return new FieldPlan(); }
            return new FieldPlan { Wait = _now() + UnresolvedWait };
        }

        private FieldPlan Drop(ActionRecord a)
        {
            In(tx => Actions.Finish(tx, _scope, a.Id, "dropped", _now()));
            return new FieldPlan();
        }

        /// <summary>The item's shared baseline scope (§7.7): one group member's push establishes every
        /// sibling's later decision, so a season's deletion still exports when the show was exported
        /// through its sibling. Group membership is server truth, re-read here; tx must not span awaits.</summary>
        internal async Task<string> BaselineKeyAsync(string itemId, string targetKey, CancellationToken ct)
        {
            var group = await _host.SharedGroupAsync(itemId, ct).ConfigureAwait(false);
            return In(tx => ItemKeys.For(tx, _scope,
                group.Contains(itemId) ? group : group.Concat(new[] { itemId }).ToList(), targetKey));
        }

        private FieldPlan DecideField(ActionRecord a, Resolution target, string baselineKey)
        {
            var p = Payload(a);
            var type = p.GetProperty("type").GetString()!;
            var switches = _switches();

            var key = TargetKey(target);
            var pendingField = a.Kind is "played" or "unplayed" ? "played" : a.Kind;
            // A pending application of this field to the server item blocks planning; watched and
            // unwatched share the "played" field.
            if (In(tx => PendingApplications.Exists(tx, _scope, a.ItemId, pendingField)))
                return new FieldPlan { Wait = _now().AddMinutes(1) };
            if (a.Kind is "favorite" or "rating")
            {
                var obsolete = false;
                var inFlight = In(tx =>
                {
                    obsolete = Actions.NewerForTarget(tx, _scope, a.Kind, key, a.ObservedAt, a.Id);
                    return Actions.InFlightTarget(tx, _scope, a.Kind, key);
                });
                if (obsolete) return Drop(a);
                // A request already in flight for the same kind and target must land first, so a
                // newer value cannot be overtaken by an older one.
                if (inFlight)   // tail-end ordering guard
                    return new FieldPlan { Wait = _now().AddSeconds(30) };
            }
            // A known hold ack for this kind pauses the field for one minute.
            if (In(tx => FieldAcks.Get(tx, _scope, key, HoldField(a.Kind))).Known)
                return new FieldPlan { Wait = _now().AddMinutes(1) };

            var view = In(tx => ReplicaView.Of(Replica.Title(tx, _scope, target.MpId)));
            switch (a.Kind)
            {
                case "played":
                    return Item(a, target, "v1/sync/history", HistoryItem(target,
                        p.TryGetProperty("at", out var at) && at.ValueKind == JsonValueKind.String ? at.GetDateTimeOffset() : (DateTimeOffset?)null), 1);
                case "unplayed":
                    // A known watched ack on the target defers the remove, so it cannot cross a
                    // watch that is being applied.
                    if (In(tx => FieldAcks.Get(tx, _scope, key, "watched")).Known)
                        return new FieldPlan { Wait = _now().AddMinutes(1) };
                    var plays = view.Plays(target.EpisodeRef is null ? null : target.EpisodeMpId);
                    // A tracked unwatch removes the exact MP records it has seen. A play NEWER than the
                    // action belongs to a watch after the unwatch, so it survives: drop the action
                    // rather than wait on a deletion that would cost it.
                    if (plays.Any(x => x.WatchedAt is { } w && w > a.ObservedAt)) return Drop(a);
                    // More than MaxPlays seen records would make the remove request too large, so
                    // the action goes to review instead.
                    if (plays.Count > MaxPlays) { ToReview(a, "too_many_plays"); return new FieldPlan(); }
                    // The request freezes the records it saw, by MP's own ids and times, so a play
                    // made after the unwatch cannot be removed by it.
                    var raw = new Dictionary<string, object?>
                    {
                        ["type"] = target.EpisodeRef is null ? "movie" : "episode",
                        ["ref"] = target.Ref,
                        ["expected"] = new Dictionary<string, object?>
                        {
                            ["claimed"] = target.EpisodeRef is not null && view.Claimed(target.EpisodeMpId),
                            ["plays"] = plays.Select(x => new Dictionary<string, object?>
                            { ["id"] = x.Id, ["kind"] = x.Kind, ["watched_at"] = x.WatchedAtRaw }).ToList()
                        }
                    };
                    if (target.EpisodeRef is not null) raw["episode_ref"] = target.EpisodeRef;
                    // The cost of the remove is the number of plays it names.
                    return Item(a, target, "v1/sync/watched/remove", Json(raw), plays.Count);
                default:
                    // A newer server write exists; the next pull creates the fresh action.
                    if (Superseded(a)) return Drop(a);
                    break;
            }

            if (!view.InLibrary) { ToReview(a, "not_in_library"); return new FieldPlan(); }

            var ack = In(tx => FieldAcks.Get(tx, _scope, key, a.Kind));
            if (a.Kind == "favorite")
            {
                var sv = p.GetProperty("value").GetBoolean();
                // A known ack is newer than the cached replica view, so it decides the MP value
                // when present.
                var mp = ack.Known ? ack.Value == "1" : view.Favorite;
                var baseline = In(tx =>
                {
                    var b = Baselines.Get<bool>(tx, _scope, baselineKey, a.Kind, key);
                    // With no stored baseline, the first snapshot is taken from the current MP
                    // value and the action's previous server value; GetOrPut keeps a snapshot that
                    // already exists.
                    return b.Known ? b : Snapshots.GetOrPut(tx, _scope, baselineKey, a.Kind,
                        new FieldBaseline<bool>(mp, Previous(p) == "1"));
                });
                var d = WithProvenance(FieldReconciler.Decide(baseline, mp, sv, switches.MpToServer, serverToMp: true),
                    a, key, mp ? "1" : "0", sv);
                // Anything except WriteToMp is settled locally; the baseline is stored only when
                // the local value is accepted.
                if (d.Action != FieldAction.WriteToMp) return Settle(a, key, d.Action, d.DiscardedServerChange,
                    tx => Baselines.Put(tx, _scope, baselineKey, a.Kind, d.Next, targetKey: key));
                var raw = Json(new Dictionary<string, object?>
                {
                    ["type"] = type, ["ref"] = target.Ref,
                    ["if_current"] = new Dictionary<string, object?> { ["favorite"] = d.IfCurrent }
                });
                // The if_current guard carries the value expected on MP, so a change made there in
                // the meantime is not overwritten.
                return Item(a, target, d.Value ? "v1/sync/favorites" : "v1/sync/favorites/remove", raw, 1, baselineKey);
            }
            else
            {
                // A cleared rating is a null value, meaning no rating, as in Encoded.
                var sv = p.GetProperty("value") is { ValueKind: JsonValueKind.Number } v ? v.GetDouble() : (double?)null;
                // A known ack with a null value means no rating on MP; the value is parsed
                // invariantly to match how Encoded writes it.
                double? mp = ack.Known ? ack.Value is null ? null : double.Parse(ack.Value, CultureInfo.InvariantCulture)
                    : (target.EpisodeRef is null ? view.Rating : view.EpisodeRating(target.EpisodeMpId));
                var baseline = In(tx =>
                {
                    var b = Baselines.Get<double?>(tx, _scope, baselineKey, a.Kind, key);
                    return b.Known ? b : Snapshots.GetOrPut(tx, _scope, baselineKey, a.Kind,
                        new FieldBaseline<double?>(mp, Previous(p) is null ? null : double.Parse(Previous(p)!, CultureInfo.InvariantCulture)));
                });
                var d = WithProvenance(FieldReconciler.Decide(baseline, mp, sv, switches.MpToServer, serverToMp: true),
                    a, key, mp?.ToString("R", CultureInfo.InvariantCulture), sv);
                if (d.Action != FieldAction.WriteToMp) return Settle(a, key, d.Action, d.DiscardedServerChange,
                    tx => Baselines.Put(tx, _scope, baselineKey, a.Kind, d.Next, targetKey: key));
                var raw = new Dictionary<string, object?>
                {
                    ["type"] = target.EpisodeRef is null ? type : "episode",
                    ["ref"] = target.Ref, ["rating"] = d.Value,
                    ["if_current"] = new Dictionary<string, object?> { ["rating"] = d.IfCurrent }
                };
                if (target.EpisodeRef is not null) raw["episode_ref"] = target.EpisodeRef;
                return Item(a, target, "v1/sync/ratings", Json(raw), 1, baselineKey);
            }
        }

        /// <summary>
        /// A discarded server change whose MP value is only our own export, made before the server
        /// change was observed, is no real conflict: the server value is written to MP instead.
        /// </summary>
        private FieldDecision<T> WithProvenance<T>(FieldDecision<T> d, ActionRecord a, string targetKey,
            string? mpEncoded, T server)
        {
            if (!d.DiscardedServerChange) return d;
            var proven = In(tx =>
            {
                var row = TargetExports.Get(tx, _scope, targetKey, a.Kind);
                var observed = ObservedFields.ObservedAt(tx, _scope.ServerUser, a.ItemId, a.Kind);
                // Only our own export, with the same encoded value and written strictly before the
                // server change was observed, counts as proof.
                return row.Known && row.Value == mpEncoded && observed is { } at && row.Observed < at;
            });
            if (!proven) return d;
            // The server value becomes both sides of the new baseline, so the next decision sees
            // no difference.
            return new FieldDecision<T>(FieldAction.WriteToMp, server, d.Next.Mp, false,
                new FieldBaseline<T>(server, server));
        }

        /// <summary>A newer server write exists; the next pull creates that fresh action (§8.2, §10.3).</summary>
        internal bool Superseded(ActionRecord a) => a.Lost ||
            (a.ObsTick != 0 && a.ObsTick != In(tx => ObservedFields.TickOf(tx, _scope.ServerUser, a.ItemId, a.Kind)));

        /// <summary>The encoded value an action writes: the export baseline's format.</summary>
        internal static string? Encoded(ActionRecord a)
        {
            var v = Payload(a).GetProperty("value");
            if (a.Kind == "favorite") return v.GetBoolean() ? "1" : "0";
            // A non-number rating value encodes as null, meaning no rating.
            return v.ValueKind == JsonValueKind.Number ? v.GetDouble().ToString("R", CultureInfo.InvariantCulture) : null;
        }

        private FieldPlan Settle(ActionRecord a, string itemKey, FieldAction action, bool discarded,
            Action<ISqlTransaction>? putBaseline)
        {
            In(tx =>
            {
                if (action == FieldAction.None) putBaseline?.Invoke(tx);
                if (discarded)
                {
                    // "lost" keeps the action out of the next pull's supersession comparison (§8.2).
                    Actions.MarkLost(tx, _scope, a.ItemId, a.Kind);
                    Conflicts.Add(tx, _scope, itemKey, "discarded_server_change",
                        Json(new Dictionary<string, object?> { ["v"] = 1, ["field"] = a.Kind, ["payload"] = a.Payload }), _now());
                }
                // Only None (the values agree) finishes as done; every other settled action is dropped.
                Actions.Finish(tx, _scope, a.Id, action == FieldAction.None ? "done" : "dropped", _now());
            });
            return new FieldPlan();
        }

        private sealed class Ready { public ActionRecord Action = null!; public Resolution Target = null!; public string Path = ""; public string ItemJson = ""; public long Cost; public string? BaselineKey; }
        private sealed class FieldPlan { public Ready? Ready; public DateTimeOffset? Wait; }
        private sealed class FieldTarget { public Resolution? Target; public DateTimeOffset? Wait; }

        private static FieldPlan Item(ActionRecord a, Resolution target, string path, string itemJson, long cost, string? baselineKey = null)
            => new FieldPlan { Ready = new Ready { Action = a, Target = target, Path = path, ItemJson = itemJson, Cost = cost, BaselineKey = baselineKey } };

        private void ToReview(ActionRecord a, string reason)
        {
            In(tx =>
            {
                Actions.Finish(tx, _scope, a.Id, "review", _now());
                Conflicts.Add(tx, _scope, a.ItemId, reason, Json(new Dictionary<string, object?> { ["v"] = 1, ["action"] = a.Id, ["kind"] = a.Kind }), _now());
            });
        }

        private void FreezeChunks(LinkBinding link, string path, List<Ready> items)
        {
            // Size chunking: each bulk POST is capped by item count and byte size.
            var chunk = new List<Ready>();
            var bytes = 0;
            void Flush()
            {
                if (chunk.Count == 0) return;
                // The chunk is copied before use because the list is cleared right after Flush,
                // and the lambdas below must see this chunk's items only.
                var c = chunk.ToList();
                var payload = Encoding.UTF8.GetBytes("{\"items\":[" + string.Join(",", c.Select(r => r.ItemJson)) + "]}");
                var req = FrozenRequest.Freeze("POST", path, payload, link.Generation, _now());
                In(tx =>
                {
                    foreach (var r in c) Map(tx, r.Action, r.Target, r.BaselineKey);
                    Actions.Freeze(tx, _scope, link.Generation, path, req, c.Sum(r => r.Cost), c.Select(r => r.Action.Id).ToList(), _now(), c.Select(r => r.Cost).ToList());
                }, typeof(FreezeRefusedException));
                chunk.Clear();
                bytes = 0;
            }
            foreach (var i in items)
            {
                var n = Encoding.UTF8.GetByteCount(i.ItemJson) + 1;
                // Each item costs its byte count plus one for the joining comma, and 16 more bytes
                // are reserved for the wrapper; a single item larger than MaxBytes still goes out
                // alone in its own chunk, since the check only flushes an existing chunk.
                if (chunk.Count == MaxItems || bytes + n + 16 > MaxBytes) Flush();
                chunk.Add(i);
                bytes += n;
            }
            Flush();
        }

        private async Task<Resolution> ResolveAsync(GateHold hold, LinkBinding link, JsonElement p, CancellationToken ct)
        {
            var type = p.GetProperty("type").GetString()!;
            var ids = Ids(p.GetProperty("ids"));
            if (type == "episode")
                return await _resolver.EpisodeAsync(hold, link, Ids(p.GetProperty("series")),
                    new ServerEpisode("", ids, null, null, null), ct).ConfigureAwait(false);
            return await _resolver.TitleAsync(hold, link, type == "show" ? "show" : "movie", ids, ct).ConfigureAwait(false);
        }

        private void Map(ISqlTransaction tx, ActionRecord a, Resolution t, string? baselineKey = null)
        {
            // Hard orphan-safety gate (§8.5): verify the mapping before giving the action any mp_id.
            var mapId = Mappings.Put(tx, _scope, a.ItemId, t.Ref, t.EpisodeRef, "mapped", _now());
            // If the action cannot take the mapping, the whole transaction is rolled back through
            // FreezeRefusedException; without a baseline key it falls back to the item's own key.
            if (!Actions.Map(tx, _scope, a.Id, t.Ref, t.EpisodeRef, mapId, _now(), TargetKey(t), baselineKey ?? $"item:{a.ItemId}"))
                throw new FreezeRefusedException();
        }

        /// <summary>The ack field that marks a kind as held.</summary>
        internal static string HoldField(string kind) => kind + "#hold";

        internal static string TargetKey(Resolution t) =>
            t.EpisodeRef is null ? t.Ref : $"{t.Ref}/ep:{t.EpisodeMpId.ToString(CultureInfo.InvariantCulture)}";

        private static string HistoryItem(Resolution t, DateTimeOffset? at)
        {
            var d = new Dictionary<string, object?>
            {
                ["type"] = t.EpisodeRef is null ? "movie" : "episode",
                ["ref"] = t.Ref
            };
            if (at is not null) d["watched_at"] = at.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            if (t.EpisodeRef is not null) d["episode_ref"] = t.EpisodeRef;
            return Json(d);
        }

        private static string? Previous(JsonElement p) =>
            p.TryGetProperty("previous", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        private static ProviderIds Ids(JsonElement e) => e.ValueKind == JsonValueKind.Object
            ? new ProviderIds(
                e.TryGetProperty("tvdb", out var t) && t.ValueKind == JsonValueKind.Number ? t.GetInt64() : null,
                e.TryGetProperty("tmdb", out var m) && m.ValueKind == JsonValueKind.Number ? m.GetInt64() : null,
                e.TryGetProperty("imdb", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString() : null)
            : new ProviderIds(null, null, null);

        /// <summary>
        /// Clone lets the element outlive the JsonDocument, which is never disposed here.
        /// </summary>
        internal static JsonElement Payload(ActionRecord a) => JsonDocument.Parse(a.Payload).RootElement.Clone();
        private static string Json(object? v) => JsonSerializer.Serialize(v);

        private void In(Action<ISqlTransaction> work, Type? rollbackOn = null)
        {
            using var tx = _db.Begin();
            // A caught exception of the rollbackOn type returns without Commit, so disposing the
            // transaction discards every write made in work; any other exception propagates and
            // also leaves nothing committed.
            try { work(tx); } catch (Exception e) when (rollbackOn is not null && rollbackOn.IsInstanceOfType(e)) { return; }
            tx.Commit();
        }

        private T In<T>(Func<ISqlTransaction, T> work)
        {
            using var tx = _db.Begin();
            var v = work(tx);
            tx.Commit();
            return v;
        }
    }
}
