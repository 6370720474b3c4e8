// Stand-in for the Emby server (host program): seeds the library, loads the plug-in as the server does and serves it on 127.0.0.1.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Net;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.InMemory;
using MediaBrowser.Model.Services;
using MediaBrowser.Model.Tasks;

namespace EmbyHost;

/// <summary>DataPath holds the plug-in's configuration XML and data folder. ApiBase and ClientId are written into the
/// plug-in's configuration on first start only (when its XML does not exist yet); null leaves the plug-in's default.</summary>
public sealed record HostSettings(string DataPath, string? ApiBase = null, string? ClientId = null, string? SeedPath = null);

public sealed record SeedUser(string Name, bool Administrator, string Token);

/// <summary>A movie, series (with its episodes, in the seed) or episode (SeriesId names its series when added alone).</summary>
public sealed record ItemSpec
{
    public string Type { get; init; } = "Movie";
    public string Name { get; init; } = "";
    public Dictionary<string, string>? ProviderIds { get; init; }
    public long? RunTimeTicks { get; init; }
    public long? SeriesId { get; init; }
    public int? ParentIndexNumber { get; init; }
    public int? IndexNumber { get; init; }
    public int? IndexNumberEnd { get; init; }
    public List<ItemSpec>? Episodes { get; init; }
}

public sealed record Seed(List<SeedUser> Users, List<ItemSpec> Items);

public static class Host
{
    internal static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Seeds users and items, constructs the plug-in's classes, runs the entry point, then serves on
    /// <paramref name="url"/> (127.0.0.1 only; port 0 picks a free port, see BaseAddress).</summary>
    public static async Task<EmbyServer> StartAsync(string url, HostSettings settings)
    {
        if (new Uri(url).Host != "127.0.0.1") throw new ArgumentException("The host binds 127.0.0.1 only.", nameof(url));
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(settings.SeedPath ?? Path.Combine(AppContext.BaseDirectory, "seed.json")), Json)!;
        var users = new UserManager();
        var library = new LibraryManager();
        var userData = new UserDataManager(library);
        foreach (var u in seed.Users) users.AddUser(u.Name, u.Administrator, u.Token);
        users.RegisterUserSetting("trakt", typeof(TraktUserSetting)); // as the other plug-in does at load
        foreach (var item in seed.Items) AddItem(library, item);

        var paths = new ApplicationPaths(Path.GetFullPath(settings.DataPath));
        var server = new EmbyServer
        {
            Users = users, Library = library, UserData = userData, Sessions = new SessionManager(userData), Playlists = new PlaylistManager(library),
            Tokens = seed.Users.ToDictionary(u => u.Name, u => u.Token),
        };
        server.Services = [paths, new XmlSerializer(), users, library, userData, server.Sessions, server.Playlists,
            new ServerApplicationHost(SystemId(paths.DataPath), "EmbyHost"), new LogManager(), new AuthorizationContext(users)];

