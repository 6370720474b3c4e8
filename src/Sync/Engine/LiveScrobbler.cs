/*
 * Queues live playback events for the scope's server user and, when drained under a GateHold,
 * posts each surviving event to v1/scrobble through the BoundSender. A drained event passes a
 * chain of filters: silenced session, progress throttle, the recorded play and connection checked
 * by Eligible, the Trakt state, the pacer, and identity resolution. Any event that fails a filter
 * is dropped, never requeued. _silenced and _lastProgress are keyed by PlaySessionId and kept
 * across drains, so one silencing mutes every later event of that session.
 */
#nullable disable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using IxviTix.Sync.Api;
using IxviTix.Sync.Core;
using IxviTix.Sync.Persistence;
using JsonSerializer = System.Text.Json.JsonSerializer;
using System.Text;

namespace IxviTix.Sync.Engine
{
    // Forwards playback events live; what cannot be sent at once never becomes a queued backlog —
    // it is dropped.
    public sealed class LiveScrobbler
    {
        /// <summary>
        /// Minimum gap between forwarded Progress events of one session, measured on the events'
        /// own At values.
        /// </summary>
        public static readonly TimeSpan ProgressEvery = TimeSpan.FromSeconds(15);

        private readonly ISqlDatabase _db;
        private readonly Scope _scope;
        private readonly BoundSender _sender;
        private readonly IdentityResolver _resolver;
        private readonly Pacer _pacer;
        private readonly IMediaServerHost _host;
        private readonly string _playerId;
        private readonly Func<DateTimeOffset> _now;
        /// <summary>
        /// ConcurrentQueue lets Enqueue and Discard dequeue or add alongside DrainAsync's
        /// TryDequeue loop.
        /// </summary>
        private readonly ConcurrentQueue<PlaybackEvent> _queue = new ConcurrentQueue<PlaybackEvent>();
        /// <summary>
        /// A session is added here on an eligibility mismatch, a Review resolution, a link change,
        /// a relink demand or a 403 answer.
        /// </summary>
        private readonly HashSet<string> _silenced = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Updated only after an Ok answer, so a failed progress send does not delay the next one.
        /// </summary>
        private readonly Dictionary<string, DateTimeOffset> _lastProgress = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);

        public LiveScrobbler(ISqlDatabase db, Scope scope, BoundSender sender, IdentityResolver resolver, Pacer pacer, IMediaServerHost host, string playerId, Func<DateTimeOffset> now = null)
        {
            _db = db;
            _scope = scope;
            _sender = sender;
            _resolver = resolver;
            _pacer = pacer;
            _host = host;
            _playerId = playerId;
            // Only compared against the pacer's NotBefore, so a supplied clock controls that
            // check.
            _now = now ?? (() => DateTimeOffset.UtcNow);
        }

        // Stop events are not forwarded live; only the scope's own user is queued.
        public void Enqueue(PlaybackEvent e)
        {
            // Stopped events and other users' events are dropped here and never reach DrainAsync.
            if (e.Kind != PlaybackEventKind.Stopped && e.UserId == _scope.ServerUser) _queue.Enqueue(e);
        }

        // Discards whatever was queued since the last drain.
        public int Discard()
        {
            // Returns how many events were thrown away; zero when the queue was already empty.
            var dropped = 0;
            while (_queue.TryDequeue(out _)) dropped++;
            return dropped;
        }

