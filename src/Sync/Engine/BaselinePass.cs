namespace IxviTix.Sync.Engine;

using System.Globalization;
using System.Text.Json;
using IxviTix.Sync.Core;
using IxviTix.Sync.Persistence;

/// <summary>
/// What a user's library held before the link: every item's user data is recorded once as a
/// baseline observation, never as a change, and played items are classified Baseline. Bringing
/// earlier watches later sends those plays to the platform.
/// </summary>
public static class BaselinePass
{
    public static readonly IReadOnlyCollection<ServerItemKind> Kinds =
        new[] { ServerItemKind.Movie, ServerItemKind.Episode, ServerItemKind.Series };

    /// <summary>Records the first observation of each field, in the encodings Intake uses; an
    /// observation already made is kept.</summary>
    public static void Observe(ISqlTransaction tx, string serverUser, ServerItemView item, DateTimeOffset now)
    {
        var d = item.UserData;
        if (d is null) return;
        foreach (var (field, value) in new[]
        {
            ("played", d.Played ? "1" : "0"),
            ("favorite", d.IsFavorite ? "1" : "0"),
            ("rating", d.Rating?.ToString("R", CultureInfo.InvariantCulture)),
            ("likes", d.Likes is { } liked ? (liked ? "1" : "0") : null),
        })
            ObservedFields.PutIfAbsent(tx, serverUser, item.ItemId, field, value!, PlayedProvenance.Baseline, now);
        if (d.Played) ItemClassification.RecordIfAbsent(tx, serverUser, item.ItemId, PlayedProvenance.Baseline, now);
    }

    /// <summary>Walks the whole library; only a walk that ran through forgets the items it did
    /// not see and marks the baseline done.</summary>
    public static async Task RunAsync(IMediaServerHost host, ISqlDatabase db, string serverUser, Func<DateTimeOffset> now,
        CancellationToken ct)
    {
        var started = now();
        string? cursor = null;
        do
        {
            var page = await host.ItemsAsync(serverUser, Kinds, cursor!, ct).ConfigureAwait(false);
            using (var tx = db.Begin())
            {
                var connection = SqlConnectionStore.Load(tx, serverUser);
                foreach (var item in page.Items)
                {
                    if (connection is not null) Intake.Discovered(tx, new Scope(serverUser, connection.Account), item, now());
                    else ServerItems.Put(tx, Intake.Record(item), now());
                    Observe(tx, serverUser, item, now());
                }
                tx.Commit();
            }
            cursor = page.Next;
        } while (cursor is not null);
        using (var tx = db.Begin())
        {
            ServerItems.ForgetUnseenSince(tx, started);
            BaselineState.MarkDone(tx, serverUser, now());
            tx.Commit();
        }
    }

    /// <summary>Queues a played action for each item played before the link, then records those
    /// items as brought in. Returns how many were queued.</summary>
    public static int BringEarlierWatches(ISqlDatabase db, Scope scope, DateTimeOffset now)
    {
        using var tx = db.Begin();
        var queued = 0;
        foreach (var row in tx.Query(
            @"SELECT c.item_id, o.observed_at FROM item_classification c
            JOIN observed_fields o ON o.server_user = c.server_user AND o.item_id = c.item_id AND o.field = $3
            WHERE c.server_user = $1 AND c.class = $2 AND o.value = $4 ORDER BY c.item_id",
            scope.ServerUser, PlayedProvenance.Baseline.ToString(), "played", "1"))
        {
            var itemId = row.Text(0)!;
            // Series carry no plays of their own: their episodes do.
            if (ServerItems.Get(tx, itemId) is not { Kind: not "series" } item) continue;
            var at = Time.FromMs(row.Long(1)!.Value);
            var payload = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["v"] = 1,
                ["type"] = item.Kind,
                ["ids"] = Intake.IdsOf(item.Ids),
                ["series"] = item.Kind == "episode" ? Intake.IdsOf(item.SeriesIds) : null,
                ["reason"] = SaveReason.Import.ToString(),
                ["previous"] = null,
                ["at"] = at.ToString("o", CultureInfo.InvariantCulture),
            });
            Actions.Record(tx, scope, ActionKinds.Played, itemId, at, payload, PlayedProvenance.BroughtIn, now, null, true,
                ObservedFields.TickOf(tx, scope.ServerUser, itemId, "played"));
            queued++;
        }
        ItemClassification.PromoteBaseline(tx, scope.ServerUser, now);
        tx.Commit();
        return queued;
    }
}