        // The server's part at start-up: find the plug-in's classes and construct them from its services.
        var types = Assembly.Load("IxviTix.Emby").GetTypes().Where(t => t is { IsClass: true, IsAbstract: false }).ToArray();
        Type Find<T>() => types.Single(typeof(T).IsAssignableFrom);
        var pluginType = Find<IHasPluginConfiguration>();
        server.Plugin = (IHasPluginConfiguration)server.Make(pluginType);
        server.PluginId = (Guid)pluginType.GetProperty("Id")!.GetValue(server.Plugin)!;
        if (!File.Exists((string)pluginType.GetProperty("ConfigurationFilePath")!.GetValue(server.Plugin)!))
        {
            var config = server.Plugin.Configuration;
            foreach (var (name, value) in new[] { ("ApiBase", settings.ApiBase), ("ClientIdOverride", settings.ClientId) })
                if (value != null) config.GetType().GetProperty(name)!.SetValue(config, value);
            server.Plugin.UpdateConfiguration(config);
        }
        server.EntryPoint = (IServerEntryPoint)server.Make(Find<IServerEntryPoint>());
        server.EntryPoint.Run();
        server.ScheduledTask = (IScheduledTask)server.Make(Find<IScheduledTask>());

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        MapPlugin(app, server, types);
        ServerRoutes.Map(app, server);
        server.App = app;
        try { await app.StartAsync(); }
        catch { await server.DisposeAsync(); throw; }
        server.BaseAddress = new Uri(app.Urls.First().TrimEnd('/') + "/");
        return server;
    }

    /// <summary>Adds the item (a series with its episodes) to the library, which raises ItemAdded.</summary>
    internal static BaseItem AddItem(LibraryManager library, ItemSpec s)
    {
        BaseItem item = s.Type switch
        {
            "Movie" => new Movie(),
            "Series" => new Series(),
            "Episode" => new Episode
            {
                Series = library.GetItemById(s.SeriesId ?? 0) as Series ?? throw new ArgumentException("SeriesId names no series."),
                ParentIndexNumber = s.ParentIndexNumber, IndexNumber = s.IndexNumber, IndexNumberEnd = s.IndexNumberEnd,
            },
            _ => throw new ArgumentException("Type must be Movie, Series or Episode."),
        };
        item.Name = s.Name;
        item.RunTimeTicks = s.RunTimeTicks;
        foreach (var (key, value) in s.ProviderIds ?? []) item.ProviderIds[key] = value;
        library.AddItem(item);
        foreach (var episode in s.Episodes ?? []) AddItem(library, episode with { Type = "Episode", SeriesId = item.InternalId });
        return item;
    }

    /// <summary>A server keeps its id across restarts; the plug-in names its installation after it.</summary>
    private static string SystemId(string dataPath)
    {
        var file = Path.Combine(dataPath, "system-id");
        if (File.Exists(file)) return File.ReadAllText(file).Trim();
        Directory.CreateDirectory(dataPath);
        var id = Guid.NewGuid().ToString("N");
        File.WriteAllText(file, id);
        return id;
    }

    /// <summary>Each [Route] DTO by path and verb to the IService method named after the verb that takes it; a new
    /// service per request, with the request set.</summary>
    private static void MapPlugin(WebApplication app, EmbyServer server, Type[] types)
    {
        var methods = types.Where(typeof(IService).IsAssignableFrom).SelectMany(t => t.GetMethods())
            .Where(m => m.GetParameters().Length == 1).ToArray();
        foreach (var dto in types)
            foreach (var route in dto.GetCustomAttributes<RouteAttribute>())
                foreach (var verb in route.Verbs.Split([',', '|', ' '], StringSplitOptions.RemoveEmptyEntries))
                {
                    var name = verb[..1].ToUpperInvariant() + verb[1..].ToLowerInvariant();
                    var method = methods.Single(m => m.Name == name && m.GetParameters()[0].ParameterType == dto);
                    app.MapMethods(route.Path, [verb.ToUpperInvariant()], async (HttpContext c) =>
                    {
                        var body = await new StreamReader(c.Request.Body).ReadToEndAsync();
                        return Guard(() =>
                        {
                            var request = string.IsNullOrWhiteSpace(body) ? Activator.CreateInstance(dto)! : JsonSerializer.Deserialize(body, dto, Json)!;
                            foreach (var (key, value) in c.Request.RouteValues)
                                if (dto.GetProperty(key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) is { } p)
                                    p.SetValue(request, Convert.ChangeType(value, p.PropertyType, CultureInfo.InvariantCulture));
                            var service = server.Make(method.DeclaringType!);
                            if (service is IRequiresRequest r) r.Request = new Request(c);
                            return method.Invoke(service, [request]);
                        });
                    });
                }

        app.MapGet("/web/configurationpage", (string? name) =>
        {
            var page = ((IHasWebPages)server.Plugin).GetPages().FirstOrDefault(p => p.Name == name);
            var stream = page is null ? null : server.Plugin.GetType().Assembly.GetManifestResourceStream(page.EmbeddedResourcePath);
            return stream is null ? Results.NotFound() : Results.Stream(stream, Path.GetExtension(page!.EmbeddedResourcePath) switch
            {
                ".html" => "text/html; charset=utf-8",
                ".js" => "application/javascript; charset=utf-8",
                _ => "application/octet-stream",
            });
        });
        app.MapGet("/Plugins/{id}/Configuration", (HttpContext c, string id) => Guard(() =>
        {
            server.Admin(c, id);
            return server.Plugin.Configuration;
        }));
        app.MapPost("/Plugins/{id}/Configuration", async (HttpContext c, string id) =>
        {
            var body = await new StreamReader(c.Request.Body).ReadToEndAsync();
            return Guard(() =>
            {
                server.Admin(c, id);
                server.Plugin.UpdateConfiguration((MediaBrowser.Model.Plugins.BasePluginConfiguration)JsonSerializer.Deserialize(body, server.Plugin.ConfigurationType, Json)!);
                return null;
            });
        });
    }

    /// <summary>The result as JSON with the C# property names (none: 204); exceptions as the server maps them, the message as text.</summary>
    internal static IResult Guard(Func<object?> work)
    {
        try
        {
            return work() is { } result
                ? Results.Text(JsonSerializer.Serialize(result, result.GetType(), Json), "application/json; charset=utf-8") : Results.NoContent();
        }
        catch (Exception e)
        {
            var x = e is TargetInvocationException { InnerException: { } inner } ? inner : e;
            var status = x switch
            {
                SecurityException s => s.SecurityExceptionType == SecurityExceptionType.Unauthenticated ? 401 : 403,
                ArgumentException or JsonException or FormatException => 400,
                KeyNotFoundException => 404,
                _ => 500,
            };
            if (status == 500) Console.Error.WriteLine(x);
            return Results.Text(x.Message, "text/plain; charset=utf-8", statusCode: status);
        }
    }

    private sealed class Request(HttpContext context) : IRequest
    {
        public string? GetHeader(string name) => context.Request.Headers.TryGetValue(name, out var v) ? v.ToString() : null;
    }
}

