using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using IxviTix.Sync.Api;
using IxviTix.Sync.Core;

namespace IxviTix.Sync.Persistence;

/// <summary>The offline queue: an outbox row per frozen request, bytes frozen exactly once.
/// Entries follow the client's `OutboxEntry`; state transitions mirror it.</summary>
public static class Outbox
{
    public const string Pending = "pending";
    public const string Done = "done";
    public const string Review = "review";
    public const string Retired = "retired";

    /// <summary>
    /// Read decodes the columns by position in this order.
    /// </summary>
    const string Select = "SELECT id, generation, kind, method, path, body, idem_key, item_cost, created_at, attempts, state, last_outcome, next_attempt_at, dispatching, unknown FROM outbox";

    internal static void Enqueue(ISqlTransaction tx, Scope s, long generation, string kind,
        FrozenRequest req, long itemCost, DateTimeOffset now)
        => tx.Execute("""
            INSERT INTO outbox (id, server_user, account, generation, kind, method, path, body, idem_key, item_cost, created_at, next_attempt_at, state)
                VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13)
            """,
            req.Id.ToString("N"), s.ServerUser, s.Account, generation, kind, req.Method, req.Path,
            req.Body, req.IdempotencyKey, itemCost, Time.ToMs(req.CreatedAt), Time.ToMs(now), Pending);

    public static IReadOnlyList<OutboxEntry> Due(ISqlTransaction tx, Scope s, long generation,
        DateTimeOffset now, int limit)
        => Read(tx.Query(Select + """
             WHERE server_user = $1 AND account = $2 AND state = $3 AND generation = $4 AND next_attempt_at <= $5
                ORDER BY created_at, rowid LIMIT $6
            """, s.ServerUser, s.Account, Pending, generation, Time.ToMs(now), (long)limit));

    public static IReadOnlyList<OutboxEntry> PendingOf(ISqlTransaction tx, Scope s, long generation)
        => Read(tx.Query(Select + " WHERE server_user = $1 AND account = $2 AND state = $3 AND generation = $4 ORDER BY created_at, rowid",
            s.ServerUser, s.Account, Pending, generation));

    /// <summary>
    /// Pending entries frozen under another generation are listed so the caller can settle them
    /// separately from the current queue.
    /// </summary>
    public static IReadOnlyList<OutboxEntry> FromOtherGenerations(ISqlTransaction tx, Scope s, long generation)
        => Read(tx.Query(Select + " WHERE server_user = $1 AND account = $2 AND state = $3 AND generation <> $4 ORDER BY created_at, rowid",
            s.ServerUser, s.Account, Pending, generation));

    public static IReadOnlyList<OutboxEntry> ForReview(ISqlTransaction tx, string serverUser, int limit)
        => Read(tx.Query(Select + " WHERE server_user = $1 AND state IN ($2, $3) ORDER BY created_at, rowid LIMIT $4",
            serverUser, Review, Retired, (long)limit));

    /// <summary>Records whether the outcome was settled or over: nothing changes the entry's fate.</summary>
    /// <returns>True when a retry is scheduled; false when the entry already left pending.</returns>
    public static bool RecordAttempt(ISqlTransaction tx, Guid id, string outcomeKind, string? code,
        DateTimeOffset nextAttemptAt)
        => tx.Execute("UPDATE outbox SET attempts = attempts + 1, last_outcome = $2, next_attempt_at = $3 WHERE id = $1 AND state = $4",
            id.ToString("N"), LinkTransition.OutcomeJson(outcomeKind, code), Time.ToMs(nextAttemptAt), Pending) == 1;

    /// <summary>
    /// Finish is a compare-and-set on pending: of two racing finishers, only one gets true.
    /// </summary>
    public static bool Finish(ISqlTransaction tx, Guid id, string state, string outcomeKind, string? code)
        => tx.Execute("UPDATE outbox SET state = $2, last_outcome = $3 WHERE id = $1 AND state = $4",
            id.ToString("N"), state, LinkTransition.OutcomeJson(outcomeKind, code), Pending) == 1;

