/*
 * Pushes the service's per-title feedback into a media server's per-user item data while holding
 * the gate for one server user. A run first settles journal rows left by earlier runs, sweeps the
 * whole library at most once a day, then takes up to fifty dirty titles and resolves each to its
 * mapped server items: movies, series and matched episodes. For each item, favourite, rating,
 * watched state and playback position are reconciled against stored baselines and field
 * acknowledgements. Every write is journalled as a pending application before the server call and
 * turned into a new baseline afterwards, which lets RecoverAsync settle rows an interrupted run
 * left behind. Unwatches are verified with the service before they are applied. Finally the
 * to-watch playlist moves through reserved, attempted and ready states, with every database step
 * in a short transaction opened by In.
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
using IxviTix.Sync.Core;
using IxviTix.Sync.Persistence;

namespace IxviTix.Sync.Engine {
    /// <summary>Applies the service's feedback — favourites, ratings, watched state, resume
    /// points and the to-watch playlist — to the media server's items. Every run requires
    /// the gate hold for the server user.</summary>
    public sealed class ServerApplier {
        /// <summary>
        /// A journalled write older than this is settled by RecoverAsync rather than left to the
        /// run that created it.
        /// </summary>
        public static readonly TimeSpan RecoverAfter = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Delay returned whenever a title or field has to be tried again: a fenced field, a
        /// missing item key, active playback, a failed apply, a pending unwatch or an unavailable
        /// episode index.
        /// </summary>
        private static readonly TimeSpan Retry = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Upper bound on dirty titles handled per ApplyAsync call; any others stay dirty and are
        /// reported through ApplyDirty.EarliestDue.
        /// </summary>
        private const int TitlesPerRun = 50;
        /// <summary>
        /// Every read and write below runs through In, which opens and commits a transaction on
        /// this database per call.
        /// </summary>
        private readonly ISqlDatabase _db;
        private readonly Scope _scope;
        private readonly IMediaServerHost _host;
        private readonly BoundSender _sender;
        private readonly IdentityResolver _resolver;
        private readonly Pacer _pacer;
        private readonly Func<ApplySwitches> _switches;
        private readonly Func<DateTimeOffset> _now;
        /// <summary>
        /// Set after the first run that passes the early checks, so the playlist is marked stale
        /// once per instance and its contents are rewritten even when the stored contents still
        /// match.
        /// </summary>
        private bool _started;
        /// <summary>
        /// Maps "itemKey|targetKey" to the instant a pending unwatch was first seen. That instant
        /// is handed to FreshIndexAsync as since on every later attempt. It lives only in memory,
        /// so a new instance starts the observation again.
        /// </summary>
        private readonly Dictionary<string, DateTimeOffset> _clearSince =
            new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);

        public ServerApplier(ISqlDatabase db, Scope scope,
                             IMediaServerHost host, BoundSender sender, IdentityResolver resolver,
                             Pacer pacer, Func<ApplySwitches> switches,
                             Func<DateTimeOffset> now = null) {
            _db = db;
            _scope = scope;
            _host = host;
            _sender = sender;
            _resolver = resolver;
            _pacer = pacer;
            _switches = switches;
            // Without a supplied clock the UTC system clock is used; every timestamp in this class
            // comes from _now.
            _now = now ?? (() => DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Every per-user record and host call below is keyed by the scope's server user.
        /// </summary>
        private string User => _scope.ServerUser;

        /// <summary>Drains pending local changes to the server, then runs the ToWatch roster.
        /// The earliest instant still worth asking for is returned.</summary>
        public async Task<DateTimeOffset?> ApplyAsync(GateHold hold,
                                                      LinkBinding link, CancellationToken ct) {
            // The hold must belong to this server user before anything is read or written.
            hold.Require(User);
            // Switches are read once, so every title in this run sees the same settings.
            var switches = _switches();
            // A null result means no wake-up instant is requested.
            if (!switches.MpToServer) return null;
            // Nothing is applied while the host's sync state for this user does not allow sync.
            if (!TraktRules.SyncAllowed(_host.TraktState(User))) return null;
            // Applying waits until the baseline pass has finished for this user and the Replica
            // has a generation other than zero.
            if (!In(tx => BaselineState.Done(tx, User) && Replica.Generations(tx, _scope).Generation != 0)) return null;

            // Claims left over from an earlier run are resolved before any new one is made.
            await RecoverAsync(hold, ct).ConfigureAwait(false);

            // Runs once per instance, so the first playlist step after construction rewrites the
            // server playlist.
            if (!_started) {
                In(tx => Playlists.MarkStale(tx, User));
                _started = true;
            }

            // A sweep runs when none is recorded or the last one is at least a day old; with the
            // last sweep 23 hours ago it is skipped.
            if (In(tx => {
                DateTimeOffset? last = ApplySweep.Last(tx, _scope);
                return last == null || _now() - last.Value >= TimeSpan.FromDays(1);
            })) await SweepAsync(ct).ConfigureAwait(false);

            // Holds the smallest retry instant returned by any deferred title.
            DateTimeOffset? next = null;
            // Each (title, markedAt) pair is handed back unchanged to Clear or Defer, identifying
            // the mark this pass consumed.
            foreach (var (media, markedAt) in In(tx =>
                    ApplyDirty.Next(tx, _scope, _now(), TitlesPerRun))) {
                // A null result means every copy of the title was applied or needed nothing; a
                // non-null result is the earliest instant worth retrying.
                var retry = await ApplyTitleAsync(hold, link, media, switches, ct).ConfigureAwait(false);
                // Only a title fully applied may be forgotten; anything else is deferred.
                if (retry == null) In(tx => ApplyDirty.Clear(tx, _scope, media, markedAt));
                else {
                    // The deferred title gets its own retry instant, and next keeps the minimum
                    // across titles.
                    In(tx => ApplyDirty.Defer(tx, _scope, media, markedAt, retry.Value));
                    if (next == null || retry < next) next = retry;
                }
            }
            // Titles beyond the fifty taken here, or deferred earlier, report their own due
            // instant. With next at 12:01 and due at 12:00:30, 12:00:30 is returned.
            var due = In(tx => ApplyDirty.EarliestDue(tx, _scope, _now()));
            if (due != null && (next == null || due < next)) next = due;
            // The playlist step runs whether or not any title was dirty.
            if (switches.ToWatch) {
                await ToWatchAsync(switches, ct).ConfigureAwait(false);
            }
            return next;
        }

        /// <summary>Reads the whole library page by page, records newly discovered items and
        /// first observations, then marks every known title for another apply pass.</summary>
        private async Task SweepAsync(CancellationToken ct) {
            // A null cursor asks for the first page; the loop ends when the host returns no next
            // cursor.
            string cursor = null;
            do {
                var page = await _host.ItemsAsync(User, BaselinePass.Kinds, cursor, ct).ConfigureAwait(false);
                // Each page is stored in its own transaction, so pages already read stay committed
                // if a later page request throws.
                In(tx => {
                    foreach (var item in page.Items) {
                        var now = _now();
                        // Only an item without a recorded observation gets a baseline observation.
                        bool unobserved = !ObservedFields.Get(tx, User, item.ItemId, "played").Exists;
                        Intake.Discovered(tx, _scope, item, now);
                        if (unobserved) BaselinePass.Observe(tx, User, item, now);
                    }
                });
                cursor = page.Next;
            } while (cursor != null);
            // Every known title is a candidate.
            In(tx => {
                // After a sweep every Replica title is marked dirty, the sweep instant is recorded
                // for the daily check, and the playlist is marked stale.
                foreach (var (media, _) in Replica.All(tx, _scope))
                    ApplyDirty.Mark(tx, _scope, media, _now());
                ApplySweep.Mark(tx, _scope, _now());
                Playlists.MarkStale(tx, User);
            });
        }

        /// <summary>One title's feedback applied to each of its mapped items.
        /// Returns the earliest instant worth retrying a copy that was not applied.</summary>
        private async Task<DateTimeOffset?> ApplyTitleAsync(GateHold hold,
                                                          LinkBinding link, long media,
                                                          ApplySwitches switches,
                                                          CancellationToken ct) {
            // A null replica means the title is no longer in the Replica.
            var replica = In(tx => Replica.Title(tx, _scope, media));
            // A title absent from the Replica is handled through its stored baselines.
            if (replica == null) return await DeletedTitleAsync(hold, link, media, switches, ct)
                .ConfigureAwait(false);
            var view = ReplicaView.Of(replica);
            DateTimeOffset? retry = null;
            // Shared by every ApplyItemAsync call for this title, so a given item key and target
            // is visited once even when several mapped items share one key.
            var done = new HashSet<string>(StringComparer.Ordinal);
            // A movie copy gets every field. Favourite is left null, and so untouched, when the
            // title is not in the library.
            if (replica.MediaType == "movie") {
                foreach (var item in Mapped(media, "movie")) {
                    var want = new Desired {
                        TargetKey = "mp:" + media.ToString(CultureInfo.InvariantCulture),
                        InLibrary = view.InLibrary,
                        Favorite = view.InLibrary ? view.Favorite : (bool?)null,
                        RatingApplies = true, Rating = view.Rating,
                        Watched = view.MovieWatched(),
                        Point = view.Point(null), Title = media,
                    };
                    var r = await ApplyItemAsync(hold, link, item, want, switches, done, ct)
                        .ConfigureAwait(false);
                    // Min treats null as no constraint, so retry stays the earliest real instant
                    // among copies.
                    retry = Min(retry, r);
                }
                return retry;
            }
            // A media type other than movie or show yields null, so the caller clears its dirty
            // mark.
            if (replica.MediaType != "show") return null;
            // Series items carry favourite and rating only; ApplyItemAsync skips the watched field
            // for the series kind, and Point stays null.
            var series = Mapped(media, "series");
            foreach (var item in series) {
                var want = new Desired {
                    TargetKey = "mp:" + media.ToString(CultureInfo.InvariantCulture),
                    InLibrary = view.InLibrary,
                    Favorite = view.InLibrary ? view.Favorite : (bool?)null,
                    RatingApplies = true, Rating = view.Rating,
                    Title = media,
                };
                var r = await ApplyItemAsync(hold, link, item, want, switches, done, ct)
                    .ConfigureAwait(false);
                retry = Min(retry, r);
            }
            // Episodes are reached only through mapped series items, so a show with none of them
            // stops here.
            if (series.Count == 0) return retry;
            // The episode index is needed to match server episodes; without it the whole title
            // retries at the resolver's NotBefore, or one minute from now.
            var (index, unavailable) = await _resolver.IndexForAsync(hold, link, media, ct).ConfigureAwait(false);
            if (index == null) return Min(retry, unavailable?.NotBefore ?? _now() + Retry);
            // Each server episode under each mapped series is matched against the service's
            // episode tree.
            foreach (var item in series) {
                foreach (var server in In(tx =>
                        ServerItems.EpisodesOf(tx, item.ItemId))) {
                    // An episode file spanning several numbers is not applied.
                    if (server.Number != null && server.NumberEnd != null
                            && server.NumberEnd > server.Number)
                        continue;
                    var match = EpisodeMatcher.Match(new ServerEpisode(server.ItemId,
                        server.Ids, server.Season, server.Number, null), index);
                    // An unmatched episode is skipped without asking for a retry.
                    if (match.Kind != EpisodeMatchKind.Matched) continue;
                    long ep = match.Episode.MpId;
                    // Episode targets use keys of the form "mp:<title>/ep:<episode>". Favourite
                    // stays null, so episodes never get a favourite write.
                    var want = new Desired {
                        TargetKey = "mp:" + media.ToString(CultureInfo.InvariantCulture)
                                    + "/ep:" + ep.ToString(CultureInfo.InvariantCulture),
                        InLibrary = view.InLibrary, RatingApplies = true,
                        Rating = view.EpisodeRating(ep), Watched = Summary(view.EpisodeWatched(ep)),
                        Point = view.Point(ep), Title = media, Episode = ep,
                    };
                    var r = await ApplyItemAsync(hold, link, server, want, switches, done, ct)
                        .ConfigureAwait(false);
                    retry = Min(retry, r);
                }
            }
            return retry;
        }

        /// <summary>A title the Replica no longer knows: every copy that still carries a
        /// watched baseline for one of its targets is applied with an unwatched wish, unless
        /// its identity names another title.</summary>
        private async Task<DateTimeOffset?> DeletedTitleAsync(GateHold hold,
                                                            LinkBinding link, long media,
                                                            ApplySwitches switches,
                                                            CancellationToken ct) {
            // Each stored watched baseline of the title names an item key and a target key.
            DateTimeOffset? retry = null;
            var done = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (itemKey, targetKey, watched, _) in In(tx =>
                    Baselines.OfTitle(tx, _scope, media, "watched"))) {
                // Only baselines holding "true" with a target key that parses into a title and
                // optional episode are considered.
                if (watched != "true"
                        || !OutboxRunner.TryParseKey(targetKey, out long title, out long? episode))
                    continue;
                // Every server item behind the item key is visited; an item no longer stored on
                // the server side is skipped.
                foreach (var member in In(tx => ItemKeys.Members(tx, _scope, itemKey))) {
                    var item = In(tx => ServerItems.Get(tx, member));
                    // A copy whose identity now names a different Replica title is left alone, so
                    // that title's own watched state is not overwritten.
                    if (item == null || In(tx => NamesAnotherTitle(tx, item, title))) continue;
                    // Only Watched is set. InLibrary and RatingApplies are false and Favorite is
                    // null, and with no Point the position reset cannot apply, so only the watched
                    // field can change.
                    var want = new Desired {
                        TargetKey = targetKey,
                        Title = title,
                        Episode = episode,
                        Watched = (false, 0, null),
                    };
                    var r = await ApplyItemAsync(hold, link, item, want, switches, done, ct)
                        .ConfigureAwait(false);
                    retry = Min(retry, r);
                }
            }
            return retry;
        }

        /// <summary>Whether the copy's identity (the series' for an episode) still names some
        /// other title in the Replica.</summary>
        private bool NamesAnotherTitle(ISqlTransaction tx, ServerItemRecord item, long title) {
            // Movies are looked up as movie titles and everything else as show titles; an episode
            // is judged by its series' ids.
            string type = item.Kind == "movie" ? "movie" : "show";
            return TargetIdentity.Pairs(item.Kind == "episode" ? item.SeriesIds : item.Ids)
                .Any(p => Replica.TitlesBy(tx, _scope, p.Provider, p.Value, type)
                                 .Any(t => t != title));
        }

        /// <summary>A watched projection for the journal: no timestamp once the title is
        /// watchless.</summary>
        private static (bool Watched, int Count, DateTimeOffset? Last) Summary((bool Watched, int Count, bool Claimed, DateTimeOffset? Last) w)
            => (w.Watched, w.Count, w.Claimed && w.Count == 0 ? null : w.Last);

        /// <summary>
        /// Items mapped to the title for the given kind, read in their own transaction.
        /// </summary>
        private List<ServerItemRecord> Mapped(long media, string kind) =>
            In(tx => TargetIdentity.Mapped(tx, _scope, media, kind));

        /// <summary>One server item against one title's feedback. A field with a pending
        /// write anywhere in the item's shared group is left alone and retried later.</summary>
        private async Task<DateTimeOffset?> ApplyItemAsync(GateHold hold,
                                                         LinkBinding link, ServerItemRecord item, Desired want,
                                                         ApplySwitches switches, HashSet<string> done,
                                                         CancellationToken ct) {
            // The shared group lists items that share user data with this one; the item is added
            // if the host left it out.
            var shared = await _host.SharedGroupAsync(item.ItemId, ct).ConfigureAwait(false);
            var group = shared.Contains(item.ItemId) ? shared : shared.Concat(new[] { item.ItemId }).ToList();
            var current = await _host.ItemAsync(User, item.ItemId, ct).ConfigureAwait(false);
            var data = current?.UserData;
            // With no user data there is nothing to reconcile and nothing to retry.
            if (data == null) return null;
            // The item key ties baselines to this group and target; until one exists the item is
            // retried in a minute.
            var itemKey = In(tx => ItemKeys.For(tx, _scope, group, want.TargetKey));
            if (itemKey == null) return _now() + Retry;
            // One visit per item key and target per run.
            if (!done.Add(itemKey + "|" + want.TargetKey)) return null;

            // All field writes for the item go into one server call. Each pending tuple holds the
            // field, the server's value before the write, the value written, the service value and
            // an optional watched summary.
            var change = new UserDataChange();
            var pending = new List<(string Field, string PreimageEnc, string ExpectedEnc,
                                    string MpEnc, string Summary)>();
            var lost = new List<string>();
            DateTimeOffset? retry = null;
            // Set when any field is skipped because a shared member holds a pending write; it adds
            // a retry at the end.
            bool fenced = false;
            // Any shared member may still hold one of our pending writes for the field.
            bool Fenced(ISqlTransaction tx, string field) {
                // Checks every group member, not only this item, because a write to one shared
                // member shows on all of them.
                bool hit = group.Any(m => PendingApplications.Exists(tx, _scope, m, field));
                fenced |= hit;
                return hit;
            }

            // Favourite and rating are reconciled in one transaction.
            In(tx => {
                if (want.Favorite != null && !Fenced(tx, "favorite")) {
                    // A known acknowledgement overrides the wish: with a wish of true and an ack
                    // of "0", expected is false.
                    var ack = FieldAcks.Get(tx, _scope, want.TargetKey, "favorite");
                    bool expected = ack.Known ? ack.Value == "1" : want.Favorite.Value;
                    // The decision weighs the stored baseline, the expected value and the server's
                    // current value.
                    var d = FieldReconciler.Decide(
                        Baselines.Get<bool>(tx, _scope, itemKey, "favorite", want.TargetKey),
                        expected, data.IsFavorite, mpToServer: true, serverToMp: true);
                    // The closure runs only for a server write; the written flag is recorded as
                    // both the expected value and the service value.
                    Act(tx, d, itemKey, want.TargetKey, "favorite", item.ItemId,
                        expected ? "1" : "0", Flag(data.IsFavorite), lost, v => {
                            change.IsFavorite = v;
                            pending.Add(("favorite", Flag(data.IsFavorite), Flag(v), Flag(v), null));
                        });
                }
                // The rating needs the ratings switch and the title in the library. Fenced is
                // checked last, so fenced is set only for a field actually considered.
                if (want.RatingApplies && switches.RatingsToServer && want.InLibrary
                        && !Fenced(tx, "rating")) {
                    var ack = FieldAcks.Get(tx, _scope, want.TargetKey, "rating");
                    // An acknowledged null means the rating is cleared; any other text is parsed
                    // with the invariant culture.
                    double? expected = ack.Known
                        ? (ack.Value == null ? (double?)null
                                             : double.Parse(ack.Value, CultureInfo.InvariantCulture))
                        : want.Rating;
                    var d = FieldReconciler.Decide(
                        Baselines.Get<double?>(tx, _scope, itemKey, "rating", want.TargetKey),
                        expected, data.Rating, mpToServer: true, serverToMp: true);
                    Act(tx, d, itemKey, want.TargetKey, "rating", item.ItemId,
                        RatingText(expected), RatingText(data.Rating), lost, v => {
                            // A null rating sets ClearRating, because a null Rating means no
                            // change.
                            if (v == null) change.ClearRating = true; else change.Rating = v;
                            pending.Add(("rating", RatingText(data.Rating), RatingText(v), RatingText(v), null));
                        });
                }
            });

            // Series items carry no watched state. A guard or a fence defers only the watched
            // field; the other fields continue.
            if (item.Kind != "series") {
                if (WatchedGuarded(group, want) || In(tx => Fenced(tx, "played")))
                    retry = Min(retry, _now() + Retry);
                else
                    retry = Min(retry, await WatchedAsync(hold, link, item.ItemId, current.Ids,
                        itemKey, group, want, data, change, pending, ct).ConfigureAwait(false));
            }

            // Playback position is applied only to an item outside any shared group.
            if (switches.ResumeToServer && group.Count == 1 && !In(tx => Fenced(tx, "position"))) {
                // obsAt is when the server position was last observed. The resume baseline holds
                // the exported point instant in milliseconds on the service side and ticks on the
                // server side.
                var (obsAt, posBaseline) = In(tx => (
                    ObservedFields.ObservedAt(tx, User, item.ItemId, "position"),
                    Baselines.Get<long>(tx, _scope, itemKey, "resume", want.TargetKey)));
                // A null Point means the service has no position for this target.
                if (want.Point != null) {
                    var pt = want.Point.Value;
                    // A service position is written only if it is newer than the server's last
                    // observed position and the last exported position, and differs from the
                    // current one. Milliseconds become server ticks, so 1500 becomes 15,000,000
                    // server ticks.
                    if ((obsAt == null || pt.At > obsAt.Value)
                        && (!posBaseline.Known || pt.At.ToUnixTimeMilliseconds() > posBaseline.Mp)
                        && pt.PositionMs * TimeSpan.TicksPerMillisecond != data.PlaybackPositionTicks) {
                        // For example, a point of 1500 ms is written as 15,000,000 ticks.
                        change.PlaybackPositionTicks = pt.PositionMs * TimeSpan.TicksPerMillisecond;
                        // The point's instant in milliseconds is stored as the service value, and
                        // Finalize later makes it the resume baseline compared against pt.At.
                        pending.Add(("position", TicksText(data.PlaybackPositionTicks),
                            TicksText(change.PlaybackPositionTicks.Value),
                            pt.At.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture), null));
                    }
                } else if (posBaseline.Known && posBaseline.Server != 0
                        && posBaseline.Server == data.PlaybackPositionTicks && Completed(want, posBaseline.Mp)) {
                    // With no service point, a nonzero position that the server still shows
                    // exactly as exported is reset once the title's last watch is at or after that
                    // export. An export at 1000 ms and a watch at 2000 ms reset it; a position the
                    // server has moved elsewhere is kept.
                    change.PlaybackPositionTicks = 0;
                    // The exported instant is kept as the service value, so the resume baseline's
                    // service side does not move.
                    pending.Add(("position", TicksText(data.PlaybackPositionTicks), "0",
                        posBaseline.Mp.ToString(CultureInfo.InvariantCulture), null));
                }
            }

            // A fenced field asks for a retry even if other fields were written.
            if (fenced) retry = Min(retry, _now() + Retry);
            // A lost field is marked on every group member, since all of them share the data.
            if (lost.Count > 0)
                In(tx => {
                    foreach (string field in lost)
                        foreach (string m in group) Actions.MarkLost(tx, _scope, m, field);
                });

            // With nothing to write, only the deferrals collected so far are returned.
            if (pending.Count == 0) return retry;
            // SaveAsync's retry, if any, is merged with the deferrals already collected.
            return Min(retry, await SaveAsync(item.ItemId, group, itemKey,
                want, change, pending, ct).ConfigureAwait(false));
        }

        /// <summary>
        /// True only when the watch wish is watched, has a last instant, and that instant is not
        /// earlier than the exported point.
        /// </summary>
        private static bool Completed(Desired want, long pointEventAtMs) =>
            // Compared at millisecond granularity.
            want.Watched.Watched && want.Watched.Last != null
            && want.Watched.Last.Value.ToUnixTimeMilliseconds() >= pointEventAtMs;

        /// <summary>
        /// Tick counts are journalled as invariant integer text.
        /// </summary>
        private static string TicksText(long ticks) => ticks.ToString(CultureInfo.InvariantCulture);

        /// <summary>Carries out one field decision: a baseline step or a write to the server.
        /// A discarded server change counts as lost unless the export journal shows it was
        /// our own write.</summary>
        private void Act<T>(ISqlTransaction tx, FieldDecision<T> d, string itemKey, string targetKey,
                            string field, string itemId,
                            string mpEncoded, string serverEncoded, List<string> lost,
                            Action<T> write) {
            // A discarded server change counts as lost unless the export journal holds this same
            // value and recorded it before the server change was observed. In that case the method
            // returns early, and neither the baseline step nor the write happens.
            if (d.DiscardedServerChange) {
                var last = TargetExports.Get(tx, _scope, targetKey, field);
                var seen = ObservedFields.ObservedAt(tx, User, itemId, field);
                if (last.Known && last.Value == mpEncoded && seen != null
                        && last.Observed < seen.Value)
                    return;
                lost.Add(field);
            }
            // None stores the decided baseline. WriteToServer runs the closure. Any other action
            // does nothing here.
            switch (d.Action) {
                case FieldAction.None:
                    Baselines.Put(tx, _scope, itemKey, field, d.Next, targetKey); break;
                case FieldAction.WriteToServer:
                    write(d.Value); break;
            }
        }

        /// <summary>Whether a pending watch action, an acknowledged watched field, or an
        /// unmapped watch action on one of the target's copies still blocks a watched write.</summary>
        private bool WatchedGuarded(IReadOnlyCollection<string> group, Desired want) =>
            In(tx => {
                // The check runs in its own transaction and is repeated by WatchedAsync and
                // SaveAsync right before the values it guards are used.
                string targetKey = want.TargetKey;
                // For each group member, a pending, mapped or frozen watch action on this target
                // or item, or a played or unplayed action on the item, blocks the write.
                if (group.Any(itemId =>
                        tx.Query(@"SELECT 1 FROM actions WHERE server_user = $1 AND account = $2 AND watch = 1 AND state IN ($3, $4, $5)
                    AND (target_key = $6 OR item_id = $7) LIMIT 1",
                            User, _scope.Account, "pending", "mapped", "frozen", targetKey, itemId).Count > 0
                        || tx.Query(@"SELECT 1 FROM actions WHERE server_user = $1 AND account = $2 AND item_id = $3 AND kind IN ($4, $5) AND state IN ($6, $7, $8) LIMIT 1",
                            User, _scope.Account, itemId, "played", "unplayed", "pending", "mapped", "frozen").Count > 0))
                    return true;
                // A known watched acknowledgement also blocks any watched write for the target.
                if (FieldAcks.Get(tx, _scope, targetKey, "watched").Known) return true;
                // Watch actions without a target key are collected by item id and then compared
                // with this target's copies.
                var unbound = new List<string>();
                foreach (var row in tx.Query(@"SELECT DISTINCT item_id FROM actions WHERE server_user = $1 AND account = $2 AND watch = 1 AND state IN ($3, $4, $5)
                AND target_key IS NULL", User, _scope.Account, "pending", "mapped", "frozen"))
                    unbound.Add(row.Text(0));
                if (unbound.Count == 0) return false;
                // If any unbound action sits on a copy of this title or episode, the write is
                // blocked.
                var copies = TargetIdentity.Copies(
                    tx, _scope, want.Title, want.Episode, targetKey);
                return unbound.Any(copies.Contains);
            });

        /// <summary>The watched field of one item: a watched wish is projected with its count
        /// and last-play instant; an unwatched wish is verified before it is applied.</summary>
        private async Task<DateTimeOffset?> WatchedAsync(GateHold hold, LinkBinding link,
                                                       string itemId, ProviderIds current,
                                                       string itemKey, IReadOnlyCollection<string> group,
                                                       Desired want, ServerUserData data,
                                                       UserDataChange change,
                                                       List<(string Field, string PreimageEnc, string ExpectedEnc,
                                                             string MpEnc, string Summary)> pending,
                                                       CancellationToken ct) {
            // The wish is split into expected watched state, play count and last-play instant.
            var (wExp, wCount, wLast) = want.Watched;
            var baseline = In(tx => Baselines.Get<bool>(tx, _scope, itemKey, "watched",
                want.TargetKey));
            // The same reconciler as favourite and rating decides between the watched baseline,
            // the wish and the server's Played flag.
            var decision = FieldReconciler.Decide(baseline, wExp, data.Played,
                mpToServer: true, serverToMp: true);
            // With a watched wish and a count of 0, a count of 1 is projected.
            int mpCount = Math.Max(1, wCount);   // a watched copy never forgets a single watch
            // For example, 3 plays last at 5000 ms give "3|5000", and 3 plays with no instant give
            // "3|".
            string summary = SummaryOf(mpCount, wLast);
            // Candidate key for the in-memory unwatch observation.
            var candidate = itemKey + "|" + want.TargetKey;
            // A candidate that is no longer a pending unwatch carries no verification history.
            if (decision.Action != FieldAction.WriteToServer || decision.Value)
                _clearSince.Remove(candidate);
            // A watched write projects the count and last-play instant and journals the summary
            // alongside it.
            if (decision.Action == FieldAction.WriteToServer && decision.Value) {
                Project(change, mpCount, wLast);
                pending.Add(("played", Flag(data.Played), "1", "1", summary));
                return null;
            }
            // An unwatch must pass verification and the unwatch rules before anything is written.
            if (decision.Action == FieldAction.WriteToServer) {   // want unwatched, server watched
                // The first sighting stores the current instant truncated to milliseconds. Later
                // attempts reuse it, so the fresh episode tree must postdate the first sighting,
                // not the latest one.
                if (!_clearSince.TryGetValue(candidate, out var since))
                    // Normalised to whole milliseconds.
                    _clearSince[candidate] = since = DateTimeOffset.FromUnixTimeMilliseconds(
                        _now().ToUnixTimeMilliseconds());
                // Verification checks the Replica, then asks the service or the episode tree.
                var verification = await VerifyClearAsync(hold, link, want, current,
                    since, ct).ConfigureAwait(false);
                // A local play still pending on the group is passed to the rules as
                // newerLocalPlayPending.
                var unwatch = UnwatchRules.Decide(verification,
                    mpToServerOn: true, newerLocalPlayPending: WatchedGuarded(group, want));
                // A settled outcome ends the observation.
                if (unwatch == UnwatchDecision.ApplyOnServer
                        || unwatch == UnwatchDecision.PreserveAndRemap)
                    _clearSince.Remove(candidate);
                // Only ApplyOnServer writes Played false. PreserveAndRemap records a conflict and
                // writes nothing. StayPending and DeferForLocalPlay keep the observation and retry
                // in a minute.
                switch (unwatch) {
                    case UnwatchDecision.ApplyOnServer:
                        change.Played = false;
                        pending.Add(("played", Flag(data.Played), "0", "0", null));
                        return null;
                    case UnwatchDecision.PreserveAndRemap:
                        // The conflict payload is the JSON object {"v":1,"target":<target key>}
                        // for this item.
                        In(tx => Conflicts.Add(tx, _scope, itemId,
                            "unwatch_mapping_invalid",
                            JsonSerializer.Serialize(
                                new Dictionary<string, object> {
                                    ["v"] = 1, ["target"] = want.TargetKey
                                }),
                            _now()));
                        return null;
                    case UnwatchDecision.StayPending:
                    case UnwatchDecision.DeferForLocalPlay:
                        return _now() + Retry;
                    default:
                        return null;
                }
            }
            // A watched title already shown as watched: repair the count and last-play date
            // unless the server already shows the exported summary.
            if (wExp && data.Played && baseline.Known && baseline.Server) {
                // The summary baseline holds the summary last exported for this target.
                var exported = In(tx => Baselines.Get<string>(tx, _scope, itemKey,
                    "watched_summary", want.TargetKey));
                // shown is true when the summary wanted now was already exported, even if the
                // server does not display it.
                var shown = exported.Known && exported.Mp == summary;
                // A count or last-play mismatch is rewritten only when this summary has not been
                // exported before. With a server count of 2 and a wanted count of 3, it is
                // rewritten unless "3|…" was already exported.
                if (data.PlayCount != mpCount || !WithinASecond(data.LastPlayedDate, wLast)) {
                    if (!shown) {
                        Project(change, mpCount, wLast);
                        pending.Add(("played", "1", "1", "1", summary));
                        return null;
                    }
                } else if (!shown) {
                    // The server already matches, so the summary baseline is recorded without a
                    // write.
                    In(tx => Baselines.Put(tx, _scope, itemKey, "watched_summary",
                        new FieldBaseline<string>(summary, summary), want.TargetKey));
                }
            }
            // The watched baseline is stored only when no write was decided; the count repair
            // above returns before this point.
            if (decision.Action == FieldAction.None)
                In(tx => Baselines.Put(tx, _scope, itemKey, "watched", decision.Next,
                    want.TargetKey));
            return null;
        }

        /// <summary>A full watched projection: count and last-play instant; without an
        /// instant the server's own stamp is cleared.</summary>
        private static void Project(UserDataChange change, int count, DateTimeOffset? last)
        {
            // Played, the count and the instant are set together, so a projection always replaces
            // all three.
            change.Played = true;
            change.PlayCount = count;
            if (last != null) change.LastPlayedDate = last; else change.ClearLastPlayedDate = true;
        }

        /// <summary>Count and last-play instant in integer milliseconds, independent of
        /// any culture.</summary>
        private static string SummaryOf(int count, DateTimeOffset? last)
            => count.ToString(CultureInfo.InvariantCulture) + "|" + (last == null ? ""
                : last.Value.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture));

        /// <summary>Whether the server's play count and last-play instant both show a
        /// projected summary.</summary>
        private static bool SummaryShown(string summary, ServerUserData d) {
            // The summary's text is "count|milliseconds", with an empty second part meaning no
            // instant.
            var parts = summary.Split('|');
            DateTimeOffset? last = parts[1].Length == 0 ? (DateTimeOffset?)null
                : DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(parts[1], CultureInfo.InvariantCulture));
            return d.PlayCount == int.Parse(parts[0], CultureInfo.InvariantCulture)
                   && WithinASecond(d.LastPlayedDate, last);
        }

        /// <summary>
        /// Two nulls match, a single null does not, and otherwise the gap must be under one second:
        /// 400 ms and 1300 ms match, while 0 ms and 1000 ms do not.
        /// </summary>
        private static bool WithinASecond(DateTimeOffset? a, DateTimeOffset? b)
            => a == null ? b == null : b != null && (a.Value - b.Value).Duration() < TimeSpan.FromSeconds(1);

        /// <summary>Checks an unwatch before it is applied: a movie through the library check
        /// endpoint, an episode by re-resolving the title's episode tree.</summary>
        private async Task<UnwatchVerification> VerifyClearAsync(GateHold hold,
            LinkBinding link, Desired want, ProviderIds current, DateTimeOffset since,
            CancellationToken ct) {
            // A title gone from the Replica gives a null title here, which ReplicaView.Of reads as
            // an empty view: nothing watched.
            var view = In(tx => ReplicaView.Of(Replica.Title(tx, _scope, want.Title)));
            // A title that is watched again in the Replica ends verification at once.
            bool still = want.Episode == null ? view.MovieWatched().Watched : view.EpisodeWatched(want.Episode.Value).Watched;
            if (still) return UnwatchVerification.WatchedAgain;
            try {
                if (want.Episode == null) {
                    // Movie refs come from the item's current provider ids; without any, the
                    // mapping cannot be checked.
                    var refs = IdentityResolver.Refs("movie", current);
                    if (refs.Count == 0) return UnwatchVerification.MappingInvalid;
                    // A check that would have to wait for the shared budget answers later.
                    if (_pacer.NotBefore(RequestClass.Request) > _now())
                        return UnwatchVerification.Unavailable;
                    // One GET checks all refs together, each escaped and joined by commas.
                    var answer = await _sender.SendAsync(hold, link, HttpMethod.Get,
                        "v1/library/check?ids=" + string.Join(",", refs.Select(Uri.EscapeDataString)),
                        null, null, ct).ConfigureAwait(false);
                    // The answer is reported to the pacer so later requests respect the shared
                    // budget.
                    _pacer.Observe(RequestClass.Request, answer);
                    if (answer.Kind != AnswerKind.Ok)
                        return UnwatchVerification.Unavailable;
                    // A missing property makes GetProperty throw KeyNotFoundException, which the
                    // catch below turns into Unavailable.
                    using var document = System.Text.Json.JsonDocument.Parse(answer.Body);
                    var items = document.RootElement.GetProperty("items");
                    // The answer must list exactly one entry per ref; any other count cannot be
                    // trusted.
                    if (items.GetArrayLength() != refs.Count)
                        return UnwatchVerification.Unavailable;
                    // Holds the highest play count found across all entries.
                    int max = 0;
                    foreach (var one in items.EnumerateArray()) {
                        // Any status other than ok or not_in_library means the ids no longer map
                        // to the title.
                        var status = one.GetProperty("status").GetString();
                        if (status != "ok" && status != "not_in_library")
                            return UnwatchVerification.MappingInvalid;
                        // Every entry must resolve to this very title through media.ids.mp as a
                        // number.
                        if (!one.TryGetProperty("media", out var media)
                                || media.ValueKind != System.Text.Json.JsonValueKind.Object
                                || !media.TryGetProperty("ids", out var mediaIds)
                                || !mediaIds.TryGetProperty("mp", out var mp)
                                || mp.ValueKind != System.Text.Json.JsonValueKind.Number
                                || mp.GetInt64() != want.Title)
                            return UnwatchVerification.MappingInvalid;
                        // The plays value is optional, and an entry without it counts as zero
                        // plays.
                        if (one.TryGetProperty("library", out var library)
                                && library.ValueKind == System.Text.Json.JsonValueKind.Object
                                && library.TryGetProperty("plays", out var plays)
                                && plays.ValueKind == System.Text.Json.JsonValueKind.Number)
                            max = Math.Max(max, plays.GetInt32());
                    }
                    // Zero plays across every entry verifies the unwatch; any play means the title
                    // was watched again.
                    return max == 0 ? UnwatchVerification.Verified
                                    : UnwatchVerification.WatchedAgain;
                }
                // An episode is verified by re-reading the title's episode tree: only a tree
                // that still resolves the item to the same episode confirms the unwatch.
                if (current.IsEmpty) return UnwatchVerification.MappingInvalid;
                // The fresh index is requested relative to the first sighting instant.
                var (index, unavailable) = await _resolver.FreshIndexAsync(hold, link, want.Title,
                    since, ct).ConfigureAwait(false);
                // A title the service reports as not found invalidates the mapping; any other
                // unavailability is retried later.
                if (unavailable?.Reason == "title_not_found") return UnwatchVerification.MappingInvalid;
                if (index == null) return UnwatchVerification.Unavailable;
                // The item is matched by its ids alone, with no item id, season or number.
                var match = EpisodeMatcher.Match(new ServerEpisode("", current, null, null, null), index);
                return match.Kind == EpisodeMatchKind.Matched && match.Episode.MpId == want.Episode
                    ? UnwatchVerification.Verified : UnwatchVerification.MappingInvalid;
            } catch (Exception ex) when (ex is System.Text.Json.JsonException
                    || ex is System.Collections.Generic.KeyNotFoundException
                    || ex is System.InvalidOperationException
                    || ex is System.IndexOutOfRangeException) {
                // Malformed JSON, missing properties and values of the wrong kind all count as an
                // unavailable check, not as a settled outcome.
                return UnwatchVerification.Unavailable;
            }
        }

        /// <summary>Journals the pending writes, applies them to the server, and finalizes
        /// them; a failed apply withdraws the journal rows and asks for a retry.</summary>
        private async Task<DateTimeOffset?> SaveAsync(string itemId,
                                                    IReadOnlyList<string> group, string itemKey,
                                                    Desired want, UserDataChange change,
                                                    List<(string Field, string PreimageEnc, string ExpectedEnc,
                                                          string MpEnc, string Summary)> pending,
                                                    CancellationToken ct) {
            // The checks are repeated here because state may have changed during the awaits above.
            if (!TraktRules.SyncAllowed(_host.TraktState(User)))
                return _now() + Retry;
            // Active playback on any group member delays the write.
            if (_host.IsPlaybackActive(User, group)) return _now() + Retry;
            // The watched guard is checked again only when the change touches Played.
            if (change.Played != null && WatchedGuarded(group, want))
                return _now() + Retry;
            // Journal rows are committed before the server call, so RecoverAsync can settle them
            // if this run stops midway. The summary fills both summary columns.
            var ids = In(tx => pending.Select(p => PendingApplications.Add(tx, _scope,
                itemId, p.Field, p.PreimageEnc, p.ExpectedEnc, _now(), itemKey, p.MpEnc,
                want.TargetKey, p.Summary, p.Summary)).ToList());
            // The journal ids travel with the change so the host call carries them.
            change.Applications = ids;
            // On a failed apply the rows are withdrawn and the item is retried in a minute.
            if (!await _host.ApplyUserDataAsync(User, itemId, change, ct).ConfigureAwait(false)) {
                In(tx => { foreach (var id in ids) PendingApplications.Remove(tx, id); });
                return _now() + Retry;     // nothing is known to have been applied
            }
            // Each write becomes a baseline in its own transaction.
            In(tx => { foreach (var id in ids) Finalize(tx, id); });
            return null;
        }

        /// <summary>One applied write becomes the baseline it produced, and its journal row
        /// goes away.</summary>
        private void Finalize(ISqlTransaction tx, Guid id) {
            // Reads the journal row of one write.
            var rows = tx.Query(@"SELECT field, item_key, mp_value, expected, created_tick, target_key, summary_mp, summary_expected FROM pending_applications WHERE id = $1",
                id.ToString("N"));
            // A row already finalized or withdrawn leaves nothing to do.
            if (rows.Count == 0) return;
            string field = rows[0].Text(0), itemKey = rows[0].Text(1),
                   mp = rows[0].Text(2), expected = rows[0].Text(3);
            // The creation tick lets PutIfNotNewer leave a newer baseline in place.
            long created = rows[0].Long(4).Value; string targetKey = rows[0].Text(5);
            // The row is removed in the same transaction that writes its baseline.
            PendingApplications.Remove(tx, id);
            // Without an item key no baseline can be stored.
            if (itemKey == null) return;
            switch (field) {
                // Baselines pair the service value with the value written to the server.
                case "favorite":
                    Baselines.PutIfNotNewer(tx, _scope, itemKey, field, new FieldBaseline<bool>(
                        mp == "1", expected == "1"), created,targetKey); break;
                case "rating":
                    Baselines.PutIfNotNewer(tx, _scope, itemKey, field, new FieldBaseline<double?>(
                        ParseRating(mp), ParseRating(expected)), created,targetKey); break;
                // A played write becomes the "watched" baseline, and its summary columns become
                // the "watched_summary" baseline.
                case "played":
                    Baselines.PutIfNotNewer(tx, _scope, itemKey, "watched", new FieldBaseline<bool>(
                        mp == "1", expected == "1"), created,targetKey);
                    // The summary joins the acknowledged baseline too.
                    if (!rows[0].IsNull(6))
                        Baselines.PutIfNotNewer(tx, _scope, itemKey, "watched_summary",
                        new FieldBaseline<string>(rows[0].Text(6), rows[0].Text(7)), created,targetKey);
                    break;
                // The service side holds the point instant in milliseconds and the server side
                // holds ticks.
                case "position":
                    Baselines.PutIfNotNewer(tx, _scope, itemKey, "resume", new FieldBaseline<long>(
                        long.Parse(mp, CultureInfo.InvariantCulture),
                        long.Parse(expected, CultureInfo.InvariantCulture)), created,targetKey);
                    break;
            }
        }

        /// <summary>Resolves journalled writes older than <see cref="RecoverAfter"/>: an
        /// acknowledged one is finalized; otherwise the server is re-read, and a write it
        /// visibly shows is finalized while any other is withdrawn. The title is marked
        /// for another pass either way.</summary>
        public async Task RecoverAsync(GateHold hold, CancellationToken ct) {
            // Recovery also needs the hold for this user.
            hold.Require(User);
            // Only rows older than RecoverAfter are settled, which leaves a concurrent write time
            // to finish.
            foreach (var p in In(tx => PendingApplications.Older(tx, _scope, _now() - RecoverAfter))) {
                // An acknowledged write is finalized without reading the server.
                if (p.Acknowledged) {
                    In(tx => {
                        Finalize(tx, p.Id);
                        Wake(tx, p.TargetKey);
                    });
                    continue;
                }
                // An unacknowledged write is judged by the server's current value.
                var view = await _host.ItemAsync(User, p.ItemId, ct).ConfigureAwait(false);
                // With no user data, current stays null and the row is withdrawn.
                string current = view?.UserData == null ? null : Encode(view.UserData, p.Field);
                In(tx => {
                    // The server must show the written value. For fields other than position, the
                    // last observation must not be newer than the write. A journalled summary must
                    // also be shown.
                    if (current != null && current == p.Expected
                            && (p.Field == "position"
                                || ObservedFields.TickOf(tx, User, p.ItemId, p.Field) <= p.CreatedTick)
                            && (p.SummaryExpected == null || SummaryShown(p.SummaryExpected, view.UserData))) {
                        // Fields other than position record the value as observed and
                        // non-exportable.
                        if (p.Field != "position")
                            ObservedFields.Put(tx, User, p.ItemId, p.Field, current,
                                PlayedProvenance.NonExportable, _now(), false);
                        Finalize(tx, p.Id);
                    } else {
                        // A write the server does not visibly show is withdrawn, and the title's
                        // next pass decides again.
                        PendingApplications.Remove(tx, p.Id);
                    }
                    // The title is marked dirty whichever way the row was settled.
                    Wake(tx, p.TargetKey);
                });
            }
        }

        private void Wake(ISqlTransaction tx, string targetKey) {
            // A null or unparseable target key wakes nothing.
            if (targetKey != null && OutboxRunner.TryParseKey(targetKey, out long title, out long? episode))
                ApplyDirty.Mark(tx, _scope, title, _now());
        }

        /// <summary>
        /// Uses the same text encodings as the journal rows, so RecoverAsync compares like with
        /// like.
        /// </summary>
        private static string Encode(ServerUserData d, string field) {
            switch (field) {
                case "favorite": return Flag(d.IsFavorite);
                case "rating": return RatingText(d.Rating);
                case "played": return Flag(d.Played);
                case "position": return TicksText(d.PlaybackPositionTicks);
                default: return null;
            }
        }

        /// <summary>Keeps the server playlist of to-watch titles in step with the Replica.
        /// A new playlist is reserved with an owner token, created once, and found again
        /// by that token when the creation's outcome is unknown.</summary>
        private async Task ToWatchAsync(ApplySwitches switches, CancellationToken ct) {
            // Collects the mapped movie and series items of watchlisted titles. The list is
            // deduplicated and sorted by ordinal order, so the same set always gives the same
            // contents string.
            var items = In(tx => {
                var ids = new List<string>();
                foreach (var (media, type) in Replica.All(tx, _scope)) {
                    if (!ReplicaView.Of(Replica.Title(tx, _scope, media)).OnWatchlist) continue;
                    if (type == "movie" || type == "show")
                        ids.AddRange(TargetIdentity.Mapped(tx, _scope, media,
                            type == "movie" ? "movie" : "series").Select(i => i.ItemId));
                }
                return ids.Distinct(StringComparer.Ordinal)
                    .OrderBy(x => x, StringComparer.Ordinal).ToList();
            });
            // The joined ids are the comparison key stored with the playlist record.
            string contents = string.Join("\n", items);
            var rec = In(tx => Playlists.Get(tx, User));
            // A record in review is left alone; this method never moves it out of that state.
            if (rec?.State == "review") return;
            // A new record is reserved under an owner token made from a fresh GUID, then read
            // back.
            if (rec == null) {
                In(tx => Playlists.Reserve(tx, User,
                    "mp-towatch-" + Guid.NewGuid().ToString("N"), _now()));
                rec = In(tx => Playlists.Get(tx, User));
            }
            // The host gets this check as a delegate, so it can test the sync state before
            // sending.
            Func<bool> allowed = () => TraktRules.SyncAllowed(_host.TraktState(User));
            // The record is marked attempted before creation, so an interrupted run leaves it
            // attempted and it is later found by its token.
            if (rec.State == "reserved") {
                if (!allowed()) return;
                In(tx => Playlists.MarkAttempted(tx, User, _now()));
                string id;
                try {
                    // SendWithheldException returns the record to reserved; any other exception
                    // leaves it attempted.
                    id = await _host.CreatePlaylistAsync(User, switches.PlaylistName, rec.OwnerToken,
                        items, allowed, ct).ConfigureAwait(false);
                } catch (SendWithheldException) {
                    In(tx => Playlists.Unattempt(tx, User, _now()));
                    return;
                }
                // The stale generation read earlier is stored with the new id and contents.
                In(tx => Playlists.SetReady(tx, User, id, contents, rec.StaleGen, _now()));
                return;
            }
            // When a creation's outcome is unknown, the playlist is looked up by its owner token.
            if (rec.State == "attempted") {
                string found;
                try {
                    found = await _host.FindPlaylistByTokenAsync(User, rec.OwnerToken, ct)
                        .ConfigureAwait(false);
                } catch (NotSupportedException) {
                    found = null;
                }
                // A host that cannot search by token, or a playlist that is not found, sends the
                // record to review.
                if (found == null) {
                    In(tx => Playlists.ToReview(tx, User, _now()));
                    return;
                }
                // The found playlist's items are overwritten before it is marked ready.
                if (await SetPlaylistAsync(found, items, ct).ConfigureAwait(false))
                    In(tx => Playlists.SetReady(tx, User, found, contents, rec.StaleGen, _now()));
                return;
            }
            // A ready playlist is rewritten when its contents differ or it was marked stale.
            if (rec.Contents != contents || rec.Stale) {
                if (await SetPlaylistAsync(rec.PlaylistId, items, ct).ConfigureAwait(false))
                    In(tx => Playlists.SetContents(tx, User, contents, rec.StaleGen, _now()));
            }
        }

        /// <summary>
        /// Returns false only when the host withholds the send; any other exception propagates.
        /// </summary>
        private async Task<bool> SetPlaylistAsync(string playlistId, IReadOnlyList<string> items,
                                                  CancellationToken ct) {
            try {
                await _host.SetPlaylistItemsAsync(User, playlistId, items,
                    () => TraktRules.SyncAllowed(_host.TraktState(User)), ct).ConfigureAwait(false);
                return true;
            } catch (SendWithheldException) {
                return false;
            }
        }

        /// <summary>
        /// Booleans are journalled as "1" and "0".
        /// </summary>
        private static string Flag(bool v) => v ? "1" : "0";

        /// <summary>A round-trip rendering, or null for an unset value.</summary>
        private static string RatingText(double? v) => v == null ? null
            : v.Value.ToString("R", CultureInfo.InvariantCulture);
        /// <summary>
        /// Reverses RatingText, with null for an unset rating.
        /// </summary>
        private static double? ParseRating(string v) => v == null ? (double?)null
            : double.Parse(v, CultureInfo.InvariantCulture);

        /// <summary>
        /// Null means no constraint, so a single non-null instant wins and two nulls give null.
        /// </summary>
        private static DateTimeOffset? Min(DateTimeOffset? a, DateTimeOffset? b) {
            if (a == null) return b;
            if (b == null) return a;
            return a < b ? a : b;
        }

        /// <summary>
        /// Each call is a separate transaction. If work throws, Commit is skipped and the
        /// transaction is disposed uncommitted.
        /// </summary>
        private void In(Action<ISqlTransaction> work) {
            using (var tx = _db.Begin()) {
                work(tx);
                tx.Commit();
            }
        }

        /// <summary>
        /// The same as In, returning work's result after the commit.
        /// </summary>
        private T In<T>(Func<ISqlTransaction, T> work) {
            using (var tx = _db.Begin()) {
                T result = work(tx);
                tx.Commit();
                return result;
            }
        }

        /// <summary>
        /// The state one target wants on one server item, built per item by ApplyTitleAsync or
        /// DeletedTitleAsync.
        /// </summary>
        private sealed class Desired {
            /// <summary>
            /// Rating writes, and for movies and series favourite writes, are made only when this
            /// is true.
            /// </summary>
            public bool InLibrary;
            /// <summary>
            /// Null leaves the server's favourite untouched.
            /// </summary>
            public bool? Favorite;
            public bool RatingApplies;
            public double? Rating;
            /// <summary>
            /// The default (false, 0, null) is an unwatched wish with no instant.
            /// </summary>
            public (bool Watched, int Count, DateTimeOffset? Last) Watched;
            /// <summary>
            /// Null means the service has no playback position for this target.
            /// </summary>
            public (long PositionMs, DateTimeOffset At)? Point;
            public long Title;
            public long? Episode;
            /// <summary>
            /// Keys baselines, acks, exports and the done set, in the form "mp:&lt;title&gt;" or
            /// "mp:&lt;title&gt;/ep:&lt;episode&gt;".
            /// </summary>
            public string TargetKey = "";
        }
    }
}
