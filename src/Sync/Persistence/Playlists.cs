using System;
using System.Collections.Generic;
using IxviTix.Sync.Core;

namespace IxviTix.Sync.Persistence
{
    public sealed class PlaylistRecord
    {
        public string OwnerToken { get; set; } = "";
        public string? PlaylistId { get; set; }

        // The lifecycle: reserved before any record is read, attempted on the first outbound call, ready once the id is known.
        public string State { get; set; } = "";
        public string? Contents { get; set; }
        public long StaleGen { get; set; }
        public long FreshGen { get; set; }
        /// <summary>
        /// Stale only while a MarkStale has outrun the generation recorded by SetReady or
        /// SetContents, e.g. StaleGen 3 over FreshGen 2.
        /// </summary>
        public bool Stale => StaleGen > FreshGen;
    }

    // The single managed playlist per server user, with its maintenance state. Integer metadata: a change to the entire playlist is
    // a membership change every device deals with individually, so there is nothing shared to conflict.
    //
    // The existing playlist is never adopted. Once the id is known an id push writes it, and while the id could be
    // reserved without naming one the account record could be reverted from that id; so the identifier never leaves the
    // reservation, and no operation matches one against a playlist's contents. What is left is a leftover of IxviTix's
    // own service state: this id, and, once contents have been written, those entries and nothing else (a playlist the server
    // user owns is then restored wholesale). A reserved playlist is removed while it still holds its names and then erased.
    public static class Playlists
    {
        public const string Reserved = "reserved";
        public const string Attempted = "attempted";
        public const string Ready = "ready";
        public const string Review = "review";

        public static PlaylistRecord? Get(ISqlTransaction tx, string serverUser)
        {
            var rows = tx.Query(
                "SELECT owner_token, playlist_id, state, contents, stale_gen, fresh_gen FROM playlists WHERE server_user = $1", serverUser);
            // Owner token, state and both generations are read with a null-forgiving operator, so
            // a row is expected to carry all of them; the id and contents stay null until the
            // playlist is ready.
            return rows.Count == 0 ? null : new()
            {
                OwnerToken = rows[0].Text(0)!, PlaylistId = rows[0].Text(1), State = rows[0].Text(2)!, Contents = rows[0].Text(3),
                StaleGen = rows[0].Long(4)!.Value, FreshGen = rows[0].Long(5)!.Value
            };
        }

        // Created before any query that could answer for this user's playlist.
        public static void Reserve(ISqlTransaction tx, string serverUser, string ownerToken, DateTimeOffset now) => tx.Execute(
            "INSERT INTO playlists (server_user, owner_token, playlist_id, state, contents, updated_at) VALUES ($1, $2, NULL, $3, NULL, $4)\n                ON CONFLICT (server_user) DO NOTHING",
            serverUser, ownerToken, Reserved, Time.ToMs(now));

        // The first outbound call of a name. With the remote state undecided, a crash here means the owner is removed while the
        // names are still there; without it, the row would be dropped before it was ever recorded the playlist was attempted.
        public static bool MarkAttempted(ISqlTransaction tx, string serverUser, DateTimeOffset now) => tx.Execute(
            "UPDATE playlists SET state = $2, updated_at = $3 WHERE server_user = $1 AND state = $4", serverUser, Attempted, Time.ToMs(now),
            Reserved) == 1;

        // A create that failed before leaving the service is no remote state, so the name is removed again while still held.
        public static void Unattempt(ISqlTransaction tx, string serverUser, DateTimeOffset now) => tx.Execute(
            "UPDATE playlists SET state = $2, updated_at = $3 WHERE server_user = $1 AND state = $4", serverUser, Reserved,
            Time.ToMs(now), Attempted);

        // The freshest generation seen at the time the read began, and only after a successful (possibly empty) read.
        public static void SetReady(ISqlTransaction tx, string serverUser, string playlistId, string contents, long freshGen, DateTimeOffset now) =>
            tx.Execute(
            "UPDATE playlists SET playlist_id = $2, state = $3, contents = $4, fresh_gen = MAX(fresh_gen, $5), updated_at = $6 WHERE server_user = $1",
            serverUser, playlistId, Ready, contents, freshGen, Time.ToMs(now));

        public static void SetContents(ISqlTransaction tx, string serverUser, string contents, long freshGen, DateTimeOffset now) => tx.Execute(
            "UPDATE playlists SET contents = $2, fresh_gen = MAX(fresh_gen, $3), updated_at = $4 WHERE server_user = $1",
            serverUser, contents, freshGen, Time.ToMs(now));

        /// <summary>
        /// Bumping stale_gen above the last recorded fresh generation makes Stale true until a read
        /// started after this bump is recorded.
        /// </summary>
        public static void MarkStale(ISqlTransaction tx, string serverUser) =>
            tx.Execute("UPDATE playlists SET stale_gen = stale_gen + 1 WHERE server_user = $1", serverUser);

