using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxviTix.Sync.Api;

/// <summary>One change on the personal feed.</summary>
public sealed class FeedChange
{
    [JsonPropertyName("seq")] public long Seq { get; set; }
    [JsonPropertyName("entity")] public string Entity { get; set; } = "";
    [JsonPropertyName("op")] public string Op { get; set; } = "";

    /// <summary>The changed title, when the change carries one.</summary>
    [JsonPropertyName("media")] public Media? Media { get; set; }

    [JsonPropertyName("media_id")] public long? MediaId { get; set; }
    [JsonPropertyName("list_id")] public long? ListId { get; set; }

    /// <summary>The full entity on an upsert; JSON null or absent on a delete.</summary>
    [JsonPropertyName("state")] public JsonElement State { get; set; }
}

/// <summary>One page of the personal feed.</summary>
public sealed class FeedPageBody
{
    [JsonPropertyName("items")] public List<FeedChange>? Items { get; set; }
    [JsonPropertyName("next_cursor")] public string? NextCursor { get; set; }
    [JsonPropertyName("caught_up")] public bool CaughtUp { get; set; }
    [JsonPropertyName("as_of")] public DateTimeOffset? AsOf { get; set; }

    /// <summary>Decodes a feed page and checks the shape of every change: null when the
    /// page is malformed or any change is not one the ingest can act on.</summary>
    public static FeedPageBody? Read(byte[] body)
    {
        FeedPageBody? page;
        try
        {
            // JsonException covers malformed JSON and type mismatches; a literal null body
            // deserializes to null and is caught by the next check.
            page = JsonSerializer.Deserialize<FeedPageBody>(body, Wire.Options);
        }
        catch (JsonException)
        {
            return null;
        }
        // A page with no cursor is refused as a whole, so the caller never advances to an empty
        // position.
        if (page?.Items is null || string.IsNullOrEmpty(page.NextCursor)) return null;
        // One bad change rejects the entire page rather than skipping it, so no change is applied
        // out of sequence.
        foreach (FeedChange item in page.Items)
        {
            if (item is null) return null;
            bool upsert = item.Op == "upsert";
            if (!upsert && item.Op != "delete") return null;
            // An upsert must carry an object state; a delete must carry none, either JSON null or
            // the property left out (Undefined).
            if (upsert ? item.State.ValueKind != JsonValueKind.Object : item.State.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
                return null;
            // A title change is keyed by MediaId, so without one the ingest cannot locate the row.
            if (item.Entity == "title" && item.MediaId is null) return null;
        }
        return page;
    }
}

/// <summary>A write request frozen once and replayed byte-for-byte under the same
/// idempotency key.</summary>
public sealed class FrozenRequest
{
    private readonly byte[] _body;

    public FrozenRequest(
        Guid id,
        string method,
        string path,
        byte[] body,
        string idempotencyKey,
        long credentialFamily,
        DateTimeOffset createdAt)
    {
        Id = id;
        Method = method;
        Path = path;
        // The body is cloned on the way in and on every read, so the bytes replayed under the key
        // never change after freezing.
        _body = (byte[])body.Clone();
        IdempotencyKey = idempotencyKey;
        CredentialFamily = credentialFamily;
        CreatedAt = createdAt;
    }

    /// <summary>The identity of this request.</summary>
    public Guid Id { get; }

    public string Method { get; }

    /// <summary>The relative path of the request.</summary>
    public string Path { get; }

    /// <summary>A copy of the body, so a caller cannot change what a replay sends.</summary>
    public byte[] Body => (byte[])_body.Clone();

    public string IdempotencyKey { get; }

    public long CredentialFamily { get; }

    public DateTimeOffset CreatedAt { get; }

    public HttpMethod HttpMethod => new(Method);

    /// <summary>
    /// Freezes a new request with a fresh identity and an idempotency key derived from it.
    /// </summary>
    public static FrozenRequest Freeze(string method, string path, byte[] body, long credentialFamily, DateTimeOffset now)
    {
        Guid id = Guid.NewGuid();
        // The key is derived from the id in the 32-digit "N" form, so two frozen requests never
        // share a key.
        return new FrozenRequest(id, method, path, body, "mp-plugin-" + id.ToString("N"), credentialFamily, now);
    }
}

/// <summary>The outcome of one item in a write answer.</summary>
public sealed class WriteItemResult
{
    [JsonPropertyName("index")] public int? Index { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("reason")] public string? Reason { get; set; }

    [JsonPropertyName("play_id")] public string? PlayId { get; set; }

    [JsonPropertyName("media_id")] public string? MediaId { get; set; }

    /// <summary>False for a deferred item and for an unresolved one still pending a
    /// catalog or episode match.</summary>
    public bool Final =>
        Status != "deferred"
        && !(Status == "unresolved" && Reason is "catalog_pending" or "episode_pending");

    /// <summary>True for a status this client recognises.</summary>
    public bool KnownStatus => Status is "ok" or "already"
        or "unresolved" or "conflict" or "invalid" or "deferred";
}

public sealed class WriteResponse
{
    [JsonPropertyName("items")] public List<WriteItemResult>? Items { get; set; }

    /// <summary>False when the server did not reach every record.</summary>
    [JsonPropertyName("complete")] public bool Complete { get; set; }

    [JsonPropertyName("dry_run")] public bool DryRun { get; set; }
}