    public static bool IsPending(ISqlTransaction tx, Guid id)
    {
        var rows = tx.Query("SELECT state FROM outbox WHERE id = $1", id.ToString("N"));
        // A missing row reads as not pending, the same as a finished one.
        return rows.Count == 1 && rows[0].Text(0) == Pending;
    }

    /// <summary>Marks that a request is about to leave this machine: marked before the send, so
    /// a crash mid-flight leaves the only truthful word - the request may have run.</summary>
    public static void BeginDispatch(ISqlTransaction tx, Guid id)
        => tx.Execute("UPDATE outbox SET dispatching = 1 WHERE id = $1 AND state = $2", id.ToString("N"), Pending);

    /// <summary>A settled outcome clears the flag and whatever it implied: the question is
    /// answered. An over outcome keeps the flag, and "may have run" becomes the recorded truth.</summary>
    public static void EndDispatch(ISqlTransaction tx, Guid id, bool settled, bool mayHaveRun)
        => tx.Execute("UPDATE outbox SET dispatching = 0, unknown = CASE WHEN $2 = 1 THEN 0 WHEN $3 = 1 THEN 1 ELSE unknown END WHERE id = $1",
            id.ToString("N"), settled ? 1L : 0L, mayHaveRun ? 1L : 0L);

    /// <summary>Startup resolution: a dispatch still marked in flight has no recorded outcome,
    /// so the most that can be said is that the request may have run.</summary>
    public static int ResolveInterruptedDispatches(ISqlTransaction tx, Scope s)
        => tx.Execute("UPDATE outbox SET dispatching = 0, unknown = 1 WHERE server_user = $1 AND account = $2 AND dispatching = 1",
            s.ServerUser, s.Account);

    public static void Defer(ISqlTransaction tx, Guid id, DateTimeOffset nextAttemptAt)
        => tx.Execute("UPDATE outbox SET next_attempt_at = $2 WHERE id = $1 AND state = $3",
            id.ToString("N"), Time.ToMs(nextAttemptAt), Pending);

    /// <summary>Re-decides the request's unfinished items against the current preference.</summary>
    /// <param name="obsolete">Items that no longer need to run at all.</param>
    /// <returns>The items that must be requested in a successor request.</returns>
    public static IReadOnlyList<string> RetireSuperseded(
        ISqlTransaction tx, Scope s, Guid id, ISet<string> obsolete, DateTimeOffset now)
    {
        var moved = new List<string>();
        foreach (var (_, actionId, final) in Actions.ItemsOf(tx, id))
        {
            // Final items already have a server answer, so re-deciding them would undo a recorded
            // result.
            if (final) continue;
            if (obsolete.Contains(actionId))
            {
                // Only a still-frozen action is dropped; one that moved on since is left as it
                // stands.
                tx.Execute("""
                    UPDATE actions SET state = $4, updated_at = $5 WHERE id = $1 AND server_user = $2 AND account = $3 AND state = $6
                    """, actionId, s.ServerUser, s.Account, Actions.Dropped, Time.ToMs(now), Actions.Frozen);
            }
            else
            {
                // The item is unlinked from this request before its action returns to pending, so
                // no action belongs both to a retired request and to its successor.
                tx.Execute("DELETE FROM request_items WHERE request_id = $1 AND action_id = $2 AND final = 0",
                    id.ToString("N"), actionId);
                tx.Execute("""
                    UPDATE actions SET state = $4, updated_at = $5 WHERE id = $1 AND server_user = $2 AND account = $3 AND state = $6
                    """, actionId, s.ServerUser, s.Account, Actions.Pending, Time.ToMs(now), Actions.Frozen);
                moved.Add(actionId);
            }
        }
        // The moved ids are kept in the outcome JSON, so the review list can show where each item
        // went. An entry that already left pending is not retired a second time.
        tx.Execute("UPDATE outbox SET state = $2, last_outcome = $3 WHERE id = $1 AND state = $4",
            id.ToString("N"), Retired,
            JsonSerializer.Serialize(new Dictionary<string, object?> { ["v"] = 1, ["kind"] = "superseded", ["code"] = null, ["moved"] = moved }),
            Pending);
        return moved;
    }

