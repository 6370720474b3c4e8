// Stand-in for the platform: the keyed writes (v1/sync/*, v1/scrobble), per-item results and idempotency.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Platform;

public sealed record Answer(int Status, JsonNode Body, bool Processed = false);

public static class Writes
{
    public static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;
    public static double? Num(JsonNode? n) => n is JsonValue v && v.TryGetValue(out double d) ? d : null;
    public static bool? Bool(JsonNode? n) => n is JsonValue v && v.TryGetValue(out bool b) ? b : null;
    public static JsonObject Err(string code, string? detail = null) => new() { ["code"] = code, ["detail"] = detail };

    public static JsonNode? Parse(byte[] body)
    {
        try { return JsonNode.Parse(body); } catch (JsonException) { return null; }
    }

    /// <summary>Same key and same bytes: the stored answer, never applied twice; same key, other bytes: 422.</summary>
    public static Stored Keyed(Account a, string? key, string path, byte[] body, Func<Answer> run)
    {
        var hash = SHA256.HashData([.. Encoding.UTF8.GetBytes(path + "\n"), .. body]);
        if (key is not null && a.Keys.TryGetValue(key, out var kept))
            return kept.Hash.AsSpan().SequenceEqual(hash) ? kept
                : new Stored(hash, 422, Encoding.UTF8.GetBytes(Err("idempotency_mismatch").ToJsonString()), false);
        var r = run();
        var stored = new Stored(hash, r.Status, Encoding.UTF8.GetBytes(r.Body.ToJsonString()), r.Processed);
        if (key is not null) a.Keys[key] = stored;
        return stored;
    }

    /// <summary>v1/sync/{kind}: exactly one result per item, in order.</summary>
    public static Answer Sync(Store st, Account a, string kind, byte[] body)
    {
        if ((Parse(body) as JsonObject)?["items"] is not JsonArray items || items.Count is 0 or > 100)
            return new Answer(400, Err("invalid_body", "items: 1 to 100 objects"));
        var results = new JsonArray();
        for (var i = 0; i < items.Count; i++)
        {
            var (status, reason, play) = items[i] is JsonObject it ? One(st, a, kind, it) : ("invalid", "not_an_object", null);
            var r = new JsonObject { ["index"] = i, ["status"] = status };
            if (reason is not null) r["reason"] = reason;
            if (play is not null) r["play_id"] = play;
            results.Add(r);
        }
        return new Answer(200, new JsonObject { ["items"] = results, ["complete"] = true, ["dry_run"] = false });
    }

    private static (string Status, string? Reason, string? PlayId) One(Store st, Account a, string kind, JsonObject it)
    {
        string[] types = kind switch
        {
            "history" or "watched/remove" => ["movie", "episode"],
            "ratings" => ["movie", "show", "episode"],
            _ => ["movie", "show"]
        };
        var type = Str(it["type"]);
        if (type is null || !types.Contains(type)) return ("invalid", "type", null);
        var found = st.Catalog.Find(Str(it["ref"]));
        if (found.Count != 1) return ("unresolved", found.Count == 0 ? "title_not_found" : "ambiguous_title", null);
        var t = found[0];
        if (t.Type != (type == "episode" ? "show" : type)) return ("invalid", "type_mismatch", null);
        long? ep = null;
        if (type == "episode")
        {
            if (t.Episode(Str(it["episode_ref"])) is not { } e) return ("unresolved", "episode_not_found", null);
            ep = e.Mp;
        }
        var s = a.Of(t);
        return a.Change(s, () => Apply(st, s, ep, kind, it));
    }

