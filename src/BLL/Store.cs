/*
 * Keeps the device list of adb and hdc, polling every 3 seconds while the window isn't paused, and
 * runs device commands through ExecOf, with Ensure turning a failed result into an exception.
 * ListDevices reuses the existing DeviceModel for a known key, and RefreshDevices relies on that
 * to detect a change by reference. For web debugging, each device with a running fetch owns an
 * InspectFetch. That object holds TCP forwards to the device's DevTools sockets, which
 * FetchInspects updates on each round and StopFetchInspects removes. The window lifecycle handlers
 * start, pause, resume and end the polling loop.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using XBuilder.BLL.Events;
using XBuilder.BLL.Model;

namespace XBuilder.BLL;

/// <summary>
/// The devices that adb and hdc see, and what the app does with them.
/// </summary>
public partial class Store
{
    public static Store Instance { get; } = new();

    const int RefreshInterval = 3000;
    const string SnapshortFolder = "/data/local/tmp";

    readonly ExecBase adb = new AdbExec();
    readonly ExecBase hdc = new HdcExec();
    /// <summary>
    /// Makes the polling loop, HandleWindowResumed and ConnectWifiDevice take turns replacing
    /// Devices.
    /// </summary>
    readonly SemaphoreSlim refreshLock = new(1, 1);
    /// <summary>
    /// Locked on itself because the lifecycle handlers and the fetch methods change it from
    /// different threads.
    /// </summary>
    readonly Dictionary<DeviceModel, InspectFetch> inspectFetches = [];
    /// <summary>
    /// Non-null while the polling loop runs; a new loop starts only when it is null.
    /// </summary>
    CancellationTokenSource? refreshing;
    /// <summary>
    /// Skips refreshes while the loop keeps running, so resuming needs no new loop.
    /// </summary>
    bool paused;

    public IReadOnlyList<DeviceModel> Devices { get; private set; } = [];

    public event EventHandler<DevicesChangedEventArgs>? DevicesChanged;

    /// <summary>
    /// Every type other than Adnroid uses hdc.
    /// </summary>
    ExecBase ExecOf(DeviceType type) => type == DeviceType.Adnroid ? this.adb : this.hdc;

    Task<ExecBase.ExecResult> Exec(DeviceModel device, int timeout, params string[] arguments)
    {
        return this.ExecOf(device.Type).ExecAsync(new ExecBase.ExecRequest { DeviceKey = device.Key, Arguments = arguments, Timeout = timeout });
    }

    /// <summary>
    /// Throws with the tool's text when it failed; some failures come with exit code 0.
    /// </summary>
    static ExecBase.ExecResult Ensure(ExecBase.ExecResult result)
    {
        // Output and Error are checked together. An exit code of 0 with "error: device offline"
        // still throws. "[Fail]" must match its case; the other two patterns ignore case.
        var text = result.Output + result.Error;
        if (!result.IsSuccess
            || text.Contains("[Fail]")
            || text.Contains("error:", StringComparison.OrdinalIgnoreCase)
            || text.Contains("failed to", StringComparison.OrdinalIgnoreCase))
        {
            throw new Exception(result.Message);
        }
        return result;
    }

    /// <summary>
    /// A value as one word of the device's shell command line.
    /// </summary>
    static string Quote(string value) => "'" + value.Replace("'", "'\\''") + "'";

    public void HandleWindowCreated()
    {
        if (this.refreshing != null)
        {
            return;
        }
        this.refreshing = new CancellationTokenSource();
        var token = this.refreshing.Token;
        // The loop runs on the thread pool and ends when the token is cancelled.
        Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                if (!this.paused)
                {
                    await this.RefreshDevices();
                }
                // ContinueWith turns the cancelled delay into a completed task, so the loop ends
                // at its while check instead of throwing.
                await Task.Delay(RefreshInterval, token).ContinueWith(_ => { });
            }
        });
    }

    public void HandleWindowStopped()
    {
        this.paused = true;
    }

    public void HandleWindowResumed()
    {
        this.paused = false;
        // Refreshes at once rather than at the next tick; the call isn't awaited.
        _ = this.RefreshDevices();
    }

    public void HandleWindowDestroying()
    {
        this.refreshing?.Cancel();
        // Cleared so that a later HandleWindowCreated can start a new loop.
        this.refreshing = null;
        DeviceModel[] fetching;
        lock (this.inspectFetches)
        {
            // The keys are copied under the lock because StopFetchInspects removes entries.
            fetching = [.. this.inspectFetches.Keys];
        }
        // Blocks for at most 5 seconds while the forwards are removed, then returns even if that
        // work hasn't finished.
        Task.Run(() => Task.WhenAll(fetching.Select(this.StopFetchInspects))).Wait(5000);
    }

    /// <summary>
    /// Lists the devices of both tools; DevicesChanged tells when the list changed.
    /// </summary>
    public async Task RefreshDevices()
    {
        await this.refreshLock.WaitAsync();
        try
        {
            // adb devices come first, then hdc devices; the comparison below depends on this
            // order.
            List<DeviceModel> devices = [.. await this.ListDevices(DeviceType.Adnroid), .. await this.ListDevices(DeviceType.HarmonyOS)];
            // Compares references position by position. Old [A, B] with new [A, B], the same
            // objects, raises nothing; new [B, A] or a third device raises DevicesChanged.
            var changed = devices.Count != this.Devices.Count || devices.Where((x, i) => x != this.Devices[i]).Any();
            this.Devices = devices;
            if (changed)
            {
                this.DevicesChanged?.Invoke(this, new DevicesChangedEventArgs(devices));
            }
        }
        finally
        {
            this.refreshLock.Release();
        }
    }

    async Task<List<DeviceModel>> ListDevices(DeviceType type)
    {
        var android = type == DeviceType.Adnroid;
        var exec = this.ExecOf(type);
        // No device key is given. On a failure the list for this tool is empty, while the other
        // tool's devices are still listed.
        var result = await exec.ExecAsync(new ExecBase.ExecRequest { Arguments = android ? ["devices"] : ["list", "targets"], Timeout = 10_000 });
        var keys = !result.IsSuccess ? []
            : android ? result.OutputLines().Where(x => x.EndsWith("\tdevice")).Select(x => x.Split('\t')[0])
            : result.OutputLines().Where(x => !x.StartsWith('['));
        var devices = new List<DeviceModel>();
        foreach (var key in keys)
        {
            // A device keeps its model across refreshes, so its name is asked for once.
            var device = this.Devices.FirstOrDefault(x => x.Key == key && x.Type == type);
            if (device == null)
            {
                device = new DeviceModel { Key = key, Type = type };
                // Only a new device is asked for its model; a failed query leaves Name as "".
                var name = await this.Exec(device, 10_000, "shell", android ? "getprop ro.product.model" : "param get const.product.model");
                device.Name = name.IsSuccess ? name.OutputLines().FirstOrDefault() ?? "" : "";
            }
            devices.Add(device);
        }
        return devices;
    }

    public async Task InstallApp(DeviceModel device, string path)
    {
        // -r replaces an installed app; the install may take up to 10 minutes.
        Ensure(await this.Exec(device, 600_000, "install", "-r", path));
    }

    public async Task<List<DebugableAppModel>> DebuggableApps(DeviceModel device)
    {
        var apps = new List<DebugableAppModel>();
        if (device.Type == DeviceType.Adnroid)
        {
            // -3 lists only third-party packages, each line as "package:NAME".
            var packages = await this.Exec(device, 30_000, "shell", "pm list packages -3");
            foreach (var name in packages.OutputLines().Where(x => x.StartsWith("package:")).Select(x => x["package:".Length..].Trim()))
            {
                // The result isn't checked: a failed call gives empty output, which the regex
                // doesn't match, so the package is skipped.
                var detail = (await this.Exec(device, 30_000, "shell", $"dumpsys package {name}")).Output;
                if (DebuggableFlagRegex().IsMatch(detail))
                {
                    // EntryName is the "package/activity" component of the first MAIN intent line,
                    // or "" when there is none.
                    apps.Add(new DebugableAppModel { PackageName = name, Detail = detail, EntryName = LauncherActivityRegex().Match(detail).Groups[1].Value });
                }
            }
        }
        else
        {
            var bundles = await this.Exec(device, 30_000, "shell", "bm dump -a");
            // Lines starting with "ID:" are headers; each other line is taken as a bundle name.
            foreach (var name in bundles.OutputLines().Where(x => !x.StartsWith("ID:")).Select(x => x.Trim()))
            {
                var detail = (await this.Exec(device, 30_000, "shell", $"bm dump -n {name}")).Output;
                // The JSON starts at the first '{', and the text before it is skipped. Without a
                // brace the bundle is skipped.
                var start = detail.IndexOf('{');
                var info = start < 0 ? null : JsonNode.Parse(detail[start..]);
                // Only an explicit debug value of true counts; a missing field excludes the app.
                if (info?["applicationInfo"]?["debug"]?.GetValue<bool>() == true)
                {
                    apps.Add(new DebugableAppModel
                    {
                        PackageName = name,
                        Label = info["applicationInfo"]?["label"]?.ToString() ?? "",
                        Detail = detail,
                        EntryName = info["hapModuleInfos"]?.AsArray().Select(x => x?["mainAbility"]?.ToString()).FirstOrDefault(x => !string.IsNullOrEmpty(x)) ?? "",
                    });
                }
            }
        }
        return apps;
    }

    /// <summary>
    /// Stops the app and starts its entry with each parameter as a string extra.
    /// </summary>
    public async Task LaunchDebug(DeviceModel device, DebugableAppModel app, IDictionary<string, string>? parameters)
    {
        var android = device.Type == DeviceType.Adnroid;
        // The app is stopped first, so the start launches a new process; a failed stop throws
        // before anything starts.
        Ensure(await this.Exec(device, 10_000, "shell", (android ? "am" : "aa") + $" force-stop {app.PackageName}"));
        // On Android, EntryName is a full "package/activity" component; HarmonyOS gives the bundle
        // and the ability separately.
        var start = android ? $"am start -n {app.EntryName}" : $"aa start -b {app.PackageName} -a {app.EntryName}";
        foreach (var parameter in parameters ?? new Dictionary<string, string>())
        {
            // am takes --es and aa takes --ps. Quote wraps each key and value so the device shell
            // passes it as one word: it's becomes 'it'\''s'.
            start += $" {(android ? "--es" : "--ps")} {Quote(parameter.Key)} {Quote(parameter.Value)}";
        }
        Ensure(await this.Exec(device, 10_000, "shell", start));
    }

    public ILogcatTask Logcat(DeviceModel device)
    {
        return new LogcatTask(this.ExecOf(device.Type), device);
    }

    /// <summary>
    /// Captures the screen on the device and copies the picture here; returns its path, where no
    /// file is when the device made none.
    /// </summary>
    public async Task<string> Snapshort(DeviceModel device)
    {
        var android = device.Type == DeviceType.Adnroid;
        // Android captures with screencap -p as PNG, HarmonyOS with snapshot_display as JPEG; the
        // local copy keeps the same extension.
        var remote = $"{SnapshortFolder}/snapshort." + (android ? "png" : "jpeg");
        // A GUID in the name keeps each copy from overwriting earlier ones.
        var local = Path.Combine(Path.GetTempPath(), $"snapshort-{Guid.NewGuid():N}" + Path.GetExtension(remote));
        await this.Exec(device, 30_000, "shell", (android ? "screencap -p " : "snapshot_display -f ") + remote);
        await this.Exec(device, 30_000, android ? ["pull", remote, local] : ["file", "recv", remote, local]);
        // Removed so that a capture that writes nothing doesn't bring this one back.
        await this.Exec(device, 10_000, "shell", $"rm -f {remote}");
        return local;
    }

    public async Task ConnectWifiDevice(WifiDeviceModel wifi)
    {
        // The IP and port are trimmed and joined as "ip:port".
        var address = $"{wifi.Ip.Trim()}:{wifi.Port.Trim()}";
        var android = wifi.DeviceType == DeviceType.Adnroid;
        // Runs without a device key. Ensure also catches failure text that arrives with exit code
        // 0.
        Ensure(await this.ExecOf(wifi.DeviceType).ExecAsync(new ExecBase.ExecRequest { Arguments = [android ? "connect" : "tconn", address], Timeout = 30_000 }));
        // Refreshes at once, so the new device appears without waiting for the next poll.
        await this.RefreshDevices();
    }

    /// <summary>
    /// Cancel ends the background loop. Lock keeps FetchInspects and StopFetchInspects from
    /// changing Forwards at the same time.
    /// </summary>
    class InspectFetch
    {
        public readonly CancellationTokenSource Cancel = new();
        public readonly SemaphoreSlim Lock = new(1, 1);
        /// <summary>
        /// The local port of each forwarded DevTools socket.
        /// </summary>
        public readonly Dictionary<string, int> Forwards = [];
    }

    /// <summary>
    /// Reads the device's DevTools sockets into device.Inspects, calls callback, and goes on doing so
    /// every few seconds until StopFetchInspects.
    /// </summary>
    public async Task StartFetchInspects(DeviceModel device, Action<List<InspectModel>> callback)
    {
        // Starting again stops the previous fetch and removes its forwards before the new one
        // begins.
        await this.StopFetchInspects(device);
        var fetch = new InspectFetch();
        lock (this.inspectFetches)
        {
            this.inspectFetches[device] = fetch;
        }
        // Errors in this first round reach the caller; errors in later rounds are only logged.
        await this.FetchInspects(device, fetch);
        callback(device.Inspects);
        _ = Task.Run(async () =>
        {
            while (!fetch.Cancel.IsCancellationRequested)
            {
                try
                {
                    // Cancelling makes the delay throw; the empty catch then lets the while check
                    // end the loop.
                    await Task.Delay(RefreshInterval, fetch.Cancel.Token);
                    await this.FetchInspects(device, fetch);
                    // FetchInspects assigns a new list on each round, so each callback gets a
                    // fresh list.
                    callback(device.Inspects);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    LogCollection.Write(ex.Message);
                }
            }
        });
    }

    async Task FetchInspects(DeviceModel device, InspectFetch fetch)
    {
        await fetch.Lock.WaitAsync();
        try
        {
            // StopFetchInspects cancels first and then waits for this lock. A round that gets the
            // lock after that cancel stops here instead of adding forwards again.
            fetch.Cancel.Token.ThrowIfCancellationRequested();
            var sockets = Ensure(await this.Exec(device, 10_000, "shell", "cat /proc/net/unix"));
            // Takes the last column of each socket line and strips the '@' of abstract names:
            // "@chrome_devtools_remote" becomes "chrome_devtools_remote". Distinct removes
            // repeated entries.
            var names = sockets.OutputLines()
                .Select(x => x.Split(' ', StringSplitOptions.RemoveEmptyEntries).Last().TrimStart('@'))
                .Where(x => x.Contains("devtools_remote"))
                .Distinct()
                .ToList();
            // Removes forwards for sockets that have gone. The keys are copied with ToList first
            // because Forwards changes inside the loop.
            foreach (var gone in fetch.Forwards.Keys.Except(names).ToList())
            {
                await this.RemoveForward(device, gone, fetch.Forwards[gone]);
                fetch.Forwards.Remove(gone);
            }
            var models = new List<InspectModel>();
            foreach (var name in names)
            {
                // A socket keeps its port across rounds, so its endpoint URL stays the same.
                if (!fetch.Forwards.TryGetValue(name, out var port))
                {
                    port = ExecBase.FreePort();
                    // Forwards local TCP port to the abstract socket: adb forward or hdc fport
                    // tcp:PORT localabstract:NAME.
                    Ensure(await this.Exec(device, 10_000, device.Type == DeviceType.Adnroid ? "forward" : "fport", $"tcp:{port}", $"localabstract:{name}"));
                    fetch.Forwards[name] = port;
                }
                // These pages are reached through the forward, which the inspector relays with a WebSocketProxy.
                var model = new InspectModel { UseWebSocketProxyCallback = _ => true };
                try
                {
                    // A socket whose endpoint fails is logged and left out of this round; its
                    // forward stays in place.
                    await ExecBase.FillDebug(model, $"http://{ExecBase.Localhost}:{port}");
                    models.Add(model);
                }
                catch (Exception ex)
                {
                    LogCollection.Write($"{name}: {ex.Message}");
                }
            }
            device.Inspects = models;
        }
        finally
        {
            fetch.Lock.Release();
        }
    }

    Task<ExecBase.ExecResult> RemoveForward(DeviceModel device, string name, int port)
    {
        // adb removes a forward by its local port alone, while hdc also needs the socket name.
        return device.Type == DeviceType.Adnroid
            ? this.Exec(device, 10_000, "forward", "--remove", $"tcp:{port}")
            : this.Exec(device, 10_000, "fport", "rm", $"tcp:{port}", $"localabstract:{name}");
    }

    /// <summary>
    /// Stops refreshing the device's web pages and removes its forwards.
    /// </summary>
    public async Task StopFetchInspects(DeviceModel device)
    {
        InspectFetch? fetch;
        lock (this.inspectFetches)
        {
            if (this.inspectFetches.Remove(device, out fetch))
            {
                // Cancelled under the lock, so a concurrent start can't pick up this fetch again.
                fetch.Cancel.Cancel();
            }
        }
        if (fetch == null)
        {
            return;
        }
        // Waits for a running round to finish, so any forwards it added are removed too.
        await fetch.Lock.WaitAsync();
        try
        {
            foreach (var forward in fetch.Forwards)
            {
                await this.RemoveForward(device, forward.Key, forward.Value);
            }
            fetch.Forwards.Clear();
        }
        finally
        {
            fetch.Lock.Release();
        }
    }

    /// <summary>
    /// Matches DEBUGGABLE as a whole word inside the flags=[...] list of the dumpsys output.
    /// </summary>
    [GeneratedRegex(@"flags=\[[^\]]*\bDEBUGGABLE\b")]
    private static partial Regex DebuggableFlagRegex();

    /// <summary>
    /// Captures the component that follows the hex value on a MAIN action line.
    /// </summary>
    [GeneratedRegex(@"android\.intent\.action\.MAIN:\s+[0-9a-f]+ (\S+/\S+)")]
    private static partial Regex LauncherActivityRegex();
}