        /// <summary>
        /// Moves to review from any state, with no guard on the current one.
        /// </summary>
        public static void ToReview(ISqlTransaction tx, string serverUser, DateTimeOffset now) => tx.Execute(
            "UPDATE playlists SET state = $2, updated_at = $3 WHERE server_user = $1", serverUser, Review, Time.ToMs(now));

        /// <summary>
        /// Removes the row whatever its state, so the next Reserve starts the lifecycle over.
        /// </summary>
        public static void Reset(ISqlTransaction tx, string serverUser) => tx.Execute("DELETE FROM playlists WHERE server_user = $1", serverUser);
    }

    // Kept for the lifetime of the source link and swept by age at startup. Sidecar maintenance, no destination key.
    public static class PlayEvidence
    {
        // A stored play on a session with no owner evidence is keyless, so no Sync user read it, but it still carries a tick and
        // a read past the last action does not see it.
        public const long NoAccount = 0;

        /// <summary>
        /// Keyed by server user and session, so a second start for the same session is dropped and
        /// the first start's account and item stand.
        /// </summary>
        public static void Begin(ISqlTransaction tx, string serverUser, string sessionId, long account, string itemId, DateTimeOffset now) => tx.Execute(
            "INSERT INTO play_evidence (server_user, session_id, account, item_id, started_at) VALUES ($1, $2, $3, $4, $5)\n                ON CONFLICT (server_user, session_id) DO NOTHING",
            serverUser, sessionId, account, itemId, Time.ToMs(now));

        // A stop with no start set is recorded anyway, consumed and without owner evidence, so that any start that arrives after
        // it, on the push that delivered it or a later one, finds it consumed and is not stored.
        public static bool Close(ISqlTransaction tx, string serverUser, string sessionId, string itemId, DateTimeOffset now) => tx.Execute(
            "INSERT INTO play_evidence (server_user, session_id, account, item_id, started_at, evidence_tick) VALUES ($1, $2, $3, $4, $5, 0)\n                ON CONFLICT (server_user, session_id) DO NOTHING",
            serverUser, sessionId, NoAccount, itemId, Time.ToMs(now)) == 1;

        // The result of consuming a stop.
        public static StopEvidence Consume(ISqlTransaction tx, string serverUser, string sessionId, long? linkedAccount)
        {
            var row = tx.Query(
                "SELECT account, evidence_tick FROM play_evidence WHERE server_user = $1 AND session_id = $2", serverUser, sessionId);
            // No row means no start or stop was ever stored for this session.
            if (row.Count == 0) return StopEvidence.NoStart;
            if (!row[0].IsNull(1)) return StopEvidence.AlreadyConsumed;
            // Evidence only counts when the caller's linked account is the one the start was
            // stored with; a null linked account is never eligible.
            var eligible = linkedAccount is { } a && row[0].Long(0) == a;
            // The IS NULL guard keeps a concurrent consumer from overwriting a tick; an ineligible
            // stop still gets 0 so it reads as consumed.
            tx.Execute(
                "UPDATE play_evidence SET evidence_tick = $3 WHERE server_user = $1 AND session_id = $2 AND evidence_tick IS NULL",
                serverUser, sessionId, eligible ? Ticks.Next(tx) : 0);
            return eligible ? StopEvidence.Evidence : StopEvidence.Ineligible;
        }

        // The Sync user the start was read for, null when the item was seen in no user's rating list or the stop was recorded
        // out of order, and nothing when no start has been stored at all.
        public static long? OwnerOf(ISqlTransaction tx, string serverUser, string sessionId)
        {
            var row = tx.Query("SELECT account FROM play_evidence WHERE server_user = $1 AND session_id = $2", serverUser, sessionId);
            // Null both when no row exists and when the stored account column is null, so callers
            // cannot tell those apart from the result.
            return row.Count == 0 ? null : row[0].Long(0);
        }

        // Every item that gained evidence after a password's tick, the settled counts a move from the record gathers from.
        public static IReadOnlyList<string> After(ISqlTransaction tx, Scope s, long afterTick)
        {
            // Distinct and ordered by item id, so an item with several sessions appears once and
            // in a stable order; tick 0 rows never pass a non-negative afterTick.
            var items = new List<string>();
            foreach (var r in tx.Query(
                "SELECT DISTINCT item_id FROM play_evidence WHERE server_user = $1 AND account = $2 AND evidence_tick > $3\n                ORDER BY item_id",
                s.ServerUser, s.Account, afterTick))
            {
                items.Add(r.Text(0)!);
            }
            return items;
        }
    }

    public sealed class TitleLookup
    {
        public TitleLookup(string reference, TitleLookupState state, long? mpId, string mediaType, string idsJson, DateTimeOffset checkedAt)
        {
            Ref = reference; State = state; MpId = mpId; MediaType = mediaType; IdsJson = idsJson; CheckedAt = checkedAt;
        }
        public string Ref { get; }
        public TitleLookupState State { get; }
        public long? MpId { get; }
        public string MediaType { get; }
        public string IdsJson { get; }
        public DateTimeOffset CheckedAt { get; }
    }
}
