using System.Collections.Generic;

namespace IxviTix.Sync.Persistence
{
    public static class RuntimeOwners
    {
        // The reconciler's scope: owners whose saved state right now is a
        // connection.
        public static IReadOnlyList<string> Connected(ISqlTransaction tx)
        {
            var all = new List<string>();
            // Sorted so every pass visits owners in the same order.
            foreach (var r in tx.Query("SELECT server_user FROM connections ORDER BY server_user")) all.Add(r.Text(0)!);
            return all;
        }

        // Everything startup should settle: live connections, attempts still in
        // flight, attempts that hold tokens, and owners owed a release.
        public static IReadOnlyList<string> All(ISqlTransaction tx)
        {
            var all = new List<string>();
            // UNION removes duplicates, so an owner listed by several sources comes back only
            // once, ordered by name.
            foreach (var r in tx.Query(
                @"SELECT server_user FROM connections
                UNION SELECT server_user FROM link_attempts WHERE phase IN ($1, $2, $3) OR COALESCE(access_token, '') <> '' OR COALESCE(refresh_token, '') <> ''
                UNION SELECT server_user FROM release_obligations ORDER BY 1",
                LinkAttempts.Polling, LinkAttempts.Approved, LinkAttempts.Claimed))
            {
                all.Add(r.Text(0)!);
            }
            return all;
        }
    }
}
