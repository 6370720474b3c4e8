namespace IxviTix.Sync.Engine;

using IxviTix.Sync.Core;

/// <summary>
/// The outcome of resolving a scope, as one value the sync core can
/// branch on. Resolve answers exactly one of these for a scope.
/// </summary>
public sealed class Resolution {
    private Resolution(
        ResolutionKind kind,
        long mpId,
        string? episodeRef,
        string? reason,
        DateTimeOffset notBefore,
        long episodeMpId = 0)
    {
        this.Kind = kind;
        this.MpId = mpId;
        this.EpisodeRef = episodeRef;
        this.EpisodeMpId = episodeMpId;
        this.Reason = reason;
        this.NotBefore = notBefore;
    }

    public ResolutionKind Kind { get; }

    /// <summary>
    /// The id of the mapped movie (the show's for episodes).
    /// </summary>
    public long MpId { get; }
    /// <summary>
    /// Null unless Ready, so an unmapped item never yields an "mp:0" reference; Ready with MpId 42
    /// gives "mp:42".
    /// </summary>
    public string? Ref => this.Kind != ResolutionKind.Ready
        ? null
        : "mp:" + this.MpId.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Set only through Ready; Wait and Review always leave this null and EpisodeMpId 0.
    /// </summary>
    public string? EpisodeRef { get; }
    public long EpisodeMpId { get; }
    public string? Reason { get; }
    /// <summary>
    /// Only Wait sets this; it is the earliest time to try resolving again, and default for the
    /// other kinds.
    /// </summary>
    public DateTimeOffset NotBefore { get; }

    /// <summary>
    /// Ready carries no reason, so Reason is null exactly when Kind is Ready.
    /// </summary>
    internal static Resolution Ready(
        long mpId, string? episodeRef = null, long episodeMpId = 0)
        => new(ResolutionKind.Ready, mpId, episodeRef, null, default, episodeMpId);

    internal static Resolution Wait(string reason, DateTimeOffset notBefore) =>
        new(ResolutionKind.Wait, 0, null, reason, notBefore);

    /// <summary>
    /// Review has no retry time, unlike Wait.
    /// </summary>
    internal static Resolution Review(string reason) =>
        new(ResolutionKind.Review, 0, null, reason, default);
}
