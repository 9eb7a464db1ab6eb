/*
 * Renders the copy page of the wizard from the injected, shared AppState and turns the user's
 * clicks and selections into calls on that state. BuildRenderTree reads live values such as
 * Progress, Scan, Catalog and LastResult on each render to draw a run bar, cards for the source,
 * destination, folders, options and space check, and then either live progress or the last result.
 * Each handler clears the page's own error, calls State, and turns any exception into a message
 * with a next step for the top alert card. OnInitialized subscribes to State.Changed and Dispose
 * unsubscribes; each change recomputes whether Start copy is allowed before the page re-renders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PhotoSafe.App.Components;
using PhotoSafe.Core.Copy;
using PhotoSafe.Core.Phone;
using PhotoSafe.Core.Space;

namespace PhotoSafe.App.Pages;

/// <summary>
/// Step 1: copy every photo and video from the phone to the SSD and verify each file.
/// </summary>
[Route("/")]
public class Step1Copy : ComponentBase, IDisposable
{
    /// <summary>
    /// ChoosePhone and ChooseSsd treat a null result from Pick as nothing chosen and return without
    /// touching State.
    /// </summary>
    [Inject] private IFolderPicker Picker { get; set; } = null!;
    /// <summary>
    /// The same State object backs every card here, and its Changed event drives this page's
    /// re-renders through OnChanged.
    /// </summary>
    [Inject] private AppState State { get; set; } = null!;

    // Errors shown in an alert box at the top.
    private string? _error;
    // True while the SSD folder's catalog database is being opened.
    private bool _opening;

    // Updated after every state change, not during rendering.
    private bool _canStart;
    /// <summary>
    /// Holds the text CanStartCopy hands back through its out parameter. It is shown beside the
    /// disabled Start button only while State is not busy.
    /// </summary>
    private string? _startReason;

    /// <summary>
    /// Each Open call must be closed in the same branch. Sequence numbers must stay constants tied
    /// to their place in the code, the same on every loop pass, so the renderer's diff can pair old
    /// and new frames. New markup needs new numbers, kept in ascending order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<div class=\"step-header\"><div class=\"step-of\">Step 1 of 3</div>\n    <h1>Copy from phone</h1>\n    <p>Copy every photo and video from your phone to the SSD and verify each file. The phone is only ever read, never changed.</p></div>\n\n");
        // The first alert shows this page's own _error. The second shows State.PhoneError, and
        // dismissing it clears it in State through ClearPhoneError, not in a field here.
        builder.OpenComponent<AlertCard>(1);
        builder.AddComponentParameter(2, "Message", _error);
        // Because the callback is created with this component as receiver, the page re-renders
        // once DismissError has run, so the alert disappears at once.
        builder.AddComponentParameter(3, "OnDismiss", EventCallback.Factory.Create(this, DismissError));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n");
        builder.OpenComponent<AlertCard>(5);
        builder.AddComponentParameter(6, "Message", State.PhoneError);
        builder.AddComponentParameter(7, "OnDismiss", EventCallback.Factory.Create(this, DismissPhoneError));
        builder.CloseComponent();

        // Run bar at the top while a copy is going.
        if (State.CopyRunning)
        {
            // Progress is read once into a local, so the title, bar and detail line are all built
            // from one report instead of reading the property again for each.
            var progress = State.Progress;
            // For example, 300 MB done of 1,200 MB gives 25, which feeds both the aria-valuenow
            // attribute and the CSS width below.
            var percent = Percent(progress);
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "run-bar");
            builder.AddAttribute(10, "role", "status");
            // With aria-live off, screen readers are not told about each progress update, which
            // arrives far more often than anyone could listen to.
            builder.AddAttribute(11, "aria-live", "off");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "run-top");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "run-title");
            builder.OpenElement(16, "strong");
            // Progress is null until the first report arrives, so a starting message is shown. N0
            // adds group separators, for example 1234 shows as 1,234 in an English culture.
            builder.AddContent(17, progress is null ? "Starting the copy..." : $"Copying {progress.Index:N0} of {progress.Total:N0}");
            builder.CloseElement();
            // The Paused label follows the last progress report, while the choice of Resume or
            // Pause button below reads State.Gate.IsPaused directly.
            if (progress is not null && progress.IsPaused)
            {
                builder.AddMarkupContent(18, "<span class=\"run-paused\">Paused</span>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(19, "\n            ");
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "run-left");
            builder.AddContent(22, "Time left: ");
            builder.OpenElement(23, "strong");
            builder.AddContent(24, FormatTimeLeft(progress?.TimeLeft));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(25, "\n            ");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "actions");
            // Only one of Resume and Pause is drawn at a time. All of the bar's buttons are
            // disabled once State.Stopping is set, so nothing more can be sent after Stop.
            if (State.Gate.IsPaused)
            {
                builder.OpenElement(28, "button");
                builder.AddAttribute(29, "type", "button");
                builder.AddAttribute(30, "class", "btn");
                builder.AddAttribute(31, "disabled", State.Stopping);
                // The callbacks wrap State's own methods with this component as receiver, so the
                // page re-renders after each one runs.
                builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, State.Resume));
                builder.AddContent(33, "Resume");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(34, "button");
                builder.AddAttribute(35, "type", "button");
                builder.AddAttribute(36, "class", "btn btn-secondary");
                builder.AddAttribute(37, "disabled", State.Stopping);
                builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, State.Pause));
                builder.AddContent(39, "Pause");
                builder.CloseElement();
            }
            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "type", "button");
            builder.AddAttribute(42, "class", "btn btn-secondary");
            builder.AddAttribute(43, "disabled", State.Stopping);
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, State.Stop));
            builder.AddContent(45, "Stop");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(46, "\n        ");
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "bar");
            builder.AddAttribute(49, "role", "progressbar");
            builder.AddAttribute(50, "aria-valuemin", "0");
            builder.AddAttribute(51, "aria-valuemax", "100");
            builder.AddAttribute(52, "aria-valuenow", percent);
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "style", "width:" + percent + "%");
            builder.CloseElement();
            builder.CloseElement();
            // While stopping, a spinner replaces the byte and speed line. That line needs a
            // progress report, so before the first report this row is empty.
            if (State.Stopping)
            {
                builder.OpenComponent<Spinner>(55);
                builder.AddComponentParameter(56, "Text", "Stopping after the current file...");
                builder.CloseComponent();
            }
            else if (progress is not null)
            {
                builder.OpenElement(57, "div");
                builder.AddAttribute(58, "class", "run-detail");
                builder.AddContent(59, ByteFormatter.Format(progress.BytesDone, false));
                builder.AddContent(60, " of ");
                builder.AddContent(61, ByteFormatter.Format(progress.BytesTotal, false));
                // The speed part is left out while BytesPerSecond is zero or less. The long cast
                // drops the fraction, so 12,345,678.9 bytes per second is formatted as 12,345,678.
                builder.AddContent(62, progress.BytesPerSecond > 0d
                    ? " at " + ByteFormatter.Format((long)progress.BytesPerSecond, false) + "/s"
                    : "");
                builder.AddContent(63, ". Now: ");
                builder.AddContent(64, progress.CurrentFile);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // From card.
        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "card");
        builder.AddMarkupContent(67, "<h2>From</h2>\n    ");
        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "row");
        builder.AddMarkupContent(70, "<span class=\"label\">Phone source</span>\n        ");
        // Disabled while busy or while the catalog is opening, so the source cannot be switched
        // while an SSD folder is being opened on the thread pool.
        builder.OpenElement(71, "select");
        builder.AddAttribute(72, "aria-label", "Phone source");
        builder.AddAttribute(73, "disabled", State.Busy || _opening);
        // The option values are Mtp and Test folder, and ChangeSourceKind passes them as they are
        // to ChoosePhoneSourceKindAsync.
        builder.AddAttribute(74, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeSourceKind));
        builder.OpenElement(75, "option");
        builder.AddAttribute(76, "value", "Mtp");
        // Both options are bound to IsMtp, one directly and one negated, so exactly one is marked
        // selected on each render.
        builder.AddAttribute(77, "selected", State.IsMtp);
        builder.AddContent(78, "USB phone (MTP)");
        builder.CloseElement();
        builder.AddMarkupContent(79, "\n            ");
        builder.OpenElement(80, "option");
        builder.AddAttribute(81, "value", "Test folder");
        builder.AddAttribute(82, "selected", !State.IsMtp);
        builder.AddContent(83, "Test folder");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(84, "\n    ");
        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "row");
        builder.AddMarkupContent(87, "<span class=\"label\">Copy engine</span>\n        ");
        // The engine select has no change handler, and its second option is disabled, so it only
        // shows the engine in use.
        builder.OpenElement(88, "select");
        builder.AddAttribute(89, "aria-label", "Copy engine");
        builder.AddAttribute(90, "disabled", State.Busy);
        builder.OpenElement(91, "option");
        builder.AddAttribute(92, "selected");
        builder.AddContent(93, "USB (MTP)");
        builder.CloseElement();
        builder.AddMarkupContent(94, "\n            ");
        builder.OpenElement(95, "option");
        builder.AddAttribute(96, "disabled");
        builder.AddContent(97, "ADB (coming later)");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        if (State.IsMtp)
        {
            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "row");
            builder.AddMarkupContent(100, "<span class=\"label\">Phone</span>");
            // With no devices listed, plain text replaces the select, but the Reconnect button is
            // still drawn so the list can be fetched again.
            if (State.Devices.Count == 0)
            {
                builder.AddMarkupContent(101, "<span class=\"path empty\">No phone found</span>");
            }
            else
            {
                builder.OpenElement(102, "select");
                builder.AddAttribute(103, "aria-label", "Phone");
                builder.AddAttribute(104, "disabled", State.Busy);
                builder.AddAttribute(105, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeDevice));
                // The placeholder appears only while no device is chosen. Its value attribute has
                // no value, and ChangeDevice returns early on an empty or null value, so picking
                // it does nothing.
                if (State.SelectedDeviceId is null)
                {
                    builder.OpenElement(106, "option");
                    builder.AddAttribute(107, "value");
                    builder.AddAttribute(108, "selected");
                    builder.AddContent(109, "Choose the phone...");
                    builder.CloseElement();
                }
                foreach (MtpDeviceInfo device in State.Devices)
                {
                    builder.OpenElement(110, "option");
                    builder.AddAttribute(111, "value", device.DeviceId);
                    // The device ids are compared with ordinal string equality, so the id stored
                    // in State must match the one in Devices exactly to show as selected.
                    builder.AddAttribute(112, "selected", device.DeviceId == State.SelectedDeviceId);
                    builder.AddContent(113, device.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.OpenElement(114, "button");
            builder.AddAttribute(115, "type", "button");
            builder.AddAttribute(116, "class", "btn btn-secondary");
            builder.AddAttribute(117, "disabled", State.Busy);
            builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoRefresh));
            builder.AddContent(119, "Reconnect");
            builder.CloseElement();
            if (State.FindingPhone)
            {
                builder.OpenComponent<Spinner>(120);
                builder.AddComponentParameter(121, "Text", State.FindingText);
                builder.CloseComponent();
            }
            builder.CloseElement();
            if (State.Phone is not null)
            {
                builder.OpenElement(122, "div");
                builder.AddAttribute(123, "class", "row");
                builder.AddMarkupContent(124, "<span class=\"label\">Connected to</span>\n                ");
                builder.OpenElement(125, "span");
                builder.AddAttribute(126, "class", "path");
                builder.AddContent(127, State.Phone.DeviceName);
                builder.CloseElement();
                builder.CloseElement();
            }
            // A known but disconnected phone gets the reconnect hint. No phone while no search is
            // running gets the plug-in steps. During a search the spinner above says enough, so no
            // hint is shown.
            if (State.Phone is not null && !State.Phone.IsConnected)
            {
                builder.AddMarkupContent(128, "<div class=\"muted\">The phone was disconnected. Plug it back in, unlock it, then choose Reconnect.</div>");
            }
            else if (State.Phone is null && !State.FindingPhone)
            {
                builder.AddMarkupContent(129, "<div class=\"muted\">Plug the phone in with a USB cable, unlock it, and choose File transfer in the USB notification. Then choose Reconnect.</div>");
            }
        }
        else
        {
            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "row");
            builder.AddMarkupContent(132, "<span class=\"label\">Test phone folder</span>");
            // In test-folder mode the row shows the chosen path, or a placeholder when
            // State.TestFolderPath is null.
            if (State.TestFolderPath is null)
            {
                builder.AddMarkupContent(133, "<span class=\"path empty\">Not chosen yet</span>");
            }
            else
            {
                builder.OpenElement(134, "span");
                builder.AddAttribute(135, "class", "path");
                builder.AddContent(136, State.TestFolderPath);
                builder.CloseElement();
            }
            builder.OpenElement(137, "button");
            builder.AddAttribute(138, "type", "button");
            builder.AddAttribute(139, "class", "btn btn-secondary");
            builder.AddAttribute(140, "disabled", State.Busy || _opening);
            builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ChoosePhone));
            builder.AddContent(142, "Change...");
            builder.CloseElement();
            builder.CloseElement();
            // In test-folder mode a Phone that reports not connected is worded as the folder
            // having gone, because there is no cable to replug.
            if (State.Phone is not null && !State.Phone.IsConnected)
            {
                builder.AddMarkupContent(143, "<div class=\"muted\">That folder is not there any more. Choose it again, or build it with tools\\make-test-phone.ps1.</div>");
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(144, "\n\n");

        // To card.
        builder.OpenElement(145, "div");
        builder.AddAttribute(146, "class", "card");
        builder.AddMarkupContent(147, "<h2>To</h2>\n    ");
        builder.OpenElement(148, "div");
        builder.AddAttribute(149, "class", "row");
        builder.AddMarkupContent(150, "<span class=\"label\">SSD folder</span>");
        // Without an open catalog, the text depends on the saved setting: blank or whitespace
        // counts as never chosen, otherwise the saved path is shown as unreachable.
        if (State.Catalog is null)
        {
            builder.OpenElement(151, "span");
            builder.AddAttribute(152, "class", "path empty");
            builder.AddContent(153, string.IsNullOrWhiteSpace(State.Settings.SsdFolder)
                ? "Not chosen yet"
                : "Can't reach " + State.Settings.SsdFolder + ". Plug the SSD in and choose it again.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(154, "span");
            builder.AddAttribute(155, "class", "path");
            builder.AddContent(156, State.Catalog.SsdFolder);
            builder.CloseElement();
        }
        builder.OpenElement(157, "button");
        builder.AddAttribute(158, "type", "button");
        builder.AddAttribute(159, "class", "btn btn-secondary");
        builder.AddAttribute(160, "disabled", State.Busy || _opening);
        builder.AddAttribute(161, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ChooseSsd));
        builder.AddContent(162, "Change...");
        builder.CloseElement();
        if (_opening)
        {
            builder.OpenComponent<Spinner>(163);
            builder.AddComponentParameter(164, "Text", "Opening the catalog...");
            builder.CloseComponent();
        }
        builder.CloseElement();
        if (State.Catalog is not null)
        {
            builder.OpenElement(165, "div");
            builder.AddAttribute(166, "class", "row");
            builder.AddMarkupContent(167, "<span class=\"label\">Free space</span>\n            ");
            builder.OpenElement(168, "span");
            // SsdFreeBytes is nullable, and the property pattern unwraps it. When it is null the
            // row says Unknown instead of showing a drive root.
            builder.AddContent(169, State.SsdFreeBytes is { } freeBytes
                ? ByteFormatter.Format(freeBytes, false) + " free on " + SpaceChecker.GetDriveRoot(State.Catalog.SsdFolder)
                : "Unknown");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(170, "\n\n");

        // Folders on the phone.
        builder.OpenElement(171, "div");
        builder.AddAttribute(172, "class", "card");
        builder.AddMarkupContent(173, "<h2>Folders on the phone <span class=\"hint\">Pick what to back up</span></h2>");
        // With no folders, the scan button and totals are not drawn at all, only a hint that
        // depends on the source mode.
        if (State.PhoneFolders.Count == 0)
        {
            builder.OpenElement(174, "div");
            builder.AddAttribute(175, "class", "muted");
            builder.AddContent(176, State.IsMtp ? "Connect the phone above first." : "Choose the test phone folder above first.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(177, "div");
            builder.AddAttribute(178, "class", "folder-list");
            foreach (PhoneFolderInfo folder in State.PhoneFolders)
            {
                var path = folder.Path;
                // Scan results are matched to a folder by path, ignoring case. The result is null
                // before any scan or when the scan has no entry for that folder, and then the
                // counts span stays empty.
                var folderScan = State.Scan?.Folders.FirstOrDefault(
                    x => string.Equals(x.Folder, path, StringComparison.OrdinalIgnoreCase));
                builder.OpenElement(179, "div");
                builder.AddAttribute(180, "class", "folder-row " + (folder.Exists ? "" : "missing"));
                builder.OpenElement(181, "label");
                builder.OpenElement(182, "input");
                builder.AddAttribute(183, "type", "checkbox");
                builder.AddAttribute(184, "checked", State.Ticked.Contains(path));
                // Folders that are not on the phone cannot be ticked here, and no box can change
                // while State is busy.
                builder.AddAttribute(185, "disabled", !folder.Exists || State.Busy);
                // The local path is captured for each pass of the loop, so each checkbox's lambda
                // toggles its own folder rather than the last one in the list.
                builder.AddAttribute(186, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Toggle(path, e)));
                builder.CloseElement();
                builder.AddMarkupContent(187, "\n                        ");
                builder.OpenElement(188, "span");
                builder.AddContent(189, path);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(190, "\n                    ");
                builder.OpenElement(191, "span");
                builder.AddAttribute(192, "class", "counts");
                if (!folder.Exists)
                {
                    builder.AddContent(193, "not on phone");
                }
                else if (folderScan is not null)
                {
                    builder.AddContent(194, folderScan.Count.ToString("N0"));
                    builder.AddContent(195, " files, ");
                    builder.AddContent(196, ByteFormatter.Format(folderScan.TotalBytes, false));
                    // The already-on-SSD part is added only when it is above zero, so a fresh SSD
                    // shows only the count and the size.
                    builder.AddContent(197, folderScan.AlreadyCount > 0 ? $", {folderScan.AlreadyCount:N0} already on SSD" : "");
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            if (State.Scan is not null)
            {
                // TotalsFor is run on every render against the current ticks, so ticking a box
                // updates these totals on the next render without a new scan.
                var ticked = State.Scan.TotalsFor(State.Ticked);
                // While a copy runs, the live progress report is mixed into the totals. Otherwise
                // only the scan's figures are used.
                var running = State.CopyRunning ? State.Progress : null;
                if (running is not null)
                {
                    // For example, a Total of 500 with 120 copied, 30 already there and 2 failed
                    // gives 152 handled and 348 still to copy. The Max keeps the figure from going
                    // below zero.
                    var handled = running.Copied + running.AlreadyOnSsd + running.Failed;
                    var stillToCopy = Math.Max(0, running.Total - handled);
                    // Bytes left is clamped the same way, so a done count above the total shows
                    // zero rather than a negative size.
                    var bytesLeft = Math.Max(0L, running.BytesTotal - running.BytesDone);
                    builder.OpenElement(198, "div");
                    builder.AddAttribute(199, "class", "folder-total");
                    builder.AddAttribute(200, "aria-live", "off");
                    builder.AddMarkupContent(201, "\n                    Ticked: ");
                    builder.AddContent(202, ticked.Items.ToString("N0"));
                    builder.AddContent(203, " files, ");
                    builder.AddContent(204, ByteFormatter.Format(ticked.Bytes, false));
                    builder.AddMarkupContent(205, ".\n                    ");
                    // Adds what the scan found already present to what the run has copied or found
                    // so far. For example, 40 from the scan, plus 100 copied and 5 found during
                    // the run, shows 145.
                    builder.AddContent(206, (ticked.AlreadyItems + running.Copied + running.AlreadyOnSsd).ToString("N0"));
                    builder.AddMarkupContent(207, " already on the SSD,\n                    ");
                    builder.OpenElement(208, "strong");
                    builder.AddContent(209, stillToCopy.ToString("N0"));
                    builder.AddContent(210, " still to copy (");
                    builder.AddContent(211, ByteFormatter.Format(bytesLeft, false));
                    builder.AddContent(212, ")");
                    builder.CloseElement();
                    builder.AddMarkupContent(213, ".\n                    Time left: ");
                    builder.OpenElement(214, "strong");
                    builder.AddContent(215, FormatTimeLeft(running.TimeLeft));
                    builder.CloseElement();
                    builder.AddMarkupContent(216, ".\n");
                    // The failed count is appended only when above zero, inside the same totals
                    // block.
                    if (running.Failed > 0)
                    {
                        builder.AddContent(217, running.Failed.ToString("N0"));
                        builder.AddContent(218, " failed so far.");
                    }
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(219, "div");
                    builder.AddAttribute(220, "class", "folder-total");
                    builder.AddMarkupContent(221, "\n                    Ticked: ");
                    builder.AddContent(222, ticked.Items.ToString("N0"));
                    builder.AddContent(223, " files, ");
                    builder.AddContent(224, ByteFormatter.Format(ticked.Bytes, false));
                    builder.AddMarkupContent(225, ".\n                    ");
                    builder.AddContent(226, ticked.AlreadyItems.ToString("N0"));
                    builder.AddContent(227, " already on the SSD, ");
                    builder.AddContent(228, ticked.ToCopyItems.ToString("N0"));
                    builder.AddContent(229, " to copy (");
                    builder.AddContent(230, ByteFormatter.Format(ticked.ToCopyBytes, false));
                    builder.AddMarkupContent(231, ").\n                ");
                    builder.CloseElement();
                }
            }
            builder.OpenElement(232, "div");
            builder.AddAttribute(233, "class", "actions");
            builder.AddAttribute(234, "style", "margin-top:14px");
            builder.OpenElement(235, "button");
            builder.AddAttribute(236, "type", "button");
            builder.AddAttribute(237, "class", "btn");
            // Scanning needs an open catalog and a connected phone, and it is blocked while State
            // is busy.
            builder.AddAttribute(238, "disabled", State.Busy || State.Catalog is null || State.Phone is null || !State.Phone.IsConnected);
            builder.AddAttribute(239, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoScan));
            builder.AddContent(240, "Scan phone");
            builder.CloseElement();
            // The scan spinner takes priority. The choose-SSD hint is shown only when no scan is
            // running.
            if (State.Scanning)
            {
                builder.OpenComponent<Spinner>(241);
                builder.AddComponentParameter(242, "Text", State.ScanText);
                builder.CloseComponent();
            }
            else if (State.Catalog is null)
            {
                builder.AddMarkupContent(243, "<span class=\"muted\">Choose the SSD folder first.</span>");
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(244, "\n\n");

        // Options.
        builder.OpenElement(245, "div");
        builder.AddAttribute(246, "class", "card");
        builder.AddMarkupContent(247, "<h2>Options</h2>\n    ");
        builder.OpenElement(248, "div");
        builder.AddAttribute(249, "class", "options");
        builder.OpenElement(250, "label");
        builder.OpenElement(251, "input");
        builder.AddAttribute(252, "type", "checkbox");
        builder.AddAttribute(253, "checked", State.VerifyEveryFile);
        builder.AddAttribute(254, "disabled", State.Busy);
        builder.AddAttribute(255, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetOption(0, e)));
        builder.CloseElement();
        builder.AddContent(256, " Verify every file (read each copy back and compare)");
        builder.CloseElement();
        builder.AddMarkupContent(257, "\n        ");
        builder.OpenElement(258, "label");
        builder.OpenElement(259, "input");
        builder.AddAttribute(260, "type", "checkbox");
        builder.AddAttribute(261, "checked", State.SkipAlreadyOnSsd);
        builder.AddAttribute(262, "disabled", State.Busy);
        builder.AddAttribute(263, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetOption(1, e)));
        builder.CloseElement();
        builder.AddContent(264, " Skip files already on the SSD");
        builder.CloseElement();
        builder.AddMarkupContent(265, "\n        ");
        builder.OpenElement(266, "label");
        builder.OpenElement(267, "input");
        builder.AddAttribute(268, "type", "checkbox");
        builder.AddAttribute(269, "checked", State.OrganizeByDateTaken);
        builder.AddAttribute(270, "disabled", State.Busy);
        builder.AddAttribute(271, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetOption(2, e)));
        builder.CloseElement();
        builder.AddContent(272, " Organize by date taken");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(273, "\n\n");

        // Space check and Start copy.
        builder.OpenElement(274, "div");
        builder.AddAttribute(275, "class", "card");
        builder.AddMarkupContent(276, "<h2>Space check</h2>");
        // SpaceCheck is called on each render. A null result is worded as no scan yet when Scan is
        // null, and otherwise as free space that cannot be read.
        SpaceCheckResult? space = State.SpaceCheck();
        if (space is null)
        {
            builder.OpenElement(277, "div");
            builder.AddAttribute(278, "class", "muted");
            builder.AddContent(279, State.Scan is null
                ? "Scan the phone to see how much space the backup needs."
                : "The SSD's free space can't be read. Check the SSD is plugged in.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(280, "div");
            // The panel class is ok when Fits is true and warn otherwise, and the message text
            // comes straight from the result.
            builder.AddAttribute(281, "class", "panel " + (space.Fits ? "ok" : "warn"));
            builder.AddContent(282, space.Message);
            builder.CloseElement();
        }
        builder.OpenElement(283, "div");
        builder.AddAttribute(284, "class", "actions");
        builder.AddAttribute(285, "style", "margin-top:14px");
        builder.OpenElement(286, "button");
        builder.AddAttribute(287, "type", "button");
        builder.AddAttribute(288, "class", "btn");
        // Uses the _canStart value cached by Refresh, so CanStartCopy is not run during rendering.
        builder.AddAttribute(289, "disabled", !_canStart);
        builder.AddAttribute(290, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoStart));
        builder.AddContent(291, "Start copy");
        builder.CloseElement();
        // The reason is hidden while busy, because the button is then disabled by the run itself
        // and not by a missing step.
        if (!_canStart && !State.Busy && _startReason is not null)
        {
            builder.OpenElement(292, "span");
            builder.AddAttribute(293, "class", "muted");
            builder.AddContent(294, _startReason);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Progress, then the result of the last run.
        if (State.CopyRunning || State.LastResult is not null)
        {
            builder.OpenElement(295, "div");
            builder.AddAttribute(296, "class", "card");
            builder.AddMarkupContent(297, "<h2>Progress</h2>");
            if (State.CopyRunning)
            {
                var progress = State.Progress;
                var percent = Percent(progress);
                builder.OpenElement(298, "div");
                builder.OpenElement(299, "strong");
                // Repeats the run bar's title, percent, speed and time left in the card, and adds
                // the tiles.
                builder.AddContent(300, progress is null ? "Starting..." : $"Copying {progress.Index:N0} of {progress.Total:N0}");
                builder.CloseElement();
                builder.AddContent(301, progress is not null && progress.IsPaused ? " (paused)" : "");
                builder.CloseElement();
                builder.AddMarkupContent(302, "\n            ");
                builder.OpenElement(303, "div");
                builder.AddAttribute(304, "class", "bar");
                builder.AddAttribute(305, "role", "progressbar");
                builder.AddAttribute(306, "aria-valuemin", "0");
                builder.AddAttribute(307, "aria-valuemax", "100");
                builder.AddAttribute(308, "aria-valuenow", percent);
                builder.OpenElement(309, "div");
                builder.AddAttribute(310, "style", "width:" + percent + "%");
                builder.CloseElement();
                builder.CloseElement();
                if (progress is not null)
                {
                    builder.OpenElement(311, "div");
                    builder.AddAttribute(312, "class", "stats");
                    builder.OpenElement(313, "span");
                    builder.AddContent(314, ByteFormatter.Format(progress.BytesDone, false));
                    builder.AddContent(315, " of ");
                    builder.AddContent(316, ByteFormatter.Format(progress.BytesTotal, false));
                    builder.CloseElement();
                    builder.AddMarkupContent(317, "\n                    ");
                    builder.OpenElement(318, "span");
                    builder.AddContent(319, "Speed: ");
                    builder.AddContent(320, progress.BytesPerSecond > 0d
                        ? ByteFormatter.Format((long)progress.BytesPerSecond, false) + "/s"
                        : "working it out");
                    builder.CloseElement();
                    builder.AddMarkupContent(321, "\n                    ");
                    builder.OpenElement(322, "span");
                    builder.AddContent(323, "Time left: ");
                    builder.AddContent(324, FormatTimeLeft(progress.TimeLeft));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(325, "\n                ");
                    builder.OpenElement(326, "div");
                    builder.AddAttribute(327, "class", "current-file");
                    builder.AddContent(328, progress.CurrentFile);
                    builder.CloseElement();
                    // TilesFor returns a RenderFragment. AddContent places it in its own region,
                    // so its sequence numbers starting at 0 do not clash with this method's
                    // numbers.
                    builder.AddContent(329, TilesFor(progress.Copied, progress.Verified, progress.AlreadyOnSsd, progress.Failed));
                }
                builder.AddMarkupContent(330, "<div class=\"muted\">Pause and Stop are in the bar at the top of the page.</div>");
            }
            else
            {
                var result = State.LastResult;
                if (result is not null)
                {
                    builder.OpenElement(331, "div");
                    builder.OpenElement(332, "strong");
                    // A stop takes priority in the heading. Otherwise zero failures reads as fully
                    // verified, and any failures read as done with problems.
                    builder.AddContent(333, result.WasStopped
                        ? "Stopped."
                        : result.Failed == 0 ? "Done. Every file is verified." : "Done, with problems.");
                    builder.CloseElement();
                    builder.CloseElement();
                    // A disconnect adds a warning with the steps to resume. The wording promises
                    // that only files not yet copied are copied again.
                    if (result.PhoneDisconnected)
                    {
                        builder.AddMarkupContent(334, "<div class=\"panel warn\" style=\"margin-top:10px\">\n                    Stopped: the phone was disconnected. Plug it back in, unlock it, choose Reconnect, then Start copy again.\n                    Only the files not yet copied will be copied.\n                </div>");
                    }
                    builder.AddMarkupContent(335, "<div style=\"height:10px\"></div>");
                    builder.AddContent(336, TilesFor(result.Copied, result.Verified, result.AlreadyOnSsd, result.Failed));
                    // The failure list is drawn only when there are failures, with one entry per
                    // failure giving its phone path and error text.
                    if (result.Failures.Count > 0)
                    {
                        builder.AddMarkupContent(337, "<div>These files could not be copied. Running the copy again retries them:</div>\n                ");
                        builder.OpenElement(338, "ul");
                        builder.AddAttribute(339, "class", "failures");
                        foreach (CopyFailure failure in result.Failures)
                        {
                            builder.OpenElement(340, "li");
                            builder.AddContent(341, failure.PhonePath);
                            builder.AddContent(342, ": ");
                            builder.AddContent(343, failure.Error);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    // If a scan is running while a result is shown, a spinner says the folder list
                    // is being updated.
                    if (State.Scanning)
                    {
                        builder.OpenElement(344, "div");
                        builder.AddAttribute(345, "style", "margin-top:10px");
                        builder.OpenComponent<Spinner>(346);
                        builder.AddComponentParameter(347, "Text", "Updating the folder list...");
                        builder.CloseComponent();
                        builder.CloseElement();
                    }
                    // The link to the next step is shown with every finished result, whether the
                    // run was stopped or failed.
                    builder.AddMarkupContent(348, "<div class=\"actions\" style=\"margin-top:14px\"><a class=\"btn\" href=\"/ranges\">Next: Verified date ranges</a></div>");
                }
            }
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Subscribes before the first Refresh, so _canStart is correct on the first render and then
    /// kept current by OnChanged.
    /// </summary>
    protected override void OnInitialized()
    {
        State.Changed += OnChanged;
        Refresh();
    }

    /// <summary>
    /// InvokeAsync runs Refresh and StateHasChanged on the renderer's dispatcher, whichever thread
    /// raised Changed, and the new _canStart is in place before the render it requests.
    /// </summary>
    private void OnChanged()
        => InvokeAsync(() => { Refresh(); StateHasChanged(); });

    /// <summary>
    /// Only recomputes the cached start flag and reason. The callers decide when the page renders.
    /// </summary>
    private void Refresh()
    {
        _canStart = State.CanStartCopy(out _startReason);
    }

    /// <summary>
    /// Clearing the field is enough, because the EventCallback re-renders the page after the
    /// handler returns.
    /// </summary>
    private void DismissError() => _error = null;

    // The user has dealt with the phone problem, so the banner goes away.
    private void DismissPhoneError() => State.ClearPhoneError();

    /// <summary>
    /// The old error is cleared first, so a success leaves no stale message. A null value falls
    /// back to Mtp.
    /// </summary>
    private async Task ChangeSourceKind(ChangeEventArgs e)
    {
        _error = null;
        try
        {
            await State.ChoosePhoneSourceKindAsync(e.Value?.ToString() ?? "Mtp");
        }
        catch (Exception ex)
        {
            _error = "Could not switch the phone source: " + ex.Message
                   + "\nChoose the phone source again.";
        }
    }

    /// <summary>
    /// The placeholder option gives an empty or null value, which returns before any connection
    /// attempt.
    /// </summary>
    private async Task ChangeDevice(ChangeEventArgs e)
    {
        _error = null;
        var id = e.Value?.ToString();
        if (string.IsNullOrEmpty(id))
        {
            return;
        }
        try
        {
            await State.ChooseMtpDeviceAsync(id);
        }
        catch (Exception ex)
        {
            _error = "Could not connect to that phone: " + ex.Message
                   + "\nChoose Reconnect and try again.";
        }
    }

    /// <summary>
    /// Each failure message names the action that failed and says what to try next, for the alert
    /// card to show.
    /// </summary>
    private async Task DoRefresh()
    {
        _error = null;
        try
        {
            await State.RefreshDevicesAsync();
        }
        catch (Exception ex)
        {
            _error = "Could not look for the phone: " + ex.Message
                   + "\nChoose Reconnect to try again.";
        }
    }

    /// <summary>
    /// Draws four tiles in a fixed order: copied, verified, already on SSD and failed. The failed
    /// tile gets the bad class only when its count is above zero.
    /// </summary>
    private static RenderFragment TilesFor(int copied, int verified, int already, int failed)
        => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "tiles");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "tile");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "num");
            builder.AddContent(6, copied.ToString("N0"));
            builder.CloseElement();
            builder.AddMarkupContent(7, "<div class=\"cap\">Copied</div>");
            builder.CloseElement();
            builder.AddMarkupContent(8, "\n            ");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "tile");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "num");
            builder.AddContent(13, verified.ToString("N0"));
            builder.CloseElement();
            builder.AddMarkupContent(14, "<div class=\"cap\">Verified</div>");
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n            ");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "tile");
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "num");
            builder.AddContent(20, already.ToString("N0"));
            builder.CloseElement();
            builder.AddMarkupContent(21, "<div class=\"cap\">Already on SSD</div>");
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n            ");
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "tile " + (failed > 0 ? "bad" : ""));
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "num");
            builder.AddContent(27, failed.ToString("N0"));
            builder.CloseElement();
            builder.AddMarkupContent(28, "<div class=\"cap\">Failed</div>");
            builder.CloseElement();
            builder.CloseElement();
        };

    // Percent of the run. Counts files while the size is still being worked
    // out, then bytes once the scan has totalled them.
    private static int Percent(CopyProgress? p)
    {
        // No report yet means 0 percent.
        if (p is null)
        {
            return 0;
        }
        // A byte total of zero or less means sizes are not known yet, so file counts are used
        // instead.
        if (p.BytesTotal <= 0)
        {
            // For example, Index 3 of Total 12 gives 300 / 12 = 25. Integer division drops any
            // fraction, and a Total of zero returns 0 instead of dividing by zero.
            return p.Total <= 0 ? 0 : p.Index * 100 / p.Total;
        }
        // Long arithmetic avoids overflow on large sizes. For example, 750,000,000 done of
        // 1,000,000,000 gives 75, and the clamp keeps the result within 0 to 100.
        return (int)Math.Clamp(p.BytesDone * 100 / p.BytesTotal, 0, 100);
    }

    /// <summary>
    /// For example, 1 h 5 min 3 s shows as 1:05:03, 4 min 7 s as 4:07, and 25 hours as 25:00:00
    /// because TotalHours is used. Null shows as working it out.
    /// </summary>
    private static string FormatTimeLeft(TimeSpan? t)
        => t is { } v
            ? v.TotalHours >= 1
                ? $"{(int)v.TotalHours}:{v.Minutes:00}:{v.Seconds:00}"
                : $"{v.Minutes}:{v.Seconds:00}"
            : "working it out";

    /// <summary>
    /// The dialog starts at the saved test folder. _error is cleared only after
    /// ChooseTestPhoneFolder succeeds, so cancelling keeps any earlier message on screen.
    /// </summary>
    private void ChoosePhone()
    {
        try
        {
            var path = Picker.Pick("Choose the test phone folder",
                State.Settings.TestPhoneFolder);
            if (path is null)
            {
                return;
            }
            State.ChooseTestPhoneFolder(path);
            _error = null;
        }
        catch (Exception ex)
        {
            _error = "Could not use that folder: " + ex.Message
                   + "\nChoose Change... and pick the test phone folder again.";
        }
    }

    // The catalog database is opened off this thread, because that can take
    // a moment and would freeze the window.
    private async Task ChooseSsd()
    {
        // Declared outside the try, so the chosen path is still in scope for the open step and its
        // error message.
        string? folder;
        try
        {
            folder = Picker.Pick("Choose the SSD folder for the backup", State.Settings.SsdFolder);
        }
        catch (Exception ex)
        {
            // A failing dialog returns before _opening is set, so the spinner never appears and
            // the buttons stay enabled.
            _error = "The folder dialog could not open: " + ex.Message;
            return;
        }
        if (folder is null)
        {
            return;
        }

        // _opening is set and the page is rendered before the await, so the spinner shows and the
        // Change buttons are disabled while the catalog opens.
        _opening = true;
        _error = null;
        StateHasChanged();
        try
        {
            // ChooseSsdFolder runs on the thread pool. Any exception it throws comes back at the
            // await and is caught below.
            await Task.Run(() => State.ChooseSsdFolder(folder));
        }
        catch (Exception ex)
        {
            _error = $"The SSD folder {folder} can't be used: {ex.Message}\n"
                   + "Check the SSD is plugged in and the folder can be written to, then choose Change... again.";
        }
        finally
        {
            // The finally block always clears _opening and recomputes the start flag, even after
            // an error. The EventCallback then re-renders once the handler completes.
            _opening = false;
            Refresh();
        }
    }

    private void Toggle(string path, ChangeEventArgs e)
    {
        // Only a true boolean value ticks the folder. Any other value, including null, removes it.
        if (e.Value is bool on && on)
        {
            State.Ticked.Add(path);
        }
        else
        {
            State.Ticked.Remove(path);
        }
        // State.Ticked is edited in place, and Raise follows so State sees the change. This page
        // recomputes _canStart only in Refresh.
        State.Raise();
    }

    /// <summary>
    /// The index comes from the three Options checkboxes: 0 sets verify, 1 sets skip, and any other
    /// number sets organize by date taken.
    /// </summary>
    private void SetOption(int which, ChangeEventArgs e)
    {
        var on = e.Value is bool b && b;
        if (which == 0) State.VerifyEveryFile = on;
        else if (which == 1) State.SkipAlreadyOnSsd = on;
        else State.OrganizeByDateTaken = on;
        State.Raise();
    }

    // A failed or cancelled scan comes back here as an exception, shown with
    // what to do next.
    private async Task DoScan()
    {
        _error = null;
        try
        {
            await State.ScanAsync();
        }
        catch (Exception ex)
        {
            // When the message is blank, the exception type and its HResult in eight hex digits
            // are shown instead, for example IOException (code 0xFFFFFFFF) for an HResult of -1.
            var detail = string.IsNullOrWhiteSpace(ex.Message)
                ? $"{ex.GetType().Name} (code 0x{ex.HResult:X8})"
                : ex.Message;
            // The advice depends on the source mode: unlocking and reconnecting for a USB phone,
            // or checking that the folders are still there for a test folder.
            _error = State.IsMtp
                ? "The scan did not finish: " + detail + "\n"
                  + "The phone may have locked or gone to sleep. Unlock it, choose File transfer in the USB notification, "
                  + "choose Reconnect in the From card at the top, then choose Scan phone again."
                : "The scan did not finish: " + detail + "\n"
                  + "Check the phone folder and the SSD are still there, then choose Scan phone again.";
        }
    }

    private void DoStart()
    {
        _error = null;
        try
        {
            // Only what StartCopy throws before it returns reaches this catch. The run's progress
            // and result are shown from State.Progress and State.LastResult.
            State.StartCopy();
        }
        catch (Exception ex)
        {
            _error = "The copy could not start: " + ex.Message;
        }
    }

    /// <summary>
    /// Unsubscribing stops State from calling OnChanged on this page after it is gone.
    /// </summary>
    public void Dispose() => State.Changed -= OnChanged;
}
