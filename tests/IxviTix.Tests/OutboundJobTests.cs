using System.Text.Json.Nodes;
using IxviTix.Emby;
using MediaBrowser.Controller.Entities.Movies;
using Xunit;
using static MediaBrowser.Model.Entities.UserDataSaveReason;
using Status = IxviTix.Emby.IxviTixService.StatusDto;

namespace IxviTix.Tests;

/// <summary>Jobs 5, 6, 9 and 10: server changes, playback, earlier watches and new items reach the platform.</summary>
public class OutboundJobTests
{
    /// <summary>
    /// Counts the history entries whose episode mp id equals episode. With null, only entries
    /// without an episode id match, which are plays of the whole title. Example: for history
    /// [{episode:{ids:{mp:1001}}}, {}], the result is 1 for null and 1 for 1001. A null state or a
    /// missing history gives 0.
    /// </summary>
    private static int Plays(JsonNode? state, long? episode = null) =>
        state?["history"]?.AsArray().Count(p => (long?)p!["episode"]?["ids"]?["mp"] == episode) ?? 0;

    private static Task Until(string account, long mp, Func<JsonNode?, bool> condition) =>
        Server.EventuallyAsync(async () => condition(await PlatformServer.TitleAsync(account, mp)));

    /// <summary>
    /// Played, PlayCount and LastPlayedDate are set together and then saved with the TogglePlayed
    /// reason. Unplaying sets them to false, 0 and null.
    /// </summary>
    private static void Played(Server server, MediaBrowser.Controller.Entities.BaseItem item, bool played) =>
        server.Save(server.Ann, item, d => { d.Played = played; d.PlayCount = played ? 1 : 0; d.LastPlayedDate = played ? DateTimeOffset.UtcNow : null; }, TogglePlayed);

    [Fact]
    public async Task Played_on_the_server_reaches_the_platform_history_and_unplayed_removes_it()
    {
        using var server = new Server();
        var account = await server.LinkAsync(server.Ann);
        // UnwatchToMp must be on for the unplays below to be sent to the account.
        server.As(server.Ann).Put(new MeSettings { UnwatchToMp = true });
        Played(server, server.Matrix, true);
        Played(server, server.Pilot, true);
        await Until(account, 1, s => Plays(s) == 1);
        // An episode play is recorded under the show's title (mp 10) with the episode's own mp id,
        // 1001 here.
        await Until(account, 10, s => Plays(s, 1001) == 1);
        Played(server, server.Matrix, false);
        await Until(account, 1, s => Plays(s) == 0);
        // Another episode of the show watched right after an unplay leaves that unwatch standing.
        Played(server, server.Pilot, false);
        // The final poll needs both counts at once: the pilot stays at 0 after the second
        // episode's play, and the second episode has 1.
        Played(server, server.Second, true);
        await Until(account, 10, s => Plays(s, 1001) == 0 && Plays(s, 1002) == 1);
    }

    [Fact]
    public async Task Unplayed_sends_nothing_while_UnwatchToMp_is_off()
    {
        using var server = new Server();
        var account = await server.LinkAsync(server.Ann);
        Played(server, server.Matrix, true);
        await Until(account, 1, s => Plays(s) == 1);
        Played(server, server.Matrix, false);
        // With UnwatchToMp off, the Matrix unplay is not sent. The pilot play is awaited as proof
        // that a pass has run since then, and after that the Matrix still shows its one play.
        Played(server, server.Pilot, true);
        await Until(account, 10, s => Plays(s, 1001) == 1);
        Assert.Equal(1, Plays(await PlatformServer.TitleAsync(account, 1)));
    }

    [Fact]
    public async Task Favorite_and_rating_reach_titles_in_the_platform_library_and_others_go_to_review()
    {
        var account = PlatformServer.NewAccount();
        // The movie is put in the account's library before any server exists, so the favorite
        // below has a library entry to land on.
        await PlatformServer.ActAsync(account, "library", new { @ref = "tmdb:movie:603" });
        using var server = new Server();
        // The first pass takes the baseline; a save seen before it is only a first observation.
        await server.LinkAsync(server.Ann, account);
        // The favorite and the rating of 8 are awaited together in the title's library entry.
        server.Save(server.Ann, server.Matrix, d => { d.IsFavorite = true; d.Rating = 8; }, UpdateUserData);
        await Until(account, 1, s => (bool?)s?["library"]?["favorite"] == true && (double?)s?["library"]?["rating"] == 8);
        // Inception was never added to the account's library, so its favorite is not sent and
        // raises ReviewItems instead.
        server.Save(server.Ann, server.Inception, d => d.IsFavorite = true, UpdateUserData);
        await server.UntilAsync(server.Ann, s => s.ReviewItems > 0);
        // Unfavoriting is awaited until the favorite key is gone from the library entry.
        server.Save(server.Ann, server.Matrix, d => d.IsFavorite = false, UpdateUserData);
        await Until(account, 1, s => s?["library"]?["favorite"] is null);
    }

