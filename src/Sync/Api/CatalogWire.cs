/*
 * Describes the JSON bodies of catalog answers and screens them. Each Read parses bytes with the
 * shared Wire.Options and returns null both for unparsable JSON and for a parsed body that breaks
 * its shape rules, so callers get one failure signal. MediaIds carries the catalog's own Mp id
 * beside outside ids, and MpId turns the "mp:N" text of a request answer into that number.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxviTix.Sync.Api;

/// <summary>The catalog match, two calls: the title by an external identifier, and the episodes of one series.</summary>
public sealed class CatalogTitle
{
    [JsonPropertyName("ids")] public MediaIds? Ids { get; set; }
    [JsonPropertyName("type")] public string Type { get; set; } = "";
}

public sealed class CatalogTitleAnswer
{
    [JsonPropertyName("ref")] public string? Ref { get; set; }
    [JsonPropertyName("title")] public CatalogTitle? Title { get; set; }

    /// <summary>
    /// Rejects an answer whose title has no ids, has an Mp of zero or below, or has a Type other
    /// than "movie" or "show"; Ref is not checked. A missing mp field reads as 0, so
    /// {"title":{"type":"show","ids":{}}} returns null.
    /// </summary>
    public static CatalogTitleAnswer? Read(byte[] body)
    {
        CatalogTitleAnswer? r;
        try { r = JsonSerializer.Deserialize<CatalogTitleAnswer>(body, Wire.Options); }
        catch (JsonException) { return null; }
        if (r?.Title?.Ids is null || r.Title.Ids.Mp <= 0
            || r.Title.Type is not ("movie" or "show"))
            return null;
        return r;
    }
}

public sealed class CatalogEpisode
{
    [JsonPropertyName("season")] public int Season { get; set; }
    [JsonPropertyName("number")] public int Number { get; set; }
    [JsonPropertyName("ids")] public MediaIds? Ids { get; set; }
}

public sealed class CatalogEpisodePage
{
    [JsonPropertyName("structure_epoch")] public long StructureEpoch { get; set; }
    [JsonPropertyName("items")] public List<CatalogEpisode>? Items { get; set; }
    [JsonPropertyName("next_cursor")] public string? NextCursor { get; set; }
    [JsonPropertyName("complete")] public bool Complete { get; set; }

    public static CatalogEpisodePage? Read(byte[] body)
    {
        CatalogEpisodePage? r;
        try { r = JsonSerializer.Deserialize<CatalogEpisodePage>(body, Wire.Options); }
        catch (JsonException) { return null; }
        // An incomplete page must name its next cursor, while a complete one may omit it. A
        // complete page with an empty items list passes, but a single row with null ids or Mp 0
        // rejects the whole page.
        if (r?.Items is null || (!r.Complete && string.IsNullOrEmpty(r.NextCursor)))
            return null;
        // Every episode row must carry a title identifier.
        foreach (var e in r.Items)
            if (e?.Ids is null || e.Ids.Mp <= 0) return null;
        return r;
    }
}

/// <summary>The answer to a catalog request; a known answer must name a title.</summary>
public sealed class CatalogRequestAnswer
{
    [JsonPropertyName("media_id")] public string? MediaId { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; } = "";

    public static CatalogRequestAnswer? Read(byte[] body)
    {
        CatalogRequestAnswer? r;
        try { r = JsonSerializer.Deserialize<CatalogRequestAnswer>(body, Wire.Options); }
        catch (JsonException) { return null; }
        switch (r?.Status)
        {
            case "known":
                // MpId accepts only an ordinal "mp:" prefix followed by plain digits. "mp:42"
                // gives 42, while "MP:42", "mp:-3", "mp: 4", "mp:" or a number too large for long
                // give 0, so such a known answer is refused.
                if (MpId(r.MediaId) <= 0) return null;    // a known answer that cannot name a title
                break;
            // These four statuses pass with any MediaId, null included; any other status,
            // including the empty default, returns null.
            case "pending" or "not_found" or "capped" or "ambiguous": break;
            default: return null;
        }
        return r;
    }

    /// <summary>mp:N to N; anything else to zero.</summary>
    public static long MpId(string? mediaId) =>
        mediaId is not null && mediaId.StartsWith("mp:", System.StringComparison.Ordinal)
            && long.TryParse(mediaId.Substring(3), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var id) ? id : 0;
}

public sealed class MediaIds
{
    /// <summary>
    /// Mp defaults to 0 when the field is absent, and the Read checks treat 0 as naming no title.
    /// </summary>
    [JsonPropertyName("mp")] public long Mp { get; set; }
    [JsonPropertyName("tmdb")] public long? Tmdb { get; set; }
    [JsonPropertyName("imdb")] public string? Imdb { get; set; }
    [JsonPropertyName("tvdb")] public long? Tvdb { get; set; }
}
public sealed class Media
{
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("year")] public int? Year { get; set; }
    [JsonPropertyName("ids")] public MediaIds? Ids { get; set; }
    [JsonPropertyName("type")] public string Type { get; set; } = "";
}
