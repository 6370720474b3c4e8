using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using IxviTix.Sync.Api;
using IxviTix.Sync.Core;
using IxviTix.Sync.Persistence;

namespace IxviTix.Sync.Engine;

// The product layer between the host's raw observations and the durable queue. Playback is
// journalled before it is judged.
public sealed class Intake
{
    readonly ISqlDatabase _db;
    readonly IMediaServerHost _host;
    readonly Func<string, bool> _scrobbleAllowed;
    readonly HostProfile _profile;
    readonly ConcurrentDictionary<string, object> _playbackLocks = new(StringComparer.Ordinal);

    public Intake(ISqlDatabase db, IMediaServerHost host, Func<string, bool> scrobbleAllowed, HostProfile? profile = null)
    {
        _db = db;
        _host = host;
        _scrobbleAllowed = scrobbleAllowed;
        _profile = profile ?? new HostProfile();
    }

    (ConnectionRecord? Record, bool ServerToMp) Standing(ISqlTransaction tx, string userId)
    {
        var record = SqlConnectionStore.Load(tx, userId);
        if (record is null || record.State == ConnectionState.Unlinked)
        {
            return (null, false);
        }
        return (record, UserSettings.Read(tx, userId, _profile).ServerToMp);
    }

    public bool OnPlayback(PlaybackEvent e)
    {
        // The journal and the check that follows are one indivisible step per user.
        lock (_playbackLocks.GetOrAdd(e.UserId, _ => new object()))
        {
            Journal(e);
            return Live(e);
        }
    }

    // Intake's single authority on stale playback. A callback still in flight after a disconnect or
    // reset may arrive after playback for the new account has already begun under the same session
    // id; that old event must not create a second eligibility decision.
    //
    // Supersession is decided by possession of the session's evidence: a session without an owner
    // is live, and an owned one is live only for the currently linked account.
    bool Live(PlaybackEvent e)
    {
        // Without a session id there is no evidence to own, so the event is always live.
        if (e.PlaySessionId.Length == 0)
        {
            return true;
        }
        using var tx = _db.Begin();
        var owner = PlayEvidence.OwnerOf(tx, e.UserId, e.PlaySessionId);
        var record = SqlConnectionStore.Load(tx, e.UserId);
        // An owned session whose user is now unlinked, or whose owner is another account, is
        // stale.
        return owner is null || (record is not null && record.State != ConnectionState.Unlinked
            && owner == record.Account);
    }

    // The durable observation that makes later context questions answerable. It commits before any
    // gating, so disconnection, settings restrictions and provider failures cannot destroy it.
    void Journal(PlaybackEvent e)
    {
        using (var tx = _db.Begin())
        {
            // The position is journalled for every event kind, before any linkage or settings
            // check.
            ObservedFields.Put(tx, e.UserId, e.ItemId, "position",
                e.PositionMs.ToString(CultureInfo.InvariantCulture), PlayedProvenance.Observed, e.At);
            tx.Commit();
        }

        // Only starts and stops carry session evidence or play decisions. Progress events end
        // here.
        if (e.Kind is not (PlaybackEventKind.Started or PlaybackEventKind.Stopped))
        {
            return;
        }

        RecordEvidence(e);
        // External prerequisite lookup — outside any database transaction.
        var trakt = _host.TraktState(e.UserId);

        using var t = _db.Begin();
        var (record, serverToMp) = Standing(t, e.UserId);
        // Evidence is opened only for a linked user with a session id. It is recorded even when
        // server-to-media-player sync or the provider gate blocks further work, because the commit
        // below still runs.
        if (record is not null && e.Kind == PlaybackEventKind.Started && e.PlaySessionId.Length > 0)
        {
            PlayEvidence.Begin(t, e.UserId, e.PlaySessionId, record.Account, e.ItemId, e.At);
        }
        if (record is null || !serverToMp || !TraktRules.SyncAllowed(trakt))
        {
            t.Commit();
            return;
        }

        // Reassignment authority belongs to the owner already recorded for this session, not to
        // whoever is linked when the stop finally arrives. A stop whose recorded owner is zero
        // still proceeds; ownerless work keeps the current account.
        var evidenceOwner = PlayEvidence.OwnerOf(t, e.UserId, e.PlaySessionId) ?? Plays.OwnerOf(t, e.UserId, e.PlaySessionId);
        var ownerlessStop = evidenceOwner == PlayEvidence.NoAccount && e.Kind == PlaybackEventKind.Stopped;
        if (evidenceOwner is not null && evidenceOwner != record.Account && !ownerlessStop)
        {
            t.Commit();
            return;
        }
        var scope = new Scope(e.UserId, record.Account);

        // Discovery happens whenever playback names the item.
        Discovered(t, scope, e.Item, e.At);

        var play = Plays.Get(t, scope, e.PlaySessionId);
        // A start with no ledger entry creates one below, while a stop with no entry never does.
        if (play is null && e.Kind == PlaybackEventKind.Stopped)
        {
            // A stop this ledger never saw start: only a watch is recorded, as a conflict.
            if (IsWatch(e))
            {
                // The transaction is left uncommitted when the stop is not a watch, so nothing
                // from this pass is kept, including the discovery above.
                Conflicts.Add(t, scope, e.ItemId, "unidentified_play", Json(new Dictionary<string, object?> { ["v"] = 1, ["session"] = e.PlaySessionId }), e.At);
                t.Commit();
            }
            return;
        }

        // The route is captured when the play starts; later events reuse it.
        play ??= Plays.Start(t, scope, e.ItemId, e.PlaySessionId, RouteAtStart(e.UserId, e.Item),
            record.Generation, IsMulti(e.Item), e.At);

        // Returning without commit rolls back this transaction, including the discovery and the
        // play start above. The journal and evidence were committed earlier and survive.
        if (e.Kind == PlaybackEventKind.Stopped && !RecordStop(t, scope, play, e))
        {
            return;
        }

        t.Commit();
    }