        // Sent inside the GateHold for the scope's server user.
        public async Task<int> DrainAsync(GateHold hold, CancellationToken ct)
        {
            // Checked once before the loop, so the whole drain runs under this user's hold.
            hold.Require(_scope.ServerUser);
            var sent = 0;
            while (_queue.TryDequeue(out var e))
            {
                // Silenced sessions are skipped before any database read.
                if (_silenced.Contains(e.PlaySessionId)) continue;
                // Progress is throttled to one per ProgressEvery; seek/pause/resume/start go out at once.
                if (e.Kind == PlaybackEventKind.Progress
                    && _lastProgress.TryGetValue(e.PlaySessionId, out var last) && e.At - last < ProgressEvery) continue;
                // Opens a transaction per event to read the play and the connection.
                var (link, silence) = Eligible(e);
                if (silence)
                {
                    _silenced.Add(e.PlaySessionId);
                    continue;
                }
                // A play not yet recorded is skipped without silencing, so a later event of the
                // session can still go out.
                if (link == null) continue;
                if (!TraktRules.SyncAllowed(_host.TraktState(_scope.ServerUser))) continue;
                // While the pacer's back-off lasts, events are dropped rather than held.
                if (_pacer.NotBefore(RequestClass.Scrobble) > _now()) continue;
                // Movies resolve as titles of type movie; everything else resolves as an episode
                // from the series ids, season and number.
                var target = e.Item.Kind == ServerItemKind.Movie
                    ? await _resolver.TitleAsync(hold, link.Value, "movie", e.Item.Ids, ct).ConfigureAwait(false)
                    : await _resolver.EpisodeAsync(hold, link.Value, e.Item.SeriesIds,
                        new ServerEpisode(e.ItemId, e.Item.Ids, e.Item.Season, e.Item.Number, null), ct).ConfigureAwait(false);
                if (target.Kind == ResolutionKind.Review)
                {
                    // Never guess the edition; the session goes quiet instead of producing a
                    // queued backlog.
                    _silenced.Add(e.PlaySessionId);
                    continue;
                }
                // Other non-Ready resolutions drop just this event and leave the session open.
                if (target.Kind != ResolutionKind.Ready) continue;
                ApiAnswer result;
                try
                {
                    // Each send carries a fresh key: mp-live- followed by 32 hex digits.
                    result = await _sender.SendAsync(hold, link.Value, HttpMethod.Post, "v1/scrobble", Body(e, target), "mp-live-" + Guid.NewGuid().ToString("N"), ct).ConfigureAwait(false);
                }
                catch (LinkChangedException)
                {
                    _silenced.Add(e.PlaySessionId);
                    continue;
                }
                catch (NeedsRelinkException)
                {
                    _silenced.Add(e.PlaySessionId);
                    continue;
                }
                // Observed before the status checks, so the pacer also sees 403 and failed
                // answers.
                _pacer.Observe(RequestClass.Scrobble, result);
                if (result.Status == 403)
                {
                    _silenced.Add(e.PlaySessionId);
                    continue;
                }
                // Non-Ok answers other than 403 drop only this event.
                if (result.Kind != AnswerKind.Ok) continue;
                sent++;
                // With ProgressEvery at 15s, a progress at 12:00:10 after one sent at 12:00:00 is
                // skipped; one at 12:00:15 goes out.
                if (e.Kind == PlaybackEventKind.Progress) _lastProgress[e.PlaySessionId] = e.At;
            }
            return sent;
        }

        // The play's recorded route, state and generation are the binding's basis; a mismatch
        // silences the session, a play not yet recorded is skipped.
        private (LinkBinding?, bool) Eligible(PlaybackEvent e)
        {
            using var tx = _db.Begin();
            var connection = SqlConnectionStore.Load(tx, _scope.ServerUser);
            var play = Plays.Get(tx, _scope, e.PlaySessionId);
            tx.Commit();
            if (play == null) return (null, false);
            // Silence when the connection is missing, belongs to another account or generation, or
            // the play is not a single, unattempted scrobble-route play.
            if (connection == null || connection.Account != _scope.Account
                || connection.Generation != play.Generation
                || play.Route != CompletionRoute.Scrobble || play.Multi || play.State != CompletionState.NotAttempted) return (null, true);
            return (new LinkBinding(_scope.Account, play.Generation), false);
        }

        // The scrobble request shape: action, time, player, session, identified target and
        // transport timing.
        private byte[] Body(PlaybackEvent e, Resolution target)
        {
            // Started maps to start, Paused to pause, Resumed to resume, and anything else to
            // progress. Episodes send showRef plus episodeRef; otherwise Ref goes out as movieRef.
            var body = new Dictionary<string, object>
            {
                ["action"] = e.Kind == PlaybackEventKind.Started ? "start" : e.Kind == PlaybackEventKind.Paused ? "pause" : e.Kind == PlaybackEventKind.Resumed ? "resume" : "progress",
                ["occurredAt"] = e.At.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture),
                ["playerId"] = _playerId,
                ["sessionId"] = e.PlaySessionId,
                ["target"] = target.EpisodeRef != null ? new Dictionary<string, object> { ["showRef"] = target.Ref, ["episodeRef"] = target.EpisodeRef } : new Dictionary<string, object> { ["movieRef"] = target.Ref }
            };
            // Timing fields come from the event's position and duration in milliseconds.
            ScrobbleTiming.Write(body, e.PositionMs, e.DurationMs);
            return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
        }
    }
}
