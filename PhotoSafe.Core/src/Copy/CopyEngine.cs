/*
 * Backs up scanned phone files to the SSD one at a time on a worker thread, counting outcomes and
 * sending throttled progress reports. The catalog is checked first. A file it records as verified
 * or duplicate is skipped, or re-read and compared with the phone. Any other file is streamed into
 * a temp .partial file while it is hashed, then dated, checked against content already saved,
 * verified, and moved under a free name in a dated folder. A failing file gets a second try and is
 * then listed as failed, while cancellation or a disconnected phone ends the run early. Counters,
 * byte totals and speed samples live in one Session shared by every step.
 */
using System.IO;
using System.Security.Cryptography;
using PhotoSafe.Core.Catalog;
using PhotoSafe.Core.Dates;
using PhotoSafe.Core.Phone;

namespace PhotoSafe.Core.Copy;

// One problem with one file must not stop the whole copy: every file is attempted,
// problems are summarised at the end, and a problem that needs a person (phone
// disconnected) stops the run.

internal sealed class CopyVerificationException(string message) : Exception(message);

/// <summary>The phone stopped responding while a file was being copied.</summary>
internal sealed class PhoneDisconnectedException : Exception;

public sealed partial class CopyEngine(
    IPhoneSource phone,
    CatalogDb db,
    CopyOptions options,
    TimeProvider? clock = null,
    Func<string, Stream>? openForVerify = null)
{
    /// <summary>
    /// The same clock stamps catalog times, picks the folder when files are sorted by copy date,
    /// and paces progress reports.
    /// </summary>
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly FileRepository _repo = new(db);

    /// <summary>Folder under <see cref="CatalogDb.SsdFolder"/> holding files being copied.</summary>
    public const string TempFolderName = ".photosafe-temp";

    /// <summary>
    /// At most two tries per file; before the second try, the byte counter is rolled back to where
    /// the file started.
    /// </summary>
    private const int MaxAttempts = 2;
    /// <summary>
    /// Progress reports that are not forced and come within 250 ms of the previous one are dropped.
    /// </summary>
    private static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Speed is averaged over roughly the last 10 seconds of samples.
    /// </summary>
    private static readonly TimeSpan SpeedWindow = TimeSpan.FromSeconds(10);

    private string TempDir => Path.Combine(db.SsdFolder, TempFolderName);

    /// <summary>
    /// The sequence is materialised on the caller's thread, then the whole synchronous run moves to
    /// the thread pool. Passing CancellationToken.None lets the task always start, so cancellation
    /// shows up in CopyResult rather than as a cancelled task.
    /// </summary>
    public Task<CopyResult> RunAsync(
        IEnumerable<ScannedFile> files, PauseGate gate, IProgress<CopyProgress>? progress, CancellationToken ct)
    {
        var list = files.ToList();
        return Task.Run(() => Run(list, gate, progress, ct), CancellationToken.None);
    }

    private CopyResult Run(List<ScannedFile> files, PauseGate gate, IProgress<CopyProgress>? progress, CancellationToken ct)
    {
        // A leftover .partial is always an interrupted file.
        RemoveLeftoverPartials();

        // With skipping on, files the scan marked as already saved are taken out of the byte total
        // up front. For example, 10 GB in total with 4 GB already saved gives a BytesTotal of 6
        // GB.
        var skippable = options.SkipAlreadyOnSsd
            ? files.Where(f => f.AlreadyOnSsd).Sum(f => f.File.SizeBytes)
            : 0L;
        var s = new Session(_clock, progress, gate, files.Count) { BytesTotal = files.Sum(f => f.File.SizeBytes) - skippable };

        bool cancelled = false, disconnected = false;
        try
        {
            foreach (var sf in files)
            {
                // The pause is honoured before each file, and cancellation is checked after the
                // wait, so a cancel made during a pause stops the run there.
                WaitIfPaused(s, ct);
                ct.ThrowIfCancellationRequested();

                s.Index++;
                s.Current = sf.File.PhonePath;
                // Both reports are forced, so the new file name and the updated counters show up
                // even inside the 250 ms throttle.
                s.Report(force: true);
                HandleFile(sf, s, ct);
                s.Report(force: true);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { cancelled = true; }
        catch (PhoneDisconnectedException) { cancelled = true; disconnected = true; }

        return new CopyResult(s.Copied, s.Verified, s.AlreadyOnSsd, s.Failed, cancelled, s.Failures, disconnected);
    }

    private void HandleFile(ScannedFile sf, Session s, CancellationToken ct)
    {
        var file = sf.File;
        var key = new FileKey(file.PhonePath, file.SizeBytes, file.ModifiedUtcKey);
        var existing = _repo.FindByKey(key);

        // Trusted means the catalog already holds a hash for this exact path, size and modified
        // time.
        bool trusted = existing is { Status: FileStatus.Verified or FileStatus.Duplicate };
        if (trusted && options.SkipAlreadyOnSsd)
        {
            // The scan did not flag this file, so it was still counted in BytesTotal; removing it
            // keeps time left accurate.
            if (!sf.AlreadyOnSsd) s.BytesTotal -= file.SizeBytes; // was planned to be written
            s.AlreadyOnSsd++;
            return;
        }

        string? error = null;
        Outcome outcome = Outcome.Copied;
        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            // The attempt's bytes are undone on failure, so a retry does not push BytesDone past
            // BytesTotal.
            var bytesBefore = s.BytesDone;
            try
            {
                // A trusted file only gets here when skipping is off, so its bytes are re-read and
                // checked against the catalog hash rather than written again.
                outcome = trusted ? CompareWithCatalog(file, existing!, s, ct) : CopyOne(sf, s, ct);
                error = null;
                break;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation is not a per-file failure; it ends the run through Run's handler.
                throw;
            }
            catch (Exception ex)
            {
                s.BytesDone = bytesBefore;
                error = file.FileName + ": " + ex.Message;
            }
        }

        if (error != null)
        {
            // Only after both tries fail is the connection checked. A disconnect stops the run so
            // that every remaining file is not marked failed as well.
            if (!phone.IsConnected) throw new PhoneDisconnectedException();
            s.Failed++;
            s.Failures.Add(new CopyFailure(file.PhonePath, error));
            MarkFailed(sf, error);
            return;
        }

        switch (outcome)
        {
            // A newly written file passed VerifyPartial, so it counts as both copied and verified.
            case Outcome.Copied:
                s.Copied++;
                s.Verified++;
                break;
            case Outcome.AlreadyThere:
                s.AlreadyOnSsd++;
                break;
            // Nothing was written in this case, and there is no retry, because the comparison
            // returned a result instead of throwing.
            case Outcome.Mismatch:
                s.Failed++;
                s.Failures.Add(new CopyFailure(file.PhonePath,
                    file.FileName + ": the catalog says this file is already backed up, but the phone now " +
                    "holds different content. The backed-up copy was left unchanged."));
                break;
        }
    }

    private Outcome CopyOne(ScannedFile sf, Session s, CancellationToken ct)
    {
        var file = sf.File;

        // The temp folder sits under the same SSD folder as the destinations. The GUID name keeps
        // tries from colliding, and CreateNew throws if a name somehow already exists.
        Directory.CreateDirectory(TempDir);
        var partial = Path.Combine(TempDir, Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            // 1. Stream the phone file to the temp file, hashing as we go.
            string hash;
            long length;
            using (var source = phone.OpenRead(file))
            using (var fs = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                       bufferSize: 81920, FileOptions.SequentialScan))
            {
                (hash, length) = CopyAndHash(source, fs, s, ct);
                // Forces the written bytes out to the SSD before the file is dated, verified and
                // moved.
                fs.Flush(flushToDisk: true);
            }

            // Throwing here fails the attempt, so HandleFile tries once more.
            if (length != file.SizeBytes)
                throw new CopyVerificationException(
                    "The phone gave a different number of bytes than the file size it reported (is the file still being written?).");

            // 2. Work out when the photo was taken, from the local copy.
            DateTakenResult taken;
            using (var fs = File.OpenRead(partial))
                taken = DateTakenReader.Read(fs, file.FileName, file.ModifiedUtc);

            // The pending row's id is what each later Mark call updates.
            var id = _repo.UpsertPending(file, sf.MediaType, taken.LocalDateTime, taken.Source);

            // 3. Identical content already on the SSD is never written a second time.
            var existingCopy = _repo.FindVerifiedByHash(hash);
            // Identical content under another phone path is stored once; the new record is marked
            // duplicate and points at the first copy's relative path.
            if (existingCopy is not null)
            {
                TryDelete(partial);
                _repo.MarkDuplicate(id, hash, existingCopy.DestRelPath ?? string.Empty, UtcNow());
                return Outcome.AlreadyThere;
            }

            // 4. Pick a folder and a name that is free on the SSD right now.
            var folder = DestinationPathBuilder.RelativeFolder(options.OrganizeByDateTaken ? taken.LocalDateTime : _clock.GetLocalNow().DateTime);
            var destFolder = Path.Combine(db.SsdFolder, folder);
            Directory.CreateDirectory(destFolder);

            string destPath = string.Empty, relPath = string.Empty;
            // Suffixes are tried in order from 0 until a free name or a file with identical
            // content turns up.
            for (var n = 0; ; n++)
            {
                var candidate = DestinationPathBuilder.WithSuffix(file.FileName, n);
                destPath = Path.Combine(destFolder, candidate);
                relPath = Path.Combine(folder, candidate);

                if (!File.Exists(destPath)) break;

                // Another phone file with the same name (IMG_0001.JPG from another
                // camera) lives there. If the content is identical the file is already
                // safe; otherwise try the next suffix.
                using var existingFs = File.OpenRead(destPath);
                // HashStream is used here, so hashing the existing file adds nothing to progress
                // and does not wait on a pause.
                var (existingHash, _) = HashStream(existingFs, options.ChunkSize, ct);
                if (existingHash == hash)
                {
                    TryDelete(partial);
                    // Step 3 found no verified catalog record with this hash, so this record takes
                    // over the matching file already on disk as its verified copy.
                    _repo.MarkVerified(id, hash, relPath, UtcNow());
                    return Outcome.AlreadyThere;
                }
            }

            // 5. Verification.
            VerifyPartial(partial, hash, length, ct);

            // 6. Atomic move into place: a complete file appears under its final name,
            //    or nothing appears at all.
            File.Move(partial, destPath, overwrite: false);
            _repo.MarkVerified(id, hash, relPath, UtcNow());
            return Outcome.Copied;
        }
        finally
        {
            // Runs on every exit path. After a move or a duplicate the partial is already gone,
            // and File.Delete does not throw for a missing file.
            TryDelete(partial);
        }
    }

    /// <summary>
    /// The file is already in the catalog, so it will not be copied — but the phone may
    /// have shown a different file under the same path since then. Re-reading the bytes
    /// is the only way to know, and the cost is the same whether or not we decide to
    /// re-copy: we would need to read every byte to back it up.
    /// </summary>
    private Outcome CompareWithCatalog(PhoneFile file, FileRecord existing, Session s, CancellationToken ct)
    {
        using var source = phone.OpenRead(file);
        // With no target nothing is written, but BytesDone still grows. This matches BytesTotal,
        // which keeps these bytes when skipping is off.
        var (hash, length) = CopyAndHash(source, target: null, s, ct);
        // Both length and hash must match the catalog for the file to count as already there.
        return length == file.SizeBytes && hash == existing.Sha256 ? Outcome.AlreadyThere : Outcome.Mismatch;
    }

    private void VerifyPartial(string partial, string expectedHash, long expectedLength, CancellationToken ct)
    {
        if (options.VerifyEveryFile)
        {
            // The openForVerify hook, when given, replaces File.OpenRead for the read-back.
            using var fs = openForVerify?.Invoke(partial) ?? File.OpenRead(partial);
            var (hash, length) = HashStream(fs, options.ChunkSize, ct);
            if (length != expectedLength || hash != expectedHash)
                throw new CopyVerificationException(
                    "The copy on the SSD did not match the phone file (the checksums differ), " +
                    "so it was discarded.");
        }
        else if (new FileInfo(partial).Length != expectedLength)
        {
            throw new CopyVerificationException(
                "The copy on the SSD has a different size from the phone file, so it was discarded.");
        }
    }

    private (string Hash, long Length) CopyAndHash(Stream source, Stream? target, Session s, CancellationToken ct)
    {
        using var incremental = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[options.ChunkSize];
        long total = 0;

        while (true)
        {
            // Pause and cancel are checked before every chunk, so either takes effect within one
            // chunk (1 MiB by default).
            WaitIfPaused(s, ct);
            ct.ThrowIfCancellationRequested();

            var read = source.Read(buffer, 0, buffer.Length);
            if (read == 0) break;
            target?.Write(buffer, 0, read);
            incremental.AppendData(buffer, 0, read);
            total += read;
            s.BytesDone += read;
            s.Report(force: false);
        }

        // Lower-case hex, the same form HashStream returns, so the string comparisons with catalog
        // and on-disk hashes line up.
        return (Convert.ToHexStringLower(incremental.GetHashAndReset()), total);
    }

    private static (string Hash, long Length) HashStream(Stream stream, int chunkSize, CancellationToken ct)
    {
        using var incremental = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[chunkSize];
        long total = 0;
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            incremental.AppendData(buffer, 0, read);
            total += read;
        }
        return (Convert.ToHexStringLower(incremental.GetHashAndReset()), total);
    }

    private static void WaitIfPaused(Session s, CancellationToken ct)
    {
        // Entering the pause: show "paused" immediately instead of up to ReportInterval later.
        if (s.Gate.IsPaused) s.Report(force: true);
        // Blocks the worker thread until the gate opens or the token is cancelled.
        s.Gate.WaitAsync(ct).GetAwaiter().GetResult();
    }

    private void RemoveLeftoverPartials()
    {
        if (!Directory.Exists(TempDir)) return;
        foreach (var f in Directory.EnumerateFiles(TempDir, "*.partial"))
            TryDelete(f);
    }

    private static void TryDelete(string path)
    {
        // A locked or protected file is left in place; RemoveLeftoverPartials tries again at the
        // start of the next run.
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private DateTime UtcNow() => _clock.GetUtcNow().UtcDateTime;

    private enum Outcome { Copied, AlreadyThere, Mismatch }

    /// <summary>
    /// Mutable state for one run, touched only from the worker thread.
    /// </summary>
    private sealed class Session(TimeProvider clock, IProgress<CopyProgress>? progress, PauseGate gate, int total)
    {
        public PauseGate Gate { get; } = gate;
        public int Index;
        public string Current = string.Empty;
        public long BytesDone, BytesTotal;
        public int Copied, Verified, AlreadyOnSsd, Failed;
        public readonly List<CopyFailure> Failures = [];

        private readonly Queue<(long Timestamp, long BytesDone)> _samples = [];
        private long _lastReport;
        private bool _hasReported;

        public void Report(bool force)
        {
            if (progress is null) return;

            var now = clock.GetTimestamp();
            // The first report always goes through, because _hasReported is false until then.
            if (!force && _hasReported && clock.GetElapsedTime(_lastReport, now) < ReportInterval) return;
            _lastReport = now;
            _hasReported = true;

            _samples.Enqueue((now, BytesDone));
            // Samples older than the window are dropped, but two are always kept. For example, 300
            // MB moved over 10 s gives 30 MB/s, and 600 MB left then gives 20 s.
            while (_samples.Count > 2 && clock.GetElapsedTime(_samples.Peek().Timestamp, now) > SpeedWindow)
                _samples.Dequeue();

            var (oldTimestamp, oldBytes) = _samples.Peek();
            var seconds = clock.GetElapsedTime(oldTimestamp, now).TotalSeconds;
            // Clamped at zero because BytesDone can drop when a failed try is rolled back.
            var speed = seconds > 0 ? Math.Max(0, (BytesDone - oldBytes) / seconds) : 0;
            // Time left stays null while the speed is zero, such as on the first report or after a
            // long pause.
            TimeSpan? left = speed > 0 ? TimeSpan.FromSeconds(Math.Max(0, BytesTotal - BytesDone) / speed) : null;

            progress.Report(new CopyProgress(Index, total, Current, BytesDone, BytesTotal,
                speed, left, Copied, Verified, AlreadyOnSsd, Failed, Gate.IsPaused));
        }
    }
}
