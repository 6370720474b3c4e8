/*
 * Normalizes external ids at construction: zero, negative, blank or whitespace-only values become
 * null, so IsEmpty means no usable id remains.
 */
namespace IxviTix.Sync.Core;

/// <summary>Normalized external identifiers observed on a server item (ADR-012, ADR-017).</summary>
public sealed class ProviderIds
{
    public ProviderIds(long? tvdb = null, long? tmdb = null, string? imdb = null)
    {
        Tvdb = tvdb is > 0 ? tvdb : null;
        Tmdb = tmdb is > 0 ? tmdb : null;
        Imdb = string.IsNullOrWhiteSpace(imdb) ? null : imdb.Trim();
    }

    public long? Tvdb { get; }
    public long? Tmdb { get; }
    public string? Imdb { get; }

    public bool IsEmpty => Tvdb is null && Tmdb is null && Imdb is null;
}
