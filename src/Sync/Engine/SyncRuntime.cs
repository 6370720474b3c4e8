namespace IxviTix.Sync.Engine;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using IxviTix.Sync.Api;
using IxviTix.Sync.Core;
using IxviTix.Sync.Persistence;

/// <summary>Where a host's capabilities differ from the plugin's defaults.</summary>
/// <remarks>
/// Emby has a ToWatch model and never applies ratings to the server; Jellyfin applies
/// ratings to the server by default.
/// </remarks>
public sealed class HostProfile
{
    /// <summary>May this host apply ratings to the server?</summary>
    public bool AllowRatingsToServer { get; set; } = true;

    /// <summary>May this host apply paused playback to the server?</summary>
    public bool AllowResumeToServer { get; set; }

    /// <summary>Whether this host's ToWatch model exists at all.</summary>
    public bool AllowToWatch { get; set; }

    /// <summary>The host's default for rating application.</summary>
    public bool RatingsToServerDefault { get; set; }

    /// <summary>Jellyfin: ratings apply to the server unless the user turns them off.</summary>
    public static HostProfile Jellyfin => new() { RatingsToServerDefault = true };

    /// <summary>Emby: ToWatch exists, but ratings never apply to the server.</summary>
    public static HostProfile Emby => new() { AllowRatingsToServer = false, AllowToWatch = true };
}

/// <summary>One user's synchronization settings.</summary>
/// <remarks>
/// Stored as JSON in the user_settings row: unreadable JSON reads as the defaults, and
/// every read is clamped to what the host can honor.
/// </remarks>
public sealed class UserSettings
{
    /// <summary>Master switch; off makes every cycle a no-op.</summary>
    [JsonPropertyName("sync_enabled")]
    public bool SyncEnabled { get; set; } = true;

    /// <summary>Mirror server watched flags into IxviTix.</summary>
    [JsonPropertyName("server_to_mp")]
    public bool ServerToMp { get; set; } = true;

    /// <summary>Mirror IxviTix marks onto the server.</summary>
    [JsonPropertyName("mp_to_server")]
    public bool MpToServer { get; set; } = true;

    /// <summary>Apply ratings onto the server; unset takes the host's default.</summary>
    [JsonPropertyName("ratings_to_server")]
    public bool? RatingsToServer { get; set; }

    /// <summary>Mirror unwatches into IxviTix; off by default.</summary>
    [JsonPropertyName("unwatch_to_mp")]
    public bool UnwatchToMp { get; set; }

    /// <summary>Replay paused IxviTix playback onto the server.</summary>
    [JsonPropertyName("resume_to_server")]
    public bool ResumeToServer { get; set; }

    /// <summary>Keep requested titles in the server's ToWatch collection.</summary>
    [JsonPropertyName("to_watch")]
    public bool ToWatch { get; set; }

    /// <summary>The settings a host can actually honor.</summary>
    public UserSettings Clamp(HostProfile profile) => new()
    {
        SyncEnabled = SyncEnabled,
        ServerToMp = ServerToMp,
        MpToServer = MpToServer,
        RatingsToServer = (RatingsToServer ?? profile.RatingsToServerDefault)
            && profile.AllowRatingsToServer,
        UnwatchToMp = UnwatchToMp,
        ResumeToServer = ResumeToServer && profile.AllowResumeToServer,
        ToWatch = ToWatch && profile.AllowToWatch,
    };

    /// <summary>The outbound switches for the sync pass.</summary>
    public SyncSwitches Outbound() => new()
    {
        ServerToMp = ServerToMp,
        MpToServer = MpToServer,
        UnwatchToMp = UnwatchToMp,
    };

    /// <summary>The server-apply switches.</summary>
    public ApplySwitches Apply() => new()
    {
        MpToServer = MpToServer,
        RatingsToServer = RatingsToServer ?? false,
        ResumeToServer = ResumeToServer,
        ToWatch = ToWatch,
    };

    /// <summary>Read a user's settings within an open transaction.</summary>
    public static UserSettings Read(ISqlTransaction tx, string serverUser, HostProfile profile)
    {
        var json = UserSettingsRows.Get(tx, serverUser);
        UserSettings? parsed = null;
        if (json is not null)
        {
            try { parsed = JsonSerializer.Deserialize<UserSettings>(json); }
            catch (JsonException) { parsed = null; }
        }

        // A missing row or unreadable JSON both fall back to the defaults, and the result is
        // clamped either way so callers never see a setting the host cannot honor.
        return (parsed ?? new UserSettings()).Clamp(profile);
    }

