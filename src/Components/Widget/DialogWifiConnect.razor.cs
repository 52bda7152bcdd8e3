/*
 * Creates the actor once ResetKey is above zero and resets it when actor.CanReset accepts the key.
 * A key of zero or less changes nothing.
 */
using Microsoft.AspNetCore.Components;

namespace XBuilder.Components.Widget;

public partial class DialogWifiConnect
{
    [Parameter] public required string ID { get; set; }
    [Parameter] public required int ResetKey { get; set; }

    DialogWifiConnectActor? actor;

    protected override Task OnParametersSetAsync()
    {
        if (ResetKey > 0)
        {
            actor ??= new DialogWifiConnectActor();
            if (actor.CanReset(ResetKey))
            {
                actor.Reset();
            }
        }
        return base.OnParametersSetAsync();
    }
}
