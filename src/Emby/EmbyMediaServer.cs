using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Playlists;
using MediaBrowser.Controller.Session;
using IxviTix.Sync.Core;
using IxviTix.Sync.Engine;
using MbUser = MediaBrowser.Controller.Entities.User;

namespace IxviTix.Emby;

// "Evidence can only destroy": every read here is the bounded one a detector
// pays for, and every check answers false off a path that cannot be walked.

internal sealed class EmbyMediaServer : IMediaServerHost {
    /// <summary>
    /// The page size is also the step of the raw-count offset carried in the page token.
    /// </summary>
    public const int PageSize = 500;

    // The server's own key for the two things it must tell apart from every
    // playlist a person or another plugin owns.
    public const string OwnerKey = "IxviTixOwner";

    private readonly ILibraryManager _library;
    private readonly IUserManager _users;
    private readonly IUserDataManager _userData;
    private readonly ISessionManager _sessions;
    private readonly IPlaylistManager _playlists;
    private readonly ActivePlays _plays;

    public EmbyMediaServer(ILibraryManager library, IUserManager users,
        IUserDataManager userData, ISessionManager sessions,
        IPlaylistManager playlists, ActivePlays plays) {
        _library = library;
        _users = users;
        _userData = userData;
        _sessions = sessions;
        _playlists = playlists;
        _plays = plays;
    }

    /// <summary>
    /// An id that does not parse gives null without a lookup, and callers treat that the same as a
    /// deleted user.
    /// </summary>
    private MbUser? UserOf(string? userId) {
        long? id = EmbyMapping.ParseId(userId);
        return id.HasValue ? _users.GetUserById(id.Value) : null;
    }

    private MediaBrowser.Controller.Entities.BaseItem? Visible(MbUser user,
        string itemId) {
        long? id = EmbyMapping.ParseId(itemId);
        var item = id.HasValue ? _library.GetItemById(id.Value) : null;
        // An item the user cannot see is reported exactly like a missing one, so callers cannot
        // tell the two apart.
        return item == null || !item.IsVisible(user) ? null : item;
    }

    // Item identity is the ItemId — the one identifier Emby itself hands a
    // stream reporter — so the child rows album evidence is judged by must be
    // readable from here, for this same user, or none of it is.
    public Task<ServerItemPage> ItemsAsync(string? userId,
        IReadOnlyCollection<ServerItemKind> kinds, string? pageToken,
        CancellationToken ct) {
        var user = UserOf(userId);
        if (user == null) {
            return Task.FromResult(new ServerItemPage(
                Array.Empty<ServerItemView>(), null));
        }
        // NumberStyles.None admits only digits, so a token with a sign, spaces or separators
        // throws a FormatException instead of being read as some other offset.
        int start = pageToken == null ? 0 :
            int.Parse(pageToken, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture);
        var result = _library.GetItemsResult(new MediaBrowser.Controller.Entities.InternalItemsQuery(user) {
            IncludeItemTypes = kinds.Select(k => k switch {
                ServerItemKind.Episode => "Episode",
                ServerItemKind.Movie => "Movie",
                _ => "Series",
            }).ToArray(),
            // Collect the whole tree, every level: a Series is an aggregate
            // that bottoms out at Season folders, and the folders hold no
            // Trakt identity — directly they aggregate nothing and a diff
            // full of false removals results.
            Recursive = true,
            // Virtual entries are restorable placeholders of deleted files —
            // they cannot be played, so they cannot be watched, and their
            // identities must not count as watched state.
            IsVirtualItem = false,
            // Emby's default grouping collapses versions by presentation
            // key. Identity is the item's own key, and a token must keep
            // paging through every item exactly once.
            GroupByPresentationUniqueKey = false,
            StartIndex = start,
            Limit = PageSize,
            OrderBy = new[] {
                ("DateCreated", MediaBrowser.Model.Entities.SortOrder.Ascending),
                ("SortName", MediaBrowser.Model.Entities.SortOrder.Ascending),
            },
        });
        // Items that EmbyMapping.View cannot map are dropped from the page, but they still count
        // toward the next offset below. For example, start 500 with 500 items out of 1200 gives
        // "1000", and start 1000 with 200 items reaches the total and gives null.
        var views = new List<ServerItemView>();
        foreach (var item in result.Items) {
            var view = EmbyMapping.View(item, _userData.GetUserData(user, item));
            if (view != null) {
                views.Add(view);
            }
        }
        // A raw-count offset, not a count of views: an item whose metadata is
        // not written yet is still an item, and drawing the cut at the last
        // serialisable one would offer a page that re-fetches what was kept.
        string? next = result.Items.Length == 0 ||
                       start + result.Items.Length >= result.TotalRecordCount
            ? null
            : (start + result.Items.Length).ToString(
                System.Globalization.CultureInfo.InvariantCulture);
        // An empty batch also ends paging, so a total that overstates what the query returns
        // cannot loop forever on the same offset.
        return Task.FromResult(new ServerItemPage(views, next));
    }