    /// <summary>
    /// A play counts as a watch when the host reports completion or the position reaches 90% of the
    /// duration. For example, a duration of 3,000,000 ms and a position of 2,700,000 ms gives
    /// 27,000,000 &gt;= 27,000,000, so it counts. A missing or zero duration counts only through
    /// the completion flag.
    /// </summary>
    static bool IsWatch(PlaybackEvent e) =>
        e.PlayedToCompletion || (e.DurationMs is > 0 && e.PositionMs * 10 >= e.DurationMs * 9);

    // A stop closes the session's open evidence. A watch that finds no open evidence consumes what
    // is recorded for the session instead.
    void RecordEvidence(PlaybackEvent e)
    {
        if (e.Kind != PlaybackEventKind.Stopped || e.PlaySessionId.Length == 0)
        {
            return;
        }
        using var tx = _db.Begin();
        // Close returns false when no open evidence matched. Only a watch then falls through to
        // consuming the recorded evidence.
        if (!PlayEvidence.Close(tx, e.UserId, e.PlaySessionId, e.ItemId, e.At) && IsWatch(e))
        {
            // The consumed evidence is attributed to the linked account; a user with no linked
            // account cannot be attributed.
            var connection = SqlConnectionStore.Load(tx, e.UserId);
            long? account = connection is not null && connection.State != ConnectionState.Unlinked ? connection.Account : null;
            // When Consume returns Evidence, account is non-null, because evidence can only be
            // attributed to a linked account.
            if (PlayEvidence.Consume(tx, e.UserId, e.PlaySessionId, account) == StopEvidence.Evidence)
            {
                // This account's own accepted play supersedes ITS unplayed-restore intent.
                Actions.Supersede(tx, new Scope(e.UserId, account!.Value), "unplayed", e.ItemId, e.At);
            }
        }
        tx.Commit();
    }

    // An item with a provider identity scrobbles when scrobbling is allowed; a multi-episode item
    // or one without identity always lands under History.
    CompletionRoute RouteAtStart(string userId, ServerItemView item)
    {
        // Multi-episode items and users without scrobble permission always take History. The route
        // is fixed for the play from here on.
        if (IsMulti(item) || !_scrobbleAllowed(userId))
        {
            return CompletionRoute.History;
        }

        bool haveIdentity = item.Kind switch
        {
            ServerItemKind.Movie => !item.Ids.IsEmpty,
            _ => (item.Ids.Tvdb is not null || item.Ids.Tmdb is not null) && !item.SeriesIds.IsEmpty,
        };
        return haveIdentity ? CompletionRoute.Scrobble : CompletionRoute.History;
    }

