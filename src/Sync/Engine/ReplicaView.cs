/*
 * Reads one replica title's JSON state without changing it, and helps with the values the engine
 * writes out. ReplicaView keeps a detached copy of the state and answers each question from a
 * fixed top-level key: "library", "watchlist", "history", "playback", "claims" and
 * "episode_ratings". Episode entries are matched by their episode.ids.mp number through EpisodeMp.
 * A missing key, or one of the wrong JSON kind, gives false, null or an empty list rather than an
 * error. ScrobbleTiming fills the timing fields of a request body, and ApplySwitches holds the
 * apply toggles with their defaults.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text.Json;
using System.Runtime.CompilerServices;
using IxviTix;
using IxviTix.Sync;
using IxviTix.Sync.Persistence;
namespace IxviTix.Sync.Engine
{
    public sealed class ReplicaPlay
    {
        public ReplicaPlay(string id, string kind, DateTimeOffset? watchedAt, string watchedAtRaw)
        {
            Id = id;
            Kind = kind;
            WatchedAt = watchedAt;
            WatchedAtRaw = watchedAtRaw;
        }
        public string Id { get; }
        public string Kind { get; }
        public DateTimeOffset? WatchedAt { get; }

        /// <summary>
        /// Holds the "watched_at" text as stored, or null when it is missing or not a string;
        /// WatchedAt is that text parsed.
        /// </summary>
        public string WatchedAtRaw { get; }
    }
    public sealed class ReplicaView
    {
        private readonly JsonElement _state;
        private ReplicaView(JsonElement state) { _state = state; }

        public static ReplicaView Parse(JsonElement state)
        {
            // Clone detaches the element from its source document, so the view stays valid after
            // that document goes away.
            return new ReplicaView(state.Clone());
        }

        public static ReplicaView Of(ReplicaTitle title)
        {
            // A null title gives a default element of kind Undefined, so every member reads as not
            // in the library, unrated and with no plays.
            return new ReplicaView(title == null ? default(JsonElement) : JsonDocument.Parse(title.State).RootElement.Clone());
        }

        public bool InLibrary
        {
            get { return Library.HasValue; }
        }

        public bool Favorite
        {
            get
            {
                // Only a JSON true counts: a missing key, false, or the string "true" all give
                // false.
                return Library is JsonElement library
                    && library.TryGetProperty("favorite", out JsonElement value)
                    && value.ValueKind == JsonValueKind.True;
            }
        }

        public double? Rating
        {
            get
            {
                return Library is JsonElement library
                    && library.TryGetProperty("rating", out JsonElement value)
                    && value.ValueKind == JsonValueKind.Number
                        ? value.GetDouble() : null;
            }
        }

        /// <summary>
        /// The first entry for the episode that has a numeric rating wins; matching entries without
        /// one are skipped.
        /// </summary>
        public double? EpisodeRating(long episodeMpId)
        {
            foreach (var item in Array("episode_ratings"))
            {
                if (EpisodeMp(item) == episodeMpId && item.TryGetProperty("rating", out JsonElement value) && value.ValueKind == JsonValueKind.Number)
                {
                    return value.GetDouble();
                }
            }
            return null;
        }

        public IReadOnlyList<ReplicaPlay> Plays(long? episodeMpId)
        {
            var result = new List<ReplicaPlay>();
            foreach (var item in Array("history"))
            {
                // With no episode id, every history entry is returned, including episode plays.
                // With id 7, an entry with mp 8 or with no episode object is skipped.
                if (episodeMpId.HasValue && EpisodeMp(item) != episodeMpId)
                {
                    continue;
                }
                // A missing or non-string id or kind becomes the empty string, not null.
                var id = item.TryGetProperty("id", out JsonElement idValue) && idValue.ValueKind == JsonValueKind.String ? idValue.GetString() : "";
                var kind = item.TryGetProperty("kind", out JsonElement kindValue) && kindValue.ValueKind == JsonValueKind.String ? kindValue.GetString() : "";
                var raw = item.TryGetProperty("watched_at", out JsonElement watchedAt) && watchedAt.ValueKind == JsonValueKind.String ? watchedAt.GetString() : null;
                // RoundtripKind keeps the offset written in the text; text that does not parse
                // throws and ends the whole call.
                result.Add(new ReplicaPlay(
                    id,
                    kind,
                    raw == null ? (DateTimeOffset?)null : DateTimeOffset.Parse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    raw));
            }
            return result;
        }

        public (long positionMs, DateTimeOffset eventAt)? Point(long? episodeMpId)
        {
            foreach (var item in Array("playback"))
            {
                // With an episode id, entries are matched by their mp number; without one, only
                // entries of type "movie" are taken, and the first usable entry is returned.
                var selected = episodeMpId.HasValue ? EpisodeMp(item) == episodeMpId : item.TryGetProperty("type", out JsonElement type) && type.GetString() == "movie";
                if (selected
                    && item.TryGetProperty("position_ms", out JsonElement position) && position.ValueKind == JsonValueKind.Number
                    && item.TryGetProperty("event_at", out JsonElement eventAt) && eventAt.ValueKind == JsonValueKind.String)
                {
                    return (position.GetInt64(), eventAt.GetDateTimeOffset());
                }
            }
            return null;
        }

        /// <summary>The state's "library" object, or null when the title is not in the library.</summary>
        public JsonElement? Library =>
            _state.ValueKind == JsonValueKind.Object
            && _state.TryGetProperty("library", out JsonElement library)
            && library.ValueKind == JsonValueKind.Object ? library : null;

        public bool OnWatchlist =>
            _state.ValueKind == JsonValueKind.Object
            && _state.TryGetProperty("watchlist", out JsonElement value)
            && value.ValueKind == JsonValueKind.True;

        /// <summary>Whether the episode is claimed watched without a play of its own.</summary>
        public bool Claimed(long episodeMpId) => Array("claims").Any(c => EpisodeMp(c) == episodeMpId);

        /// <summary>The movie's plays: watched when any, their count and the latest.</summary>
        public (bool Watched, int Count, DateTimeOffset? Last) MovieWatched()
        {
            var plays = Plays(null);
            // Max over nullable values skips null times and gives null for no plays, so Last is
            // null when nothing is dated.
            return (plays.Count > 0, plays.Count, plays.Max(p => p.WatchedAt));
        }

        /// <summary>The episode's plays; a claim alone also makes it watched.</summary>
        public (bool Watched, int Count, bool Claimed, DateTimeOffset? Last) EpisodeWatched(long episodeMpId)
        {
            var plays = Plays(episodeMpId);
            var claimed = Claimed(episodeMpId);
            // A claim alone gives Watched true while Count stays 0 and Last stays null.
            return (plays.Count > 0 || claimed, plays.Count, claimed, plays.Max(p => p.WatchedAt));
        }

        private IEnumerable<JsonElement> Array(string name)
        {
            // Yields nothing unless the state is an object and the named value is an array.
            if (_state.ValueKind == JsonValueKind.Object
                && _state.TryGetProperty(name, out JsonElement element)
                && element.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in element.EnumerateArray())
                {
                    yield return item;
                }
            }
        }

        private static long? EpisodeMp(JsonElement item)
        {
            // Any missing level or non-numeric mp gives null, and null compares unequal to every
            // episode id.
            return item.ValueKind == JsonValueKind.Object
                && item.TryGetProperty("episode", out JsonElement episode) && episode.ValueKind == JsonValueKind.Object
                && episode.TryGetProperty("ids", out JsonElement ids) && ids.ValueKind == JsonValueKind.Object
                && ids.TryGetProperty("mp", out JsonElement mp) && mp.ValueKind == JsonValueKind.Number
                ? (long?)mp.GetInt64() : null;
        }
    }
    internal static class ScrobbleTiming
    {
        // Durations above this ceiling are sent as a progress percentage only.
        public const long MaxDurationMs = 24L * 3600L * 1000L;
        public static void Write(IDictionary<string, object> body, long positionMs, long? durationMs)
        {
            // A null, zero or negative duration writes no timing fields at all.
            if (durationMs is null or <= 0L)
            {
                return;
            }
            if (durationMs.Value <= MaxDurationMs)
            {
                // Clamps the position into 0..duration: position 5000 with duration 3000 sends
                // 3000, and -10 sends 0.
                body["positionMs"] = Math.Min(Math.Max(positionMs, 0L), durationMs.Value);
                body["durationMs"] = durationMs.Value;
            }
            else
            {
                // Percentage clamped to 0..100 and cut to three decimals: position 120,000,000 of
                // 360,000,000 ms gives 33.333.
                body["progress"] = Math.Floor(Math.Min(Math.Max(positionMs * 100d / durationMs.Value, 0d), 100d) * 1000d) / 1000d;
            }
        }
    }
    /// <summary>
    /// Pushing resume points to the server is off by default, while the other three switches
    /// default to on.
    /// </summary>
    public sealed class ApplySwitches
    {
        public bool ResumeToServer { get; set; }
        public bool MpToServer { get; set; } = true;
        public bool RatingsToServer { get; set; } = true;
        public bool ToWatch { get; set; } = true;
        public string PlaylistName { get; set; } = "IxviTix To Watch";
    }
}
