/*
 * Shows a titled text and can copy it to the clipboard. copied marks a finished copy and goes back
 * to false whenever parameters are set again.
 */
using Microsoft.AspNetCore.Components;

namespace XBuilder.Components.Widget;

public partial class DialogViewText
{
    [Parameter] public required string ID { get; set; }
    [Parameter] public required string Title { get; set; }
    [Parameter] public required string Text { get; set; }
    [Parameter] public bool EnableCopy { get; set; }

    bool copied;

    protected override void OnParametersSet()
    {
        copied = false;
    }

    async Task Copy()
    {
        await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(Text);
        copied = true;
    }
}
