// Stand-in for the platform: the catalog, accounts, grants and each account's titles, all in memory.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Platform;

public sealed class Episode
{
    public long Mp { get; set; }
    public int Season { get; set; }
    public int Number { get; set; }
    public long? Tvdb { get; set; }
    public long? Tmdb { get; set; }
    public string? Imdb { get; set; }
}

public sealed class Title
{
    public long Mp { get; set; }
    public string Type { get; set; } = "";
    [JsonPropertyName("title")] public string Name { get; set; } = "";
    public int? Year { get; set; }
    public long? Tmdb { get; set; }
    public string? Imdb { get; set; }
    public long? Tvdb { get; set; }
    public List<Episode> Episodes { get; set; } = [];

    /// <summary>An episode of this show by "tvdb:N", "tmdb:N" or "mp:N".</summary>
    public Episode? Episode(string? r)
    {
        var p = r?.Split(':');
        if (p is not { Length: 2 } || Store.L(p[1]) is not { } n) return null;
        return Episodes.FirstOrDefault(e => p[0] switch { "tvdb" => e.Tvdb == n, "tmdb" => e.Tmdb == n, "mp" => e.Mp == n, _ => false });
    }
}

public sealed class Catalog
{
    public long Epoch { get; set; } = 1;
    public List<Title> Titles { get; set; } = [];

