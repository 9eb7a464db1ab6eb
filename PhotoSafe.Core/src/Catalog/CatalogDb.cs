/*
 * The SQLite catalog file kept in the SSD folder. Open creates the file and its two tables when
 * they are missing: Files, one row per phone file (FileRepository), and CleanupRanges, the Step 3
 * checklist (CleanupRepository). Every caller opens its own connection through Connect.
 */
using Microsoft.Data.Sqlite;

namespace PhotoSafe.Core.Catalog;

public sealed class CatalogDb
{
    public const string FileName = "photosafe-catalog.db";

    private const string Schema = """
        CREATE TABLE IF NOT EXISTS Files (
            Id INTEGER PRIMARY KEY,
            PhonePath TEXT NOT NULL,
            PhoneFolder TEXT NOT NULL,
            FileName TEXT NOT NULL,
            SizeBytes INTEGER NOT NULL,
            PhoneModifiedUtc TEXT NOT NULL,
            MediaType TEXT NOT NULL,
            DateTaken TEXT NOT NULL,
            DateSource TEXT NOT NULL,
            Sha256 TEXT,
            DestRelPath TEXT,
            Status TEXT NOT NULL,
            Attempts INTEGER NOT NULL DEFAULT 0,
            Error TEXT,
            VerifiedUtc TEXT,
            UNIQUE (PhonePath, SizeBytes, PhoneModifiedUtc));
        CREATE TABLE IF NOT EXISTS CleanupRanges (
            Id INTEGER PRIMARY KEY,
            FromDate TEXT NOT NULL,
            ToDate TEXT NOT NULL,
            OnSsdCount INTEGER NOT NULL,
            GoogleCount INTEGER,
            DeletedOn TEXT,
            UNIQUE (FromDate, ToDate));
        """;

    private CatalogDb(string ssdFolder)
    {
        SsdFolder = Path.GetFullPath(ssdFolder);
        DbPath = Path.Combine(SsdFolder, FileName);
    }

    public string SsdFolder { get; }
    public string DbPath { get; }

    /// <summary>Opens the catalog in an existing folder, creating the file and tables if needed.</summary>
    public static CatalogDb Open(string ssdFolder)
    {
        var db = new CatalogDb(ssdFolder);
        db.EnsureReady();
        return db;
    }

    public SqliteConnection Connect()
    {
        // Pooling is off so no handle keeps the file on the SSD open after a call.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DbPath, Pooling = false }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>Recreates the file and tables when they were removed; throws when the SSD has gone.</summary>
    public void EnsureReady()
    {
        using var connection = Connect();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = Schema;
        cmd.ExecuteNonQuery();
    }
}