    /// <summary>
    /// Save the clamped settings while holding the user's link gate.
    /// </summary>
    /// <remarks>
    /// This enters the same per-user gate that link work enters, so a settings write
    /// never interleaves with a link or unlink of the same user.
    /// </remarks>
    public static async Task SaveAsync(
        ISqlDatabase db, LinkGate gate, string serverUser, UserSettings settings,
        HostProfile profile, DateTimeOffset now, CancellationToken ct)
    {
        using var hold = await gate.EnterAsync(serverUser, ct).ConfigureAwait(false);
        using var tx = db.Begin();
        UserSettingsRows.Put(
            tx,
            serverUser,
            JsonSerializer.Serialize(settings.Clamp(profile)),
            now);
        tx.Commit();
    }
}

/// <summary>One user's status, read over committed state.</summary>
public sealed class UserStatus
{
    /// <summary>The settings page's view of the link.</summary>
    public LinkState State { get; set; }

    /// <summary>The pending account link, while one is in progress.</summary>
    public LinkStart? Pending { get; set; }

    /// <summary>The connected Trakt account.</summary>
    public string? Username { get; set; }

    /// <summary>The host's Trakt gate.</summary>
    public TraktGate? Trakt { get; set; }

    /// <summary>The last link attempt's failure.</summary>
    public string? Failure { get; set; }

    /// <summary>Per-user settings.</summary>
    public UserSettings Settings { get; set; } = new();

    /// <summary>When this user's last pass ended.</summary>
    public DateTimeOffset? LastPassAt { get; set; }

    /// <summary>The last pass's outcome, when it ended in one.</summary>
    public string? LastPassOutcome { get; set; }

    /// <summary>Backlog: pending release obligations.</summary>
    public int PendingReleases { get; set; }

    /// <summary>Conflicts needing a person: reviews parked plus unresolved conflict rows.</summary>
    public int ReviewItems { get; set; }

    /// <summary>Items classified as baseline.</summary>
    public int BaselineCount { get; set; }

    /// <summary>The ToWatch playlist state, when one exists.</summary>
    public string? ToWatch { get; set; }
}

/// <summary>
/// The coordination spine a host builds once, shared by every user on the server.
/// </summary>
/// <remarks>
/// Holds one loop per server user plus the link gate. <see cref="Start"/> starts the users
/// the durable owner set lists; every other user's loop starts on its first wake.
/// </remarks>
public sealed class SyncRuntime
{
    private readonly ISqlDatabase _db;
    private readonly IMediaServerHost _host;
    private readonly PlatformTransport _transport;
    private readonly Func<LinkOptions> _link;
    private readonly HostProfile _profile;
    private readonly string _playerId;
    private readonly Action<string, Exception> _log;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly ConcurrentDictionary<string, Lazy<UserLoop>> _loops = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _stop = new();
    private volatile bool _started;

    /// <summary>Build the runtime over the host, its database and the platform transport.</summary>
    public SyncRuntime(
        ISqlDatabase db, IMediaServerHost host, PlatformTransport transport,
        Func<LinkOptions> link, HostProfile profile, string playerId,
        Action<string, Exception>? log = null, Func<DateTimeOffset>? now = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _db = db;
        _host = host;
        _transport = transport;
        _link = link;
        _profile = profile;
        _playerId = playerId;
        _log = log ?? ((_, _) => { });
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _delay = delay ?? Task.Delay;
        Gate = new LinkGate();
        Links = new LinkService(
            db, transport, Gate, host, link, user => Wake(user),
            _now, _delay);
        Intake = new Intake(
            db, host,
            user => Existing(user)?.Sync.ScrobbleAllowed ?? false,
            profile);

    }

