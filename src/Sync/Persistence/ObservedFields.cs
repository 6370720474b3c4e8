/*
 * Keeps, per server user, item and field, the latest observed value with its provenance, time and
 * a tick from Ticks.Next. PutIfAbsent writes only a first observation. Put overwrites and, when
 * change is set, also stamps change_tick and change_value with that same tick. ChangedAfter
 * searches those change stamps, while Get, ObservedAt and TickOf read one row back.
 */
using System;
using System.Collections.Generic;
using IxviTix.Sync.Core;

namespace IxviTix.Sync.Persistence
{
    public static class ObservedFields
    {
        public static DateTimeOffset? ObservedAt(ISqlTransaction tx, string serverUser, string itemId, string field)
        {
            var rows = tx.Query("SELECT observed_at FROM observed_fields WHERE server_user = $1 AND item_id = $2 AND field = $3",
                serverUser, itemId, field);
            // An absent field gives null, and a stored row is read back from its millisecond form.
            return rows.Count == 0 ? null : Time.FromMs(rows[0].Long(0)!.Value);
        }

        /// <returns>(exists, value, provenance)</returns>
        public static (bool Exists, string Value, PlayedProvenance? Provenance) Get(
            ISqlTransaction tx, string serverUser, string itemId, string field)
        {
            var rows = tx.Query("SELECT value, provenance FROM observed_fields WHERE server_user = $1 AND item_id = $2 AND field = $3",
                serverUser, itemId, field);
            // Provenance is stored by its enum name, so it parses back by name. A missing row
            // yields (false, null, null).
            return rows.Count == 0
                ? (false, null, null)
                : (true, rows[0].Text(0), (PlayedProvenance?)Enum.Parse(typeof(PlayedProvenance), rows[0].Text(1)!));
        }

        // IfAbsent: a baseline observation never replaces an event observation.
        public static bool PutIfAbsent(ISqlTransaction tx, string serverUser, string itemId, string field,
            string value, PlayedProvenance provenance, DateTimeOffset at)
        {
            // The tick is drawn before the insert runs, so the counter advances even when a row
            // already exists and nothing is written.
            int inserted = tx.Execute(
                @"INSERT INTO observed_fields (server_user, item_id, field, value, provenance, observed_at, tick) VALUES ($1, $2, $3, $4, $5, $6, $7)
                ON CONFLICT (server_user, item_id, field) DO NOTHING",
                serverUser, itemId, field, value, provenance.ToString(), Time.ToMs(at), Ticks.Next(tx));
            return inserted == 1;
        }
        // A change records the mark that measures staleness; a baseline read does
        // not record one.
        public static long Put(ISqlTransaction tx, string serverUser, string itemId, string field,
            string value, PlayedProvenance provenance, DateTimeOffset at, bool change = false)
        {
            long t = Ticks.Next(tx);
            // Example: Put with change at tick 7 sets change_tick to 7 and change_value to the
            // value. A later plain Put at tick 9 moves tick to 9 but keeps 7 and that value. A
            // first plain insert stores change_tick 0 and a null change_value.
            tx.Execute(
                @"INSERT INTO observed_fields (server_user, item_id, field, value, provenance, observed_at, tick, change_tick, change_value)
                VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9)
                ON CONFLICT (server_user, item_id, field) DO UPDATE SET value = excluded.value, provenance = excluded.provenance,
                    observed_at = excluded.observed_at, tick = excluded.tick,
                    change_tick = CASE WHEN $10 = 1 THEN excluded.change_tick ELSE observed_fields.change_tick END,
                    change_value = CASE WHEN $10 = 1 THEN excluded.change_value ELSE observed_fields.change_value END",
                serverUser, itemId, field, value, provenance.ToString(), Time.ToMs(at), t, change ? t : 0L,
                change ? value : null, change ? 1L : 0L);
            return t;
        }

        public static IReadOnlyList<string> ChangedAfter(ISqlTransaction tx, string serverUser, string field, string value, long afterTick)
        {
            var ids = new List<string>();
            // Matching is strictly after, so a change stamped at exactly afterTick is left out.
            // Results come sorted by item id.
            foreach (var r in tx.Query(
                "SELECT item_id FROM observed_fields WHERE server_user = $1 AND field = $2 AND change_value = $3 AND change_tick > $4\n                ORDER BY item_id",
                serverUser, field, value, afterTick))
            {
                ids.Add(r.Text(0)!);
            }
            return ids;
        }

        public static long TickOf(ISqlTransaction tx, string serverUser, string itemId, string field)
        {
            var rows = tx.Query("SELECT tick FROM observed_fields WHERE server_user = $1 AND item_id = $2 AND field = $3",
                serverUser, itemId, field);
            // A missing row reads as tick 0.
            return rows.Count == 0 ? 0L : rows[0].Long(0)!.Value;
        }
    }
}
