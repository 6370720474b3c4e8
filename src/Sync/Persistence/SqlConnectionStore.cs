using System.Threading;
using System.Threading.Tasks;
using IxviTix.Sync.Api;

namespace IxviTix.Sync.Persistence
{
    /// <summary>The connection of one server, as rows. Every save is conditional on the account and
    /// generation that were loaded: a link in between changes them, and a save that matched nothing
    /// refuses instead of resurrecting what was just replaced.</summary>
    public sealed class SqlConnectionStore : IConnectionStore
    {
        private readonly ISqlDatabase _db;
        private readonly string _serverUser;

        public SqlConnectionStore(ISqlDatabase db, string serverUser)
        {
            _db = db;
            _serverUser = serverUser;
        }

        /// <summary>
        /// Loads inside its own transaction and commits even though nothing is written. Null when
        /// this server user has never been linked.
        /// </summary>
        public Task<ConnectionRecord?> LoadAsync(CancellationToken ct)
        {
            using var tx = _db.Begin();
            var record = Load(tx, _serverUser);
            tx.Commit();
            return Task.FromResult(record);
        }

        /// <summary>
        /// The update matches only when both the account and the generation still equal the ones
        /// the record was loaded with, so a save can never move the row to another account.
        /// </summary>
        public Task SaveAsync(ConnectionRecord record, CancellationToken ct)
        {
            using var tx = _db.Begin();
            var changed = tx.Execute(
                @"UPDATE connections SET state = $2, access_token = $3, access_expires = $4, refresh_token = $5,
                        scope = $6, username = $7, family = $8
                    WHERE server_user = $1 AND account = $9 AND generation = $10",
                _serverUser, record.State.ToString(), record.AccessToken, Time.ToMs(record.AccessExpiresAt),
                record.RefreshToken, record.Scope, record.Username, record.Family, record.Account, record.Generation);
            if (changed != 1)
            {
                // The connection moved on while this save was in flight (another link): refusing
                // keeps the newer link from being overwritten by the old one.
                throw new System.InvalidOperationException(
                    "the connection was replaced by another link: this save belongs to the old one");
            }
            tx.Commit();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Shared with LinkTransition so the link and the unlink can read the row inside their own
        /// transaction. Throws if the stored state text is not a ConnectionState name, or if a
        /// numeric column is null.
        /// </summary>
        public static ConnectionRecord? Load(ISqlTransaction tx, string serverUser)
        {
            var rows = tx.Query(
                @"SELECT state, access_token, access_expires, refresh_token, scope, username, account, family, generation
                FROM connections WHERE server_user = $1", serverUser);
            if (rows.Count == 0) return null;
            var r = rows[0];
            return new ConnectionRecord
            {
                State = (ConnectionState)System.Enum.Parse(typeof(ConnectionState), r.Text(0)),
                AccessToken = r.Text(1), AccessExpiresAt = Time.FromMs(r.Long(2)!.Value),
                RefreshToken = r.Text(3), Scope = r.Text(4), Username = r.Text(5),
                Account = r.Long(6)!.Value, Family = r.Long(7)!.Value, Generation = r.Long(8)!.Value
            };
        }
    }
}