    /// <summary>How long to wait after a signal so a burst of playback and data-changed events collapses into one pass.</summary>
    public TimeSpan Debounce { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>Backoff after a failed pass before retrying on its own.</summary>
    public TimeSpan ErrorRetry { get; set; } = TimeSpan.FromMinutes(1);

    /// <summary>The shared link gate every user's link work and settings writes enter.</summary>
    public LinkGate Gate { get; }

    /// <summary>The link service the host's "Connect Trakt" action drives.</summary>
    public LinkService Links { get; }

    /// <summary>How live signals become queued work without a round trip.</summary>
    public Intake Intake { get; }

    /// <summary>
    /// Start every user the owner set says runs here — none when none does.
    /// </summary>
    public void Start()
    {
        _started = true;
        // Idempotent: loops already running are left alone.
        foreach (var user in In(RuntimeOwners.All))
        {
            Loop(user);
        }
    }

    /// <summary>Wake one user's loop after changing work they should do.</summary>
    public void Wake(string serverUser)
    {
        // Before Start, or after stop, a wake creates no loop, so events arriving in those windows
        // are left queued in the database for the next pass.
        if (!_started || _stop.IsCancellationRequested) { return; }
        Loop(serverUser).Wake();
    }

    /// <summary>One live playback event from the host.</summary>
    public void OnPlayback(PlaybackEvent e)
    {
        // The live event is handed to an existing loop only when intake accepted it; the wake
        // after runs either way, so a user without a loop gets one started.
        if (Intake.OnPlayback(e))
        {
            // Only a loop that already exists receives the live event.
            Existing(e.UserId)?.Sync.Live(e);
        }

        Wake(e.UserId);
    }

    /// <summary>One server watched/played change.</summary>
    public void OnUserData(UserDataSaved e)
    {
        Intake.OnUserData(e);
        Wake(e.UserId);
    }

    /// <summary>One item added on the server.</summary>
    public void OnItemAdded(string serverUser, ServerItemView item)
    {
        Intake.OnItemAdded(serverUser, item, _now());
        Wake(serverUser);
    }

    /// <summary>Save one user's settings and wake that user.</summary>
    public async Task SaveSettingsAsync(string serverUser, UserSettings settings, CancellationToken ct)
    {
        await UserSettings.SaveAsync(_db, Gate, serverUser, settings, _profile, _now(), ct)
            .ConfigureAwait(false);
        Wake(serverUser);
    }

    /// <summary>
    /// Bring a linked user's earlier-watched titles under review now, synchronously.
    /// </summary>
    /// <remarks>
    /// The user's loop wakes right after so the intake the sweep queued is acted on now,
    /// not at the next event.
    /// </remarks>
    public int BringEarlierWatches(string serverUser)
    {
        // The connection is read in its own committed transaction before the sweep, which opens
        // its own work against the database.
        var connection = In(tx => SqlConnectionStore.Load(tx, serverUser));
        // Only a linked user is swept.
        if (connection is not { State: ConnectionState.Linked })
        {
            return 0;
        }

        var queued = BaselinePass.BringEarlierWatches(
            _db, new Scope(serverUser, connection.Account), _now());
        Wake(serverUser);
        return queued;
    }

    /// <summary>One user's status for the settings page.</summary>
    public UserStatus Status(string serverUser)
    {
        var status = In(tx =>
        {
            var connection = SqlConnectionStore.Load(tx, serverUser);
            var attempt = LinkAttempts.Latest(tx, serverUser);
            var status = new UserStatus
            {
                State = connection is null ? LinkState.NotLinked
                    : connection.State == ConnectionState.Unlinked ? LinkState.Unlinked
                    : connection.State == ConnectionState.NeedsRelink ? LinkState.NeedsRelink
                    : LinkState.Linked,
                Settings = UserSettings.Read(tx, serverUser, _profile),
                PendingReleases = ReleaseObligations.Of(tx, serverUser).Count,
                ReviewItems = Outbox.ForReview(tx, serverUser, 1000).Count(e => e.State == "review")
                    + (int)tx.Query(
                        "SELECT COUNT(*) FROM conflicts WHERE server_user = $1 AND resolved_at IS NULL",
                        serverUser)[0].Long(0)!.Value,
                BaselineCount = (int)tx.Query(
                    "SELECT COUNT(*) FROM item_classification WHERE server_user = $1 AND class = $2",
                    serverUser, PlayedProvenance.Baseline.ToString())[0].Long(0)!.Value,
                Username = connection?.Username,
                ToWatch = Playlists.Get(tx, serverUser)?.State,
            };

            // A failed attempt reads as failed only while the account is not linked.
            if (attempt is { Phase: "failed" }
                && (connection is null || connection.State != ConnectionState.Linked))
            {
                status.State = LinkState.Failed;
                status.Failure = attempt.Failure;
            }

            return status;
        });

        // A pending in-memory link outranks every stored state, including a failed one, because it
        // is checked after the database read.
        var pending = Links.PendingFor(serverUser);
        if (pending is not null)
        {
            status.State = LinkState.Pending;
            status.Pending = pending;
        }

        status.Trakt = _host.TraktState(serverUser);
        var loop = Existing(serverUser);
        if (loop is not null)
        {
            status.LastPassAt = loop.LastPassAt;
            status.LastPassOutcome = loop.LastPassOutcome;
        }

        return status;
    }

    /// <summary>Reset a review-state ToWatch playlist.</summary>
    public bool ResetToWatch(string serverUser)
    {
        var reset = In(tx =>
        {
            // Only a playlist in review state is reset; any other state, or no playlist, returns
            // false and wakes nothing.
            if (Playlists.Get(tx, serverUser)?.State != "review")
            {
                return false;
            }

            Playlists.Reset(tx, serverUser);
            return true;
        });
        if (reset)
        {
            Wake(serverUser);
        }

        return reset;
    }

    /// <summary>One identity-less play: a typed conflict, not a silent drop.</summary>
    public void ReportUnidentifiedPlay(string serverUser, ServerItemView item)
    {
        In(tx =>
        {
            var connection = SqlConnectionStore.Load(tx, serverUser);
            // Plays for unknown or unlinked users are not recorded; a user needing relink still
            // gets the conflict row.
            if (connection is not null && connection.State != ConnectionState.Unlinked)
            {
                Conflicts.Add(tx, new Scope(serverUser, connection.Account), item.ItemId,
                    "unidentified_play",
                    JsonSerializer.Serialize(
                        new Dictionary<string, object> { ["v"] = 1, ["item"] = item.ItemId }),
                    _now());
            }
            // The value is unused; it only satisfies the generic transaction helper.
            return 0;
        });
    }

    /// <summary>Every user the host reported connected.</summary>
    /// <remarks>
    /// Read from the durable runtime-owner rows rather than held in memory.
    /// </remarks>
    public IReadOnlyList<string> ConnectedUsers()
        => In(RuntimeOwners.Connected);

    /// <summary>Wake every connected user.</summary>
    public void WakeAll()
    {
        foreach (var user in ConnectedUsers())
        {
            Wake(user);
        }
    }

    /// <summary>Complete passes a user's loop has finished (tests).</summary>
    internal int PassesOf(string serverUser)
        => Existing(serverUser)?.Passes ?? 0;

    /// <summary>The user's sync engine, when their loop exists.</summary>
    internal UserSync? SyncOf(string serverUser)
        => Existing(serverUser)?.Sync;

    /// <summary>
    /// A Lazy whose value is not yet created counts as absent, so readers here never force a loop
    /// into existence; only Loop does that.
    /// </summary>
    private UserLoop? Existing(string serverUser)
        => _loops.TryGetValue(serverUser, out var existing) && existing.IsValueCreated
            ? existing.Value
            : null;

    /// <summary>Stop accepting work, cancel every loop, and wait for them up to a bound.</summary>
    public async Task StopAsync(TimeSpan? bound = null)
    {
        _stop.Cancel();
        Links.Stop();
        // StopAsync returns after the loops finish or the bound elapses, whichever comes first;
        // loops still running at the bound are not awaited further.
        await Task.WhenAny(
            Task.WhenAll(_loops.Values.Where(l => l.IsValueCreated).Select(l => l.Value.Task)),
            Task.Delay(bound ?? TimeSpan.FromSeconds(10)))
            .ConfigureAwait(false);
    }

    private UserLoop Loop(string serverUser)
    {
        var lazy = _loops.GetOrAdd(serverUser, user => new Lazy<UserLoop>(() =>
        {
            var options = _link();
            var loop = new UserLoop { User = user };
            // The settings delegates read loop.Settings at call time, so the refresh delegate that
            // reassigns it changes what later passes see without rebuilding the UserSync.
            loop.Sync = new UserSync(
                _db, user, _transport, options.ClientId, options.Resource,
                _host,
                Gate, _playerId,
                () => loop.Settings.Outbound(), _now, () => loop.Settings.Apply(),
                () => loop.Settings.SyncEnabled,
                () => loop.Settings = Settings(user));

            // The loop runs on the shared stop token, so StopAsync cancels every user's loop
            // together.
            loop.Task = Task.Run(() => RunAsync(loop, _stop.Token));
            return loop;
        }, LazyThreadSafetyMode.ExecutionAndPublication));
        // A loop that failed to build is forgotten, so the next wake or event builds it again
        // instead of meeting the cached exception.
        try { return lazy.Value; }
        catch { _loops.TryRemove(new KeyValuePair<string, Lazy<UserLoop>>(serverUser, lazy)); throw; }
    }

    private UserSettings Settings(string serverUser)
        => In(tx => UserSettings.Read(tx, serverUser, _profile));

    private async Task RunAsync(UserLoop loop, CancellationToken ct)
    {
        var first = true;
        while (!ct.IsCancellationRequested)
        {
            // The earliest instant any durable obligation for this user has to be
            // worked again. Idle until a signal or that due instant arrives, whichever
            // is sooner.
            DateTimeOffset? next;
            try
            {
                // The connection is loaded again after link recovery and release work, because
                // those steps may change the link state that the baseline check depends on.
                var connection = In(tx => SqlConnectionStore.Load(tx, loop.User));
                // Token recovery runs once, on the first pass, and only for a user
                // who has a connection record.
                if (first && connection is not null)
                {
                    // Token recovery runs only on the first iteration, since first is cleared
                    // right after even when the user has no connection yet.
                    await loop.Sync.RecoverTokensAsync(ct).ConfigureAwait(false);
                }

                first = false;
                next = await Links.RecoverAsync(loop.User, ct).ConfigureAwait(false);
                var releaseDue = await Links.WorkReleasesAsync(loop.User, ct).ConfigureAwait(false);
                // The sooner of the two due instants wins; a null on either side means that side
                // has nothing scheduled.
                if (releaseDue is not null && (next is null || releaseDue < next))
                {
                    next = releaseDue;
                }

                // The baseline pass runs only for a linked user whose baseline is not done.
                connection = In(tx => SqlConnectionStore.Load(tx, loop.User));
                if (connection is { State: ConnectionState.Linked }
                    && !In(tx => BaselineState.Done(tx, loop.User)))
                {
                    await BaselinePass.RunAsync(_host, _db, loop.User, _now, ct)
                        .ConfigureAwait(false);
                }

                var due = await loop.Sync.RunOnceAsync(ct).ConfigureAwait(false);
                if (due is not null && (next is null || due < next))
                {
                    next = due;
                }

                loop.LastPassAt = _now();
                loop.LastPassOutcome = "ok";
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception e)
            {
                _log(loop.User, e);
                loop.LastPassAt = _now();
                loop.LastPassOutcome = e.GetType().Name;
                // Only a failed pass waits out the retry backoff; a clean idle waits for its
                // signal.
                next = _now() + ErrorRetry;
            }

            // The pass counter rises after failed passes as well as clean ones; cancelled passes
            // break out before reaching it.
            Interlocked.Increment(ref loop.Passes);

            // No due instant means the loop sleeps until signalled; otherwise the wait is clamped,
            // so an overdue instant runs at once and a far one is rechecked after at most six
            // hours.
            var wait = next is null ? Timeout.InfiniteTimeSpan : Clamp(next.Value - _now());
            try
            {
                // WaitAsync returns true only when a signal arrived, not on timeout, so the
                // debounce delay applies to event-driven passes alone and a due-time wake runs
                // immediately.
                if (await loop.Signal.WaitAsync(wait, ct).ConfigureAwait(false)
                    && Debounce > TimeSpan.Zero)
                {
                    // Signals released during this delay stay in the semaphore, so events that
                    // arrive mid-debounce still produce at most one follow-up pass.
                    await _delay(Debounce, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private static TimeSpan Clamp(TimeSpan t)
    {
        // A due instant already in the past gives a negative span, which the semaphore wait would
        // not accept as a timeout, so it becomes zero.
        if (t < TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        // Six hours caps any single sleep; for example a due instant 30 hours away is reached
        // after five capped waits, each starting a fresh pass that recomputes the due instant.
        return t > TimeSpan.FromHours(6) ? TimeSpan.FromHours(6) : t;
    }

    /// <summary>
    /// Each call opens, commits and disposes one transaction; an exception from the work skips the
    /// commit.
    /// </summary>
    private T In<T>(Func<ISqlTransaction, T> work)
    {
        using var tx = _db.Begin();
        var result = work(tx);
        tx.Commit();
        return result;
    }

    /// <summary>One user's loop and the signal that wakes it.</summary>
    private sealed class UserLoop
    {
        public string User = "";
        /// <summary>
        /// The semaphore holds at most one pending signal, so any number of wakes between passes
        /// collapse into a single extra pass; the max count of 1 is what makes a second Release
        /// throw SemaphoreFullException, which Wake swallows.
        /// </summary>
        public readonly SemaphoreSlim Signal = new(0, 1);
        public UserSync? Sync;
        public Task Task = Task.CompletedTask;
        public volatile UserSettings Settings = new();
        public DateTimeOffset? LastPassAt;
        public string? LastPassOutcome;
        public int Passes;

        public void Wake()
        {
            // A full semaphore already means a pass is owed, so a further wake has nothing to add
            // and is dropped rather than counted.
            try { Signal.Release(); }
            catch (SemaphoreFullException) { }
        }
    }
}
