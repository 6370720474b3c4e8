// Stand-in for the platform: the HTTP API the engine calls and the person's side, in memory on 127.0.0.1.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Platform;
using static Platform.Writes;

var app = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory }).Build();
var cfg = app.Configuration;
var st = new Store(Catalog.Load(Path.Combine(AppContext.BaseDirectory, "catalog.json")));

int Setting(string name, int fallback) => cfg.GetValue($"Platform:{name}", fallback);
bool Capable(string name) => cfg.GetValue($"Platform:Capabilities:{name}", true);
bool KnownClient(string? id) => id is { Length: > 0 } && (cfg.GetSection("Platform:Clients").Get<string[]>() ?? []).Contains(id);
static IResult Json(JsonNode body, int status = 200) => Results.Content(body.ToJsonString(), "application/json", Encoding.UTF8, status);
static IResult OAuthError(string error, string? description = null) =>
    Json(new JsonObject { ["error"] = error, ["error_description"] = description }, 400);
static JsonArray Arr(IEnumerable<JsonNode?> xs) => new(xs.ToArray());
static int Limit(HttpContext c, int fallback, int max) => Math.Clamp(int.TryParse(c.Request.Query["limit"], out var n) ? n : fallback, 1, max);
static async Task<byte[]> Body(HttpContext c)
{
    using var ms = new MemoryStream();
    await c.Request.Body.CopyToAsync(ms);
    return ms.ToArray();
}

// ----- OAuth: device code, token, revoke (forms) -----

IResult Tokens(Grant g)
{
    var seconds = Setting("AccessTokenSeconds", 3600);
    var (access, refresh) = st.Issue(g, seconds);
    return Json(new JsonObject
    {
        ["access_token"] = access.Value, ["token_type"] = "Bearer", ["refresh_token"] = refresh.Value,
        ["expires_in"] = seconds, ["scope"] = g.Scope
    });
}

static string Plain(string code) => new(code.ToUpperInvariant().Where(char.IsAsciiLetter).ToArray());

app.MapPost("oauth/device_authorization", async (HttpContext c) =>
{
    var f = await c.Request.ReadFormAsync();
    if (!KnownClient(f["client_id"])) return OAuthError("invalid_client", "unknown client");
    var seconds = Setting("DeviceCodeSeconds", 600);
    lock (st)
    {
        const string letters = "BCDFGHJKLMNPQRSTVWXZ";
        string code;
        do code = string.Concat(Enumerable.Range(0, 8).Select(i => (i == 4 ? "-" : "") + letters[Random.Shared.Next(letters.Length)]));
        while (st.Devices.Values.Any(d => d.UserCode == code));
        var d = new Device
        {
            Code = Store.Secret(), UserCode = code, Client = f["client_id"].ToString(), Scope = f["scope"].ToString(),
            Expires = DateTimeOffset.UtcNow.AddSeconds(seconds)
        };
        st.Devices[d.Code] = d;
        return Json(new JsonObject
        {
            ["device_code"] = d.Code, ["user_code"] = d.UserCode, ["verification_uri"] = $"{c.Request.Scheme}://{c.Request.Host}/device",
            ["expires_in"] = seconds, ["interval"] = Setting("PollIntervalSeconds", 5)
        });
    }
});

app.MapPost("oauth/token", async (HttpContext c) =>
{
    var f = await c.Request.ReadFormAsync();
    var client = f["client_id"].ToString();
    if (!KnownClient(client)) return OAuthError("invalid_client", "unknown client");
    lock (st)
        switch (f["grant_type"].ToString())
        {
            case "urn:ietf:params:oauth:grant-type:device_code":
                if (!st.Devices.TryGetValue(f["device_code"].ToString(), out var d) || d.Client != client || d.Used)
                    return OAuthError("invalid_grant", "unknown or used device code");
                if (d.Denied) return OAuthError("access_denied");
                if (d.Expires <= DateTimeOffset.UtcNow) return OAuthError("expired_token");
                if (d.Approved is null) return OAuthError("authorization_pending");
                d.Used = true;
                var g = new Grant { Id = st.NextId(), Account = d.Approved, Client = client, Scope = d.Scope };
                st.Grants.Add(g);
                return Tokens(g);
            case "refresh_token":
                if (!st.Tokens.TryGetValue(f["refresh_token"].ToString(), out var t) || !t.Refresh || t.Revoked
                    || t.Grant.Revoked || t.Grant.Client != client)
                    return OAuthError("invalid_grant", "unknown, spent or revoked refresh token");
                return Tokens(t.Grant);
            default:
                return OAuthError("unsupported_grant_type");
        }
});

