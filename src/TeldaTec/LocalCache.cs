/*
 * Manages the local SQLite database that caches lessons, their files and download progress per
 * owner, alongside key/value sync state and settings. The connection string is fixed once in the
 * constructor, and each caller opens its own connection through OpenConnection, which turns on
 * foreign-key checks. EnsureCreated prepares the folders, drops an outdated or partial set of
 * owner-scoped tables, then applies the schema and stamps the version.
 */
using Microsoft.Data.Sqlite;

namespace TeldaTec;

/// <summary>
/// SQLite cache: schema creation and migration. It holds lessons, lesson files,
/// download states, sync state and settings.
/// </summary>
public sealed class LocalCache
{
    public const long SchemaVersion = 5; // lesson, file and download rows are namespaced by owner_user_id

    // owner_user_id is required on every lesson, file and download row so two
    // students on the same Windows user never see each other's lessons.
    private const string Schema = """
CREATE TABLE IF NOT EXISTS cached_lessons (
    lesson_id        TEXT NOT NULL,
    owner_user_id    TEXT NOT NULL,
    title            TEXT NOT NULL,
    grade            INTEGER,
    subject          TEXT,
    current_version  INTEGER,
    signature        TEXT,
    updated_at_utc   TEXT,
    cached_at_utc    TEXT,
    PRIMARY KEY (owner_user_id, lesson_id)
);
CREATE TABLE IF NOT EXISTS cached_lesson_files (
    file_id            TEXT NOT NULL,
    owner_user_id      TEXT NOT NULL,
    lesson_id          TEXT NOT NULL,
    file_type          TEXT,
    original_file_name TEXT,
    extension          TEXT,
    content_type       TEXT,
    blob_path          TEXT NOT NULL,
    size_bytes         INTEGER,
    sha256             TEXT,
    PRIMARY KEY (owner_user_id, file_id),
    FOREIGN KEY (owner_user_id, lesson_id) REFERENCES cached_lessons (owner_user_id, lesson_id)
);
CREATE TABLE IF NOT EXISTS download_states (
    file_id        TEXT NOT NULL,
    owner_user_id  TEXT NOT NULL,
    status         TEXT NOT NULL,
    bytes_done     INTEGER,
    bytes_total    INTEGER,
    updated_at_utc TEXT,
    PRIMARY KEY (owner_user_id, file_id)
);
CREATE TABLE IF NOT EXISTS sync_state  (key TEXT PRIMARY KEY, value TEXT);
CREATE TABLE IF NOT EXISTS app_settings (key TEXT PRIMARY KEY, value TEXT);
""";

    private readonly string _connectionString;

    /// <summary>
    /// A null argument falls back to LocalPaths.DatabaseFile.
    /// </summary>
    public LocalCache(string? databaseFile = null)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databaseFile ?? LocalPaths.DatabaseFile
        };
        _connectionString = builder.ToString();
    }

    public SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        // SQLite leaves foreign-key enforcement off by default and keeps the setting per
        // connection, so it is set here for every new connection. Without it, the reference from
        // cached_lesson_files to cached_lessons is not checked.
        Exec(connection, "PRAGMA foreign_keys = ON;");
        return connection;
    }

    /// <summary>Create tables if missing (idempotent, safe on an existing DB).</summary>
    public bool EnsureCreated()
    {
        LocalPaths.EnsureCreated();
        using var connection = OpenConnection();
        // An older layout whose tables lack owner_user_id is dropped and rebuilt
        // with the owner_user_id-keyed one. sync_state and app_settings are kept.
        var hadTables = TableExists(connection, "cached_lessons")
            | TableExists(connection, "cached_lesson_files")
            | TableExists(connection, "download_states");
        var hasNewShape = TableExists(connection, "cached_lessons")
            && TableExists(connection, "cached_lesson_files")
            && TableExists(connection, "download_states")
            && HasColumn(connection, "cached_lessons", "owner_user_id")
            && HasColumn(connection, "cached_lesson_files", "owner_user_id")
            && HasColumn(connection, "download_states", "owner_user_id");
        // hadTables is true if any of the three owner-scoped tables exists, while hasNewShape
        // needs all three and an owner_user_id column in each. Example: if only cached_lessons
        // exists, with owner_user_id, the values are true and false, so all three tables are
        // rebuilt. An empty database gives false and false, so nothing is dropped.
        var rebuilt = hadTables && !hasNewShape;
        if (rebuilt)
        {
            // The file table is dropped before the lesson table it references, so no child rows
            // point at cached_lessons while foreign keys are on. All cached lesson, file and
            // download rows are lost.
            Exec(connection, "DROP TABLE IF EXISTS cached_lesson_files; DROP TABLE IF EXISTS cached_lessons; DROP TABLE IF EXISTS download_states;");
        }
        // Tables that already exist are left as they are by IF NOT EXISTS.
        Exec(connection, Schema);
        Exec(connection, $"PRAGMA user_version = {SchemaVersion};");
        return rebuilt;
    }

    private static void Exec(SqliteConnection connection, string sql)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private static bool TableExists(SqliteConnection connection, string table)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $table LIMIT 1;";
        cmd.Parameters.AddWithValue("$table", table);
        // ExecuteScalar yields null when no row matches.
        return cmd.ExecuteScalar() is not null;
    }

    private static bool HasColumn(SqliteConnection connection, string table, string column)
    {
        using var cmd = connection.CreateCommand();
        // Column 1 of each table_info row holds the column name, and the comparison ignores case.
        cmd.CommandText = "PRAGMA table_info(" + table + ");";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}