    static IReadOnlyList<OutboxEntry> Read(IReadOnlyList<SqlRow> rows)
    {
        var list = new List<OutboxEntry>(rows.Count);
        foreach (var row in rows)
        {
            // The columns are read by position, so their order must match the Select list above.
            var frozen = new FrozenRequest(Guid.ParseExact(row.Text(0), "N"), row.Text(3), row.Text(4),
                row.Blob(5), row.Text(6), row.Long(1)!.Value, Time.FromMs(row.Long(8)!.Value));
            // Non-null reads assume that generation, item_cost, created_at, attempts and
            // next_attempt_at are always written; Enqueue sets the ones it does not receive with
            // defaults.
            list.Add(new OutboxEntry(frozen, row.Text(2), row.Long(7)!.Value, (int)row.Long(9)!.Value, row.Text(10), row.Text(11))
            {
                NextAttemptAt = Time.FromMs(row.Long(12)!.Value),
                Dispatching = row.Long(13) == 1,
                Unknown = row.Long(14) == 1
            });
        }
        return list;
    }
}

/// <summary>Play records: the crash record of a playback report, written before the call and
/// kept until the server confirms it holds.</summary>
public sealed class PlayRecord
{
    public string Id { get; internal set; } = "";
    public string ItemId { get; internal set; } = "";
    public string SessionId { get; internal set; } = "";
    public CompletionRoute Route { get; internal set; }
    public CompletionState State { get; internal set; }
    public string? ActionId { get; internal set; }
    public Guid? RequestId { get; internal set; }
    public long Generation { get; internal set; }
    public bool Multi { get; internal set; }
}

public static class Plays
{
    /// <summary>Starts the record once, under the session id the server assigned. A multi-episode
    /// file has no state endpoint to check, so it may only run through the full history.</summary>
    public static PlayRecord Start(ISqlTransaction tx, Scope s, string itemId, string sessionId,
        CompletionRoute route, long generation, bool multi, DateTimeOffset now)
    {
        // This check runs before the insert, so a rejected call leaves no row behind.
        if (multi && route != CompletionRoute.History)
            throw new ArgumentException("a multi-episode file completes through history only");
        // A repeated start for the same session keeps the first record, including its route and
        // generation, and returns that record.
        tx.Execute("""
            INSERT INTO plays (id, server_user, account, item_id, session_id, route, state, generation, multi, created_at, updated_at)
                VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $10) ON CONFLICT (server_user, account, session_id) DO NOTHING
            """, Guid.NewGuid().ToString("N"), s.ServerUser, s.Account, itemId, sessionId,
            route.ToString(), CompletionState.NotAttempted.ToString(), generation, multi ? 1L : 0L, Time.ToMs(now));
        // The row exists after the insert, either from this call or from an earlier one, so Get
        // does not return null here.
        return Get(tx, s, sessionId)!;
    }

    public static PlayRecord? Get(ISqlTransaction tx, Scope s, string sessionId)
        => One(tx.Query("""
            SELECT id, item_id, route, state, action_id, request_id, generation, multi, session_id FROM plays
                WHERE server_user = $1 AND account = $2 AND session_id = $3
            """, s.ServerUser, s.Account, sessionId));

    /// <summary>Which account recorded a session: a later session-bound request follows its
    /// owner and never the global preference, which a run could have changed since creation.</summary>
    public static long? OwnerOf(ISqlTransaction tx, string serverUser, string sessionId)
    {
        // When one session appears under several accounts, the earliest record decides the owner.
        var rows = tx.Query("SELECT account FROM plays WHERE server_user = $1 AND session_id = $2 ORDER BY created_at LIMIT 1",
            serverUser, sessionId);
        return rows.Count == 0 ? null : rows[0].Long(0);
    }

    public static IReadOnlyList<PlayRecord> InState(ISqlTransaction tx, Scope s, CompletionState state, int limit)
    {
        var list = new List<PlayRecord>();
        foreach (var row in tx.Query("""
            SELECT id, item_id, route, state, action_id, request_id, generation, multi, session_id FROM plays
                WHERE server_user = $1 AND account = $2 AND state = $3 ORDER BY updated_at, rowid LIMIT $4
            """, s.ServerUser, s.Account, state.ToString(), (long)limit))
        {
            list.Add(One(new[] { row })!);
        }
        return list;
    }

