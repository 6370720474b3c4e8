using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxviTix.Sync.Api;
using IxviTix.Sync.Core;
using IxviTix.Sync.Persistence;

namespace IxviTix.Sync.Engine
{
    /// <summary>Runs as a Link begins: resolves the Applications still pending for this server's
    /// account.</summary>
    public static class LinkFlow
    {
        /// <summary>Compares each pending Application against the server's current value and the field's
        /// tick as the flow found them. A value that still matches the expected one, under an unchanged
        /// tick, is recorded as the field's observed value; every pending row is then removed.</summary>
        public static async Task ResolveOldApplicationsAsync(
            IMediaServerHost host,
            ISqlDatabase db,
            string serverUser,
            DateTimeOffset now,
            CancellationToken ct)
        {
            Scope scope;
            using (var tx = db.Begin())
            {
                var connection = SqlConnectionStore.Load(tx, serverUser);
                tx.Commit();
                // Without a stored connection there is no account scope, so nothing can be pending
                // to resolve.
                if (connection == null) return;
                scope = new Scope(serverUser, connection.Account);
            }
            IReadOnlyList<PendingApplications.Pending> pending;
            var before = new Dictionary<Guid, long>();
            using (var tx = db.Begin())
            {
                // The MaxValue cutoff takes every pending row, whatever its age.
                pending = PendingApplications.Older(tx, scope, DateTimeOffset.MaxValue);
                // Ticks are read before any host call, so a write to the field during those calls
                // shows up as a changed tick.
                foreach (var p in pending) before[p.Id] = ObservedFields.TickOf(tx, serverUser, p.ItemId, p.Field);
                tx.Commit();
            }
            var current = new Dictionary<Guid, string>();
            foreach (var p in pending)
            {
                var view = await host.ItemAsync(serverUser, p.ItemId, ct).ConfigureAwait(false);
                var data = view?.UserData;
                // A missing item, missing user data or unknown field gives null, which never
                // matches, so the row is dropped unrecorded. Ratings use invariant round-trip
                // text, e.g. 4.5 gives "4.5", never "4,5".
                current[p.Id] = data == null ? null : p.Field switch
                {
                    "favorite" => data.IsFavorite ? "1" : "0",
                    "rating" => data.Rating?.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                    "played" => data.Played ? "1" : "0",
                    _ => null,
                };
            }
            using (var tx = db.Begin())
            {
                foreach (var p in pending)
                {
                    var value = current[p.Id];
                    if (value != null && value == p.Expected
                        && ObservedFields.TickOf(tx, serverUser, p.ItemId, p.Field) == before[p.Id])
                        ObservedFields.Put(tx, serverUser, p.ItemId, p.Field, value,
                            PlayedProvenance.NonExportable, now, false);
                    // The row is removed whether or not it matched, so each one is resolved once.
                    PendingApplications.Remove(tx, p.Id);
                }
                tx.Commit();
            }
        }
    }
}
