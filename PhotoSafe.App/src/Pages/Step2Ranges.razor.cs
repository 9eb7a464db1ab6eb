/*
 * Blazor page for step 2 that shows the date ranges held in the shared AppState and lets the user
 * pick a grouping, tick ranges, export them to CSV and save them for the cleanup step. The page
 * subscribes to State.Changed when it starts and unsubscribes in Dispose, so it re-renders
 * whenever shared state moves, including changes raised from other threads. The selection lives in
 * State.Included as (From, To) pairs. Each edit calls State.Raise, which runs OnChanged, refreshes
 * the cached totals and re-renders. Errors, notices and the busy spinner are page-local fields,
 * while range loading and its errors belong to AppState.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PhotoSafe.App.Components;
using PhotoSafe.Core.Ranges;
using PhotoSafe.Core.Space;

namespace PhotoSafe.App.Pages;

// ROUTE: /ranges - Step 2, verified date ranges. Failures stay on the
// page, and until the phone is scanned a note warns that the ranges
// cannot include photos that are not copied yet.
[Route("/ranges")]
public class Step2Ranges : ComponentBase, IDisposable
{
  /// <summary>
  /// Set by dependency injection before OnInitializedAsync runs, so the null! initialisers are
  /// never read.
  /// </summary>
  [Inject] private NavigationManager Nav { get; set; } = null!;
  [Inject] private ISaveFilePicker SavePicker { get; set; } = null!;
  [Inject] private AppState State { get; set; } = null!;

  /// <summary>
  /// Page-local error shown in the first AlertCard. Load failures use State.RangesError and the
  /// second card instead.
  /// </summary>
  private string? _error;
  private string? _notice;
  /// <summary>
  /// True while an export or save runs. It disables the grouping, the row checkboxes and action
  /// buttons and shows the spinner with _busyText.
  /// </summary>
  private bool _busy;
  private string _busyText = string.Empty;
  /// <summary>
  /// Cached totals of the selected ranges, recomputed by UpdateTotals so rendering does not sum
  /// them on each pass.
  /// </summary>
  private int _selPhotos;
  private int _selVideos;
  private long _selBytes;

  // The latest date the custom fields will accept.
  private string? MaxDate => State.SafeThrough?.ToString("yyyy-MM-dd");

  /// <summary>
  /// Subscribes before loading so that Changed events raised while the load runs reach this page.
  /// </summary>
  protected override async Task OnInitializedAsync()
  {
    State.Changed += OnChanged;
    UpdateTotals();
    // Starts a load only when none has finished or is running and the app is not busy. This stops
    // a revisit of the page from reloading or starting a second concurrent load.
    if (!State.RangesLoaded && !State.LoadingRanges && !State.Busy)
      await State.LoadRangesAsync();
  }

  /// <summary>
  /// Changed may fire off the renderer's thread, so the work is marshalled with InvokeAsync. The
  /// task is discarded because an event handler cannot await it.
  /// </summary>
  private void OnChanged()
  {
    _ = InvokeAsync(() =>
    {
      UpdateTotals();
      // Same guard as on start, plus a catalog check. While no SSD folder is chosen nothing loads,
      // and the first Changed event after a catalog appears starts the load.
      if (!State.RangesLoaded && !State.LoadingRanges && !State.Busy
          && State.Catalog != null)
        _ = State.LoadRangesAsync();
      // Needed because a Changed event is not a UI event, and Blazor would not re-render on its
      // own.
      StateHasChanged();
    });
  }

  private void UpdateTotals()
  {
    // Takes one snapshot so all three sums see the same ranges. For example, ranges with 120 and
    // 30 photos give _selPhotos = 150.
    var chosen = State.IncludedRanges.ToList();
    _selPhotos = chosen.Sum(r => r.Photos);
    _selVideos = chosen.Sum(r => r.Videos);
    _selBytes = chosen.Sum(r => r.SizeBytes);
  }

  private void DismissError() => _error = null;

  /// <summary>
  /// The error lives in shared state, so Raise is needed for this page and any other subscriber to
  /// redraw without it.
  /// </summary>
  private void DismissRangesError()
  {
    State.RangesError = null;
    State.Raise();
  }

  /// <summary>
  /// Clears the selection because the (From, To) keys of the old grouping would not match the
  /// ranges of the new one. For example, a month key such as March would not match a whole year.
  /// </summary>
  private async Task ChooseGrouping(RangeGrouping grouping)
  {
    _error = null;
    State.Grouping = grouping;
    State.Included.Clear();
    _notice = null;
    // Loads with the new grouping. For Custom it uses whatever dates are already in
    // State.CustomFrom and CustomTo, without the validation that Apply runs.
    await State.LoadRangesAsync();
  }

  private async Task ApplyCustomAsync()
  {
    _error = null;
    // Returns an error message or null. On an error no load happens and the current selection is
    // kept.
    var problem = RangeBuilder.ValidateCustom(
        State.CustomFrom, State.CustomTo, State.SafeThrough);
    if (problem != null) { _error = problem; return; }
    State.Included.Clear();
    await State.LoadRangesAsync();
  }

  /// <summary>
  /// Ranges are identified by their (From, To) pair, so the same days stay ticked after a Refresh
  /// that returns the same ranges.
  /// </summary>
  private void Toggle(DateRange range, bool on)
  {
    if (on) State.Included.Add((range.From, range.To));
    else State.Included.Remove((range.From, range.To));
    State.Raise();
  }

  /// <summary>
  /// Adds only ranges whose status is Ready and keeps anything already ticked, so it widens the
  /// selection and never narrows it.
  /// </summary>
  private void SelectAllReady()
  {
    foreach (var r in State.Ranges.Where(
        r => r.Status == RangeStatus.Ready))
      State.Included.Add((r.From, r.To));
    State.Raise();
  }

  private void ClearSelection()
  {
    State.Included.Clear();
    State.Raise();
  }

  // Writing the CSV runs off the UI thread with the usual spinner.
  private async Task ExportAsync()
  {
    _error = null;
    try
    {
      var path = SavePicker.PickCsv("Export ranges",
          $"PhotoSafe-ranges-{DateTime.Now:yyyy-MM-dd}.csv",
          State.Catalog?.SsdFolder);
      // A null path means the picker was cancelled. The early return skips the spinner, and
      // finally just resets _busy.
      if (path == null) return;

      _busy = true;
      _busyText = "Writing the CSV file...";
      // Forces a render now so the spinner shows before the await. Otherwise the page would only
      // redraw when the handler returns.
      StateHasChanged();
      // Copies the selection on the UI thread so the worker never reads shared state while the
      // user changes it.
      var chosen = State.IncludedRanges.ToList();
      await Task.Run(() => RangeCsvExporter.WriteFile(path, chosen));
      // Builds the count with its plural. For example, 1 gives "Saved 1 range to …" and 3 gives
      // "Saved 3 ranges to …".
      _notice = $"Saved {chosen.Count:N0} range"
          + $"{(chosen.Count == 1 ? "" : "s")} to {path}";
    }
    catch (Exception ex)
    {
      // Also catches picker failures, so any error leaves the user on the page with a message. The
      // re-render after the handler completes hides the spinner.
      _error = "The CSV file could not be saved: " + ex.Message
          + "\nChoose another folder or file name and try Export CSV again.";
    }
    finally { _busy = false; }
  }

  // Step 3 needs the ranges stored on the SSD. Saving them writes to
  // the external SSD, so it runs off the UI thread and shows the
  // spinner.
  private async Task NextAsync()
  {
    _error = null;
    _busy = true;
    _busyText = "Saving the selected ranges...";
    StateHasChanged();
    try
    {
      // Navigation happens only after the save succeeds. A failure keeps the user here with the
      // selection intact.
      await Task.Run(State.SaveIncludedForCleanup);
      Nav.NavigateTo("/cleanup");
    }
    catch (Exception ex)
    {
      _error = "The selected ranges could not be saved: " + ex.Message
          + "\nCheck that the SSD is plugged in, then choose Next again.";
    }
    finally { _busy = false; }
  }

  /// <summary>
  /// Removes the handler so the shared AppState stops calling into this page after it is gone.
  /// </summary>
  public void Dispose() => State.Changed -= OnChanged;

  /// <summary>
  /// Sequence numbers are fixed constants, and inside loops the same numbers repeat each iteration,
  /// which is how Blazor's diffing expects them.
  /// </summary>
  protected override void BuildRenderTree(RenderTreeBuilder builder)
  {
    builder.AddMarkupContent(0, "<div class=\"step-header\"><div class=\"step-of\">Step 2 of 3</div>\n    <h1>Verified date ranges</h1>\n    <p>Whole-day date ranges where every item is verified on the SSD. Tick the ranges you want to clean up in Google Photos.</p></div>\n\n");
    builder.OpenComponent<AlertCard>(1);
    builder.AddComponentParameter(2, "Message", _error);
    builder.AddComponentParameter(3, "OnDismiss",
        EventCallback.Factory.Create(this, DismissError));
    builder.CloseComponent();
    builder.AddMarkupContent(4, "\n");
    // Shows load failures from AppState, which survive navigation because they live in shared
    // state.
    builder.OpenComponent<AlertCard>(5);
    builder.AddComponentParameter(6, "Message", State.RangesError);
    builder.AddComponentParameter(7, "OnDismiss",
        EventCallback.Factory.Create(this, DismissRangesError));
    builder.CloseComponent();

    if (_notice != null)
    {
      builder.OpenElement(8, "div");
      builder.AddAttribute(9, "class", "panel ok");
      builder.AddAttribute(10, "role", "status");
      builder.AddContent(11, _notice);
      builder.CloseElement();
    }

    // Without a catalog, the early return leaves only the header, the alerts and any notice on the
    // page.
    if (State.Catalog == null)
    {
      builder.AddMarkupContent(12, "<div class=\"card\"><p>The SSD folder is not chosen (or the SSD is not plugged in). <a href=\"/\">Go to Step 1</a> and choose the To folder.</p></div>");
      return;
    }

    // Shown only after a load, when the loaded ranges were built without phone scan data.
    if (!State.RangesIncludeScan && State.RangesLoaded)
    {
      builder.AddMarkupContent(13, "<div class=\"panel warn\" role=\"note\">\n            PhotoSafe has not looked at the phone since it started. <a href=\"/\">Scan the phone in Step 1</a> so ranges can include photos that are not copied yet.\n        </div>");
    }

    builder.OpenElement(14, "div");
    builder.AddAttribute(15, "class", "card");
    builder.AddMarkupContent(16, "<h2>Group by</h2>\n        ");
    builder.OpenElement(17, "div");
    builder.AddAttribute(18, "class", "options inline");
    // Each iteration gets its own option variable, so every radio's handler chooses its own
    // grouping.
    foreach (var option in new[] {
        RangeGrouping.Month, RangeGrouping.Year, RangeGrouping.Custom })
    {
      builder.OpenElement(19, "label");
      builder.OpenElement(20, "input");
      builder.AddAttribute(21, "type", "radio");
      builder.AddAttribute(22, "name", "grouping");
      builder.AddAttribute(23, "checked", State.Grouping == option);
      // Radios are disabled during a load so a second grouping change cannot start an overlapping
      // load, and during an export or save so the selection being written is not cleared.
      builder.AddAttribute(24, "disabled", State.LoadingRanges || _busy);
      builder.AddAttribute(25, "onchange",
          EventCallback.Factory.Create<ChangeEventArgs>(this, () => ChooseGrouping(option)));
      builder.CloseElement();
      builder.AddMarkupContent(26, "\n                    ");
      // Writes the enum value's name as the label text, for example "Month".
      builder.AddContent(27, option);
      builder.CloseElement();
    }
    builder.CloseElement();

    if (State.Grouping == RangeGrouping.Custom)
    {
      builder.OpenElement(28, "div");
      builder.AddAttribute(29, "class", "row");
      builder.AddMarkupContent(30, "<label class=\"label\" for=\"custom-from\">From</label>\n                ");
      builder.OpenElement(31, "input");
      builder.AddAttribute(32, "id", "custom-from");
      builder.AddAttribute(33, "type", "date");
      // When nothing is verified, SafeThrough is null and so is MaxDate.
      builder.AddAttribute(34, "max", MaxDate);
      builder.AddAttribute(35, "disabled", State.LoadingRanges);
      builder.AddAttribute(36, "value", BindConverter.FormatValue(
          State.CustomFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
      // The binder parses yyyy-MM-dd with the invariant culture and only stores the value. The
      // ranges change only when Apply is pressed.
      builder.AddAttribute(37, "onchange", EventCallback.Factory.CreateBinder(this,
          value => State.CustomFrom = value, State.CustomFrom,
          "yyyy-MM-dd", CultureInfo.InvariantCulture));
      // Tells the renderer that the binder keeps the value attribute in step with what the user
      // types.
      builder.SetUpdatesAttributeName("value");
      builder.CloseElement();
      builder.AddMarkupContent(38, "\n                ");
      builder.AddMarkupContent(39, "<label class=\"label\" for=\"custom-to\">To</label>\n                ");
      builder.OpenElement(40, "input");
      builder.AddAttribute(41, "id", "custom-to");
      builder.AddAttribute(42, "type", "date");
      builder.AddAttribute(43, "max", MaxDate);
      builder.AddAttribute(44, "disabled", State.LoadingRanges);
      builder.AddAttribute(45, "value", BindConverter.FormatValue(
          State.CustomTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
      builder.AddAttribute(46, "onchange", EventCallback.Factory.CreateBinder(this,
          value => State.CustomTo = value, State.CustomTo,
          "yyyy-MM-dd", CultureInfo.InvariantCulture));
      builder.SetUpdatesAttributeName("value");
      builder.CloseElement();
      builder.AddMarkupContent(47, "\n                ");
      builder.OpenElement(48, "button");
      builder.AddAttribute(49, "type", "button");
      builder.AddAttribute(50, "class", "btn btn-secondary");
      builder.AddAttribute(51, "disabled", State.LoadingRanges || _busy);
      builder.AddAttribute(52, "onclick",
          EventCallback.Factory.Create<MouseEventArgs>(this, ApplyCustomAsync));
      builder.AddContent(53, "Apply");
      builder.CloseElement();
      builder.CloseElement();
    }

    builder.OpenElement(54, "div");
    builder.AddAttribute(55, "class", "row");
    // Loading takes priority, then the safe-through date, then a nothing-verified message that
    // appears only after a load with no SafeThrough. Before any load, only the Refresh button
    // shows.
    if (State.LoadingRanges)
    {
      builder.OpenComponent<Spinner>(56);
      builder.AddComponentParameter(57, "Text", "Reading the catalog...");
      builder.CloseComponent();
    }
    else if (State.SafeThrough is { } through)
    {
      builder.OpenElement(58, "span");
      builder.AddContent(59, "Safe through ");
      builder.OpenElement(60, "strong");
      builder.AddContent(61, through.ToString("d MMMM yyyy"));
      builder.CloseElement();
      builder.AddContent(62, ": the newest day is left out because more photos may still arrive that day.");
      builder.CloseElement();
    }
    else if (State.RangesLoaded)
    {
      builder.AddMarkupContent(63, "<span>Nothing is verified yet. <a href=\"/\">Copy from the phone in Step 1</a>.</span>");
    }
    builder.OpenElement(64, "button");
    builder.AddAttribute(65, "type", "button");
    builder.AddAttribute(66, "class", "btn btn-secondary btn-small");
    builder.AddAttribute(67, "disabled", State.LoadingRanges || _busy);
    // Reloads without clearing the selection, so ticks keyed by dates survive when the same ranges
    // come back.
    builder.AddAttribute(68, "onclick",
        EventCallback.Factory.Create<MouseEventArgs>(this, State.LoadRangesAsync));
    builder.AddContent(69, "Refresh");
    builder.CloseElement();
    builder.CloseElement();
    builder.CloseElement();

    // The table and its actions show only when at least one range exists.
    if (State.Ranges.Count > 0)
    {
      builder.OpenElement(70, "div");
      builder.AddAttribute(71, "class", "card");
      builder.AddMarkupContent(72, "<h2>Ranges</h2>\n            ");
      builder.OpenElement(73, "div");
      builder.AddAttribute(74, "class", "actions");
      builder.OpenElement(75, "button");
      builder.AddAttribute(76, "type", "button");
      builder.AddAttribute(77, "class", "btn btn-secondary btn-small");
      builder.AddAttribute(78, "disabled", State.LoadingRanges || _busy);
      builder.AddAttribute(79, "onclick",
          EventCallback.Factory.Create<MouseEventArgs>(this, SelectAllReady));
      builder.AddContent(80, "Select all ready");
      builder.CloseElement();
      builder.AddMarkupContent(81, "\n                ");
      builder.OpenElement(82, "button");
      builder.AddAttribute(83, "type", "button");
      builder.AddAttribute(84, "class", "btn btn-secondary btn-small");
      // Clear is also disabled when nothing is selected, since it would have no effect.
      builder.AddAttribute(85, "disabled", State.LoadingRanges || _busy
          || State.Included.Count == 0);
      builder.AddAttribute(86, "onclick",
          EventCallback.Factory.Create<MouseEventArgs>(this, ClearSelection));
      builder.AddContent(87, "Clear");
      builder.CloseElement();
      builder.CloseElement();
      builder.AddMarkupContent(88, "\n            ");
      builder.OpenElement(89, "div");
      builder.AddAttribute(90, "class", "table-wrap");
      builder.OpenElement(91, "table");
      builder.AddAttribute(92, "class", "ranges");
      builder.AddMarkupContent(93, "<thead><tr><th scope=\"col\">Include</th>\n                            <th scope=\"col\">From</th>\n                            <th scope=\"col\">To</th>\n                            <th scope=\"col\" class=\"num\">Photos</th>\n                            <th scope=\"col\" class=\"num\">Videos</th>\n                            <th scope=\"col\" class=\"num\">Duplicates</th>\n                            <th scope=\"col\" class=\"num\">Size</th>\n                            <th scope=\"col\">Status</th></tr></thead>\n                    ");
      builder.OpenElement(94, "tbody");
      foreach (var range in State.Ranges)
      {
        // Rows that are not Ready get the blocked style, a disabled checkbox, and the reason with
        // a link back to step 1.
        var ready = range.Status == RangeStatus.Ready;
        builder.OpenElement(95, "tr");
        builder.AddAttribute(96, "class", ready ? "" : "blocked");
        builder.OpenElement(97, "td");
        builder.OpenElement(98, "input");
        builder.AddAttribute(99, "type", "checkbox");
        builder.AddAttribute(100, "aria-label", "Include "
            + range.From.ToString("yyyy-MM-dd") + " to "
            + range.To.ToString("yyyy-MM-dd"));
        // The ticked state comes from State.Included, not from the DOM, so shared selection
        // changes show up here.
        builder.AddAttribute(101, "checked",
            State.Included.Contains((range.From, range.To)));
        builder.AddAttribute(102, "disabled", !ready || _busy);
        builder.AddAttribute(103, "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => Toggle(range, (bool)(e.Value ?? false))));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(104, "\n                                ");
        builder.OpenElement(105, "td");
        builder.AddContent(106, range.From.ToString("yyyy-MM-dd"));
        builder.CloseElement();
        builder.AddMarkupContent(107, "\n                                ");
        builder.OpenElement(108, "td");
        builder.AddContent(109, range.To.ToString("yyyy-MM-dd"));
        builder.CloseElement();
        builder.AddMarkupContent(110, "\n                                ");
        builder.OpenElement(111, "td");
        builder.AddAttribute(112, "class", "num");
        builder.AddContent(113, range.Photos.ToString("N0"));
        builder.CloseElement();
        builder.AddMarkupContent(114, "\n                                ");
        builder.OpenElement(115, "td");
        builder.AddAttribute(116, "class", "num");
        builder.AddContent(117, range.Videos.ToString("N0"));
        builder.CloseElement();
        builder.AddMarkupContent(118, "\n                                ");
        builder.OpenElement(119, "td");
        builder.AddAttribute(120, "class", "num");
        builder.AddContent(121, range.Duplicates.ToString("N0"));
        builder.CloseElement();
        builder.AddMarkupContent(122, "\n                                ");
        builder.OpenElement(123, "td");
        builder.AddAttribute(124, "class", "num");
        builder.AddContent(125, ByteFormatter.Format(range.SizeBytes, withBytes: false));
        builder.CloseElement();
        builder.AddMarkupContent(126, "\n                                ");
        builder.OpenElement(127, "td");
        if (ready)
        {
          builder.AddMarkupContent(128, "<span class=\"status-ready\">Ready</span>");
        }
        else
        {
          builder.OpenElement(129, "span");
          builder.AddAttribute(130, "class", "status-blocked");
          builder.AddContent(131, range.BlockedReason());
          builder.CloseElement();
          builder.AddContent(132, " ");
          builder.AddMarkupContent(133, "<a href=\"/\">Step 1</a>");
        }
        builder.CloseElement();
        builder.CloseElement();
      }
      builder.CloseElement();
      builder.CloseElement();
      builder.CloseElement();
      builder.AddMarkupContent(134, "\n\n            ");
      builder.OpenElement(135, "div");
      builder.AddAttribute(136, "class", "folder-total");
      builder.AddMarkupContent(137, "\n                Selected: ");
      // The range count comes from State.Included, while the photo, video and size totals come
      // from the cached fields.
      builder.AddContent(138, State.Included.Count.ToString("N0"));
      builder.AddContent(139, " range");
      builder.AddContent(140, State.Included.Count == 1 ? "" : "s");
      builder.AddMarkupContent(141, ",\n                ");
      builder.AddContent(142, _selPhotos.ToString("N0"));
      builder.AddContent(143, " photos, ");
      builder.AddContent(144, _selVideos.ToString("N0"));
      builder.AddContent(145, " videos, ");
      builder.AddContent(146, ByteFormatter.Format(_selBytes, withBytes: false));
      builder.CloseElement();
      builder.AddMarkupContent(147, "\n\n            ");
      builder.OpenElement(148, "div");
      builder.AddAttribute(149, "class", "actions");
      builder.AddAttribute(150, "style", "margin-top:14px");
      builder.OpenElement(151, "button");
      builder.AddAttribute(152, "type", "button");
      builder.AddAttribute(153, "class", "btn btn-secondary");
      // Export and Next need a non-empty selection and no running task.
      builder.AddAttribute(154, "disabled", _busy || State.Included.Count == 0);
      builder.AddAttribute(155, "onclick",
          EventCallback.Factory.Create<MouseEventArgs>(this, ExportAsync));
      builder.AddContent(156, "Export CSV...");
      builder.CloseElement();
      builder.AddMarkupContent(157, "\n                ");
      builder.OpenElement(158, "button");
      builder.AddAttribute(159, "type", "button");
      builder.AddAttribute(160, "class", "btn");
      builder.AddAttribute(161, "disabled", _busy || State.Included.Count == 0);
      builder.AddAttribute(162, "onclick",
          EventCallback.Factory.Create<MouseEventArgs>(this, NextAsync));
      builder.AddContent(163, "Next: clean up selected ranges");
      builder.CloseElement();
      if (_busy)
      {
        builder.OpenComponent<Spinner>(164);
        builder.AddComponentParameter(165, "Text", _busyText);
        builder.CloseComponent();
      }
      builder.CloseElement();
      builder.CloseElement();
    }
    else if (State.RangesLoaded && State.SafeThrough != null)
    {
      builder.AddMarkupContent(166, "<div class=\"card\">No ranges to show for this grouping.</div>");
    }
  }
}
