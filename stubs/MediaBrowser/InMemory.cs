// Stand-in for the Emby server's SDK: the server's managers, kept in memory, with the few members a host calls to seed and drive them.
using System.Collections.Concurrent;
using System.Globalization;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Net;
using MediaBrowser.Controller.Playlists;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Querying;
using MediaBrowser.Model.Serialization;
using MediaBrowser.Model.Services;
using MediaBrowser.Model.Users;

namespace MediaBrowser.InMemory;

/// <summary>Data under {root}/data, plug-in configurations under {root}/plugins/configurations.</summary>
public sealed class ApplicationPaths(string root) : IApplicationPaths
{
    public string DataPath { get; } = Path.Combine(root, "data");
    public string PluginConfigurationsPath { get; } = Path.Combine(root, "plugins", "configurations");
}

public sealed class XmlSerializer : IXmlSerializer
{
    public object DeserializeFromFile(Type type, string file)
    {
        using var stream = File.OpenRead(file);
        return new System.Xml.Serialization.XmlSerializer(type).Deserialize(stream)!;
    }

    public void SerializeToFile(object obj, string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        using var stream = File.Create(file);
        new System.Xml.Serialization.XmlSerializer(obj.GetType()).Serialize(stream, obj);
    }
}

public sealed class ServerApplicationHost(string systemId, string friendlyName) : IServerApplicationHost
{
    public string SystemId => systemId;
    public string FriendlyName => friendlyName;
}

/// <summary>Writes errors to standard error.</summary>
public sealed class LogManager : ILogManager
{
    public ILogger GetLogger(string name) => new Logger(name);

    private sealed class Logger(string name) : ILogger
    {
        public void ErrorException(string message, Exception exception, params object[] paramList) =>
            Console.Error.WriteLine($"[{name}] {string.Format(CultureInfo.InvariantCulture, message, paramList)}: {exception}");
    }
}

public sealed class UserManager : IUserManager
{
    private readonly object _gate = new();
    private readonly List<User> _users = [];
    private readonly Dictionary<string, User> _tokens = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Type> _settingTypes = new(StringComparer.Ordinal);
    private readonly Dictionary<(long, string), object?> _settings = [];

    /// <summary>Ids are 1, 2, ... in order of addition; the token signs the user in (X-Emby-Token).</summary>
    public User AddUser(string name, bool isAdministrator, string token)
    {
        lock (_gate)
        {
            var user = new User { Name = name, InternalId = _users.Count + 1, Policy = new UserPolicy { IsAdministrator = isAdministrator } };
            _tokens.Add(token, user);
            _users.Add(user);
            return user;
        }
    }

    public User? UserByToken(string? token)
    {
        lock (_gate) return token != null && _tokens.TryGetValue(token, out var user) ? user : null;
    }

    public User? GetUserById(long id)
    {
        lock (_gate) return _users.FirstOrDefault(u => u.InternalId == id);
    }

    public QueryResult<User> GetUsers(UserQuery query)
    {
        lock (_gate) return new QueryResult<User> { Items = [.. _users], TotalRecordCount = _users.Count };
    }

    /// <summary>What another plug-in does at load time: declares the type of its per-user setting.</summary>
    public void RegisterUserSetting(string key, Type type)
    {
        lock (_gate) _settingTypes[key] = type;
    }

    public void SetUserSetting(long userId, string key, object? value)
    {
        lock (_gate)
        {
            if (value != null && !GetUserSettingsType(key).IsInstanceOfType(value))
                throw new ArgumentException("The value is not of the setting's registered type.");
            _settings[(userId, key)] = value;
        }
    }

    public Type GetUserSettingsType(string key)
    {
        lock (_gate)
            return _settingTypes.TryGetValue(key, out var type) ? type
                : throw new InvalidOperationException("No plug-in registered the user setting " + key);
    }

    /// <summary>Null when the user has no value yet.</summary>
    public object? GetTypedUserSetting(long userId, string key)
    {
        lock (_gate)
        {
            GetUserSettingsType(key);
            return _settings.GetValueOrDefault((userId, key));
        }
    }
}

/// <summary>Signs a request in by its X-Emby-Token header.</summary>
public sealed class AuthorizationContext(UserManager users) : IAuthorizationContext
{
    public AuthorizationInfo GetAuthorizationInfo(IRequest requestContext)
    {
        // Only the X-Emby-Token header signs a request in here, while the server also takes the
        // token from other places, such as the api_key query parameter.
        var user = users.UserByToken(requestContext.GetHeader("X-Emby-Token"));
        return new AuthorizationInfo { User = user, UserId = user?.InternalId ?? 0 };
    }
}

public sealed class LibraryManager : ILibraryManager
{
    private readonly object _gate = new();
    private readonly List<BaseItem> _items = [];
    private readonly Dictionary<long, BaseItem> _byId = [];
    private long _lastId;

    public event EventHandler<ItemChangeEventArgs>? ItemAdded;

