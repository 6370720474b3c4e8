/*
 * Pairs a server user with an account, the two-part key that persistence queries filter rows on.
 */
namespace IxviTix.Sync.Persistence
{
    public readonly struct Scope
    {
        public Scope(string serverUser, long account)
        {
            ServerUser = serverUser;
            Account = account;
        }

        public string ServerUser { get; }
        public long Account { get; }
    }
}
