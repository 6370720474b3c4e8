using System;
using System.Net.Http;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Playlists;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Logging;
using IxviTix.Sync.Api;
using IxviTix.Sync.Core;
using IxviTix.Sync.Engine;
using IxviTix.Sync.Persistence;
using IxviTix.Sync.EmbySqlite;
using IO = System.IO;

namespace IxviTix.Emby;

// Owns the plugin's lifetime and bridges Emby events into the platform-neutral engine:
// playback and user-data events become engine records. No Emby type crosses this
// boundary — EmbyMapping is the whole seam.
public sealed class EntryPoint : IServerEntryPoint
{
    /// <summary>
    /// One client for the whole process, shared by every start of the entry point, so sockets are
    /// pooled rather than opened per run.
    /// </summary>
    private static readonly HttpClient Http = new();

    private readonly ILibraryManager _library;
    private readonly IUserManager _users;
    private readonly IUserDataManager _userData;
    private readonly ISessionManager _sessions;
    private readonly IPlaylistManager _playlists;
    private readonly IServerApplicationHost _server;
    private readonly ILogger _log;
    private EmbyMediaServer? _host;
    private readonly PlaybackStates _playback = new();
    private readonly ActivePlays _plays = new();

    public SyncRuntime? Runtime { get; private set; }

    public static EntryPoint? Instance { get; private set; }

    // Why startup failed, when it did: the sync runtime could not open its database or build
    // its engine. The failure is logged loudly and then swallowed — a plugin that throws out
    // of the startup promise gets the Emby SERVER pulled down with it.
    public static string? StartupFailure { get; private set; }

    public LinkOptions Options { get; private set; } = new();

    public EntryPoint(
        ILibraryManager library,
        IUserManager users,
        IUserDataManager userData,
        ISessionManager sessions,
        IPlaylistManager playlists,
        IServerApplicationHost server,
        ILogManager logs)
    {
        _library = library;
        _users = users;
        _userData = userData;
        _sessions = sessions;
        _playlists = playlists;
        _server = server;
        _log = logs.GetLogger("IxviTix");
    }

    // IServerEntryPoint's contract is "does NOT throw" — Emby starts it during the host startup
    // promise and treats a failure there as a server startup failure, so anything this method
    // lets out of its body can take the whole Emby server down with it. Startup is guarded:
    // build the runtime, wire the events, start the loop. If any step fails, the events are
    // unwired, the runtime is stopped and the failure is kept in StartupFailure.
    public void Run()
    {
        // Cleared first so a later successful start does not keep reporting an earlier failure.
        StartupFailure = null;
        try
        {
            var plugin = Plugin.Instance ?? throw new InvalidOperationException("the IxviTix plugin is not loaded");
            var configuration = plugin.Configuration;
            // The journal lives in the plugin's data folder; the constructor and migration can
            // throw, which the catch below turns into StartupFailure.
            var database = new EmbyJournal(IO.Path.Combine(plugin.DataFolderPath, "journal.db"), 5);
            Schema.Migrate(database);
            _host = new EmbyMediaServer(_library, _users, _userData, _sessions, _playlists, _plays);
            // The base must end in "/" or relative request paths would replace its last segment
            // instead of appending to it.
            var apiBase = configuration.ApiBase.EndsWith("/", StringComparison.Ordinal)
                ? configuration.ApiBase : configuration.ApiBase + "/";
            var transport = new PlatformTransport(
                Http, new Uri(apiBase), "IxviTix-Emby/" + plugin.Version?.ToString());
            Options = new LinkOptions
            {
                ClientId = configuration.ClientIdOverride.Length > 0
                    ? configuration.ClientIdOverride
                    : Plugin.BuiltClientId,
                Resource = configuration.Resource,
                InstallationId = _server.SystemId,
                Label = configuration.Label.Length > 0 ? configuration.Label : _server.FriendlyName
            };
            // Captured once here, so the runtime's option callback keeps returning the options
            // built by this run even if Options is replaced later.
            var link = Options;
            Runtime = new SyncRuntime(
                database,
                _host,
                transport,
                () => link,
                HostProfile.Emby,
                "emby-" + _server.SystemId,
                // A per-user pass that fails stops only that user and is tried again; this
                // reports it loudly instead of swallowing it.
                (user, e) => _log.ErrorException(
                    "IxviTix sync for user {0} failed; it is tried again", e, user));
            // Events are wired only after the runtime exists; the handlers still check Runtime for
            // null because they can fire during teardown.
            _sessions.PlaybackStart += OnPlaybackStart;
            _sessions.PlaybackProgress += OnPlaybackProgress;
            _sessions.PlaybackStopped += OnPlaybackStopped;
            _userData.UserDataSaved += OnUserDataSaved;
            _library.ItemAdded += OnItemAdded;
            // Instance is set before the loop starts, so code reached from Start can already find
            // this entry point.
            Instance = this;
            Runtime.Start();
        }
        catch (Exception e)
        {
            // Removing a handler that was never added does nothing, so the same unwiring is
            // correct whichever step failed.
            _sessions.PlaybackStart -= OnPlaybackStart;
            _sessions.PlaybackProgress -= OnPlaybackProgress;
            _sessions.PlaybackStopped -= OnPlaybackStopped;
            _userData.UserDataSaved -= OnUserDataSaved;
            _library.ItemAdded -= OnItemAdded;
            // Bounded wait of five seconds so a hung stop cannot stall server startup.
            try { Runtime?.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult(); }
            catch (Exception) { /* best effort; the loop may never have started */ }
            Runtime = null;

            StartupFailure = e.Message;
            _log.ErrorException(
                "IxviTix could not start; the server runs on without it", e);
        }
    }