// Revoking either token ends the whole credential and the integration it held.
app.MapPost("oauth/revoke", async (HttpContext c) =>
{
    var f = await c.Request.ReadFormAsync();
    if (!KnownClient(f["client_id"])) return OAuthError("invalid_client", "unknown client");
    lock (st)
        if (st.Tokens.TryGetValue(f["token"].ToString(), out var t) && t.Grant.Client == f["client_id"])
        {
            t.Grant.Revoked = true;
            foreach (var x in st.Tokens.Values.Where(x => x.Grant == t.Grant)) x.Revoked = true;
            if (t.Grant.Account.Integration?.Grant == t.Grant.Id) t.Grant.Account.Integration = null;
        }
    return Results.Ok();
});

// ----- v1: account, catalog, feed, writes -----

IResult V1(HttpContext c, Func<Grant, IResult> answer)
{
    lock (st)
        return st.Bearer(c.Request.Headers.Authorization.ToString()) is { } g ? answer(g)
            : Json(Err("invalid_token", "missing, expired or revoked access token"), 401);
}

app.MapGet("v1/me", (HttpContext c) => V1(c, g => Json(new JsonObject
{
    ["id"] = g.Account.Id, ["username"] = g.Account.Username, ["credential"] = new JsonObject { ["id"] = g.Id }
})));

app.MapGet("v1/capabilities", (HttpContext c) => V1(c, _ => Json(new JsonObject
{
    ["scrobble"] = new JsonObject { ["allowed"] = Capable("ScrobbleAllowed"), ["available"] = Capable("ScrobbleAvailable") },
    ["writes"] = new JsonObject { ["available"] = Capable("WritesAvailable") }
})));

app.MapPut("v1/integrations/media-server", async (HttpContext c) =>
{
    var body = Parse(await Body(c)) as JsonObject;
    return V1(c, g =>
    {
        var id = Str(body?["installation_id"]);
        if (id is not { Length: > 0 }) return Json(Err("invalid_body", "installation_id is required"), 400);
        if (g.Account.Integration is { Kind: not "media-server" } other)
            return Json(Err("integration_conflict", $"a {other.Kind} integration holds the account"), 409);
        g.Account.Integration = new Integration("media-server", id, Str(body!["label"]), g.Id);
        return Json(new JsonObject { ["installation_id"] = id, ["label"] = g.Account.Integration.Label });
    });
});

app.MapDelete("v1/integrations/media-server", (HttpContext c) => V1(c, g =>
{
    if (g.Account.Integration?.Grant == g.Id) g.Account.Integration = null;
    return Results.NoContent();
}));

app.MapGet("v1/titles/{id}", (HttpContext c, string id) => V1(c, _ =>
{
    var found = st.Catalog.Find(id);
    if (found.Count != 1) return found.Count == 0 ? Json(Err("title_not_found"), 404) : Json(Err("ambiguous_title"), 409);
    var t = found[0];
    return Json(new JsonObject
    {
        ["ref"] = id,
        ["title"] = new JsonObject { ["type"] = t.Type, ["title"] = t.Name, ["year"] = t.Year, ["ids"] = Store.Ids(t.Mp, t.Tmdb, t.Imdb, t.Tvdb) }
    });
}));

app.MapPost("v1/titles/{id}/request", async (HttpContext c, string id) =>
{
    var type = Str((Parse(await Body(c)) as JsonObject)?["type"]);
    return V1(c, _ =>
    {
        var found = st.Catalog.Find(id).Where(t => type is null || t.Type == type).ToList();
        return Json(found.Count switch
        {
            0 => new JsonObject { ["status"] = "not_found" },
            1 => new JsonObject { ["media_id"] = "mp:" + found[0].Mp, ["status"] = "known" },
            _ => new JsonObject { ["status"] = "ambiguous" }
        });
    });
});

