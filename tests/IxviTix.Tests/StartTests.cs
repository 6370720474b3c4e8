using IxviTix.Emby;
using IxviTix.Sync.Api;
using IxviTix.Sync.EmbySqlite;
using IxviTix.Sync.Engine;
using IxviTix.Sync.Persistence;
using MediaBrowser.InMemory;
using MediaBrowser.Model.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxviTix.Tests;

/// <summary>Job 1: the host constructs Plugin and EntryPoint and calls Run().</summary>
public class StartTests
{
    private sealed class Request(string? token) : IRequest
    {
        public string? GetHeader(string name) => name == "X-Emby-Token" ? token : null;
    }

    /// <summary>
    /// prepare runs before Plugin is constructed, so it can lay out files inside the root first.
    /// The tuple returns plugin.DataFolderPath, not the root itself.
    /// </summary>
    private static (EntryPoint Entry, IxviTixService Service, string Root) Start(Action<string>? prepare = null)
    {
        var root = Directory.CreateTempSubdirectory("ixvitix-start-").FullName;
        prepare?.Invoke(root);
        var users = new UserManager();
        users.AddUser("ann", false, "ann-token");
        var library = new LibraryManager();
        var userData = new UserDataManager(library);
        var plugin = new Plugin(new ApplicationPaths(root), new XmlSerializer());
        var entry = new EntryPoint(library, users, userData, new SessionManager(userData), new PlaylistManager(library),
            new ServerApplicationHost("sys", "Test"), new LogManager());
        entry.Run();
        return (entry, new IxviTixService(new AuthorizationContext(users), users) { Request = new Request("ann-token") }, plugin.DataFolderPath);
    }

    [Fact]
    public void Run_opens_the_journal_migrated_and_starts_the_runtime()
    {
        var (entry, service, folder) = Start();
        using (entry)
        {
            Assert.Null(EntryPoint.StartupFailure);
            Assert.NotNull(entry.Runtime);
            using (var tx = new EmbyJournal(Path.Combine(folder, "journal.db"), 5).Begin())
                Assert.Equal(0L, tx.Query("SELECT COUNT(*) FROM feed_state")[0].Long(0));
            Assert.Equal("NotLinked", ((IxviTixService.StatusDto)service.Get(new MeStatus())).State);
        }
    }

    [Fact]
    public void A_folder_that_cannot_hold_the_journal_is_kept_as_the_startup_failure_and_shown_in_status()
    {
        // No earlier test's entry point stands in for this server's.
        typeof(EntryPoint).GetProperty(nameof(EntryPoint.Instance))!.SetValue(null, null);
        // A file where the plug-in's data folder should be.
        var (entry, service, _) = Start(root =>
        {
            Directory.CreateDirectory(Path.Combine(root, "data"));
            // A file named IxviTix sits where the data folder would go, so the folder, and with it
            // the journal, cannot be created.
            File.WriteAllText(Path.Combine(root, "data", "IxviTix"), "");
        });
        using (entry)
        {
            // Run does not throw. The runtime stays null, and the failure is kept where the status
            // reports the same text.
            Assert.Null(entry.Runtime);
            Assert.NotNull(EntryPoint.StartupFailure);
            Assert.Equal(EntryPoint.StartupFailure, ((IxviTixService.StatusDto)service.Get(new MeStatus())).StartupFailure);
        }
    }

    [Fact]
    public async Task A_user_loop_that_failed_to_build_is_built_again_on_the_next_wake()
    {
        var journal = new EmbyJournal(Path.Combine(Directory.CreateTempSubdirectory("ixvitix-loop-").FullName, "journal.db"), 5);
        Schema.Migrate(journal);
        var library = new LibraryManager();
        var userData = new UserDataManager(library);
        var host = new EmbyMediaServer(library, new UserManager(), userData, new SessionManager(userData), new PlaylistManager(library), new ActivePlays());
        var builds = 0;
        // The options builder throws on its first call only, since ++builds == 1 is true just
        // once, and returns LinkOptions after that.
        var runtime = new SyncRuntime(journal, host, new PlatformTransport(new HttpClient(), new Uri(PlatformServer.Url), "test"),
            () => ++builds == 1 ? throw new InvalidOperationException("configuration unavailable") : new LinkOptions(), HostProfile.Emby, "test");
        runtime.Start();
        // The first wake passes the builder's exception on to the caller. The second wake builds
        // again, and SyncOf then finds the loop.
        Assert.Throws<InvalidOperationException>(() => runtime.Wake("1"));
        runtime.Wake("1");
        Assert.NotNull(runtime.SyncOf("1"));
        await runtime.StopAsync();
    }
}
