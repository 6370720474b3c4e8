using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using IxviTix.Sync.Core;

namespace IxviTix.Sync.Persistence
{
    // The identity caches and the episode index. Method calls and JSON arrays are outside the key contract, under the ban on
    // key-relevant indexes. TMDB ids are kept as text, because no format bounds them (principle, see `key`).
    public static class Identity
    {
        // A found title is revalidated once a day at most; one that does not resolve, after an hour, because coverage changes.
        public static readonly TimeSpan KnownFor = TimeSpan.FromHours(24);
        public static readonly TimeSpan UnknownFor = TimeSpan.FromHours(1);

        public static void PutLookup(ISqlTransaction tx, TitleLookup l)
        {
            // Only these two media types are cached, which keeps the type-prefixed key to the two
            // namespaces the lookup reads.
            if (l.MediaType != "movie" && l.MediaType != "show")
                throw new ArgumentException("a lookup is cached for a movie or a show");
            tx.Execute(
                "INSERT INTO title_lookup (ref, state, mp_id, media_type, ids, checked_at) VALUES ($1, $2, $3, $4, $5, $6)\n                ON CONFLICT (ref) DO UPDATE SET state = excluded.state, mp_id = excluded.mp_id, media_type = excluded.media_type,\n                    ids = excluded.ids, checked_at = excluded.checked_at",
                Key(l.MediaType, l.Ref), l.State.ToString(), l.MpId, l.MediaType, l.IdsJson, Time.ToMs(l.CheckedAt));
        }

        public static TitleLookup? Lookup(ISqlTransaction tx, string mediaType, string reference, DateTimeOffset now)
        {
            var rows = tx.Query(
                "SELECT state, mp_id, media_type, ids, checked_at FROM title_lookup WHERE ref = $1", Key(mediaType, reference));
            // A row whose stored media type differs is treated as absent rather than returned
            // under the wrong type.
            if (rows.Count == 0 || rows[0].Text(2) != mediaType) return null;
            var r = rows[0];
            var hit = new TitleLookup(reference, (TitleLookupState)Enum.Parse(typeof(TitleLookupState), r.Text(0)!), r.Long(1), r.Text(2)!, r.Text(3)!,
                Time.FromMs(r.Long(4)!.Value));
            // Found entries live 24 hours, others one hour, e.g. a miss checked at 10:00 is asked
            // again from 11:00; an expired entry reads as null but is kept until PutLookup
            // overwrites it.
            var ttl = hit.State == TitleLookupState.Known ? KnownFor : UnknownFor;
            return now - hit.CheckedAt < ttl ? hit : null;
        }

        // The cache is keyed by what the ref names and by what it is, never by the ref alone: the reference namespace is
        // IxviTix's own, so an id named in a movie is not thereby an id of a show, and the same reference
        // could otherwise answer for both.
        private static string Key(string mediaType, string reference) => mediaType + " " + reference;

        // The index of one show's episodes, replaced as a whole, never merged with an older one.
        public static void PutIndex(ISqlTransaction tx, long showMpId, IReadOnlyList<MpEpisode> episodes, string? stamp, DateTimeOffset builtAt)
        {
            // Deleting first makes the index a replacement: an episode missing from the new list
            // does not survive from an older build.
            tx.Execute("DELETE FROM episode_index WHERE show_mp_id = $1", showMpId);
            foreach (var e in episodes)
            {
                // Throwing inside the transaction after the delete relies on the caller rolling
                // back, or the old index is gone with no new one.
                if (e.MpId <= 0) throw new ArgumentException("an indexed episode needs its IxviTix id");
                tx.Execute(
                    "INSERT INTO episode_index (show_mp_id, episode_mp_id, tvdb, tmdb, season, number) VALUES ($1, $2, $3, $4, $5, $6)",
                    showMpId, e.MpId, Id(e.Ids.Tvdb), Id(e.Ids.Tmdb), (long)e.Season, (long)e.Number);
            }
            // Marking complete only after every episode row is written means a partial build is
            // never read as complete within this transaction.
            tx.Execute(
                "INSERT INTO index_state (show_mp_id, complete, stamp, built_at) VALUES ($1, 1, $2, $3)\n                ON CONFLICT (show_mp_id) DO UPDATE SET complete = 1, stamp = excluded.stamp, built_at = excluded.built_at",
                showMpId, stamp, Time.ToMs(builtAt));
        }

