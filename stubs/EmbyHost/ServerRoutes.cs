// Stand-in for the Emby server (host program): the few server routes a person uses to act and look, as the signed-in user.
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Playlists;
using MediaBrowser.Model.Entities;
using static EmbyHost.Host;

namespace EmbyHost;

/// <summary>A client's playback report. A null PlaySessionId is a session-less play.</summary>
public sealed record Play(long ItemId, string? DeviceId = null, string? PlaySessionId = null, long? PositionTicks = null,
    bool IsPaused = false, bool PlayedToCompletion = false);

internal static class ServerRoutes
{
    public static void Map(WebApplication app, EmbyServer s)
    {
        var me = app.MapGroup("/Users/Me");

        // Changes to the user's data, saved and raised as the server does.
        IResult Save(HttpContext c, long id, UserDataSaveReason reason, Action<UserItemData> change) => Guard(() =>
        {
            var (user, item) = (s.Caller(c), s.Item(id));
            var data = s.UserData.GetUserData(user, item)!;
            change(data);
            s.UserData.SaveUserData(user, item, data, reason, CancellationToken.None);
            return View(item, data);
        });
        me.MapPost("/PlayedItems/{id:long}", (HttpContext c, long id) => Save(c, id, UserDataSaveReason.TogglePlayed, d =>
        {
            d.Played = true;
            d.PlayCount++;
            d.LastPlayedDate = DateTimeOffset.UtcNow;
            d.PlaybackPositionTicks = 0;
        }));
        me.MapDelete("/PlayedItems/{id:long}", (HttpContext c, long id) => Save(c, id, UserDataSaveReason.TogglePlayed, d =>
        {
            d.Played = false;
            d.PlayCount = 0;
            d.LastPlayedDate = null;
            d.PlaybackPositionTicks = 0;
        }));
        me.MapPost("/FavoriteItems/{id:long}", (HttpContext c, long id) => Save(c, id, UserDataSaveReason.UpdateUserData, d => d.IsFavorite = true));
        me.MapDelete("/FavoriteItems/{id:long}", (HttpContext c, long id) => Save(c, id, UserDataSaveReason.UpdateUserData, d => d.IsFavorite = false));
        me.MapPost("/RatedItems/{id:long}", (HttpContext c, long id, double value) => Save(c, id, UserDataSaveReason.UpdateUserData, d => d.Rating = value));
        me.MapDelete("/RatedItems/{id:long}", (HttpContext c, long id) => Save(c, id, UserDataSaveReason.UpdateUserData, d => d.Rating = null));

        // Signing in to and out of the other plug-in: its user setting, stored as it stores it.
        IResult Trakt(HttpContext c, TraktUserSetting? setting) => Guard(() =>
        {
            s.Users.SetUserSetting(s.Caller(c).InternalId, "trakt", setting);
            return null;
        });
        me.MapPost("/Trakt", (HttpContext c, TraktUserSetting setting) => Trakt(c, setting));
        me.MapDelete("/Trakt", (HttpContext c) => Trakt(c, null));

        // Playback reports: the session manager saves the user's data and raises the events.
        IResult Report(HttpContext c, Play p, Action<string, User, BaseItem> report) => Guard(() =>
        {
            report(p.DeviceId ?? "EmbyHost", s.Caller(c), s.Item(p.ItemId));
            return null;
        });
        me.MapPost("/Playing", (HttpContext c, Play p) => Report(c, p, (device, user, item) =>
            s.Sessions.ReportPlaybackStart(device, user, item, p.PlaySessionId, p.PositionTicks)));
        me.MapPost("/Playing/Progress", (HttpContext c, Play p) => Report(c, p, (device, user, item) =>
            s.Sessions.ReportPlaybackProgress(device, user, item, p.PlaySessionId, p.PositionTicks, p.IsPaused)));
        me.MapPost("/Playing/Stopped", (HttpContext c, Play p) => Report(c, p, (device, user, item) =>
            s.Sessions.ReportPlaybackStopped(device, user, item, p.PlaySessionId, p.PositionTicks, p.PlayedToCompletion)));

        me.MapGet("/Items", (HttpContext c) => Guard(() =>
        {
            var user = s.Caller(c);
            return s.Library.GetItemList(new InternalItemsQuery(user) { IncludeItemTypes = ["Movie", "Series", "Episode"] })
                .Select(i => View(i, s.UserData.GetUserData(user, i))).ToArray();
        }));
        me.MapPost("/Items", (HttpContext c, ItemSpec spec) => Guard(() =>
        {
            s.Caller(c);
            return View(AddItem(s.Library, spec), null);
        }));
        me.MapGet("/Playlists", (HttpContext c) => Guard(() =>
        {
            var user = s.Caller(c);
            return s.Library.GetItemList(new InternalItemsQuery(user) { IncludeItemTypes = ["Playlist"] }).Cast<Playlist>().Select(p => new
            {
                Id = p.InternalId, p.Name, p.OwnerUserId, p.IsPublic,
                Entries = s.Library.GetItemList(new InternalItemsQuery(user) { ListIds = [p.InternalId] })
                    .Select(e => new { EntryId = e.ListItemEntryId, ItemId = e.InternalId, e.Name, Type = e.GetType().Name, e.ProviderIds }).ToArray(),
            }).ToArray();
        }));

        // Administrators run a scheduled task now; the answer is the last progress it reported.
        app.MapPost("/ScheduledTasks/{key}/Run", (HttpContext c, string key) => Guard(() =>
        {
            s.Admin(c);
            if (!string.Equals(key, s.ScheduledTask.Key, StringComparison.OrdinalIgnoreCase)) throw new KeyNotFoundException("No such task.");
            var progress = new LastProgress();
            // The task runs to its end on the request's thread before the answer is sent, while
            // the server's run request starts the task in the background and answers at once.
            s.ScheduledTask.Execute(CancellationToken.None, progress).GetAwaiter().GetResult();
            return new { Progress = progress.Value };
        }));
    }

    private static object View(BaseItem i, UserItemData? data)
    {
        var e = i as Episode;
        return new
        {
            Id = i.InternalId, Type = i.GetType().Name, i.Name, i.ProviderIds, i.RunTimeTicks, SeriesId = e?.Series?.InternalId,
            e?.ParentIndexNumber, e?.IndexNumber, e?.IndexNumberEnd, UserData = data,
        };
    }

    /// <summary>Keeps the last value on the reporting thread (Progress&lt;T&gt; would post it later).</summary>
    private sealed class LastProgress : IProgress<double>
    {
        public double? Value { get; private set; }
        public void Report(double value) => Value = value;
    }
}
