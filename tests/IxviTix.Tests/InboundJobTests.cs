using IxviTix.Emby;
using MediaBrowser.Controller.Playlists;
using MediaBrowser.Controller.Entities;
using IxviTix.Sync.EmbySqlite;
using IxviTix.Sync.Persistence;
using Xunit;

namespace IxviTix.Tests;

/// <summary>Jobs 7, 8 and 14: the platform's state reaches the server, the To Watch playlist, the other plug-in's gate.</summary>
public class InboundJobTests
{
    /// <summary>
    /// Shape stored under the other plug-in's user setting key. Only AccessToken is set, and the
    /// last test shows that a non-null value there is enough to turn the user's status to Blocked.
    /// </summary>
    private sealed class OtherPluginSetting
    {
        public string? AccessToken { get; set; }
    }

    [Fact]
    public async Task Watched_and_favorite_on_the_platform_become_the_server_users_data_and_a_removed_play_unplays()
    {
        using var server = new Server();
        var account = await server.LinkAsync(server.Ann);
        await PlatformServer.ActAsync(account, "watch", new { @ref = "tmdb:movie:603" });
        await PlatformServer.ActAsync(account, "watch", new { @ref = "tvdb:81189", episode = new { tvdb = 349232 } });
        await PlatformServer.ActAsync(account, "favorite", new { @ref = "tmdb:movie:27205" });
        server.Entry.Runtime!.WakeAll();
        await Server.EventuallyAsync(() => Task.FromResult(
            server.Data(server.Ann, server.Matrix).Played && server.Data(server.Ann, server.Pilot).Played
            && server.Data(server.Ann, server.Inception).IsFavorite));
        // Only the pilot was watched, so the second episode stays unplayed. A play on one episode
        // marks that episode alone, not the whole show.
        Assert.False(server.Data(server.Ann, server.Second).Played);
        // The plug-in's own save is not sent back as a new play.
        Assert.Single((await PlatformServer.TitleAsync(account, 1))!["history"]!.AsArray());

        // Setting remove = true takes the play off the account. The next pass then clears Played
        // on the server, which shows that inbound sync also carries removals.
        await PlatformServer.ActAsync(account, "watch", new { @ref = "tmdb:movie:603", remove = true });
        server.Entry.Runtime!.WakeAll();
        await Server.EventuallyAsync(() => Task.FromResult(!server.Data(server.Ann, server.Matrix).Played));
    }

    [Fact]
    public async Task Nothing_is_written_on_the_server_while_MpToServer_is_off()
    {
        using var server = new Server();
        var account = await server.LinkAsync(server.Ann);
        // The setting is switched off before any platform change, so no pass can apply the watch
        // or the favorite before the gate is in place.
        server.As(server.Ann).Put(new MeSettings { MpToServer = false });
        await PlatformServer.ActAsync(account, "watch", new { @ref = "tmdb:movie:603" });
        await PlatformServer.ActAsync(account, "favorite", new { @ref = "tmdb:movie:27205" });
        // The count is taken after the changes. Waiting for more than passes + 1 means at least
        // two passes end after this point, so at least one of them started after the count, and a
        // pass that was already running cannot be the only one observed.
        var passes = server.Entry.Runtime!.PassesOf("2");
        server.Entry.Runtime!.WakeAll();
        await Server.EventuallyAsync(() => Task.FromResult(server.Entry.Runtime!.PassesOf("2") > passes + 1));
        // Both the watched state and the favorite stay off, so this one setting gates both kinds
        // of inbound writes.
        Assert.False(server.Data(server.Ann, server.Matrix).Played);
        Assert.False(server.Data(server.Ann, server.Inception).IsFavorite);
    }

