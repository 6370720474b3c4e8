using System;
using System.Globalization;

namespace IxviTix.Sync.Persistence;

/// <summary>One result row, positional. Columns read through these accessors to stay culture-invariant.</summary>
public sealed class SqlRow
{
    private readonly object?[] _values;
    public SqlRow(object?[] values) => _values = values;

    /// <summary>
    /// Both a plain null and DBNull count as SQL NULL.
    /// </summary>
    public bool IsNull(int i) => _values[i] is null or DBNull;
    /// <summary>
    /// An integer column comes back as a long through an invariant-culture conversion; NULL gives
    /// null rather than 0.
    /// </summary>
    public long? Long(int i) => IsNull(i) ? null : Convert.ToInt64(_values[i], CultureInfo.InvariantCulture);
    public string? Text(int i) => IsNull(i) ? null : Convert.ToString(_values[i], CultureInfo.InvariantCulture);
    /// <summary>
    /// This is a direct cast, so the stored value must already be a byte array.
    /// </summary>
    public byte[]? Blob(int i) => IsNull(i) ? null : (byte[]?)_values[i];
}

internal static class Time
{
    /// <summary>Times are stored as epoch milliseconds.</summary>
    public static long ToMs(DateTimeOffset t) => t.ToUnixTimeMilliseconds();
    public static DateTimeOffset FromMs(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms);
}
