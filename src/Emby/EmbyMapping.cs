using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Model.Entities;
using IxviTix.Sync.Core;
using IxviTix.Sync.Engine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxviTix.Emby;

// The whole Emby seam: everything above this line is platform-neutral, everything below is
// Emby object model. Ticks are 100ns on both sides, so no conversion is needed.
internal static class EmbyMapping
{
    public static string Id(long id) => id.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators, so only digit strings round-trip
    /// with Id.
    /// </summary>
    public static long? ParseId(string id) => long.TryParse(id, System.Globalization.NumberStyles.None,
        System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : null;

    public static ServerItemKind? KindOf(BaseItem item) => item switch
    {
        Movie => ServerItemKind.Movie,
        Episode => ServerItemKind.Episode,
        Series => ServerItemKind.Series,
        _ => null
    };

    // Provider-id keys like "Tmdb"/"Imdb" are read case-insensitively.
    public static ProviderIds Ids(System.Collections.Generic.IDictionary<string, string>? providerIds)
    {
        if (providerIds is null)
        {
            return new ProviderIds(null, null, null);
        }
        // With no matching key FirstOrDefault yields a default pair whose Value is null.
        string? Get(string key) => providerIds.FirstOrDefault(a => string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
        // An Imdb id that is not "tt" followed by digits is dropped.
        var imdb = Get("Imdb");
        // "tt" alone (length 2) is rejected; "tt0123" passes, "tt12a" does not.
        if (imdb is not null && (imdb.Length <= 2 || !imdb.StartsWith("tt", StringComparison.Ordinal)
                                                  || !imdb.Skip(2).All(c => c is >= '0' and <= '9')))
        {
            imdb = null;
        }
        return new ProviderIds(Whole(Get("Tvdb")), Whole(Get("Tmdb")), imdb);
    }

    /// <summary>
    /// At most 18 digits always fits a long, so Parse cannot overflow; longer or empty values
    /// become null.
    /// </summary>
    internal static long? Whole(string? v) => v is { Length: > 0 and <= 18 } && v.All(c => c is >= '0' and <= '9')
        ? long.Parse(v, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture)
        : null;

    public static ServerUserData Data(MediaBrowser.Controller.Entities.UserItemData d) => new()
    {
        Played = d.Played,
        PlayCount = d.PlayCount,
        // Normalised to UTC so the same moment always reaches the engine in one representation.
        LastPlayedDate = d.LastPlayedDate?.ToUniversalTime(),
        IsFavorite = d.IsFavorite,
        Rating = d.Rating,
        PlaybackPositionTicks = d.PlaybackPositionTicks
    };

    // What the carrier needs: identity, the series context (an episode read alone is
    // unplaceable), and the item's own UserData — nothing else, because nothing else
    // crosses the boundary.
    public static ServerItemView? View(BaseItem item, MediaBrowser.Controller.Entities.UserItemData? data = null) => KindOf(item) is not { } kind ? null : new ServerItemView
    {
        ItemId = Id(item.InternalId),
        Kind = kind,
        Ids = Ids(item.ProviderIds),
        Runtime = item.RunTimeTicks is { } runTime ? TimeSpan.FromTicks(runTime) : null,
        UserData = data is null ? null : Data(data),
        SeriesItemId = item is Episode episode ? episode.Series is { } series ? Id(series.InternalId) : null : null,
        SeriesIds = item is Episode ? Ids(((Episode)item).Series?.ProviderIds) : new ProviderIds(null, null, null),
        Season = item is Episode e ? e.ParentIndexNumber : null,
        Number = item is Episode ep ? ep.IndexNumber : null,
        NumberEnd = item is Episode multi ? multi.IndexNumberEnd : null
    };

    // A multi-episode file covers every number it spans (S01E01-02 is E01 and E02 both). The
    // item's own identity leads; each further episode it spans gets an entry without ids.
    public static IReadOnlyList<ProviderIds> Covered(BaseItem item)
    {
        var self = Ids(item.ProviderIds);
        // Only a range whose end is above its start expands; E03-E03 or E05-E03 yields just the
        // item itself.
        if (item is Episode { IndexNumber: { } first, IndexNumberEnd: { } last } && last > first)
        {
            var covered = new System.Collections.Generic.List<ProviderIds> { self };
            for (var n = first + 1; n <= last; n++)
            {
                // Later entries carry no ids, one per extra number: E01-E03 gives three entries,
                // two of them empty.
                covered.Add(new ProviderIds(null, null, null));
            }
            return covered;
        }
        return [self];
    }

    // Replay onto Emby-shaped data, in place; the caller persists it.
    public static void Apply(MediaBrowser.Controller.Entities.UserItemData d, UserDataChange c)
    {
        if (c.Played is { } played) { d.Played = played; }
        if (c.PlayCount is { } count) { d.PlayCount = count; }
        if (c.LastPlayedDate is { } date) { d.LastPlayedDate = date; }
        // The clear flag runs after the set, so a change carrying both ends with no date.
        if (c.ClearLastPlayedDate) { d.LastPlayedDate = null; }
        if (c.IsFavorite is { } favorite) { d.IsFavorite = favorite; }
        if (c.Rating is { } rating) { d.Rating = rating; }
        // Same ordering: clearing wins over a rating in the same change.
        if (c.ClearRating) { d.Rating = null; }
        if (c.PlaybackPositionTicks is { } position) { d.PlaybackPositionTicks = position; }
    }

    // The Emby reason a replayed change is saved under.
    public static UserDataSaveReason SaveReasonOf(UserDataChange c)
        => c.Played is null ? UserDataSaveReason.UpdateUserRating : UserDataSaveReason.TogglePlayed;

    public static SaveReason Reason(UserDataSaveReason r) => r switch
    {
        UserDataSaveReason.PlaybackStart => SaveReason.PlaybackStart,
        UserDataSaveReason.PlaybackProgress => SaveReason.PlaybackProgress,
        UserDataSaveReason.PlaybackFinished => SaveReason.PlaybackFinished,
        UserDataSaveReason.TogglePlayed => SaveReason.TogglePlayed,
        UserDataSaveReason.UpdateUserRating => SaveReason.UpdateUserRating,
        UserDataSaveReason.UpdateUserData => SaveReason.UpdateUserData,
        UserDataSaveReason.Import => SaveReason.Import,
        _ => SaveReason.Other
    };

    // Whether an item and every other version of it could refer to the same work. MATCH, not
    // EQUAL: ONLY the three provider ids (and, for an episode, its series' ids) enter the
    // comparison. An item with no identity at all is never "the same as" another version,
    // and a version id that resolves to no item cannot be shown to agree either.
    public static bool VersionsAgree(BaseItem item, System.Collections.Generic.IReadOnlyList<long> versionIds, Func<long, BaseItem?> byId)
    {
        var signature = Signature(item);
        foreach (var id in versionIds)
        {
            // The item's own id in the version list is skipped so it is not compared with itself.
            if (id != item.InternalId)
            {
                // A null signature fails on the first other version, but a list holding only the
                // item itself still returns true.
                if (byId(id) is not { } version || signature is null || Signature(version) != signature)
                {
                    return false;
                }
            }
        }
        return true;
    }

    private static string? Signature(BaseItem item)
    {
        var ids = Ids(item.ProviderIds);
        if (ids.IsEmpty)
        {
            return null;
        }
        var signature = $"tmdb:{ids.Tmdb},imdb:{ids.Imdb},tvdb:{ids.Tvdb}";
        if (item is Episode episode)
        {
            // Episodes also carry their series' identity, so the same episode number under
            // different series does not match.
            signature += "|series:" + Sig(Ids(episode.Series?.ProviderIds));
        }
        return signature;
    }

    private static string Sig(ProviderIds ids) => $"tmdb:{ids.Tmdb},imdb:{ids.Imdb},tvdb:{ids.Tvdb}";
}