    /// <summary>An InternalId of 0 gets the next free id; a default DateCreated becomes now. Raises ItemAdded.</summary>
    public T AddItem<T>(T item) where T : BaseItem
    {
        lock (_gate)
        {
            item.InternalId = item.InternalId == 0 ? ++_lastId : item.InternalId;
            _lastId = Math.Max(_lastId, item.InternalId);
            if (item.DateCreated == default) item.DateCreated = DateTimeOffset.UtcNow;
            _byId.Add(item.InternalId, item);
            _items.Add(item);
        }
        ItemAdded?.Invoke(this, new ItemChangeEventArgs { Item = item });
        return item;
    }

    public BaseItem? GetItemById(long id)
    {
        lock (_gate) return _byId.GetValueOrDefault(id);
    }

    public BaseItem[] GetItemList(InternalItemsQuery query) => GetItemsResult(query).Items;

    /// <summary>ListIds: one object per playlist entry, in list order; otherwise every item in order of addition. Then the
    /// filters, OrderBy, and the page; TotalRecordCount counts before paging.</summary>
    public QueryResult<BaseItem> GetItemsResult(InternalItemsQuery query)
    {
        List<BaseItem> source;
        lock (_gate) source = query.ListIds.Length > 0 ? [.. query.ListIds.SelectMany(Entries)] : [.. _items];
        var q = query;
        // AncestorIds matches only episodes whose series id is listed, while in the server an
        // ancestor id matches every item below it, such as a season or a folder; Recursive and
        // GroupByPresentationUniqueKey have no effect in this stub.
        var found = source.Where(i =>
            (q.IncludeItemTypes.Length == 0 || q.IncludeItemTypes.Contains(i.GetType().Name))
            && (q.User is null || i.IsVisible(q.User))
            && (q.IsVirtualItem is not { } isVirtual || i.IsVirtualItem == isVirtual)
            && (q.AncestorIds.Length == 0 || i is Episode { Series: { } series } && q.AncestorIds.Contains(series.InternalId))
            && (q.AnyProviderIdEquals.Count == 0 || q.AnyProviderIdEquals.Any(p => i.GetProviderId(p.Key) == p.Value)));
        if (q.OrderBy.Length > 0) found = found.OrderBy(i => i, Comparer<BaseItem>.Create(Compare(q.OrderBy)));
        var all = found.ToList();
        IEnumerable<BaseItem> page = all.Skip(q.StartIndex ?? 0);
        if (q.Limit is { } limit) page = page.Take(limit);
        return new QueryResult<BaseItem> { Items = [.. page], TotalRecordCount = all.Count };
    }

    private IEnumerable<BaseItem> Entries(long playlistId)
    {
        if (_byId.GetValueOrDefault(playlistId) is not Playlist playlist) return [];
        lock (playlist.Entries)
            return [.. playlist.Entries.Where(e => _byId.ContainsKey(e.ItemId)).Select(e => _byId[e.ItemId].AsEntry(e.EntryId))];
    }

    private static Comparison<BaseItem> Compare((string, SortOrder)[] orderBy) => (a, b) =>
    {
        foreach (var (key, order) in orderBy)
        {
            // Only DateCreated and SortName are known here, and any other key throws
            // NotSupportedException once two items are compared, while the server orders by many
            // more keys.
            var c = key switch
            {
                "DateCreated" => a.DateCreated.CompareTo(b.DateCreated),
                "SortName" => string.Compare(a.SortName, b.SortName, StringComparison.OrdinalIgnoreCase),
                _ => throw new NotSupportedException("The stand-in does not order by " + key),
            };
            if (c != 0) return order == SortOrder.Descending ? -c : c;
        }
        return 0;
    };
}

/// <summary>Keeps one UserItemData per user and item.</summary>
public sealed class UserDataManager(ILibraryManager library) : IUserDataManager
{
    private readonly ConcurrentDictionary<(long User, long Item), UserItemData> _data = new();

    public event EventHandler<UserDataSaveEventArgs>? UserDataSaved;

    /// <summary>The stored, mutable object (created empty on first read); null when the item is not in the library.</summary>
    public UserItemData? GetUserData(User user, BaseItem item) =>
        library.GetItemById(item.InternalId) is null ? null : _data.GetOrAdd((user.InternalId, item.InternalId), _ => new UserItemData());

    /// <summary>Stores the data and raises UserDataSaved before returning, on the caller's thread.</summary>
    public void SaveUserData(User user, BaseItem item, UserItemData userData, UserDataSaveReason reason, CancellationToken cancellationToken)
    {
        _data[(user.InternalId, item.InternalId)] = userData;
        UserDataSaved?.Invoke(this, new UserDataSaveEventArgs { User = user, Item = item, UserData = userData, SaveReason = reason });
    }
}

public sealed class PlaylistManager(LibraryManager library) : IPlaylistManager
{
    private long _lastEntry;

