// Stand-in for the Emby server's SDK: the library, user data, playlist and session types the plug-in calls.
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Querying;
using MediaBrowser.Model.Users;

namespace MediaBrowser.Controller.Entities
{
    public class User
    {
        public string Name { get; set; } = "";
        public long InternalId { get; set; }
        public UserPolicy? Policy { get; set; }
    }

    public abstract class BaseItem
    {
        public long InternalId { get; set; }
        public string Name { get; set; } = "";
        /// <summary>
        /// Without a set value this stub sorts by the plain Name, while the server derives a sort
        /// name that, among other things, drops a leading article such as "The".
        /// </summary>
        public string SortName { get => _sortName ?? Name; set => _sortName = value; }
        private string? _sortName;
        public DateTimeOffset DateCreated { get; set; }
        public bool IsVirtualItem { get; set; }
        public long? RunTimeTicks { get; set; }
        public Dictionary<string, string> ProviderIds { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Set only on the objects a ListIds query returns: the playlist entry the object stands for.</summary>
        public long ListItemEntryId { get; private set; }

        /// <summary>
        /// Every item is visible to every user in this stub, while the server's check also applies
        /// the user's policy, such as parental rating limits.
        /// </summary>
        public virtual bool IsVisible(User user) => true;

        public string? GetProviderId(string name) => ProviderIds.TryGetValue(name, out var id) ? id : null;

        /// <summary>The in-memory item is its own stored copy, so an edit is already in later queries.</summary>
        public void UpdateToRepository(ItemUpdateType updateReason) { }

        internal BaseItem AsEntry(long entryId)
        {
            var entry = (BaseItem)MemberwiseClone();
            entry.ListItemEntryId = entryId;
            return entry;
        }
    }

    public class Video : BaseItem
    {
        public long[] AlternateVersionIds { get; set; } = [];
        public long[] GetAlternateVersionIds() => AlternateVersionIds;
    }

    public class UserItemData
    {
        public bool Played { get; set; }
        public int PlayCount { get; set; }
        public DateTimeOffset? LastPlayedDate { get; set; }
        public bool IsFavorite { get; set; }
        public double? Rating { get; set; }
        public long PlaybackPositionTicks { get; set; }
    }

    public class InternalItemsQuery(User? user)
    {
        public User? User { get; set; } = user;
        /// <summary>Type names (Movie, Episode, Series, Playlist); empty means every type.</summary>
        public string[] IncludeItemTypes { get; set; } = [];
        public bool Recursive { get; set; }
        public bool? IsVirtualItem { get; set; }
        public bool GroupByPresentationUniqueKey { get; set; }
        public int? StartIndex { get; set; }
        public int? Limit { get; set; }
        /// <summary>Keys DateCreated and SortName.</summary>
        public (string, SortOrder)[] OrderBy { get; set; } = [];
        public long[] AncestorIds { get; set; } = [];
        public long[] ListIds { get; set; } = [];
        public List<KeyValuePair<string, string>> AnyProviderIdEquals { get; set; } = [];
    }
}

namespace MediaBrowser.Controller.Entities.Movies
{
    public class Movie : Video { }
}

namespace MediaBrowser.Controller.Entities.TV
{
    public class Series : BaseItem { }

    public class Episode : Video
    {
        public Series? Series { get; set; }
        public int? ParentIndexNumber { get; set; }
        public int? IndexNumber { get; set; }
        public int? IndexNumberEnd { get; set; }
    }
}

namespace MediaBrowser.Controller.Library
{
    public enum ItemUpdateType { MetadataEdit }

    public interface IUserManager
    {
        User? GetUserById(long id);
        QueryResult<User> GetUsers(UserQuery query);
        /// <summary>Throws InvalidOperationException when no plug-in registered the key.</summary>
        Type GetUserSettingsType(string key);
        object? GetTypedUserSetting(long userId, string key);
    }

    public interface ILibraryManager
    {
        event EventHandler<ItemChangeEventArgs>? ItemAdded;
        BaseItem? GetItemById(long id);
        QueryResult<BaseItem> GetItemsResult(InternalItemsQuery query);
        BaseItem[] GetItemList(InternalItemsQuery query);
    }

