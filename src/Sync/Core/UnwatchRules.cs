namespace IxviTix.Sync.Core;

/// <summary>UNWATCH verification (ADR-013): a pending unwatch is applied on
/// the server only once it has been verified.</summary>
public static class UnwatchRules
{
    /// <summary>The only action the unwatch may take.</summary>
    public static UnwatchDecision Decide(
        UnwatchVerification verification,
        bool mpToServerOn, bool newerLocalPlayPending)
    {
        // A newer local play pending always defers.
        if (newerLocalPlayPending)
            return UnwatchDecision.DeferForLocalPlay;
        // With the MP→server direction OFF a verified unwatch is dropped.
        switch (verification)
        {
            case UnwatchVerification.Verified:
                return mpToServerOn
                    ? UnwatchDecision.ApplyOnServer
                    : UnwatchDecision.Drop;
            case UnwatchVerification.MappingInvalid:
                return UnwatchDecision.PreserveAndRemap;
            case UnwatchVerification.WatchedAgain:
                return UnwatchDecision.Drop;
            // Every other verification state waits, and nothing is applied or dropped.
            default:
                return UnwatchDecision.StayPending;
        }
    }
}
