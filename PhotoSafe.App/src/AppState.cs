/*
 * Holds every piece of wizard state and runs the slow phone, scan, copy and catalog work on
 * background tasks. After each change it raises Changed so the window can read the properties
 * again. The flow is: open a phone source, either an MTP device or a test folder, and a catalog in
 * the SSD folder. Then scan the ticked folders, copy the chosen files and rescan. After that,
 * build date ranges from the catalog and write the ranges the user picks into a cleanup checklist.
 * Choosing a new phone, source kind or SSD folder drops the old scan and copy result and marks
 * ranges and checklist as stale. A lock keeps the copy task's start and end flags consistent with
 * Stop.
 */
using PhotoSafe.Core.Catalog;
using PhotoSafe.Core.Cleanup;
using PhotoSafe.Core.Copy;
using PhotoSafe.Core.Phone;
using PhotoSafe.Core.Ranges;
using PhotoSafe.Core.Settings;
using PhotoSafe.Core.Space;

namespace PhotoSafe.App;

/// <summary>
/// The whole state of the wizard, in one place.
///
/// Slow work -- connecting to the phone, scanning, copying -- runs on a
/// background task. The window only ever asks for what the state now holds and
/// listens to <see cref="Changed"/>.
/// </summary>
public sealed class AppState
{
    public AppState(SettingsStore store)
    {
        // Settings are loaded before anything else because IsMtp, the catalog folder and the test
        // folder all come from them.
        _store = store;
        Settings = store.Load();

        TryOpenCatalog();
        if (Catalog is not null)
        {
            // Started without waiting. LoadCleanupAsync records its own failure in CleanupError,
            // so a catalog that cannot be read does not stop the window from opening.
            _ = LoadCleanupAsync();
        }

        // Looking for a phone over MTP can take a few seconds, so it is started
        // without waiting for it. A test folder already on this PC is quick,
        // so it is opened now and the wizard can start where it was left.
        if (IsMtp)
        {
            _ = RefreshDevicesAsync();
        }
        else
        {
            TryOpenPhone();
        }
    }

    /// <summary>
    /// Every settings change is saved through this store at once, so a restart resumes with the
    /// same choices.
    /// </summary>
    private readonly SettingsStore _store;
    /// <summary>
    /// One source per copy run. It is created in StartCopy, disposed and set to null when the copy
    /// task ends, which is why Stop reaches it with ?.
    /// </summary>
    private CancellationTokenSource? _copyCts;
    /// <summary>
    /// The last copy task, kept so StopAndWaitAsync can wait for it and for the rescan that follows
    /// it.
    /// </summary>
    private Task? _copyTask;
    /// <summary>
    /// Guards the copy flags (CopyRunning, Stopping, LastResult) so Stop and the end of the copy
    /// task do not interleave half-way.
    /// </summary>
    private readonly object _lock = new();

    public event Action? Changed;

    public AppSettings Settings { get; private set; }
    public CatalogDb? Catalog { get; private set; }

    /// <summary>The phone being read, or null while none is found.</summary>
    public IPhoneSource? Phone { get; private set; }