        public static void InvalidateIndex(ISqlTransaction tx, long showMpId) =>
            tx.Execute("UPDATE index_state SET complete = 0 WHERE show_mp_id = $1", showMpId);

        // Invalidates a recorded index only if it carries a stamp other than the one given: an episode the source
        // scheme matched to no remote item reports the recorded index stale, but where the stamp still covers the show, the
        // stamp keeps authority and the rereading build will not rebuild over the same stamp; the index is dropped instead of
        // being left unprovable for a day.
        public static bool InvalidateUnlessStamp(ISqlTransaction tx, long showMpId, string stamp) =>
            tx.Execute(
                "UPDATE index_state SET complete = 0 WHERE show_mp_id = $1 AND complete = 1 AND (stamp IS NULL OR stamp <> $2)",
                showMpId, stamp) == 1;

        // Null when there is no index, when it is incomplete or older than a day, or when its stamp differs from the one given;
        // the compare touches rows of the show being found only.
        public static IReadOnlyList<MpEpisode>? Index(ISqlTransaction tx, long showMpId, DateTimeOffset now, string? stamp = null,
            TimeSpan? maxAge = null)
        {
            var state = tx.Query("SELECT complete, stamp, built_at FROM index_state WHERE show_mp_id = $1", showMpId);
            // Age is compared with >=, so an index exactly IndexFor old (24 hours by default) is
            // already expired; with no stamp given the stored stamp is not compared.
            if (state.Count == 0 || state[0].Long(0) != 1 || now - Time.FromMs(state[0].Long(2)!.Value) >= (maxAge ?? IndexFor)
                || stamp != null && !string.Equals(stamp, state[0].Text(1), StringComparison.Ordinal)) return null;
            var list = new List<MpEpisode>();
            foreach (var r in tx.Query(
                "SELECT episode_mp_id, tvdb, tmdb, season, number FROM episode_index WHERE show_mp_id = $1 ORDER BY season, number, episode_mp_id",
                showMpId))
            {
                // Season and number are stored as long and narrowed to int here; tvdb and tmdb
                // come back from text through invariant parsing.
                list.Add(new((int)r.Long(3)!.Value, (int)r.Long(4)!.Value,
                    new(Parse(r.Text(1)), Parse(r.Text(2)), null), r.Long(0)!.Value));
            }
            return list;
        }

        // An index older than this is fetched again before a witness is accepted against it: a cached season stays fresh for a
        // day, so a try that gets past source resolution into the catalogue still has an answer cheaply.
        public static readonly TimeSpan IndexFor = TimeSpan.FromHours(24);

        // A show's constant work. A traversal keeps its epoch and its rows between passes of the idle run.
        public static readonly TimeSpan TraversalFor = TimeSpan.FromHours(24);

        // The traversal and its rows, or null when there is none or its epoch has elapsed.
        public static (long StructureEpoch, string? Cursor, DateTimeOffset Age)? Traversal(ISqlTransaction tx, Scope s, long show, DateTimeOffset now)
        {
            var rows = tx.Query(
                "SELECT epoch, cursor, started_at FROM index_traversal WHERE server_user = $1 AND account = $2 AND show_mp_id = $3",
                s.ServerUser, s.Account, show);
            if (rows.Count == 0) return null;
            var at = Time.FromMs(rows[0].Long(2)!.Value);
            // The epoch is measured from started_at, which later pages never overwrite, so a
            // traversal expires 24 hours after its first page however far it got.
            return now - at < TraversalFor ? (rows[0].Long(0)!.Value, rows[0].Text(1), at) : null;
        }

