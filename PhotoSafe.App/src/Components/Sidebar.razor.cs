/*
 * Renders the side navigation: a brand block, one link per step with that step's status text from
 * AppState, and a footer with the chosen catalog path and the build version. It re-renders
 * whenever AppState raises Changed, subscribing in OnInitialized and unsubscribing in Dispose.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace PhotoSafe.App.Components;

public sealed class Sidebar : ComponentBase, IDisposable
{
    /// <summary>
    /// A fixed brand block of icon and name, inserted as raw markup.
    /// </summary>
    private const string BrandMarkup =
        "<div class=\"brand\"><svg class=\"brand-icon\" viewBox=\"0 0 24 24\" width=\"28\" height=\"28\" aria-hidden=\"true\"><path d=\"M9 4 7.6 6H5a2 2 0 0 0-2 2v9a2 2 0 0 0 2 2h14a2 2 0 0 0 2-2V8a2 2 0 0 0-2-2h-2.6L15 4H9z\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linejoin=\"round\"></path>\n            <circle cx=\"12\" cy=\"12.5\" r=\"3.4\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\"></circle></svg>\n        <span class=\"brand-name\">PhotoSafe</span></div>\n\n    ";

    [Inject] private AppState State { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "sidebar");
        builder.AddMarkupContent(2, BrandMarkup);

        builder.OpenElement(3, "nav");
        builder.AddAttribute(4, "class", "steps");
        builder.AddAttribute(5, "aria-label", "Steps");
        // The status strings are read from AppState on every render, so the Changed subscription
        // keeps them current.
        AddStep(builder, 6, "/", "1", "Copy from phone", State.Step1Status);
        builder.AddMarkupContent(7, "\n        ");
        AddStep(builder, 8, "/ranges", "2", "Verified date ranges", State.Step2Status);
        builder.AddMarkupContent(9, "\n        ");
        AddStep(builder, 10, "/cleanup", "3", "Clean up Google Photos", State.Step3Status);
        builder.CloseElement();

        builder.AddMarkupContent(11, "\n\n    ");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "sidebar-foot");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "catalog-path");
        builder.AddContent(16, "Catalog: ");
        // A null catalog shows the placeholder text instead of a path.
        builder.AddContent(17, State.Catalog?.DbPath ?? "not chosen yet");
        builder.CloseElement();

        builder.AddMarkupContent(18, "\n        ");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "build-label");
        builder.AddContent(21, BuildInfo.VersionText);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Each call is wrapped in a region at the caller's sequence, so the three steps reuse the same
    /// inner numbers 0 to 8. Number and title are joined into raw markup, so only literal text
    /// should be passed. The status goes through AddContent, which escapes it, and a null status
    /// leaves its span empty.
    /// </summary>
    private static void AddStep(RenderTreeBuilder builder, int sequence, string href, string number, string title, string? status)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "class", "step");
        builder.AddAttribute(2, "href", href);
        builder.AddMarkupContent(3, "<span class=\"step-num\">" + number + "</span>");
        builder.OpenElement(4, "span");
        builder.AddMarkupContent(5, "<span class=\"step-title\">" + title + "</span>");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "step-status");
        builder.AddContent(8, status);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override void OnInitialized()
    {
        State.Changed += OnChanged;
    }

    /// <summary>
    /// Changed may fire outside the renderer's context, so the re-render is queued through
    /// InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => State.Changed -= OnChanged;
}
