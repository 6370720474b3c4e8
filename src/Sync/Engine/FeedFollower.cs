namespace IxviTix.Sync.Engine;

using System.Globalization;
using IxviTix.Sync.Api;
using IxviTix.Sync.Persistence;

/// <summary>
/// Follows the account's personal feed into the replica. With no served or building generation
/// it starts a bootstrap: the cursorless full read of the account. Each page is stored first, then
/// folded, its titles marked for the applier and the page marked applied, in one transaction.
/// </summary>
public sealed class FeedFollower
{
    public const int PageLimit = 100;
    private static readonly TimeSpan DefaultWait = TimeSpan.FromSeconds(30);

    private readonly ISqlDatabase _db;
    private readonly Scope _scope;
    private readonly BoundSender _sender;
    private readonly Pacer _pacer;
    private readonly Func<DateTimeOffset> _now;

    public FeedFollower(ISqlDatabase db, Scope scope, BoundSender sender, Pacer pacer, Func<DateTimeOffset> now)
    {
        _db = db;
        _scope = scope;
        _sender = sender;
        _pacer = pacer;
        _now = now;
    }

    public async Task<FeedRun> FollowAsync(GateHold hold, LinkBinding link, CancellationToken ct)
    {
        var bootstrapping = In(tx =>
        {
            var (generation, building) = Replica.Generations(tx, _scope);
            if (generation == 0 && building is null) building = Replica.StartBootstrap(tx, _scope);
            return building is not null;
        });
        var cls = bootstrapping ? RequestClass.FullRead : RequestClass.Request;
        while (true)
        {
            var notBefore = _pacer.NotBefore(cls);
            if (notBefore > _now()) return Wait(notBefore);
            var (tick, cursor) = In(tx => (Replica.BeginTraversal(tx, _scope), Feed.State(tx, _scope).ReceivedCursor));
            var path = "v1/feed?limit=" + PageLimit.ToString(CultureInfo.InvariantCulture)
                + (cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor));
            var answer = await _sender.SendAsync(hold, link, HttpMethod.Get, path, null, null, ct).ConfigureAwait(false);
            _pacer.Observe(cls, answer);
            var page = answer.Kind == AnswerKind.Ok ? FeedPageBody.Read(answer.Body) : null;
            if (page is null) return Wait(_now() + (answer.Headers.RetryAfter ?? DefaultWait));
            In(tx =>
            {
                // The epoch is not on the wire: the generation being filled stands for it.
                var (generation, building) = Replica.Generations(tx, _scope);
                Feed.Receive(tx, _scope, (building ?? generation).ToString(CultureInfo.InvariantCulture),
                    page.NextCursor!, page.CaughtUp, answer.Body);
            });
            In(tx =>
            {
                for (var stored = Feed.NextUnapplied(tx, _scope); stored is not null; stored = Feed.NextUnapplied(tx, _scope))
                {
                    var body = FeedPageBody.Read(stored.Body)!;
                    // Acks that this traversal's fold resolves leave the applier's view: re-check their titles.
                    var covered = body.CaughtUp ? FieldAcks.CoveredBy(tx, _scope, tick) : Array.Empty<string>();
                    Replica.Fold(tx, _scope, stored.Seq, body);
                    foreach (var change in body.Items!)
                        if (change.MediaId is { } id) ApplyDirty.Mark(tx, _scope, id, _now());
                    foreach (var target in covered)
                        if (MediaOf(target) is { } id) ApplyDirty.Mark(tx, _scope, id, _now());
                    Feed.MarkApplied(tx, _scope, stored.Seq);
                }
                if (page.CaughtUp && bootstrapping) Feed.MarkBootstrapped(tx, _scope);
            });
            if (page.CaughtUp) return new FeedRun { Kind = FeedRunKind.CaughtUp, NotBefore = _now() };
        }
    }

    /// <summary>The title of a target key ("mp:N" or "mp:N/ep:M"), or null for any other key.</summary>
    private static long? MediaOf(string target)
    {
        if (!target.StartsWith("mp:", StringComparison.Ordinal)) return null;
        var end = target.IndexOf('/');
        return long.TryParse(end < 0 ? target[3..] : target[3..end], NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : null;
    }

    private static FeedRun Wait(DateTimeOffset notBefore) => new() { Kind = FeedRunKind.Wait, NotBefore = notBefore };

    private void In(Action<ISqlTransaction> work)
    {
        using var tx = _db.Begin();
        work(tx);
        tx.Commit();
    }

    private T In<T>(Func<ISqlTransaction, T> work)
    {
        using var tx = _db.Begin();
        var result = work(tx);
        tx.Commit();
        return result;
    }
}
