/*
 * Holds the SQLite schema as an ordered list of migration scripts and brings a database up to a
 * target version. Migrate first makes sure a single-row schema_version table exists, starting at
 * 0, and commits that on its own. It then loops: each pass reads the stored version v, runs the
 * script at index v, writes v + 1 and commits, so the stored version always counts the scripts
 * whose changes were committed. Each script is split on semicolons into statements that run in
 * order. A version above the script count stops the process with an error instead of running
 * against an unknown layout.
 */
using System;
using System.Collections.Generic;

namespace IxviTix.Sync.Persistence;

/// <summary>
/// Every durable table in numbered migrations; an existing database applies the later ones in order, a fresh one
/// applies all of them, and once applied a migration is never edited. SQLite is the target.
/// </summary>
public static class Schema
{
    // Frozen once applied; change the schema by appending the next, never by editing these.
    private static readonly string[] Migrations =
    {
        // 1 - the base durable tables.
        @"
CREATE TABLE connections (
    server_user     TEXT PRIMARY KEY,
    account         INTEGER NOT NULL,
    family          INTEGER NOT NULL DEFAULT 0,
    generation      INTEGER NOT NULL,
    state           TEXT NOT NULL,
    access_token    TEXT NOT NULL,
    access_expires  INTEGER NOT NULL,
    refresh_token   TEXT NOT NULL,
    scope           TEXT NOT NULL,
    username        TEXT NOT NULL
);
CREATE TABLE item_classification (
    server_user     TEXT NOT NULL,
    item_id         TEXT NOT NULL,
    class           TEXT NOT NULL,
    recorded_at     INTEGER NOT NULL,
    PRIMARY KEY (server_user, item_id)
);
CREATE TABLE actions (
    id              TEXT PRIMARY KEY,
    server_user     TEXT NOT NULL,
    account         INTEGER NOT NULL,
    kind            TEXT NOT NULL,
    item_id         TEXT NOT NULL,
    observed_at     INTEGER NOT NULL,
    payload         TEXT NOT NULL,
    provenance      TEXT NOT NULL,
    state           TEXT NOT NULL,
    mp_ref          TEXT,
    episode_ref     TEXT,
    mapping_gen     INTEGER,
    created_at      INTEGER NOT NULL,
    updated_at      INTEGER NOT NULL
);
CREATE INDEX actions_open ON actions (server_user, account, state, created_at);
CREATE TABLE outbox (
    id              TEXT PRIMARY KEY,
    server_user     TEXT NOT NULL,
    account         INTEGER NOT NULL,
    generation      INTEGER NOT NULL,
    kind            TEXT NOT NULL,
    method          TEXT NOT NULL,
    path            TEXT NOT NULL,
    body            BLOB NOT NULL,
    idem_key        TEXT NOT NULL UNIQUE,
    item_cost       INTEGER NOT NULL,
    created_at      INTEGER NOT NULL,
    attempts        INTEGER NOT NULL DEFAULT 0,
    next_attempt_at INTEGER NOT NULL,
    state           TEXT NOT NULL,
    last_outcome    TEXT
);
CREATE INDEX outbox_due ON outbox (server_user, account, state, next_attempt_at);
CREATE TABLE request_items (
    request_id      TEXT NOT NULL,
    item_index      INTEGER NOT NULL,
    action_id       TEXT NOT NULL UNIQUE,
    status          TEXT,
    reason          TEXT,
    final           INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (request_id, item_index)
);
CREATE TABLE plays (
    id              TEXT PRIMARY KEY,
    server_user     TEXT NOT NULL,
    account         INTEGER NOT NULL,
    item_id         TEXT NOT NULL,
    session_id      TEXT NOT NULL,
    route           TEXT NOT NULL,
    state           TEXT NOT NULL,
    action_id       TEXT,
    request_id      TEXT,
    created_at      INTEGER NOT NULL,
    updated_at      INTEGER NOT NULL,
    UNIQUE (server_user, account, session_id)
);
CREATE TABLE field_baselines (
    server_user     TEXT NOT NULL,
    account         INTEGER NOT NULL,
    item_key        TEXT NOT NULL,
    field           TEXT NOT NULL,
    mp_value        TEXT,
    server_value    TEXT,
    PRIMARY KEY (server_user, account, item_key, field)
);
CREATE TABLE mappings (
    server_user     TEXT NOT NULL,
    account         INTEGER NOT NULL,
    server_item_id  TEXT NOT NULL,
    mp_ref          TEXT,
    episode_ref     TEXT,
    generation      INTEGER NOT NULL,
    state           TEXT NOT NULL,
    updated_at      INTEGER NOT NULL,
    PRIMARY KEY (server_user, account, server_item_id)
);
CREATE TABLE conflicts (
    id              TEXT PRIMARY KEY,
    server_user     TEXT NOT NULL,
    account         INTEGER NOT NULL,
    item_key        TEXT NOT NULL,
    kind            TEXT NOT NULL,
    detail          TEXT NOT NULL,
    created_at      INTEGER NOT NULL,
    resolved_at     INTEGER
);
CREATE INDEX conflicts_open ON conflicts (server_user, account, resolved_at);
CREATE TABLE feed_state (
    server_user     TEXT NOT NULL,
    account         INTEGER NOT NULL,
    epoch           TEXT,
    received_cursor TEXT,
    caught_up       INTEGER NOT NULL DEFAULT 0,
    bootstrapped    INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (server_user, account)
);
CREATE TABLE feed_pages (
    server_user     TEXT NOT NULL,
    account         INTEGER NOT NULL,
    seq             INTEGER NOT NULL,
    cursor_after    TEXT NOT NULL,
    body            BLOB NOT NULL,
    applied         INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (server_user, account, seq)
);
CREATE TABLE pending_applications (
    id              TEXT PRIMARY KEY,
    server_user     TEXT NOT NULL,
    account         INTEGER NOT NULL,
    item_id         TEXT NOT NULL,
    field           TEXT NOT NULL,
    preimage        TEXT,
    expected        TEXT,
    created_at      INTEGER NOT NULL
);
CREATE INDEX pending_by_item ON pending_applications (server_user, account, item_id, field);
",
        // 2 - the durable replica tick, the replica feed, and the server-side apply tables.
        @"
CREATE TABLE ticks (
    id              INTEGER PRIMARY KEY CHECK (id = 1),
    value           INTEGER NOT NULL
);
INSERT INTO ticks (id, value) VALUES (1, 0);
ALTER TABLE feed_state ADD COLUMN replica INTEGER NOT NULL DEFAULT 0;
ALTER TABLE feed_state ADD COLUMN building INTEGER;
ALTER TABLE feed_state ADD COLUMN traversal_tick INTEGER;
ALTER TABLE feed_state ADD COLUMN covered_tick INTEGER NOT NULL DEFAULT 0;
ALTER TABLE feed_pages ADD COLUMN replica INTEGER NOT NULL DEFAULT 0;
ALTER TABLE feed_pages ADD COLUMN traversal_tick INTEGER NOT NULL DEFAULT 0;
ALTER TABLE feed_pages ADD COLUMN caught_up INTEGER NOT NULL DEFAULT 0;
CREATE TABLE title_state (
    server_user     TEXT NOT NULL,
    account         INTEGER NOT NULL,
    replica         INTEGER NOT NULL,
    entity_key      TEXT NOT NULL,
    media_id        INTEGER,
    media_type      TEXT,
    state           BLOB NOT NULL,
    seq             INTEGER NOT NULL,
    PRIMARY KEY (server_user, account, replica, entity_key)
);
CREATE TABLE title_ids (
    server_user     TEXT NOT NULL,
    account         INTEGER NOT NULL,
    replica         INTEGER NOT NULL,
    provider        TEXT NOT NULL,
    value           TEXT NOT NULL,
    media_type      TEXT NOT NULL,
    media_id        INTEGER NOT NULL,
    PRIMARY KEY (server_user, account, replica, provider, value, media_type, media_id)
);
CREATE INDEX title_ids_by_media ON title_ids (server_user, account, replica, media_id);
CREATE TABLE observed_fields (
    server_user     TEXT NOT NULL,
    item_id         TEXT NOT NULL,
    field           TEXT NOT NULL,
    value           TEXT,
    provenance      TEXT NOT NULL,
    observed_at     INTEGER NOT NULL,
    PRIMARY KEY (server_user, item_id, field)
);
CREATE TABLE server_items (
    item_id         TEXT PRIMARY KEY,
    kind            TEXT NOT NULL,
    tmdb            TEXT,
    tvdb            TEXT,
    imdb            TEXT,
    series_item     TEXT,
    series_tmdb     TEXT,
    series_tvdb     TEXT,
    series_imdb     TEXT,
    season          INTEGER,
    number          INTEGER,
    number_end      INTEGER,
    last_seen       INTEGER NOT NULL
);
CREATE INDEX server_items_tmdb ON server_items (kind, tmdb);
CREATE INDEX server_items_tvdb ON server_items (kind, tvdb);
CREATE INDEX server_items_imdb ON server_items (kind, imdb);
CREATE INDEX server_items_series ON server_items (series_item);
CREATE TABLE title_lookup (
    ref             TEXT PRIMARY KEY,
    state           TEXT NOT NULL,
    mp_id           INTEGER,
    media_type      TEXT,
    ids             TEXT,
    checked_at      INTEGER NOT NULL
);
CREATE TABLE index_state (
    show_mp_id      INTEGER PRIMARY KEY,
    complete        INTEGER NOT NULL,
    stamp           TEXT,
    built_at        INTEGER NOT NULL
);
CREATE TABLE episode_index (
    show_mp_id      INTEGER NOT NULL,
    episode_mp_id   INTEGER NOT NULL,
    tvdb            TEXT,
    tmdb            TEXT,
    season          INTEGER,
    number          INTEGER,
    PRIMARY KEY (show_mp_id, episode_mp_id)
);
CREATE TABLE index_traversal (
    server_user     TEXT NOT NULL,
    account         INTEGER NOT NULL,
    show_mp_id      INTEGER NOT NULL,
    epoch           INTEGER NOT NULL,
    cursor          TEXT NOT NULL,
    started_at      INTEGER NOT NULL,
    PRIMARY KEY (server_user, account, show_mp_id)
);
CREATE TABLE index_traversal_episodes (
    server_user     TEXT NOT NULL,
    account         INTEGER NOT NULL,
    show_mp_id      INTEGER NOT NULL,
    episode_mp_id   INTEGER NOT NULL,
    tvdb            TEXT,
    tmdb            TEXT,
    season          INTEGER,
    number          INTEGER,
    PRIMARY KEY (server_user, account, show_mp_id, episode_mp_id)
);
CREATE TABLE baseline_state (
    server_user     TEXT PRIMARY KEY,
    completed_at    INTEGER NOT NULL
);
CREATE TABLE field_snapshots (
    server_user     TEXT NOT NULL,
    account         INTEGER NOT NULL,
    item_key        TEXT NOT NULL,
    field           TEXT NOT NULL,
    mp_value        TEXT,
    server_value    TEXT,
    PRIMARY KEY (server_user, account, item_key, field)
);
CREATE TABLE field_acks (
    server_user     TEXT NOT NULL,
    account         INTEGER NOT NULL,
    target          TEXT NOT NULL,
    field           TEXT NOT NULL,
    value           TEXT,
    ack_tick        INTEGER NOT NULL,
    PRIMARY KEY (server_user, account, target, field)
);
ALTER TABLE plays ADD COLUMN generation INTEGER NOT NULL DEFAULT 0;
ALTER TABLE plays ADD COLUMN multi INTEGER NOT NULL DEFAULT 0;
ALTER TABLE request_items ADD COLUMN cost INTEGER NOT NULL DEFAULT 1;
ALTER TABLE actions ADD COLUMN play_id TEXT;
ALTER TABLE actions ADD COLUMN target_key TEXT;
ALTER TABLE actions ADD COLUMN watch INTEGER NOT NULL DEFAULT 0;
CREATE INDEX actions_by_play ON actions (server_user, account, play_id);
CREATE INDEX actions_by_target ON actions (server_user, account, target_key, kind, state);
",
        // 3 - apply state, playlists, target exports and item keys.
        @"
CREATE TABLE apply_dirty (
    server_user     TEXT NOT NULL,
    account         INTEGER NOT NULL,
    media_id        INTEGER NOT NULL,
    marked_at       INTEGER NOT NULL,
    PRIMARY KEY (server_user, account, media_id)
);
CREATE TABLE playlists (
    server_user     TEXT PRIMARY KEY,
    owner_token     TEXT NOT NULL,
    playlist_id     TEXT,
    state           TEXT NOT NULL,
    contents        TEXT,
    updated_at      INTEGER NOT NULL
);
CREATE TABLE target_exports (
    server_user     TEXT NOT NULL,
    account         INTEGER NOT NULL,
    target_key      TEXT NOT NULL,
    field           TEXT NOT NULL,
    value           TEXT,
    source_observed_at INTEGER NOT NULL,
    ack_tick        INTEGER NOT NULL,
    invalidated     INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (server_user, account, target_key, field)
);
ALTER TABLE pending_applications ADD COLUMN acknowledged_at INTEGER;
ALTER TABLE pending_applications ADD COLUMN created_tick INTEGER NOT NULL DEFAULT 0;
ALTER TABLE pending_applications ADD COLUMN item_key TEXT;
ALTER TABLE pending_applications ADD COLUMN mp_value TEXT;
ALTER TABLE pending_applications ADD COLUMN target_key TEXT;
ALTER TABLE observed_fields ADD COLUMN tick INTEGER NOT NULL DEFAULT 0;
ALTER TABLE field_baselines ADD COLUMN tick INTEGER NOT NULL DEFAULT 0;
ALTER TABLE field_baselines ADD COLUMN target_key TEXT;
ALTER TABLE actions ADD COLUMN baseline_key TEXT;
ALTER TABLE actions ADD COLUMN obs_tick INTEGER NOT NULL DEFAULT 0;
ALTER TABLE actions ADD COLUMN lost INTEGER NOT NULL DEFAULT 0;
CREATE TABLE item_keys (
    server_user     TEXT NOT NULL,
    account         INTEGER NOT NULL,
    item_id         TEXT NOT NULL,
    key             TEXT NOT NULL,
    PRIMARY KEY (server_user, account, item_id)
);
CREATE INDEX item_keys_by_key ON item_keys (server_user, account, key);
CREATE TABLE apply_sweep (
    server_user     TEXT NOT NULL,
    account         INTEGER NOT NULL,
    last_at         INTEGER NOT NULL,
    PRIMARY KEY (server_user, account)
);
",
        // 4 - per-user settings, observed change ticks, action order and outbox dispatch flags.
        @"
CREATE TABLE user_settings (
    server_user     TEXT PRIMARY KEY,
    json            TEXT NOT NULL,
    updated_at      INTEGER NOT NULL
);
ALTER TABLE observed_fields ADD COLUMN change_tick INTEGER NOT NULL DEFAULT 0;
ALTER TABLE observed_fields ADD COLUMN change_value TEXT;
ALTER TABLE actions ADD COLUMN seq INTEGER NOT NULL DEFAULT 0;
ALTER TABLE outbox ADD COLUMN dispatching INTEGER NOT NULL DEFAULT 0;
ALTER TABLE outbox ADD COLUMN unknown INTEGER NOT NULL DEFAULT 0;
CREATE INDEX observed_changes ON observed_fields (server_user, field, change_tick);
CREATE INDEX actions_watch_order ON actions (server_user, account, watch, seq);
",
        // 5 - link attempts and release obligations.
        @"
CREATE TABLE link_attempts (
    id              TEXT PRIMARY KEY,
    server_user     TEXT NOT NULL,
    phase           TEXT NOT NULL,
    account         INTEGER,
    family          INTEGER,
    access_token    TEXT,
    access_expires  INTEGER,
    refresh_token   TEXT,
    scope           TEXT,
    username        TEXT,
    failure         TEXT,
    created_at      INTEGER NOT NULL,
    updated_at      INTEGER NOT NULL
);
CREATE INDEX link_attempts_by_user ON link_attempts (server_user, phase);
CREATE TABLE release_obligations (
    id              TEXT PRIMARY KEY,
    server_user     TEXT NOT NULL,
    family          INTEGER,
    access_token    TEXT,
    refresh_token   TEXT,
    reason          TEXT NOT NULL,
    claim_released  INTEGER NOT NULL DEFAULT 0,
    attempts        INTEGER NOT NULL DEFAULT 0,
    next_at         INTEGER NOT NULL,
    created_at      INTEGER NOT NULL
);
CREATE INDEX release_obligations_by_user ON release_obligations (server_user, next_at);
",
        // 6 - apply due times, pending summaries, and play evidence carried over from the existing plays.
        @"
ALTER TABLE apply_dirty ADD COLUMN due_at INTEGER NOT NULL DEFAULT 0;
CREATE INDEX apply_dirty_due ON apply_dirty (server_user, account, due_at, marked_at);
ALTER TABLE pending_applications ADD COLUMN summary_mp TEXT;
ALTER TABLE pending_applications ADD COLUMN summary_expected TEXT;
CREATE TABLE play_evidence (
    server_user     TEXT NOT NULL,
    session_id      TEXT NOT NULL,
    account         INTEGER NOT NULL,
    item_id         TEXT NOT NULL,
    started_at      INTEGER NOT NULL,
    evidence_tick   INTEGER,
    PRIMARY KEY (server_user, session_id)
);
CREATE INDEX play_evidence_ticks ON play_evidence (server_user, account, evidence_tick);
INSERT OR IGNORE INTO play_evidence (server_user, session_id, account, item_id, started_at, evidence_tick)
    SELECT server_user, session_id, account, item_id, created_at, CASE WHEN action_id IS NULL THEN NULL ELSE 0 END
    FROM plays ORDER BY created_at, rowid
",
        // 7 - playlist generations; an interrupted creation is marked as attempted.
        @"
ALTER TABLE playlists ADD COLUMN stale_gen INTEGER NOT NULL DEFAULT 0;
ALTER TABLE playlists ADD COLUMN fresh_gen INTEGER NOT NULL DEFAULT 0;
UPDATE playlists SET state = 'attempted' WHERE state = 'creating'
",
    };

