using System.Collections.Generic;

namespace IxviTix.Sync.Persistence
{
    // Per field acknowledgment of the replica's current view of this item:
    // acknowledged effect = row AND value. Tick decides CONFLICTED both-changed
    // vs REINSTATED one-refinement; value decides whether the service still agrees.
    public static class FieldAcks
    {
        /// <summary>
        /// Each acknowledgment takes a fresh tick, so a later ack of the same field always has a
        /// higher ack_tick than the earlier one.
        /// </summary>
        public static long Record(ISqlTransaction tx, Scope s, string target, string field, string value)
        {
            long t = Ticks.Next(tx);
            tx.Execute(
                @"INSERT INTO field_acks (server_user, account, target, field, value, ack_tick) VALUES ($1, $2, $3, $4, $5, $6)
                ON CONFLICT (server_user, account, target, field) DO UPDATE SET value = excluded.value, ack_tick = excluded.ack_tick",
                s.ServerUser, s.Account, target, field, value, t);
            return t;
        }

        // Only acknowledgments a fold at this tick already accounts for: a later
        // read_changes also covers events ticked after ITS traversal began, and
        // an ack recorded BEFORE such a traversal folds in may compare against a
        // preimage that traversal rewrote — judging that on the older ack would
        // call an unobserved competing change a reinstatement.
        public static IReadOnlyList<string> CoveredBy(ISqlTransaction tx, Scope s, long tick)
        {
            var targets = new List<string>();
            // Strictly less than: an ack ticked at the barrier itself is not yet covered.
            foreach (var r in tx.Query("SELECT DISTINCT target FROM field_acks WHERE server_user = $1 AND account = $2 AND ack_tick < $3", s.ServerUser, s.Account, tick)) targets.Add(r.Text(0)!);
            return targets;
        }

        // Known distinguishes "uncovered" from "acknowledged absent value".
        public static (bool Known, string? Value) Get(ISqlTransaction tx, Scope s, string target, string field)
        {
            var rows = tx.Query("SELECT value FROM field_acks WHERE server_user = $1 AND account = $2 AND target = $3 AND field = $4", s.ServerUser, s.Account, target, field);
            // A row with a null value gives (true, null), which differs from (false, null) for a
            // missing row.
            return rows.Count == 0 ? (false, null) : (true, rows[0].Text(0));
        }
    }
}
