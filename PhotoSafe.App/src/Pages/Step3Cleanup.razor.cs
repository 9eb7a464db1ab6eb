/*
 * Shows the cleanup checklist, with one row per date range from the shared AppState: the range,
 * its SSD count, a box for the count Google Photos showed, a status and the row's actions. The
 * page only reads AppState while rendering and changes it only through AppState calls: load, set
 * count, mark deleted and remove from checklist. The three row actions all go through RunAsync,
 * which marks the row busy while the call runs. Rows load on first init when a catalog is chosen
 * and nothing is loaded or loading, and again from OnChanged under the same conditions. The
 * Changed subscription made in OnInitializedAsync is removed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PhotoSafe.App.Components;
using PhotoSafe.Core.Cleanup;

namespace PhotoSafe.App.Pages;

/// Step 3, clean up Google Photos.
/// Nothing here touches Google Photos: the app cannot and does not delete anything there.
/// The user deletes the range by hand at photos.google.com and reports back the count that
/// Google Photos showed, which the app compares with the SSD count.
[Route("/cleanup")]
public sealed class Step3Cleanup : ComponentBase, IDisposable
{
    /// <summary>
    /// These constants hold fixed HTML passed to AddMarkupContent, which inserts it unescaped, so
    /// only literal text belongs in them.
    /// </summary>
    private const string HeaderMarkup =
        "<div class=\"step-header\"><div class=\"step-of\">Step 3 of 3</div>\n    <h1>Clean up Google Photos</h1>\n    <p>Delete each verified range yourself at photos.google.com, then check the counts here.</p></div>\n\n";

    private const string NoCatalogMarkup =
        "<div class=\"card\"><p>The SSD folder is not chosen (or the SSD is not plugged in). <a href=\"/\">Go to Step 1</a> and choose the To folder.</p></div>";

    private const string WarningMarkup =
        "<div class=\"panel warn\" role=\"note\"><strong>Careful:</strong> Google Photos deletes everything in the range, not just what came from this phone.\n    </div>";

    private const string NoRangesMarkup =
        "<p>No ranges chosen yet. <a href=\"/ranges\">Go to Step 2</a> and tick the ranges to clean up.</p>";

    private const string TableHeadMarkup =
        "<thead><tr><th scope=\"col\">From</th>\n                                <th scope=\"col\">To</th>\n                                <th scope=\"col\" class=\"num\">On SSD</th>\n                                <th scope=\"col\">Google Photos shows</th>\n                                <th scope=\"col\">Status</th>\n                                <th scope=\"col\">Actions</th></tr></thead>\n                        ";

    private const string CellGap = "\n                                    ";

    private const string InstructionsMarkup =
        "<aside class=\"card side-panel\" aria-label=\"Instructions\"><h2>How to delete a range</h2>\n            <ol><li>Choose <strong>Open Google Photos</strong> and sign in. Google Photos has no date boxes: you find the days by scrolling.</li>\n                <li>Note the <strong>From</strong> (oldest day) and <strong>To</strong> (newest day) dates on the row here.</li>\n                <li>\n                    In Google Photos the newest photos are at the top, and each group has a date heading such as \"Fri 13 Nov\".\n                    Scroll down to the <strong>To</strong> date. For an older range, drag the thin bar at the far right edge of the window\n                    (it shows years and months) to get there quickly.\n                </li>\n                <li>Hover over the first photo of that day and click the small circle in its top-left corner to tick it.</li>\n                <li>\n                    Scroll down to the <strong>From</strong> date, hold <strong>Shift</strong> and click the circle on the last photo of that day.\n                    Everything between the two ticked photos is selected.\n                </li>\n                <li>Read the count at the top left of Google Photos (\"1,234 selected\") and type that number into the \"Google Photos shows\" box here.</li>\n                <li>\n                    Only if the status says <strong>Counts match</strong>: click the trash icon in Google Photos, then <strong>Move to trash</strong>.\n                    If it says more or fewer, don't delete: check the first and last photo you ticked.\n                </li>\n                <li>Come back here and choose <strong>Mark as deleted</strong>.</li></ol>\n            <p class=\"muted\">\n                Trash keeps items for 60 days. Don't empty it until you have checked the SSD.\n                Deleting in Google Photos also removes the copies on the phone.\n            </p></aside>";

    /// <summary>
    /// Holds the catalog, the cleanup rows, the loading flags and the cleanup error; its Changed
    /// event is what makes this page re-render when they change elsewhere.
    /// </summary>
    [Inject] private AppState State { get; set; } = null!;

    /// <summary>
    /// The error from this page's own actions, shown in the first alert; every action sets it back
    /// to null before it starts.
    /// </summary>
    private string? _error;
    /// <summary>
    /// The spinner wording for busy rows; one value serves all of them, so the action started last
    /// sets the wording for every busy row.
    /// </summary>
    private string _busyText = string.Empty;
    /// <summary>
    /// Record ids of rows with an AppState call in flight. A row in this set shows a spinner and
    /// has its controls disabled; while the set is not empty, Refresh is disabled and OnChanged
    /// starts no reload.
    /// </summary>
    private readonly HashSet<long> _busyIds = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, HeaderMarkup);
        // There are two alerts: this page's own error and the cleanup error kept on AppState.
        // AlertCard renders nothing while its message is empty, so both are always added.
        AddAlert(builder, 1, _error, DismissError);
        builder.AddMarkupContent(2, "\n");
        AddAlert(builder, 3, State.CleanupError, DismissCleanupError);

        // Without a catalog there is nothing to list, so the page stops after the alerts and
        // points back to Step 1.
        if (State.Catalog is null)
        {
            builder.AddMarkupContent(4, NoCatalogMarkup);
            return;
        }

        builder.AddMarkupContent(5, WarningMarkup);
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "cleanup-layout");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "card");
        builder.AddMarkupContent(10, "<h2>Ranges to clean up</h2>\n\n            ");

        // The regions give each helper its own sequence numbers starting at 0, so the helpers'
        // numbering cannot clash with this method's.
        builder.OpenRegion(11);
        RenderToolbar(builder);
        builder.CloseRegion();

        builder.OpenRegion(12);
        // Rows are checked before the loading flag. During a Refresh the existing rows stay on
        // screen and only the toolbar spinner shows; this inline spinner appears only while
        // loading with no rows yet.
        if (State.Cleanup.Count > 0)
        {
            RenderRanges(builder);
        }
        else if (State.LoadingCleanup)
        {
            AddSpinner(builder, 0, "Reading the catalog...");
        }
        else
        {
            builder.AddMarkupContent(1, NoRangesMarkup);
        }
        builder.CloseRegion();

        builder.CloseElement();
        builder.AddMarkupContent(13, "\n\n        ");
        // The instructions panel sits beside the card, inside the same cleanup-layout div.
        builder.AddMarkupContent(14, InstructionsMarkup);
        builder.CloseElement();
    }

    /// <summary>
    /// Adds an AlertCard even for a null message. Dismiss is wrapped in an EventCallback bound to
    /// this page, so the page re-renders after it runs.
    /// </summary>
    private void AddAlert(RenderTreeBuilder builder, int sequence, string? message, Action dismiss)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<AlertCard>(0);
        builder.AddComponentParameter(1, nameof(AlertCard.Message), message);
        builder.AddComponentParameter(2, nameof(AlertCard.OnDismiss), EventCallback.Factory.Create(this, dismiss));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void AddSpinner(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Spinner>(0);
        builder.AddComponentParameter(1, nameof(Spinner.Text), text);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "actions");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "btn");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenGooglePhotos));
        builder.AddContent(6, "Open Google Photos");
        builder.CloseElement();

        builder.AddMarkupContent(7, "\n                ");

        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "class", "btn btn-secondary");
        // A false value leaves the disabled attribute out. Refresh is held back while a load runs
        // or any row is saving, so a reload is not started in the middle of a save.
        builder.AddAttribute(11, "disabled", State.LoadingCleanup || _busyIds.Count > 0);
        // The explicit Func<Task> picks the overload that awaits LoadCleanupAsync, so the page
        // re-renders when the load has finished.
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(State.LoadCleanupAsync)));
        builder.AddContent(13, "Refresh");
        builder.CloseElement();

        if (State.LoadingCleanup)
        {
            AddSpinner(builder, 14, "Reading the catalog...");
        }

        builder.CloseElement();
    }

    private void RenderRanges(RenderTreeBuilder builder)
    {
        // Example: 3 rows with 1 deleted render "3 ranges · 1 deleted · 2 still to do"; with a
        // single row the plural s is dropped.
        int total = State.Cleanup.Count;
        int deleted = State.Cleanup.Count(r => r.IsDeleted);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "folder-total");
        builder.AddContent(2, total.ToString("N0"));
        builder.AddContent(3, " range");
        builder.AddContent(4, total == 1 ? "" : "s");
        builder.AddMarkupContent(5, " &middot;\n                    ");
        builder.AddContent(6, deleted.ToString("N0"));
        builder.AddContent(7, " deleted · ");
        builder.AddContent(8, (total - deleted).ToString("N0"));
        builder.AddMarkupContent(9, " still to do\n                ");
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "table-wrap");
        builder.OpenElement(12, "table");
        builder.AddAttribute(13, "class", "ranges");
        builder.AddMarkupContent(14, TableHeadMarkup);
        builder.OpenElement(15, "tbody");
        foreach (var row in State.Cleanup)
        {
            // Every row goes in a region with the same sequence number, so RenderRow's numbering
            // restarts at 0 for each row and the rows are matched in list order.
            builder.OpenRegion(16);
            RenderRow(builder, row);
            builder.CloseRegion();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderRow(RenderTreeBuilder builder, CleanupRow row)
    {
        // Busy is tracked per row, so one row can be saving while the other rows stay usable.
        bool busy = _busyIds.Contains(row.Record.Id);
        string from = row.Record.FromDate.ToString("yyyy-MM-dd");
        string to = row.Record.ToDate.ToString("yyyy-MM-dd");

        builder.OpenElement(0, "tr");
        builder.AddAttribute(1, "class", row.IsDeleted ? "deleted" : "");

        builder.OpenElement(2, "td");
        builder.AddContent(3, from);
        builder.CloseElement();
        builder.AddMarkupContent(4, CellGap);

        builder.OpenElement(5, "td");
        builder.AddContent(6, to);
        builder.CloseElement();
        builder.AddMarkupContent(7, CellGap);

        builder.OpenElement(8, "td");
        builder.AddAttribute(9, "class", "num");
        builder.AddContent(10, "On SSD: ");
        builder.AddContent(11, row.Record.OnSsdCount.ToString("N0"));
        builder.AddContent(12, " item");
        builder.AddContent(13, row.Record.OnSsdCount == 1 ? "" : "s");
        builder.CloseElement();
        builder.AddMarkupContent(14, CellGap);

        builder.OpenElement(15, "td");
        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "type", "number");
        builder.AddAttribute(18, "min", "0");
        builder.AddAttribute(19, "step", "1");
        builder.AddAttribute(20, "class", "count-box");
        builder.AddAttribute(21, "aria-label", "Google Photos shows for " + from + " to " + to);
        // A null count leaves the box empty. The value is set from the stored count on every
        // render, which is how a reload after bad input puts the old number back.
        builder.AddAttribute(22, "value", row.Record.GoogleCount);
        // A deleted row stays locked, and so does a row while its own save runs.
        builder.AddAttribute(23, "disabled", row.IsDeleted || busy);
        // onchange fires when the value is committed, not on each keystroke. The raw text goes to
        // SaveCountAsync, which does all the parsing.
        builder.AddAttribute(24, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SaveCountAsync(row, e.Value?.ToString())));
        // The renderer then tracks the typed text as the box's value, so a reload that puts the
        // same stored count back still reaches the box.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, CellGap);

        builder.OpenElement(26, "td");
        builder.AddAttribute(27, "class", "status-cell");
        builder.OpenRegion(28);
        RenderStatus(builder, row, busy);
        builder.CloseRegion();
        builder.CloseElement();
        builder.AddMarkupContent(29, CellGap);

        builder.OpenElement(30, "td");
        builder.AddAttribute(31, "class", "actions-cell");
        // A deleted row gets an empty actions cell. Mark as deleted appears only when the row
        // reports CanMarkDeleted, while Remove from checklist is offered on every row not yet
        // deleted.
        if (!row.IsDeleted)
        {
            if (row.CanMarkDeleted)
            {
                builder.OpenElement(32, "button");
                builder.AddAttribute(33, "type", "button");
                builder.AddAttribute(34, "class", "btn btn-small");
                builder.AddAttribute(35, "disabled", busy);
                builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MarkDeletedAsync(row)));
                builder.AddContent(37, "Mark as deleted");
                builder.CloseElement();
            }
            builder.OpenElement(38, "button");
            builder.AddAttribute(39, "type", "button");
            builder.AddAttribute(40, "class", "btn btn-secondary btn-small");
            builder.AddAttribute(41, "disabled", busy);
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(row)));
            builder.AddContent(43, "Remove from checklist");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Shows one status per row, checked in order: a spinner while busy, then the deletion date
    /// once deleted, otherwise the comparison outcome. When the row is not ready, the blocked text
    /// and a Step 1 link come before that outcome.
    /// </summary>
    private void RenderStatus(RenderTreeBuilder builder, CleanupRow row, bool busy)
    {
        if (busy)
        {
            AddSpinner(builder, 0, _busyText);
            return;
        }

        if (row.IsDeleted)
        {
            builder.OpenElement(1, "span");
            builder.AddAttribute(2, "class", "status-ready");
            builder.AddContent(3, "Deleted on ");
            // The format d MMM yyyy gives the day without a leading zero, a short month name and a
            // four-digit year.
            builder.AddContent(4, row.Record.DeletedOn.Value.ToString("d MMM yyyy"));
            builder.CloseElement();
            return;
        }

        if (!row.IsReady)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "status-blocked");
            builder.AddContent(7, row.BlockedText);
            builder.AddContent(8, " ");
            builder.AddMarkupContent(9, "<a href=\"/\">Step 1</a>");
            builder.CloseElement();
        }

        var outcome = row.Outcome;
        // NotEntered is shown muted, Match in the ready style, and every other kind in the blocked
        // style.
        string cssClass = outcome.Kind switch
        {
            CleanupCompare.NotEntered => "muted",
            CleanupCompare.Match => "status-ready",
            _ => "status-blocked",
        };
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", cssClass);
        builder.AddContent(12, outcome.Text);
        builder.CloseElement();
    }

    /// <summary>
    /// The page subscribes before the first load, so Changed events raised during that load
    /// re-render it. The load starts only when a catalog is chosen and rows are neither loaded nor
    /// loading, so coming back to the page does not reload.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        State.Changed += OnChanged;
        if (!State.CleanupLoaded && !State.LoadingCleanup && State.Catalog is not null)
        {
            await State.LoadCleanupAsync();
        }
    }

    /// <summary>
    /// Changed can be raised outside the renderer's context, so the handler runs through
    /// InvokeAsync. The reload check also needs _busyIds to be empty; the load task is not awaited,
    /// so StateHasChanged runs straight away.
    /// </summary>
    private void OnChanged() => InvokeAsync(() =>
    {
        // A catalogue folder can be chosen on another page while this one is open.
        if (!State.CleanupLoaded && !State.LoadingCleanup && _busyIds.Count == 0 && State.Catalog is not null)
        {
            _ = State.LoadCleanupAsync();
        }
        StateHasChanged();
    });

    /// <summary>
    /// Clears only the page-level error; the Dismiss button's EventCallback re-renders the page
    /// afterwards.
    /// </summary>
    private void DismissError() => _error = null;
    /// <summary>
    /// The cleanup error is kept on AppState and not on this page, so it is cleared there and
    /// State.Raise is called after it.
    /// </summary>
    private void DismissCleanupError()
    {
        State.CleanupError = null;
        State.Raise();
    }

    /// Opens Google Photos in the user's own browser.
    /// The app never logs in to Google Photos and never opens trash or
    /// automates deletion; it opens the page and the user does the clicking.
    private void OpenGooglePhotos()
    {
        _error = null;
        try
        {
            // UseShellExecute has to be true for a URL to open in the system's default browser;
            // with it false, starting a URL as a process fails.
            Process.Start(new ProcessStartInfo("https://photos.google.com/") { UseShellExecute = true });
        }
        catch (Exception e)
        {
            // The message on failure gives the address, so the user can open it by hand.
            _error = "The browser could not be opened: " + e.Message +
                     "\nOpen https://photos.google.com/ yourself in your browser.";
        }
    }

    /// An empty box clears what was typed; anything else must be a whole number.
    private async Task SaveCountAsync(CleanupRow row, string? text)
    {
        _error = null;
        // null stands for an empty or whitespace-only box and clears the saved count.
        int? value = null;
        if (!string.IsNullOrWhiteSpace(text))
        {
            // Examples: " 498 " trims to 498 and is saved. "-3" parses but is below 0, and "4.5"
            // does not parse, so both set _error and nothing is saved.
            if (!int.TryParse(text.Trim(), out var parsed) || parsed < 0)
            {
                _error = $"\"{text}\" is not a number. Type the whole number Google Photos shows " +
                         $"for {row.Record.FromDate:yyyy-MM-dd} to {row.Record.ToDate:yyyy-MM-dd}, for example 498.";
                // Put the box back to what it was instead of leaving the bad text on screen.
                await State.LoadCleanupAsync();
                return;
            }
            value = parsed;
        }
        await RunAsync(row, "Saving...", () => State.SetGoogleCountAsync(row.Record.Id, value));
    }

    /// <summary>
    /// Both actions pass the row's record id through RunAsync; the wording given is what the row's
    /// spinner shows.
    /// </summary>
    private Task MarkDeletedAsync(CleanupRow row) =>
        RunAsync(row, "Saving...", () => State.MarkDeletedAsync(row.Record.Id));

    private Task RemoveAsync(CleanupRow row) =>
        RunAsync(row, "Removing...", () => State.RemoveFromChecklistAsync(row.Record.Id));

    /// <summary>
    /// The shared wrapper for every row action. It clears the error, marks the row busy and renders
    /// at once, so the spinner shows before the await. Any exception becomes the page error and
    /// does not leave the handler. The finally always frees the row, and the last re-render comes
    /// from the calling EventCallback once its task completes.
    /// </summary>
    private async Task RunAsync(CleanupRow row, string text, Func<Task> action)
    {
        _error = null;
        _busyIds.Add(row.Record.Id);
        _busyText = text;
        StateHasChanged();
        try
        {
            await action();
        }
        catch (Exception e)
        {
            _error = e.Message;
        }
        finally
        {
            _busyIds.Remove(row.Record.Id);
        }
    }

    /// <summary>
    /// Removes the subscription made in OnInitializedAsync, so AppState's event keeps no reference
    /// to a disposed page.
    /// </summary>
    public void Dispose() => State.Changed -= OnChanged;
}
