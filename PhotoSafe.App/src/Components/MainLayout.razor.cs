/*
 * Lays out every page as a shell: the sidebar, then a main area holding the build version line and
 * the routed page body. It also listens for navigation so that each new page is scrolled to the
 * top through a JavaScript call, and it drops that listener on Dispose.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using PhotoSafe.App.Components;

namespace PhotoSafe.App.Components;

public sealed class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "shell");

        builder.OpenComponent<Sidebar>(2);
        builder.CloseComponent();

        builder.AddMarkupContent(3, "\n    ");

        builder.OpenElement(4, "main");
        builder.AddAttribute(5, "class", "main");
        builder.AddAttribute(6, "id", "main");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "topline");
        builder.AddContent(9, BuildInfo.VersionText);
        builder.CloseElement();

        builder.AddMarkupContent(10, "\n        ");
        builder.AddContent(11, Body);
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Subscribed once per layout instance and removed again in Dispose.
        Nav.LocationChanged += OnLocationChanged;
    }

    // Each step is its own page navigation, so scroll the new page back to the top
    // instead of leaving it where the old one was left.
    private async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        // The handler is async void, so an unhandled exception would reach no caller; the catch
        // stops a failed script call from surfacing.
        try { await JS.InvokeVoidAsync("photoSafe.scrollTop"); }
        catch { /* ignore: harmless on the first render */ }
    }

    public void Dispose() => Nav.LocationChanged -= OnLocationChanged;
}