    static bool RecordStop(ISqlTransaction tx, Scope scope, PlayRecord play, PlaybackEvent e)
    {
        // A History play that was not completed produces nothing, and the caller then rolls back.
        if (play.Route == CompletionRoute.History && !e.PlayedToCompletion)
        {
            return false;   // an interrupted History viewing is ordinary, not evidence of anything
        }

        var perEpisode = new List<string>();
        if (play.Multi)
        {
            var covered = e.CoveredEpisodes;
            // The range is inclusive, so Number 3 and NumberEnd 5 expect 3 covered episodes. Both
            // numbers are dereferenced, so this path relies on the play having been started as
            // multi-episode.
            var expected = e.Item.NumberEnd!.Value - e.Item.Number!.Value + 1;
            // Every covered episode must be present and carry a provider identity; otherwise a
            // completion could be applied to the wrong episode.
            if (covered is null || covered.Count != expected
                || covered.Any(c => c is null || (c.Tvdb is null && c.Tmdb is null)))
            {
                Conflicts.Add(tx, scope, e.ItemId, "unsupported_multi_episode",
                    Json(new Dictionary<string, object?> { ["v"] = 1, ["session"] = e.PlaySessionId, ["covered"] = covered?.Count ?? 0, ["expected"] = expected }), e.At);
                return true;   // recorded as a conflict, with no action
            }
            for (int i = 0; i < covered.Count; i++)
            {
                perEpisode.Add(CompletionPayload(e, covered[i], i));
            }
        }
        else
        {
            perEpisode.Add(CompletionPayload(e, e.Item.Ids, null));
        }

        // A watch supersedes this element's own pending unplayed intent.
        bool watch = IsWatch(e);
        string? completionAction = null;
        foreach (var payload in perEpisode)
        {
            string id = Actions.Record(tx, scope, "completion", e.ItemId, e.At, payload,
                PlayedProvenance.Observed, e.At, play.Id, watch);
            // Only the first recorded action id is kept on the play, even when a multi-episode
            // stop records several completions.
            completionAction ??= id;
        }
        if (watch)
        {
            Actions.Supersede(tx, scope, "unplayed", e.ItemId, e.At);
        }
        // The result of SetCompletion decides whether the caller commits. A false result discards
        // the whole transaction, including the actions recorded above.
        return Plays.SetCompletion(tx, scope, play.Id, completionAction, e.At);
    }

    static string CompletionPayload(PlaybackEvent e, ProviderIds ids, int? coveredIndex) => Json(new Dictionary<string, object?>
    {
        ["v"] = 1,
        ["session"] = e.PlaySessionId,
        ["type"] = e.Item.Kind == ServerItemKind.Movie ? "movie" : "episode",
        ["ids"] = IdsOf(ids),
        ["series"] = e.Item.Kind == ServerItemKind.Movie ? null : IdsOf(e.Item.SeriesIds),
        ["covered_index"] = coveredIndex,
        ["position_ms"] = e.PositionMs,
        ["duration_ms"] = e.DurationMs,
        ["completed"] = e.PlayedToCompletion,
        ["at"] = e.At.ToString("o", CultureInfo.InvariantCulture),
    });

    public void OnUserData(UserDataSaved e)
    {
        // The provider state is read before the transaction opens, so the external lookup never
        // holds a database transaction.
        var trakt = _host.TraktState(e.UserId);

        using var tx = _db.Begin();
        var (record, serverToMp) = Standing(tx, e.UserId);
        // With no linked account, the scope is null. Fields are still observed, but the
        // scope-dependent steps (acknowledgement, supersession and actions) are skipped.
        Scope? scope = record is null ? null : new Scope(e.UserId, record.Account);

        if (scope is not null)
        {
            Discovered(tx, scope.Value, e.Item, e.At);
        }
        else
        {
            // An unlinked user still records the item, but without discovery side effects such as
            // stale playlists or replica marking.
            ServerItems.Put(tx, Record(e.Item), e.At);
        }

        bool blocked = !TraktRules.SyncAllowed(trakt) || !serverToMp;
        var d = e.Data;

        Field(tx, scope, e, "played", Flag(d.Played), blocked, (prev, now) =>
        {
            if (e.Reason is not (SaveReason.TogglePlayed or SaveReason.UpdateUserData))
            {
                return null;
            }
            if (IsMulti(e.Item) || e.VersionsDisagree)
            {
                Conflicts.AddOnce(tx, scope!.Value, e.ItemId, IsMulti(e.Item) ? "unsupported_multi_episode" : "versions_disagree",
                    Json(new Dictionary<string, object?> { ["v"] = 1, ["reason"] = e.Reason.ToString() }), e.At);
                return null;
            }
            // A played mark is dated by the last-played date when it is known.
            DateTimeOffset at = d.Played ? (d.LastPlayedDate ?? e.At) : e.At;
            return (d.Played ? "played" : "unplayed", new Dictionary<string, object?>
            {
                ["at"] = at.ToString("o", CultureInfo.InvariantCulture),
            });
        });

        Field(tx, scope, e, "favorite", Flag(d.IsFavorite), blocked, (_, _) => e.Reason is SaveReason.UpdateUserRating or SaveReason.UpdateUserData
            ? ("favorite", new Dictionary<string, object?> { ["value"] = d.IsFavorite })
            : null);

        // The 'like' is observed but never produces an action of its own.
        var likes = d.Likes is { } liked ? Flag(liked) : null;
        // A rating save whose like value differs from the observed one re-observes the rating.
        bool reobserveLike = e.Reason == SaveReason.UpdateUserRating
            && !string.Equals(ObservedFields.Get(tx, e.UserId, e.ItemId, "likes").Value, likes, StringComparison.Ordinal);

        Field(tx, scope, e, "rating", d.Rating?.ToString("R", CultureInfo.InvariantCulture), blocked, (_, _) =>
            e.Reason == SaveReason.UpdateUserData && d.Rating is not null
                ? ("rating", new Dictionary<string, object?> { ["value"] = d.Rating })
                : null, reobserveLike);

        // The eligibility function always returns null, so likes are observed but never exported.
        Field(tx, scope, e, "likes", likes, blocked, (_, _) => null);

        tx.Commit();
    }

