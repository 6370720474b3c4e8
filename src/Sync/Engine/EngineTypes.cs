/*
 * Holds the engine's shared types. These are the string action-kind constants, the result of a
 * feed follow, the IMediaServerHost contract, and enums for link state, playback events,
 * resolution, item kinds and two internal judgements.
 */
using IxviTix.Sync.Core;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IxviTix.Sync.Engine
{
    /// <summary>
    /// These are const strings, so their values are copied into any code that uses them when that
    /// code is compiled.
    /// </summary>
    public static class ActionKinds
    {
        public const string Completion = "completion";
        public const string Played = "played";
        public const string Unplayed = "unplayed";
        public const string Favorite = "favorite";
        public const string Rating = "rating";
    }

    public enum FeedRunKind
    {
        CaughtUp,
        Wait,
    }

    /// <summary>How a feed follow ended; NotBefore is when a Wait may try again.</summary>
    public sealed class FeedRun
    {
        public FeedRunKind Kind { get; set; }
        public DateTimeOffset NotBefore { get; set; }
    }

    /// <summary>
    /// The contract through which the engine reads and changes media-server data for one user id.
    /// Item listing is paged by pageToken, and playlists can be looked up again by the ownerToken
    /// given at creation. The two playlist writers also take a mayWrite callback that the
    /// implementation can consult while writing.
    /// </summary>
    public interface IMediaServerHost
    {
        Task<ServerItemPage> ItemsAsync(string userId, IReadOnlyCollection<ServerItemKind> kinds, string pageToken, CancellationToken ct);
        Task<ServerItemView> ItemAsync(string userId, string itemId, CancellationToken ct);
        Task<IReadOnlyList<ProviderIds>> CoveredEpisodeIdsAsync(string itemId, CancellationToken ct);
        Task<IReadOnlyList<string>> SharedGroupAsync(string itemId, CancellationToken ct);
        bool IsPlaybackActive(string userId, IReadOnlyCollection<string> itemIds);
        TraktGate TraktState(string userId);
        Task<bool> ApplyUserDataAsync(string userId, string itemId, UserDataChange change, CancellationToken ct);
        Task<IReadOnlyList<string>> PlaylistItemsAsync(string userId, string playlistId, CancellationToken ct);
        Task<string> CreatePlaylistAsync(string userId, string name, string ownerToken, IReadOnlyList<string> itemIds, Func<bool> mayWrite, CancellationToken ct);
        Task<string> FindPlaylistByTokenAsync(string userId, string ownerToken, CancellationToken ct);
        Task SetPlaylistItemsAsync(string userId, string playlistId, IReadOnlyList<string> itemIds, Func<bool> mayWrite, CancellationToken ct);
    }

    public enum LinkState
    {
        NotLinked,
        Pending,
        Linked,
        NeedsRelink,
        Unlinked,
        Failed,
    }

    public enum PlaybackEventKind
    {
        Started,
        Progress,
        Paused,
        Resumed,
        Stopped,
    }

    public enum ResolutionKind
    {
        Ready,
        Wait,
        Review,
    }

    /// <summary>
    /// Internal, like UnwatchStanding below, so it is visible only inside this assembly.
    /// </summary>
    internal enum SameTarget
    {
        Yes,
        No,
        Unknown,
    }

    public enum ServerItemKind
    {
        Movie,
        Episode,
        Series,
    }

    internal enum UnwatchStanding
    {
        Valid,
        Unresolved,
        Obsolete,
    }
}
