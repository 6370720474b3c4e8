/*
 * Maps one server file onto MP episodes. A single-episode file goes straight to EpisodeMatcher. A
 * multi-episode file is matched id set by id set and reported Covered only when every set matches
 * a distinct MP episode; otherwise it is Unsupported with an empty match list.
 */
using System.Collections.Generic;
using System.Linq;

namespace IxviTix.Sync.Core;

/// <summary>How one server file maps onto MP's episodes.</summary>
public sealed class MultiEpisodeMapping
{
    public MultiEpisodeMapping(MultiEpisodeKind kind, IReadOnlyList<EpisodeMatch> episodes)
    {
        Kind = kind;
        Episodes = episodes;
    }

    public MultiEpisodeKind Kind { get; }
    public IReadOnlyList<EpisodeMatch> Episodes { get; }
}

/// <summary>A multi-episode file is covered only when every episode in its
/// range carries its own external ids and each matches a distinct MP episode.</summary>
public static class MultiEpisodeRule
{
    public static MultiEpisodeMapping Map(
        ServerEpisode file, IReadOnlyList<ProviderIds> coveredIds, IEnumerable<MpEpisode> mpEpisodes)
    {
        if (!file.IsMultiEpisode)
            return new MultiEpisodeMapping(MultiEpisodeKind.Single, new[] { EpisodeMatcher.Match(file, mpEpisodes) });

        // The span is inclusive and both numbers are set whenever IsMultiEpisode holds: Number 3
        // and NumberEnd 5 give 3, so exactly three id sets are required.
        int span = file.NumberEnd!.Value - file.Number!.Value + 1;
        var episodes = mpEpisodes as IList<MpEpisode> ?? mpEpisodes.ToList();
        if (coveredIds.Count != span)
            return new MultiEpisodeMapping(MultiEpisodeKind.Unsupported, new EpisodeMatch[0]);

        var matches = new List<EpisodeMatch>(span);
        foreach (var ids in coveredIds)
        {
            if (ids is null || ids.IsEmpty)
                return new MultiEpisodeMapping(MultiEpisodeKind.Unsupported, new EpisodeMatch[0]);

            // Season and number are left null because the matcher uses external ids only; the
            // materialized episode list is reused on every iteration.
            var match = EpisodeMatcher.Match(new ServerEpisode(file.ItemId, ids, null, null, null), episodes);
            if (match.Kind != EpisodeMatchKind.Matched)
                return new MultiEpisodeMapping(MultiEpisodeKind.Unsupported, new EpisodeMatch[0]);
            matches.Add(match);
        }

        // Distinct compares MpEpisode references, so two id sets that resolve to the same MP
        // episode make the file Unsupported.
        if (matches.Select(m => m.Episode).Distinct().Count() != matches.Count)
            return new MultiEpisodeMapping(MultiEpisodeKind.Unsupported, new EpisodeMatch[0]);

        return new MultiEpisodeMapping(MultiEpisodeKind.Covered, matches);
    }
}