    // Test hook: each entrypoint test asserts from a clean slate.
    internal static void ResetStartupFailureForTests() => StartupFailure = null;

    public void Dispose()
    {
        // Unwired before stopping, so no new event reaches a runtime that is shutting down.
        _sessions.PlaybackStart -= OnPlaybackStart;
        _sessions.PlaybackProgress -= OnPlaybackProgress;
        _sessions.PlaybackStopped -= OnPlaybackStopped;
        _userData.UserDataSaved -= OnUserDataSaved;
        _library.ItemAdded -= OnItemAdded;
        try
        {
            Runtime?.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            _log.ErrorException("IxviTix did not stop cleanly", e);
        }
    }

    private void OnPlaybackStart(object? sender, PlaybackProgressEventArgs e)
    {
        // Every handler goes through Guarded, so a mapping or journal error is logged and never
        // reaches Emby's session code.
        Guarded("playback start", () => Playback(e, s => _playback.Start(s), stop: false));
    }

    private void OnPlaybackProgress(object? sender, PlaybackProgressEventArgs e)
    {
        Guarded("playback progress", () => Playback(e, s => _playback.Progress(s, e.IsPaused), stop: false));
    }

    private void OnPlaybackStopped(object? sender, PlaybackStopEventArgs e)
    {
        Guarded("playback stop", () => Playback(e, s => _playback.Stop(s), stop: true, completed: e.PlayedToCompletion));
    }

    // Remembers which playback sessions are active, per user, rebuilt from the events.
    internal static void Track(ActivePlays plays, PlaybackProgressEventArgs e, bool stop)
    {
        // Without users or a session id there is nothing to key on, so the event leaves the
        // active-play table unchanged.
        if (e.Users is null || string.IsNullOrEmpty(e.PlaySessionId))
        {
            return;
        }
        foreach (var user in e.Users)
        {
            if (stop)
            {
                plays.Stopped(user.InternalId, e.PlaySessionId);
            }
            else
            {
                plays.Seen(user.InternalId, e.PlaySessionId);
            }
        }
    }

