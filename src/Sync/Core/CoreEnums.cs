/*
 * Declares the state and decision enums used in syncing. They cover completion attempts and their
 * routes and outcomes, episode matching, field direction, multi-episode handling, where a played
 * mark came from, why user data was saved, Trakt gating, and how an unwatch is decided and
 * verified.
 */
namespace IxviTix.Sync.Core
{
    /// <summary>
    /// No member has an explicit value, so each one's number is its position counting from 0.
    /// Reordering members changes those numbers wherever they are cast to or from integers.
    /// </summary>
    public enum CompletionNext
    {
        BeginAttempt,
        RetrySameRequest,
        SwitchToHistory,
        Reconcile,
        Done,
        HoldForReview,
    }

    public enum CompletionOutcome
    {
        Pending,
        Processed,
        AdmittedUnprocessed,
        Retryable,
        LostAnswer,
        PremiumRequired,
        Refused,
        ReplayExpired,
        FoundInFeed,
        NotFoundInFeed,
    }

    public enum CompletionRoute
    {
        Scrobble,
        History,
    }

    public enum CompletionState
    {
        NotAttempted,
        Attempted,
        Processed,
        Reconciling,
        Review,
    }

    public enum EpisodeMatchKind
    {
        Matched,
        Unresolved,
        Ambiguous,
    }

    public enum FieldAction
    {
        None,
        WriteToMp,
        WriteToServer,
    }

    public enum MultiEpisodeKind
    {
        Single,
        Covered,
        Unsupported,
    }

    public enum PlayedProvenance
    {
        Baseline,
        Observed,
        Explicit,
        NonExportable,
        BroughtIn,
    }

    public enum SaveReason
    {
        PlaybackStart,
        PlaybackProgress,
        PlaybackFinished,
        TogglePlayed,
        UpdateUserRating,
        UpdateUserData,
        Import,
        Other,
        Unknown,
    }

    public enum TraktGate
    {
        Clear,
        Blocked,
        Unknown,
    }

    public enum UnwatchDecision
    {
        ApplyOnServer,
        PreserveAndRemap,
        StayPending,
        Drop,
        DeferForLocalPlay,
    }

    public enum UnwatchVerification
    {
        Verified,
        MappingInvalid,
        Unavailable,
        WatchedAgain,
    }
}