    [Fact]
    public async Task The_platform_watchlist_becomes_the_To_Watch_playlist()
    {
        using var server = new Server();
        var account = await server.LinkAsync(server.Ann);
        server.As(server.Ann).Put(new MeSettings { ToWatch = true });
        await PlatformServer.ActAsync(account, "watchlist", new { @ref = "tmdb:movie:27205" });
        // This show ref has no episode. The poll below expects three entries: Inception plus both
        // Breaking Bad episodes the library holds. A watchlisted show therefore lands as each of
        // its episodes on the server.
        await PlatformServer.ActAsync(account, "watchlist", new { @ref = "tvdb:81189" });
        server.Entry.Runtime!.WakeAll();
        Playlist? playlist = null;
        BaseItem[] entries = [];
        // The playlist and its entries are read again on every poll, because neither exists until
        // a pass has created and filled them.
        await Server.EventuallyAsync(() =>
        {
            playlist = server.Library.GetItemList(new InternalItemsQuery(server.Ann) { IncludeItemTypes = ["Playlist"] })
                .OfType<Playlist>().SingleOrDefault();
            entries = playlist is null ? [] : server.Library.GetItemList(new InternalItemsQuery(server.Ann) { ListIds = [playlist.InternalId] });
            return Task.FromResult(entries.Length == 3);
        });
        Assert.Equal("IxviTix To Watch", playlist!.Name);
        // The names are sorted, so the check does not depend on the order of the playlist entries.
        Assert.Equal(["Cat's in the Bag", "Inception", "Pilot"], entries.Select(e => e.Name).Order());

        // After Inception is removed, the same playlist is expected to shrink from 3 entries to 2,
        // the two episodes. The single-playlist check that follows shows the entry was taken out
        // rather than a new playlist being built.
        await PlatformServer.ActAsync(account, "watchlist", new { @ref = "tmdb:movie:27205", remove = true });
        server.Entry.Runtime!.WakeAll();
        await Server.EventuallyAsync(() => Task.FromResult(
            server.Library.GetItemList(new InternalItemsQuery(server.Ann) { ListIds = [playlist.InternalId] }).Length == 2));
        Assert.Single(server.Library.GetItemList(new InternalItemsQuery(server.Ann) { IncludeItemTypes = ["Playlist"] }));
    }

    [Fact]
    public async Task A_creation_cut_short_and_not_found_again_goes_to_review_and_reset_starts_over()
    {
        using var server = new Server();
        var account = await server.LinkAsync(server.Ann);
        await PlatformServer.ActAsync(account, "watchlist", new { @ref = "tmdb:movie:27205" });
        // The process died between marking the creation attempted and creating the playlist.
        using (var tx = new EmbyJournal(Path.Combine(Plugin.Instance.DataFolderPath, "journal.db"), 5).Begin())
        {
            // This opens a journal on the plug-in's own journal.db file and records a reserved
            // playlist key and an attempt mark for user "2", with no playlist on the server to
            // match them.
            Playlists.Reserve(tx, "2", "mp-towatch-lost", DateTimeOffset.UtcNow);
            Playlists.MarkAttempted(tx, "2", DateTimeOffset.UtcNow);
            tx.Commit();
        }
        // Once ToWatch is turned on, the attempted creation on record with no playlist found moves
        // the status to "review" instead of creating a playlist.
        server.As(server.Ann).Put(new MeSettings { ToWatch = true });
        await server.UntilAsync(server.Ann, s => s.ToWatch == "review");
        // While the status is in review, no playlist has been made.
        Assert.Empty(server.Library.GetItemList(new InternalItemsQuery(server.Ann) { IncludeItemTypes = ["Playlist"] }));
        // The reset drops that recorded attempt, and the next pass then creates exactly one
        // playlist.
        server.As(server.Ann).Post(new MeResetToWatch());
        await Server.EventuallyAsync(() => Task.FromResult(
            server.Library.GetItemList(new InternalItemsQuery(server.Ann) { IncludeItemTypes = ["Playlist"] }).Length == 1));
    }

    [Fact]
    public async Task A_token_in_the_other_plugins_setting_blocks_the_user_and_holds_sync()
    {
        using var server = new Server();
        var account = await server.LinkAsync(server.Ann);
        // Before any setting of the other plug-in exists, the status reads Clear.
        Assert.Equal("Clear", server.Status(server.Ann).Trakt);
        server.Users.RegisterUserSetting("trakt", typeof(OtherPluginSetting));
        // The status is read straight after the token is stored and is already Blocked, so this
        // check needs no pass to run first.
        server.Users.SetUserSetting(server.Ann.InternalId, "trakt", new OtherPluginSetting { AccessToken = "t" });
        Assert.Equal("Blocked", server.Status(server.Ann).Trakt);
        // This play would normally go out to the account, which makes the block observable below.
        server.Save(server.Ann, server.Matrix, d => { d.Played = true; d.PlayCount = 1; }, MediaBrowser.Model.Entities.UserDataSaveReason.TogglePlayed);
        var passes = server.Entry.Runtime!.PassesOf("2");
        // Waiting for one more pass gives the loop a chance to send the play. The account still
        // has no state for mp id 1, so the block held the play back.
        await Server.EventuallyAsync(() => Task.FromResult(server.Entry.Runtime!.PassesOf("2") > passes));
        Assert.Null(await PlatformServer.TitleAsync(account, 1));
    }
}