    /// <summary>
    /// Equals the script count, seven here, so a fully migrated database stores 7. Appending an
    /// eighth script raises this to 8 with no other change.
    /// </summary>
    public static int LatestVersion => Migrations.Length;

    /// <summary>
    /// Targets the latest version. Every column added later with NOT NULL carries a DEFAULT, as
    /// SQLite requires for rows that already exist; for example, pending_applications rows from
    /// before migration 3 get created_tick 0.
    /// </summary>
    public static void Migrate(ISqlDatabase db) => Migrate(db, Migrations.Length);

    /// <summary>Applies, one transaction per migration, until the database is at 'target'. A database newer than
    /// this plugin is refused.</summary>
    internal static void Migrate(ISqlDatabase db, int target)
    {
        // The bootstrap commits in its own transaction before any migration runs, so the version
        // row survives even if the first migration then fails. On a database that is already
        // versioned it changes nothing.
        using (var tx = db.Begin())
        {
            tx.Execute("CREATE TABLE IF NOT EXISTS schema_version (version INTEGER NOT NULL)");
            // Inserts the row only when the table is empty, so repeated calls keep exactly one
            // row. The read below takes row [0], and the UPDATE sets every row, so both depend on
            // there being one.
            if (tx.Query("SELECT version FROM schema_version").Count == 0)
                tx.Execute("INSERT INTO schema_version (version) VALUES (0)");
            tx.Commit();
        }

        // Each pass applies one migration in its own transaction and re-reads the version after
        // committing. If a statement in migration 5 throws, Commit is not reached and the version
        // update in the same transaction stays uncommitted, so the database stays recorded at 4
        // and the next call starts again at 5. The loop ends only by returning at the target or by
        // an exception.
        while (true)
        {
            // The using declaration disposes the transaction at the end of every pass, including
            // on return and on throw.
            using var tx = db.Begin();
            // Relies on the single, non-null version row created by the bootstrap. The value
            // counts applied scripts: v = 3 means indices 0 to 2 have run and index 3, migration
            // 4, comes next.
            var v = (int)tx.Query("SELECT version FROM schema_version")[0].Long(0)!.Value;
            // A stored version above the script count means the database holds migrations this
            // list lacks; for example, 9 against seven scripts throws. A version equal to the
            // count is not an error and falls through to the target check.
            if (v > Migrations.Length)
                throw new InvalidOperationException($"the plugin's database is at version {v}, newer than this plugin ({Migrations.Length}): install "
                    + "the newer plugin again");
            // Returns as soon as the stored version reaches the target. A target below the stored
            // version, such as 3 on a version-5 database, undoes nothing and just returns. Calling
            // the internal overload with 3 on a fresh database leaves it at 3, and a later
            // Migrate(db) continues with 4 to 7.
            if (v >= target) return;
            // Migrations[v] is migration v + 1, because versions count from 0. Statement order
            // matters. Migration 2 creates ticks and then inserts the row with id 1, and CHECK (id
            // = 1) keeps it the only row. Migration 6 creates play_evidence before copying plays
            // into it; INSERT OR IGNORE keeps only the earliest play for each server_user and
            // session_id pair, even across accounts. It stores evidence_tick 0 for plays with an
            // action and NULL for the rest. Migration 7 turns every 'creating' playlist into
            // 'attempted'.
            foreach (var statement in Split(Migrations[v])) tx.Execute(statement);
            // The version bump shares the script's transaction, so a commit records both together;
            // after index 0 runs, the stored version becomes 1.
            tx.Execute("UPDATE schema_version SET version = $1", (long)(v + 1));
            // Committing before the next read means each pass acts on what is already durable
            // rather than on a local counter.
            tx.Commit();
        }
    }

    /// <summary>
    /// Splits on every ';' with no regard for quoting, so a script may hold ';' only between
    /// statements. Migration 7 therefore yields three statements: two ALTER TABLEs and one UPDATE.
    /// </summary>
    private static IEnumerable<string> Split(string script)
    {
        foreach (var part in script.Split(';'))
        {
            // Trimming removes the newlines and indentation around each statement. Pieces that are
            // left empty, such as the text after a script's final semicolon, are skipped, while a
            // script with no trailing semicolon, like migrations 6 and 7, still yields its last
            // statement.
            var t = part.Trim();
            if (t.Length > 0) yield return t;
        }
    }
}
