using System.Text.RegularExpressions;

namespace XBuilder.BLL.Model;

/// <summary>
/// One line of the device log. logcat's threadtime lines and hilog's lines share one shape:
/// "12-14 02:41:20.123  1234  1250 I Tag: message", where hilog's tag reads "C01406/Render".
/// </summary>
public partial class LogcatLineModel
{
    public string time { get; set; } = "";
    /// <summary>
    /// The pid, 0 for a line that isn't a log entry.
    /// </summary>
    public int pid { get; set; }
    public int tid { get; set; }
    public string level { get; set; } = "";
    public string tag { get; set; } = "";
    public string message { get; set; } = "";
    /// <summary>
    /// The process name, which LogcatTask sets.
    /// </summary>
    public string processName { get; set; } = "";

    public LogcatLineModel(string line)
    {
        var match = EntryRegex().Match(line);
        if (!match.Success)
        {
            this.message = line;
            return;
        }
        this.time = match.Groups[1].Value;
        this.pid = int.Parse(match.Groups[2].Value);
        this.tid = int.Parse(match.Groups[3].Value);
        this.level = match.Groups[4].Value;
        this.tag = match.Groups[5].Value.Trim();
        this.message = match.Groups[6].Value;
    }

    [GeneratedRegex(@"^(\d\d-\d\d \d\d:\d\d:\d\d\.\d+)\s+(\d+)\s+(\d+)\s+([VDIWEFA])\s+(.*?):\s?(.*)$")]
    private static partial Regex EntryRegex();
}
