using System.Runtime.InteropServices;
using System.Text;
using RhinoLaserGRBL.GCode;
using RhinoLaserGRBL.GRBL;
using Xunit;

namespace RhinoLaserGRBL.Tests;

/// <summary>Polls a condition until it holds (every 20 ms) and fails with the message after the timeout.</summary>
internal static class Eventually
{
    public static void True(Func<bool> condition, Func<string> because, int timeoutMs = 30000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > until) Assert.Fail($"Not within {timeoutMs} ms: {because()}");
            Thread.Sleep(20);
        }
    }
}

/// <summary>
/// A controller the test speaks for: the master side of a pseudo terminal whose slave a
/// GrblConnection opens as its serial port. What the connection writes collects in
/// <see cref="Received"/>; <see cref="Reply"/> writes what the controller answers.
/// </summary>
public sealed class FakeController : IDisposable
{
    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int ptsname_r(int fd, byte[] buffer, nint length);
    [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buffer, nint count);
    [DllImport("libc")] private static extern int close(int fd);

    private readonly int _master;
    private readonly StringBuilder _received = new();
    internal GrblConnection Connection { get; } = new();

    public FakeController()
    {
        _master = posix_openpt(2 | 0x100); // O_RDWR | O_NOCTTY
        var name = new byte[128];
        Assert.True(_master >= 0 && grantpt(_master) == 0 && unlockpt(_master) == 0 && ptsname_r(_master, name, name.Length) == 0,
            "no pseudo terminal: errno " + Marshal.GetLastPInvokeError());
        new Thread(() =>
        {
            var buffer = new byte[256];
            nint n;
            while ((n = read(_master, buffer, buffer.Length)) > 0)
                lock (_received) _received.Append(Encoding.Latin1.GetString(buffer, 0, (int)n));
        }) { IsBackground = true, Name = "fake controller" }.Start();
        Connection.Connect(Encoding.ASCII.GetString(name).TrimEnd('\0'));
        Eventually.True(() => Received.Contains('?'), () => "no status query after connecting");
        Clear();
    }

    public string Received { get { lock (_received) return _received.ToString(); } }

    /// <summary>Lines received so far (a realtime byte before a line stays in front of it).</summary>
    public string[] Lines => Received.Split('\n')[..^1];

    public void Clear() { lock (_received) _received.Clear(); }

    /// <summary>Answers a marker line and waits until the connection passed it on. A reply that
    /// arrived while the port's data handler was still reading waits, unread, for the next byte;
    /// the marker brings it out now rather than into the next test's job.</summary>
    public void Sync()
    {
        using var heard = new ManualResetEventSlim();
        Action<string> onLine = line => { if (line == "[MSG:sync]") heard.Set(); };
        Connection.LineReceived += onLine;
        try
        {
            Reply("[MSG:sync]\r\n");
            Assert.True(heard.Wait(5000), "the connection did not pass on the marker line");
        }
        finally { Connection.LineReceived -= onLine; }
    }

    public void Reply(string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        Assert.Equal(bytes.Length, (int)write(_master, bytes, bytes.Length));
    }

    public void Dispose()
    {
        Connection.Dispose();
        close(_master);
    }
}

/// <summary>The serial link against a controller the test speaks for: how the connection cuts what
/// arrives into lines, and the character-counting streamer's rules.</summary>
public class GrblStreamerTests : IClassFixture<FakeController>
{
    private readonly FakeController _device;
    private int _completed;
    private readonly List<string> _failed = new();

    public GrblStreamerTests(FakeController device)
    {
        _device = device;
        device.Sync();
        device.Clear();
    }

    /// <summary>A streamer on the fake controller with GRBL's 128-byte RX buffer (a 120-byte window).</summary>
    private GrblStreamer Streamer()
    {
        var streamer = new GrblStreamer(_device.Connection);
        streamer.ConfigureRxBuffer(128);
        streamer.Completed += () => Interlocked.Increment(ref _completed);
        streamer.Failed += error => { lock (_failed) _failed.Add(error); };
        return streamer;
    }

    // 22 characters + newline = 23 bytes: five fill the 120-byte window (115), a sixth would not.
    private static List<string> Job(int count) => Enumerable.Range(1, count).Select(i => $"G1 X{i:000} Y000.000 F1000").ToList();

    private void WaitForLines(int count) =>
        Eventually.True(() => _device.Lines.Length >= count, () => $"{count} lines expected, received: {_device.Received}");

    /// <summary>Waits until <paramref name="count"/> lines arrived, then a little longer to see that no more follow.</summary>
    private void ExpectLines(int count)
    {
        WaitForLines(count);
        Thread.Sleep(150);
        Assert.Equal(count, _device.Lines.Length);
    }

    [Fact]
    public void KeepsTheRxWindowFullRefillsOnEveryOkAndCompletesOnTheLastOk()
    {
        using GrblStreamer streamer = Streamer();
        List<string> job = Job(8);

        streamer.Start(job);

        ExpectLines(5);
        Assert.Equal(115, streamer.BufferedBytes);
        _device.Reply("ok\r\n");
        ExpectLines(6);
        _device.Reply("ok\r\nok\r\n");
        ExpectLines(8);
        Assert.Equal(job, _device.Lines);
        _device.Reply("ok\r\nok\r\nok\r\nok\r\n");
        Thread.Sleep(150);
        Assert.True(streamer.IsRunning);
        Assert.Equal(0, _completed);

        _device.Reply("ok\r\n");

        Eventually.True(() => _completed == 1, () => "Completed not raised");
        Assert.False(streamer.IsRunning);
        Assert.Equal((8, 8, 0), (streamer.AcceptedLines, streamer.SentLines, streamer.BufferedBytes));
    }

