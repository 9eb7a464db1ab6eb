/*
 * Records a file that failed both tries, so the catalog lists it as Failed and the next run
 * copies it again. The file may never have been read, so it is dated from its name or modified
 * time.
 */
using PhotoSafe.Core.Dates;

namespace PhotoSafe.Core.Copy;

public sealed partial class CopyEngine
{
    private void MarkFailed(ScannedFile sf, string error)
    {
        var taken = DateTakenReader.FromNameOrModified(sf.File.FileName, sf.File.ModifiedUtc);
        var id = _repo.UpsertPending(sf.File, sf.MediaType, taken.LocalDateTime, taken.Source);
        _repo.MarkFailed(id, error);
    }
}
