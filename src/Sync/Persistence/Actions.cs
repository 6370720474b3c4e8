/*
 * Stores the actions of one scope and moves them through their states. Record inserts an action as
 * pending. Map moves it to mapped and sets its target key. Freeze moves a whole unit of mapped
 * actions to frozen, writes one request_items row per action and queues the request in the outbox.
 * RecordItemOutcome later ends each frozen action as done or review once its item gets a final
 * verdict. Supersede, Finish, MarkLost and the Newer and InFlight queries let callers drop actions
 * or skip them when a later observation or an already sent request covers them. Each method works
 * inside the caller's transaction and none of them commits.
 */
using System;
using System.Collections.Generic;
using IxviTix.Sync.Api;
using IxviTix.Sync.Core;

namespace IxviTix.Sync.Persistence
{
    /// <summary>
    /// One row of the actions table as Read builds it, with the stored millisecond times turned
    /// back into DateTimeOffset values.
    /// </summary>
    public sealed class ActionRecord
    {
        public string Id { get; set; } = "";
        public string Kind { get; set; } = "";
        public string ItemId { get; set; } = "";
        public DateTimeOffset ObservedAt { get; set; }
        public string Payload { get; set; } = "";
        public PlayedProvenance Provenance { get; set; }
        public string State { get; set; } = "";
        /// <summary>
        /// MpRef, EpisodeRef, MappingGeneration, TargetKey and BaselineKey stay null until Map
        /// fills them, because Record never inserts them.
        /// </summary>
        public string? MpRef { get; set; }
        public string? EpisodeRef { get; set; }
        public long? MappingGeneration { get; set; }
        public string? PlayId { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public string? TargetKey { get; set; }
        public bool Watch { get; set; }
        public string? BaselineKey { get; set; }
        public long ObsTick { get; set; }
        /// <summary>
        /// Set only by MarkLost. It does not change State, so a lost action still counts as open.
        /// </summary>
        public bool Lost { get; set; }
        /// <summary>
        /// Ordering counter that WatchesAfter compares against. It is passed to Record or else
        /// taken from Ticks.Next inside the same transaction.
        /// </summary>
        public long Seq { get; set; }
    }

    public static class Actions
    {
        /// <summary>
        /// The usual path is pending, then mapped, then frozen, then done or review. Dropped comes
        /// from Supersede and retired from LinkTransition. The Newer and Watches queries treat only
        /// dropped and retired as dead rows.
        /// </summary>
        public const string Pending = "pending", Mapped = "mapped", Frozen = "frozen", Done = "done",
            Review = "review", Dropped = "dropped", Retired = "retired";

        /// <summary>
        /// The column order here is the one Read depends on: index 0 is id and index 17 is seq.
        /// </summary>
        private const string Select =
            "SELECT id, kind, item_id, observed_at, payload, provenance, state, mp_ref, episode_ref, mapping_gen, play_id, created_at, target_key, watch, baseline_key, obs_tick, lost, seq FROM actions";

        public static string Record(ISqlTransaction tx, Scope s, string kind, string itemId, DateTimeOffset observedAt, string payload,
            PlayedProvenance provenance, DateTimeOffset now, string? playId = null, bool watch = false,
            long obsTick = 0, long? seq = null)
        {
            // The "N" format gives 32 hex digits with no dashes, the same format used for request
            // ids in request_items.
            var id = Guid.NewGuid().ToString("N");
            // $10 is bound twice, so created_at and updated_at start out equal. Watch is stored as
            // 0 or 1, and provenance as the enum's name.
            tx.Execute(@"INSERT INTO actions (id, server_user, account, kind, item_id, observed_at, payload, provenance, state, created_at, updated_at, play_id, watch, obs_tick, seq)
                VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $10, $11, $12, $13, $14)",
                id, s.ServerUser, s.Account, kind, itemId, Time.ToMs(observedAt), payload, provenance.ToString(), Pending, Time.ToMs(now), playId, watch ? 1L : 0L, obsTick, seq ?? Ticks.Next(tx));
            return id;
        }