/// <summary>The running host: its address, the server's managers and the plug-in's objects. Disposing stops serving,
/// then disposes the entry point as the server does on shutdown.</summary>
public sealed class EmbyServer : IAsyncDisposable, IDisposable
{
    public Uri BaseAddress { get; internal set; } = null!;
    public UserManager Users { get; internal init; } = null!;
    public LibraryManager Library { get; internal init; } = null!;
    public UserDataManager UserData { get; internal init; } = null!;
    public SessionManager Sessions { get; internal init; } = null!;
    public PlaylistManager Playlists { get; internal init; } = null!;
    /// <summary>User name to sign-in token (header X-Emby-Token), from the seed.</summary>
    public IReadOnlyDictionary<string, string> Tokens { get; internal init; } = null!;
    public IHasPluginConfiguration Plugin { get; internal set; } = null!;
    public Guid PluginId { get; internal set; }
    public IServerEntryPoint EntryPoint { get; internal set; } = null!;
    public IScheduledTask ScheduledTask { get; internal set; } = null!;
    internal object[] Services = [];
    internal WebApplication? App;
    private int _disposed;

    /// <summary>Completes when the process is asked to stop (Ctrl+C, SIGTERM).</summary>
    public Task WaitForShutdownAsync() => App!.WaitForShutdownAsync();

    /// <summary>Constructs a plug-in class from its only public constructor, each parameter by type from the services.</summary>
    internal object Make(Type type)
    {
        var ctor = type.GetConstructors().Single();
        return ctor.Invoke([.. ctor.GetParameters().Select(p => Services.First(p.ParameterType.IsInstanceOfType))]);
    }

    internal User Caller(HttpContext c) => Users.UserByToken(c.Request.Headers["X-Emby-Token"].ToString())
        ?? throw new SecurityException("Sign in with the X-Emby-Token header.", SecurityExceptionType.Unauthenticated);

    internal User Admin(HttpContext c, string? pluginId = null)
    {
        var user = Caller(c);
        if (user.Policy?.IsAdministrator != true) throw new SecurityException("Administrators only.", SecurityExceptionType.Forbidden);
        if (pluginId != null && (!Guid.TryParse(pluginId, out var id) || id != PluginId)) throw new KeyNotFoundException("No such plug-in.");
        return user;
    }

    internal BaseItem Item(long id) => Library.GetItemById(id) ?? throw new KeyNotFoundException("No such item.");

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        if (App != null) await App.StopAsync();
        EntryPoint?.Dispose();
        if (App != null) await App.DisposeAsync();
    }

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
}
