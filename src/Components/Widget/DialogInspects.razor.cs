/*
 * Creates one actor the first time a device is given and then keeps it. When actor.CanReset
 * accepts ResetKey, the component points the actor at the current device, resets it and starts
 * Apply.
 */
using Microsoft.AspNetCore.Components;
using XBuilder.BLL.Model;

namespace XBuilder.Components.Widget;

public partial class DialogInspects
{
    [Parameter] public required string ID { get; set; }
    [Parameter] public required int ResetKey { get; set; }
    [Parameter] public DeviceModel? Device { get; set; }

    DialogInspectsActor? actor;

    protected override Task OnParametersSetAsync()
    {
        if (Device != null)
        {
            actor ??= new DialogInspectsActor { Device = Device };
            // Opening the dialog starts fetching the device's pages, which goes on until it closes.
            if (actor.CanReset(ResetKey))
            {
                actor.Device = Device;
                actor.Reset();
                // Not awaited. Its callback re-renders through InvokeAsync, on the component's
                // dispatcher.
                _ = actor.Apply(() => InvokeAsync(StateHasChanged));
            }
        }
        return base.OnParametersSetAsync();
    }
}