    [Fact]
    public void ALineLongerThanTheWindowGoesOnlyIntoAnEmptyWindow()
    {
        using GrblStreamer streamer = Streamer();
        string comment = "(" + new string('x', 130) + ")";

        streamer.Start(new[] { "G0 X1", comment, "G0 X2" });

        ExpectLines(1);
        _device.Reply("ok\n");
        ExpectLines(2);
        Assert.Equal(comment, _device.Lines[1]);
        _device.Reply("ok\n");
        ExpectLines(3);
        _device.Reply("ok\n");
        Eventually.True(() => _completed == 1, () => "Completed not raised");
    }

    [Theory]
    [InlineData("error:20")]
    [InlineData("ALARM:1")]
    public void AnErrorOrAlarmEndsTheJobAndNothingMoreIsSent(string reply)
    {
        using GrblStreamer streamer = Streamer();
        streamer.Start(Job(8));
        _device.Reply("ok\r\n");
        ExpectLines(6);

        _device.Reply(reply + "\r\n");

        Eventually.True(() => _failed.Count == 1, () => "Failed not raised");
        Assert.Equal(reply, _failed[0]);
        Assert.False(streamer.IsRunning);
        _device.Reply("ok\r\nok\r\nok\r\nok\r\n");
        ExpectLines(6);
        Assert.Equal((0, 1), (_completed, _failed.Count));
    }

    [Fact]
    public void PauseSendsAFeedHoldAndHoldsBackLinesUntilResumeSendsCycleStart()
    {
        using GrblStreamer streamer = Streamer();
        streamer.Start(Job(8));
        ExpectLines(5);

        streamer.Pause();

        Eventually.True(() => _device.Received.EndsWith('!'), () => "no feed hold: " + _device.Received);
        Assert.True(streamer.IsPaused);
        _device.Reply("ok\r\nok\r\n");
        Eventually.True(() => streamer.AcceptedLines == 2, () => "oks not counted while paused");
        ExpectLines(5);

        streamer.Resume();

        ExpectLines(7);
        Assert.EndsWith("!~" + string.Join("\n", Job(7).Skip(5)) + "\n", _device.Received);
        _device.Reply(string.Concat(Enumerable.Repeat("ok\r\n", 5)));
        ExpectLines(8);
        _device.Reply("ok\r\n");
        Eventually.True(() => _completed == 1, () => "Completed not raised after resume");
    }

    [Fact]
    public void AbortSoftResetsTheControllerAndIgnoresItsLateAnswers()
    {
        using GrblStreamer streamer = Streamer();
        streamer.Start(Job(8));
        ExpectLines(5);

        streamer.Abort();

        Eventually.True(() => _device.Received.EndsWith('\u0018'), () => "no soft reset: " + _device.Received);
        Assert.False(streamer.IsRunning);
        _device.Reply("ok\r\nok\r\nALARM:3\r\n");
        _device.Sync();
        ExpectLines(5);
        Assert.Equal((0, 0, 0), (streamer.AcceptedLines, _completed, _failed.Count));

        _device.Clear();
        streamer.Start(new[] { "G0 X0 Y0" });
        ExpectLines(1);
        _device.Reply("ok\r\n");
        Eventually.True(() => _completed == 1, () => "a job after the abort did not complete");
    }

    [Fact]
    public void AStreamerDisposedByItsFailedHandlerWhenTheLinkDropsEndsItsPumpQuietly()
    {
        using var link = new FakeController(); // a link of its own, dropped on the first write
        var streamer = new GrblStreamer(link.Connection);
        using var failed = new ManualResetEventSlim();
        streamer.Failed += _ => { streamer.Dispose(); failed.Set(); };
        link.Connection.CommandSent += _ => link.Connection.Disconnect();

        streamer.Start(Job(1));

        Assert.True(failed.Wait(5000), "the dropped link did not fail the job");
        Thread.Sleep(200); // a pump thread waiting on a disposed signal would end the test process here
    }

    [Fact]
    public void LinesEndAtCrOrLfAcrossChunksBlankLinesAreDroppedAndReportsAreParsed()
    {
        var lines = new List<string>();
        var reports = new List<GrblStatus>();
        Action<string> onLine = line => { lock (lines) lines.Add(line); };
        Action<GrblStatus> onStatus = status => { lock (reports) reports.Add(status); };
        _device.Connection.LineReceived += onLine;
        _device.Connection.StatusReceived += onStatus;
        try
        {
            foreach (string chunk in new[] { "o", "k\r", "<Idle|MPos:1.500,2.000,0.000|FS:0,0>\r", "\n\r\n  [MSG:Caution: Unlocked]  \nerror:2", "0\n" })
            {
                _device.Reply(chunk);
                Thread.Sleep(40); // separate reads, so a line arrives in pieces
            }

            Eventually.True(() => { lock (lines) return lines.Count >= 4; }, () => "lines: " + string.Join(" | ", lines));
            Assert.Equal(new[] { "ok", "<Idle|MPos:1.500,2.000,0.000|FS:0,0>", "[MSG:Caution: Unlocked]", "error:20" }, lines);
            GrblStatus report = Assert.Single(reports);
            Assert.Equal(("Idle", 1.5, 2.0), (report.State, report.MachineX, report.MachineY));
        }
        finally
        {
            _device.Connection.LineReceived -= onLine;
            _device.Connection.StatusReceived -= onStatus;
        }
    }
}
