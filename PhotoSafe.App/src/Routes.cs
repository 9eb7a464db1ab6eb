/*
 * Builds the usual router markup in code: matched routes render their page through RouteView with
 * MainLayout as the default layout, and unmatched addresses show a short message inside the same
 * layout.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

using PhotoSafe.App.Components;

namespace PhotoSafe.App;

public class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals, distinct within each builder, so the renderer can
        // match frames between renders; keep them constant when editing.
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, "AppAssembly", typeof(Routes).Assembly);

        // Found receives the matched RouteData and returns the fragment that renders it.
        RenderFragment<RouteData> found = routeData => content =>
        {
            content.OpenComponent<RouteView>(3);
            content.AddComponentParameter(4, "RouteData", routeData);
            content.AddComponentParameter(5, "DefaultLayout", typeof(MainLayout));
            content.CloseComponent();
        };
        builder.AddAttribute(2, "Found", found);

        RenderFragment notFound = content =>
        {
            content.OpenComponent<LayoutView>(7);
            content.AddComponentParameter(8, "Layout", typeof(MainLayout));
            RenderFragment message = inner =>
                inner.AddMarkupContent(10, "<p>Page not found.</p>");
            content.AddAttribute(9, "ChildContent", message);
            content.CloseComponent();
        };
        builder.AddAttribute(6, "NotFound", notFound);

        builder.CloseComponent();
    }
}
