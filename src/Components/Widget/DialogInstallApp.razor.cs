/*
 * Keeps one install actor per dialog component and resets it with the current device only when the
 * ResetKey parameter changes.
 */
using Microsoft.AspNetCore.Components;
using XBuilder.BLL.Model;

namespace XBuilder.Components.Widget;

public partial class DialogInstallApp
{
    [Parameter] public required string ID { get; set; }
    [Parameter] public required int ResetKey { get; set; }
    [Parameter] public DeviceModel? Device { get; set; }

    DialogInstallAppActor? actor;

    protected override Task OnParametersSetAsync()
    {
        if (Device != null)
        {
            // The actor is created on the first non-null Device only, so later parameter sets
            // reuse it and keep its picked file.
            actor ??= new DialogInstallAppActor { Device = Device };
            if (actor.CanReset(ResetKey))
            {
                actor.Device = Device;
                actor.Reset();
            }
        }
        return base.OnParametersSetAsync();
    }
}
