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
