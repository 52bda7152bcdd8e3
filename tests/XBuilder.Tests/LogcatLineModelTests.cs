/*
 * Checks how LogcatLineModel splits a log line into time, pid, tid, level, tag and message, for
 * plain tags and for tags that contain a slash.
 */
using XBuilder.BLL.Model;
using Xunit;

namespace XBuilder.Tests;

public class LogcatLineModelTests
{
    [Theory]
    [InlineData("12-14 02:41:20.123  1234  1250 I ActivityManager: Start proc 4321:com.example.demo", "I", "ActivityManager", "Start proc 4321:com.example.demo")]
    [InlineData("12-14 02:41:20.123  1234  1250 E C01406/Render: frame: lost", "E", "C01406/Render", "frame: lost")]
    public void ParsesLogcatAndHilogEntries(string text, string level, string tag, string message)
    {
        var line = new LogcatLineModel(text);

        Assert.Equal(("12-14 02:41:20.123", 1234, 1250, level, tag, message), (line.time, line.pid, line.tid, line.level, line.tag, line.message));
    }

    [Fact]
    public void KeepsALineThatIsNoEntry()
    {
        var line = new LogcatLineModel("--------- beginning of main");

        // A line that is not an entry keeps pid 0 and all of its text as the message.
        Assert.Equal((0, "--------- beginning of main"), (line.pid, line.message));
    }
}
