namespace IxviTix.Sync.Persistence
{
    public static class Ticks
    {
        // Strictly increasing across every connection: the first statement takes
        // SQLite's write lock, so concurrent callers cannot race on the read of
        // the counter.
        public static long Next(ISqlTransaction tx)
        {
            // A single-row counter at id 1; the row must exist already, or the SELECT finds
            // nothing and indexing [0] throws.
            tx.Execute("UPDATE ticks SET value = value + 1 WHERE id = 1");
            return tx.Query("SELECT value FROM ticks WHERE id = 1")[0].Long(0)!.Value;
        }
    }
}
