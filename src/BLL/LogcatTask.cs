/*
 * Streams a device's log through a long-running shell command run by ExecBase, choosing the log
 * tool from the device type. Each output line is parsed into a LogcatLineModel, given a process
 * name when it carries a positive pid, and raised through Output. Start launches the process only
 * when none is held, Stop kills it and clears the field so Start can run again, and DisposeAsync
 * calls Stop. Clear runs a separate one-off command to empty the device log.
 */
using System.Diagnostics;
using XBuilder.BLL.Model;

namespace XBuilder.BLL;

class LogcatTask : ILogcatTask, IAsyncDisposable
{
    readonly ExecBase exec;
    readonly DeviceModel device;
    public DeviceModel Device => device;
    Process? logcatProcess;
    public event Action<LogcatLineModel>? Output;
    /// <summary>
    /// Caches pid-to-name lookups from the output handler, including fallback names, so ps runs at
    /// most once per pid.
    /// </summary>
    readonly Dictionary<int, string> NameOfPid = new(128);

    public LogcatTask(ExecBase exec, DeviceModel device)
    {
        this.exec = exec;
        this.device = device;
    }
    Process CreateProcess()
    {
        var logcatType = this.device.Type switch
        {
            DeviceType.Adnroid => "logcat",
            DeviceType.HarmonyOS => "hilog",
            _ => throw new Exception("unsupported")
        };

        var process = this.exec.CreateProcess(new ExecBase.ExecRequest { DeviceKey = this.device.Key, Arguments = [ "shell", logcatType ] });
        process.OutputDataReceived += (sender, e) =>
        {
            // A null Data becomes an empty line, which is still parsed and raised through Output.
            var line = new LogcatLineModel(e.Data ?? "");
            if (line.pid > 0)
            {
                if (!this.NameOfPid.TryGetValue(line.pid, out string? processName))
                {
                    // Blocks the output handler, so the first line from a new pid can wait up to
                    // the 2000 ms timeout.
                    var result = this.exec.ExecAsync(new ExecBase.ExecRequest { DeviceKey = this.device.Key, Arguments = ["shell", $"ps --pid {line.pid} -o name"], Timeout = 2000 }).Result;
                    if (result.IsSuccess)
                    {
                        var lines = result.OutputLines().ToArray();
                        // The name is taken only when ps prints exactly a header line and one name
                        // line, e.g. ["NAME", "com.app"] gives "com.app".
                        if (lines.Length == 2)
                        {
                            processName = lines[1];
                        }
                    }
                    if (string.IsNullOrWhiteSpace(processName))
                    {
                        // If the lookup fails or returns a blank name, pid 1234 becomes
                        // "pid-1234".
                        processName = $"pid-{line.pid}";
                    }
                    this.NameOfPid[line.pid] = processName;
                }
                line.processName = processName;
            }
            this.Output?.Invoke(line);
        };
        return process;
    }
    public async Task Stop()
    {
        try
        {
            // Calling Stop when nothing is running does nothing, and errors from Kill, waiting or
            // Dispose are ignored.
            if (this.logcatProcess != null)
            {
                this.logcatProcess.Kill();
                await this.logcatProcess.WaitForExitAsync();
                this.logcatProcess.Dispose();
                this.logcatProcess = null;
            }
        }
        catch { }
    }
    public async Task Start()
    {
        try
        {
            if (logcatProcess == null)
            {

                var process = CreateProcess();
                this.logcatProcess = process;
                process.Start();
                process.BeginOutputReadLine();
            }
        }
        catch (Exception ex)
        {
            // A process that could not start is dropped, so a later Start tries again.
            LogCollection.Write(ex.Message);
            this.logcatProcess = null;
        }
    }

    public async Task Clear()
    {
        var logcatType = this.device.Type switch
        {
            DeviceType.Adnroid => "logcat -c",
            DeviceType.HarmonyOS => "hilog -r",
            _ => throw new Exception("unsupported")
        };

        await this.exec.ExecAsync(new ExecBase.ExecRequest { DeviceKey = this.device.Key, Arguments = [ "shell", logcatType ], Timeout = 3000 });
    }
    public async ValueTask DisposeAsync()
    {
        await this.Stop();
    }
}