        // Saves one page of a traversal, whose rows and position go together or not at all.
        public static void SaveTraversalPage(ISqlTransaction tx, Scope s, long show, long epoch, string? cursor, DateTimeOffset startedAt,
            IReadOnlyList<MpEpisode> episodes)
        {
            // INSERT OR REPLACE lets a page that is saved again overwrite its own rows instead of
            // failing on duplicates.
            foreach (var e in episodes)
                tx.Execute(
                    "INSERT OR REPLACE INTO index_traversal_episodes (server_user, account, show_mp_id, episode_mp_id, tvdb, tmdb, season, number)\n                    VALUES ($1, $2, $3, $4, $5, $6, $7, $8)",
                    s.ServerUser, s.Account, show, e.MpId, Id(e.Ids.Tvdb), Id(e.Ids.Tmdb), (long)e.Season, (long)e.Number);
            // On conflict only epoch and cursor move; started_at keeps the first page's time,
            // which is what Traversal ages against.
            tx.Execute(
                "INSERT INTO index_traversal (server_user, account, show_mp_id, epoch, cursor, started_at) VALUES ($1, $2, $3, $4, $5, $6)\n                ON CONFLICT (server_user, account, show_mp_id) DO UPDATE SET epoch = excluded.epoch, cursor = excluded.cursor",
                s.ServerUser, s.Account, show, epoch, cursor, Time.ToMs(startedAt));
        }

        public static IReadOnlyList<MpEpisode> TraversalEpisodes(ISqlTransaction tx, Scope s, long show)
        {
            var list = new List<MpEpisode>();
            foreach (var r in tx.Query(
                "SELECT episode_mp_id, tvdb, tmdb, season, number FROM index_traversal_episodes\n                WHERE server_user = $1 AND account = $2 AND show_mp_id = $3 ORDER BY season, number, episode_mp_id",
                s.ServerUser, s.Account, show))
                list.Add(new((int)r.Long(3)!.Value, (int)r.Long(4)!.Value,
                    new(Parse(r.Text(1)), Parse(r.Text(2)), null), r.Long(0)!.Value));
            return list;
        }

        public static void DropTraversal(ISqlTransaction tx, Scope s, long show)
        {
            // Both tables are cleared together so no orphaned episode rows outlive the traversal
            // that gathered them.
            tx.Execute("DELETE FROM index_traversal WHERE server_user = $1 AND account = $2 AND show_mp_id = $3", s.ServerUser, s.Account, show);
            tx.Execute("DELETE FROM index_traversal_episodes WHERE server_user = $1 AND account = $2 AND show_mp_id = $3",
                s.ServerUser, s.Account, show);
        }

        static string? Id(long? v) => v?.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Throws on text that is not a whole number, so stored ids must have come through Id.
        /// </summary>
        static long? Parse(string? v) => v is null ? null : long.Parse(v, CultureInfo.InvariantCulture);
    }

    public sealed class ServerItemRecord
    {
        public string ItemId { get; set; } = "";
        public string Kind { get; set; } = "";
        public Sync.Core.ProviderIds Ids { get; set; } = new(null, null, null);
        public string? SeriesItemId { get; set; }
        public Sync.Core.ProviderIds SeriesIds { get; set; } = new(null, null, null);
        public int? Season { get; set; }
        public int? Number { get; set; }
        public int? NumberEnd { get; set; }
    }

    // The queryable directory of a source's server items. Rows are replaced as a whole, never merged: the
    // provider fields and the structure of one item do not belong together with the recording of another. Ids are kept as text,
    // since no format bounds them (principle, see `key`), while an episode's fields decide which command applies and have to
    // compare as numbers. Maintained from source events, added only (ItemAdded), and from scans handling as authoritative;
    // never written from an outbound call.
    public static class ServerItems
    {
        const string Select =
            "SELECT item_id, kind, tmdb, tvdb, imdb, series_item, series_tmdb, series_tvdb, series_imdb, season, number, number_end FROM server_items";