    public static PlayRecord? ByRequest(ISqlTransaction tx, Scope s, Guid requestId)
        => One(tx.Query("""
            SELECT id, item_id, route, state, action_id, request_id, generation, multi, session_id FROM plays
                WHERE server_user = $1 AND account = $2 AND request_id = $3
            """, s.ServerUser, s.Account, requestId.ToString("N")));

    static PlayRecord? One(IReadOnlyList<SqlRow> rows)
    {
        if (rows.Count == 0) return null;
        var row = rows[0];
        return new PlayRecord
        {
            Id = row.Text(0),
            ItemId = row.Text(1),
            SessionId = row.Text(8),
            Route = (CompletionRoute)Enum.Parse(typeof(CompletionRoute), row.Text(2)),
            State = (CompletionState)Enum.Parse(typeof(CompletionState), row.Text(3)),
            ActionId = row.Text(4),
            RequestId = row.IsNull(5) ? null : Guid.ParseExact(row.Text(5), "N"),
            Generation = row.Long(6)!.Value,
            Multi = row.Long(7) == 1
        };
    }

    /// <summary>Freezes the completion's requests BEFORE the annotation is ever sent, so no run -
    /// and no preference change - can happen between the observation and the frozen requests.</summary>
    /// <returns>True when the attempt was frozen; false when the record is no longer not-attempted.</returns>
    public static bool BeginAttempt(ISqlTransaction tx, Scope s, long generation, string playId,
        IReadOnlyList<string> actionIds, string kind, FrozenRequest req, long itemCost, DateTimeOffset now)
    {
        if (actionIds.Count == 0) throw new ArgumentException("a completion freezes at least one action");
        // The record stores only the first action id; the rest are reached through the frozen
        // request.
        var first = actionIds[0];
        // This update is a compare-and-set on NotAttempted. The action freeze below runs only when
        // this call won, so a concurrent or repeated attempt cannot freeze a second request.
        if (tx.Execute("""
            UPDATE plays SET state = $4, action_id = $5, request_id = $6, updated_at = $7
                WHERE id = $1 AND server_user = $2 AND account = $3 AND state = $8
            """, playId, s.ServerUser, s.Account, CompletionState.Attempted.ToString(), first,
            req.Id.ToString("N"), Time.ToMs(now), CompletionState.NotAttempted.ToString()) != 1) return false;
        // Freezing happens in the same transaction as the state change, so the record never reads
        // Attempted without its frozen request.
        Actions.Freeze(tx, s, generation, kind, req, itemCost, actionIds, now);
        return true;
    }

    /// <summary>Names the completion's first action once, while the record is still not attempted.</summary>
    public static bool SetCompletion(ISqlTransaction tx, Scope s, string playId, string firstActionId, DateTimeOffset now)
        => tx.Execute("""
            UPDATE plays SET action_id = $4, updated_at = $5 WHERE id = $1 AND server_user = $2 AND account = $3
                AND action_id IS NULL AND state = $6
            """, playId, s.ServerUser, s.Account, firstActionId, Time.ToMs(now),
            CompletionState.NotAttempted.ToString()) == 1;

    /// <summary>Records the declined route's fallback before anything is frozen, so the record
    /// reads notAttempted with no ids: a crash there retries cleanly and re-freezes the same
    /// fallback rather than discovering a half-frozen chain.</summary>
    public static bool SwitchRoute(ISqlTransaction tx, Scope s, string playId, CompletionRoute route, DateTimeOffset now)
        => tx.Execute("""
            UPDATE plays SET route = $4, updated_at = $5 WHERE id = $1 AND server_user = $2 AND account = $3 AND state = $6
            """, playId, s.ServerUser, s.Account, route.ToString(), Time.ToMs(now),
            CompletionState.NotAttempted.ToString()) == 1;

    public static bool Transition(ISqlTransaction tx, Scope s, string playId,
        CompletionState from, CompletionState to, DateTimeOffset now)
        => tx.Execute("UPDATE plays SET state = $4, updated_at = $5 WHERE id = $1 AND server_user = $2 AND account = $3 AND state = $6",
            playId, s.ServerUser, s.Account, to.ToString(), Time.ToMs(now), from.ToString()) == 1;
}