// The cursor is the offset of the next episode; the catalog's epoch never changes while this runs.
app.MapGet("v1/titles/{id}/episodes", (HttpContext c, string id) => V1(c, _ =>
{
    if (st.Catalog.Find(id) is not [{ Type: "show" } show]) return Json(Err("title_not_found"), 404);
    var limit = Limit(c, 200, 500);
    var cursor = c.Request.Query["cursor"].ToString();
    var from = 0;
    if (cursor.Length > 0 && !int.TryParse(cursor, out from)) return Json(Err("invalid_cursor"), 400);
    var all = show.Episodes.OrderBy(e => e.Season).ThenBy(e => e.Number).ToList();
    var complete = from + limit >= all.Count;
    return Json(new JsonObject
    {
        ["structure_epoch"] = st.Catalog.Epoch,
        ["items"] = Arr(all.Skip(from).Take(limit).Select(e => new JsonObject
        {
            ["season"] = e.Season, ["number"] = e.Number, ["ids"] = Store.Ids(e.Mp, e.Tmdb, e.Imdb, e.Tvdb)
        })),
        ["next_cursor"] = complete ? null : (from + limit).ToString(),
        ["complete"] = complete
    });
}));

app.MapGet("v1/library/check", (HttpContext c) => V1(c, g => Json(new JsonObject
{
    ["items"] = Arr(c.Request.Query["ids"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).Select(r =>
    {
        if (st.Catalog.Find(r) is not [var t]) return new JsonObject { ["ref"] = r, ["status"] = "not_found" };
        var s = g.Account.Titles.GetValueOrDefault(t.Mp);
        return new JsonObject
        {
            ["ref"] = r, ["status"] = s is { InLibrary: true } ? "ok" : "not_in_library",
            ["media"] = new JsonObject { ["ids"] = Store.Ids(t.Mp, t.Tmdb, t.Imdb, t.Tvdb) },
            ["library"] = new JsonObject { ["plays"] = s?.History.Count ?? 0 }
        };
    }))
})));

// The feed. No cursor: the full read, the account's present titles in mp order ("f<seq>.<after mp>" pages on),
// its last page caught up and pointing at the changes since it began ("c<seq>"). A change re-emits the title
// whole: an upsert, or a delete once nothing of it is left on the account.
app.MapGet("v1/feed", (HttpContext c) => V1(c, g =>
{
    var a = g.Account;
    var limit = Limit(c, 100, 1000);
    var cursor = c.Request.Query["cursor"].ToString();
    var parts = cursor.Length > 1 ? cursor[1..].Split('.') : [];
    List<TitleState> rest;
    Func<List<TitleState>, string> next;
    if (cursor.Length == 0 || cursor[0] == 'f' && parts.Length == 2 && Store.L(parts[0]) is not null && Store.L(parts[1]) is not null)
    {
        long start = cursor.Length == 0 ? a.Seq : Store.L(parts[0])!.Value, after = cursor.Length == 0 ? 0 : Store.L(parts[1])!.Value;
        rest = a.Titles.Values.Where(t => t.Present && t.Title.Mp > after).OrderBy(t => t.Title.Mp).ToList();
        next = p => rest.Count <= limit ? $"c{start}" : $"f{start}.{p[^1].Title.Mp}";
    }
    else if (cursor[0] == 'c' && parts.Length == 1 && Store.L(parts[0]) is { } since)
    {
        rest = a.Titles.Values.Where(t => t.Seq > since).OrderBy(t => t.Seq).ToList();
        next = p => $"c{(p.Count > 0 ? p[^1].Seq : since)}";
    }
    else return Json(Err("invalid_cursor"), 400);
    var page = rest.Take(limit).ToList();
    return Json(new JsonObject
    {
        ["items"] = Arr(page.Select(t =>
        {
            var o = new JsonObject
            {
                ["seq"] = t.Seq, ["entity"] = "title", ["op"] = t.Present ? "upsert" : "delete",
                ["media"] = Store.Media(t.Title), ["media_id"] = t.Title.Mp
            };
            if (t.Present) o["state"] = Store.State(t);
            return o;
        })),
        ["next_cursor"] = next(page), ["caught_up"] = rest.Count <= limit, ["as_of"] = Store.Iso(DateTimeOffset.UtcNow)
    });
}));