        public static void Put(ISqlTransaction tx, ServerItemRecord r, DateTimeOffset seen) => tx.Execute(
            "INSERT INTO server_items (item_id, kind, tmdb, tvdb, imdb, series_item, series_tmdb, series_tvdb, series_imdb, season, number, number_end, last_seen)\n                VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13)\n                ON CONFLICT (item_id) DO UPDATE SET kind = excluded.kind, tmdb = excluded.tmdb, tvdb = excluded.tvdb, imdb = excluded.imdb,\n                    series_item = excluded.series_item, series_tmdb = excluded.series_tmdb, series_tvdb = excluded.series_tvdb,\n                    series_imdb = excluded.series_imdb, season = excluded.season, number = excluded.number, number_end = excluded.number_end,\n                    last_seen = excluded.last_seen",
            r.ItemId, r.Kind,
            Id(r.Ids.Tmdb), Id(r.Ids.Tvdb), r.Ids.Imdb, r.SeriesItemId, Id(r.SeriesIds.Tmdb), Id(r.SeriesIds.Tvdb), r.SeriesIds.Imdb,
            (long?)r.Season,
            (long?)r.Number, (long?)r.NumberEnd,
            Time.ToMs(seen));

        // Whether the item was recorded before, read inside the same transaction as the write it travels with, for the events
        // that ask, so that an item another server already put does not read as one that just appeared here.
        public static bool PutIsNew(ISqlTransaction tx, ServerItemRecord r, DateTimeOffset seen)
        {
            // Reading before the write, in the same transaction, is what makes the answer refer to
            // the state before this put.
            var isNew = Get(tx, r.ItemId) is null;
            Put(tx, r, seen);
            return isNew;
        }

        public static ServerItemRecord? Get(ISqlTransaction tx, string itemId)
        {
            var rows = tx.Query(Select + " WHERE item_id = $1", itemId);
            return rows.Count == 0 ? null : Read(rows[0]);
        }

        // The items one provider id names. The provider is a fixed name checked here, never free text in the SQL; `value` is the
        // provider's own format and is compared as text.
        public static IReadOnlyList<ServerItemRecord> By(ISqlTransaction tx, string kind, string provider, string value)
        {
            // The provider name is concatenated into the SQL, so this check against three fixed
            // column names is what keeps other text out of the statement.
            if (provider != "tmdb" && provider != "tvdb" &&
                provider != "imdb") throw new ArgumentException("unknown provider " + provider);
            var rows = tx.Query(Select + " WHERE kind = $1 AND " + provider + " = $2 ORDER BY item_id", kind, value);
            var result = new List<ServerItemRecord>();
            foreach (var r in rows) result.Add(Read(r));
            return result;
        }

        // The episode items of a series the source knows: regular episodes only, mirroring the source scheme's
        // own filter, in a fixed order. Display names and locations stay out of the table.
        public static IReadOnlyList<ServerItemRecord> EpisodesOf(ISqlTransaction tx, string seriesItemId)
        {
            var rows = tx.Query(Select + " WHERE series_item = $1 AND kind = 'episode' ORDER BY item_id", seriesItemId);
            var result = new List<ServerItemRecord>();
            foreach (var r in rows) result.Add(Read(r));
            return result;
        }

        // Drops the items a full enumeration did not see from the time it began on, and only once it has run through completely:
        // a failed or partial enumeration proves nothing about the absence it found, so removal is per item by time,
        // never a wipe of the directory. Returns the rows removed.
        public static int ForgetUnseenSince(ISqlTransaction tx, DateTimeOffset enumerationStarted) =>
            tx.Execute("DELETE FROM server_items WHERE last_seen < $1", Time.ToMs(enumerationStarted));

        static ServerItemRecord Read(SqlRow r) => new()
        {
            ItemId = r.Text(0)!,
            Kind = r.Text(1)!,
            Ids = new(Parse(r.Text(3)), Parse(r.Text(2)), r.Text(4)),
            SeriesItemId = r.Text(5),
            SeriesIds = new(Parse(r.Text(7)), Parse(r.Text(6)), r.Text(8)),
            Season = r.Long(9) is { } season ? (int)season : null,
            Number = r.Long(10) is { } number ? (int)number : null,
            NumberEnd = r.Long(11) is { } numberEnd ? (int)numberEnd : null,
        };

        static string? Id(long? v) => v?.ToString(System.Globalization.CultureInfo.InvariantCulture);
        static long? Parse(string? v) => v is null ? null : long.Parse(v, System.Globalization.CultureInfo.InvariantCulture);
    }
}