/// <summary>Per-file field snapshots and baselines. Snapshots are first-write-wins and never
/// compared; baselines are the trusted last-agreed values the judge reads, written atomically
/// in the same transaction as whatever the write produced.</summary>
public static class Snapshots
{
    public static FieldBaseline<T>? Get<T>(ISqlTransaction tx, Scope s, string itemKey, string field)
    {
        var rows = tx.Query("""
            SELECT mp_value, server_value FROM field_snapshots
                WHERE server_user = $1 AND account = $2 AND item_key = $3 AND field = $4
            """, s.ServerUser, s.Account, itemKey, field);
        if (rows.Count == 0) return null;
        // Both columns are read as non-null; the insert always stores serialized JSON here, even
        // for a null value.
        return new FieldBaseline<T>(JsonSerializer.Deserialize<T>(rows[0].Text(0)!), JsonSerializer.Deserialize<T>(rows[0].Text(1)!));
    }

    public static FieldBaseline<T> GetOrPut<T>(ISqlTransaction tx, Scope s, string itemKey, string field, FieldBaseline<T> first)
    {
        // First write wins: a later call with different values returns the stored snapshot and
        // never replaces it.
        tx.Execute("""
            INSERT INTO field_snapshots (server_user, account, item_key, field, mp_value, server_value) VALUES ($1, $2, $3, $4, $5, $6)
                ON CONFLICT (server_user, account, item_key, field) DO NOTHING
            """, s.ServerUser, s.Account, itemKey, field, JsonSerializer.Serialize(first.Mp), JsonSerializer.Serialize(first.Server));
        return Get<T>(tx, s, itemKey, field)!.Value;
    }
}

public static class Baselines
{
    /// <summary>The baseline for the deciding target. A baseline that agreed on a different
    /// target decides nothing: comparable values are not shared across profiles or servers.</summary>
    public static FieldBaseline<T> Get<T>(ISqlTransaction tx, Scope s, string itemKey, string field, string? targetKey = null)
    {
        var rows = tx.Query("""
            SELECT mp_value, server_value, target_key FROM field_baselines
                WHERE server_user = $1 AND account = $2 AND item_key = $3 AND field = $4
            """, s.ServerUser, s.Account, itemKey, field);
        // A row with no recorded target matches any target, and a caller that passes no target
        // accepts whatever target is recorded.
        if (rows.Count == 0 || (targetKey != null && rows[0].Text(2) != null && rows[0].Text(2) != targetKey))
            return default;
        return new FieldBaseline<T>(Decode<T>(rows[0].Text(0)), Decode<T>(rows[0].Text(1)));
    }

    /// <summary>Carries a replaced file's agreed baselines to its successor, newest wins: a
    /// successor that already holds a written baseline keeps it.</summary>
    public static void Inherit(ISqlTransaction tx, Scope s, string fromKey, string toKey, string? targetKey)
        => tx.Execute("""
            INSERT INTO field_baselines (server_user, account, item_key, field, mp_value, server_value, tick, target_key)
                SELECT server_user, account, $4, field, mp_value, server_value, tick, target_key FROM field_baselines
                WHERE server_user = $1 AND account = $2 AND item_key = $3 AND (target_key = $5 OR target_key IS NULL)
                ON CONFLICT (server_user, account, item_key, field) DO UPDATE SET mp_value = excluded.mp_value, server_value = excluded.server_value,
                    tick = excluded.tick, target_key = excluded.target_key
                WHERE excluded.tick > field_baselines.tick OR field_baselines.target_key IS NOT excluded.target_key
            """, s.ServerUser, s.Account, fromKey, toKey, targetKey);