// Keyed writes: the service must be on and the media-server integration held by this credential.
async Task<IResult> KeyedWrite(HttpContext c, string service, Func<Account, byte[], Answer> run)
{
    var body = await Body(c);
    return V1(c, g =>
    {
        if (!Capable(service)) return Json(Err("service_unavailable", service), 503);
        if (g.Account.Integration is not { Kind: "media-server" } held || held.Grant != g.Id)
            return Json(Err("integration_released", "this credential holds no media-server integration"), 403);
        var answer = Writes.Keyed(g.Account, c.Request.Headers["Idempotency-Key"].FirstOrDefault(), c.Request.Path.Value!, body,
            () => run(g.Account, body));
        if (answer.Processed) c.Response.Headers["X-MP-Event-Processed"] = "true";
        return Results.Content(Encoding.UTF8.GetString(answer.Body), "application/json", Encoding.UTF8, answer.Status);
    });
}

foreach (var kind in new[] { "history", "watched/remove", "favorites", "favorites/remove", "ratings" })
    app.MapPost("v1/sync/" + kind, (Delegate)((HttpContext c) => KeyedWrite(c, "WritesAvailable", (a, body) => Writes.Sync(st, a, kind, body))));
app.MapPost("v1/scrobble", (Delegate)((HttpContext c) => KeyedWrite(c, "ScrobbleAvailable", (a, body) => Writes.Scrobble(st, a, body))));

// ----- the person's side -----

static IResult Html(string body, int status = 200) => Results.Content(
    $"<!doctype html><meta charset=utf-8><title>Connect a device</title><body>{body}</body>", "text/html", Encoding.UTF8, status);

app.MapGet("device", (HttpContext c) => Html(
    "<h1>Connect a device</h1><form method=post action=/device>" +
    $"<p><label>Code <input name=user_code required value=\"{WebUtility.HtmlEncode(c.Request.Query["user_code"].ToString())}\"></label>" +
    "<p><label>Username <input name=username></label>" +
    "<p><button name=action value=approve>Approve</button> <button name=action value=refuse>Refuse</button></form>"));

app.MapPost("device", async (HttpContext c) =>
{
    var f = await c.Request.ReadFormAsync();
    var code = Plain(f["user_code"].ToString());
    var user = f["username"].ToString().Trim();
    lock (st)
    {
        var d = st.Devices.Values.FirstOrDefault(d => Plain(d.UserCode) == code && !d.Used && !d.Denied
            && d.Approved is null && d.Expires > DateTimeOffset.UtcNow);
        if (d is null) return Html("<p>That code is unknown, expired or already answered.", 400);
        if (f["action"] != "approve")
        {
            d.Denied = true;
            return Html("<p>Refused. The device will not be connected.");
        }
        if (user.Length == 0) return Html("<p>A username is needed to approve.", 400);
        d.Approved = st.AccountNamed(user);
        return Html($"<p>Approved for {WebUtility.HtmlEncode(user)}. The device can continue.");
    }
});

app.MapGet("person/{username}", (string username) =>
{
    lock (st)
    {
        if (!st.Accounts.TryGetValue(username, out var a)) return Json(Err("account_not_found"), 404);
        var now = DateTimeOffset.UtcNow;
        return Json(new JsonObject
        {
            ["id"] = a.Id, ["username"] = a.Username,
            ["integration"] = a.Integration is { } i ? new JsonObject
            {
                ["kind"] = i.Kind, ["installation_id"] = i.InstallationId, ["label"] = i.Label, ["credential"] = i.Grant
            } : null,
            ["credentials"] = Arr(st.Grants.Where(g => g.Account == a).Select(g => new JsonObject
            {
                ["id"] = g.Id, ["client"] = g.Client, ["revoked"] = g.Revoked,
                ["tokens"] = Arr(st.Tokens.Values.Where(t => t.Grant == g).Select(t => new JsonObject
                {
                    ["kind"] = t.Refresh ? "refresh" : "access", ["token"] = t.Value, ["active"] = !t.Revoked && !g.Revoked && t.Expires > now
                }))
            })),
            ["titles"] = Arr(a.Titles.Values.Where(t => t.Present).OrderBy(t => t.Title.Mp).Select(t => new JsonObject
            {
                ["media_id"] = t.Title.Mp, ["seq"] = t.Seq, ["media"] = Store.Media(t.Title), ["state"] = Store.State(t)
            }))
        });
    }
});