    // Events with a play session go to the engine as playback events, one per user. An event
    // without a play session is reported only when it is a stop that reached the end of the
    // item; a play that reports no duration counts only when the stop says it was completed.
    private void Playback(PlaybackProgressEventArgs e, Func<string, PlaybackEventKind> kindOf, bool stop, bool completed = false)
    {
        // Tracking happens before the early returns, so sessions of unmapped items are still
        // recorded and removed.
        Track(_plays, e, stop);
        if (Runtime is null || e.Item is null || EmbyMapping.KindOf(e.Item) is null || e.Users is null)
        {
            return;
        }
        foreach (var user in e.Users)
        {
            var session = e.PlaySessionId;
            var view = EmbyMapping.View(e.Item, _userData.GetUserData(user, e.Item));
            if (view is null)
            {
                continue;
            }
            var userId = EmbyMapping.Id(user.InternalId);
            if (string.IsNullOrEmpty(session))
            {
                if (!stop)
                {
                    continue;
                }
                // A session-less stop counts only when it covered the item: played to
                // completion, or stopped within the last tenth of a known runtime.
                var durationTicks = e.Item.RunTimeTicks ?? 0;
                var positionTicks = e.PlaybackPositionTicks ?? 0;
                // Multiplying by ten and nine avoids division: runtime 1,000,000 ticks needs
                // position at least 900,000.
                if (!completed && (durationTicks <= 0 || positionTicks * 10 < durationTicks * 9))
                {
                    continue;
                }
                Runtime.ReportUnidentifiedPlay(userId, view);
                continue;
            }
            // The pause-state key joins session and user, so two users sharing one session keep
            // separate paused flags.
            var kind = kindOf($"{session}|{userId}");
            Runtime.OnPlayback(new PlaybackEvent
            {
                Kind = kind,
                UserId = userId,
                ItemId = view.ItemId,
                PlaySessionId = session,
                DeviceId = e.DeviceId,
                PositionMs = (e.PlaybackPositionTicks ?? 0) / TimeSpan.TicksPerMillisecond,
                DurationMs = e.Item.RunTimeTicks is { } runTime ? runTime / TimeSpan.TicksPerMillisecond : null,
                PlayedToCompletion = completed,
                At = DateTimeOffset.UtcNow,
                Item = view,
                CoveredEpisodes = Intake.IsMulti(view) ? EmbyMapping.Covered(e.Item) : null
            });
        }
    }

    private void OnUserDataSaved(object? sender, UserDataSaveEventArgs e)
    {
        Guarded("user data", () =>
        {
            if (Runtime is null || e.Item is null || e.UserData is null || e.User is null)
            {
                return;
            }
            var view = EmbyMapping.View(e.Item, e.UserData);
            if (view is null)
            {
                return;
            }
            // The plugin's own applications, when this save was raised inside its scope.
            var applications = OwnSaves.Current;
            // A played toggle on a video from outside the plugin: whether the item and its
            // alternate versions carry the same identity. Where they do not, the engine is
            // told the versions disagree.
            var versionsDisagree = false;
            // Checked only for saves outside the plugin's scope that mark a video played; other
            // saves always report agreement.
            if (applications is null
                && e.SaveReason == UserDataSaveReason.TogglePlayed
                && e.UserData.Played
                && e.Item is Video video)
            {
                versionsDisagree = !EmbyMapping.VersionsAgree(
                    e.Item,
                    video.GetAlternateVersionIds(),
                    id => _library.GetItemById(id));
            }
            Runtime.OnUserData(new UserDataSaved
            {
                UserId = EmbyMapping.Id(e.User.InternalId),
                ItemId = view.ItemId,
                Reason = EmbyMapping.Reason(e.SaveReason),
                Data = view.UserData,
                At = DateTimeOffset.UtcNow,
                Item = view,
                OwnSave = applications is not null,
                Applications = applications ?? [],
                VersionsDisagree = versionsDisagree
            });
        });
    }

    private void OnItemAdded(object? sender, ItemChangeEventArgs e)
    {
        Guarded("item added", () =>
        {
            if (Runtime is null || _host is null || e.Item is null || EmbyMapping.KindOf(e.Item) is null)
            {
                return;
            }
            // The new item's UserData is carried for every connected user.
            foreach (var userId in Runtime.ConnectedUsers())
            {
                // A connected-user id that is not a plain non-negative integer cannot be an Emby
                // internal id and is skipped.
                if (EmbyMapping.ParseId(userId) is not { } internalId)
                {
                    continue;
                }
                var data = _host.DataOf(internalId, e.Item);
                // Users with no stored data for the new item, or items that do not map, produce no
                // record.
                if (data is not null
                    && EmbyMapping.View(e.Item, data) is { } view)
                {
                    Runtime.OnItemAdded(userId, view);
                }
            }
        });
    }

    // Journal work runs on the caller's thread. An exception must not escape into the
    // server's playback or library paths.
    private void Guarded(string what, Action work)
    {
        try
        {
            work();
        }
        catch (Exception e)
        {
            _log.ErrorException("IxviTix could not journal a {0} event", e, what);
        }
    }
}
