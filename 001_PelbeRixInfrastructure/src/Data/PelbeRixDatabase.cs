/*
 * Creates and maintains the local SQLite database. The constructor makes sure the folder exists
 * and then runs Initialize, which builds the schema, adds late columns to service_records, seeds
 * USB modes and sample rows on first run, and refreshes the device catalog. Other code reaches the
 * data only through Open, which hands back a freshly opened connection on each call. All setup
 * happens inside the constructor, so a constructed instance points at a file that already has
 * every table.
 */
using Microsoft.Data.Sqlite;
using PelbeRix.Core.Detection;

namespace PelbeRix.Infrastructure.Data;

public sealed class PelbeRixDatabase
{
    /// <summary>
    /// The default location is PelbeRix\pelberix.db under the user's roaming application data folder.
    /// </summary>
    public PelbeRixDatabase() : this(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelbeRix", "pelberix.db")) { }

    /// <summary>
    /// Path may be a bare file name. GetDirectoryName then returns an empty string, no folder is
    /// created, and the file is resolved against the current working directory.
    /// </summary>
    public PelbeRixDatabase(string path)
    {
        Path = path;
        var directory = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        // Runs after Path is assigned because Open builds its connection string from Path.
        Initialize();
    }

    public string Path { get; }

    /// <summary>
    /// Each call creates and opens a new connection that the caller owns and must dispose.
    /// ReadWriteCreate makes SQLite create the file if it is missing. Cache=Shared lets connections
    /// in this process share one cache.
    /// </summary>
    public SqliteConnection Open()
    {
        var connection = new SqliteConnection($"Data Source={Path};Mode=ReadWriteCreate;Cache=Shared");
        connection.Open();
        return connection;
    }

    private void Initialize()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // WAL journal mode is stored in the database file, so it persists for later connections.
        // Every CREATE uses IF NOT EXISTS, so rerunning on an existing file leaves its tables and
        // data in place.
        command.CommandText = """
        PRAGMA journal_mode=WAL;
        CREATE TABLE IF NOT EXISTS usb_modes (
            id INTEGER PRIMARY KEY,
            vid TEXT NOT NULL,
            pid TEXT NOT NULL,
            boot_mode TEXT NOT NULL,
            chipset TEXT,
            label TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS devices (
            id INTEGER PRIMARY KEY,
            brand TEXT NOT NULL,
            model TEXT NOT NULL,
            codename TEXT,
            soc TEXT,
            protocol TEXT,
            firmware_format TEXT
        );
        CREATE TABLE IF NOT EXISTS service_profiles (
            id INTEGER PRIMARY KEY,
            device_id INTEGER,
            operation TEXT NOT NULL,
            required_mode TEXT,
            risk_level TEXT NOT NULL,
            backup_required INTEGER NOT NULL,
            official_method TEXT,
            FOREIGN KEY(device_id) REFERENCES devices(id)
        );
        CREATE TABLE IF NOT EXISTS service_jobs (
            id INTEGER PRIMARY KEY,
            number TEXT NOT NULL,
            device_summary TEXT,
            operation TEXT NOT NULL,
            status TEXT NOT NULL,
            started_at TEXT NOT NULL,
            finished_at TEXT,
            mode TEXT,
            protocol TEXT,
            error_code TEXT,
            message_key TEXT,
            duration_ms INTEGER
        );
        CREATE TABLE IF NOT EXISTS service_job_events (
            id INTEGER PRIMARY KEY,
            job_id INTEGER NOT NULL,
            at TEXT NOT NULL,
            stage TEXT NOT NULL,
            message TEXT NOT NULL,
            detail TEXT,
            FOREIGN KEY(job_id) REFERENCES service_jobs(id)
        );
        CREATE TABLE IF NOT EXISTS service_records (
            id INTEGER PRIMARY KEY,
            customer_name TEXT NOT NULL,
            model TEXT,
            imei TEXT,
            serial TEXT,
            operation TEXT NOT NULL,
            notes TEXT,
            created_at TEXT NOT NULL,
            status TEXT,
            part_name TEXT,
            photo_path TEXT
        );
        """;
        command.ExecuteNonQuery();
        // A database made before status, part_name and photo_path existed gets those columns here.
        // On a fresh file CREATE TABLE has already made them, and EnsureColumn ignores the
        // resulting error.
        EnsureColumn(connection, "service_records", "status", "TEXT");
        EnsureColumn(connection, "service_records", "part_name", "TEXT");
        EnsureColumn(connection, "service_records", "photo_path", "TEXT");
        // Seed must run before EnsureCatalog, which then deletes the Generic devices and their
        // profiles that Seed inserts.
        Seed(connection);
        EnsureCatalog(connection);
    }

