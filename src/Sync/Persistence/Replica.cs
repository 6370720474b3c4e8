using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using IxviTix.Sync.Api;

namespace IxviTix.Sync.Persistence
{
    /// <summary>
    /// A title's stored state in the replica together with the feed seq of the change that last
    /// wrote it.
    /// </summary>
    public sealed class ReplicaTitle
    {
        public ReplicaTitle(long mediaId, string mediaType, byte[] state, long seq)
        {
            MediaId = mediaId;
            MediaType = mediaType;
            State = state;
            Seq = seq;
        }

        public long MediaId { get; }
        public string MediaType { get; }
        public byte[] State { get; }  // the title element's exact bytes
        public long Seq { get; }
    }

    /// <summary>
    /// Each (owner, account) keeps a served generation ("replica") and possibly a building one;
    /// reads join on feed_state.replica so only the served generation is visible.
    /// </summary>
    public static class Replica
    {
        public static (long Generation, long? Building) Generations(ISqlTransaction tx, Scope s)
        {
            var rows = tx.Query("SELECT replica, building FROM feed_state WHERE server_user = $1 AND account = $2", s.ServerUser, s.Account);
            // With no feed_state row, generation 0 is reported, and Fold never folds into
            // generation 0.
            if (rows.Count == 0) return (0, null);
            return (rows[0].Long(0)!.Value, rows[0].Long(1));
        }

        // Begin one caught-up traversal. The returned tick is the barrier for
        // this traversal. Idempotent across restarts — a traversal that holds a
        // tick but has not caught up resumes rather than moving the barrier
        // forward.
        public static long BeginTraversal(ISqlTransaction tx, Scope s)
        {
            var rows = tx.Query("SELECT traversal_tick, caught_up FROM feed_state WHERE server_user = $1 AND account = $2", s.ServerUser, s.Account);
            // traversal_tick set and caught_up 0 means a traversal is still in progress, so its
            // barrier is returned as it is.
            if (rows.Count == 1 && rows[0].Long(0) != null && rows[0].Long(1) == 0) return rows[0].Long(0)!.Value;
            long tick = Ticks.Next(tx);
            tx.Execute(
                @"INSERT INTO feed_state (server_user, account, traversal_tick, caught_up) VALUES ($1, $2, $3, 0)
                ON CONFLICT (server_user, account) DO UPDATE SET traversal_tick = excluded.traversal_tick, caught_up = 0",
                s.ServerUser, s.Account, tick);
            return tick;
        }

