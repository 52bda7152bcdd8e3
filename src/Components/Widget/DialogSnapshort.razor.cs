using Microsoft.AspNetCore.Components;
using XBuilder.BLL.Model;

namespace XBuilder.Components.Widget;

public partial class DialogSnapshort
{
    [Parameter] public required string ID { get; set; }
    [Parameter] public required int ResetKey { get; set; }
    [Parameter] public DeviceModel? Device { get; set; }

    DialogSnapshortActor? actor;

    protected override Task OnParametersSetAsync()
    {
        // A new key starts with a new actor, so the picture taken before isn't shown.
        if (Device != null && (actor == null || actor.CanReset(ResetKey)))
        {
            actor = new DialogSnapshortActor { Device = Device };
            actor.CanReset(ResetKey);
        }
        return base.OnParametersSetAsync();
    }
}
