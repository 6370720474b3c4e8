using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace IxviTix.Sync.Engine
{
    /// <summary>Admits one Link per account, for as long as the hold stands. Disposing the hold lets
    /// the account admit the next Link.</summary>
    public sealed class LinkGate
    {
        /// <summary>
        /// Ordinal keys: account names that differ only in case get separate gates.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _gates
            = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.Ordinal);

        /// <summary>Waits for the account's gate. Whoever holds it, until then, is the only writer of the
        /// account's state; cancelling the wait is not a hold taken.</summary>
        public async Task<GateHold> EnterAsync(string serverUser, CancellationToken ct)
        {
            // A racing GetOrAdd may build a spare semaphore, but every caller receives the one
            // stored.
            var gate = _gates.GetOrAdd(serverUser, _ => new SemaphoreSlim(1, 1));
            // A cancelled wait throws before any hold exists, so there is nothing to release.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            return new GateHold(serverUser, gate);
        }
    }

    /// <summary>A Link's hold of its account's gate.</summary>
    public sealed class GateHold : IDisposable
    {
        private SemaphoreSlim _gate;

        internal GateHold(string serverUser, SemaphoreSlim gate)
        {
            ServerUser = serverUser;
            _gate = gate;
        }

        /// <summary>The account the hold admits.</summary>
        public string ServerUser { get; }

        /// <summary>True while the hold stands; the first Dispose releases it, and any further is a no-op.</summary>
        public bool IsHeld => Volatile.Read(ref _gate) != null;

        /// <summary>Asserts that this hold admits <paramref name="serverUser"/> and still stands.</summary>
        public void Require(string serverUser)
        {
            if (!IsHeld || !string.Equals(ServerUser, serverUser, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "the link gate of " + serverUser + " is not held");
        }

        public void Dispose()
        {
            // Exchange lets exactly one Dispose release, even when two run at once; a second
            // Release would exceed the count of one and throw.
            Interlocked.Exchange(ref _gate, null)?.Release();
        }
    }
}
