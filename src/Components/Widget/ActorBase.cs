/*
 * Defines the shared lifecycle for dialog back-end operations. A subclass supplies Process, and
 * callers run it through Apply, which sets the processing, success and error state that the
 * dialogs read. CanReset lets a dialog detect a new reset key. ActorBaseWithDevice adds a required
 * target device.
 */
using XBuilder.BLL;
using XBuilder.BLL.Model;

namespace XBuilder.Components.Widget;

/// <summary>
/// 后台业务对象
/// </summary>
internal abstract class ActorBase
{
    public bool IsProcessing { get; set; } = false;
    public bool IsSuccess { get; set; } = false;
    public string ErrorMessage { get; set; } = string.Empty;
    private int resetKey;

    public virtual void Reset()
    {
        IsProcessing = IsSuccess = false;
        ErrorMessage = string.Empty;
    }

    /// <summary>
    /// onDone fires twice, once after IsProcessing turns true and again after the outcome is set,
    /// so the UI can redraw both times. Reset runs before IsSuccess is set so it clears any old
    /// ErrorMessage without undoing success. On an exception, IsSuccess stays false and the message
    /// is logged and kept.
    /// </summary>
    public virtual async Task<bool> Apply(Action? onDone = null)
    {
        IsProcessing = true;
        IsSuccess = false;
        onDone?.Invoke();
        try
        {
            await Process();
            Reset();
            IsSuccess = true;
        }
        catch (Exception ex)
        {
            LogCollection.Write(ex.Message);
            ErrorMessage = ex.Message;
        }
        IsProcessing = false;
        onDone?.Invoke();
        return IsSuccess;
    }


    /// <summary>
    /// Returns true only when the key differs from the stored one, and then stores it. The stored
    /// key starts at 0, so a first call with 0 returns false.
    /// </summary>
    public bool CanReset(int resetKey)
    {
        if (this.resetKey != resetKey)
        {
            this.resetKey = resetKey;
            return true;
        }
        return false;
    }

    protected abstract Task Process();

}

/// <summary>
/// 关联设备的业务对象
/// </summary>
internal abstract class ActorBaseWithDevice : ActorBase
{
    public required DeviceModel Device { get; set; }
}