    /// <summary>Adds the playlist to the library, owned by the request's user; the result's Id is its InternalId.</summary>
    public Task<PlaylistCreationResult> CreatePlaylist(PlaylistCreationRequest request)
    {
        var playlist = new Playlist { Name = request.Name, OwnerUserId = request.User.InternalId, IsPublic = request.IsPublic };
        Append(playlist, request.ItemIdList);
        library.AddItem(playlist);
        return Task.FromResult(new PlaylistCreationResult { Id = playlist.InternalId.ToString(CultureInfo.InvariantCulture) });
    }

    public Task RemoveFromPlaylist(long playlistId, long[] entryIds)
    {
        var playlist = Find(playlistId);
        lock (playlist.Entries) playlist.Entries.RemoveAll(e => entryIds.Contains(e.EntryId));
        return Task.CompletedTask;
    }

    public void AddToPlaylist(long playlistId, long[] itemIds, User user)
    {
        var playlist = Find(playlistId);
        if (playlist.GetShareLevel(user, CancellationToken.None) < 100)
            throw new UnauthorizedAccessException("The user may not modify this playlist.");
        Append(playlist, itemIds);
    }

    private Playlist Find(long id) => library.GetItemById(id) as Playlist ?? throw new ArgumentException("No such playlist.");

    private void Append(Playlist playlist, long[] itemIds)
    {
        lock (playlist.Entries)
            foreach (var itemId in itemIds) playlist.Entries.Add((Interlocked.Increment(ref _lastEntry), itemId));
    }
}

/// <summary>One session per device. The Report* methods are what a client's playback reports do on the server: they
/// update the session, save the user's data as the server does (progress and an unfinished stop keep the position;
/// a stop played to completion marks the item played, reason PlaybackFinished), then raise the event.</summary>
public sealed class SessionManager(IUserDataManager userData) : ISessionManager
{
    private readonly ConcurrentDictionary<string, SessionInfo> _sessions = new(StringComparer.Ordinal);

    public event EventHandler<PlaybackProgressEventArgs>? PlaybackStart;
    public event EventHandler<PlaybackProgressEventArgs>? PlaybackProgress;
    public event EventHandler<PlaybackStopEventArgs>? PlaybackStopped;

    public IEnumerable<SessionInfo> Sessions => [.. _sessions.Values];

    public void ReportPlaybackStart(string deviceId, User user, BaseItem item, string? playSessionId, long? positionTicks)
    {
        Playing(deviceId, user, item, playSessionId);
        PlaybackStart?.Invoke(this, Args(new PlaybackProgressEventArgs(), deviceId, user, item, playSessionId, positionTicks));
    }

    public void ReportPlaybackProgress(string deviceId, User user, BaseItem item, string? playSessionId, long? positionTicks, bool isPaused)
    {
        Playing(deviceId, user, item, playSessionId);
        SavePosition(user, item, positionTicks);
        var e = Args(new PlaybackProgressEventArgs(), deviceId, user, item, playSessionId, positionTicks);
        e.IsPaused = isPaused;
        PlaybackProgress?.Invoke(this, e);
    }

    public void ReportPlaybackStopped(string deviceId, User user, BaseItem item, string? playSessionId, long? positionTicks, bool playedToCompletion)
    {
        if (_sessions.TryGetValue(deviceId, out var session))
        {
            session.NowPlayingItem = null;
            if (playSessionId != null) session.Plays.TryRemove(playSessionId, out _);
        }
        if (!playedToCompletion) SavePosition(user, item, positionTicks);
        else if (userData.GetUserData(user, item) is { } data)
        {
            data.Played = true;
            data.PlayCount++;
            data.LastPlayedDate = DateTimeOffset.UtcNow;
            data.PlaybackPositionTicks = 0;
            userData.SaveUserData(user, item, data, UserDataSaveReason.PlaybackFinished, CancellationToken.None);
        }
        var e = Args(new PlaybackStopEventArgs(), deviceId, user, item, playSessionId, positionTicks);
        e.PlayedToCompletion = playedToCompletion;
        PlaybackStopped?.Invoke(this, e);
    }

    private void Playing(string deviceId, User user, BaseItem item, string? playSessionId)
    {
        var session = _sessions.GetOrAdd(deviceId, id => new SessionInfo(id, user.InternalId));
        session.UserId = user.InternalId;
        session.NowPlayingItem = item;
        if (playSessionId != null) session.Plays[playSessionId] = new PlaySessionInfo(playSessionId, item);
    }

    private void SavePosition(User user, BaseItem item, long? positionTicks)
    {
        if (positionTicks is not { } position || userData.GetUserData(user, item) is not { } data) return;
        data.PlaybackPositionTicks = position;
        userData.SaveUserData(user, item, data, UserDataSaveReason.PlaybackProgress, CancellationToken.None);
    }

    private static T Args<T>(T e, string deviceId, User user, BaseItem item, string? playSessionId, long? positionTicks)
        where T : PlaybackProgressEventArgs
    {
        e.Users = [user];
        e.DeviceId = deviceId;
        e.Item = item;
        e.PlaySessionId = playSessionId;
        e.PlaybackPositionTicks = positionTicks;
        return e;
    }
}
