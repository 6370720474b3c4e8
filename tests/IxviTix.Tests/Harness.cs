using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using IxviTix.Emby;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.InMemory;
using MediaBrowser.Model.Services;
using Xunit;
using Status = IxviTix.Emby.IxviTixService.StatusDto;

namespace IxviTix.Tests;

/// <summary>The platform stand-in, run in this process on 127.0.0.1, and a person acting on it.</summary>
public static class PlatformServer
{
    public static readonly HttpClient Http = new();
    private static readonly Lazy<string> Shared = new(() => Start());
    public static string Url => Shared.Value;

    public static string Start(params string[] settings)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();
        string[] args = ["--urls", url.TrimEnd('/'), "--Platform:Clients:0=ixvitix-dev", "--Logging:LogLevel:Default=Warning", .. settings];
        new Thread(() => typeof(Platform.Store).Assembly.EntryPoint!.Invoke(null, [args])) { IsBackground = true }.Start();
        for (var i = 0; i < 100; i++)
        {
            try { Http.GetAsync(url + "device").Result.EnsureSuccessStatusCode(); return url; }
            catch (AggregateException) { Thread.Sleep(100); }
        }
        throw new TimeoutException("the platform stand-in did not start");
    }

    /// <summary>A person answers the device code on the verification page.</summary>
    public static async Task AnswerAsync(Status pending, string account, bool approve = true)
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["user_code"] = pending.UserCode, ["username"] = account, ["action"] = approve ? "approve" : "refuse",
        });
        (await Http.PostAsync(pending.VerificationUri, form)).EnsureSuccessStatusCode();
    }

    public static async Task<JsonObject> AccountAsync(string account, string? url = null) =>
        (JsonObject)JsonNode.Parse(await Http.GetStringAsync((url ?? Url) + "person/" + account))!;

    /// <summary>A person acts on the account: library, watch, favorite, rate, watchlist.</summary>
    public static async Task ActAsync(string account, string what, object body)
    {
        var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        (await Http.PostAsync(Url + "person/" + account + "/" + what, content)).EnsureSuccessStatusCode();
    }

    /// <summary>The state of one title on the account (by the catalog's mp id), or null.</summary>
    public static async Task<JsonNode?> TitleAsync(string account, long mp) =>
        (await AccountAsync(account))["titles"]!.AsArray().FirstOrDefault(t => (long)t!["media_id"]! == mp)?["state"];

    public static string NewAccount() => "acct" + Guid.NewGuid().ToString("N")[..10];
}

/// <summary>
/// One Emby server with the plug-in started the way the host starts it: the in-memory managers, a fresh
/// data folder, the plug-in's configuration pointing at the platform stand-in, then EntryPoint.Run().
/// </summary>
public sealed class Server : IDisposable
{
    private sealed class Request(string? token) : IRequest
    {
        public string? GetHeader(string name) => name == "X-Emby-Token" ? token : null;
    }

    public readonly UserManager Users = new();
    public readonly LibraryManager Library = new();
    public readonly UserDataManager UserData;
    public readonly SessionManager Sessions;
    public readonly PlaylistManager Playlists;
    public readonly EntryPoint Entry;
    public readonly User Admin, Ann;
    public readonly Movie Matrix, Inception, Nameless;
    public readonly Series BreakingBad;
    public readonly Episode Pilot, Second;

