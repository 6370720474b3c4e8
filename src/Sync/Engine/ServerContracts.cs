namespace IxviTix.Sync.Engine;

using IxviTix.Sync.Core;

/// <summary>
/// One library item as the server reports it; episodes also carry their series' item id and
/// provider ids in the Series members.
/// </summary>
public sealed class ServerItemView {
    public string ItemId { get; set; } = "";
    public ServerItemKind Kind { get; set; }
    public ProviderIds Ids { get; set; } = new ProviderIds(null, null, null);
    public string? SeriesItemId { get; set; }
    public ProviderIds SeriesIds { get; set; } = new ProviderIds(null, null, null);
    public int? Season { get; set; }
    public int? Number { get; set; }
    /// <summary>
    /// Set when one file spans several episodes, Number being the first of the range.
    /// </summary>
    public int? NumberEnd { get; set; }
    public TimeSpan? Runtime { get; set; }
    /// <summary>
    /// No initializer, unlike Ids and SeriesIds, so this holds whatever was assigned when the view
    /// was built.
    /// </summary>
    public ServerUserData UserData { get; set; }
}

public sealed class ServerItemPage {
    /// <summary>
    /// Next is the token for the following page; null means this page is the last.
    /// </summary>
    public ServerItemPage(IReadOnlyList<ServerItemView> items, string? next) {
        this.Items = items;
        this.Next = next;
    }

    public IReadOnlyList<ServerItemView> Items { get; }
    public string? Next { get; }
}

/// <summary>
/// A requested edit to a user's data; a null member leaves that field as it is.
/// </summary>
public sealed class UserDataChange {
    public bool? Played { get; set; }
    public int? PlayCount { get; set; }
    public DateTimeOffset? LastPlayedDate { get; set; }
    /// <summary>
    /// Nulling LastPlayedDate cannot ask for removal, so clearing takes this separate flag; the
    /// same holds for ClearRating.
    /// </summary>
    public bool ClearLastPlayedDate { get; set; }
    public bool? IsFavorite { get; set; }
    public double? Rating { get; set; }
    public bool ClearRating { get; set; }
    public long? PlaybackPositionTicks { get; set; }
    /// <summary>
    /// Ids of the pending applications this change belongs to; empty when none are tracked.
    /// </summary>
    public IReadOnlyList<Guid> Applications { get; set; } = Array.Empty<Guid>();
}

/// <summary>
/// One playback report from the server, tied to a user, item and play session.
/// </summary>
public sealed class PlaybackEvent {
    public PlaybackEventKind Kind { get; set; }
    public string UserId { get; set; } = "";
    public string ItemId { get; set; } = "";
    public string? DeviceId { get; set; }
    public string PlaySessionId { get; set; } = "";
    public ServerItemView Item { get; set; } = new(); // ids of item, series when episode
    /// <summary>
    /// Position and duration are in milliseconds, not the server's ticks; DurationMs stays null
    /// when unknown.
    /// </summary>
    public long PositionMs { get; set; }
    public long? DurationMs { get; set; }
    public bool PlayedToCompletion { get; set; }
    public DateTimeOffset At { get; set; } // when it happened, per the event

    // The episodes this event accounts for besides the item itself; null when
    // it covers only the item.
    public IReadOnlyList<ProviderIds>? CoveredEpisodes { get; set; }
}

/// <summary>
/// One save of a user's data on the server, along with why it happened and the item it touched.
/// </summary>
public sealed class UserDataSaved {
    public string UserId { get; set; } = "";
    public string ItemId { get; set; } = "";
    public SaveReason Reason { get; set; }
    public ServerUserData Data { get; set; } = new();
    public ServerItemView Item { get; set; } = new(); // ids of item, series when episode
    public DateTimeOffset At { get; set; } // when it happened, per the event

    // A save the bridge makes itself; it must not be treated as a user action.
    public bool OwnSave { get; set; }

    // The saved versions of the record disagree with each other.
    public bool VersionsDisagree { get; set; }

    // The pending applications this saved value resolves.
    public IReadOnlyList<Guid> Applications { get; set; } = Array.Empty<Guid>();
}

/// <summary>
/// A user's data on one item as the server holds it.
/// </summary>
public sealed class ServerUserData {
    public bool Played { get; set; }
    public int PlayCount { get; set; }
    public DateTimeOffset? LastPlayedDate { get; set; }
    public bool IsFavorite { get; set; }
    public double? Rating { get; set; }
    public long PlaybackPositionTicks { get; set; }
    public bool? Likes { get; set; }
}

/// <summary>
/// Thrown when a check made just before a send says no, so nothing was written.
/// </summary>
public sealed class SendWithheldException : Exception {
}
