/*
 * Drives the three app pages and the routed layout through bUnit, using PageTestBase's services:
 * one AppState over a temp settings file, and pickers that return the temp phone, SSD and CSV
 * paths. Each test renders a page, acts on its buttons, selects and inputs, then waits up to Wait
 * for the markup or AppState to change, because the pages update asynchronously. The Step 2 and
 * Step 3 tests first run a real scan and copy through CopyPhoneToSsd, so the catalog already holds
 * verified files when the page renders.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using PhotoSafe.App;
using PhotoSafe.App.Pages;
using PhotoSafe.Core.Cleanup;

namespace PhotoSafe.Tests;

public sealed class PageTests : PageTestBase
{
    /// <summary>
    /// Picks the index-th button whose trimmed text equals text. ElementAt throws when fewer
    /// buttons match, so a missing button fails the test at once.
    /// </summary>
    private static void Click(IRenderedComponent<IComponent> cut, string text, int index = 0) =>
        cut.FindAll("button").Where(b => b.TextContent.Trim() == text).ElementAt(index).Click();

    [Fact]
    public void Step1_chooses_a_test_folder_and_ssd_then_scans_and_copies()
    {
        Temp.AddPhoneFile("DCIM/Camera/IMG_20240301_100000.jpg", "photo");
        IRenderedComponent<IComponent> cut = Render<Step1Copy>();
        // Waits for the phone search to finish before switching the source kind, so the change is
        // not overwritten.
        cut.WaitForAssertion(() => Assert.False(State.FindingPhone), Wait);

        cut.Find("select").Change("Test folder");
        // The fake picker returns Temp.Ssd only for a title containing "SSD" and Temp.Phone for
        // any other title, so the two Change... buttons get their folders from their titles.
        Click(cut, "Change...", 0);
        Click(cut, "Change...", 1);
        // Scanning needs State.Catalog, so the test waits until choosing the folders has set it.
        cut.WaitForAssertion(() => Assert.NotNull(State.Catalog), Wait);
        Click(cut, "Scan phone");
        // 5 bytes is the UTF-8 length of the content "photo".
        cut.WaitForAssertion(() => Assert.Contains("1 files, 5 bytes", cut.Markup), Wait);
        Click(cut, "Start copy");

        cut.WaitForAssertion(() => Assert.Contains("Done. Every file is verified.", cut.Markup), Wait);
        // The file's modified time is 5 March, so the 2024/2024-03-01 folder shows the date was
        // taken from the name IMG_20240301_100000.
        Assert.True(File.Exists(Path.Combine(Temp.Ssd, "2024", "2024-03-01", "IMG_20240301_100000.jpg")));
    }

    [Fact]
    public void Step1_scan_of_an_empty_test_folder_asks_for_a_ticked_folder()
    {
        // The phone folder exists but is empty, and the saved settings already name both folders,
        // so no picker is clicked.
        Directory.CreateDirectory(Temp.Phone);
        new Core.Settings.SettingsStore(SettingsPath).Save(new() { PhoneSourceKind = "Test folder", TestPhoneFolder = Temp.Phone, SsdFolder = Temp.Ssd });
        IRenderedComponent<IComponent> cut = Render<Step1Copy>();

        Click(cut, "Scan phone");

        // An empty phone gives a ticked total of 0 files, so the page must prompt for a ticked
        // folder.
        cut.WaitForAssertion(() => Assert.Contains("Ticked: 0 files", cut.Markup), Wait);
        Assert.Contains("Tick at least one folder.", cut.Markup);
        Assert.Contains("not on phone", cut.Markup);
    }

    [Fact]
    public async Task Step2_shows_ranges_selects_the_ready_ones_exports_csv_and_saves_them_for_cleanup()
    {
        Temp.AddPhoneFile("DCIM/Camera/IMG_20240110_100000.jpg", "january");
        Temp.AddPhoneFile("DCIM/Camera/IMG_20240315_100000.jpg", "march");
        // CopyPhoneToSsd runs a real copy, so the Step 2 page renders against a catalog that
        // already holds two verified files.
        await CopyPhoneToSsd();
        IRenderedComponent<IComponent> cut = Render<Step2Ranges>();
        // Only January shows: 15 March is the last copied day and no range reaches it.
        cut.WaitForAssertion(() => Assert.Single(State.Ranges), Wait);

        Click(cut, "Select all ready");
        Assert.Equal("1 range selected", State.Step2Status);
        Click(cut, "Export CSV...");
        cut.WaitForAssertion(() => Assert.Contains("Saved 1 range to", cut.Markup), Wait);
        // Columns are From,To,Photos,Videos,SizeBytes,Status,Duplicates; 7 is the byte length of
        // "january".
        Assert.Contains("2024-01-10,2024-01-31,1,0,7,Ready,0", File.ReadAllText(Picked.CsvPath));
        using var holder = State.Catalog!.Connect();
        // A second connection holds an exclusive SQLite transaction, so saving the ranges has to
        // wait. While it waits, the page must show its saving text and disable the radios and
        // Refresh.
        using (var begin = holder.CreateCommand()) { begin.CommandText = "BEGIN EXCLUSIVE"; begin.ExecuteNonQuery(); }
        Click(cut, "Next: clean up selected ranges");
        cut.WaitForAssertion(() => Assert.Contains("Saving the selected ranges...", cut.Markup), Wait);
        Assert.All(cut.FindAll("input[type=radio]").Append(cut.FindAll("button").Single(b => b.TextContent.Trim() == "Refresh")), e => Assert.True(e.HasAttribute("disabled")));
        // Closing the holder ends the lock, letting the save finish and the page move on to
        // /cleanup.
        holder.Close();

        cut.WaitForAssertion(() => Assert.EndsWith("/cleanup", Services.GetRequiredService<NavigationManager>().Uri), Wait);
        Assert.Equal((new DateOnly(2024, 1, 10), 1), new CleanupRepository(State.Catalog!).List().Select(r => (r.FromDate, r.OnSsdCount)).Single());
    }

    [Fact]
    public async Task Step3_compares_the_google_count_and_marks_the_range_deleted()
    {
        Temp.AddPhoneFile("DCIM/Camera/IMG_20240110_100000.jpg", "january");
        Temp.AddPhoneFile("DCIM/Camera/IMG_20240315_100000.jpg", "march");
        await CopyPhoneToSsd();
        // Builds the cleanup list straight through AppState, skipping the Step 2 page: it includes
        // the first range and saves it.
        await State.LoadRangesAsync();
        State.Included.Add((State.Ranges[0].From, State.Ranges[0].To));
        State.SaveIncludedForCleanup();
        IRenderedComponent<IComponent> cut = Render<Step3Cleanup>();
        cut.WaitForAssertion(() => Assert.Contains("Type the count Google Photos shows.", cut.Markup), Wait);
        // Until a Google count is typed, no Mark as deleted button is offered.
        Assert.DoesNotContain(cut.FindAll("button"), b => b.TextContent.Trim() == "Mark as deleted");

        // The range holds 1 file on the SSD, so typing 2 reports one more and typing 1 reports a
        // match, which brings back the button.
        cut.Find("input").Change("2");
        cut.WaitForAssertion(() => Assert.Contains("Google Photos shows 1 more.", cut.Markup), Wait);
        cut.Find("input").Change("1");
        cut.WaitForAssertion(() => Assert.Contains("Counts match.", cut.Markup), Wait);
        Click(cut, "Mark as deleted");

        cut.WaitForAssertion(() => Assert.Contains("Deleted on", cut.Markup), Wait);
        Assert.Equal("Done · all 1 deleted", State.Step3Status);
    }

    [Fact]
    public void The_layout_shows_the_three_steps_and_the_version_and_routes_between_pages()
    {
        // At the start URI the layout shows the step names, the version in .topline and Step 1.
        IRenderedComponent<IComponent> cut = Render<Routes>();

        Assert.Contains("Copy from phone", cut.Markup);
        Assert.Contains("Verified date ranges", cut.Markup);
        Assert.Contains("Clean up Google Photos", cut.Markup);
        Assert.Contains(BuildInfo.VersionText, cut.Find(".topline").TextContent);
        Assert.Contains("Step 1 of 3", cut.Markup);

        Services.GetRequiredService<NavigationManager>().NavigateTo("/cleanup");
        cut.WaitForAssertion(() => Assert.Contains("Step 3 of 3", cut.Markup), Wait);
        // Loose JSInterop lets the scroll call pass without setup; VerifyInvoke checks that
        // navigating made it.
        JSInterop.VerifyInvoke("photoSafe.scrollTop");
    }
}
