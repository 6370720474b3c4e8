/*
 * Pure rule checks with no server: the field reconciler, played provenance, unwatch decisions,
 * episode matching by provider ids, the replica's reading of a title state, and the gate that
 * reads another plug-in's setting. Each assertion feeds fixed inputs and checks one outcome, so
 * each line records one case of a rule.
 */
using System.Text.Json;
using IxviTix.Emby;
using IxviTix.Sync.Core;
using IxviTix.Sync.Engine;
using Xunit;

namespace IxviTix.Tests;

/// <summary>The rules the sync jobs rest on: the field reconciler, provenance, unwatch, episode matching,
/// the replica's reading of a title, the other plug-in's gate.</summary>
public class CoreRulesTests
{
    /// <summary>
    /// The default baseline stands for a field seen for the first time, with no agreed value yet.
    /// </summary>
    private static readonly FieldBaseline<bool> None = default;

    [Fact]
    public void The_reconciler_writes_only_a_substantive_platform_value_at_first_sight_and_lets_the_platform_win_a_conflict()
    {
        // The second argument is the value sent to the server and the third is the server's own.
        // With no baseline, a true value is written, while the next two cases, false and null,
        // write nothing whatever the server holds.
        Assert.Equal(FieldAction.WriteToServer, FieldReconciler.Decide(None, true, false, true, true).Action);
        Assert.Equal(FieldAction.None, FieldReconciler.Decide(None, false, true, true, true).Action);
        Assert.Equal(FieldAction.None, FieldReconciler.Decide(default(FieldBaseline<double?>), null, 7, true, true).Action);

        var agreed = new FieldBaseline<bool>(false, false);
        // From an agreed false, both sides now hold true, so there is nothing to write.
        var conflict = FieldReconciler.Decide(agreed, true, true, true, true);
        Assert.Equal(FieldAction.None, conflict.Action);
        // Both sides moved away from 1, to 2 and to 3: the 2 goes to the server and the server's 3
        // is flagged as discarded.
        var both = FieldReconciler.Decide(new FieldBaseline<double?>(1, 1), 2, 3, true, true);
        Assert.Equal((FieldAction.WriteToServer, 2d, true), (both.Action, both.Value, both.DiscardedServerChange));
        // Only the server moved, from false to true: its true goes to the platform, with IfCurrent
        // carrying the baseline false.
        var server = FieldReconciler.Decide(agreed, false, true, true, true);
        Assert.Equal((FieldAction.WriteToMp, true, false), (server.Action, server.Value, server.IfCurrent));
        // Turning off the direction a change would travel in leaves that change unwritten.
        Assert.Equal(FieldAction.None, FieldReconciler.Decide(agreed, false, true, true, serverToMp: false).Action);
        Assert.Equal(FieldAction.None, FieldReconciler.Decide(agreed, true, false, mpToServer: false, true).Action);
    }

    [Fact]
    public void Only_real_watches_and_deliberate_marks_export_and_a_verified_unwatch_waits_for_a_newer_local_play()
    {
        // A true first argument gives Baseline even with TogglePlayed; either later flag, or the
        // Import reason, gives NonExportable.
        Assert.Equal(PlayedProvenance.Baseline, ProvenanceRules.Classify(true, SaveReason.TogglePlayed, false, false));
        Assert.Equal(PlayedProvenance.NonExportable, ProvenanceRules.Classify(false, SaveReason.TogglePlayed, true, false));
        Assert.Equal(PlayedProvenance.NonExportable, ProvenanceRules.Classify(false, SaveReason.TogglePlayed, false, true));
        Assert.Equal(PlayedProvenance.NonExportable, ProvenanceRules.Classify(false, SaveReason.Import, false, false));
        // With none of those set, the reason decides: PlaybackFinished is Observed and
        // TogglePlayed is Explicit.
        Assert.Equal(PlayedProvenance.Observed, ProvenanceRules.Classify(false, SaveReason.PlaybackFinished, false, false));
        Assert.Equal(PlayedProvenance.Explicit, ProvenanceRules.Classify(false, SaveReason.TogglePlayed, false, false));
        Assert.False(ProvenanceRules.Exportable(PlayedProvenance.Baseline));
        Assert.True(ProvenanceRules.Exportable(PlayedProvenance.BroughtIn));

        // A verified unwatch applies on the server unless the third flag is set, which defers it.
        // It is dropped when the second flag is false or the title was watched again. Without
        // verification it stays pending.
        Assert.Equal(UnwatchDecision.ApplyOnServer, UnwatchRules.Decide(UnwatchVerification.Verified, true, false));
        Assert.Equal(UnwatchDecision.DeferForLocalPlay, UnwatchRules.Decide(UnwatchVerification.Verified, true, true));
        Assert.Equal(UnwatchDecision.Drop, UnwatchRules.Decide(UnwatchVerification.Verified, false, false));
        Assert.Equal(UnwatchDecision.Drop, UnwatchRules.Decide(UnwatchVerification.WatchedAgain, true, false));
        Assert.Equal(UnwatchDecision.StayPending, UnwatchRules.Decide(UnwatchVerification.Unavailable, true, false));
    }

