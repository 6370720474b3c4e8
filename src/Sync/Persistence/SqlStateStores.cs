using System;
using System.Collections.Generic;
using System.Linq;

namespace IxviTix.Sync.Persistence;

/// <summary>
/// Titles marked for another apply pass, each with the time it was marked and the time
/// it is due.
/// </summary>
public static class ApplyDirty
{
    public static void Mark(ISqlTransaction tx, Scope s, long mediaId, DateTimeOffset now)
    {
        // Marking again refreshes marked_at and makes the title due at once, undoing any deferral.
        tx.Execute(@"INSERT INTO apply_dirty (server_user, account, media_id, marked_at, due_at) VALUES ($1, $2, $3, $4, 0)
                ON CONFLICT (server_user, account, media_id) DO UPDATE SET marked_at = excluded.marked_at, due_at = 0",
            s.ServerUser, s.Account, mediaId, Time.ToMs(now));
    }

    public static IReadOnlyList<(long, DateTimeOffset)> Next(
        ISqlTransaction tx, Scope s, DateTimeOffset now, int limit)
    {
        var result = new List<(long, DateTimeOffset)>();
        // Oldest marks first, with media id breaking ties, so the order is stable between passes.
        foreach (SqlRow r in tx.Query(@"SELECT media_id, marked_at FROM apply_dirty WHERE server_user = $1 AND account = $2 AND due_at <= $3
                ORDER BY marked_at, media_id LIMIT $4",
            s.ServerUser, s.Account, Time.ToMs(now), (long)limit))
            result.Add((r.Long(0)!.Value, Time.FromMs(r.Long(1)!.Value)));
        return result;
    }

    /// <summary>
    /// Delays a title. The mark stays, and a mark newer than <paramref name="markedAt"/>
    /// is not delayed.
    /// </summary>
    public static void Defer(
        ISqlTransaction tx, Scope s, long mediaId, DateTimeOffset markedAt, DateTimeOffset due)
    {
        // The marked_at guard stops a deferral computed from an old mark from pushing back a title
        // marked again since.
        tx.Execute(@"UPDATE apply_dirty SET due_at = $5 WHERE server_user = $1 AND account = $2 AND media_id = $3 AND marked_at <= $4",
            s.ServerUser, s.Account, mediaId, Time.ToMs(markedAt), Time.ToMs(due));
    }

    /// <summary>
    /// The next moment a mark is due, never earlier than <paramref name="now"/>; null when
    /// nothing is marked.
    /// </summary>
    public static DateTimeOffset? EarliestDue(ISqlTransaction tx, Scope s, DateTimeOffset now)
    {
        IReadOnlyList<SqlRow> rows = tx.Query(
            "SELECT MIN(due_at) FROM apply_dirty WHERE server_user = $1 AND account = $2",
            s.ServerUser, s.Account);
        // MIN over no rows yields one NULL row, which means nothing is marked.
        if (rows.Count == 0 || rows[0].IsNull(0)) return null;
        DateTimeOffset due = Time.FromMs(rows[0].Long(0)!.Value);
        // Overdue marks report now, so callers never schedule in the past.
        return due < now ? now : due;
    }

    /// <summary>
    /// Returns whether the mark was cleared. A mark newer than <paramref name="markedAt"/>
    /// stays in force and makes this false.
    /// </summary>
    public static bool Clear(ISqlTransaction tx, Scope s, long mediaId, DateTimeOffset markedAt)
    {
        // Only a mark no newer than the one processed is removed; a remark that came in meanwhile
        // survives for the next pass.
        return tx.Execute("DELETE FROM apply_dirty WHERE server_user = $1 AND account = $2 AND media_id = $3 AND marked_at <= $4",
            s.ServerUser, s.Account, mediaId, Time.ToMs(markedAt)) == 1;
    }
}

