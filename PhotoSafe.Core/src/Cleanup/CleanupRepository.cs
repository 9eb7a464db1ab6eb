/*
 * Reads and writes the CleanupRanges table: the date ranges saved in Step 2 for deleting by hand
 * in Google Photos, with the count Google Photos showed and the day the range was deleted.
 */
using PhotoSafe.Core.Catalog;

namespace PhotoSafe.Core.Cleanup;

public sealed record CleanupRecord(long Id, DateOnly FromDate, DateOnly ToDate, int OnSsdCount, int? GoogleCount, DateOnly? DeletedOn);

public sealed class CleanupRepository(CatalogDb db)
{
    /// <summary>Adds the range, or refreshes the SSD count of a saved range not yet deleted.</summary>
    public void UpsertRange(DateOnly from, DateOnly to, int onSsdCount) => Execute("""
        INSERT INTO CleanupRanges (FromDate, ToDate, OnSsdCount) VALUES ($from, $to, $count)
        ON CONFLICT (FromDate, ToDate) DO UPDATE SET OnSsdCount = excluded.OnSsdCount
        WHERE CleanupRanges.DeletedOn IS NULL;
        """, ("$from", CatalogFormat.ToText(from)), ("$to", CatalogFormat.ToText(to)), ("$count", onSsdCount));

    public void SetGoogleCount(long id, int? googleCount) =>
        Execute("UPDATE CleanupRanges SET GoogleCount = $count WHERE Id = $id;", ("$count", googleCount), ("$id", id));

    public void MarkDeleted(long id, DateOnly deletedOn) =>
        Execute("UPDATE CleanupRanges SET DeletedOn = $on WHERE Id = $id;", ("$on", CatalogFormat.ToText(deletedOn)), ("$id", id));

    public void Remove(long id) => Execute("DELETE FROM CleanupRanges WHERE Id = $id;", ("$id", id));

    /// <summary>Oldest range first.</summary>
    public List<CleanupRecord> List()
    {
        var list = new List<CleanupRecord>();
        using var connection = db.Connect();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT Id, FromDate, ToDate, OnSsdCount, GoogleCount, DeletedOn FROM CleanupRanges ORDER BY FromDate, ToDate;";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new CleanupRecord(r.GetInt64(0), CatalogFormat.ParseDate(r.GetString(1)), CatalogFormat.ParseDate(r.GetString(2)),
                r.GetInt32(3), r.IsDBNull(4) ? null : r.GetInt32(4), r.IsDBNull(5) ? null : CatalogFormat.ParseDate(r.GetString(5))));
        return list;
    }

    private void Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        using var connection = db.Connect();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }
}