        // Opens a generation for a full bootstrap: fresh content slots and reset
        // paging cursors, but the durable archive and acknowledgments survive — a
        // later event is never discarded merely because a traversal happens to read it.
        public static long StartBootstrap(ISqlTransaction tx, Scope s)
        {
            var (generation, building) = Generations(tx, s);
            // One past the larger of served and building, so a new generation never reuses an
            // older number; e.g. served 3, building 5 gives 6.
            long gen = Math.Max(generation, building ?? 0) + 1;
            tx.Execute(
                @"INSERT INTO feed_state (server_user, account, replica, building, received_cursor, caught_up, traversal_tick)
                VALUES ($1, $2, 0, $3, NULL, 0, NULL)
                ON CONFLICT (server_user, account) DO UPDATE SET building = excluded.building, received_cursor = NULL, caught_up = 0,
                    traversal_tick = NULL", s.ServerUser, s.Account, gen);
            // The open generation's unconsumed pages belonged to an older traversal;
            // applied pages may still parent a later failure, so they stay.
            tx.Execute("DELETE FROM feed_pages WHERE server_user = $1 AND account = $2 AND applied = 0", s.ServerUser, s.Account);
            // Clears any leftover rows carrying the new number before pages fill it.
            tx.Execute("DELETE FROM title_state WHERE server_user = $1 AND account = $2 AND replica = $3", s.ServerUser, s.Account, gen);
            tx.Execute("DELETE FROM title_ids WHERE server_user = $1 AND account = $2 AND replica = $3", s.ServerUser, s.Account, gen);
            return gen;
        }

        // Folds one stored feed page into its generation, in one transaction.
        // A page whose generation is neither served nor building is skipped; the
        // final page of the building generation makes it the served one and
        // drops the older generations.
        public static void Fold(ISqlTransaction tx, Scope s, long pageSeq, FeedPageBody page)
        {
            var flags = tx.Query("SELECT replica, traversal_tick, caught_up FROM feed_pages WHERE server_user = $1 AND account = $2 AND seq = $3",
                s.ServerUser, s.Account, pageSeq);
            // The page must already be stored; a missing seq is a caller error and throws.
            if (flags.Count == 0) throw new InvalidOperationException("no stored page " + pageSeq);
            long intoGen = flags[0].Long(0)!.Value;
            long pageTick = flags[0].Long(1)!.Value;
            bool closing = flags[0].Long(2) == 1;
            var (generation, building) = Generations(tx, s);
            // A traversal target superseded by a restart is discarded, not folded up.
            if (intoGen == 0 || (intoGen != generation && intoGen != building)) return;
            foreach (var change in page.Items)
            {
                if (change.Entity != "title") continue;
                // Title changes are expected to carry a MediaId; a null one throws.
                long mediaId = change.MediaId!.Value;
                // The ids are rebuilt from scratch for each change, so a delete or a change
                // without ids leaves the title with none.
                tx.Execute("DELETE FROM title_ids WHERE server_user = $1 AND account = $2 AND replica = $3 AND media_id = $4",
                    s.ServerUser, s.Account, intoGen, mediaId);
                if (change.Op == "delete")
                {
                    tx.Execute("DELETE FROM title_state WHERE server_user = $1 AND account = $2 AND replica = $3 AND entity_key = $4",
                        s.ServerUser, s.Account, intoGen, TitleKey(mediaId));
                }
                else
                {
                    string? mediaType = change.Media?.Type;
                    tx.Execute(
                        @"INSERT INTO title_state (server_user, account, replica, entity_key, media_id, media_type, state, seq)
                    VALUES ($1, $2, $3, $4, $5, $6, $7, $8)
                    ON CONFLICT (server_user, account, replica, entity_key) DO UPDATE SET media_id = excluded.media_id,
                        media_type = excluded.media_type, state = excluded.state, seq = excluded.seq",
                        s.ServerUser, s.Account, intoGen, TitleKey(mediaId), mediaId, mediaType,
                        System.Text.Encoding.UTF8.GetBytes(change.State.GetRawText()), change.Seq);
                    var ids = change.Media?.Ids;
                    if (ids != null && mediaType != null)
                    {
                        (string provider, string? value)[] available =
                        {
                            ("mp", ids.Mp.ToString(CultureInfo.InvariantCulture)),
                            ("tmdb", ids.Tmdb?.ToString(CultureInfo.InvariantCulture)),
                            ("imdb", ids.Imdb),
                            ("tvdb", ids.Tvdb?.ToString(CultureInfo.InvariantCulture)),
                        };
                        foreach (var (provider, value) in available)
                            if (!string.IsNullOrEmpty(value) && (provider != "mp" || ids.Mp > 0))
                                tx.Execute(
                                    "INSERT OR IGNORE INTO title_ids (server_user, account, replica, provider, value, media_type, media_id)\n                            VALUES ($1, $2, $3, $4, $5, $6, $7)",
                                    s.ServerUser, s.Account, intoGen, provider, value, mediaType, mediaId);
                    }
                }
            }
            // The building generation becomes the served snapshot only by adoption
            // of its FINAL page — never by a traversal boundary: losses issued
            // meanwhile land on the building generation and the next traversal
            // continues it, so a boundary must stay inside building state.
            if (!closing) return;
            if (intoGen == building)
            {
                // The served pointer and the deletion of the other generations happen in the same
                // transaction as the final page, so readers never see a mix of generations.
                tx.Execute("UPDATE feed_state SET replica = building, building = NULL, bootstrapped = 1 WHERE server_user = $1 AND account = $2", s.ServerUser, s.Account);
                tx.Execute("DELETE FROM title_state WHERE server_user = $1 AND account = $2 AND replica <> $3", s.ServerUser, s.Account, intoGen);
                tx.Execute("DELETE FROM title_ids WHERE server_user = $1 AND account = $2 AND replica <> $3", s.ServerUser, s.Account, intoGen);
            }
            // Advance the rebuild marker only as far as serving reflects it.
            tx.Execute("UPDATE feed_state SET covered_tick = MAX(covered_tick, $3) WHERE server_user = $1 AND account = $2", s.ServerUser, s.Account, pageTick);
            // An acknowledgment the replica now resolves is covered exactly now.
            tx.Execute(
                "DELETE FROM field_acks WHERE server_user = $1 AND account = $2\n                AND ack_tick < (SELECT covered_tick FROM feed_state WHERE server_user = $1 AND account = $2)",
                s.ServerUser, s.Account);
        }

        public static ReplicaTitle? Title(ISqlTransaction tx, Scope s, long mediaId)
        {
            var rows = tx.Query(
                @"SELECT t.media_id, t.media_type, t.state, t.seq FROM title_state t
                JOIN feed_state f ON f.server_user = t.server_user AND f.account = t.account AND f.replica = t.replica
                WHERE t.server_user = $1 AND t.account = $2 AND t.entity_key = $3",
                s.ServerUser, s.Account, TitleKey(mediaId));
            // Null also when the title exists only in a building generation, because the join
            // picks the served one.
            if (rows.Count == 0) return null;
            return new ReplicaTitle(rows[0].Long(0)!.Value, rows[0].Text(1)!, rows[0].Blob(2)!, rows[0].Long(3)!.Value);
        }

        // Ids are a closed set and the value is a bound parameter — nothing from
        // a caller or a grant is ever interpolated into SQL.
        public static IReadOnlyList<long> TitlesBy(ISqlTransaction tx, Scope s, string provider, string value, string mediaType)
        {
            var all = new List<long>();
            foreach (var r in tx.Query(
                @"SELECT i.media_id FROM title_ids i
                JOIN feed_state f ON f.server_user = i.server_user AND f.account = i.account AND f.replica = i.replica
                WHERE i.server_user = $1 AND i.account = $2 AND i.provider = $3 AND i.value = $4 AND i.media_type = $5
                ORDER BY i.media_id", s.ServerUser, s.Account, provider, value, mediaType))
            {
                all.Add(r.Long(0)!.Value);
            }
            return all;
        }

        public static IReadOnlyList<(string Provider, string Value)> IdsOf(ISqlTransaction tx, Scope s, long mediaId)
        {
            var all = new List<(string, string)>();
            foreach (var r in tx.Query(
                @"SELECT i.provider, i.value FROM title_ids i
                JOIN feed_state f ON f.server_user = i.server_user AND f.account = i.account AND f.replica = i.replica
                WHERE i.server_user = $1 AND i.account = $2 AND i.media_id = $3 AND i.provider <> 'mp' ORDER BY i.provider", s.ServerUser, s.Account, mediaId))
            {
                all.Add((r.Text(0)!, r.Text(1)!));
            }
            return all;
        }

        // Absent until this replica owner has all its information once. A former
        // owner's replica must not be served, even when its generation state still
        // happens to exist beside the new owner's rows.
        public static IReadOnlyList<(long MediaId, string MediaType)> All(ISqlTransaction tx, Scope s)
        {
            var all = new List<(long, string)>();
            foreach (var r in tx.Query(
                @"SELECT t.media_id, t.media_type FROM title_state t
                JOIN feed_state f ON f.server_user = t.server_user AND f.account = t.account AND f.replica = t.replica
                WHERE t.server_user = $1 AND t.account = $2 AND t.media_id IS NOT NULL ORDER BY t.media_id", s.ServerUser, s.Account))
            {
                all.Add((r.Long(0)!.Value, r.Text(1)!));
            }
            return all;
        }

        // The freshness marker: read_changes at or below it answers without
        // traversal. Moves only when serving may rebuild from that feed state.
        public static long CoveredTick(ISqlTransaction tx, Scope s)
        {
            var rows = tx.Query("SELECT covered_tick FROM feed_state WHERE server_user = $1 AND account = $2", s.ServerUser, s.Account);
            // No feed_state row reads as 0, so nothing counts as covered.
            return rows.Count == 0 ? 0L : rows[0].Long(0)!.Value;
        }

        private static string TitleKey(long mediaId)
        {
            // Invariant culture keeps the key free of culture-specific digits or separators.
            return "title:" + mediaId.ToString(CultureInfo.InvariantCulture);
        }
    }
}
