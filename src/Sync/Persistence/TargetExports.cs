using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxviTix.Sync.Persistence
{
    // What the source was last told, per target. Used to notice a IxviTix record that has moved on, and when not to ask
    // for an export at all. Integer service maintenance, no destination key, so it syncs nothing. The only date anything
    // compares against is the source's, stored as source_observed_at per export.
    public static class TargetExports
    {
        /// <summary>
        /// The upsert clears invalidated, so recording a target again revives a row that Invalidate
        /// had voided, and the conflict key (server user, account, target, field) keeps one export
        /// per field.
        /// </summary>
        public static void Record(ISqlTransaction tx, Scope s, string targetKey, string field, string value, DateTimeOffset sourceObservedAt, long ackTick) => tx.Execute(
            "INSERT INTO target_exports (server_user, account, target_key, field, value, source_observed_at, ack_tick, invalidated)\n" +
            "                VALUES ($1, $2, $3, $4, $5, $6, $7, 0)\n" +
            "                ON CONFLICT (server_user, account, target_key, field) DO UPDATE SET value = excluded.value,\n" +
            "                    source_observed_at = excluded.source_observed_at, ack_tick = excluded.ack_tick, invalidated = 0",
            s.ServerUser, s.Account, targetKey, field, value, Time.ToMs(sourceObservedAt), ackTick);

        // Whether a target has a usable recorded export, and what it holds.
        public static (bool Known, string Value, DateTimeOffset Observed) Get(ISqlTransaction tx, Scope s, string targetKey, string field)
        {
            var rows = tx.Query(
                "SELECT value, source_observed_at FROM target_exports WHERE server_user = $1 AND account = $2 AND target_key = $3\n" +
                "                AND field = $4 AND invalidated = 0", s.ServerUser, s.Account, targetKey, field);
            // A missing or invalidated row reads as unknown, with a null value and the default
            // date; source_observed_at is stored in milliseconds, so the date comes back at that
            // precision.
            return rows.Count == 0 ? (false, null, default) : (true, rows[0].Text(0), Time.FromMs(rows[0].Long(1)!.Value));
        }

        // Every usable export, for an update notification naming the target on the source and for sending.
        public static IReadOnlyList<(string TargetKey, string Field, string Value, long AckTick)> Valid(ISqlTransaction tx, Scope s)
        {
            var rows = new List<(string TargetKey, string Field, string Value, long AckTick)>();
            foreach (var r in tx.Query(
                "SELECT target_key, field, value, ack_tick FROM target_exports WHERE server_user = $1 AND account = $2 AND invalidated = 0",
                s.ServerUser, s.Account))
            {
                rows.Add((r.Text(0), r.Text(1), r.Text(2), r.Long(3)!.Value));
            }
            return rows;
        }

        // Every export a title has sent, plain and show-scoped. An add is rewritten with the ids the index now resolves, and a
        // title whose plain key is void is still holding its shows'.
        public static IReadOnlyList<(string TargetKey, string Field, string Value, long AckTick)> OfTitle(ISqlTransaction tx, Scope s, long mediaId)
        {
            var rows = new List<(string TargetKey, string Field, string Value, long AckTick)>();
            // The plain key is "mp:" and the id in invariant digits, e.g. 42 gives "mp:42", and
            // show-scoped keys extend it as "mp:42/..."; the LIKE pattern "mp:42/%" needs the
            // slash so that "mp:420" is not matched.
            var plain = "mp:" + mediaId.ToString(CultureInfo.InvariantCulture);
            foreach (var r in tx.Query(
                "SELECT target_key, field, value, ack_tick FROM target_exports WHERE server_user = $1 AND account = $2\n" +
                "                AND invalidated = 0 AND (target_key = $3 OR target_key LIKE $4)",
                s.ServerUser, s.Account, plain, plain + "/%"))
            {
                rows.Add((r.Text(0), r.Text(1), r.Text(2), r.Long(3)!.Value));
            }
            return rows;
        }

        // A target whose remote meaning changed, or that has not been keyed under this binding.
        public static void Invalidate(ISqlTransaction tx, Scope s, string targetKey, string field) => tx.Execute(
            "UPDATE target_exports SET invalidated = 1 WHERE server_user = $1 AND account = $2 AND target_key = $3 AND field = $4",
            s.ServerUser, s.Account, targetKey, field);
    }
}
