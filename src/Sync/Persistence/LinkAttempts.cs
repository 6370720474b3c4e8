using System;
using System.Collections.Generic;
using IxviTix.Sync.Api;

namespace IxviTix.Sync.Persistence
{
    /// <summary>
    /// Phase holds one of the LinkAttempts constants; the nullable credential fields stay empty
    /// until an approval writes them.
    /// </summary>
    public sealed class LinkAttemptRecord
    {
        public string Id { get; set; } = "";
        public string ServerUser { get; set; } = "";
        public string Phase { get; set; } = "";
        public long? Account { get; set; }
        public long? Family { get; set; }
        public string? AccessToken { get; set; }
        public DateTimeOffset? AccessExpiresAt { get; set; }
        public string? RefreshToken { get; set; }
        public string? Scope { get; set; }
        public string? Username { get; set; }
        public string? Failure { get; set; }
        public DateTimeOffset CreatedAt { get; set; }

        // A row whose phase says "gone" may still hold tokens we owe an upstream delete for.
        public bool HoldsTokens => !string.IsNullOrEmpty(AccessToken) || !string.IsNullOrEmpty(RefreshToken);
    }

    /// <summary>
    /// Live phases are polling, approved and claimed; every query that means "live" lists exactly
    /// these three.
    /// </summary>
    public static class LinkAttempts
    {
        public const string Polling = "polling";
        public const string Approved = "approved";
        public const string Claimed = "claimed";
        public const string Done = "done";
        public const string Failed = "failed";
        public const string Cancelled = "cancelled";
        public const string Revoked = "revoked";

        private const string Select = "SELECT id, server_user, phase, account, family, access_token, access_expires, refresh_token, scope, username, failure, created_at FROM link_attempts";

        // Cancels every live attempt of this owner and records a fresh polling one.
        public static string Begin(ISqlTransaction tx, string serverUser, DateTimeOffset now)
        {
            // Cancelling first, in the same transaction, leaves at most one live attempt per owner
            // once Begin commits.
            CancelLive(tx, serverUser, now);
            // The "N" format gives 32 hex digits with no hyphens.
            string id = Guid.NewGuid().ToString("N");
            tx.Execute("INSERT INTO link_attempts (id, server_user, phase, created_at, updated_at) VALUES ($1, $2, $3, $4, $4)",
                id, serverUser, Polling, Time.ToMs(now));
            return id;
        }

        // Returns how many live attempts there were.
        public static int CancelLive(ISqlTransaction tx, string serverUser, DateTimeOffset now)
        {
            // Execute's row count is the return value, so 0 means nothing was live.
            return tx.Execute(
                "UPDATE link_attempts SET phase = $2, updated_at = $3 WHERE server_user = $1 AND phase IN ($4, $5, $6)",
                serverUser, Cancelled, Time.ToMs(now), Polling, Approved, Claimed);
        }

        public static LinkAttemptRecord? Get(ISqlTransaction tx, string id)
        {
            var rows = tx.Query(Select + " WHERE id = $1", id);
            return rows.Count == 0 ? null : Read(rows[0]);
        }

        public static LinkAttemptRecord? Latest(ISqlTransaction tx, string serverUser)
        {
            // rowid breaks ties between attempts created in the same millisecond, so the later
            // insert wins.
            var rows = tx.Query(Select + " WHERE server_user = $1 ORDER BY created_at DESC, rowid DESC LIMIT 1", serverUser);
            return rows.Count == 0 ? null : Read(rows[0]);
        }

