/*
 * Keeps, per server user and account, a row for each value written to the server that an
 * observation has not yet matched, keyed by item and field. Add records the row with a wall-clock
 * time in epoch milliseconds and a tick from Ticks.Next. Exists and UnderKey test for outstanding
 * rows. ConsumeMatch deletes the oldest row whose expected value equals an observation, and
 * AcknowledgeIds stamps rows without deleting them. Older and Stale list rows created before a
 * cutoff, and Remove deletes one by id. Every method works inside the caller's transaction, so its
 * writes commit or roll back with the caller's other work.
 */
using System;
using System.Collections.Generic;

namespace IxviTix.Sync.Persistence;

/// <summary>The server-side twin of pending_applications: a value written to the server that the server has not
/// yet confirmed. Each row records the replica tick it was taken under alongside its wall-clock creation time.</summary>
public static class PendingApplications
{
    /// <summary>
    /// A row as Older reads it. Acknowledged is true once acknowledged_at is set, and CreatedTick
    /// is 0 on rows that existed before migration 3 added the column with that default.
    /// </summary>
    public sealed class Pending
    {
        public Guid Id;
        public string ItemId = "", Field = "";
        public string? Expected;
        public string? ItemKey, MpValue, TargetKey;
        public long CreatedTick;
        public bool Acknowledged;
        public string? SummaryExpected;
    }

    public static Guid Add(ISqlTransaction tx, Scope s, string itemId, string field, string? preimage, string? expected,
        DateTimeOffset now, string? itemKey = null, string? mpValue = null, string? targetKey = null,
        string? summaryMp = null, string? summaryExpected = null)
    {
        // The id is stored as 32 hex digits with no hyphens ("N" format), which Older and Stale
        // parse back with ParseExact in the same format.
        var id = Guid.NewGuid();
        tx.Execute("INSERT INTO pending_applications (id, server_user, account, item_id, field, preimage, expected, created_at, created_tick, item_key, mp_value,\n" +
            "                target_key, summary_mp, summary_expected) VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13, $14)",
            id.ToString("N"), s.ServerUser, s.Account, itemId, field, preimage, expected, Time.ToMs(now), Ticks.Next(tx),
            itemKey, mpValue, targetKey, summaryMp, summaryExpected);
        return id;
    }

    public static bool Exists(ISqlTransaction tx, Scope s, string itemId, string field) =>
        tx.Query("SELECT 1 FROM pending_applications WHERE server_user = $1 AND account = $2 AND item_id = $3 AND field = $4 LIMIT 1",
            s.ServerUser, s.Account, itemId, field).Count > 0;

    /// <summary>
    /// Matches on item_key alone within the scope, so rows added without an itemKey are never found
    /// here.
    /// </summary>
    public static bool UnderKey(ISqlTransaction tx, Scope s, string itemKey) =>
        tx.Query("SELECT 1 FROM pending_applications WHERE server_user = $1 AND account = $2 AND item_key = $3 LIMIT 1",
            s.ServerUser, s.Account, itemKey).Count > 0;

    /// <summary>
    /// The cutoff is strict: a row created exactly at 'before' is left out. Ties on created_at come
    /// back in rowid order. The null-forgiving reads rely on columns the schema declares NOT NULL.
    /// </summary>
    public static IReadOnlyList<Pending> Older(ISqlTransaction tx, Scope s, DateTimeOffset before)
    {
        var rows = new List<Pending>();
        foreach (var r in tx.Query("SELECT id, item_id, field, expected, item_key, mp_value, target_key, created_tick, acknowledged_at, summary_expected\n" +
            "                FROM pending_applications WHERE server_user = $1 AND account = $2 AND created_at < $3 ORDER BY created_at, rowid",
            s.ServerUser, s.Account, Time.ToMs(before)))
            rows.Add(new Pending
            {
                Id = Guid.ParseExact(r.Text(0)!, "N"), ItemId = r.Text(1)!, Field = r.Text(2)!, Expected = r.Text(3),
                ItemKey = r.Text(4), MpValue = r.Text(5), TargetKey = r.Text(6),
                CreatedTick = r.Long(7)!.Value, Acknowledged = !r.IsNull(8), SummaryExpected = r.Text(9),
            });
        return rows;
    }

    // Stamps the ids still unstamped for a title under one account; another account's row is never touched.
    // Returns whether a stamp landed.
    public static bool AcknowledgeIds(ISqlTransaction tx, Scope s, IReadOnlyCollection<Guid> ids,
        string itemId, string field, DateTimeOffset now)
    {
        // Each UPDATE reaches at most one row because id is the key. The acknowledged_at IS NULL
        // guard turns a repeat into a no-op, so calling twice with the same ids returns false the
        // second time, and an empty ids collection also returns false.
        var any = false;
        foreach (var id in ids)
            any |= tx.Execute("UPDATE pending_applications SET acknowledged_at = $5 WHERE id = $1 AND server_user = $2 AND account = $3 AND item_id = $4\n                    " +
                "AND field = $6 AND acknowledged_at IS NULL",
                id.ToString("N"), s.ServerUser, s.Account, itemId, Time.ToMs(now), field) == 1;
        return any;
    }

    /// <summary>The observation came back as this title's own pending value: drop the row and tell the caller.
    /// Earliest created_at first, ties broken by rowid.</summary>
    public static bool ConsumeMatch(ISqlTransaction tx, Scope s, string itemId, string field, string? observed)
    {
        // Compares ordinally, and a null observation matches a null expected. Only the first
        // match, the oldest row, is deleted, so two rows expecting "5" need two observations of
        // "5". With no match nothing is deleted and the method returns false.
        foreach (var r in tx.Query("SELECT id, expected FROM pending_applications WHERE server_user = $1 AND account = $2 AND item_id = $3 AND field = $4\n                ORDER BY created_at, rowid",
                    s.ServerUser, s.Account, itemId, field))
            if (string.Equals(r.Text(1), observed, StringComparison.Ordinal)) { tx.Execute("DELETE FROM pending_applications WHERE id = $1", r.Text(0)); return true; }
        return false;
    }

    public static IReadOnlyList<(Guid Id, string ItemId, string Field, string? Preimage, string? Expected)> Stale(ISqlTransaction tx,
        Scope s, DateTimeOffset before)
    {
        var rows = new List<(Guid, string, string, string?, string?)>();
        // Uses the same strict cutoff as Older but orders by created_at alone, returns the
        // preimage, and includes acknowledged rows without marking them.
        foreach (var r in tx.Query("SELECT id, item_id, field, preimage, expected FROM pending_applications\n                WHERE server_user = $1 AND account = $2 AND created_at < $3 ORDER BY created_at",
                    s.ServerUser, s.Account, Time.ToMs(before)))
            rows.Add((Guid.ParseExact(r.Text(0)!, "N"), r.Text(1)!, r.Text(2)!, r.Text(3), r.Text(4)));
        return rows;
    }

    /// <summary>
    /// Deletes by id with no scope filter, and an id that is not present deletes nothing.
    /// </summary>
    public static void Remove(ISqlTransaction tx, Guid id) => tx.Execute("DELETE FROM pending_applications WHERE id = $1", id.ToString("N"));
}
