using System;
using System.Text.Json;
using IxviTix.Sync.Api;
using IxviTix.Sync.Core;

namespace IxviTix.Sync.Persistence
{
    public sealed class LinkResult
    {
        public LinkResult(long generation, bool accountChanged, int retiredRequests)
        {
            Generation = generation;
            AccountChanged = accountChanged;
            RetiredRequests = retiredRequests;
        }
        public long Generation { get; }
        public bool AccountChanged { get; }
        public int RetiredRequests { get; }
    }

    public static class LinkTransition
    {
        /// <summary>Sign-in or indirect recovery. The same account over a dead grant is the same
        /// tree: the caches stay, the history stays valid. A different account is a different MP-ID
        /// universe, so the release ends every open promise (plus the snapshots of the state it
        /// supported: acks, title and feed caches) and frees the identities whose pages reference
        /// them. The generation and the row change in the same transaction.</summary>
        public static LinkResult Apply(ISqlTransaction tx, string serverUser, ConnectionRecord next, DateTimeOffset now)
        {
            var previous = SqlConnectionStore.Load(tx, serverUser);
            // Generation starts at 1 on the first link and goes up by one on every link, even when
            // the account is unchanged. Example: stored 4 becomes 5, and every save still holding
            // 4 is then refused.
            var generation = (previous?.Generation ?? 0) + 1;
            // A first link (no previous row) never counts as an account change, so nothing is
            // deleted or retired.
            var accountChanged = previous != null && previous.Account != next.Account;
            var retired = 0;
            if (accountChanged)
            {
                var old = previous!.Account;
                // Only rows tagged with the old account are deleted. Rows of the new account, if
                // any remain from an earlier link, are kept as they are.
                foreach (var t in new[] { "feed_state", "feed_pages", "title_state", "title_ids", "field_acks",
                    "field_snapshots", "index_traversal", "index_traversal_episodes", "apply_dirty", "apply_sweep",
                    "target_exports", "pending_applications", "field_baselines", "item_keys", "mappings" })
                    tx.Execute($"DELETE FROM {t} WHERE server_user = $1 AND account = $2", serverUser, old);
                // Retiring runs after the deletes and inside the same transaction, so a failure
                // leaves neither half applied.
                retired = RetireOutbound(tx, serverUser, old, now, "account_changed");
            }
            // Upsert on server_user: each server user has at most one connection row, and a relink
            // overwrites every column of it.
            tx.Execute(@"INSERT INTO connections (server_user, account, family, generation, state, access_token, access_expires, refresh_token, scope, username)
                VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10)
                ON CONFLICT (server_user) DO UPDATE SET account = excluded.account, family = excluded.family, generation = excluded.generation,
                    state = excluded.state, access_token = excluded.access_token, access_expires = excluded.access_expires,
                    refresh_token = excluded.refresh_token, scope = excluded.scope, username = excluded.username",
                serverUser, next.Account, next.Family, generation, next.State.ToString(), next.AccessToken,
                Time.ToMs(next.AccessExpiresAt), next.RefreshToken, next.Scope, next.Username);
            // Written back so the caller's record carries the new generation and its later saves
            // can match the row.
            next.Generation = generation;
            return new LinkResult(generation, accountChanged, retired);
        }

        /// <summary>The user is signed out: the grant is discarded, nothing may leave, and the open
        /// outbox entries end as not-sent (datos.md §7; relink or indirect are the two ways out).</summary>
        public static int Unlink(ISqlTransaction tx, string serverUser, DateTimeOffset now)
        {
            var previous = SqlConnectionStore.Load(tx, serverUser);
            // Unlinking a user who was never linked changes nothing and reports zero.
            if (previous == null) return 0;
            var n = RetireOutbound(tx, serverUser, previous.Account, now, "unlinked");
            // Account and generation are kept, so a relink to the same account still counts as the
            // same account and its generation keeps climbing.
            tx.Execute(@"UPDATE connections SET state = $2, access_token = '', refresh_token = '' WHERE server_user = $1",
                serverUser, ConnectionState.Unlinked.ToString());
            return n;
        }

        private static int RetireOutbound(ISqlTransaction tx, string serverUser, long account, DateTimeOffset now, string reason)
        {
            // The server has no promise for these requests: each one ends locally as not sent, with
            // the reason recorded for whoever looks. Nothing was sent, so nothing is lost remotely.
            var n = tx.Execute(@"UPDATE outbox SET state = $3, last_outcome = $4 WHERE server_user = $1 AND account = $2 AND state = $5",
                serverUser, account, "retired", OutcomeJson("retired", reason), "pending");
            // Frozen actions are retired together with pending and mapped ones. Done, review and
            // dropped actions keep their state.
            tx.Execute(@"UPDATE actions SET state = $3, updated_at = $4 WHERE server_user = $1 AND account = $2 AND state IN ($5, $6, $7)",
                serverUser, account, Actions.Retired, Time.ToMs(now), Actions.Pending, Actions.Mapped, Actions.Frozen);
            tx.Execute(@"UPDATE plays SET state = $3, updated_at = $4 WHERE server_user = $1 AND account = $2 AND state IN ($5, $6)",
                serverUser, account, CompletionState.Review.ToString(), Time.ToMs(now), CompletionState.NotAttempted.ToString(), CompletionState.Attempted.ToString());
            return n;
        }

        /// <summary>
        /// Versioned envelope, for example {"v":1,"kind":"retired","code":"unlinked"}.
        /// </summary>
        internal static string OutcomeJson(string kind, string code) =>
            JsonSerializer.Serialize(new System.Collections.Generic.Dictionary<string, object?> { ["v"] = 1, ["kind"] = kind, ["code"] = code });
    }
}