        // Attempts that still owe something, oldest first.
        // A release that never reached upstream leaves tokens behind no matter
        // how the attempt ended: cancel/fail keep them in the same row so
        // a later startup still finds somebody who can clean up.
        public static IReadOnlyList<LinkAttemptRecord> Unfinished(ISqlTransaction tx, string serverUser)
        {
            var all = new List<LinkAttemptRecord>();
            // Rows with an empty-string token are treated like rows with a null one.
            foreach (var r in tx.Query(Select + @" WHERE server_user = $1 AND (phase IN ($2, $3, $4)
                OR (phase IN ($5, $6) AND (COALESCE(access_token, '') <> '' OR COALESCE(refresh_token, '') <> ''))) ORDER BY created_at, rowid", serverUser, Polling, Approved, Claimed, Cancelled, Failed))
            {
                all.Add(Read(r));
            }
            return all;
        }

        // First approval wins (`WHERE phase = polling`).
        public static bool Approve(ISqlTransaction tx, string id, ConnectionRecord creds, DateTimeOffset now)
        {
            // The phase guard makes a second approval, or an approval after cancel or fail, update
            // no row and return false.
            return tx.Execute(
                @"UPDATE link_attempts SET phase = $3, account = $4, family = $5, access_token = $6, access_expires = $7, refresh_token = $8,
                scope = $9, username = $10, updated_at = $11 WHERE id = $1 AND phase = $2",
                id, Polling, Approved, creds.Account, creds.Family, creds.AccessToken, Time.ToMs(creds.AccessExpiresAt),
                creds.RefreshToken, creds.Scope, creds.Username, Time.ToMs(now)) == 1;
        }

        // One expected phase: approved->claimed is the edge holds the claim atomically;
        // claimed->done is its completion.
        public static bool Move(ISqlTransaction tx, string id, string from, string to, DateTimeOffset now)
        {
            // Returns false when the row is not in the from phase, so two callers racing the same
            // edge cannot both win.
            return tx.Execute("UPDATE link_attempts SET phase = $3, updated_at = $4 WHERE id = $1 AND phase = $2",
                id, from, to, Time.ToMs(now)) == 1;
        }

        public static bool Fail(ISqlTransaction tx, string id, string reason, DateTimeOffset now)
        {
            // A row already done, cancelled, revoked or failed is not touched, and its failure
            // text stays as it was.
            return tx.Execute("UPDATE link_attempts SET phase = $2, failure = $3, updated_at = $4 WHERE id = $1 AND phase IN ($5, $6, $7)",
                id, Failed, reason, Time.ToMs(now), Polling, Approved, Claimed) == 1;
        }

        // Remote revocation: the tokens are dead and are cleared. A failed row
        // keeps its phase; any other row, live or cancelled, becomes revoked.
        public static void ToRevoked(ISqlTransaction tx, string id, DateTimeOffset now)
        {
            // No phase guard here: the tokens are cleared whatever phase the row is in.
            tx.Execute("UPDATE link_attempts SET phase = CASE WHEN phase = $3 THEN phase ELSE $2 END, access_token = NULL, refresh_token = NULL, updated_at = $4 WHERE id = $1",
                id, Revoked, Failed, Time.ToMs(now));
        }

        // An approve's upstream work can race a cancel that finished first:
        // the row is no longer live, and the caller must persist nothing.
        public static bool IsCurrentLive(ISqlTransaction tx, string serverUser, string id)
        {
            return tx.Query("SELECT 1 FROM link_attempts WHERE id = $1 AND server_user = $2 AND phase IN ($3, $4, $5)",
                id, serverUser, Polling, Approved, Claimed).Count == 1;
        }

        public static ConnectionRecord Credentials(LinkAttemptRecord a)
        {
            // Absent fields become 0, empty strings or MinValue, so this is only meaningful for a
            // row an approval has filled.
            return new ConnectionRecord
            {
                State = ConnectionState.Linked,
                Account = a.Account ?? 0,
                Family = a.Family ?? 0,
                AccessToken = a.AccessToken ?? "",
                AccessExpiresAt = a.AccessExpiresAt ?? DateTimeOffset.MinValue,
                RefreshToken = a.RefreshToken ?? "",
                Scope = a.Scope ?? "",
                Username = a.Username ?? "",
            };
        }

        private static LinkAttemptRecord Read(SqlRow r)
        {
            return new LinkAttemptRecord
            {
                Id = r.Text(0)!,
                ServerUser = r.Text(1)!,
                Phase = r.Text(2)!,
                Account = r.Long(3),
                Family = r.Long(4),
                AccessToken = r.Text(5),
                AccessExpiresAt = r.Long(6) is long expiresMs ? Time.FromMs(expiresMs) : null,
                RefreshToken = r.Text(7),
                Scope = r.Text(8),
                Username = r.Text(9),
                Failure = r.Text(10),
                CreatedAt = Time.FromMs(r.Long(11)!.Value),
            };
        }
    }
}