    private static (string, string?, string?) Apply(Store st, TitleState s, long? ep, string kind, JsonObject it)
    {
        var ifCurrent = it["if_current"] as JsonObject;
        switch (kind)
        {
            case "history":
                var at = it["watched_at"] is null ? Store.Ms(DateTimeOffset.UtcNow) : Store.Time(it["watched_at"]);
                if (at is null) return ("invalid", "watched_at", null);
                return (st.AddPlay(s, ep, "history", at.Value, out var id) ? "ok" : "already", null, id);
            case "watched/remove":
                if (it["expected"] is not JsonObject x || x["plays"] is not JsonArray xp) return ("invalid", "expected", null);
                var plays = s.History.Where(p => p.Ep == ep).Select(p => p.Id).ToList();
                var claimed = ep is { } c && s.Claims.Contains(c);
                if ((Bool(x["claimed"]) ?? false) != claimed || !xp.Select(p => Str(p?["id"])).ToHashSet().SetEquals(plays))
                    return ("conflict", "state_changed", null);
                s.InLibrary = true;
                if (plays.Count == 0 && !claimed) return ("already", null, null);
                s.History.RemoveAll(p => p.Ep == ep);
                if (ep is { } e) s.Claims.Remove(e);
                return ("ok", null, null);
            case "favorites" or "favorites/remove":
                var fav = kind == "favorites";
                if (ifCurrent?["favorite"] is { } f && Bool(f) != s.Favorite) return ("conflict", "state_changed", null);
                if (s.InLibrary && s.Favorite == fav) return ("already", null, null);
                (s.InLibrary, s.Favorite) = (true, fav);
                return ("ok", null, null);
            default: // ratings
                var rating = Num(it["rating"]);
                if (rating is not (>= 0 and <= 10)) return ("invalid", "rating", null);
                double? current = ep is { } r ? s.EpisodeRatings.TryGetValue(r, out var v) ? v : null : s.Rating;
                if (ifCurrent is not null && ifCurrent.ContainsKey("rating") && Num(ifCurrent["rating"]) != current)
                    return ("conflict", "state_changed", null);
                if (s.InLibrary && current == rating) return ("already", null, null);
                s.InLibrary = true;
                if (ep is { } re) s.EpisodeRatings[re] = rating.Value; else s.Rating = rating;
                return ("ok", null, null);
        }
    }

    /// <summary>v1/scrobble: live events change nothing kept; a pause or an unfinished stop keeps the position,
    /// a completed stop becomes a history play at occurredAt.</summary>
    public static Answer Scrobble(Store st, Account a, byte[] body)
    {
        var o = Parse(body) as JsonObject;
        var action = Str(o?["action"]);
        if (o is null || action is not ("start" or "pause" or "resume" or "progress" or "stop") || o["target"] is not JsonObject tg)
            return new Answer(400, Err("invalid_body", "action and target are required"));
        var movie = tg["movieRef"] is not null;
        var found = st.Catalog.Find(Str(movie ? tg["movieRef"] : tg["showRef"]));
        if (found.Count != 1 || found[0].Type != (movie ? "movie" : "show"))
            return new Answer(422, Err("unresolved", "the target title is unknown"));
        long? ep = null;
        if (!movie)
        {
            if (found[0].Episode(Str(tg["episodeRef"])) is not { } e) return new Answer(422, Err("unresolved", "the target episode is unknown"));
            ep = e.Mp;
        }
        var at = o["occurredAt"] is null ? Store.Ms(DateTimeOffset.UtcNow) : Store.Time(o["occurredAt"]);
        if (at is null) return new Answer(400, Err("invalid_body", "occurredAt"));
        var duration = Num(o["durationMs"]);
        var position = Num(o["positionMs"]) ?? Num(o["progress"]) * duration / 100;
        var percent = Num(o["progress"]) ?? position * 100 / duration;
        var s = a.Of(found[0]);
        a.Change(s, () =>
        {
            if (action == "stop" && (Bool(o["completed"]) ?? percent >= 80)) st.AddPlay(s, ep, "scrobble", at.Value, out _);
            else if (action is "pause" or "stop" && position is { } p) Store.SetPoint(s, ep, (long)p, at.Value);
            return 0;
        });
        return new Answer(200, new JsonObject { ["action"] = action, ["processed"] = true }, true);
    }
}