    // One shared procedure for every observed user-data field: absorb echoes, adopt timestamp
    // updates, and only turn a real local transition into one synchronised action. The value is
    // persisted before gating.
    static void Field(ISqlTransaction tx, Scope? scope, UserDataSaved e, string field, string? value,
        bool blocked, Func<string?, string, (string Field, Dictionary<string, object?> Values)?> eligible, bool reobserve = false)
    {
        var (known, previous, _) = ObservedFields.Get(tx, e.UserId, e.ItemId, field);

        // An own save acknowledges the pending applications it carries.
        bool own = e.OwnSave;
        bool played = !own && field == "played" && PlayedOperation(e);
        if (own && scope is not null)
        {
            PendingApplications.AcknowledgeIds(tx, scope.Value, e.Applications, e.ItemId, field, e.At);
        }

        // A native played toggle with no earlier observation is treated as a transition from the
        // opposite value.
        bool nativeToggle = played && e.Reason == SaveReason.TogglePlayed;
        // A first observation that is not a native toggle only records a baseline and never
        // produces an action.
        if (!known)
        {
            if (nativeToggle)
            {
                // With no prior observation, the previous value is synthesised as the opposite. A
                // toggle to "1" is therefore treated as a transition from "0" and can still
                // produce an action.
                previous = value == "1" ? "0" : "1";
            }
            else
            {
                ObservedFields.Put(tx, e.UserId, e.ItemId, field, value, own ? PlayedProvenance.NonExportable
                    : PlayedProvenance.Observed, e.At);
                if (!own && field == "played" && value == "1")
                {
                    // The marked-watched rank is pinned separately from the observed value above.
                    ItemClassification.RecordIfAbsent(tx, e.UserId, e.ItemId, PlayedProvenance.Baseline, e.At);
                }
                return;
            }
        }
        else if (string.Equals(previous, value, StringComparison.Ordinal))
        {
            // Equal values are echoes and produce no action. The only exceptions are the
            // played-toggle stamp here and the re-observation below.
            if (nativeToggle && value == "1")
            {
                // A same-value native played toggle is stamped NonExportable and settles any
                // pending unplayed intent.
                ObservedFields.Put(tx, e.UserId, e.ItemId, field, value, PlayedProvenance.NonExportable, e.At, true);
                if (scope is not null)
                {
                    Actions.Supersede(tx, scope.Value, "unplayed", e.ItemId, e.At);
                }
                return;
            }
            if (reobserve)
            {
                ObservedFields.Put(tx, e.UserId, e.ItemId, field, value, PlayedProvenance.NonExportable, e.At, false);
            }
            return;
        }

        // A native played mark supersedes a pending unplayed intent for the same item.
        if (scope is not null && played && value == "1")
        {
            Actions.Supersede(tx, scope.Value, "unplayed", e.ItemId, e.At);
        }

        var prov = ProvenanceRules.Classify(atLink: false, e.Reason, own, blocked);
        // Own saves and unlinked users never produce an action. The observation is still written,
        // stamped NonExportable when no action results.
        var act = !own && scope is not null && ProvenanceRules.Exportable(prov) ? eligible(previous, value) : null;
        long observationId = ObservedFields.Put(tx, e.UserId, e.ItemId, field, value,
            act is null ? PlayedProvenance.NonExportable : prov, e.At, !own && (field != "played" || played));
        if (act is null)
        {
            return;
        }

        var s = scope!.Value;
        var (kind, values) = act.Value;

        // Played and unplayed are alternatives over the same outcome: a new change supersedes
        // either pending decision. Favourite and rating never supersede one another.
        foreach (string opposite in kind is "played" or "unplayed" ? new[] { "played", "unplayed" } : new[] { kind })
        {
            Actions.Supersede(tx, s, opposite, e.ItemId, e.At);
        }

        var payload = new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["type"] = e.Item.Kind == ServerItemKind.Movie ? "movie" : e.Item.Kind == ServerItemKind.Series ? "show" : "episode",
            ["ids"] = IdsOf(e.Item.Ids),
            ["series"] = e.Item.Kind == ServerItemKind.Episode ? IdsOf(e.Item.SeriesIds) : null,
            ["reason"] = e.Reason.ToString(),
            ["previous"] = previous,
        };
        foreach (var pair in values)
        {
            payload[pair.Key] = pair.Value;
        }

