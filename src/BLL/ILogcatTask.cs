using XBuilder.BLL.Model;

namespace XBuilder.BLL;

/// <summary>
/// A running device log: Output gets each line while it runs.
/// </summary>
public interface ILogcatTask
{
    DeviceModel Device { get; }
    event Action<LogcatLineModel>? Output;
    Task Start();
    Task Stop();
    Task Clear();
}
