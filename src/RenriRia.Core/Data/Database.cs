using System.IO;
using Microsoft.Data.Sqlite;

namespace RenriRia.Core.Data;

/// <summary>
/// Owns the application's own database file. Hands out short-lived
/// <see cref="SqliteConnection"/>s — Microsoft.Data.Sqlite connections aren't safe to share, so every caller
/// opens, uses and disposes its own. WAL + a busy timeout keep concurrent callers from
/// tripping over each other.
/// </summary>
public sealed class Database
{
    /// <summary>
    /// Every statement uses IF NOT EXISTS, so rerunning the script against an existing file changes
    /// nothing; that also means a column added to a CREATE TABLE here never reaches a file where
    /// the table already exists. The two partial unique indexes on inbound_messages split rows by
    /// whether provider_message_id is NULL, so each row is checked against exactly one of them.
    /// </summary>
    private const string SchemaSql = """
        CREATE TABLE IF NOT EXISTS settings (
            setting_key   TEXT PRIMARY KEY,
            setting_value TEXT
        );

        CREATE TABLE IF NOT EXISTS sms_log (
            id                  INTEGER PRIMARY KEY AUTOINCREMENT,
            booking_id          INTEGER,
            campaign_id         INTEGER,
            to_number           TEXT NOT NULL,
            body                TEXT NOT NULL,
            status              TEXT NOT NULL DEFAULT 'queued',
            provider_message_id TEXT,
            error               TEXT,
            created_at          TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS ix_sms_log_campaign ON sms_log(campaign_id);
        CREATE INDEX IF NOT EXISTS ix_sms_log_created  ON sms_log(created_at);

        CREATE TABLE IF NOT EXISTS sms_campaigns (
            id              INTEGER PRIMARY KEY AUTOINCREMENT,
            created_by      INTEGER,
            item_code       TEXT NOT NULL,
            date_from       TEXT NOT NULL,
            date_to         TEXT NOT NULL,
            message         TEXT NOT NULL,
            recipient_count INTEGER NOT NULL DEFAULT 0,
            sent_count      INTEGER NOT NULL DEFAULT 0,
            dry_run_count   INTEGER NOT NULL DEFAULT 0,
            failed_count    INTEGER NOT NULL DEFAULT 0,
            created_at      TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS ix_campaign_created ON sms_campaigns(created_at);

        CREATE TABLE IF NOT EXISTS sms_opt_outs (
            number     TEXT PRIMARY KEY,
            reason     TEXT,
            created_at TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS inbound_messages (
            id                  INTEGER PRIMARY KEY AUTOINCREMENT,
            from_number         TEXT NOT NULL,
            body                TEXT NOT NULL,
            provider_message_id TEXT,
            received_at         TEXT NOT NULL,
            is_read             INTEGER NOT NULL DEFAULT 0,
            created_at          TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS ix_inbound_from ON inbound_messages(from_number);
        -- Atomic de-dup (so concurrent polls can't store a reply twice): a provider message id is
        -- unique when present; for id-less messages the (number, body, received_at) triple is unique.
        -- Partial indexes keep the two paths from colliding with each other.
        CREATE UNIQUE INDEX IF NOT EXISTS ux_inbound_pmid ON inbound_messages(provider_message_id) WHERE provider_message_id IS NOT NULL;
        CREATE UNIQUE INDEX IF NOT EXISTS ux_inbound_idless ON inbound_messages(from_number, body, received_at) WHERE provider_message_id IS NULL;

        CREATE TABLE IF NOT EXISTS contacts (
            number     TEXT PRIMARY KEY,
            name       TEXT NOT NULL,
            updated_at TEXT NOT NULL
        );
        """;

    /// <summary>
    /// Built once in the constructor and reused by every OpenConnection call.
    /// </summary>
    private readonly string _connectionString;

    public string Path { get; }

    public Database(string dbPath)
    {
        Path = dbPath;
        // The path is made absolute first so a bare name like "app.db" still yields a folder (the
        // current directory). A root path gives no folder name, which the empty check skips, and
        // CreateDirectory does nothing when the folder already exists.
        var directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(dbPath));
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // ReadWriteCreate lets the first open create the file when it is missing.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
        }.ToString();
    }

    /// <summary>Opens a connection with WAL + busy timeout applied. Caller disposes it.</summary>
    public SqliteConnection OpenConnection()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var pragma = conn.CreateCommand();
        // busy_timeout and foreign_keys are per-connection settings, so they are reapplied on
        // every open. busy_timeout=5000 makes a locked database wait up to five seconds before
        // failing. WAL mode is recorded in the file itself, so repeating it only confirms it.
        pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000; PRAGMA foreign_keys=ON;";
        pragma.ExecuteNonQuery();
        return conn;
    }

    /// <summary>Creates any missing tables. Idempotent — safe to run on every start against an existing file.</summary>
    public void Initialise()
    {
        // Goes through OpenConnection so the file is already in WAL mode before any table is
        // created; the multi-statement script runs in order within this one ExecuteNonQuery.
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = SchemaSql;
        cmd.ExecuteNonQuery();
    }
}