    /// <summary>Writes the baseline the last agreed state produced and opens a new tick.
    /// Callers run this inside the transaction that produced the state, so a crash between
    /// the two can never leave values and baseline disagreeing.
    /// <paramref name="targetKey"/> is the delivery the values belong to; left out, the
    /// recorded target is kept, and a title that has none yet stays targetless.</summary>
    public static long Put<T>(ISqlTransaction tx, Scope s, string itemKey, string field, FieldBaseline<T> b, string? targetKey = null)
    {
        // A new tick on every write is what lets PutIfNotNewer detect that someone else wrote
        // after its read.
        var tick = Ticks.Next(tx);
        // The first snapshot is dropped once a baseline is agreed: from here on the baseline is
        // what counts.
        tx.Execute("DELETE FROM field_snapshots WHERE server_user = $1 AND account = $2 AND item_key = $3 AND field = $4",
            s.ServerUser, s.Account, itemKey, field);
        tx.Execute("""
            INSERT INTO field_baselines (server_user, account, item_key, field, mp_value, server_value, tick, target_key) VALUES ($1, $2, $3, $4, $5, $6, $7, $8)
                ON CONFLICT (server_user, account, item_key, field) DO UPDATE SET mp_value = excluded.mp_value, server_value = excluded.server_value,
                    tick = excluded.tick, target_key = COALESCE(excluded.target_key, field_baselines.target_key)
            """, s.ServerUser, s.Account, itemKey, field, JsonSerializer.Serialize(b.Mp),
            JsonSerializer.Serialize(b.Server), tick, targetKey);
        return tick;
    }

    public static IReadOnlyList<(string ItemKey, string? TargetKey, string? MpJson, string? ServerJson)> OfTitle(
        ISqlTransaction tx, Scope s, long mediaId, string field)
    {
        var list = new List<(string, string?, string?, string?)>();
        // The title key is "mp:" plus the invariant id, so for example 42 matches the target
        // "mp:42" and any "mp:42/..." under it. Invariant culture keeps the digits the same under
        // any locale.
        var title = "mp:" + mediaId.ToString(CultureInfo.InvariantCulture);
        foreach (var row in tx.Query("""
            SELECT item_key, target_key, mp_value, server_value FROM field_baselines WHERE server_user = $1 AND account = $2
                AND field = $3 AND (target_key = $4 OR target_key LIKE $5) ORDER BY item_key
            """, s.ServerUser, s.Account, field, title, title + "/%"))
        {
            list.Add((row.Text(0)!, row.Text(1), row.Text(2), row.Text(3)));
        }
        return list;
    }

    /// <summary>Writes only when nothing was written since the caller read at <paramref name="sinceTick"/>,
    /// observed in the same transaction that writes. Another machine's feed write moves the tick,
    /// so a stale background evaluation can never overwrite it and manufacture a conflict. A
    /// remembered target guard makes a different writer's move count as concurrency too.</summary>
    /// <returns>False when another write won the round; the caller rereads and tries again.</returns>
    public static bool PutIfNotNewer<T>(ISqlTransaction tx, Scope s, string itemKey, string field, FieldBaseline<T> b, long sinceTick, string? targetKey = null)
    {
        var rows = tx.Query("SELECT tick FROM field_baselines WHERE server_user = $1 AND account = $2 AND item_key = $3 AND field = $4",
            s.ServerUser, s.Account, itemKey, field);
        // No row at all counts as not newer, so the first write for a field always goes through.
        if (rows.Count == 1 && rows[0].Long(0)!.Value > sinceTick) return false;
        Put(tx, s, itemKey, field, b, targetKey);
        return true;
    }

    static T? Decode<T>(string? json) => json == null ? default : JsonSerializer.Deserialize<T>(json)!;
}

/// <summary>Mapping of server item ids to IxviTix items, per profile. The generation
/// invalidates completions frozen while the mapping was different.</summary>
public sealed class MappingRecord
{
    public string State { get; set; } = "";
    public string? MpRef { get; set; }
    public string? EpisodeRef { get; set; }
    public long Generation { get; set; }
}

public static class Mappings
{
    public static MappingRecord? Get(ISqlTransaction tx, Scope s, string serverItemId)
    {
        var rows = tx.Query("""
            SELECT mp_ref, episode_ref, generation, state FROM mappings
                WHERE server_user = $1 AND account = $2 AND server_item_id = $3
            """, s.ServerUser, s.Account, serverItemId);
        return rows.Count == 0 ? null : new MappingRecord
        {
            State = rows[0].Text(3)!,
            MpRef = rows[0].Text(0),
            EpisodeRef = rows[0].Text(1),
            Generation = rows[0].Long(2)!.Value
        };
    }