    public interface IUserDataManager
    {
        event EventHandler<UserDataSaveEventArgs>? UserDataSaved;
        UserItemData? GetUserData(User user, BaseItem item);
        void SaveUserData(User user, BaseItem item, UserItemData userData, UserDataSaveReason reason, CancellationToken cancellationToken);
    }

    public class PlaybackProgressEventArgs : EventArgs
    {
        public List<User> Users { get; set; } = [];
        public string? PlaySessionId { get; set; }
        public BaseItem? Item { get; set; }
        public long? PlaybackPositionTicks { get; set; }
        public bool IsPaused { get; set; }
        public string? DeviceId { get; set; }
    }

    public class PlaybackStopEventArgs : PlaybackProgressEventArgs
    {
        public bool PlayedToCompletion { get; set; }
    }

    public class UserDataSaveEventArgs : EventArgs
    {
        public User? User { get; set; }
        public BaseItem? Item { get; set; }
        public UserItemData? UserData { get; set; }
        public UserDataSaveReason SaveReason { get; set; }
    }

    public class ItemChangeEventArgs : EventArgs
    {
        public BaseItem? Item { get; set; }
    }
}

namespace MediaBrowser.Controller.Playlists
{
    public class Playlist : BaseItem
    {
        public long OwnerUserId { get; internal set; }
        public bool IsPublic { get; internal set; }
        /// <summary>In list order; an item may stand more than once. Locked on itself.</summary>
        internal readonly List<(long EntryId, long ItemId)> Entries = [];

        public override bool IsVisible(User user) => IsPublic || user.InternalId == OwnerUserId;

        /// <summary>100 or more: the user may modify the list.</summary>
        public int GetShareLevel(User user, CancellationToken cancellationToken) => user.InternalId == OwnerUserId ? 100 : 0;
    }

    public class PlaylistCreationRequest
    {
        public string Name { get; set; } = "";
        public User User { get; set; } = null!;
        public long[] ItemIdList { get; set; } = [];
        public bool IsPublic { get; set; }
        public string? MediaType { get; set; }
    }

    public class PlaylistCreationResult { public string Id { get; set; } = ""; }

    public interface IPlaylistManager
    {
        Task<PlaylistCreationResult> CreatePlaylist(PlaylistCreationRequest request);
        Task RemoveFromPlaylist(long playlistId, long[] entryIds);
        void AddToPlaylist(long playlistId, long[] itemIds, User user);
    }
}

namespace MediaBrowser.Controller.Session
{
    using System.Collections.Concurrent;

    public interface ISessionManager
    {
        event EventHandler<PlaybackProgressEventArgs>? PlaybackStart;
        event EventHandler<PlaybackProgressEventArgs>? PlaybackProgress;
        event EventHandler<PlaybackStopEventArgs>? PlaybackStopped;
        IEnumerable<SessionInfo> Sessions { get; }
    }

    /// <summary>One client device and what it plays now.</summary>
    public class SessionInfo(string deviceId, long userId)
    {
        internal readonly ConcurrentDictionary<string, PlaySessionInfo> Plays = new(StringComparer.Ordinal);
        public string DeviceId => deviceId;
        public long UserId { get; internal set; } = userId;
        /// <summary>Null when idle.</summary>
        public BaseItem? NowPlayingItem { get; internal set; }
        /// <summary>
        /// Only the session's one UserId counts in this stub, while a server session can also hold
        /// additional users and its check includes them.
        /// </summary>
        public bool ContainsUser(long userId) => UserId == userId;
        /// <summary>Null when the play session is unknown or has stopped.</summary>
        public PlaySessionInfo? GetPlaySessionInfo(string playSessionId) => Plays.TryGetValue(playSessionId, out var p) ? p : null;
    }

    public class PlaySessionInfo(string id, BaseItem item)
    {
        public string Id => id;
        public BaseItem Item => item;
    }
}
