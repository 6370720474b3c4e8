/*
 * Tests of EmbyJournal, the journal with numbered SQL parameters and transactions opened by
 * Begin(). One test covers binding, changed-row counts, reading typed columns and rollback when a
 * transaction is disposed without a commit. The other shows that a second writer blocks until the
 * first one commits, rather than failing.
 */
using IxviTix.Sync.EmbySqlite;
using Xunit;

namespace IxviTix.Tests;

/// <summary>The journal every job writes through: parameters, changed rows, rollback, waiting writers.</summary>
public class JournalTests
{
    /// <summary>
    /// Each call gives a new temp file with table t already created and committed, so every test
    /// starts from an empty table.
    /// </summary>
    private static EmbyJournal Journal()
    {
        var journal = new EmbyJournal(Path.Combine(Directory.CreateTempSubdirectory("journal-").FullName, "j.db"), 5);
        using var tx = journal.Begin();
        tx.Execute("CREATE TABLE t (k TEXT PRIMARY KEY, n INTEGER, b BLOB)");
        tx.Commit();
        return journal;
    }

    [Fact]
    public void Parameters_bind_by_number_in_any_order_and_rows_changed_are_counted()
    {
        var journal = Journal();
        using (var tx = journal.Begin())
        {
            // Placeholders bind by their number, not by their position: $1 takes "a", $2 takes 7L
            // and $3 takes the bytes. Execute returns the number of rows changed, which is 1 here.
            Assert.Equal(1, tx.Execute("INSERT INTO t (n, k, b) VALUES ($2, $1, $3)", "a", 7L, new byte[] { 1, 2 }));
            // The conflicting insert changes nothing, so Execute returns 0.
            Assert.Equal(0, tx.Execute("INSERT INTO t (k, n) VALUES ($1, $2) ON CONFLICT (k) DO NOTHING", "a", 8L));
            // $2 is used twice and binds 7L both times. The selected NULL checks that Long returns
            // null for a null column.
            var row = tx.Query("SELECT k, n, b, NULL FROM t WHERE k = $1 AND n = $2 AND n = $2", "a", 7L)[0];
            Assert.Equal(("a", 7L, (long?)null), (row.Text(0), row.Long(1), row.Long(3)));
            Assert.Equal(new byte[] { 1, 2 }, row.Blob(2));
        }
        // Disposed without a commit: rolled back.
        using (var tx = journal.Begin())
            Assert.Empty(tx.Query("SELECT k FROM t"));
    }

    [Fact]
    public async Task A_second_writer_waits_for_the_first_instead_of_failing()
    {
        var journal = Journal();
        var first = journal.Begin();
        first.Execute("INSERT INTO t (k, n) VALUES ($1, $2)", "a", 1L);
        var second = Task.Run(() =>
        {
            using var tx = journal.Begin();
            var n = tx.Execute("UPDATE t SET n = n + 1 WHERE k = $1", "a");
            tx.Commit();
            return n;
        });
        // The first transaction is still uncommitted, so 300 ms later the second is still waiting
        // rather than having thrown. After the commit, its update finds the row and returns 1.
        await Task.Delay(300);
        Assert.False(second.IsCompleted);
        first.Commit();
        first.Dispose();
        Assert.Equal(1, await second);
    }
}
