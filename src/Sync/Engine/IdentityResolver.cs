/*
 * Resolves catalog (mp) ids for the titles and episodes of a binding and returns a Resolution that
 * is Ready, Review or Wait. TitleAsync tries the local replica across all provider ids, then the
 * lookup cache and a catalog GET for the first reference, then the catalog's request route.
 * EpisodeAsync resolves the show through TitleAsync, loads its episode index through IndexAsync,
 * and matches the episode against it. IndexAsync uses a stored index or a paged walk that is saved
 * page by page so it can resume. Every catalog call checks the pacer first and reports its answer
 * afterwards, and each database step commits in its own transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IxviTix.Sync.Api;
using IxviTix.Sync.Core;
using IxviTix.Sync.Persistence;

namespace IxviTix.Sync.Engine
{
    /// <summary>
    /// Resolves mp ids for work hanging off a binding — titles and episodes.
    /// Every catalog access runs under the caller's <see cref="GateHold" />;
    /// the resolver adds pacer reads without ever sleeping (an operation
    /// that has to wait returns a wait resolution and the holder decides
    /// whether to continue).
    /// </summary>
    public sealed class IdentityResolver
    {
        /// <summary>
        /// Used both as the freshness window that decides whether an unlisted episode justifies a
        /// re-walk and as the delay on one-hour waits.
        /// </summary>
        public static readonly TimeSpan UnlistedRetry = TimeSpan.FromHours(1);

        /// <summary>
        /// The loop runs for restart values 0 through 3, so a changing structure gets at most four
        /// walks before IndexAsync gives up with structure_changing.
        /// </summary>
        private const int IndexRestarts = 3;
        private const int EpisodePageLimit = 200;
        /// <summary>
        /// Fallback delay for any failed catalog answer that carries no Retry-After header.
        /// </summary>
        private static readonly TimeSpan DefaultWait = TimeSpan.FromSeconds(30);

        private readonly ISqlDatabase _db;
        private readonly Scope _scope;
        private readonly BoundSender _sender;
        private readonly Pacer _pacer;
        /// <summary>
        /// An injectable clock that supplies every timestamp and deadline the resolver writes or
        /// returns.
        /// </summary>
        private readonly Func<DateTimeOffset> _now;

        public IdentityResolver(
            ISqlDatabase db, Scope scope, BoundSender sender, Pacer pacer,
            Func<DateTimeOffset>? now = null)
        {
            _db = db;
            _scope = scope;
            _sender = sender;
            _pacer = pacer;
            _now = now ?? (() => DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Matched against 404 error codes and reused as a review reason and a wait reason.
        /// </summary>
        public const string TitleNotFound = "title_not_found";

        /// <summary>
        /// Builds catalog references in a fixed order of tmdb, imdb, then tvdb, and only the tmdb
        /// form carries the type. For example, Tmdb 42 with type "movie" plus Tvdb 7 gives
        /// "tmdb:movie:42" and then "tvdb:7". The order matters because TitleAsync uses only the
        /// first entry for the cache and the catalog. With no ids the list is empty.
        /// </summary>
        internal static IReadOnlyList<string> Refs(string type, ProviderIds ids)
        {
            var refs = new List<string>();
            if (ids.Tmdb.HasValue)
                refs.Add("tmdb:" + type + ":" + ids.Tmdb.Value.ToString(CultureInfo.InvariantCulture));
            if (ids.Imdb is not null)
                refs.Add("imdb:" + ids.Imdb);
            if (ids.Tvdb.HasValue)
                refs.Add("tvdb:" + ids.Tvdb.Value.ToString(CultureInfo.InvariantCulture));
            return refs;
        }

        public async Task<Resolution> TitleAsync(
            GateHold hold, LinkBinding link, string type, ProviderIds ids, CancellationToken ct)
        {
            var refs = Refs(type, ids);
            if (refs.Count == 0)
                return Resolution.Review("no_title_id");

            // 1. The local replica — every ref, collected across all of them:
            //    one match is an answer, more than one is a standing
            //    ambiguity.
            var local = In(tx =>
            {
                // The SortedSet merges a title found under several id spaces into one match, so it
                // is not misread as ambiguous.
                var matches = new SortedSet<long>();
                foreach (var (space, value) in Pairs(ids))
                {
                    foreach (var id in Replica.TitlesBy(tx, _scope, space, value, type))
                        matches.Add(id);
                }
                return matches.ToList();
            });
            if (local.Count == 1)
                return Resolution.Ready(local[0]);
            if (local.Count > 1)
                return Resolution.Review("ambiguous_title");

            // 2. The lookup cache for the first reference.
            string reference = refs[0];
            // Only refs[0] is consulted here and in the catalog. Any later references take part
            // only in the replica search above.
            var cached = In(tx => Identity.Lookup(tx, type, reference, _now()));
            // A cached entry in any state other than Known skips the GET and goes straight to the
            // request route at step 3.
            if (cached?.State == TitleLookupState.Known)
                return Resolution.Ready((long)cached.MpId!);
            if (cached is null)
            {
                var paced = Paced();
                if (paced is not null) return paced;

                var answer = await _sender.SendAsync(
                    hold, link, HttpMethod.Get,
                    "v1/titles/" + Uri.EscapeDataString(reference),
                    null, null, ct).ConfigureAwait(false);
                // The pacer is told about every answer, whatever its outcome.
                _pacer.Observe(RequestClass.Request, answer);

                if (answer.Kind == AnswerKind.Ok)
                {
                    var title = CatalogTitleAnswer.Read(answer.Body);
                    // A mismatched or unreadable title goes to review and is not cached.
                    if (title is null || title.Title.Type != type)
                        return Resolution.Review(title is null ? "malformed_title" : "type_mismatch");
                    // Caches Known together with the full id set, so later calls for this
                    // reference are answered at step 2 without catalog contact.
                    In(tx => Identity.PutLookup(tx, new TitleLookup(
                        reference, TitleLookupState.Known, title.Title.Ids.Mp,
                        type, IdsJson(title.Title.Ids), _now())));
                    return Resolution.Ready(title.Title.Ids.Mp);
                }
                if (answer.Status == 409 && answer.ErrorCode == "ambiguous_title")
                    return Resolution.Review("ambiguous_title");
                // A 404 title_not_found is cached as Unknown and falls through to the request
                // route. Any other non-OK answer waits, for example a Retry-After of 120 seconds
                // gives now plus two minutes.
                if (answer.Status == 404 && answer.ErrorCode == TitleNotFound)
                    In(tx => Identity.PutLookup(tx, new TitleLookup(
                        reference, TitleLookupState.Unknown, null, type, null, _now())));
                else
                {
                    return Resolution.Wait(
                        "catalog_unavailable",
                        _now() + (answer.Headers.RetryAfter ?? DefaultWait));
                }
            }

            // 3. A reference the catalog does not list goes to its request
            //    route.
            return await RequestTitleAsync(hold, link, type, reference, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Asks the catalog to take up the reference and maps its answer.
        /// The server decides the work and what to say.
        /// </summary>
        private async Task<Resolution> RequestTitleAsync(
            GateHold hold, LinkBinding link, string type, string reference, CancellationToken ct)
        {
            var paced = Paced();
            if (paced is not null) return paced;

            // The request body carries only the expected type.
            var body = System.Text.Encoding.UTF8.GetBytes($"{{\"type\":\"{type}\"}}");
            var sent = await _sender.SendAsync(
                hold, link, HttpMethod.Post,
                "v1/titles/" + Uri.EscapeDataString(reference) + "/request",
                body, null, ct).ConfigureAwait(false);
            _pacer.Observe(RequestClass.Request, sent);

            // An OK answer whose body does not parse is handled like a failed call.
            var answer = sent.Kind == AnswerKind.Ok
                ? CatalogRequestAnswer.Read(sent.Body) : null;
            if (answer is null)
            {
                return Resolution.Wait("catalog_unavailable",
                    _now() + (sent.Headers.RetryAfter ?? DefaultWait));
            }
            switch (answer.Status)
            {
                case "known":
                    // Caches the catalog's answer as Known, without an id set, so the next call
                    // stops at the cache.
                    In(tx => Identity.PutLookup(tx, new TitleLookup(
                        reference, TitleLookupState.Known, CatalogRequestAnswer.MpId(answer.MediaId),
                        type, null, _now())));
                    return Resolution.Ready(CatalogRequestAnswer.MpId(answer.MediaId));
                case "not_found":
                    return Resolution.Review(TitleNotFound);
                case "ambiguous":
                    return Resolution.Review("ambiguous_title");
                // Any other status becomes a wait whose reason is the status prefixed with
                // catalog_, so a status "queued" gives "catalog_queued".
                default:
                    return Resolution.Wait(
                        "catalog_" + answer.Status,
                        _now() + (sent.Headers.RetryAfter ?? DefaultWait));
            }
        }

        /// <summary>
        /// Resolves a show's episode against the mp structure: the stored
        /// index, a paged walk, or a refresh when the incoming episode is
        /// unlisted.
        /// </summary>
        public async Task<Resolution> EpisodeAsync(
            GateHold hold, LinkBinding link, ProviderIds showIds,
            ServerEpisode episode, CancellationToken ct)
        {
            // An imdb id alone cannot identify an episode, so a tvdb or tmdb episode id is
            // required.
            if (!episode.Ids.Tvdb.HasValue && !episode.Ids.Tmdb.HasValue)
                return Resolution.Review("no_exact_episode_id");
            Resolution show = await TitleAsync(hold, link, "show", showIds, ct).ConfigureAwait(false);
            // A Review or Wait for the show is passed back unchanged.
            if (show.Kind != ResolutionKind.Ready)
                return show;
            var indexed = await IndexAsync(hold, link, show.MpId, Identity.IndexFor, ct).ConfigureAwait(false);
            if (indexed.Wait is not null)
                return indexed.Wait;

            EpisodeMatch match = EpisodeMatcher.Match(episode, indexed.Episodes);
            // Fresh means the index was just walked or is within UnlistedRetry. When it is not,
            // this second IndexAsync call cannot reuse the stored index and walks the catalog
            // again. When it is, an unresolved episode waits an hour instead of forcing a walk.
            if (match.Kind == EpisodeMatchKind.Unresolved && !indexed.Fresh)
            {
                // A published-but-unlisted episode: one bounded refresh of
                // the structure before the answer is negative.
                indexed = await IndexAsync(hold, link, show.MpId, UnlistedRetry, ct)
                    .ConfigureAwait(false);
                if (indexed.Wait is not null)
                    return indexed.Wait;
                match = EpisodeMatcher.Match(episode, indexed.Episodes);
            }
            switch (match.Kind)
            {
                case EpisodeMatchKind.Matched:
                    return Resolution.Ready(show.MpId, match.EpisodeRef, match.Episode!.MpId);
                case EpisodeMatchKind.Ambiguous:
                    return Resolution.Review("ambiguous_episode");
                default:
                    // The episode is still unresolved after any refresh.
                    return Resolution.Wait("episode_unlisted", _now() + UnlistedRetry);
            }
        }

        /// <summary>
        /// Demands a fresh structure for a membership reconciliation: an
        /// in-progress traversal begun before <paramref name="since" /> is
        /// dropped first, so the walk that follows starts at page one
        /// instead of resuming.
        /// </summary>
        public async Task<(IReadOnlyList<MpEpisode> Episodes, Resolution? Wait)> FreshIndexAsync(
            GateHold hold, LinkBinding link, long showMpId, DateTimeOffset since,
            CancellationToken ct)
        {
            // Only a traversal that started before since is dropped. A newer partial walk is kept
            // and resumed.
            In(tx =>
            {
                var traversal = Identity.Traversal(tx, _scope, showMpId, _now());
                if (traversal is not null && traversal.Value.Age < since)
                    Identity.DropTraversal(tx, _scope, showMpId);
            });
            // A null maxAge skips the stored index, so the result always comes from a walk.
            var indexed = await IndexAsync(hold, link, showMpId, maxAge: null, ct)
                .ConfigureAwait(false);
            return (indexed.Episodes, indexed.Wait);
        }

        /// <summary>
        /// The show's published structure for a reconciliation sweep — the
        /// stored index within its freshness window, otherwise a resumable
        /// walk.
        /// </summary>
        public async Task<(IReadOnlyList<MpEpisode> Episodes, Resolution? Wait)> IndexForAsync(
            GateHold hold, LinkBinding link, long showMpId, CancellationToken ct)
        {
            var indexed = await IndexAsync(hold, link, showMpId, Identity.IndexFor, ct)
                .ConfigureAwait(false);
            return (indexed.Episodes, indexed.Wait);
        }

        /// <summary>
        /// On success Episodes is set, and on failure only Wait is. Callers check Wait before
        /// reading Episodes.
        /// </summary>
        private sealed class IndexResult
        {
            public IReadOnlyList<MpEpisode>? Episodes;
            public Resolution? Wait;
            public bool Fresh;
        }

        private async Task<IndexResult> IndexAsync(
            GateHold hold, LinkBinding link, long show, TimeSpan? maxAge,
            CancellationToken ct)
        {
            // A fresh-enough stored index: no catalog contact.
            if (maxAge is not null)
            {
                var stored = In(tx => Identity.Index(tx, show, _now(), null, maxAge));
                if (stored is not null)
                {
                    // The second read, against the shorter UnlistedRetry window, only sets Fresh
                    // for EpisodeAsync.
                    var unlisted = In(tx => Identity.Index(tx, show, _now(), null, UnlistedRetry));
                    return new IndexResult { Episodes = stored, Fresh = unlisted is not null };
                }
            }
            for (int restart = 0; restart <= IndexRestarts; restart++)
            {
                var traversal = In(tx => Identity.Traversal(tx, _scope, show, _now()));
                // When Traversal yields nothing, DropTraversal is still called before a walk from
                // page one.
                if (traversal is null) In(tx => Identity.DropTraversal(tx, _scope, show));
                string? cursor = traversal?.Cursor;
                long? epoch = traversal?.StructureEpoch;
                // A resumed walk keeps its original start time, so the age check in
                // FreshIndexAsync sees when the whole walk began.
                DateTimeOffset started = traversal?.Age ?? _now();
                bool restarted = false;

                while (true)
                {
                    var paced = Paced();
                    if (paced is not null)
                        return new IndexResult { Wait = paced };
                    // For show 42 with no cursor this gives "v1/titles/mp:42/episodes?limit=200".
                    var query = "v1/titles/mp:" + show.ToString(CultureInfo.InvariantCulture)
                        + "/episodes?limit=" + EpisodePageLimit.ToString(CultureInfo.InvariantCulture)
                        + (cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor));
                    var answer = await _sender.SendAsync(
                        hold, link, HttpMethod.Get, query, null, null, ct).ConfigureAwait(false);
                    _pacer.Observe(RequestClass.Request, answer);
                    var page = answer.Kind == AnswerKind.Ok
                        ? CatalogEpisodePage.Read(answer.Body) : null;
                    // Because && binds tighter than ||, this restarts on an explicit
                    // structure_changed conflict or on a parsed page whose epoch differs from the
                    // one already walked. On the first page of a new walk epoch is null, so no
                    // comparison is made.
                    if (answer.Status == 409 && answer.ErrorCode == "structure_changed"
                        || page is not null && epoch is not null && page.StructureEpoch != epoch)
                    {
                        // Dropping the saved pages makes the next pass of the outer loop start at
                        // page one.
                        In(tx => Identity.DropTraversal(tx, _scope, show));
                        restarted = true;
                        break;
                    }
                    // The show itself is gone from the catalog, so the partial walk is discarded
                    // and the call waits an hour.
                    if (answer.Status == 404 && answer.ErrorCode == TitleNotFound)
                    {
                        In(tx => Identity.DropTraversal(tx, _scope, show));
                        return new IndexResult
                        {
                            Wait = Resolution.Wait(
                                TitleNotFound, _now() + UnlistedRetry)
                        };
                    }
                    if (page is null)
                    {
                        return new IndexResult
                        {
                            Wait = Resolution.Wait(
                                "index_unavailable",
                                _now() + (answer.Headers.RetryAfter ?? DefaultWait))
                        };
                    }

                    var episodes = page.Items.Select(e => new MpEpisode(
                        e.Season, e.Number,
                        new ProviderIds(e.Ids.Tvdb, e.Ids.Tmdb, e.Ids.Imdb),
                        e.Ids.Mp)).ToList();
                    long pageEpoch = page.StructureEpoch;
                    if (page.Complete)
                    {
                        // Completion stores the earlier pages and the last
                        // one together.
                        var listed = In(tx =>
                        {
                            // Merges the earlier stored pages with the last page, and the last
                            // page wins on a shared MpId. For example, stored 5 and 6 plus a last
                            // page of 6 and 7 gives 5, the last page's 6, and 7.
                            var all = Identity.TraversalEpisodes(tx, _scope, show)
                                .Where(x => !episodes.Any(y => y.MpId == x.MpId))
                                .Concat(episodes).ToList();
                            // The index is written and the traversal dropped in one transaction.
                            Identity.PutIndex(tx, show, all, pageEpoch.ToString(CultureInfo.InvariantCulture), _now());
                            Identity.DropTraversal(tx, _scope, show);
                            return all;
                        });
                        return new IndexResult { Episodes = listed, Fresh = true };
                    }
                    // Only a page that is not complete is expected to carry a next cursor.
                    string next = page.NextCursor!;
                    // Each page is saved with the original start time, so a wait or cancellation
                    // later resumes from this cursor.
                    In(tx => Identity.SaveTraversalPage(
                        tx, _scope, show, pageEpoch, next, started, episodes));
                    cursor = next;
                    epoch = pageEpoch;
                }

                if (!restarted) break;
            }
            // Reached once every allowed restart has been used.
            return new IndexResult
            {
                Wait = Resolution.Wait("structure_changing", _now() + UnlistedRetry)
            };
        }

        /// <summary>An active moratorium tells the holder when to stop.</summary>
        private Resolution? Paced()
        {
            var notBefore = _pacer.NotBefore(RequestClass.Request);
            // When the pacer's not-before time is still ahead, the caller gets a wait until that
            // moment. Otherwise it gets null and may send.
            return notBefore > _now() ? Resolution.Wait("paced", notBefore) : null;
        }

        /// <summary>
        /// Yields the same id spaces as Refs, in the same order, but with the type kept out of the
        /// value.
        /// </summary>
        private static IEnumerable<(string, string)> Pairs(ProviderIds ids)
        {
            if (ids.Tmdb.HasValue) yield return ("tmdb", ids.Tmdb.Value.ToString(CultureInfo.InvariantCulture));
            if (ids.Imdb is not null) yield return ("imdb", ids.Imdb);
            if (ids.Tvdb.HasValue) yield return ("tvdb", ids.Tvdb.Value.ToString(CultureInfo.InvariantCulture));
        }

        private static string IdsJson(MediaIds ids) => JsonSerializer.Serialize(ids);

        /// <summary>Resolver writes each in their own transaction.</summary>
        private void In(Action<ISqlTransaction> work)
        {
            // Every call opens and commits its own transaction, and a throw from work skips
            // Commit.
            using var tx = _db.Begin();
            work(tx);
            tx.Commit();
        }

        private T In<T>(Func<ISqlTransaction, T> work)
        {
            using var tx = _db.Begin();
            var result = work(tx);
            tx.Commit();
            return result;
        }
    }
}
