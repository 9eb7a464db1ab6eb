/*
 * Renders a spinning mark next to a status text, which screen readers announce politely as it
 * changes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace PhotoSafe.App.Components;

/// A spinner with a wording. role="status" lets screen readers announce it.
public sealed class Spinner : ComponentBase
{
    /// <summary>
    /// Used when a parent passes no Text; Step 3 always passes its own wording.
    /// </summary>
    [Parameter] public string Text { get; set; } = "Working...";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "spinner-wrap");
        builder.AddAttribute(2, "role", "status");
        builder.AddAttribute(3, "aria-live", "polite");
        builder.AddMarkupContent(4, "<span class=\"spinner\" aria-hidden=\"true\"></span>\n    ");
        builder.OpenElement(5, "span");
        builder.AddContent(6, Text);
        builder.CloseElement();
        builder.CloseElement();
    }
}