    public Task<ServerItemView?> ItemAsync(string? userId, string itemId,
        CancellationToken ct) {
        var user = UserOf(userId);
        var item = user == null ? null : Visible(user, itemId);
        return Task.FromResult(item == null ? null :
            EmbyMapping.View(item, _userData.GetUserData(user!, item)));
    }

    public Task<IReadOnlyList<ProviderIds>> CoveredEpisodeIdsAsync(string itemId,
        CancellationToken ct) {
        // An unparseable or unknown item id yields an empty list rather than null.
        long? id = EmbyMapping.ParseId(itemId);
        var item = id.HasValue ? _library.GetItemById(id.Value) : null;
        return Task.FromResult(item != null ? EmbyMapping.Covered(item) :
            Array.Empty<ProviderIds>());
    }

    // Version identity: this server's video items do not group their
    // versions, so each is its own group.
    public Task<IReadOnlyList<string>> SharedGroupAsync(string itemId,
        CancellationToken ct) => Task.FromResult<IReadOnlyList<string>>(
            new[] { itemId });

    // ========== protection ==========

    // The two readings close a seek-before-checkpoint race by rereading the
    // album after this verdict, so it must be a pure in-memory read — no
    // await may ever stand between a foreground call's accepted seek and
    // the detectors seeing it, or the race comes back in a new shape. This
    // uses the server's own accepted-play record and deliberately NOT its
    // PlaybackProgress history, which the server interprets and will drop a
    // seek from (see ActivePlays).
    public bool IsPlaybackActive(string? userId,
        IReadOnlyCollection<string> itemIds) {
        long? id = EmbyMapping.ParseId(userId);
        if (id == null) {
            // An unreadable user id is not evidence that nothing plays, so it answers active, the
            // same as a failure.
            return true;
        }
        long user = id.Value;
        try {
            var sessions = _sessions.Sessions.Where(s => s.ContainsUser(user))
                .ToList();
            // Any authoritative report of the session playing right now.
            if (sessions.Any(s => s.NowPlayingItem != null)) {
                return true;
            }
            // The loop does not stop at the first live play, so every play that no session still
            // knows is pruned in the same pass.
            bool active = false;
            foreach (string play in _plays.Of(user)) {
                if (sessions.Any(s => s.GetPlaySessionInfo(play) != null)) {
                    active = true;
                } else {
                    // The session's end is authoritative.
                    _plays.Stopped(user, play);
                }
            }
            return active;
        } catch (Exception) {
            return true;                  // evidence can only destroy
        }
    }

    public TraktGate TraktState(string? userId) {
        long? id = EmbyMapping.ParseId(userId);
        if (id == null) {
            return TraktGate.Unknown;
        }
        // The type is registered by the Trakt plugin at load time, so its
        // absence is an answer; a lookup that cannot be read is not one.
        Type? type;
        try {
            type = _users.GetUserSettingsType("trakt");
        } catch (InvalidOperationException) {
            type = null;
        } catch (Exception) {
            return TraktGate.Unknown;
        }
        try {
            // The setting is only read when the type exists. Otherwise Classify is told the plugin
            // is absent and gets no setting.
            return TraktSetting.Classify(type != null,
                type == null ? null : _users.GetTypedUserSetting(id.Value, "trakt"));
        } catch (Exception) {
            return TraktGate.Unknown;
        }
    }

    // ========== the write path ==========

