/*
 * Records, per server user, whether the baseline has completed. Done checks whether a row exists,
 * and MarkDone inserts one, keeping the first completion time on any repeat call.
 */
using System;
using IxviTix.Sync.Core;

namespace IxviTix.Sync.Persistence
{
    public static class BaselineState
    {
        public static bool Done(ISqlTransaction tx, string serverUser)
        {
            return tx.Query("SELECT 1 FROM baseline_state WHERE server_user = $1", serverUser).Count > 0;
        }

        public static void MarkDone(ISqlTransaction tx, string serverUser, DateTimeOffset now)
        {
            tx.Execute("INSERT INTO baseline_state (server_user, completed_at) VALUES ($1, $2) ON CONFLICT (server_user) DO NOTHING",
                serverUser, Time.ToMs(now));
        }
    }
}
