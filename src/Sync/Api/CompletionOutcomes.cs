/*
 * Turns one parsed answer into the completion outcome of a queued request, either a scrobble or a
 * single item in a history write. The two mappings agree outside the Ok case: Retryable and
 * Unauthorized become Retryable, LostAnswer and ReplayExpired pass through, and most other kinds
 * become Refused. Within Ok, a scrobble relies on the processed header, while a history item is
 * judged from its own entry in the decoded write body.
 */
using System.Collections.Generic;
using System.Text.Json;
using IxviTix.Sync.Core;

namespace IxviTix.Sync.Api;

/// <summary>Maps an answer to the outcome of the queued request it completes.</summary>
public static class CompletionOutcomes
{
    public static CompletionOutcome FromScrobble(ApiAnswer answer)
    {
        switch (answer.Kind)
        {
            case AnswerKind.Ok:
                // Only an explicit true counts as Processed; a header that is absent or false
                // leaves the event admitted but not yet processed.
                return answer.Headers.EventProcessed == true
                    ? CompletionOutcome.Processed
                    : CompletionOutcome.AdmittedUnprocessed;
            case AnswerKind.Retryable:
            case AnswerKind.Unauthorized:
                return CompletionOutcome.Retryable;
            case AnswerKind.LostAnswer:
                return CompletionOutcome.LostAnswer;
            case AnswerKind.ReplayExpired:
                return CompletionOutcome.ReplayExpired;
            // Listed before the default case, so an idempotency mismatch is Refused even when its
            // error code reads premium_required.
            case AnswerKind.IdempotencyMismatch:
                return CompletionOutcome.Refused;
            default:
                return answer.ErrorCode == "premium_required"
                    ? CompletionOutcome.PremiumRequired
                    : CompletionOutcome.Refused;
        }
    }

    /// <summary>The outcome of the history item at <paramref name="index"/>: an answer that
    /// does not report exactly one recognised result for it counts as lost.</summary>
    public static CompletionOutcome FromHistoryItem(ApiAnswer answer, int index)
    {
        switch (answer.Kind)
        {
            case AnswerKind.Ok:
                WriteResponse? response;
                try
                {
                    response = answer.Json<WriteResponse>();
                }
                catch (JsonException)
                {
                    return CompletionOutcome.LostAnswer;
                }
                // Null entries are skipped and only the entry for this index is kept: two results
                // carrying index 3 give a count of 2, which counts as LostAnswer, and so does a
                // body with no items list.
                List<WriteItemResult>? matches = response?.Items?.FindAll(item => item is not null && item.Index == index);
                if (matches is null || matches.Count != 1 || !matches[0].KnownStatus)
                    return CompletionOutcome.LostAnswer;
                // A deferred result, or an unresolved one still pending a catalog or episode
                // match, is retried. Results of ok, already, conflict, invalid or any other
                // unresolved reason are final.
                return matches[0].Final ? CompletionOutcome.Processed : CompletionOutcome.Retryable;
            case AnswerKind.Retryable:
            case AnswerKind.Unauthorized:
                return CompletionOutcome.Retryable;
            case AnswerKind.LostAnswer:
                return CompletionOutcome.LostAnswer;
            case AnswerKind.ReplayExpired:
                return CompletionOutcome.ReplayExpired;
            default:
                return CompletionOutcome.Refused;
        }
    }
}
