/*
 * Holds one outbox row in memory. The request, kind, cost, attempts, state and last outcome are
 * fixed when it is constructed, and only this assembly can set the scheduling flags.
 */
using System;
using IxviTix.Sync.Api;

namespace IxviTix.Sync.Persistence
{
    public sealed class OutboxEntry
    {
        public OutboxEntry(FrozenRequest request, string kind, long itemCost, int attempts, string state, string? lastOutcome)
        {
            Request = request; Kind = kind; ItemCost = itemCost; Attempts = attempts; State = state; LastOutcome = lastOutcome;
        }
        public FrozenRequest Request { get; }
        public string Kind { get; }
        public long ItemCost { get; }
        public int Attempts { get; }
        public string State { get; }
        /// <summary>
        /// NextAttemptAt, Dispatching and Unknown are not constructor parameters, so they keep
        /// their default values until set.
        /// </summary>
        public DateTimeOffset NextAttemptAt { get; internal set; }
        public string? LastOutcome { get; }
        public bool Dispatching { get; internal set; }
        public bool Unknown { get; internal set; }
    }
}
