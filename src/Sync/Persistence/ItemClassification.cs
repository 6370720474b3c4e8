using System;
using IxviTix.Sync.Core;

namespace IxviTix.Sync.Persistence
{
    public static class ItemClassification
    {
        public static PlayedProvenance? Get(ISqlTransaction tx, string serverUser, string itemId)
        {
            var rows = tx.Query("SELECT class FROM item_classification WHERE server_user = $1 AND item_id = $2",
                serverUser, itemId);
            // Null when the item has never been classified. Throws if the stored class is not a
            // PlayedProvenance name.
            return rows.Count == 0 ? null : (PlayedProvenance?)Enum.Parse(typeof(PlayedProvenance), rows[0].Text(0)!);
        }

        /// <summary>First observation wins (datos.md: the class is a property of the item in that
        /// account): a later one, on any platform, keeps the recorded row. True when this call
        /// recorded the item for the first time.</summary>
        public static bool RecordIfAbsent(ISqlTransaction tx, string serverUser, string itemId, PlayedProvenance p, DateTimeOffset now)
        {
            // DO NOTHING makes the execute report 0 on a duplicate. That count is how a first
            // recording is told apart from a repeat.
            var n = tx.Execute(@"INSERT INTO item_classification (server_user, item_id, class, recorded_at) VALUES ($1, $2, $3, $4)
                ON CONFLICT (server_user, item_id) DO NOTHING",
                serverUser, itemId, p.ToString(), Time.ToMs(now));
            return n == 1;
        }

        /// <summary>The aging pass ended: every item it left as baseline is recorded as brought in.
        /// Returns how many items changed.</summary>
        public static int PromoteBaseline(ISqlTransaction tx, string serverUser, DateTimeOffset now) => tx.Execute(
            @"UPDATE item_classification SET class = $3, recorded_at = $4 WHERE server_user = $1 AND class = $2",
            serverUser, PlayedProvenance.Baseline.ToString(), PlayedProvenance.BroughtIn.ToString(), Time.ToMs(now));
    }
}