    [Fact]
    public void Episodes_match_by_tvdb_or_tmdb_id_only_and_never_guess()
    {
        // Two episodes whose tvdb ids are 100 and 101 and whose tmdb ids are 200 and 201.
        MpEpisode[] index = [new(1, 1, new ProviderIds(100, 200), 1), new(1, 2, new ProviderIds(101, 201), 2)];
        // Only tvdb id 101 is given and the other numbers match nothing, yet the id alone finds
        // the second episode and names the match tvdb:101.
        var byTvdb = EpisodeMatcher.Match(new ServerEpisode("a", new ProviderIds(101), 9, 9), index);
        Assert.Equal((EpisodeMatchKind.Matched, 2L, "tvdb:101"), (byTvdb.Kind, byTvdb.Episode!.MpId, byTvdb.EpisodeRef));
        // A tmdb id alone also matches, and the match is named tmdb:200.
        Assert.Equal("tmdb:200", EpisodeMatcher.Match(new ServerEpisode("a", new ProviderIds(tmdb: 200), 1, 2), index).EpisodeRef);
        // A tvdb id from one episode and a tmdb id from the other give Ambiguous rather than a
        // pick of either.
        Assert.Equal(EpisodeMatchKind.Ambiguous, EpisodeMatcher.Match(new ServerEpisode("a", new ProviderIds(100, 201), 1, 1), index).Kind);
        // An imdb id takes no part in matching, so this case is Unresolved.
        Assert.Equal(EpisodeMatchKind.Unresolved, EpisodeMatcher.Match(new ServerEpisode("a", new ProviderIds(imdb: "tt1"), 1, 1), index).Kind);
        // Adding a third entry with the same tvdb id 100 makes that id Ambiguous.
        Assert.Equal(EpisodeMatchKind.Ambiguous, EpisodeMatcher.Match(new ServerEpisode("a", new ProviderIds(100), 1, 1), [.. index, new(2, 1, new ProviderIds(100), 3)]).Kind);
    }

    [Fact]
    public void The_replica_reads_library_plays_claims_and_watchlist_from_a_titles_state()
    {
        // Episode 5 has a history play and a later scrobble play; episode 6 has only a claim.
        var view = ReplicaView.Parse(JsonDocument.Parse("""
            {"library":{"favorite":true,"rating":7},"watchlist":true,
             "history":[{"id":"1","kind":"history","watched_at":"2026-01-02T00:00:00Z","episode":{"ids":{"mp":5}}},
                        {"id":"2","kind":"scrobble","watched_at":"2026-03-04T00:00:00Z","episode":{"ids":{"mp":5}}}],
             "claims":[{"episode":{"ids":{"mp":6}}}]}
            """).RootElement);
        Assert.True(view.InLibrary && view.Favorite && view.OnWatchlist);
        Assert.Equal(7, view.Rating);
        // Both kinds of play count, giving two for episode 5, and the time returned is the later
        // of the two; the third field is false because there is no claim.
        Assert.Equal((true, 2, false, DateTimeOffset.Parse("2026-03-04T00:00:00Z")), view.EpisodeWatched(5));
        // A claim alone makes the episode watched, with zero plays and no time.
        Assert.Equal((true, 0, true, (DateTimeOffset?)null), view.EpisodeWatched(6));
        Assert.Equal((false, 0, false, (DateTimeOffset?)null), view.EpisodeWatched(7));

        // A movie play carries no episode, and a state with neither library nor watchlist reads as
        // neither.
        var movie = ReplicaView.Parse(JsonDocument.Parse("""{"history":[{"id":"1","kind":"history","watched_at":"2026-01-02T00:00:00Z"}]}""").RootElement);
        Assert.False(movie.InLibrary || movie.OnWatchlist);
        Assert.Equal((true, 1, DateTimeOffset.Parse("2026-01-02T00:00:00Z")), movie.MovieWatched());
        Assert.Equal((false, 0, (DateTimeOffset?)null), ReplicaView.Parse(JsonDocument.Parse("{}").RootElement).MovieWatched());
    }

    /// <summary>
    /// Two settings shapes: one with a string token, and one whose AccessToken is an int that the
    /// gate cannot read as a token.
    /// </summary>
    private sealed class WithToken { public string? AccessToken { get; set; } }
    private sealed class OtherLayout { public int AccessToken { get; set; } }

    [Fact]
    public void The_other_plugins_setting_blocks_only_with_a_token_and_an_unknown_layout_is_not_clear()
    {
        // Clear when the first flag is false or the token is null, Blocked once a token is set,
        // and Unknown rather than Clear for a layout whose AccessToken is not a string.
        Assert.Equal(TraktGate.Clear, TraktSetting.Classify(false, null));
        Assert.Equal(TraktGate.Clear, TraktSetting.Classify(true, new WithToken()));
        Assert.Equal(TraktGate.Blocked, TraktSetting.Classify(true, new WithToken { AccessToken = "t" }));
        Assert.Equal(TraktGate.Unknown, TraktSetting.Classify(true, new OtherLayout()));
    }
}
