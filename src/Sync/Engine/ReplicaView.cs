using System.Text.Json;

namespace IxviTix.Sync.Engine
{
    public sealed partial class ReplicaView
    {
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
            return (plays.Count > 0, plays.Count, plays.Max(p => p.WatchedAt));
        }

        /// <summary>The episode's plays; a claim alone also makes it watched.</summary>
        public (bool Watched, int Count, bool Claimed, DateTimeOffset? Last) EpisodeWatched(long episodeMpId)
        {
            var plays = Plays(episodeMpId);
            var claimed = Claimed(episodeMpId);
            return (plays.Count > 0 || claimed, plays.Count, claimed, plays.Max(p => p.WatchedAt));
        }
    }
}
