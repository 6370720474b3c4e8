using IxviTix.Sync.Persistence;
using Microsoft.Data.Sqlite;

namespace IxviTix.Sync.EmbySqlite;

/// <summary>
/// The journal over one SQLite file. Each Begin opens its own connection and takes the write lock at once
/// (BEGIN IMMEDIATE), so concurrent writers wait up to the busy timeout instead of failing midway.
/// Parameters are $1..$N, args[i] bound to $(i+1).
/// </summary>
public sealed class EmbyJournal : ISqlDatabase
{
    private readonly string _connectionString;
    private readonly int _busyTimeoutMs;

    public EmbyJournal(string path, int busyTimeoutSeconds)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path, DefaultTimeout = busyTimeoutSeconds }.ToString();
        _busyTimeoutMs = busyTimeoutSeconds * 1000;
        // WAL lets readers of other connections go on while a writer holds the lock; it stays set in the file.
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA journal_mode = WAL";
        command.ExecuteNonQuery();
    }

    public ISqlTransaction Begin()
    {
        var connection = Open();
        try { return new Transaction(connection, connection.BeginTransaction(deferred: false)); }
        catch { connection.Dispose(); throw; }
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA busy_timeout = " + _busyTimeoutMs;
        command.ExecuteNonQuery();
        return connection;
    }

    // Stored the way the readers read them back: flags as 0/1, enums by name (Enum.Parse), Guids as "N" text
    // (Guid.ParseExact), times as epoch milliseconds (Time.FromMs).
    private static object Value(object? value) => value switch
    {
        null => DBNull.Value,
        bool flag => flag ? 1L : 0L,
        Enum e => e.ToString(),
        Guid id => id.ToString("N"),
        DateTimeOffset at => Time.ToMs(at),
        _ => value,
    };

    private sealed class Transaction(SqliteConnection connection, SqliteTransaction transaction) : ISqlTransaction
    {
        public int Execute(string sql, params object[] args)
        {
            using var command = Command(sql, args);
            return command.ExecuteNonQuery();
        }

        /// <summary>Integers come back as long, text as string, BLOBs as byte[], NULL as null.</summary>
        public IReadOnlyList<SqlRow> Query(string sql, params object[] args)
        {
            using var command = Command(sql, args);
            using var reader = command.ExecuteReader();
            var rows = new List<SqlRow>();
            while (reader.Read())
            {
                var values = new object?[reader.FieldCount];
                for (var i = 0; i < values.Length; i++) values[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(new SqlRow(values));
            }
            return rows;
        }

        public void Commit() => transaction.Commit();

        // Disposing an uncommitted transaction rolls it back.
        public void Dispose()
        {
            transaction.Dispose();
            connection.Dispose();
        }

        private SqliteCommand Command(string sql, object[] args)
        {
            var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            for (var i = 0; i < args.Length; i++) command.Parameters.AddWithValue("$" + (i + 1), Value(args[i]));
            return command;
        }
    }
}