    /// <summary>True when the real phone is wanted, False for a test folder on this PC.</summary>
    public bool IsMtp => string.Equals(Settings.PhoneSourceKind, "Mtp", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The folder read in test mode, or null when the phone is not a test folder.
    /// </summary>
    public string? TestFolderPath => (Phone as FolderPhoneSource)?.RootFolder;
    /// <summary>
    /// Set from the remembered or only device, or from the user's pick. It stays null when several
    /// phones are found and none is remembered.
    /// </summary>
    public string? SelectedDeviceId { get; private set; }

    /// <summary>Stops showing the last connection error without choosing again.</summary>
    public void ClearPhoneError()
    {
        PhoneError = null;
        Raise();
    }

    public bool FindingPhone { get; private set; }
    public string FindingText { get; private set; } = string.Empty;

    /// <summary>What the phone holds.</summary>
    public IReadOnlyList<PhoneFolderInfo> PhoneFolders { get; private set; } = Array.Empty<PhoneFolderInfo>();

    /// <summary>The folders whose tick box is ticked, by phone path.</summary>
    public HashSet<string> Ticked { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cleared at the start of every reconnect attempt. It is set only from the catch blocks or the
    /// no-device case.
    /// </summary>
    public string? PhoneError { get; private set; }

    public ScanResult? Scan { get; private set; }
    public bool Scanning { get; private set; }
    public string ScanText { get; private set; } = string.Empty;

    public bool CopyRunning { get; private set; }
    public bool Stopping { get; private set; }
    public CopyProgress? Progress { get; private set; }
    public CopyResult? LastResult { get; private set; }

    /// <summary>
    /// These three options are read once, when StartCopy builds CopyOptions. Changing them during a
    /// copy affects only the next copy.
    /// </summary>
    public bool VerifyEveryFile { get; set; } = true;
    public bool SkipAlreadyOnSsd { get; set; } = true;
    public bool OrganizeByDateTaken { get; set; } = true;

    /// <summary>The pause switch the copy checks between files.</summary>
    public PauseGate Gate { get; private set; } = new();

    /// <summary>
    /// True once a copy has run, whether it finished, was stopped by hand, or
    /// wrote down that the phone had gone.
    /// </summary>
    public bool HasRunCopy => LastResult is not null;

    /// <summary>
    /// Any one of the three flags blocks starting another scan, copy or reconnect.
    /// </summary>
    public bool Busy => Scanning || CopyRunning || FindingPhone;

    public void ChooseSsdFolder(string folder)
    {
        // Open runs before anything is assigned. If it throws, the previous catalog and saved
        // folder stay as they were.
        Catalog = CatalogDb.Open(folder);
        Settings = Settings with { SsdFolder = folder };
        _store.Save(Settings);
        ClearScanAndResult();
        Raise();
    }

    public void ChooseTestPhoneFolder(string folder)
    {
        // Choosing a test folder also switches the source kind. Any value other than "Mtp" counts
        // as test-folder mode.
        Settings = Settings with { TestPhoneFolder = folder, PhoneSourceKind = "Test folder" };
        _store.Save(Settings);
        TryOpenPhone();
        ClearScanAndResult();
        Raise();
    }

    /// <summary>
    /// Switches between the real phone and the test folder on this PC. Saved the
    /// moment it is chosen, so closing the program keeps the choice.
    /// </summary>
    public async Task ChoosePhoneSourceKindAsync(string kind)
    {
        // Picking the kind already in use does nothing, so the open phone and scan are not thrown
        // away for no change.
        if (Busy || string.Equals(kind, Settings.PhoneSourceKind, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Settings = Settings with { PhoneSourceKind = kind };
        _store.Save(Settings);
        ReleasePhone();
        PhoneError = null;
        ClearScanAndResult();

        if (IsMtp)
        {
            // RefreshDevicesAsync raises Changed itself, so only the test-folder branch needs its
            // own Raise.
            await RefreshDevicesAsync();
        }
        else
        {
            TryOpenPhone();
            Raise();
        }
    }

    public IReadOnlyList<MtpDeviceInfo> Devices { get; private set; } = Array.Empty<MtpDeviceInfo>();

    /// <summary>
    /// Looks for a connected phone and connects to one that is there. Shows
    /// "looking for the phone..." the whole time, so the program does not look
    /// frozen while it waits -- the MTP driver can take several seconds to answer.
    ///
    /// When more than one phone is plugged in and none was chosen before, none
    /// is connected: the user picks instead (see <see cref="ChooseMtpDeviceAsync"/>).
    /// </summary>
    public async Task RefreshDevicesAsync()
    {
        // Busy is not used here because FindingPhone is checked separately, which gives the same
        // three-way guard.
        if (FindingPhone || CopyRunning || Scanning)
        {
            return;
        }

        FindingPhone = true;
        FindingText = "Looking for the phone...";
        PhoneError = null;
        Raise();

        try
        {
            ReleasePhone();
            ClearScanAndResult();

            // Listing devices can block for seconds, so it runs on the thread pool.
            var devices = await Task.Run(MtpPhoneSource.ListDevices);
            Devices = devices;

            // A remembered device wins if it is still plugged in. Otherwise the sole device is
            // used. For example, with two phones and no saved id, preferred is null and nothing
            // connects.
            var preferred = devices.FirstOrDefault(d => d.DeviceId == Settings.MtpDeviceId)
                ?? (devices.Count == 1 ? devices[0] : null);

            SelectedDeviceId = preferred?.DeviceId;

            // The return still runs the finally block, so the spinner is cleared and the error is
            // shown.
            if (devices.Count == 0)
            {
                PhoneError = "No phone found. Plug the phone in with a USB cable, unlock it, choose File transfer in the USB notification on the phone, then choose Reconnect.";
                return;
            }
            if (preferred is null)
            {
                // Several phones and none remembered: choose one, do not connect
                // to a guess.
                return;
            }

            // Any failure to open or list the phone lands in the catch below. Phone stays null
            // because ReleasePhone already ran.
            await ConnectCoreAsync(preferred);
        }
        catch (Exception ex)
        {
            PhoneError = "The phone could not be reached: " + ex.Message
                + "\nUnlock the phone, choose File transfer in the USB notification, then choose Reconnect.";
        }
        finally
        {
            FindingPhone = false;
            FindingText = string.Empty;
            Raise();
        }
    }

    /// <summary>Picks which phone to read when more than one is connected.</summary>
    public async Task ChooseMtpDeviceAsync(string deviceId)
    {
        if (Busy)
        {
            return;
        }

        // Only ids from the last device list are accepted. An unknown id is ignored without an
        // error.
        var device = Devices.FirstOrDefault(d => d.DeviceId == deviceId);
        if (device is null)
        {
            return;
        }

        FindingPhone = true;
        PhoneError = null;
        Raise();

        try
        {
            // The old phone is released before the new one opens, so two device handles are never
            // held together.
            ReleasePhone();
            ClearScanAndResult();
            SelectedDeviceId = device.DeviceId;
            await ConnectCoreAsync(device);
        }
        catch (Exception ex)
        {
            PhoneError = $"Could not connect to {device.Name}: " + ex.Message
                + "\nUnlock the phone, choose File transfer in the USB notification, then choose Reconnect.";
        }
        finally
        {
            FindingPhone = false;
            FindingText = string.Empty;
            Raise();
        }
    }

    /// <summary>Opens the phone on a background task, then updates the state.</summary>
    private async Task ConnectCoreAsync(MtpDeviceInfo device)
    {
        FindingText = "Connecting to " + device.Name + "...";
        Raise();

        // The constructor and the folder listing both run on the thread pool. The tuple returns
        // the source only when both succeed.
        var (source, folders) = await Task.Run<(MtpPhoneSource, IReadOnlyList<PhoneFolderInfo>)>(() =>
        {
            var s = new MtpPhoneSource(device.DeviceId);
            try
            {
                return (s, s.ListDefaultFolders());
            }
            catch
            {
                // The handle has to be given back rather than left open for
                // the life of the program.
                s.Dispose();
                throw;
            }
        });

        // State is assigned only after the background work succeeds. A failed connect leaves the
        // earlier released, empty state in place.
        Phone = source;
        PhoneFolders = folders;

        Ticked.Clear();
        // Ticks are reset to the source's defaults, skipping folders that do not exist on this
        // phone.
        foreach (var f in folders.Where(f => f.DefaultTicked && f.Exists))
        {
            Ticked.Add(f.Path);
        }

        // Remembering the id lets the next RefreshDevicesAsync connect to this phone even when
        // several are plugged in.
        Settings = Settings with { MtpDeviceId = device.DeviceId };
        _store.Save(Settings);
    }

    private void ReleasePhone()
    {
        (Phone as IDisposable)?.Dispose();
        Phone = null;
        PhoneFolders = Array.Empty<PhoneFolderInfo>();
        Ticked.Clear();
    }

    /// <summary>
    /// Asks the drive each time it is read, so the value follows space used by a running copy.
    /// </summary>
    public long? SsdFreeBytes => Catalog is null ? null : SpaceChecker.GetFreeBytes(Catalog.SsdFolder);

    /// <summary>
    /// What step 1 shows. The numbers change while a copy is running, so this is
    /// a property that is read again each repaint.
    /// </summary>
    public string Step1Status
    {
        get
        {
            // The order of checks sets the priority. A running copy hides everything else, then
            // the search for the phone, the scan, and the last result in turn.
            if (CopyRunning)
            {
                var p = Progress;
                return Stopping
                    ? "Stopping..."
                    : p is null
                        ? "Starting copy..."
                        : $"{(p.IsPaused ? "Paused" : "Copying")} {p.Index:N0} of {p.Total:N0}";
            }
            if (FindingPhone)
            {
                return "Looking for the phone...";
            }
            if (Scanning)
            {
                return "Scanning phone...";
            }
            // A lost phone is reported before the stopped or done counts, even when the result is
            // also marked as stopped.
            if (LastResult?.PhoneDisconnected == true)
            {
                return "Stopped: phone disconnected";
            }
            if (LastResult is { } r)
            {
                return r.WasStopped
                    ? $"Stopped: {r.Verified:N0} verified, {r.Failed:N0} failed"
                    : $"Done: {r.Verified:N0} verified, {r.Failed:N0} failed";
            }
            if (Scan is { } s)
            {
                // Totals follow the current ticks, so ticking another folder changes this text
                // without a new scan.
                var t = s.TotalsFor(Ticked);
                return $"Scanned: {t.ToCopyItems:N0} to copy";
            }
            return "Not started";
        }
    }

    public SpaceCheckResult? SpaceCheck()
    {
        // Null means the space cannot be judged yet. CanStartCopy treats that the same as not
        // fitting.
        if (Scan is null || Catalog is null)
        {
            return null;
        }
        var free = SsdFreeBytes;
        if (free is null)
        {
            return null;
        }

        var totals = Scan.TotalsFor(Ticked);
        // With skipping on, only files not yet on the SSD count. For example, ticked folders of 10
        // GB with 3 GB not yet copied need 3 GB, or 10 GB with skipping off.
        long needed = SkipAlreadyOnSsd ? totals.ToCopyBytes : totals.Bytes;
        var driveRoot = SpaceChecker.GetDriveRoot(Catalog.SsdFolder);
        return SpaceChecker.Check(needed, free.Value, driveRoot);
    }

    public int FilesToCopy()
    {
        if (Scan is null)
        {
            return 0;
        }

        var totals = Scan.TotalsFor(Ticked);
        // Uses the same skip rule as SpaceCheck, so the file count and the space check describe
        // the same set of files.
        return SkipAlreadyOnSsd ? totals.ToCopyItems : totals.Items;
    }

    public bool CanStartCopy(out string reason)
    {
        reason = string.Empty;
        // The checks run in a fixed order and the first one that fails supplies the reason shown,
        // so a missing phone is reported before a missing scan.
        if (Busy) { reason = "Something is already running."; return false; }
        if (Phone is not { IsConnected: true })
        {
            reason = IsMtp ? "Plug in and choose the phone first." : "Choose the test phone folder first.";
            return false;
        }
        if (Catalog is null) { reason = "Choose the SSD folder first."; return false; }
        if (Scan is null) { reason = "Scan the phone first."; return false; }
        if (Ticked.Count == 0) { reason = "Tick at least one folder."; return false; }
        // FilesToCopy is checked before the space check, so an all-copied selection gets its own
        // message rather than a space error.
        if (FilesToCopy() == 0) { reason = "Nothing to copy: everything ticked is already on the SSD."; return false; }

        var space = SpaceCheck();
        if (space is null || !space.Fits)
        {
            reason = "There is not enough space on the SSD.";
            return false;
        }

        reason = null!;
        return true;
    }

    /// <summary>Re-reads the phone. Safe to call again later.</summary>
    public async Task ScanAsync()
    {
        // This throws rather than returning quietly, so callers must have a phone and a catalog
        // before scanning.
        if (Phone is null || Catalog is null)
        {
            throw new InvalidOperationException("Choose the phone and the SSD folder first.");
        }
        if (Busy)
        {
            return;
        }

        // Copies of Phone and Catalog are taken so the background scan keeps working on the same
        // objects even if the properties change while it runs.
        var phone = Phone;
        var db = Catalog;
        var repo = new FileRepository(db);
        // Every existing folder is scanned, not only the ticked ones. Ticks are applied later
        // through TotalsFor and FilesIn.
        var folders = PhoneFolders.Where(f => f.Exists).Select(f => f.Path).ToList();

        Scanning = true;
        ScanText = "Starting scan...";
        Raise();

        // Progress<T> posts its callback to the synchronization context captured when it is
        // created, if there is one.
        var progressReporter = new Progress<ScanProgress>(p =>
        {
            ScanText = $"Scanning {p.Folder}... {p.FilesFound:N0} files found";
            Raise();
        });

        try
        {
            var scanned = await Task.Run(() =>
            {
                db.EnsureReady();
                // The scan is given no cancellation token, so it can only end by finishing or by
                // throwing. An exception reaches the caller after the finally block.
                return ScanService.Scan(phone, folders, repo, progressReporter, CancellationToken.None);
            });
            Scan = scanned;
        }
        finally
        {
            Scanning = false;
            // A new scan changes which days count as not yet copied, so ranges and checklist are
            // marked for reloading.
            RangesLoaded = false;
            CleanupLoaded = false;
            ScanText = string.Empty;
            Raise();
        }
    }

    public void StartCopy()
    {
        // The same checks as the Start button, so a call that skips the UI still cannot start a
        // copy in a bad state.
        if (!CanStartCopy(out var reason))
        {
            throw new InvalidOperationException(reason);
        }

        var phone = Phone!;
        var db = Catalog!;
        // The file list is fixed now. Ticks or options changed during the copy do not affect this
        // run.
        var files = Scan!.FilesIn(Ticked).ToList();
        if (SkipAlreadyOnSsd)
        {
            files = files.Where(f => !f.AlreadyOnSsd).ToList();
        }

        var options = new CopyOptions
        {
            VerifyEveryFile = VerifyEveryFile,
            SkipAlreadyOnSsd = SkipAlreadyOnSsd,
            OrganizeByDateTaken = OrganizeByDateTaken
        };

        // The new token, the fresh pause switch and the flags change together under the lock, so
        // Stop never sees CopyRunning set with an old token.
        lock (_lock)
        {
            _copyCts = new CancellationTokenSource();
            // A new pause switch for each run means a pause left over from an earlier copy cannot
            // hold up this one.
            Gate = new PauseGate();
            CopyRunning = true;
            Stopping = false;
            Progress = null;
            LastResult = null;
        }
        Raise();

        // The task keeps its own token and pause switch for this copy.
        var ct = _copyCts.Token;
        var gate = Gate;
        var reporter = new Progress<CopyProgress>(p =>
        {
            Progress = p;
            Raise();
        });

        _copyTask = Task.Run(async () =>
        {
            CopyResult? result = null;
            try
            {
                db.EnsureReady();
                var engine = new CopyEngine(phone, db, options);
                result = await engine.RunAsync(files, gate, reporter, ct);
            }
            catch (Exception ex)
            {
                // An exception from the engine or the catalog becomes an ordinary result with one
                // failure entry naming the copy itself, so the window always gets a LastResult.
                result = new CopyResult(0, 0, 0, 1, false,
                    new[] { new CopyFailure("(the copy itself)", ex.Message) });
            }
            finally
            {
                lock (_lock)
                {
                    // CopyRunning must be cleared before the rescan below. Otherwise ScanAsync
                    // would see Busy and return at once without scanning.
                    CopyRunning = false;
                    Stopping = false;
                    LastResult = result;
                    RangesLoaded = false;
                    CleanupLoaded = false;
                    _copyCts?.Dispose();
                    _copyCts = null;
                }
                Raise();
            }

            // A phone that has gone cannot be rescanned, so the scan from before the copy is kept.
            if (result?.PhoneDisconnected == true)
            {
                return;
            }

            // Re-read the phone so the next screen lists what is left.
            try
            {
                await ScanAsync();
            }
            catch
            {
                // The copy itself already finished and said what happened.
            }
        });
    }

    public void Pause()
    {
        // The copy task captured this same Gate object, so pausing here reaches the running copy.
        Gate.Pause();
        Raise();
    }

    public void Resume()
    {
        Gate.Resume();
        Raise();
    }

    public void Stop()
    {
        lock (_lock)
        {
            // Checked under the lock, so a Stop that arrives just as the copy ends does not set
            // Stopping on a finished run.
            if (!CopyRunning)
            {
                return;
            }
            Stopping = true;

            // The gate is opened first, so a copy waiting at the pause switch is released and can
            // reach the cancelled token. Cancel runs under the lock, so the copy's finally block
            // cannot dispose the token source between the check and the call.
            Gate.Resume();
            _copyCts?.Cancel();
        }
        Raise();
    }

    /// <summary>Waits for the copy task to finish, used when the window is closing.</summary>
    public async Task StopAndWaitAsync()
    {
        Stop();
        // The task includes the rescan after the copy, so closing waits for both before the phone
        // is disposed.
        var task = _copyTask;
        if (task is not null)
        {
            await task;
        }
        (Phone as IDisposable)?.Dispose();
    }

    public DateOnly? CustomFrom { get; set; }
    public DateOnly? CustomTo { get; set; }
    /// <summary>
    /// The latest date the catalog reports as safely stored, taken from the day summaries on the
    /// last successful load.
    /// </summary>
    public DateOnly? SafeThrough { get; private set; }
    public bool LoadingRanges { get; private set; }
    public bool RangesLoaded { get; private set; }
    /// <summary>
    /// Records whether the last ranges were built with a scan. Without one, no days are treated as
    /// not yet copied.
    /// </summary>
    public bool RangesIncludeScan { get; private set; }
    public string? RangesError { get; set; }

    public RangeGrouping Grouping { get; set; } = RangeGrouping.Month;

    public IReadOnlyList<DateRange> Ranges { get; private set; } = Array.Empty<DateRange>();

    /// <summary>Keyed by From and To.</summary>
    public HashSet<(DateOnly, DateOnly)> Included { get; } = new();

    public string Step2Status
    {
        get
        {
            // A selection takes priority over the loading text. For example, a count of 1 shows "1
            // range selected" and 3 shows "3 ranges selected".
            if (Included.Count > 0)
            {
                return $"{Included.Count:N0} range{(Included.Count == 1 ? "" : "s")} selected";
            }
            if (LoadingRanges)
            {
                return "Reading the catalog...";
            }
            return SafeThrough is null ? "Not started" : $"Safe through {SafeThrough:d MMM yyyy}";
        }
    }

    /// <summary>
    /// Only ranges still in the current list are returned, so a stale key in Included adds nothing.
    /// </summary>
    public IEnumerable<DateRange> IncludedRanges => Ranges.Where(r => Included.Contains((r.From, r.To)));

    public async Task LoadRangesAsync()
    {
        // A second call while one is running is dropped, not queued.
        if (LoadingRanges)
        {
            return;
        }
        if (Catalog is null)
        {
            Ranges = Array.Empty<DateRange>();
            SafeThrough = null;
            RangesLoaded = false;
            Included.Clear();
            Raise();
            return;
        }

        // Catalog, scan, grouping and custom dates are read now, so a change made during the
        // background load does not mix two settings into one result.
        var db = Catalog;
        var scan = Scan;
        var grouping = Grouping;
        var from = CustomFrom;
        var to = CustomTo;

        LoadingRanges = true;
        RangesError = null;
        Raise();

        try
        {
            var (ranges, safeThrough) = await Task.Run(() =>
            {
                db.EnsureReady();
                var repo = new FileRepository(db);
                var allSummaries = repo.GetDaySummaries();
                // Without a scan there is no list of days missing from the SSD, so an empty list
                // is passed.
                var notCopied = scan is null
                    ? new List<DateOnly>()
                    : NotCopiedDays.From(scan, repo.GetAllKeys());
                return (
                    RangeBuilder.Build(allSummaries, notCopied, grouping, from, to),
                    RangeBuilder.SafeThrough(allSummaries));
            });

            Ranges = ranges;
            SafeThrough = safeThrough;
            RangesLoaded = true;
            RangesIncludeScan = scan is not null;

            // A range that is gone or no longer ready must not stay ticked.
            Included.RemoveWhere(k => !ranges.Any(r => r.From == k.Item1 && r.To == k.Item2 && r.Status == RangeStatus.Ready));
        }
        catch (Exception ex)
        {
            // The error is kept for the window to show rather than thrown, and Ranges keeps its
            // previous contents.
            RangesError = "The catalog could not be read: " + ex.Message
                + "\nCheck that the SSD is plugged in, then choose Refresh.";
        }
        finally
        {
            LoadingRanges = false;
            Raise();
        }
    }

    /// <summary>
    /// Writes the ticked ranges into the checklist, adding new ones and keeping
    /// what is already there.
    /// </summary>
    public void SaveIncludedForCleanup()
    {
        if (Catalog is null)
        {
            throw new InvalidOperationException("Choose the SSD folder first.");
        }

        // Runs on the calling thread and does not raise Changed. Clearing CleanupLoaded makes the
        // checklist be read again the next time it is needed.
        var repo = new CleanupRepository(Catalog);
        foreach (var r in IncludedRanges)
        {
            repo.UpsertRange(r.From, r.To, r.OnSsdCount);
        }
        CleanupLoaded = false;
    }

    public bool LoadingCleanup { get; private set; }
    public bool CleanupLoaded { get; private set; }
    public string? CleanupError { get; set; }

    public IReadOnlyList<CleanupRow> Cleanup { get; private set; } = Array.Empty<CleanupRow>();

    public string Step3Status
    {
        get
        {
            // An empty checklist shows the loading or not-started text even after a load that
            // found no rows.
            if (Cleanup.Count == 0)
            {
                return LoadingCleanup ? "Reading the catalog..." : "Not started";
            }
            // For example, 2 deleted rows out of 5 show "2 of 5 done", and 5 of 5 show the
            // all-deleted text.
            var done = Cleanup.Count(r => r.IsDeleted);
            return done == Cleanup.Count
                ? $"Done · all {done:N0} deleted"
                : $"{done:N0} of {Cleanup.Count:N0} done";
        }
    }

    public async Task LoadCleanupAsync()
    {
        if (LoadingCleanup)
        {
            return;
        }
        if (Catalog is null)
        {
            Cleanup = Array.Empty<CleanupRow>();
            CleanupLoaded = false;
            Raise();
            return;
        }

        var db = Catalog;
        var scan = Scan;
        LoadingCleanup = true;
        CleanupError = null;
        Raise();

        try
        {
            Cleanup = await Task.Run(() =>
            {
                db.EnsureReady();
                // The current scan, which may be null, is passed along with the catalog to build
                // the rows.
                return CleanupChecklist.Load(db, scan);
            });
            CleanupLoaded = true;
        }
        catch (Exception ex)
        {
            CleanupError = "The checklist could not be read: " + ex.Message
                + "\nCheck that the SSD is plugged in, then choose Refresh.";
        }
        finally
        {
            LoadingCleanup = false;
            Raise();
        }
    }

    public Task SetGoogleCountAsync(long id, int? googleCount) =>
        ChangeChecklistAsync("The number could not be saved", repo => repo.SetGoogleCount(id, googleCount));

    /// <summary>
    /// The deletion is stamped with today's local date.
    /// </summary>
    public Task MarkDeletedAsync(long id) =>
        ChangeChecklistAsync("The range could not be marked as deleted", repo => repo.MarkDeleted(id, DateOnly.FromDateTime(DateTime.Now)));

    public Task RemoveFromChecklistAsync(long id) =>
        ChangeChecklistAsync("The range could not be removed", repo => repo.Remove(id));

    private async Task ChangeChecklistAsync(string failureText, Action<CleanupRepository> change)
    {
        if (Catalog is null)
        {
            throw new InvalidOperationException("Choose the SSD folder first.");
        }
        var db = Catalog;
        try
        {
            await Task.Run(() =>
            {
                db.EnsureReady();
                change(new CleanupRepository(db));
            });
        }
        catch (Exception ex)
        {
            // Failures are rethrown with a readable message and the original as inner exception,
            // so the caller must catch them. The checklist is then not reloaded.
            throw new InvalidOperationException(failureText + ": " + ex.Message + "\nCheck that the SSD is plugged in, then try again.", ex);
        }
        CleanupLoaded = false;
        // A successful change is followed by a full reload, so the rows shown come from the
        // catalog rather than from an edit made in memory.
        await LoadCleanupAsync();
    }

    /// <summary>Drops anything that no longer makes sense against the current catalog and phone.</summary>
    private void ClearScanAndResult()
    {
        // Only the loaded flags are reset. Ranges and Cleanup keep their old rows until the next
        // load replaces them. No Raise here, so callers raise.
        RangesLoaded = false;
        CleanupLoaded = false;
        Scan = null;
        LastResult = null;
        Progress = null;
    }

    private void TryOpenCatalog()
    {
        // A blank saved folder leaves Catalog null, and the wizard then asks for the SSD folder.
        if (string.IsNullOrWhiteSpace(Settings.SsdFolder))
        {
            return;
        }
        try
        {
            Catalog = CatalogDb.Open(Settings.SsdFolder);
        }
        catch
        {
            // A folder that cannot be opened, for example an unplugged SSD, is treated like no
            // folder being chosen.
            Catalog = null;
        }
    }

    private void TryOpenPhone()
    {
        // The previous source is released first, so its ticks and folders never mix with the new
        // folder's.
        ReleasePhone();
        if (string.IsNullOrWhiteSpace(Settings.TestPhoneFolder))
        {
            return;
        }

        Phone = new FolderPhoneSource(Settings.TestPhoneFolder, "Test folder");
        PhoneFolders = Phone.ListDefaultFolders();
        foreach (var f in PhoneFolders.Where(f => f.DefaultTicked && f.Exists))
        {
            Ticked.Add(f.Path);
        }
    }

    /// <summary>
    /// Handlers run on whichever thread calls this, including the copy task's thread when a copy
    /// ends.
    /// </summary>
    public void Raise() => Changed?.Invoke();
}
