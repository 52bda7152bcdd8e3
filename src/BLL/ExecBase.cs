/*
 * Runs the adb or hdc command-line tool as a child process with both output streams redirected as
 * UTF-8 and a timeout, and returns what the tool printed. The device option and key come before
 * the request's arguments. The two subclasses only supply the tool name and that option. The
 * static helpers serve the port forwards: FreePort picks an unused loopback port, and FillDebug
 * reads a DevTools endpoint over HTTP into an InspectModel.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Page = XBuilder.BLL.Model.InspectModel.Page;

namespace XBuilder.BLL;

/// <summary>
/// Runs a device tool (adb or hdc, found on PATH) for one device.
/// </summary>
public abstract class ExecBase
{
    public const string Localhost = "127.0.0.1";

    public class ExecRequest
    {
        public string? DeviceKey { get; set; }
        /// <summary>
        /// Each element is added to ArgumentList on its own, so a value containing spaces still
        /// reaches the tool as a single argument.
        /// </summary>
        public string[] Arguments { get; set; } = [];
        /// <summary>
        /// Milliseconds until ExecAsync kills the process.
        /// </summary>
        public int Timeout { get; set; } = 60_000;
    }

    public class ExecResult
    {
        /// <summary>
        /// False when the exit code isn't 0, and also when the tool could not start or timed out.
        /// </summary>
        public bool IsSuccess { get; init; }
        public string Output { get; init; } = "";
        public string Error { get; init; } = "";

        public IEnumerable<string> OutputLines()
        {
            // Trimming '\r' handles CRLF output, and empty lines are dropped: "a\r\n\r\nb" gives
            // "a" and "b".
            return this.Output.Split('\n').Select(x => x.TrimEnd('\r')).Where(x => x.Length > 0);
        }

        /// <summary>
        /// The tool's own text, for a failure message.
        /// </summary>
        public string Message => string.IsNullOrWhiteSpace(this.Error) ? this.Output.Trim() : this.Error.Trim();
    }

    protected abstract string FileName { get; }

    /// <summary>
    /// The option that picks the device: adb -s KEY, hdc -t KEY.
    /// </summary>
    protected abstract string DeviceOption { get; }

    public Process CreateProcess(ExecRequest request)
    {
        var info = new ProcessStartInfo(this.FileName)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // A null or empty key leaves out the device option, as when listing devices. With key K
        // and arguments ["shell", "ls"], adb gets -s K shell ls.
        if (!string.IsNullOrEmpty(request.DeviceKey))
        {
            info.ArgumentList.Add(this.DeviceOption);
            info.ArgumentList.Add(request.DeviceKey);
        }
        foreach (var argument in request.Arguments)
        {
            info.ArgumentList.Add(argument);
        }
        return new Process { StartInfo = info };
    }

    public async Task<ExecResult> ExecAsync(ExecRequest request)
    {
        using var process = this.CreateProcess(request);
        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            // The tool isn't installed.
            return new ExecResult { Error = ex.Message };
        }
        // Both streams are read before waiting for exit so that neither pipe fills up and blocks
        // the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(request.Timeout);
        try
        {
            // The timeout only cancels this wait and doesn't stop the child, which is why the
            // catch kills it.
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            // true kills the whole process tree, not only the tool.
            process.Kill(true);
            // On a timeout, whatever output was collected is dropped.
            return new ExecResult { Error = $"{this.FileName} {string.Join(' ', request.Arguments)}: timed out" };
        }
        return new ExecResult { IsSuccess = process.ExitCode == 0, Output = await output, Error = await error };
    }

    /// <summary>
    /// A local port that nothing listens on now.
    /// </summary>
    public static int FreePort()
    {
        // Port 0 lets the system choose the port; the listener is stopped at once so the caller
        // can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Reads a DevTools endpoint's /json/version and its pages (/json/list) into the model.
    /// </summary>
    public static async Task FillDebug(InspectModel model, string baseUrl)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        // A null body becomes an empty dictionary, so a missing field reads as "".
        var version = await http.GetFromJsonAsync<Dictionary<string, JsonElement>>(baseUrl + "/json/version") ?? [];
        string Field(string name) => version.TryGetValue(name, out var value) ? value.ToString() : "";
        model.Browser = Field("Browser");
        model.ProtocolVersion = Field("Protocol-Version");
        model.AndroidPackage = Field("Android-Package");

        var pages = await http.GetFromJsonAsync<List<Page>>(baseUrl + "/json/list") ?? [];
        model.Pages.Clear();
        // Targets of other types are skipped.
        foreach (var page in pages.Where(x => x.type == "page"))
        {
            // Lets a page reach its endpoint, for example for UseWebSocketProxyCallback.
            page.Inspect = model;
            model.Pages.Add(page);
        }
    }
}

class AdbExec : ExecBase
{
    protected override string FileName => "adb";
    protected override string DeviceOption => "-s";
}

class HdcExec : ExecBase
{
    protected override string FileName => "hdc";
    protected override string DeviceOption => "-t";
}
