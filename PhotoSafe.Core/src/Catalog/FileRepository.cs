/*
 * Reads and writes rows of the Files table, opening a new connection from CatalogDb for every
 * call. A file enters through UpsertPending, keyed by phone path, size and modified time, and the
 * Mark methods later move it to Verified, Duplicate or Failed through one shared Update that also
 * bumps Attempts. Rerun logic reads back key sets, either finished rows or all rows, and
 * FindVerifiedByHash finds an earlier verified copy with the same content. Summary queries count
 * rows by status, or by day, media type and status. Enums are stored as their member names and
 * dates as text through CatalogFormat.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using PhotoSafe.Core.Dates;
using PhotoSafe.Core.Phone;
using PhotoSafe.Core.Ranges;

namespace PhotoSafe.Core.Catalog;

// Everything SQL about the Files table. No SQL comes out of this class - callers see record types.
// Data flows one way: the phone feeds rows in, the pipeline marks them verified/duplicate/failed.
public sealed class FileRepository
{
    private readonly CatalogDb _db;

    /// <summary>
    /// Map reads columns by ordinal in this order, so adding or moving a column here means changing
    /// Map's indexes to match.
    /// </summary>
    private const string SelectColumns =
        "Id, PhonePath, PhoneFolder, FileName, SizeBytes, PhoneModifiedUtc, MediaType, DateTaken, DateSource, " +
        "Sha256, DestRelPath, Status, Attempts, Error, VerifiedUtc";

    public FileRepository(CatalogDb db) => _db = db;

    // Adds a file if it is new. Existing rows are only touched again if they were left Pending or
    // Failed (i.e. it was interrupted before), so re-running never resurrects verified work.
    // Returns the row id either way.
    public long UpsertPending(PhoneFile file, MediaType mediaType, DateTime dateTaken, DateSource source)
    {
        using var connection = _db.Connect();
        // The transaction keeps the upsert and the id lookup together, so the id read back belongs
        // to the row this call just wrote or left alone.
        using var tx = connection.BeginTransaction();
        long id;

        using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = tx;
            // ON CONFLICT on the three key columns needs a unique constraint on them in SQLite.
            // Path, size and modified time are the key, so they are never rewritten. A Failed row
            // is reset to Pending with Error cleared, but Attempts, Sha256, DestRelPath and
            // VerifiedUtc keep their old values.
            cmd.CommandText = """
                INSERT INTO Files (PhonePath, PhoneFolder, FileName, SizeBytes, PhoneModifiedUtc, MediaType, DateTaken, DateSource, Status)
                VALUES ($path, $folder, $name, $size, $mod, $type, $taken, $source, 'Pending')
                ON CONFLICT (PhonePath, SizeBytes, PhoneModifiedUtc) DO UPDATE SET
                    PhoneFolder = excluded.PhoneFolder,
                    FileName = excluded.FileName,
                    MediaType = excluded.MediaType,
                    DateTaken = excluded.DateTaken,
                    DateSource = excluded.DateSource,
                    Status = 'Pending',
                    Error = NULL
                WHERE Files.Status IN ('Pending', 'Failed');
                """;
            cmd.Parameters.AddWithValue("$path", file.PhonePath);
            cmd.Parameters.AddWithValue("$folder", file.Folder);
            cmd.Parameters.AddWithValue("$name", file.FileName);
            cmd.Parameters.AddWithValue("$size", file.SizeBytes);
            cmd.Parameters.AddWithValue("$mod", file.ModifiedUtcKey);
            cmd.Parameters.AddWithValue("$type", mediaType.ToString());
            cmd.Parameters.AddWithValue("$taken", CatalogFormat.ToText(dateTaken));
            cmd.Parameters.AddWithValue("$source", source.ToString());
            cmd.ExecuteNonQuery();
        }

        using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = tx;
            // Looking the row up by key returns its id in all three cases: inserted, updated, or
            // skipped by the WHERE clause on Verified or Duplicate rows.
            cmd.CommandText = "SELECT Id FROM Files WHERE PhonePath = $path AND SizeBytes = $size AND PhoneModifiedUtc = $mod;";
            cmd.Parameters.AddWithValue("$path", file.PhonePath);
            cmd.Parameters.AddWithValue("$size", file.SizeBytes);
            cmd.Parameters.AddWithValue("$mod", file.ModifiedUtcKey);
            id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        tx.Commit();
        return id;
    }

    public FileRecord? Get(long id)
    {
        using var connection = _db.Connect();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = $"SELECT {SelectColumns} FROM Files WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        using var reader = cmd.ExecuteReader();
        // Returns null when no row has this id.
        return reader.Read() ? Map(reader) : null;
    }

    // Looks a file up by its source key (path + size + modified time).
    public FileRecord? FindByKey(FileKey key)
    {
        using var connection = _db.Connect();
        using var cmd = connection.CreateCommand();
        // These are the same columns as the upsert's conflict target, so at most one row can
        // match.
        cmd.CommandText = $"SELECT {SelectColumns} FROM Files WHERE PhonePath = $path AND SizeBytes = $size AND PhoneModifiedUtc = $mod;";
        cmd.Parameters.AddWithValue("$path", key.PhonePath);
        cmd.Parameters.AddWithValue("$size", key.SizeBytes);
        cmd.Parameters.AddWithValue("$mod", key.ModifiedUtc);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    public FileRecord? FindVerifiedByHash(string sha256)
    {
        using var connection = _db.Connect();
        using var cmd = connection.CreateCommand();
        // Only Verified rows are searched, so Duplicate, Failed or Pending rows with the same hash
        // are ignored. When several rows match, ORDER BY Id returns the one catalogued first.
        cmd.CommandText = $"SELECT {SelectColumns} FROM Files WHERE Sha256 = $hash AND Status = 'Verified' ORDER BY Id LIMIT 1;";
        cmd.Parameters.AddWithValue("$hash", sha256);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    // Files we are finished with (Verified or Duplicate).
    public HashSet<FileKey> GetDoneKeys()
    {
        var set = new HashSet<FileKey>();
        using var connection = _db.Connect();
        using var cmd = connection.CreateCommand();
        // Pending and Failed rows are left out, so their keys are missing from this set and they
        // still look unfinished to a caller.
        cmd.CommandText = "SELECT PhonePath, SizeBytes, PhoneModifiedUtc FROM Files WHERE Status IN ('Verified', 'Duplicate');";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            set.Add(new FileKey(reader.GetString(0), reader.GetInt64(1), reader.GetString(2)));
        return set;
    }

    public HashSet<FileKey> GetAllKeys()
    {
        var set = new HashSet<FileKey>();
        using var connection = _db.Connect();
        using var cmd = connection.CreateCommand();
        // Every row is included whatever its status, so a key here only means the file has been
        // catalogued, not that it was copied.
        cmd.CommandText = "SELECT PhonePath, SizeBytes, PhoneModifiedUtc FROM Files;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            set.Add(new FileKey(reader.GetString(0), reader.GetInt64(1), reader.GetString(2)));
        return set;
    }

    public List<DaySummary> GetDaySummaries()
    {
        var list = new List<DaySummary>();
        using var connection = _db.Connect();
        using var cmd = connection.CreateCommand();
        // Rows are grouped by the first ten characters of DateTaken, taken as the day, then by
        // media type and status. Each group becomes one DaySummary, so a single day can yield up
        // to 2 × 4 = 8 entries. CatalogFormat.ParseDate must accept that ten-character prefix.
        cmd.CommandText = """
            SELECT substr(DateTaken, 1, 10), MediaType, Status, COUNT(*), COALESCE(SUM(SizeBytes), 0)
            FROM Files GROUP BY 1, 2, 3;
            """;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new DaySummary(
                CatalogFormat.ParseDate(reader.GetString(0)),
                Enum.Parse<MediaType>(reader.GetString(1)),
                Enum.Parse<FileStatus>(reader.GetString(2)),
                reader.GetInt32(3),
                reader.GetInt64(4)));
        }
        return list;
    }

    /// <summary>
    /// Every Mark method goes through Update, so each outcome, success or failure, adds one to
    /// Attempts.
    /// </summary>
    public void MarkVerified(long id, string sha256, string destRelPath, DateTime verifiedUtc) =>
        Update(id, "Verified", sha256, destRelPath, verifiedUtc, error: null);

    public void MarkDuplicate(long id, string sha256, string destRelPath, DateTime verifiedUtc) =>
        Update(id, "Duplicate", sha256, destRelPath, verifiedUtc, error: null);

    /// <summary>
    /// Null hash and destination keep any earlier values through COALESCE in Update, while
    /// VerifiedUtc is overwritten with NULL.
    /// </summary>
    public void MarkFailed(long id, string error) =>
        Update(id, "Failed", sha256: null, destRelPath: null, verifiedUtc: null, error: error);

    public Dictionary<FileStatus, int> CountByStatus()
    {
        // Every status starts at zero so that statuses with no rows still appear. With five
        // Verified rows and nothing else, the result is Pending 0, Verified 5, Failed 0, Duplicate
        // 0.
        var counts = Enum.GetValues<FileStatus>().ToDictionary(s => s, _ => 0);
        using var connection = _db.Connect();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT Status, COUNT(*) FROM Files GROUP BY Status;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            counts[Enum.Parse<FileStatus>(reader.GetString(0))] = reader.GetInt32(1);
        return counts;
    }

    private void Update(long id, string status, string? sha256, string? destRelPath, DateTime? verifiedUtc, string? error)
    {
        using var connection = _db.Connect();
        using var cmd = connection.CreateCommand();
        // COALESCE means a null hash or destination keeps the stored value, but VerifiedUtc and
        // Error are assigned directly, so null clears them. For example, a row holding hash H with
        // one attempt, then marked Failed, keeps H and its DestRelPath, loses VerifiedUtc, gets
        // the error text, and has Attempts 2.
        cmd.CommandText = """
            UPDATE Files SET
                Status = $status,
                Sha256 = COALESCE($hash, Sha256),
                DestRelPath = COALESCE($dest, DestRelPath),
                VerifiedUtc = $verified,
                Error = $error,
                Attempts = Attempts + 1
            WHERE Id = $id;
            """;
        cmd.Parameters.AddWithValue("$status", status);
        // SQL NULL is passed as DBNull.Value, and the cast to object lets ?? combine a string with
        // DBNull.
        cmd.Parameters.AddWithValue("$hash", sha256 ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$dest", destRelPath ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$verified", verifiedUtc is null ? DBNull.Value : CatalogFormat.ToText(verifiedUtc.Value));
        cmd.Parameters.AddWithValue("$error", error ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$id", id);
        // Exactly one row must change. A count of zero means the id does not exist, and that is
        // raised as CatalogException instead of passing silently.
        if (cmd.ExecuteNonQuery() != 1)
            throw new CatalogException($"No catalog row with Id {id}.");
    }

    /// <summary>
    /// Columns 9, 10, 13 and 14 are checked with IsDBNull. All other columns are read directly, so
    /// they are expected to hold values.
    /// </summary>
    private static FileRecord Map(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0),
        PhonePath = r.GetString(1),
        PhoneFolder = r.GetString(2),
        FileName = r.GetString(3),
        SizeBytes = r.GetInt64(4),
        PhoneModifiedUtc = r.GetString(5),
        MediaType = Enum.Parse<MediaType>(r.GetString(6)),
        DateTaken = CatalogFormat.ParseDateTime(r.GetString(7)),
        DateSource = Enum.Parse<DateSource>(r.GetString(8)),
        Sha256 = r.IsDBNull(9) ? null : r.GetString(9),
        DestRelPath = r.IsDBNull(10) ? null : r.GetString(10),
        Status = Enum.Parse<FileStatus>(r.GetString(11)),
        Attempts = r.GetInt32(12),
        Error = r.IsDBNull(13) ? null : r.GetString(13),
        VerifiedUtc = r.IsDBNull(14) ? null : CatalogFormat.ParseDateTime(r.GetString(14)),
    };
}