        Actions.Record(tx, s, kind, e.ItemId, e.At, Json(payload), prov, e.At, null, kind == "played",
            obsTick: observationId);
    }

    // Native item creation: the item is recorded, discovered for a linked account, and observed by
    // the baseline pass in the same transaction.
    public void OnItemAdded(string userId, ServerItemView item, DateTimeOffset at)
    {
        using var tx = _db.Begin();
        var (record, _) = Standing(tx, userId);
        if (record is not null)
        {
            Discovered(tx, new Scope(userId, record.Account), item, at);
        }
        else
        {
            ServerItems.Put(tx, Record(item), at);
        }
        // The baseline pass runs whether or not the user is linked, in the same transaction as the
        // item record.
        BaselinePass.Observe(tx, userId, item, at);
        tx.Commit();
    }

    // Returns whether this server item was not already known. A new episode marks the user's
    // playlists stale.
    internal static bool Discovered(ISqlTransaction tx, Scope scope, ServerItemView item, DateTimeOffset at)
    {
        // Side effects run only the first time an item is stored, so repeated events for a known
        // item are cheap and do not re-mark anything.
        if (!ServerItems.PutIsNew(tx, Record(item), at))
        {
            return false;
        }
        if (item.Kind == ServerItemKind.Episode)
        {
            Playlists.MarkStale(tx, scope.ServerUser);
        }

        // Mark every replica title of the same owner that this item can serve for re-application.
        string mediaType = item.Kind == ServerItemKind.Movie ? "movie" : "show";
        // Episodes are matched through their series identity against "show" titles.
        ProviderIds ids = item.Kind == ServerItemKind.Episode ? item.SeriesIds : item.Ids;
        foreach (var (provider, value) in new[]
        {
            ("tmdb", ids.Tmdb is long t ? t.ToString(CultureInfo.InvariantCulture) : null),
            ("imdb", ids.Imdb),
            ("tvdb", ids.Tvdb is long tv ? tv.ToString(CultureInfo.InvariantCulture) : null),
        })
        {
            if (value is null)
            {
                continue;
            }
            foreach (long mediaId in Replica.TitlesBy(tx, scope, provider, value, mediaType))
            {
                ApplyDirty.Mark(tx, scope, mediaId, at);
            }
        }
        return true;
    }

    static bool PlayedOperation(UserDataSaved e) =>
        e.Reason is SaveReason.TogglePlayed or SaveReason.UpdateUserData && !e.VersionsDisagree;

    // An episode item whose number range spans more than one episode.
    public static bool IsMulti(ServerItemView item) =>
        item.Kind == ServerItemKind.Episode
            && item.Number is { } start && item.NumberEnd is { } end && end > start;

    internal static ServerItemRecord Record(ServerItemView v) => new()
    {
        ItemId = v.ItemId,
        Kind = v.Kind == ServerItemKind.Movie ? "movie" : v.Kind == ServerItemKind.Series ? "series" : "episode",
        Ids = v.Ids,
        SeriesItemId = v.SeriesItemId,
        SeriesIds = v.SeriesIds,
        Season = v.Season,
        Number = v.Number,
        NumberEnd = v.NumberEnd,
    };

    static string? Flag(bool v) => v ? "1" : "0";

    // The exact provider namespaces the Trakt settlement maps use ("tvdb"/"tmdb"/"imdb").
    internal static Dictionary<string, object?> IdsOf(ProviderIds ids) => new()
    {
        ["tvdb"] = ids.Tvdb,
        ["tmdb"] = ids.Tmdb,
        ["imdb"] = ids.Imdb,
    };

    static string Json(Dictionary<string, object?> v) => JsonSerializer.Serialize(v);
}
