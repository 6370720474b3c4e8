/*
 * Keeps a durable queue of upstream token releases owed per server user. Add writes one row per
 * owed pair inside the caller's transaction and skips pairs with neither token. Of returns the
 * rows oldest first. The caller then flips ClaimReleased, reschedules a failed try with Retry, or
 * deletes the row with Complete once the release is done.
 */
using System;
using System.Collections.Generic;
using IxviTix.Sync.Api;

namespace IxviTix.Sync.Persistence
{
    public sealed class ReleaseObligation
    {
        public string Id { get; set; } = "";
        public string ServerUser { get; set; } = "";
        public long? Family { get; set; }
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
        public string Reason { get; set; } = "";
        public bool ClaimReleased { get; set; }
        public int Attempts { get; set; }
        public DateTimeOffset NextAt { get; set; }
    }

    // Durable upstream release owed for a token pair that must stop working.
    public static class ReleaseObligations
    {
        // Recorded in the same transaction that stops the tokens working locally.
        public static void Add(ISqlTransaction tx, string serverUser, long? family, string? accessToken, string? refreshToken,
            string reason, DateTimeOffset now)
        {
            // A pair with both tokens null or empty owes nothing upstream, so no row is written.
            if (string.IsNullOrEmpty(accessToken) && string.IsNullOrEmpty(refreshToken)) return;
            // next_at and created_at both take now, so a new obligation is due at once.
            tx.Execute(
                @"INSERT INTO release_obligations (id, server_user, family, access_token, refresh_token, reason, next_at, created_at)
                VALUES ($1, $2, $3, $4, $5, $6, $7, $7)",
                Guid.NewGuid().ToString("N"), serverUser, family, accessToken, refreshToken, reason, Time.ToMs(now));
        }

        // The conceded pair is whatever we stored as the epoch's credentials.
        public static void AddFor(ISqlTransaction tx, string serverUser, ConnectionRecord prev,
            string reason, DateTimeOffset now)
        {
            Add(tx, serverUser, prev.Family, prev.AccessToken, prev.RefreshToken, reason, now);
        }

        public static IReadOnlyList<ReleaseObligation> Of(ISqlTransaction tx, string serverUser)
        {
            var all = new List<ReleaseObligation>();
            // Ties on created_at fall back to rowid, which keeps insertion order among rows with
            // the same creation time.
            foreach (var r in tx.Query(
                @"SELECT id, server_user, family, access_token, refresh_token, reason, claim_released, attempts, next_at
                FROM release_obligations WHERE server_user = $1 ORDER BY created_at, rowid", serverUser))
            {
                all.Add(new ReleaseObligation
                {
                    Id = r.Text(0)!,
                    ServerUser = r.Text(1)!,
                    Family = r.Long(2),
                    AccessToken = r.Text(3),
                    RefreshToken = r.Text(4),
                    Reason = r.Text(5)!,
                    ClaimReleased = r.Long(6) == 1,
                    Attempts = (int)r.Long(7)!.Value,
                    NextAt = Time.FromMs(r.Long(8)!.Value),
                });
            }
            return all;
        }

        public static void MarkClaimReleased(ISqlTransaction tx, string id)
        {
            tx.Execute("UPDATE release_obligations SET claim_released = 1 WHERE id = $1", id);
        }

        public static void Retry(ISqlTransaction tx, string id, DateTimeOffset nextAt)
        {
            // Each retry increments attempts and replaces next_at, with the delay chosen by the
            // caller.
            tx.Execute("UPDATE release_obligations SET attempts = attempts + 1, next_at = $2 WHERE id = $1", id, Time.ToMs(nextAt));
        }

        public static void Complete(ISqlTransaction tx, string id)
        {
            // Deleting the row ends the obligation, so Of no longer returns it.
            tx.Execute("DELETE FROM release_obligations WHERE id = $1", id);
        }
    }
}