    [Fact]
    public async Task Playback_scrobbles_live_and_the_finished_stop_lands_in_history()
    {
        using var server = new Server();
        // The runtime is set before linking, so playback positions are measured against a movie of
        // 100 minutes.
        server.Matrix.RunTimeTicks = TimeSpan.FromMinutes(100).Ticks;
        var account = await server.LinkAsync(server.Ann);
        server.Sessions.ReportPlaybackStart("tv", server.Ann, server.Matrix, "play-1", 0);
        server.Sessions.ReportPlaybackProgress("tv", server.Ann, server.Matrix, "play-1", TimeSpan.FromMinutes(30).Ticks, isPaused: true);
        // The paused progress at 30 minutes shows up as live playback: 30 × 60,000 = 1,800,000
        // position_ms.
        await Until(account, 1, s => (long?)s?["playback"]?[0]?["position_ms"] == 30 * 60_000);
        server.Sessions.ReportPlaybackProgress("tv", server.Ann, server.Matrix, "play-1", TimeSpan.FromMinutes(31).Ticks, isPaused: false);
        // The stop at 99 of 100 minutes, marked as played to completion, is awaited as one history
        // entry whose kind is "scrobble".
        server.Sessions.ReportPlaybackStopped("tv", server.Ann, server.Matrix, "play-1", TimeSpan.FromMinutes(99).Ticks, playedToCompletion: true);
        await Until(account, 1, s => Plays(s) == 1);
        Assert.Equal("scrobble", (string?)(await PlatformServer.TitleAsync(account, 1))!["history"]![0]!["kind"]);
    }

    [Fact]
    public async Task Where_scrobbling_is_not_allowed_a_finished_play_goes_as_history_and_one_without_identity_to_review()
    {
        var platform = PlatformServer.Start("--Platform:Capabilities:ScrobbleAllowed=false");
        using var server = new Server(platform);
        var account = PlatformServer.NewAccount();
        await PlatformServer.AnswerAsync((Status)server.As(server.Ann).Post(new MeLink()), account);
        await server.UntilAsync(server.Ann, s => s.State == "Linked");
        server.Sessions.ReportPlaybackStart("tv", server.Ann, server.Pilot, "play-1", 0);
        server.Sessions.ReportPlaybackStopped("tv", server.Ann, server.Pilot, "play-1", 0, playedToCompletion: true);
        server.Sessions.ReportPlaybackStart("tv", server.Ann, server.Nameless, "play-2", 0);
        // Nameless has no provider ids, so its finished play cannot be matched. The pilot's play
        // still arrives as history under episode 1001, and exactly one review item is left.
        server.Sessions.ReportPlaybackStopped("tv", server.Ann, server.Nameless, "play-2", 0, playedToCompletion: true);
        await Server.EventuallyAsync(async () =>
            (await PlatformServer.AccountAsync(account, platform))["titles"]!.AsArray().Any(t => Plays(t!["state"], 1001) == 1));
        await server.UntilAsync(server.Ann, s => s.ReviewItems == 1);
    }

    [Fact]
    public async Task A_finished_play_without_a_session_or_identity_becomes_a_review_item()
    {
        using var server = new Server();
        await server.LinkAsync(server.Ann);
        // A stop with no session id and no start before it, on an item that has no identity, ends
        // up as a single review item.
        server.Sessions.ReportPlaybackStopped("tv", server.Ann, server.Nameless, null, 0, playedToCompletion: true);
        await server.UntilAsync(server.Ann, s => s.ReviewItems == 1);
    }

    [Fact]
    public async Task Earlier_watches_are_counted_by_the_baseline_and_brought_to_the_platform()
    {
        using var server = new Server();
        // Both plays are saved before linking, so the first pass counts them in the baseline (2)
        // instead of sending them.
        Played(server, server.Matrix, true);
        Played(server, server.Second, true);
        var account = await server.LinkAsync(server.Ann);
        await server.UntilAsync(server.Ann, s => s.BaselineCount == 2);
        var count = server.As(server.Ann).Post(new MeBringEarlierWatches());
        // Count is read by reflection because Post returns it as an object.
        Assert.Equal(2, (int)count.GetType().GetProperty("Count")!.GetValue(count)!);
        await Until(account, 1, s => Plays(s) == 1);
        await Until(account, 10, s => Plays(s, 1002) == 1);
        // Once they have been brought over, the baseline count drops to 0.
        Assert.Equal(0, server.Status(server.Ann).BaselineCount);
    }

    [Fact]
    public async Task A_new_item_is_recorded_for_the_connected_user_and_its_plays_follow()
    {
        using var server = new Server();
        var account = await server.LinkAsync(server.Ann);
        // The item is added after linking. Its play still reaches the account under mp id 3, so
        // new items are picked up for a user who is already connected.
        var fightClub = server.Library.AddItem(new Movie { Name = "Fight Club", ProviderIds = new() { ["Tmdb"] = "550" } });
        Played(server, fightClub, true);
        await Until(account, 3, s => Plays(s) == 1);
    }
}