    /// <summary>
    /// First-run data, guarded only by usb_modes being empty. If usb_modes has any row nothing here
    /// runs, even when devices or service_profiles are empty. All inserts share one transaction, so
    /// a failure part way leaves none of the seed rows.
    /// </summary>
    private static void Seed(SqliteConnection connection)
    {
        using var count = connection.CreateCommand();
        count.CommandText = "SELECT COUNT(*) FROM usb_modes";
        if (Convert.ToInt64(count.ExecuteScalar()) > 0) return;

        using var transaction = connection.BeginTransaction();
        foreach (var seed in ModeClassifier.KnownModes)
        {
            using var mode = connection.CreateCommand();
            mode.Transaction = transaction;
            mode.CommandText = """
            INSERT INTO usb_modes (vid, pid, boot_mode, chipset, label)
            VALUES ($vid, $pid, $mode, $chipset, $label)
            """;
            mode.Parameters.AddWithValue("$vid", seed.Vid);
            mode.Parameters.AddWithValue("$pid", seed.Pid);
            // Stores the enum member name as text rather than its numeric value.
            mode.Parameters.AddWithValue("$mode", seed.Mode.ToString());
            mode.Parameters.AddWithValue("$chipset", (object?)seed.Chipset ?? DBNull.Value);
            mode.Parameters.AddWithValue("$label", seed.Label);
            mode.ExecuteNonQuery();
        }

        using var devices = connection.CreateCommand();
        devices.Transaction = transaction;
        devices.CommandText = """
        INSERT INTO devices (brand, model, codename, soc, protocol, firmware_format) VALUES
        ('Xiaomi', 'Generic MTK', NULL, 'MediaTek', 'brom', 'scatter'),
        ('Xiaomi', 'Generic Qualcomm', NULL, 'Qualcomm', 'fastboot', 'payload'),
        ('Samsung', 'Generic Exynos', NULL, 'Exynos', 'download', 'odin'),
        ('Transsion', 'Generic MTK', NULL, 'MediaTek', 'brom', 'scatter');
        """;
        devices.ExecuteNonQuery();

        using var profiles = connection.CreateCommand();
        profiles.Transaction = transaction;
        // device_id 1 to 4 refer to the four devices inserted just above. They get those ids only
        // when devices was empty, because INTEGER PRIMARY KEY then assigns 1, 2, 3, 4 in insert
        // order.
        profiles.CommandText = """
        INSERT INTO service_profiles (device_id, operation, required_mode, risk_level, backup_required, official_method) VALUES
        (1, 'read-info', 'adb', 'low', 0, 'adb-getprop'),
        (2, 'read-info', 'adb', 'low', 0, 'adb-getprop'),
        (3, 'read-info', 'adb', 'low', 0, 'adb-getprop'),
        (4, 'read-info', 'adb', 'low', 0, 'adb-getprop'),
        (1, 'firmware-analyze', 'file', 'low', 0, 'local-package'),
        (3, 'firmware-analyze', 'file', 'low', 0, 'local-package');
        """;
        profiles.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>
    /// Removes every device whose model starts with Generic, together with its profiles. LIKE is
    /// case-insensitive for ASCII in SQLite, so a model starting with "generic" is removed too. It
    /// then upserts the built-in PublicModels.All rows and any rows read from models.csv beside the
    /// database file. Profiles are deleted first so none is left pointing at a removed device id.
    /// </summary>
    private void EnsureCatalog(SqliteConnection connection)
    {
        using (var removeSyntheticProfiles = connection.CreateCommand())
        {
            removeSyntheticProfiles.CommandText = "DELETE FROM service_profiles\nWHERE device_id IN (SELECT id FROM devices WHERE model LIKE 'Generic%')";
            removeSyntheticProfiles.ExecuteNonQuery();
        }
        using (var removeSyntheticDevices = connection.CreateCommand())
        {
            removeSyntheticDevices.CommandText = "DELETE FROM devices WHERE model LIKE 'Generic%'";
            removeSyntheticDevices.ExecuteNonQuery();
        }
        foreach (var row in PublicModels.All)
        {
            Upsert(connection, row);
        }

        var directory = System.IO.Path.GetDirectoryName(Path);
        if (!string.IsNullOrEmpty(directory))
        {
            // CSV rows are applied after the built-in ones, so for a model present in both, the
            // CSV values win.
            foreach (var row in PublicModels.ReadCsv(System.IO.Path.Combine(directory, "models.csv")))
            {
                Upsert(connection, row);
            }
        }
    }

    /// <summary>
    /// Model is the matching key. Example: for a row with model X and no existing X, the insert
    /// adds it and the update then rewrites the same values. If X exists, the insert is skipped and
    /// the update overwrites brand, codename, soc, protocol and format on every row named X.
    /// </summary>
    private static void Upsert(SqliteConnection connection, CatalogRow row)
    {
        using (var create = connection.CreateCommand())
        {
            create.CommandText = """
            INSERT INTO devices (brand, model, codename, soc, protocol, firmware_format)
            SELECT $brand, $model, $codename, $soc, $protocol, $format
            WHERE NOT EXISTS (SELECT 1 FROM devices WHERE model = $model)
            """;
            create.Parameters.AddWithValue("$brand", row.Brand);
            create.Parameters.AddWithValue("$model", row.Model);
            create.Parameters.AddWithValue("$codename", (object?)row.Codename ?? DBNull.Value);
            create.Parameters.AddWithValue("$soc", row.Soc);
            create.Parameters.AddWithValue("$protocol", row.Protocol);
            create.Parameters.AddWithValue("$format", row.Format);
            create.ExecuteNonQuery();
        }

        using var update = connection.CreateCommand();
        update.CommandText = """
        UPDATE devices
        SET brand = $brand, codename = $codename, soc = $soc, protocol = $protocol, firmware_format = $format
        WHERE model = $model
        """;
        update.Parameters.AddWithValue("$brand", row.Brand);
        update.Parameters.AddWithValue("$model", row.Model);
        update.Parameters.AddWithValue("$codename", (object?)row.Codename ?? DBNull.Value);
        update.Parameters.AddWithValue("$soc", row.Soc);
        update.Parameters.AddWithValue("$protocol", row.Protocol);
        update.Parameters.AddWithValue("$format", row.Format);
        update.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds a column and swallows any SqliteException, which covers the duplicate-column error when
    /// the column already exists. The table, column and type are spliced into the SQL text, and the
    /// shown callers pass fixed literals.
    /// </summary>
    private static void EnsureColumn(SqliteConnection connection, string table, string column, string type)
    {
        using var command = connection.CreateCommand();
        command.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {type}";
        try { command.ExecuteNonQuery(); } catch (SqliteException) { }
    }
}
