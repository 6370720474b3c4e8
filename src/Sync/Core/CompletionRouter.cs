namespace IxviTix.Sync.Core;

/// <summary>Pure completion-routing + delivery-state machine (ADR-004/005/006).</summary>
public static class CompletionRouter
{
    /// <summary>Scrobble when the task allows it; otherwise history (ADR-004).</summary>
    public static CompletionRoute ChooseAtStart(bool scrobbleAllowed) =>
        scrobbleAllowed ? CompletionRoute.Scrobble : CompletionRoute.History;

    /// <summary>The only way forward from a state+outcome.</summary>
    public static CompletionNext Next(CompletionRoute route, CompletionState state, CompletionOutcome outcome)
    {
        switch (state)
        {
            // Processed and Review are terminal: outcome is ignored.
            case CompletionState.Processed:
                return CompletionNext.Done;
            case CompletionState.Review:
                return CompletionNext.HoldForReview;
            case CompletionState.Reconciling:
                return outcome switch
                {
                    CompletionOutcome.NotFoundInFeed => CompletionNext.HoldForReview,
                    CompletionOutcome.FoundInFeed => CompletionNext.Done,
                    _ => CompletionNext.Reconcile
                };
            case CompletionState.Attempted:
                return outcome switch
                {
                    CompletionOutcome.Processed => CompletionNext.Done,
                    CompletionOutcome.FoundInFeed => CompletionNext.Done,
                    CompletionOutcome.PremiumRequired => CompletionNext.Reconcile,
                    CompletionOutcome.ReplayExpired => CompletionNext.Reconcile,
                    CompletionOutcome.Refused => CompletionNext.HoldForReview,
                    _ => CompletionNext.RetrySameRequest // NotFoundInFeed: ambiguity
                };
            // Only Scrobble with PremiumRequired switches route, to History; all other unbegun
            // pairs begin an attempt.
            default: // NotAttempted
                if (route == CompletionRoute.Scrobble && outcome == CompletionOutcome.PremiumRequired)
                    return CompletionNext.SwitchToHistory; // nothing was sent yet
                return CompletionNext.BeginAttempt;
        }
    }

    /// <summary>The state a completion persists for an outcome. Processed and
    /// Review are terminal (never overwritten); reconciliation stays ambiguous;
    /// an unbegun completion is unchanged.</summary>
    public static CompletionState After(CompletionState state, CompletionOutcome outcome)
    {
        // Terminal states are returned as they are whatever the outcome, matching Next, which only
        // yields Done or HoldForReview for them.
        if (state is CompletionState.Processed or CompletionState.Review)
            return state;
        if (state == CompletionState.Reconciling)
            return outcome switch
            {
                CompletionOutcome.NotFoundInFeed => CompletionState.Review,
                CompletionOutcome.FoundInFeed => CompletionState.Processed,
                _ => state
            };
        // NotAttempted stays NotAttempted here; only BeginAttempt moves it forward.
        if (state != CompletionState.Attempted)
            return state;
        return outcome switch // Attempted
        {
            CompletionOutcome.Processed => CompletionState.Processed,
            CompletionOutcome.FoundInFeed => CompletionState.Processed,
            CompletionOutcome.PremiumRequired => CompletionState.Reconciling,
            CompletionOutcome.ReplayExpired => CompletionState.Reconciling,
            CompletionOutcome.Refused => CompletionState.Review,
            _ => CompletionState.Attempted
        };
    }

    /// <summary>Reserve the identity BEFORE the first request (the durable
    /// "attempt began" edge): once an operation's request bytes may have left
    /// the process, the operation is Attempted. A restart after this edge
    /// reconciles against the event feed instead of starting a second keyed
    /// request whose body differs (422 idempotency_mismatch). Terminal and
    /// in-flight states are unchanged, so calling it defensively is safe.</summary>
    public static CompletionState BeginAttempt(CompletionState state) =>
        state == CompletionState.NotAttempted ? CompletionState.Attempted : state;
}