    public Task<bool> ApplyUserDataAsync(string userId, string itemId,
        UserDataChange change, CancellationToken ct) {
        var user = UserOf(userId);
        var item = user == null ? null : Visible(user, itemId);
        var data = item == null ? null : _userData.GetUserData(user!, item);
        // A missing user, an item this user cannot see, and an item with no user data all give
        // false, and nothing is written.
        if (user == null || item == null || data == null) {
            return Task.FromResult(false);
        }
        EmbyMapping.Apply(data, change);
        // Emby's reaction to its own row write is to push a tagged
        // wire 3 / 4 / 12 to the user it just wrote for, with no mode
        // input — the server cannot tell which store a sync mirrors into,
        // so filtering it at the sidecar loses a human's confirmed local
        // edit while it re-asks. Anyone this change mirrors into is in
        // Applications; they receive exactly that message and filter on it.
        using (OwnSaves.Begin(change.Applications)) {
            _userData.SaveUserData(user, item, data,
                EmbyMapping.SaveReasonOf(change), ct);
        }
        return Task.FromResult(true);
    }

    // ========== the playlists ==========

    // A series stands for its episodes.
    private List<long> Expand(MbUser user, IReadOnlyList<string> itemIds) {
        var result = new List<long>();
        foreach (string itemId in itemIds) {
            var item = Visible(user, itemId);
            if (item is MediaBrowser.Controller.Entities.TV.Series series) {
                result.AddRange(_library.GetItemList(
                    new MediaBrowser.Controller.Entities.InternalItemsQuery(user) {
                        IncludeItemTypes = new[] { "Episode" },
                        AncestorIds = new[] { series.InternalId },
                        Recursive = true,
                        IsVirtualItem = false,
                        GroupByPresentationUniqueKey = false,
                    }).Select(e => e.InternalId));
            } else if (item != null) {
                result.Add(item.InternalId);
            }
        }
        // Distinct keeps the first occurrence, so an episode named directly and also through its
        // series appears once, at its first position.
        return result.Distinct().ToList();
    }

    private List<MediaBrowser.Controller.Entities.BaseItem> Entries(MbUser user,
        long playlistId) => _library.GetItemList(
            new MediaBrowser.Controller.Entities.InternalItemsQuery(user) {
                ListIds = new[] { playlistId },
                GroupByPresentationUniqueKey = false,
            }).ToList();

    // The server enforces the write on its own list operations too — a
    // sidecar that did not know would still be refused — but a playlist the
    // user may not modify is said so here before anything is attempted.
    private Playlist? Editable(MbUser user, long playlistId, bool write,
        CancellationToken ct) {
        if (_library.GetItemById(playlistId) is not Playlist playlist
            || !playlist.IsVisible(user)
            || (write && playlist.GetShareLevel(user, ct) < 100)) {
            return null;
        }
        return playlist;
    }

    public Task<IReadOnlyList<string>?> PlaylistItemsAsync(string? userId,
        string playlistId, CancellationToken ct) {
        var user = UserOf(userId);
        long? id = EmbyMapping.ParseId(playlistId);
        if (user == null || id == null ||
            Editable(user, id.Value, false, ct) == null) {
            return Task.FromResult<IReadOnlyList<string>?>(null);
        }
        return Task.FromResult<IReadOnlyList<string>?>(
            Entries(user, id.Value).Select(i => EmbyMapping.Id(i.InternalId))
                .ToList());
    }

    public async Task<string> CreatePlaylistAsync(string userId, string name,
        string ownerToken, IReadOnlyList<string> itemIds,
        Func<bool> mayWrite, CancellationToken ct) {
        // Creation has no quiet failure: a gone user throws, so the caller never gets an id for
        // nothing.
        var user = UserOf(userId) ??
            throw new InvalidOperationException("the server user is gone");
        var items = Expand(user, itemIds);
        // The check comes after Expand and before the create call, so a withheld send creates
        // nothing.
        if (!mayWrite()) {
            throw new SendWithheldException();
        }
        var result = await _playlists.CreatePlaylist(
            new PlaylistCreationRequest {
                Name = name,
                User = user,
                ItemIdList = items.ToArray(),
                // Not the server's to decide who may see the user's list.
                IsPublic = false,
                MediaType = "Video",
            }).ConfigureAwait(false);
        // The id comes back as a string and the item is reread, because the tag must be written on
        // the stored item itself.
        long? created = EmbyMapping.ParseId(result.Id);
        var playlist = created.HasValue
            ? _library.GetItemById(created.Value) : null;
        if (playlist == null) {
            throw new InvalidOperationException(
                "the created playlist cannot be read back");
        }
        // Permission is asked again after the create, because the await may have let the caller's
        // state change. This is the last point before the list becomes this client's.
        if (!mayWrite()) {
            // The named list exists, empty and untagged: never a list this
            // client built, so its own cleanup leaves it alone — and the caller
            // must hear that its own withholding happened. Swallowing this
            // throw would tell the caller the list was returned.
            throw new InvalidOperationException(
                "the tagging of a created playlist was withheld");
        }
        // The owner token is written last, so a list only ever carries the key after it has been
        // created and read back.
        playlist.ProviderIds[OwnerKey] = ownerToken;
        playlist.UpdateToRepository(
            MediaBrowser.Controller.Library.ItemUpdateType.MetadataEdit);
        return EmbyMapping.Id(playlist.InternalId);
    }