/// <summary>
/// Maps server items to the key their copy group is tracked under.
/// </summary>
public static class ItemKeys
{
    public static string? Get(ISqlTransaction tx, Scope s, string itemId)
    {
        IReadOnlyList<SqlRow> rows = tx.Query(
            "SELECT key FROM item_keys WHERE server_user = $1 AND account = $2 AND item_id = $3",
            s.ServerUser, s.Account, itemId);
        return rows.Count == 0 ? null : rows[0].Text(0);
    }

    /// <summary>
    /// The key is <c>item:{first}</c> while a group has one copy and <c>group:{first}</c>
    /// once it has two, first in ordinal order, so a second copy appearing changes the key.
    /// Null when a member's previous key still has pending applications.
    /// </summary>
    public static string? For(ISqlTransaction tx, Scope s,
        IReadOnlyCollection<string> group, string targetKey)
    {
        // Duplicate ids are dropped before counting, so one item listed twice still gets an item:
        // key.
        var ordered = group.Distinct(StringComparer.Ordinal)
            .OrderBy(x => x, StringComparer.Ordinal).ToList();
        string key = ordered.Count > 1 ? "group:" + ordered[0]
            : "item:" + ordered[0];
        // Moving to a new key is refused while any member's old key still has pending
        // applications; that work would otherwise lose its key.
        return ordered.Select(m => Get(tx, s, m))
            .Any(previous => previous is not null && previous != key &&
                             PendingApplications.UnderKey(tx, s, previous))
            ? null
            : For(tx, s, ordered, key, targetKey);
    }

    private static string? For(ISqlTransaction tx, Scope s,
        List<string> ordered, string key, string targetKey)
    {
        foreach (string m in ordered)
        {
            string? previous = Get(tx, s, m);
            if (previous is not null && previous != key)
                Baselines.Inherit(tx, s, previous, key, targetKey);
            tx.Execute(@"INSERT INTO item_keys (server_user, account, item_id, key) VALUES ($1, $2, $3, $4)
                    ON CONFLICT (server_user, account, item_id) DO UPDATE SET key = excluded.key",
                s.ServerUser, s.Account, m, key);
        }
        return key;
    }

    /// <summary>
    /// All items bound to the key, in item id order.
    /// </summary>
    public static IReadOnlyList<string> Members(ISqlTransaction tx, Scope s, string key)
    {
        var result = new List<string>();
        foreach (SqlRow r in tx.Query(
            "SELECT item_id FROM item_keys WHERE server_user = $1 AND account = $2 AND key = $3 ORDER BY item_id",
            s.ServerUser, s.Account, key))
            result.Add(r.Text(0)!);
        return result;
    }
}

public static class UserSettingsRows
{
    public static string? Get(ISqlTransaction tx, string serverUser)
    {
        IReadOnlyList<SqlRow> rows = tx.Query("SELECT json FROM user_settings WHERE server_user = $1",
            serverUser);
        return rows.Count == 0 ? null : rows[0].Text(0);
    }

    public static void Put(ISqlTransaction tx, string serverUser, string json, DateTimeOffset now)
    {
        tx.Execute(@"INSERT INTO user_settings (server_user, json, updated_at) VALUES ($1, $2, $3)
                ON CONFLICT (server_user) DO UPDATE SET json = excluded.json, updated_at = excluded.updated_at",
            serverUser, json, Time.ToMs(now));
    }
}

public static class ApplySweep
{
    public static DateTimeOffset? Last(ISqlTransaction tx, Scope s)
    {
        IReadOnlyList<SqlRow> rows = tx.Query(
            "SELECT last_at FROM apply_sweep WHERE server_user = $1 AND account = $2",
            s.ServerUser, s.Account);
        // No row means the apply sweep has never run for this scope.
        return rows.Count == 0 ? null : Time.FromMs(rows[0].Long(0)!.Value);
    }

    public static void Mark(ISqlTransaction tx, Scope s, DateTimeOffset now)
    {
        tx.Execute(@"INSERT INTO apply_sweep (server_user, account, last_at) VALUES ($1, $2, $3)
                ON CONFLICT (server_user, account) DO UPDATE SET last_at = excluded.last_at",
            s.ServerUser, s.Account, Time.ToMs(now));
    }
}
