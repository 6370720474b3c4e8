namespace IxviTix.Sync.Engine;

using IxviTix.Sync.Core;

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