    // The key is the server's own record that a playlist is this client's;
    // a person can put the same text into any name they like.
    public Task<string?> FindPlaylistByTokenAsync(string userId,
        string ownerToken, CancellationToken ct) {
        var user = UserOf(userId);
        if (user == null) {
            return Task.FromResult<string?>(null);
        }
        var match = _library.GetItemList(
            new MediaBrowser.Controller.Entities.InternalItemsQuery(user) {
                IncludeItemTypes = new[] { "Playlist" },
                Recursive = true, GroupByPresentationUniqueKey = false,
                AnyProviderIdEquals = new System.Collections.Generic.List<
                    System.Collections.Generic.KeyValuePair<string, string>> {
                    new(OwnerKey, ownerToken),
                },
            }).FirstOrDefault(p => string.Equals(
                p.GetProviderId(OwnerKey), ownerToken, StringComparison.Ordinal));
        return Task.FromResult(match == null ? null :
            EmbyMapping.Id(match.InternalId));
    }

    // Membership is by item id. An item a playlist lists twice loses its
    // extra entries, each removed by its own entry id.
    public async Task SetPlaylistItemsAsync(string userId, string playlistId,
        IReadOnlyList<string> itemIds, Func<bool> mayWrite,
        CancellationToken ct) {
        var user = UserOf(userId) ??
            throw new InvalidOperationException("the server user is gone");
        // A malformed id throws, while a playlist that is not editable is reported as a withheld
        // send.
        if (EmbyMapping.ParseId(playlistId) is not { } id) {
            throw new InvalidOperationException("not a playlist id");
        }
        if (Editable(user, id, true, ct) == null) {
            throw new SendWithheldException();
        }
        // Re-evaluated where the write happens: the eligibility the caller's
        // earlier check may since have changed.
        var target = new HashSet<long>(Expand(user, itemIds));
        var entries = Entries(user, id);
        var present = new HashSet<long>();
        var remove = new List<long>();
        // The first entry of each target item is kept. Later duplicates and entries outside the
        // target are removed by their own entry id, so two entries for one item never both
        // survive.
        foreach (var entry in entries) {
            if (!target.Contains(entry.InternalId) ||
                !present.Add(entry.InternalId)) {
                remove.Add(entry.ListItemEntryId);
            }
        }
        // Only target items with no surviving entry are added, so order within the playlist is not
        // rewritten for items already present.
        var add = target.Where(i => !present.Contains(i)).ToArray();
        // An unchanged playlist returns without asking mayWrite, so a no-op never counts as a
        // withheld send.
        if (remove.Count == 0 && add.Length == 0) {
            return;
        }
        if (!mayWrite()) {
            throw new SendWithheldException();
        }
        // Removals go first. If permission is withdrawn before the add, the list is left with the
        // removals done and the additions missing.
        if (remove.Count > 0) {
            await _playlists.RemoveFromPlaylist(id, remove.ToArray())
                .ConfigureAwait(false);
        }
        if (add.Length > 0) {
            // Permission is asked again after the awaited removal, because a withhold during it
            // must stop the add.
            if (!mayWrite()) {
                throw new SendWithheldException();
            }
            _playlists.AddToPlaylist(id, add, user);
        }
    }

    // ========== bridge ==========

    public MediaBrowser.Controller.Entities.UserItemData? DataOf(long userId,
        MediaBrowser.Controller.Entities.BaseItem item) {
        // A missing user or an item the user cannot see both give null.
        var user = _users.GetUserById(userId);
        return user != null && item.IsVisible(user) ? _userData.GetUserData(user, item) : null;
    }
}
