using System.Collections.Generic;
using System.Linq;

namespace IxviTix.Sync.Core;

// ADR-017: one rule, two directions. External ids only; the server's number is
// the TVShows.md episode_number (API-normalised for zero-based seasons) — never
// matched positionally or by title.

public sealed class ServerEpisode
{
    public ServerEpisode(string itemId, ProviderIds ids, int? season, int? number, int? numberEnd = null)
    {
        ItemId = itemId;
        Ids = ids;
        Season = season;
        Number = number;
        NumberEnd = numberEnd;
    }

    public string ItemId { get; }
    public ProviderIds Ids { get; }
    public int? Season { get; }
    public int? Number { get; }
    public int? NumberEnd { get; }

    /// <summary>
    /// A file numbered 3..3, or with an end below its start, counts as single; 3..5 is multi and
    /// spans three episodes.
    /// </summary>
    public bool IsMultiEpisode => Number is not null && NumberEnd is not null && NumberEnd > Number;
}

/// <summary>One episode as MP knows it.</summary>
public sealed class MpEpisode
{
    public MpEpisode(int season, int number, ProviderIds ids, long mpId = 0)
    {
        Season = season;
        Number = number;
        Ids = ids;
        MpId = mpId;
    }

    public int Season { get; }
    public int Number { get; }
    public ProviderIds Ids { get; }
    public long MpId { get; }
}

/// <summary>The result of matching one server episode against MP's episodes.</summary>
public sealed class EpisodeMatch
{
    private EpisodeMatch(EpisodeMatchKind kind, MpEpisode? episode, string? episodeRef)
    {
        Kind = kind;
        Episode = episode;
        EpisodeRef = episodeRef;
    }

    public EpisodeMatchKind Kind { get; }
    public MpEpisode? Episode { get; }

    /// <summary>The external id the match was made on ("tvdb:…" or "tmdb:…").</summary>
    public string? EpisodeRef { get; }

    internal static EpisodeMatch Matched(MpEpisode episode, string episodeRef) =>
        new EpisodeMatch(EpisodeMatchKind.Matched, episode, episodeRef);

    internal static readonly EpisodeMatch Unresolved = new EpisodeMatch(EpisodeMatchKind.Unresolved, null, null);
    internal static readonly EpisodeMatch Ambiguous = new EpisodeMatch(EpisodeMatchKind.Ambiguous, null, null);
}

/// <summary>Matches a server episode to MP's episodes by TVDB / TMDB id only.</summary>
public static class EpisodeMatcher
{
    public static EpisodeMatch Match(ServerEpisode server, IEnumerable<MpEpisode> mpEpisodes)
    {
        var ids = server.Ids;
        // Imdb is not used for matching, so an episode carrying only an Imdb id is always
        // Unresolved.
        if (ids.Tvdb is null && ids.Tmdb is null)
            return EpisodeMatch.Unresolved;

        // The list is materialised once because it is scanned twice below.
        var episodes = mpEpisodes as IList<MpEpisode> ?? mpEpisodes.ToList();
        var byTvdb = ids.Tvdb is null
            ? new List<MpEpisode>()
            : episodes.Where(e => e.Ids.Tvdb == ids.Tvdb).ToList();
        var byTmdb = ids.Tmdb is null
            ? new List<MpEpisode>()
            : episodes.Where(e => e.Ids.Tmdb == ids.Tmdb).ToList();

        // More than one candidate for one id, or the two ids disagree: never guess.
        if (byTvdb.Count > 1 || byTmdb.Count > 1)
            return EpisodeMatch.Ambiguous;

        var tvdbHit = byTvdb.FirstOrDefault();
        var tmdbHit = byTmdb.FirstOrDefault();
        // Both ids hit but on different objects: the match is Ambiguous rather than preferring
        // either. Comparing by reference means two equal-valued copies also count as disagreement.
        if (tvdbHit is not null && tmdbHit is not null && !ReferenceEquals(tvdbHit, tmdbHit))
            return EpisodeMatch.Ambiguous;

        // When both ids agree, the reference records tvdb.
        if (tvdbHit is not null)
            return EpisodeMatch.Matched(tvdbHit, "tvdb:" + ids.Tvdb);
        if (tmdbHit is not null)
            return EpisodeMatch.Matched(tmdbHit, "tmdb:" + ids.Tmdb);
        return EpisodeMatch.Unresolved;
    }
}
