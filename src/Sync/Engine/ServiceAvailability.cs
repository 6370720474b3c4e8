using System;

namespace IxviTix.Sync.Engine
{
    // Thrown when the plugin is no longer linked to the account.
    public sealed class IntegrationReleasedException : Exception
    {
        /// <summary>
        /// The message is fixed and carries no inner exception.
        /// </summary>
        public IntegrationReleasedException()
            : base("the plugin was unlinked from the account: link it again")
        {
        }
    }

    // The account's current permissions and when they should be checked again.
    public sealed class ServiceAvailability
    {
        /// <summary>
        /// recheckAt is stored as given, with no check that it lies in the future.
        /// </summary>
        public ServiceAvailability(bool writes, bool scrobble, DateTimeOffset recheckAt)
        {
            Writes = writes;
            // Scrobbling is only allowed when writing is allowed.
            Scrobble = writes && scrobble;
            RecheckAt = recheckAt;
        }

        public bool Writes { get; }
        /// <summary>
        /// Never true while Writes is false: constructing with writes false and scrobble true still
        /// yields Scrobble false.
        /// </summary>
        public bool Scrobble { get; }
        public DateTimeOffset RecheckAt { get; }

        // Unknown kinds follow Writes.
        public bool Allows(string kind) => kind switch
        {
            "scrobble" => Scrobble,
            _ => Writes,
        };
    }
}