// Another kind of integration (e.g. {"kind":"webhook"}) holding the account, or none (DELETE: released).
app.MapPost("person/{username}/integration", async (HttpContext c, string username) =>
{
    var kind = Str((Parse(await Body(c)) as JsonObject)?["kind"]) ?? "webhook";
    lock (st) st.AccountNamed(username).Integration = new Integration(kind, null, null, 0);
    return Results.NoContent();
});
app.MapDelete("person/{username}/integration", (string username) =>
{
    lock (st) st.AccountNamed(username).Integration = null;
    return Results.NoContent();
});

// {"ref":"tmdb:movie:603","episode":{"tvdb"|"tmdb"|"mp":N | "season","number"}?,"rating"?,"watched_at"?,"remove":true?}
app.MapPost("person/{username}/{what}", async (HttpContext c, string username, string what) =>
{
    var o = Parse(await Body(c)) as JsonObject ?? new JsonObject();
    if (what is not ("library" or "watch" or "favorite" or "rate" or "watchlist" or "claim")) return Json(Err("unknown_action"), 404);
    lock (st)
    {
        if (st.Catalog.Find(Str(o["ref"])) is not [var t]) return Json(Err("title_not_found"), 404);
        long? ep = null;
        if (o["episode"] is JsonObject eo)
        {
            long? N(string k) => Num(eo[k]) is { } n ? (long)n : null;
            var e = t.Episodes.FirstOrDefault(e => e.Mp == N("mp") || e.Tvdb == N("tvdb") && e.Tvdb is not null
                || e.Tmdb == N("tmdb") && e.Tmdb is not null || e.Season == N("season") && e.Number == N("number"));
            if (e is null) return Json(Err("episode_not_found"), 404);
            ep = e.Mp;
        }
        var remove = Bool(o["remove"]) == true;
        var a = st.AccountNamed(username);
        var s = a.Of(t);
        var error = a.Change(s, () =>
        {
            if (ep is not null && what is "library" or "favorite" or "watchlist") return "no episode here";
            if (ep is null && t.Type == "show" && what is "watch" or "claim") return "an episode is needed";
            switch (what)
            {
                case "library" when remove: (s.InLibrary, s.Favorite, s.Rating) = (false, false, null); break;
                case "library": s.InLibrary = true; break;
                case "watch" when remove: s.History.RemoveAll(p => p.Ep == ep); break;
                case "watch": st.AddPlay(s, ep, "history", Store.Time(o["watched_at"]) ?? Store.Ms(DateTimeOffset.UtcNow), out _); break;
                case "favorite": (s.InLibrary, s.Favorite) = (true, !remove); break;
                case "rate" when remove: if (ep is { } x) s.EpisodeRatings.Remove(x); else s.Rating = null; break;
                case "rate":
                    if (Num(o["rating"]) is not { } r || r is < 0 or > 10) return "rating must be 0 to 10";
                    s.InLibrary = true;
                    if (ep is { } y) s.EpisodeRatings[y] = r; else s.Rating = r;
                    break;
                case "watchlist": s.Watchlist = !remove; break;
                case "claim" when remove: s.Claims.Remove(ep!.Value); break;
                case "claim": s.Claims.Add(ep!.Value); break;
            }
            return null;
        });
        return error is not null ? Json(Err("invalid", error), 400)
            : Json(new JsonObject { ["media_id"] = t.Mp, ["seq"] = s.Seq, ["state"] = Store.State(s) });
    }
});

app.Run();
