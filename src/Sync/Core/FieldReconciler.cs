using System.Collections.Generic;

namespace IxviTix.Sync.Core;

/// <summary>One field's synchronization BASELINE: the agreed (Mp, server) pair
/// recorded at the last convergence. Known says whether one exists at all.</summary>
public readonly struct FieldBaseline<T>
{
    public FieldBaseline(T mp, T server)
    {
        Known = true;
        Mp = mp;
        Server = server;
    }

    public bool Known { get; }
    public T Mp { get; }
    public T Server { get; }
}

/// <summary>One field's decision. Action is the only thing the executor branches
/// on — and it is never None while the sides disagree, so a conflict can't be
/// dropped by a caller reading only one half of the return.</summary>
public sealed class FieldDecision<T>
{
    public FieldDecision(FieldAction action, T value, T ifCurrent, bool discardedServerChange, FieldBaseline<T> next)
    {
        Action = action;
        Value = value;
        IfCurrent = ifCurrent;
        DiscardedServerChange = discardedServerChange;
        Next = next;
    }

    /// <summary>WriteToServer / WriteToMp / None — the authority that won.</summary>
    public FieldAction Action { get; }

    /// <summary>The value to apply on the winning side (the side's own current
    /// value for WriteToServer — see Decide).</summary>
    public T Value { get; }

    /// <summary>The losing side's CURRENT value — the precondition under which
    /// applying <see cref="Value"/> is lossless. Recorded at decision time so a
    /// change that lands during the write is treated as unread (replay), never
    /// overwritten on an "identity already satisfied" skip.</summary>
    public T IfCurrent { get; }

    /// <summary>True when this field discarded a change from the losing side that
    /// the winning side never saw — the “server-changed” marker, and the delta
    /// the initial-sync summary counts (ADR-016/ADR-018). A bare None decision
    /// whose baseline recorded an acknowledged server change also counts here:
    /// that change is still unread by MP until something rewrites the field.</summary>
    public bool DiscardedServerChange { get; }

    public FieldBaseline<T> Next { get; }
}

/// <summary>The per-field bilateral reconciler (ADR-009, ADR-016): a compare
/// against a baseline where only one side changed adopts that side, and only a
/// change on EACH side since the baseline is a conflict — MP wins, the server
/// change is discarded, and the baseline is set to the outcome so the discard
/// doesn't repeat on the next cycle.</summary>
public static class FieldReconciler
{
    /// <param name="baseline">The agreed pair, or unknown (first sight — e.g.
    /// existing deployments, ADR-016).</param>
    /// <param name="mpNow">MP's current normalized value.</param>
    /// <param name="serverNow">The server's current normalized value.</param>
    /// <param name="mpToServer">The field's MP→server direction flag; a field
    /// with it OFF is never written, and on MP the baseline advances to
    /// absorb the server value so the stored baseline never drifts from
    /// reality.</param>
    /// <param name="serverToMp">The field's server→MP direction flag; OFF
    /// freezes the MP side (same baseline rule).</param>
    public static FieldDecision<T> Decide<T>(
        FieldBaseline<T> baseline, T mpNow, T serverNow, bool mpToServer, bool serverToMp)
    {
        var eq = EqualityComparer<T>.Default;

        // Without a baseline there is no record of who changed, so only the one-way MP push is
        // allowed.
        if (!baseline.Known)
        {
            // First sight (ADR-016): a substantive MP value (played or a non-
            // zero resume) lands on the server, never the reverse — existing
            // deployments already hold server baselines.
            if (mpToServer && !IsUnset(mpNow) && !eq.Equals(mpNow, serverNow))
                return new FieldDecision<T>(
                    FieldAction.WriteToServer, mpNow, default!, false,
                    new FieldBaseline<T>(mpNow, mpNow));
            // Even when nothing is written, the observed pair becomes the baseline so the next
            // cycle can detect changes.
            return new FieldDecision<T>(FieldAction.None, default!, default!, false,
                new FieldBaseline<T>(mpNow, serverNow));
        }

        bool mpChanged = !eq.Equals(mpNow, baseline.Mp);
        bool serverChanged = !eq.Equals(serverNow, baseline.Server);

        // Already agreed (covers both-changed-to-the-same-value convergence).
        if (eq.Equals(mpNow, serverNow))
            return new FieldDecision<T>(FieldAction.None, default!, default!, false,
                new FieldBaseline<T>(mpNow, serverNow));

        if (mpChanged && serverChanged)
        {
            // Acknowledged conflict (ADR-009): MP wins when the direction
            // allows, DISCARDING the server change (the baseline is set to the
            // outcome, so the discard doesn't repeat next cycle and times stay
            // consistent — ADR-016).
            if (mpToServer)
                return new FieldDecision<T>(
                    FieldAction.WriteToServer, mpNow, default!, true,
                    new FieldBaseline<T>(mpNow, mpNow));
            // With MP→server off the conflict is still reported as discarded, and the baseline
            // absorbs both current values so it is not reported again.
            return new FieldDecision<T>(
                FieldAction.None, default!, default!, discardedServerChange: true,
                new FieldBaseline<T>(mpNow, serverNow));
        }

        if (mpChanged)
        {
            if (mpToServer)
                return new FieldDecision<T>(
                    FieldAction.WriteToServer, mpNow, default!, false,
                    new FieldBaseline<T>(mpNow, mpNow));
            // MP→server OFF: freeze upward — the baseline advances to MP's newer
            // value so a later direction switch-on never ships a stale one.
            return new FieldDecision<T>(FieldAction.None, default!, default!, false,
                new FieldBaseline<T>(mpNow, serverNow));
        }

        if (serverChanged)
        {
            // IfCurrent is MP's current value: the write to MP applies only if
            // MP still holds what the decision was made from, so a later MP
            // change is never lost to the server's value.
            if (serverToMp)
                return new FieldDecision<T>(
                    FieldAction.WriteToMp, serverNow, mpNow, false,
                    new FieldBaseline<T>(serverNow, serverNow));
            return new FieldDecision<T>(FieldAction.None, default!, default!, false,
                new FieldBaseline<T>(mpNow, serverNow));
        }

        // A change in neither direction (e.g. the ordering quirk): decide again next cycle.
        return new FieldDecision<T>(FieldAction.None, default!, default!, false, baseline);
    }

    /// <summary>Null or the type's default: only a substantive MP value is written at first sight.</summary>
    public static bool IsUnset<T>(T value) => value is null || EqualityComparer<T>.Default.Equals(value, default!);
}