    /// <returns>The record's new generation.</returns>
    public static long Put(ISqlTransaction tx, Scope s, string serverItemId, string? mpRef, string? episodeRef, string state, DateTimeOffset now)
    {
        var current = Get(tx, s, serverItemId);
        // An unchanged mapping keeps its generation, so completions frozen under it stay valid.
        if (current != null && current.MpRef == mpRef && current.EpisodeRef == episodeRef && current.State == state)
            return current.Generation;
        // The first write for an id gets generation 1; every real change adds one.
        var generation = (current?.Generation ?? 0) + 1;
        tx.Execute("""
            INSERT INTO mappings (server_user, account, server_item_id, mp_ref, episode_ref, generation, state, updated_at)
                VALUES ($1, $2, $3, $4, $5, $6, $7, $8)
                ON CONFLICT (server_user, account, server_item_id) DO UPDATE SET mp_ref = excluded.mp_ref, episode_ref = excluded.episode_ref,
                    generation = excluded.generation, state = excluded.state, updated_at = excluded.updated_at
            """, s.ServerUser, s.Account, serverItemId, mpRef, episodeRef, generation, state, Time.ToMs(now));
        return generation;
    }
}

public static class Conflicts
{
    /// <returns>The new conflict's id, for first detections that must correct the server in step.</returns>
    public static string Add(ISqlTransaction tx, Scope s, string itemKey, string kind, string detailJson, DateTimeOffset now)
    {
        var id = Guid.NewGuid().ToString("N");
        tx.Execute("INSERT INTO conflicts (id, server_user, account, item_key, kind, detail, created_at) VALUES ($1, $2, $3, $4, $5, $6, $7)",
            id, s.ServerUser, s.Account, itemKey, kind, detailJson, Time.ToMs(now));
        return id;
    }

    /// <summary>Records a conflict once: the writer's next write reports again after the earlier one resolved.</summary>
    public static void AddOnce(ISqlTransaction tx, Scope s, string itemKey, string kind, string detailJson, DateTimeOffset now)
    {
        // A check and insert inside one transaction means at most one open conflict per item and
        // kind.
        if (tx.Query("""
            SELECT 1 FROM conflicts WHERE server_user = $1 AND account = $2 AND item_key = $3 AND kind = $4 AND resolved_at IS NULL LIMIT 1
            """, s.ServerUser, s.Account, itemKey, kind).Count == 0)
            Add(tx, s, itemKey, kind, detailJson, now);
    }

    public static IReadOnlyList<(string Id, string ItemKey, string Kind, string Detail)> Open(ISqlTransaction tx, Scope s, int limit)
    {
        var list = new List<(string, string, string, string)>();
        foreach (var row in tx.Query("""
            SELECT id, item_key, kind, detail FROM conflicts WHERE server_user = $1 AND account = $2
                AND resolved_at IS NULL ORDER BY created_at, rowid LIMIT $3
            """, s.ServerUser, s.Account, (long)limit))
        {
            list.Add((row.Text(0)!, row.Text(1)!, row.Text(2)!, row.Text(3)!));
        }
        return list;
    }

    public static bool Resolve(ISqlTransaction tx, Scope s, string id, DateTimeOffset now)
        => tx.Execute("UPDATE conflicts SET resolved_at = $4 WHERE id = $1 AND server_user = $2 AND account = $3 AND resolved_at IS NULL",
            id, s.ServerUser, s.Account, Time.ToMs(now)) == 1;
}

/// <summary>Feed cursor and page buffer.</summary>
public sealed class FeedState
{
    public string? Epoch { get; set; }
    public string? ReceivedCursor { get; set; }
    public bool CaughtUp { get; set; }
    public bool Bootstrapped { get; set; }
}

public sealed class FeedPage
{
    public FeedPage(long seq, string cursorAfter, byte[] body)
    {
        Seq = seq;
        CursorAfter = cursorAfter;
        Body = body;
    }

    public long Seq { get; }
    public string CursorAfter { get; }
    public byte[] Body { get; }
}

