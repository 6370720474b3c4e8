/*
 * End-to-end checks of linking, unlinking, settings, the admin routes and the scheduled task, each
 * run against a Server harness and a platform started by PlatformServer. A test acts through the
 * service as a given user with As(...). The outcomes arrive asynchronously, so it then waits with
 * UntilAsync or EventuallyAsync. It confirms them both in the user's status and in the platform's
 * own record of the account, read by AccountAsync.
 */
using IxviTix.Emby;
using MediaBrowser.Controller.Net;
using Xunit;
using Status = IxviTix.Emby.IxviTixService.StatusDto;

namespace IxviTix.Tests;

/// <summary>Jobs 2, 3, 4, 11 and 12: link, unlink, status and settings, admin, the scheduled task.</summary>
public class AccountJobTests
{
    [Fact]
    public async Task Link_shows_the_code_then_reads_the_account_and_claims_the_integration()
    {
        using var server = new Server();
        // Starting a link answers at once with a Pending status that carries the user code; the
        // account becomes known only after the platform side approves that code.
        var pending = (Status)server.As(server.Ann).Post(new MeLink());
        Assert.Equal("Pending", pending.State);
        Assert.False(string.IsNullOrEmpty(pending.UserCode));
        var account = PlatformServer.NewAccount();
        await PlatformServer.AnswerAsync(pending, account);
        // Linking finishes in the background, so the test polls the status until it reads Linked
        // instead of checking right after AnswerAsync.
        var linked = await server.UntilAsync(server.Ann, s => s.State == "Linked");
        Assert.Equal(account, linked.Username);
        // The platform's record for the account must now hold an integration entry, showing that
        // the link claimed it.
        Assert.NotNull((await PlatformServer.AccountAsync(account))["integration"]);
    }

    [Fact]
    public async Task A_refused_code_and_an_expired_code_end_as_failed_with_the_reason()
    {
        // Two separate servers: the second is started with a platform whose device codes last one
        // second, so its code runs out before anyone answers it.
        using (var server = new Server())
        {
            // approve: false makes the platform refuse the code, which the status reports as
            // Failed with the reason access_denied.
            await PlatformServer.AnswerAsync((Status)server.As(server.Ann).Post(new MeLink()), PlatformServer.NewAccount(), approve: false);
            Assert.Equal("access_denied", (await server.UntilAsync(server.Ann, s => s.State == "Failed")).Failure);
        }
        using (var server = new Server(PlatformServer.Start("--Platform:DeviceCodeSeconds=1")))
        {
            // Nobody answers this code, so after its one-second lifetime the status fails with
            // expired.
            server.As(server.Ann).Post(new MeLink());
            Assert.Equal("expired", (await server.UntilAsync(server.Ann, s => s.State == "Failed")).Failure);
        }
    }

    [Fact]
    public async Task A_link_fails_while_another_integration_holds_the_account_and_a_released_one_asks_for_a_relink()
    {
        using var server = new Server();
        // A webhook integration is put on this account directly at the platform before the link,
        // so the account is already held when the plug-in tries to claim it.
        var held = PlatformServer.NewAccount();
        (await PlatformServer.Http.PostAsync(PlatformServer.Url + "person/" + held + "/integration",
            new StringContent("{\"kind\":\"webhook\"}"))).EnsureSuccessStatusCode();
        await PlatformServer.AnswerAsync((Status)server.As(server.Ann).Post(new MeLink()), held);
        Assert.Equal("webhook_connected", (await server.UntilAsync(server.Ann, s => s.State == "Failed")).Failure);

        // Second half: a normal link for the admin, after which the platform's integration is
        // deleted directly; the next played write is what brings the status to NeedsRelink.
        var account = await server.LinkAsync(server.Admin);
        (await PlatformServer.Http.DeleteAsync(PlatformServer.Url + "person/" + account + "/integration")).EnsureSuccessStatusCode();
        server.Save(server.Admin, server.Matrix, d => { d.Played = true; d.PlayCount = 1; }, MediaBrowser.Model.Entities.UserDataSaveReason.TogglePlayed);
        await server.UntilAsync(server.Admin, s => s.State == "NeedsRelink");
    }

    [Fact]
    public async Task Tokens_rotate_on_every_refresh_and_writes_still_land()
    {
        // Access tokens here last thirty seconds, and the platform instance is kept so that
        // AccountAsync reads this platform rather than the default one.
        var platform = PlatformServer.Start("--Platform:AccessTokenSeconds=30");
        using var server = new Server(platform);
        var account = await server.LinkAsync(server.Ann);
        server.Save(server.Ann, server.Matrix, d => { d.Played = true; d.PlayCount = 1; }, MediaBrowser.Model.Entities.UserDataSaveReason.TogglePlayed);
        // Waits until one of the account's titles on the platform shows history, proving that the
        // played write landed.
        await Server.EventuallyAsync(async () =>
            (await PlatformServer.AccountAsync(account, platform))["titles"]!.AsArray().Any(t => t!["state"]!["history"] is not null));
        Assert.Equal("Linked", server.Status(server.Ann).State);
        // More than two tokens recorded on the first credential shows that refreshes took place,
        // while the status stayed Linked throughout.
        Assert.True((await PlatformServer.AccountAsync(account, platform))["credentials"]![0]!["tokens"]!.AsArray().Count > 2);
    }

