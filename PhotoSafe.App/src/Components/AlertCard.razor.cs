/*
 * Shows a dismissible alert with the message text and a Dismiss button, or nothing when Message is
 * null or empty. Dismissal is left to the parent: the button only invokes OnDismiss, and the card
 * goes away once the parent clears Message.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace PhotoSafe.App.Components;

/// A message that the user can dismiss. Nothing is shown while the message is empty.
public sealed class AlertCard : ComponentBase
{
    [Parameter] public string? Message { get; set; }
    [Parameter] public EventCallback OnDismiss { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Returning before any element is opened leaves the render tree empty, so parents can add
        // the card whether or not there is a message.
        if (string.IsNullOrEmpty(Message))
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "alert");
        builder.AddAttribute(2, "role", "alert");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "alert-text");
        builder.AddContent(5, Message);
        builder.CloseElement();

        builder.AddMarkupContent(6, "\n        ");

        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "type", "button");
        builder.AddAttribute(9, "class", "btn btn-secondary btn-small");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDismiss));
        builder.AddContent(11, "Dismiss");
        builder.CloseElement();

        builder.CloseElement();
    }
}