public static class Feed
{
    public static FeedState State(ISqlTransaction tx, Scope s)
    {
        var rows = tx.Query("SELECT epoch, received_cursor, caught_up, bootstrapped FROM feed_state WHERE server_user = $1 AND account = $2",
            s.ServerUser, s.Account);
        // A scope with no row reads as a fresh feed: no epoch, no cursor, not caught up, not
        // bootstrapped.
        if (rows.Count == 0) return new FeedState();
        return new FeedState
        {
            Epoch = rows[0].Text(0),
            ReceivedCursor = rows[0].Text(1),
            CaughtUp = rows[0].Long(2) == 1,
            Bootstrapped = rows[0].Long(3) == 1
        };
    }

    /// <returns>The page sequence number, for the ack of the page's own cursor.</returns>
    public static long Receive(ISqlTransaction tx, Scope s, string epoch, string cursorAfter, bool caughtUp, byte[] body)
    {
        // Sequence numbers are per scope and start at 1 on an empty buffer. MarkApplied deletes
        // only rows below the applied seq, so the highest seq survives and MAX never falls back
        // below a number already handed out.
        var seq = tx.Query("SELECT COALESCE(MAX(seq), 0) + 1 FROM feed_pages WHERE server_user = $1 AND account = $2",
            s.ServerUser, s.Account)[0].Long(0)!.Value;
        // A bootstrap pass records newer than the live ledger; live pages record older. Without
        // recording which side each page is on, the apply phase would see a fresh bootstrap
        // page behind a backlog of old live pages, skip it, and lose the snapshot to a gap.
        tx.Execute("""
            INSERT INTO feed_pages (server_user, account, seq, cursor_after, body, replica, traversal_tick, caught_up)
                VALUES ($1, $2, $3, $4, $5,
                    COALESCE((SELECT COALESCE(building, replica) FROM feed_state WHERE server_user = $1 AND account = $2), 0),
                    COALESCE((SELECT traversal_tick FROM feed_state WHERE server_user = $1 AND account = $2), 0), $6)
            """, s.ServerUser, s.Account, seq, cursorAfter, body, caughtUp ? 1L : 0L);
        // The received cursor moves in the same transaction as the page insert, so a crash never
        // leaves a cursor pointing past a page that was not stored.
        tx.Execute("""
            INSERT INTO feed_state (server_user, account, epoch, received_cursor, caught_up) VALUES ($1, $2, $3, $4, $5)
                ON CONFLICT (server_user, account) DO UPDATE SET epoch = excluded.epoch, received_cursor = excluded.received_cursor,
                    caught_up = excluded.caught_up
            """, s.ServerUser, s.Account, epoch, cursorAfter, caughtUp ? 1L : 0L);
        return seq;
    }

    public static FeedPage? NextUnapplied(ISqlTransaction tx, Scope s)
    {
        var rows = tx.Query("""
            SELECT seq, cursor_after, body FROM feed_pages WHERE server_user = $1 AND account = $2 AND applied = 0
                ORDER BY seq LIMIT 1
            """, s.ServerUser, s.Account);
        return rows.Count == 0 ? null : new FeedPage(rows[0].Long(0)!.Value, rows[0].Text(1)!, rows[0].Blob(2)!);
    }

    /// <summary>Applied pages leave no trace once their seq falls behind the newest applied
    /// one: apply order respects the ledger's own order, so nothing older is still to come.</summary>
    public static void MarkApplied(ISqlTransaction tx, Scope s, long seq)
    {
        // The newest applied page is kept, so the buffer always holds a row for the MAX(seq) that
        // Receive reads.
        tx.Execute("UPDATE feed_pages SET applied = 1 WHERE server_user = $1 AND account = $2 AND seq = $3", s.ServerUser, s.Account, seq);
        // Pages below the current seq are deleted only if they were applied, so an unapplied older
        // page stays in the buffer.
        tx.Execute("DELETE FROM feed_pages WHERE server_user = $1 AND account = $2 AND applied = 1 AND seq < $3",
            s.ServerUser, s.Account, seq);
    }

    public static void MarkBootstrapped(ISqlTransaction tx, Scope s)
        => tx.Execute("""
            INSERT INTO feed_state (server_user, account, bootstrapped) VALUES ($1, $2, 1)
                ON CONFLICT (server_user, account) DO UPDATE SET bootstrapped = 1
            """, s.ServerUser, s.Account);
}