        /// <summary>The client no longer vouches for this item (deleted in MP, datos.md §1): open
        /// actions of that kind are marked lost, whichever open stage they are in.</summary>
        public static int MarkLost(ISqlTransaction tx, Scope s, string itemId, string kind) => tx.Execute(
            @"UPDATE actions SET lost = 1 WHERE server_user = $1 AND account = $2 AND item_id = $3 AND kind = $4
                AND state IN ($5, $6, $7)", s.ServerUser, s.Account, itemId, kind, Pending, Mapped, Frozen);

        /// <summary>
        /// Frozen actions are left out because they already belong to a request. Rows created in
        /// the same millisecond are ordered by rowid.
        /// </summary>
        public static IReadOnlyList<ActionRecord> OpenForPlay(ISqlTransaction tx, Scope s, string playId)
        {
            var list = new List<ActionRecord>();
            foreach (var r in tx.Query(Select + @" WHERE server_user = $1 AND account = $2 AND play_id = $3 AND state IN ($4, $5)
                ORDER BY created_at, rowid", s.ServerUser, s.Account, playId, Pending, Mapped))
                list.Add(Read(r));
            return list;
        }

        /// <summary>Last writer wins: true when another live action of one of these kinds observed
        /// the item later.</summary>
        public static bool NewerForItem(ISqlTransaction tx, Scope s, string itemId, DateTimeOffset after, string exceptId, params string[] kinds)
        {
            // Runs one query per kind and stops at the first hit, so an empty kinds list returns
            // false. The comparison is strict: if after is 1000 ms, a row observed at exactly 1000
            // ms is not counted as newer.
            foreach (var k in kinds)
                if (tx.Query(@"SELECT 1 FROM actions WHERE server_user = $1 AND account = $2 AND item_id = $3 AND kind = $4 AND id <> $5
                    AND state NOT IN ($6, $7) AND observed_at > $8 LIMIT 1",
                    s.ServerUser, s.Account, itemId, k, exceptId, Dropped, Retired, Time.ToMs(after)).Count > 0)
                    return true;
            return false;
        }

        /// <summary>
        /// Works like NewerForItem but matches on target_key. Only mapped or later rows can match,
        /// because Map is what sets that key.
        /// </summary>
        public static bool NewerForTarget(ISqlTransaction tx, Scope s, string kind, string targetKey, DateTimeOffset after, string exceptId) => tx.Query(
            @"SELECT 1 FROM actions WHERE server_user = $1 AND account = $2 AND kind = $3 AND target_key = $4
                AND id <> $5 AND state NOT IN ($6, $7) AND observed_at > $8 LIMIT 1",
            s.ServerUser, s.Account, kind, targetKey, exceptId, Dropped, Retired, Time.ToMs(after)).Count > 0;

        /// <summary>
        /// Only frozen rows count here, meaning actions that are already part of a queued request
        /// for this target.
        /// </summary>
        public static bool InFlightTarget(ISqlTransaction tx, Scope s, string kind, string targetKey) => tx.Query(
            "SELECT 1 FROM actions WHERE server_user = $1 AND account = $2 AND kind = $3 AND target_key = $4 AND state = $5 LIMIT 1",
            s.ServerUser, s.Account, kind, targetKey, Frozen).Count > 0;

        /// <summary>
        /// Matches any watch action of any kind that has either the same item id or the same target
        /// key, so a watch recorded under either one can shadow this one.
        /// </summary>
        public static bool NewerWatch(ISqlTransaction tx, Scope s, string itemId, string targetKey, DateTimeOffset after, string exceptId) => tx.Query(
            @"SELECT 1 FROM actions WHERE server_user = $1 AND account = $2 AND watch = 1 AND (item_id = $3 OR target_key = $4)
                AND id <> $5 AND state NOT IN ($6, $7) AND observed_at > $8 LIMIT 1",
            s.ServerUser, s.Account, itemId, targetKey, exceptId, Dropped, Retired, Time.ToMs(after)).Count > 0;

        /// <summary>
        /// Compares by seq instead of observed time and returns the matches in seq order, leaving
        /// out the given action and any dropped or retired rows.
        /// </summary>
        public static IReadOnlyList<(string ItemId, string TargetKey)> WatchesAfter(ISqlTransaction tx, Scope s, long afterSeq, string exceptId)
        {
            var list = new List<(string, string)>();
            foreach (var r in tx.Query(@"SELECT item_id, target_key FROM actions WHERE server_user = $1 AND account = $2 AND watch = 1 AND id <> $3
                AND state NOT IN ($4, $5) AND seq > $6 ORDER BY seq",
                s.ServerUser, s.Account, exceptId, Dropped, Retired, afterSeq))
                list.Add((r.Text(0)!, r.Text(1)!));
            return list;
        }

        public static ActionRecord? Get(ISqlTransaction tx, Scope s, string id)
        {
            var rows = tx.Query(Select + " WHERE id = $1 AND server_user = $2 AND account = $3", id, s.ServerUser, s.Account);
            // Returns null both when the id does not exist and when it belongs to another scope.
            return rows.Count == 0 ? null : Read(rows[0]);
        }

        public static IReadOnlyList<ActionRecord> Open(ISqlTransaction tx, Scope s, int limit)
        {
            var list = new List<ActionRecord>();
            // Returns the oldest open actions first. The limit is cast to long so it binds the
            // same way as the other integer parameters.
            foreach (var r in tx.Query(Select + @" WHERE server_user = $1 AND account = $2 AND state IN ($3, $4)
                ORDER BY created_at, rowid LIMIT $5", s.ServerUser, s.Account, Pending, Mapped, (long)limit))
                list.Add(Read(r));
            return list;
        }

        /// <summary>
        /// Drops only pending and mapped actions of this kind for the item. Frozen ones stay,
        /// because they are already in a request. Returns the number of rows dropped, which may be
        /// zero.
        /// </summary>
        public static int Supersede(ISqlTransaction tx, Scope s, string kind, string itemId, DateTimeOffset now) => tx.Execute(
            @"UPDATE actions SET state = $6, updated_at = $7 WHERE server_user = $1 AND account = $2 AND kind = $3 AND item_id = $4
                AND state IN ($5, $8)", s.ServerUser, s.Account, kind, itemId, Pending, Dropped, Time.ToMs(now), Mapped);

        public static bool InFlight(ISqlTransaction tx, Scope s, string kind, string itemId) => tx.Query(
            "SELECT 1 FROM actions WHERE server_user = $1 AND account = $2 AND kind = $3 AND item_id = $4 AND state = $5 LIMIT 1",
            s.ServerUser, s.Account, kind, itemId, Frozen).Count > 0;

        /// <summary>
        /// Accepts pending actions and actions that are already mapped, so calling it again
        /// overwrites the references and generation. The target key defaults to the mpRef alone, or
        /// "m/e" when mpRef is "m" and episodeRef is "e". A null baselineKey clears any earlier
        /// value. Returns false when the action is frozen, has ended or is missing.
        /// </summary>
        public static bool Map(ISqlTransaction tx, Scope s, string id, string mpRef, string? episodeRef,
            long mappingGeneration, DateTimeOffset now, string? targetKey = null, string? baselineKey = null) => tx.Execute(
            @"UPDATE actions SET state = $4, mp_ref = $5, episode_ref = $6, mapping_gen = $7, updated_at = $8, target_key = $10, baseline_key = $11
                WHERE id = $1 AND server_user = $2 AND account = $3 AND state IN ($9, $4)",
            id, s.ServerUser, s.Account, Mapped, mpRef, episodeRef, mappingGeneration, Time.ToMs(now), Pending, targetKey ?? (mpRef + (episodeRef == null ? "" : "/" + episodeRef)), baselineKey) == 1;

        /// <summary>
        /// Any state string can be written here, but only over a pending or mapped action. Frozen
        /// actions end through RecordItemOutcome instead.
        /// </summary>
        public static bool Finish(ISqlTransaction tx, Scope s, string id, string state, DateTimeOffset now) => tx.Execute(
            @"UPDATE actions SET state = $4, updated_at = $5 WHERE id = $1 AND server_user = $2 AND account = $3
                AND state IN ($6, $7)", id, s.ServerUser, s.Account, state, Time.ToMs(now), Pending, Mapped) == 1;

        /// <summary>The unit holding (datos.md §16): one transaction, and if any action is no longer
        /// mapped then none of them is frozen and nothing is queued — the tick with the promotion
        /// skips the unit whole, it is never transmitted with part of it missing. A row per item keeps
        /// which items the completion will speak of (and how many are still open), with the cost
        /// beside it: the response lists only the refused, and the accepted of a refused request are
        /// still counted from these items. Without costs each item costs one.</summary>
        public static bool Freeze(ISqlTransaction tx, Scope s, long generation, string kind, FrozenRequest req,
            long itemCost, IReadOnlyList<string> actionIdsByIndex, DateTimeOffset now,
            IReadOnlyList<long>? itemCosts = null)
        {
            // When costs are given there must be exactly one for each action, in the same order.
            if (itemCosts != null && itemCosts.Count != actionIdsByIndex.Count)
                throw new ArgumentException("one cost per item");
            for (int i = 0; i < actionIdsByIndex.Count; i++)
            {
                // Each action must move from mapped to frozen. If one does not, the exception
                // stops the loop before anything is queued. Rows frozen earlier in this loop are
                // undone only when the caller rolls back the transaction.
                var moved = tx.Execute(
                    "UPDATE actions SET state = $4, updated_at = $5 WHERE id = $1 AND server_user = $2 AND account = $3 AND state = $6",
                    actionIdsByIndex[i], s.ServerUser, s.Account, Frozen, Time.ToMs(now), Mapped);
                if (moved != 1) throw new FreezeRefusedException();
                // item_index is the position in actionIdsByIndex. RecordItemOutcome and ItemsOf
                // use that position to find the action again.
                tx.Execute("INSERT INTO request_items (request_id, item_index, action_id, cost) VALUES ($1, $2, $3, $4)",
                    req.Id.ToString("N"), (long)i, actionIdsByIndex[i], itemCosts != null ? itemCosts[i] : 1L);
            }
            // The request is queued only after every action has moved. The method never returns
            // false: failure is reported by the exception.
            Outbox.Enqueue(tx, s, generation, kind, req, itemCost, now);
            return true;
        }

        /// <summary>The server's verdict on one item: only a final verdict ends its action, as done or
        /// for review. True when this call ended it.</summary>
        public static bool RecordItemOutcome(ISqlTransaction tx, Guid requestId, int index, string status, string? reason,
            bool final, bool recordsFault, DateTimeOffset now)
        {
            // Only a row that has no final verdict yet is updated, so a second final verdict for
            // the same index changes nothing and returns false. A non-final verdict overwrites the
            // status and reason but leaves the item open.
            var moved = tx.Execute(
                "UPDATE request_items SET status = $3, reason = $4, final = $5 WHERE request_id = $1 AND item_index = $2 AND final = 0",
                requestId.ToString("N"), (long)index, status, reason, final ? 1L : 0L) == 1;
            if (!final || !moved) return false;
            // The action is found through its request_items row. It ends only if it is still
            // frozen, as review when recordsFault is set and as done otherwise.
            tx.Execute(@"UPDATE actions SET state = $2, updated_at = $3 WHERE state = $4
                AND id = (SELECT action_id FROM request_items WHERE request_id = $1 AND item_index = $5)",
                requestId.ToString("N"), recordsFault ? Review : Done, Time.ToMs(now), Frozen, (long)index);
            return true;
        }

        /// <summary>What of a unit is still open (not answered): the rate window is released only
        /// when the open cost reaches zero (datos.md §17, windows).</summary>
        public static long OpenCost(ISqlTransaction tx, Guid requestId) => tx.Query(
            "SELECT COALESCE(SUM(cost), 0) FROM request_items WHERE request_id = $1 AND final = 0",
            requestId.ToString("N"))[0].Long(0)!.Value;

        /// <summary>
        /// Settled reflects the final flag of each item row, listed in item order.
        /// </summary>
        public static IReadOnlyList<(int Index, string ActionId, bool Settled)> ItemsOf(ISqlTransaction tx, Guid requestId)
        {
            var list = new List<(int, string, bool)>();
            foreach (var r in tx.Query("SELECT item_index, action_id, final FROM request_items WHERE request_id = $1 ORDER BY item_index",
                requestId.ToString("N")))
                list.Add(((int)r.Long(0)!.Value, r.Text(1)!, r.Long(2) == 1));
            return list;
        }

        /// <summary>Accepted/refused already answered, open not yet — what the front shows while a
        /// unit still has names without an answer.</summary>
        public static RequestItemsSummary Summary(ISqlTransaction tx, Guid requestId)
        {
            // A final item counts as accepted only with one of these four statuses. Every other
            // final item counts as refused.
            var r = tx.Query(@"SELECT COUNT(*),
                    COALESCE(SUM(CASE WHEN final = 0 THEN 1 ELSE 0 END), 0),
                    COALESCE(SUM(CASE WHEN final = 1 AND status IN ('ok', 'already', 'processed', 'found') THEN 1 ELSE 0 END), 0)
                FROM request_items WHERE request_id = $1", requestId.ToString("N"))[0];
            int total = (int)r.Long(0)!.Value, open = (int)r.Long(1)!.Value, accepted = (int)r.Long(2)!.Value;
            // Refused is what is left after open and accepted. For example, with 5 items, 1 open
            // and 3 accepted, refused is 1. An unknown request id gives all zeros.
            return new RequestItemsSummary(total, open, accepted, total - open - accepted);
        }

        /// <summary>
        /// Enum.Parse throws if the stored provenance text does not name a PlayedProvenance value.
        /// </summary>
        private static ActionRecord Read(SqlRow r) => new ActionRecord
        {
            Id = r.Text(0)!, Kind = r.Text(1)!, ItemId = r.Text(2)!, ObservedAt = Time.FromMs(r.Long(3)!.Value),
            Payload = r.Text(4)!, Provenance = (PlayedProvenance)Enum.Parse(typeof(PlayedProvenance), r.Text(5)!),
            State = r.Text(6)!, MpRef = r.Text(7), EpisodeRef = r.Text(8), MappingGeneration = r.Long(9),
            PlayId = r.Text(10), CreatedAt = Time.FromMs(r.Long(11)!.Value), TargetKey = r.Text(12), Watch = r.Long(13) == 1, BaselineKey = r.Text(14), ObsTick = r.Long(15)!.Value, Lost = r.Long(16) == 1, Seq = r.Long(17)!.Value
        };
    }

    /// <summary>
    /// Immutable counts built by Summary. Open, Accepted and Refused always add up to Total.
    /// </summary>
    public sealed class RequestItemsSummary
    {
        public RequestItemsSummary(int total, int open, int accepted, int refused)
        {
            Total = total; Open = open; Accepted = accepted; Refused = refused;
        }
        public int Total { get; }
        public int Open { get; }
        public int Accepted { get; }
        public int Refused { get; }
    }

    /// <summary>
    /// Thrown by Freeze when an action is no longer mapped.
    /// </summary>
    public sealed class FreezeRefusedException : Exception
    {
        public FreezeRefusedException() : base("an action is no longer mapped: nothing was frozen") { }
    }
}
