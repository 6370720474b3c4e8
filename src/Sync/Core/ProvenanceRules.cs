namespace IxviTix.Sync.Core;

/// <summary>Played-export provenance classification (ADR-013, ADR-014): which
/// observed transitions may ever export as history — “current watches never
/// become watched history.”</summary>
public static class ProvenanceRules
{
    /// <summary>Classify one observed played transition.
    /// <paramref name="atLink"/>: the value that existed when the item was first
    /// linked to the server or when its baseline was recorded (⇒ Baseline, never
    /// exported). <paramref name="matchesOwnProjection"/>: the value is exactly
    /// this pipeline's latest refresh projection of that item's server record
    /// (⇒ NonExportable — a refresh writes Played = Completed||Latest||CanReResume,
    /// and a partial-resume Latest = 100% would look exactly like a death-save;
    /// the supporting-scans condition excludes refresh writes by definition).
    /// <paramref name="reason"/>: the event's SaveReason (a “delete” user-data
    /// save IS an explicit unmark — the ADR-015 partial-resume version suppression
    /// marks PlayedInSeries even though the item has a fresher resume position).
    /// <paramref name="traktBlocked"/>: a current Trakt suppressor on the row is
    /// hiding this item on the server — what looks like an unmark there is very
    /// often a block putting the played mark back (e.g. MDBList overlay traffic
    /// through Trakt/Simkl), not a user unmark: the ADR-015 delete+play
    /// signature. Holds through refresh scans too (a junction carrying an
    /// unrecognised Trakt key has no sightings at all — without this condition a
    /// legacy-junction scan is that row's only scan and the block looks like the
    /// row's very first observation).</summary>
    public static PlayedProvenance Classify(
        bool atLink, SaveReason reason, bool matchesOwnProjection, bool traktBlocked)
    {
        // The link-time check comes first, so a baseline value is never re-read as a refresh or
        // import.
        if (atLink)
            return PlayedProvenance.Baseline;
        // Suppression beats every save reason, including PlaybackFinished.
        if (matchesOwnProjection || traktBlocked
            || reason == SaveReason.Import || reason == SaveReason.Other)
            return PlayedProvenance.NonExportable;
        // Unknown is grouped with playback reasons, so an unattributed save exports as Observed.
        if (reason == SaveReason.PlaybackFinished
            || reason == SaveReason.Unknown
            || reason == SaveReason.PlaybackProgress)
        {
            return PlayedProvenance.Observed;
        }

        // Anything else that falls through, such as a delete save, is Explicit.
        return PlayedProvenance.Explicit;
    }

    /// <summary>Reclassification: a “Bring earlier watches” run flips the
    /// BASELINE provenance to BroughtIn (reportable as a series), never
    /// synced (ADR-013). <paramref name="bringEarlierWatches"/> is the
    /// switch at classification TIME — the caller reads links.played_imported_at,
    /// which is exactly the moment the switch turned on.</summary>
    public static PlayedProvenance Reclassify(PlayedProvenance recorded, bool bringEarlierWatches)
        => recorded == PlayedProvenance.Baseline && bringEarlierWatches
            ? PlayedProvenance.BroughtIn
            : recorded;

    /// <summary>Provenances eligible for export (is_played rows only): a real
    /// watch observed, a deliberate explicit mark, or content the switch
    /// deliberately brought across — a deliberate user gesture, the same sync
    /// intent the local import already carries: “bring earlier watches” was
    /// switched on by the user. Baseline never exports (ADR-013).</summary>
    public static bool Exportable(PlayedProvenance p)
        => p == PlayedProvenance.Observed
           || p == PlayedProvenance.Explicit
           || p == PlayedProvenance.BroughtIn;
}
