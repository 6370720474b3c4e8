/*
 * Declares the enums that classify API answers, connection and device-poll states and request
 * classes. It also declares IConnectionStore, which loads and saves a ConnectionRecord
 * asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;

namespace IxviTix.Sync.Api
{
    public enum AnswerKind
    {
        Ok,
        Retryable,
        Unauthorized,
        LostAnswer,
        ReplayExpired,
        IdempotencyMismatch,
        Refused,
    }

    public enum ConnectionState
    {
        Linked,
        RefreshInFlight,
        NeedsRelink,
        Unlinked,
    }

    public enum DevicePollResult
    {
        Pending,
        Approved,
        Ended,
    }

    public interface IConnectionStore
    {
        Task<ConnectionRecord> LoadAsync(CancellationToken ct);
        Task SaveAsync(ConnectionRecord record, CancellationToken ct);
    }

    public enum RequestClass
    {
        Request,
        FullRead,
        Write,
        Scrobble,
    }
}