    public Server(string? apiBase = null)
    {
        var root = Directory.CreateTempSubdirectory("ixvitix-").FullName;
        Admin = Users.AddUser("admin", true, "admin-token");
        Ann = Users.AddUser("ann", false, "ann-token");
        UserData = new UserDataManager(Library);
        Sessions = new SessionManager(UserData);
        Playlists = new PlaylistManager(Library);
        Matrix = Library.AddItem(new Movie { Name = "The Matrix", ProviderIds = Ids(("Tmdb", "603"), ("Imdb", "tt0133093")) });
        Inception = Library.AddItem(new Movie { Name = "Inception", ProviderIds = Ids(("Tmdb", "27205")) });
        Nameless = Library.AddItem(new Movie { Name = "Home video" });
        BreakingBad = Library.AddItem(new Series { Name = "Breaking Bad", ProviderIds = Ids(("Tvdb", "81189"), ("Tmdb", "1396")) });
        Pilot = Library.AddItem(new Episode { Name = "Pilot", Series = BreakingBad, ParentIndexNumber = 1, IndexNumber = 1, ProviderIds = Ids(("Tvdb", "349232")) });
        Second = Library.AddItem(new Episode { Name = "Cat's in the Bag", Series = BreakingBad, ParentIndexNumber = 1, IndexNumber = 2, ProviderIds = Ids(("Tvdb", "349235")) });
        var plugin = new Plugin(new ApplicationPaths(root), new XmlSerializer());
        plugin.Configuration.ApiBase = apiBase ?? PlatformServer.Url;
        plugin.Configuration.ClientIdOverride = "ixvitix-dev";
        Entry = new EntryPoint(Library, Users, UserData, Sessions, Playlists, new ServerApplicationHost("sys-" + Guid.NewGuid().ToString("N")[..8], "Test"), new LogManager());
        Entry.Run();
        Assert.Null(EntryPoint.StartupFailure);
    }

    private static Dictionary<string, string> Ids(params (string, string)[] ids) => ids.ToDictionary(p => p.Item1, p => p.Item2);

    public IxviTixService As(User? user) =>
        new(new AuthorizationContext(Users), Users) { Request = new Request(user == Admin ? "admin-token" : user == Ann ? "ann-token" : null) };

    public Status Status(User user) => (Status)As(user).Get(new MeStatus());

    /// <summary>Waits until the user's status meets the condition.</summary>
    public async Task<Status> UntilAsync(User user, Func<Status, bool> condition, int seconds = 30)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(100))
            if (Status(user) is var s && condition(s)) return s;
        throw new TimeoutException("status never came: " + System.Text.Json.JsonSerializer.Serialize(Status(user)));
    }

    /// <summary>Waits until a condition holds (a pass of the sync loop runs in the background).</summary>
    public static async Task EventuallyAsync(Func<Task<bool>> condition, int seconds = 30)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(200))
            if (await condition()) return;
        Assert.Fail("the condition never held");
    }

    /// <summary>Links the user to the account (a new one when none is given), the person approving the code on the platform.</summary>
    public async Task<string> LinkAsync(User user, string? account = null)
    {
        account ??= PlatformServer.NewAccount();
        await PlatformServer.AnswerAsync((Status)As(user).Post(new MeLink()), account);
        await LinkedAsync(user);
        return account;
    }

    /// <summary>Waits for the link and the end of the first linked pass: the baseline taken, the capabilities
    /// read, the platform's state applied once (what the server holds then is the starting point, not a change).</summary>
    public async Task LinkedAsync(User user)
    {
        var id = EmbyMapping.Id(user.InternalId);
        await UntilAsync(user, s => s.State == "Linked");
        await EventuallyAsync(() => Task.FromResult(Entry.Runtime!.SyncOf(id)?.ScrobbleAllowed == true));
        var passes = Entry.Runtime!.PassesOf(id);
        Entry.Runtime.Wake(id);
        await EventuallyAsync(() => Task.FromResult(Entry.Runtime.PassesOf(id) > passes));
    }

    public UserItemData Data(User user, BaseItem item) => UserData.GetUserData(user, item)!;

    public void Save(User user, BaseItem item, Action<UserItemData> change, MediaBrowser.Model.Entities.UserDataSaveReason reason)
    {
        var data = Data(user, item);
        change(data);
        UserData.SaveUserData(user, item, data, reason, CancellationToken.None);
    }

    public void Dispose() => Entry.Dispose();
}
