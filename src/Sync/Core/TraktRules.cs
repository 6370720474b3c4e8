namespace IxviTix.Sync.Core;

/// <summary>Trakt gating (ADR-020): a veto that self-clears — never a toggle.
/// A synced watch is a watch (ADR-014); a configured Trakt integration cannot
/// hide it from MP, because Trakt is a server-side mirror and may itself have
/// been the blocking suppressor with nothing MP-side to correct.</summary>
public static class TraktRules
{
    /// <summary>Sync runs only when the just-read gate is Clear (ADR-020). A
    /// ChangedSinceAck is not Clear — it refuses sync until the mark asks an
    /// explicit acknowledgment, exactly like a block.</summary>
    public static bool SyncAllowed(TraktGate gate) => gate == TraktGate.Clear;
}