    [Fact]
    public async Task Unlink_revokes_the_tokens_and_releases_the_integration()
    {
        using var server = new Server();
        var account = await server.LinkAsync(server.Ann);
        // Unlink answers Unlinked at once; the cleanup on the platform side is checked afterwards
        // with EventuallyAsync.
        Assert.Equal("Unlinked", ((Status)server.As(server.Ann).Post(new MeUnlink())).State);
        await Server.EventuallyAsync(async () =>
        {
            var platform = await PlatformServer.AccountAsync(account);
            // The wait ends only when the integration is gone and every credential of the account
            // is marked revoked.
            return platform["integration"] is null
                && platform["credentials"]!.AsArray().All(c => (bool)c!["revoked"]!);
        });
    }

    [Fact]
    public void Settings_are_saved_clamped_to_what_Emby_honours()
    {
        using var server = new Server();
        // The answer carries the settings as saved, not as sent, so any clamping shows in it.
        var saved = (Status)server.As(server.Ann).Put(new MeSettings
        {
            MpToServer = false, RatingsToServer = true, ResumeToServer = true, ToWatch = true, UnwatchToMp = true,
        });
        Assert.False(saved.Settings.MpToServer);
        Assert.True(saved.Settings.ToWatch);
        Assert.True(saved.Settings.UnwatchToMp);
        // Emby keeps ratings and resume points of its own.
        Assert.False(saved.Settings.RatingsToServer);
        Assert.False(saved.Settings.ResumeToServer);
        // Reading the status again gives the same ToWatch, so the setting persists beyond the Put
        // answer.
        Assert.Equal(saved.Settings.ToWatch, server.Status(server.Ann).Settings.ToWatch);
    }

    [Fact]
    public async Task An_administrator_sees_every_user_links_another_and_syncs_now()
    {
        using var server = new Server();
        var page = (IxviTixService.StatusPage)server.As(server.Admin).Get(new AdminStatus());
        // Users are listed by name, admin before ann.
        Assert.Equal(["admin", "ann"], page.Users.Select(u => u.Name));
        Assert.True(page.ClientConfigured);
        // The admin starts a link on ann's behalf, naming her by the string form of her internal
        // id; approving it links ann, not the admin.
        var pending = (Status)server.As(server.Admin).Post(new AdminLink { UserId = server.Ann.InternalId.ToString() });
        await PlatformServer.AnswerAsync(pending, PlatformServer.NewAccount());
        await server.UntilAsync(server.Ann, s => s.State == "Linked");
        server.As(server.Admin).Post(new AdminSyncNow());
        // A pass counted for ann's mapped id after SyncNow shows that the sync ran for her.
        await Server.EventuallyAsync(() => Task.FromResult(server.Entry.Runtime!.PassesOf(EmbyMapping.Id(server.Ann.InternalId)) > 0));
    }

    [Fact]
    public void Admin_routes_refuse_an_ordinary_user_an_unknown_user_and_nobody()
    {
        using var server = new Server();
        // An ordinary user is refused both admin routes with Forbidden.
        Assert.Equal(SecurityExceptionType.Forbidden,
            Assert.Throws<SecurityException>(() => server.As(server.Ann).Get(new AdminStatus())).SecurityExceptionType);
        Assert.Equal(SecurityExceptionType.Forbidden,
            Assert.Throws<SecurityException>(() => server.As(server.Ann).Post(new AdminLink { UserId = "1" })).SecurityExceptionType);
        // An admin naming a user that does not exist gets an ArgumentException rather than a
        // security error.
        Assert.Throws<ArgumentException>(() => server.As(server.Admin).Post(new AdminUnlink { UserId = "999" }));
        // With no user at all, even the user's own status route fails as Unauthenticated.
        Assert.Equal(SecurityExceptionType.Unauthenticated,
            Assert.Throws<SecurityException>(() => server.As(null).Get(new MeStatus())).SecurityExceptionType);
    }

    [Fact]
    public async Task The_scheduled_task_wakes_every_connected_user_and_reports_100()
    {
        using var server = new Server();
        await server.LinkAsync(server.Ann);
        var ann = EmbyMapping.Id(server.Ann.InternalId);
        // The count before the task is kept so that the check needs a pass beyond those already
        // done.
        var before = server.Entry.Runtime!.PassesOf(ann);
        double reported = 0;
        // The progress callback keeps only the last value; the wait ends once that value is 100
        // and a new pass has been counted.
        await new SyncTask().Execute(CancellationToken.None, new Progress<double>(p => reported = p));
        await Server.EventuallyAsync(() => Task.FromResult(server.Entry.Runtime!.PassesOf(ann) > before && reported == 100));
    }
}
