/*
 * Runs one sync pass for a server user and decides whether an earlier "unplayed" action still
 * stands. TargetIdentity finds the server items that name a title. It also judges whether a given
 * item is the same movie or episode. UnwatchClassifier uses those answers to sort an unwatch as
 * obsolete, valid or unresolved. UserSync holds the gate for the whole pass and loads the
 * connection. It then drives capabilities, feed, recovery, planning, pushing, applying and live
 * playback in that order. Per-account parts are cached and share one pacer, while capability flags
 * persist between passes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IxviTix.Sync.Api;
using IxviTix.Sync.Persistence;

namespace IxviTix.Sync.Engine;

internal static class TargetIdentity
{
    /// <summary>
    /// Yields pairs in a fixed order (tmdb, imdb, tvdb) and skips absent ids, so an id set gives
    /// zero to three pairs. Numbers use invariant culture, so 1234 becomes "1234" whatever the
    /// locale.
    /// </summary>
    internal static IEnumerable<(string Provider, string Value)> Pairs(Core.ProviderIds ids)
    {
        if (ids.Tmdb is { } tmdb)
            yield return ("tmdb", tmdb.ToString(CultureInfo.InvariantCulture));
        if (ids.Imdb is { } imdb)
            yield return ("imdb", imdb);
        if (ids.Tvdb is { } tvdb)
            yield return ("tvdb", tvdb.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Collects items of the given kind that share any stored id with the media. The dictionary
    /// keyed by ItemId keeps an item found through several ids only once, and the ordinal sort
    /// gives callers a stable order.
    /// </summary>
    internal static List<ServerItemRecord> Naming(ISqlTransaction tx, Scope scope, long media, string kind)
    {
        var unique = new Dictionary<string, ServerItemRecord>(StringComparer.Ordinal);
        foreach ((string idType, string idValue) in Replica.IdsOf(tx, scope, media))
            foreach (ServerItemRecord item in ServerItems.By(tx, kind, idType, idValue))
                unique[item.ItemId] = item;
        return unique.Values.OrderBy(i => i.ItemId, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Keeps only items from Naming where every id resolves to no replica title or to this media
    /// alone. For example, an item whose tmdb id resolves to two titles is dropped. An item with no
    /// ids passes, because All over an empty sequence is true.
    /// </summary>
    internal static List<ServerItemRecord> Mapped(
        ISqlTransaction tx, Scope scope, long media, string kind)
    {
        // Any kind other than "movie" is looked up among shows.
        string type = kind == "movie" ? "movie" : "show";
        return Naming(tx, scope, media, kind).Where(item =>
            Pairs(item.Ids).All(p => {
                IReadOnlyList<long> titles = Replica.TitlesBy(tx, scope, p.Provider, p.Value, type);
                return titles.Count == 0 || (titles.Count == 1 && titles[0] == media);
            })).OrderBy(i => i.ItemId, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// For a movie, the copies are the items naming the title. For an episode, they are every
    /// episode of every series naming the show, not just the one episode. Members of any key whose
    /// watched baseline points at targetKey are added either way.
    /// </summary>
    internal static HashSet<string> Copies(
        ISqlTransaction tx, Scope scope, long title, long? episode, string targetKey)
    {
        var copies = new HashSet<string>(StringComparer.Ordinal);
        if (episode is null)
        {
            foreach (ServerItemRecord movie in Naming(tx, scope, title, "movie"))
                copies.Add(movie.ItemId);
        }
        else
        {
            foreach (ServerItemRecord series in Naming(tx, scope, title, "series"))
                foreach (ServerItemRecord episodeItem in ServerItems.EpisodesOf(tx, series.ItemId))
                    copies.Add(episodeItem.ItemId);
        }
        // Only baselines aimed at this exact target contribute, and then every item grouped under
        // that baseline's key is added.
        foreach ((string baselineKey, string baselineTarget, _, _) in Baselines.OfTitle(tx, scope, title, "watched"))
        {
            if (baselineTarget == targetKey)
                foreach (string member in ItemKeys.Members(tx, scope, baselineKey))
                    copies.Add(member);
        }
        return copies;
    }

    /// <summary>
    /// Builds one title list per id pair. The answer is Yes when every list is exactly [title], and
    /// No when no list contains title and at least one is non-empty. Anything else is Unknown. For
    /// example, tmdb→[title] with imdb→[other] is Unknown, and an item with no ids is also Unknown.
    /// </summary>
    internal static SameTarget Movie(
        ISqlTransaction tx, Scope scope, Core.ProviderIds ids, long title)
    {
        List<IReadOnlyList<long>> matches = Pairs(ids).Select(
            p => Replica.TitlesBy(tx, scope, p.Provider, p.Value, "movie")).ToList();
        if (matches.Count == 0) return SameTarget.Unknown;
        if (matches.All(t => t.Count == 1 && t[0] == title)) return SameTarget.Yes;
        if (matches.All(t => !t.Contains(title)) && matches.Any(t => t.Count > 0))
            return SameTarget.No;
        return SameTarget.Unknown;
    }

    internal static SameTarget Episode(
        ISqlTransaction tx, ServerItemRecord item, long show, long episode, DateTimeOffset now)
    {
        // No index for the show means the episode cannot be placed, so the answer is Unknown
        // rather than No.
        var index = Persistence.Identity.Index(tx, show, now, null, Persistence.Identity.IndexFor);
        if (index is null) return SameTarget.Unknown;
        var match = Core.EpisodeMatcher.Match(
            new Core.ServerEpisode(item.ItemId, item.Ids, null, null, null), index);
        if (match.Kind != Core.EpisodeMatchKind.Matched) return SameTarget.Unknown;
        // Comparing the matched episode with the requested one turns a match into Yes or No.
        return match.Episode.MpId == episode ? SameTarget.Yes : SameTarget.No;
    }
}

internal static class UnwatchClassifier
{
    /// <summary>
    /// Looks for the same item being watched after the unplayed action, first in later watch
    /// actions and then in observed or recorded play evidence.
    /// </summary>
    internal static bool OwnItemWatchedAgain(ISqlTransaction tx, Scope scope, ActionRecord unplayed)
    {
        foreach ((string watchedItem, _) in Actions.WatchesAfter(tx, scope, unplayed.Seq, unplayed.Id))
            if (watchedItem == unplayed.ItemId)
                return true;
        return WatchEvidenceAfter(tx, scope, unplayed.Seq).Contains(unplayed.ItemId);
    }

    /// <summary>
    /// A later watch of the same item, or an action aimed at the same target, makes the unwatch
    /// Obsolete. Watches of copies that cannot be proven to be another target make it Unresolved,
    /// and otherwise it is Valid. A key that does not parse is Unresolved at once.
    /// </summary>
    internal static UnwatchStanding Classify(
        ISqlTransaction tx, Scope scope, ActionRecord unplayed, string targetKey, DateTimeOffset now)
    {
        if (!OutboxRunner.TryParseKey(targetKey, out long title, out long? episode))
            return UnwatchStanding.Unresolved;
        bool unproven = false;
        HashSet<string>? copies = null;

        foreach ((string played, string? toKey) in Actions.WatchesAfter(tx, scope, unplayed.Seq, unplayed.Id))
        {
            if (played == unplayed.ItemId || toKey == targetKey) return UnwatchStanding.Obsolete;
            // A later watch action with no target key, on a copy, cannot be placed. An action
            // carrying a different key is ignored.
            if (toKey is null && Copies().Contains(played)) unproven = true;
        }
        foreach (string watched in WatchEvidenceAfter(tx, scope, unplayed.Seq))
        {
            if (watched == unplayed.ItemId) return UnwatchStanding.Obsolete;
            if (!Copies().Contains(watched)) continue;

            // A copy with no server item record cannot be checked and therefore counts as
            // unproven.
            ServerItemRecord? item = ServerItems.Get(tx, watched);
            SameTarget proof = item is null ? SameTarget.Unknown
                : episode is null ? TargetIdentity.Movie(tx, scope, item.Ids, title)
                : TargetIdentity.Episode(tx, item, title, episode.Value, now);
            // A copy proven to be this same target makes the unwatch obsolete, as it is the same
            // title watched again elsewhere; a copy proven to be another target says nothing.
            if (proof == SameTarget.Yes) return UnwatchStanding.Obsolete;
            if (proof == SameTarget.Unknown) unproven = true;
        }
        // Valid needs every later watch of a copy to be proven a different target.
        return unproven ? UnwatchStanding.Unresolved : UnwatchStanding.Valid;

        // Builds the copy set lazily, at most once per call, and only when a later watch needs it.
        HashSet<string> Copies() => copies ?? (copies = TargetIdentity.Copies(
            tx, scope, title, episode, targetKey));
    }

    /// <summary>
    /// Merges items whose observed "played" field changed to "1" after the tick with play evidence
    /// after it. Duplicates are removed ordinally.
    /// </summary>
    private static IReadOnlyList<string> WatchEvidenceAfter(
        ISqlTransaction tx, Scope scope, long afterTick)
        => ObservedFields.ChangedAfter(tx, scope.ServerUser, "played",
                "1", afterTick)
            .Concat(PlayEvidence.After(tx, scope, afterTick))
            .Distinct(StringComparer.Ordinal)
            .ToList();
}

/// <summary>
/// Sync for one server user: token coordination, transport and gate.
/// <para>
/// <b>One pacer for everything</b> (capability check, feed follow, planning, pushing,
/// application and scrobbling), because a burst on the live path must be visible to
/// the backfill and the other way round.
/// </para>
/// </summary>
public sealed class UserSync
{
    /// <summary>
    /// Base spacing between passes; RunOnceAsync adds 0 to 29 seconds of jitter.
    /// </summary>
    public static readonly TimeSpan FeedEvery = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan CapabilitiesEvery = TimeSpan.FromHours(1);
    /// <summary>
    /// Used instead of the hourly interval while writes or scrobbling is reported off.
    /// </summary>
    public static readonly TimeSpan CapabilitiesWhileOff = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Availability never reports a recheck sooner than this from now.
    /// </summary>
    public static readonly TimeSpan CapabilitiesRetry = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Everything bound to one account. All the parts receive the same Pacer instance.
    /// </summary>
    private sealed class Parts
    {
        public long Account;
        public Pacer Pacer = null!;
        public FeedFollower Feed = null!;
        public OutboundPlanner Planner = null!;
        public OutboxRunner Runner = null!;
        public LiveScrobbler Live = null!;
        public ServerApplier Applier = null!;
    }

    private readonly ISqlDatabase _db;
    private readonly string _serverUser;
    private readonly PlatformTransport _transport;
    private readonly TokenCoordinator _tokens;
    private readonly IMediaServerHost _host;
    private readonly LinkGate _gate;
    private readonly string _playerId;
    private readonly Func<SyncSwitches> _switches;
    private readonly Func<ApplySwitches> _applySwitches;
    private readonly Func<bool> _enabled;
    private readonly Action _beforePass;
    private readonly Func<DateTimeOffset> _now;
    private readonly Random _jitter = new();

    private Parts? _parts;
    /// <summary>
    /// Set from the capability answer and false until one is read.
    /// </summary>
    private volatile bool _scrobbleAllowed;
    /// <summary>
    /// Both start true, so before any capability answer playback is queued and services are treated
    /// as on.
    /// </summary>
    private volatile bool _writesAvailable = true;
    private volatile bool _scrobbleAvailable = true;
    /// <summary>
    /// MinValue means no answer has been taken for the current account, so the check is due at
    /// once.
    /// </summary>
    private DateTimeOffset _capabilitiesAt = DateTimeOffset.MinValue;

    /// <param name="now">
    /// Replaces the clock everywhere; absent means the current UTC time.
    /// </param>
    public UserSync(ISqlDatabase db, string serverUser, PlatformTransport transport,
        string clientId, string resource, IMediaServerHost host, LinkGate gate,
        string? playerId, Func<SyncSwitches> switches, Func<DateTimeOffset>? now = null,
        Func<ApplySwitches>? applySwitches = null, Func<bool>? enabled = null,
        Action? beforePass = null)
    {
        _applySwitches = applySwitches ?? (() => new ApplySwitches());
        _enabled = enabled ?? (() => true);
        _beforePass = beforePass ?? (() => { });
        _db = db;
        _serverUser = serverUser;
        _transport = transport;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        // The coordinator gets its own store over the same database and user, plus the same clock
        // as everything else.
        _tokens = new TokenCoordinator(
            new SqlConnectionStore(db, serverUser), transport, clientId, resource, _now);
        _host = host;
        _gate = gate;
        _playerId = playerId!;
        _switches = switches;
    }

    public bool ScrobbleAllowed => _scrobbleAllowed;

    public Task RecoverTokensAsync(CancellationToken ct) => _tokens.RecoverAsync(ct);

    public void Live(PlaybackEvent e)
    {
        // Playback is dropped while either service is off, or before the first pass has built the
        // parts.
        if (_writesAvailable && _scrobbleAvailable) _parts?.Live.Enqueue(e);
    }

    /// <summary>One pass: check capabilities, follow, recover applications, plan, push, apply, drain playback.</summary>
    public async Task<DateTimeOffset?> RunOnceAsync(CancellationToken ct)
    {
        using GateHold hold = await _gate.EnterAsync(_serverUser, ct).ConfigureAwait(false);
        // Runs under the gate, before the enabled check, on every pass.
        _beforePass();
        // Null tells the caller there is no next due time.
        if (!_enabled())
            return null;

        ConnectionRecord? conn;
        using (ISqlTransaction tx = _db.Begin())
        {
            conn = SqlConnectionStore.Load(tx, _serverUser);
            tx.Commit();
        }
        // A missing or unlinked connection does no work.
        if (conn is null || conn.State != ConnectionState.Linked) return null;
        LinkBinding link = conn.Binding;
        Parts parts = PartsFor(conn.Account);
        // For example, now 12:00:00 with jitter 17 gives 12:05:17, and later due times can only
        // pull this earlier through Min.
        DateTimeOffset next = _now() + FeedEvery
            + TimeSpan.FromSeconds(_jitter.Next(0, 30));

        try
        {
            await CapabilitiesAsync(hold, link, parts, ct).ConfigureAwait(false);
            FeedRun feed = await parts.Feed.FollowAsync(hold, link, ct).ConfigureAwait(false);
            if (feed.Kind == FeedRunKind.Wait) next = Min(next, feed.NotBefore);

            bool usable;
            using (ISqlTransaction tx = _db.Begin())
            {
                // Generation 0 means no usable replica yet, so planning, pushing and applying are
                // skipped, though recovery still runs.
                usable = Replica.Generations(tx, new Scope(_serverUser, conn.Account))
                    .Generation != 0;
                tx.Commit();
            }
            await parts.Applier.RecoverAsync(hold, ct).ConfigureAwait(false);
            // Read once, so planning, pushing and the live drain see the same switch within a
            // pass.
            bool reporting = _switches().ServerToMp;
            if (usable && reporting)
            {
                var proposed = await parts.Planner.PlanAsync(hold, link, ct).ConfigureAwait(false);
                if (proposed is { } earliest) next = Min(next, earliest);
                // The runner is told which services are on and when capabilities will next be
                // checked.
                DateTimeOffset? pushDue = await parts.Runner.RunAsync(
                    hold, link, ct, Availability(parts)).ConfigureAwait(false);
                if (pushDue is { } pd) next = Min(next, pd);
            }
            if (usable)
            {
                DateTimeOffset? applyDue = await parts.Applier.ApplyAsync(hold, link, ct)
                    .ConfigureAwait(false);
                if (applyDue is { } ad) next = Min(next, ad);
            }
            if (reporting && _scrobbleAvailable && _writesAvailable) await parts.Live.DrainAsync(hold, ct).ConfigureAwait(false);
            // Playback queued while reporting or scrobbling is off is dropped.
            else parts.Live.Discard();

            // Floors the result at one second ahead: a due time 3 s in the past becomes now+1 s.
            return next < _now().AddSeconds(1) ? _now().AddSeconds(1) : next;
        }
        catch (TemporarilyUnavailableException e)
        {
            return _now() + e.RetryAfter;
        }
        catch (NeedsRelinkException)
        {
            return null;
        }
        catch (LinkChangedException)
        {
            // A changed link asks for an immediate rerun.
            return _now();
        }
        catch (IntegrationReleasedException)
        {
            var dead = conn.Copy();
            dead.State = ConnectionState.NeedsRelink;
            // CancellationToken.None keeps the save from being abandoned by the pass's token. The
            // next pass then stops at the link-state check.
            await new SqlConnectionStore(_db, _serverUser).SaveAsync(
                dead, CancellationToken.None).ConfigureAwait(false);
            return null;
        }
    }

    /// <summary>
    /// Everything per-account lives here; a relink to another account builds a fresh
    /// set without reusing a cursor of one account as another account's.
    /// </summary>
    private Parts PartsFor(long account)
    {
        if (_parts is not null && _parts.Account == account) return _parts;
        var scope = new Scope(_serverUser, account);
        // Each sender binds the same user, tokens and transport, and CapabilitiesAsync builds
        // another one alike.
        var sender = new BoundSender(_serverUser, _tokens, _transport);
        // One pacer per account, handed to every part below.
        var pacer = new Pacer(_now);
        // One resolver is shared by the planner, runner, live scrobbler and applier.
        var identity = new IdentityResolver(_db, scope, sender, pacer, _now);
        _parts = new Parts
        {
            Account = account,
            Pacer = pacer,
            Feed = new FeedFollower(_db, scope, sender, pacer, _now),
            Planner = new OutboundPlanner(_db, scope, identity, _host, _playerId, _switches, _now),
            Runner = new OutboxRunner(_db, scope, sender, pacer, _host, _now, identity, _switches),
            Live = new LiveScrobbler(_db, scope, sender, identity, pacer, _host, _playerId, _now),
            Applier = new ServerApplier(_db, scope, _host, sender, identity, pacer,
                _applySwitches, _now)
        };
        _capabilitiesAt = DateTimeOffset.MinValue;  // a new account has its own answer
        return _parts;
    }

    /// <summary>
    /// One hour while both services are on, five minutes otherwise.
    /// </summary>
    private TimeSpan CapabilitiesInterval =>
        (_writesAvailable && _scrobbleAvailable) ? CapabilitiesEvery : CapabilitiesWhileOff;

    private ServiceAvailability Availability(Parts parts)
    {
        // Checked more often while a service is off, so a restore is picked up soon.
        DateTimeOffset notBefore = _capabilitiesAt == DateTimeOffset.MinValue
            ? _now() : _capabilitiesAt + CapabilitiesInterval;
        DateTimeOffset pacerNotBefore = parts.Pacer.NotBefore(RequestClass.Request);
        if (pacerNotBefore > notBefore) notBefore = pacerNotBefore;
        DateTimeOffset retry = _now() + CapabilitiesRetry;
        return new ServiceAvailability(_writesAvailable, _scrobbleAvailable,
            notBefore < retry ? retry : notBefore);
    }

    private async Task CapabilitiesAsync(
        GateHold hold, LinkBinding link, Parts parts, CancellationToken ct)
    {
        // It shares the request pacer with the other requests: counted on its own it would
        // make the rate limit understate what we actually send.
        if (_now() - _capabilitiesAt < CapabilitiesInterval ||
            parts.Pacer.NotBefore(RequestClass.Request) > _now()) return;
        var sender = new BoundSender(_serverUser, _tokens, _transport);
        ApiAnswer answer = await sender.SendAsync(hold, link, HttpMethod.Get,
            "v1/capabilities", null, null, ct).ConfigureAwait(false);
        // The answer is counted by the pacer whatever its kind, before the kind is checked.
        parts.Pacer.Observe(RequestClass.Request, answer);
        // A non-Ok answer leaves flags and timestamp unchanged, so the check is tried again on a
        // later pass.
        if (answer.Kind != AnswerKind.Ok) return;
        try
        {
            using JsonDocument document = JsonDocument.Parse(answer.Body);
            JsonElement root = document.RootElement;
            // Allowed only when "scrobble" is an object whose "allowed" is literally true, and a
            // missing property means not allowed.
            _scrobbleAllowed = root.TryGetProperty("scrobble", out JsonElement scrobble) &&
                               scrobble.ValueKind == JsonValueKind.Object &&
                               scrobble.TryGetProperty("allowed", out JsonElement a) &&
                               a.ValueKind == JsonValueKind.True;
            // Off only when a service explicitly says available:false, and a missing entry counts
            // as available.
            _writesAvailable = !Off(root, "writes");
            _scrobbleAvailable = !Off(root, "scrobble");
            // Stamped only after the whole body parsed. Malformed JSON leaves the timestamp unset,
            // so the check retries.
            _capabilitiesAt = _now();
        }
        catch (JsonException) { }
    }

    private static bool Off(JsonElement root, string service) =>
        root.TryGetProperty(service, out JsonElement element) &&
        element.ValueKind == JsonValueKind.Object &&
        element.TryGetProperty("available", out JsonElement available) &&
        available.ValueKind == JsonValueKind.False;

    /// <summary>
    /// On a tie the first argument is returned.
    /// </summary>
    private static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => b < a ? b : a;
}
