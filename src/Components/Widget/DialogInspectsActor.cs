/*
 * Starts and stops inspect fetching for a device, and calls onDone on each Store callback as well
 * as at Apply's start and end.
 */
using XBuilder.BLL;
using XBuilder.BLL.Model;

namespace XBuilder.Components.Widget;

internal class DialogInspectsActor : ActorBaseWithDevice
{

    Action? onDone;
    protected override Task Process()
    {
        return Store.Instance.StartFetchInspects(Device, _ =>
        {
            onDone?.Invoke();
        });
    }

    public override Task<bool> Apply(Action? onDone = null)
    {
        // The callback is kept in a field because Process cannot take it as a parameter, and the
        // Store callback reuses it.
        this.onDone = onDone;
        return base.Apply(onDone);
    }

    public Task Stop()
    {
        return Store.Instance.StopFetchInspects(Device);
    }

}