    public static Catalog Load(string path) =>
        JsonSerializer.Deserialize<Catalog>(File.ReadAllBytes(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

    /// <summary>Every title a reference names: mp:N, tmdb:movie|show:N, imdb:tt…, tvdb:N.</summary>
    public List<Title> Find(string? r)
    {
        var p = r?.Split(':') ?? [];
        return Titles.Where(t => p switch
        {
            ["mp", var n] => t.Mp == Store.L(n),
            ["tmdb", var ty, var n] => t.Type == ty && t.Tmdb == Store.L(n),
            ["imdb", var i] => t.Imdb == i,
            ["tvdb", var n] => t.Tvdb == Store.L(n),
            _ => false
        }).ToList();
    }
}

public sealed class Device
{
    public string Code = "", UserCode = "", Client = "", Scope = "";
    public DateTimeOffset Expires;
    public Account? Approved;
    public bool Denied, Used;
}

public sealed class Grant
{
    public long Id;
    public Account Account = null!;
    public string Client = "", Scope = "";
    public bool Revoked;
}

public sealed class Token
{
    public string Value = "";
    public bool Refresh, Revoked;
    public Grant Grant = null!;
    public DateTimeOffset Expires;
}

public sealed record Integration(string Kind, string? InstallationId, string? Label, long Grant);

public sealed record Play(string Id, string Kind, DateTimeOffset At, long? Ep);

public sealed record Point(long? Ep, long PositionMs, DateTimeOffset At);

public sealed record Stored(byte[] Hash, int Status, byte[] Body, bool Processed);

public sealed class TitleState(Title title)
{
    public Title Title = title;
    public long Seq;
    public bool InLibrary, Favorite, Watchlist;
    public double? Rating;
    public List<Play> History = [];
    public List<Point> Playback = [];
    public SortedDictionary<long, double> EpisodeRatings = [];
    public SortedSet<long> Claims = [];

    public bool Present => InLibrary || Watchlist || History.Count > 0 || Playback.Count > 0
        || EpisodeRatings.Count > 0 || Claims.Count > 0;
}

public sealed class Account
{
    public long Id;
    public string Username = "";
    public long Seq;
    public Integration? Integration;
    public Dictionary<long, TitleState> Titles = [];
    public Dictionary<string, Stored> Keys = [];

    public TitleState Of(Title t) => Titles.TryGetValue(t.Mp, out var s) ? s : Titles[t.Mp] = new TitleState(t);

    /// <summary>Runs a change of the title; when its state differs afterwards, the feed re-emits the whole
    /// state under a new seq.</summary>
    public T Change<T>(TitleState s, Func<T> change)
    {
        var before = Store.State(s).ToJsonString();
        var result = change();
        if (Store.State(s).ToJsonString() != before) s.Seq = ++Seq;
        return result;
    }
}

/// <summary>All platform state; callers hold its lock.</summary>
public sealed class Store(Catalog catalog)
{
    public static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    public readonly Catalog Catalog = catalog;
    public readonly Dictionary<string, Account> Accounts = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, Device> Devices = [];
    public readonly Dictionary<string, Token> Tokens = [];
    public readonly List<Grant> Grants = [];
    private long _ids = 1000;

    public long NextId() => ++_ids;

    public static long? L(string? s) =>
        long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;

    public static string Iso(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    public static DateTimeOffset Ms(DateTimeOffset t) => new(t.UtcTicks - t.UtcTicks % TimeSpan.TicksPerMillisecond, TimeSpan.Zero);

    public static DateTimeOffset? Time(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue(out string? s) && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t) ? Ms(t) : null;

    public static string Secret() => Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));

    public Account AccountNamed(string username) =>
        Accounts.TryGetValue(username, out var a) ? a : Accounts[username] = new Account { Id = NextId(), Username = username };

    /// <summary>Issues a fresh pair for the grant; every earlier token of the grant stops working.</summary>
    public (Token Access, Token Refresh) Issue(Grant g, int accessSeconds)
    {
        foreach (var t in Tokens.Values.Where(t => t.Grant == g)) t.Revoked = true;
        var access = new Token { Value = "at_" + Secret(), Grant = g, Expires = DateTimeOffset.UtcNow.AddSeconds(accessSeconds) };
        var refresh = new Token { Value = "rt_" + Secret(), Grant = g, Refresh = true, Expires = DateTimeOffset.MaxValue };
        Tokens[access.Value] = access;
        Tokens[refresh.Value] = refresh;
        return (access, refresh);
    }

    public Grant? Bearer(string header)
    {
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        return Tokens.TryGetValue(header[7..].Trim(), out var t) && !t.Refresh && !t.Revoked && !t.Grant.Revoked
            && t.Expires > DateTimeOffset.UtcNow ? t.Grant : null;
    }

    // ----- JSON shapes -----

    public static JsonObject Ids(long mp, long? tmdb, string? imdb, long? tvdb)
    {
        var o = new JsonObject { ["mp"] = mp };
        if (tmdb is { } m) o["tmdb"] = m;
        if (imdb is not null) o["imdb"] = imdb;
        if (tvdb is { } v) o["tvdb"] = v;
        return o;
    }

    public static JsonObject Media(Title t) => new()
    {
        ["title"] = t.Name, ["year"] = t.Year, ["type"] = t.Type, ["ids"] = Ids(t.Mp, t.Tmdb, t.Imdb, t.Tvdb)
    };

    public static JsonObject EpisodeJson(Title show, long mp)
    {
        var e = show.Episodes.First(x => x.Mp == mp);
        return new JsonObject { ["season"] = e.Season, ["number"] = e.Number, ["ids"] = Ids(e.Mp, e.Tmdb, e.Imdb, e.Tvdb) };
    }

    /// <summary>The title's whole state as the feed carries it.</summary>
    public static JsonObject State(TitleState s)
    {
        var o = new JsonObject();
        if (s.InLibrary)
        {
            var lib = new JsonObject();
            if (s.Favorite) lib["favorite"] = true;
            if (s.Rating is { } r) lib["rating"] = r;
            o["library"] = lib;
        }
        JsonArray List<T>(IEnumerable<T> xs, Func<T, JsonObject> f) => new(xs.Select(x => (JsonNode)f(x)).ToArray());
        JsonObject Ep(long mp) => EpisodeJson(s.Title, mp);
        if (s.History.Count > 0)
            o["history"] = List(s.History, p =>
            {
                var h = new JsonObject { ["id"] = p.Id, ["kind"] = p.Kind, ["watched_at"] = Iso(p.At) };
                if (p.Ep is { } e) h["episode"] = Ep(e);
                return h;
            });
        if (s.Playback.Count > 0)
            o["playback"] = List(s.Playback, p =>
            {
                var h = p.Ep is { } e ? new JsonObject { ["type"] = "episode", ["episode"] = Ep(e) } : new JsonObject { ["type"] = "movie" };
                h["position_ms"] = p.PositionMs;
                h["event_at"] = Iso(p.At);
                return h;
            });
        if (s.EpisodeRatings.Count > 0)
            o["episode_ratings"] = List(s.EpisodeRatings, r => new JsonObject { ["episode"] = Ep(r.Key), ["rating"] = r.Value });
        if (s.Watchlist) o["watchlist"] = true;
        if (s.Claims.Count > 0) o["claims"] = List(s.Claims, c => new JsonObject { ["episode"] = Ep(c) });
        return o;
    }

    // ----- changes a write, a scrobble or the person makes (run inside Account.Change) -----

    /// <summary>Adds a play unless one of the same target at the same time exists; a watch ends the resume point.</summary>
    public bool AddPlay(TitleState s, long? ep, string kind, DateTimeOffset at, out string id)
    {
        var same = s.History.FirstOrDefault(p => p.Ep == ep && p.At == at);
        id = same?.Id ?? "h" + NextId();
        s.InLibrary = true;
        s.Playback.RemoveAll(p => p.Ep == ep);
        if (same is null) s.History.Add(new Play(id, kind, at, ep));
        return same is null;
    }

    public static void SetPoint(TitleState s, long? ep, long positionMs, DateTimeOffset at)
    {
        s.Playback.RemoveAll(p => p.Ep == ep);
        s.Playback.Add(new Point(ep, positionMs, at));
    }
}
