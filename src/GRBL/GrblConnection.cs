/*
 * Wraps a serial port that talks to a GRBL controller. Connect opens the port, waits and then asks
 * for a first status report. SendLine writes newline-terminated commands, and SendRealtime writes
 * single bytes with no newline. Incoming text arrives on the port's DataReceived thread, is
 * buffered until whole lines are complete, and each line is raised through LineReceived and, if it
 * parses as a status report, through StatusReceived. Two locks keep the port reference and the
 * receive buffer consistent between the caller's thread and the serial event thread, so Disconnect
 * can detach the port while other threads are sending.
 */
using System.IO.Ports;
using System.Text;
using RhinoLaserGRBL.Diagnostics;

namespace RhinoLaserGRBL.GRBL;

internal sealed class GrblConnection : IDisposable
{
    /// <summary>
    /// _portSync guards the _port reference and every write. _receiveSync guards only the line
    /// buffer, so assembling received lines never waits on a send.
    /// </summary>
    private readonly object _portSync = new();
    private readonly object _receiveSync = new();
    /// <summary>
    /// Holds the trailing partial line left over from one DataReceived chunk until a later chunk
    /// supplies its line ending.
    /// </summary>
    private readonly StringBuilder _receiveBuffer = new(512);
    private SerialPort? _port;

    public event Action<string>? LineReceived;
    public event Action<string>? CommandSent;
    public event Action<GrblStatus>? StatusReceived;

    public bool IsConnected
    {
        get
        {
            lock (_portSync)
                return _port is not null && _port.IsOpen;
        }
    }

    public string PortName
    {
        get
        {
            lock (_portSync)
                return _port is not null && _port.IsOpen ? _port.PortName : string.Empty;
        }
    }

    public static string[] GetPortNames()
    {
        return SerialPort.GetPortNames();
    }

    public void Connect(string portName, int baudRate = 115200)
    {
        // Any earlier port is closed first, and the static work-offset cache is cleared so offsets
        // reported by an earlier session are not applied to the new one.
        Disconnect();
        GrblStatus.ResetCoordinateCache();

        lock (_receiveSync)
            _receiveBuffer.Clear();

        // The 500 ms timeouts make a stalled write throw TimeoutException instead of blocking.
        // Text is encoded as ASCII.
        var port = new SerialPort(portName, baudRate)
        {
            NewLine = "\n",
            ReadTimeout = 500,
            WriteTimeout = 500,
            DtrEnable = false,
            RtsEnable = false,
            ReceivedBytesThreshold = 1,
            Encoding = Encoding.ASCII
        };
        // The handler is attached before Open so that no bytes arriving right after opening are
        // missed.
        port.DataReceived += OnDataReceived;

        lock (_portSync)
        {
            _port = port;
            _port.Open();
        }

        AppLog.Info($"Serial opened: {portName} @ {baudRate}");
        // Blocks the calling thread for 1.2 s after opening, before the first realtime '?' status
        // query is written.
        Thread.Sleep(1200);
        SendRealtime('?');
    }

    public void Disconnect()
    {
        // The port is taken out of _port under the lock but closed outside it, so sends and the
        // receive handler are not held up by Close and Dispose. A second concurrent Disconnect
        // sees null and returns.
        SerialPort? portToClose = null;

        lock (_portSync)
        {
            if (_port is null)
                return;

            portToClose = _port;
            _port = null;
        }

        try
        {
            // Unsubscribing first stops further callbacks for this port. A callback already
            // running reads _port as null and returns.
            portToClose.DataReceived -= OnDataReceived;
            if (portToClose.IsOpen)
                portToClose.Close();
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Serial disconnect warning: {ex.Message}");
        }
        finally
        {
            // Dispose failures are ignored so that the buffer is still cleared afterwards.
            try
            {
                portToClose.Dispose();
            }
            catch
            {
            }

            lock (_receiveSync)
                _receiveBuffer.Clear();
        }
    }

    /// <summary>
    /// Trims the command and silently drops null or blank input. It throws
    /// InvalidOperationException when not connected, but only after CommandSent has already been
    /// raised.
    /// </summary>
    public void SendLine(string command)
    {
        string normalized = (command ?? string.Empty).Trim();
        if (normalized.Length == 0)
            return;

        RaiseCommandSent(normalized);
        lock (_portSync)
        {
            if (_port is null || !_port.IsOpen)
                throw new InvalidOperationException("GRBL is not connected.");

            // Writing inside _portSync keeps lines from concurrent callers from interleaving their
            // bytes.
            _port.Write(normalized + "\n");
        }
    }

    /// <summary>
    /// Realtime commands are single bytes with no line ending, which GRBL acts on at once instead
    /// of queueing them like lines.
    /// </summary>
    public void SendRealtime(char command)
    {
        RaiseCommandSent(RealtimeLabel(command));
        lock (_portSync)
        {
            if (_port is null || !_port.IsOpen)
                throw new InvalidOperationException("GRBL is not connected.");

            _port.Write(new[] { command }, 0, 1);
        }
    }

    public void LaserOff()
    {
        SendLine("M5");
    }

    public void RequestStatus()
    {
        SendRealtime('?');
    }

    public void RequestBuildInfo()
    {
        SendLine("$I");
    }

    public void FeedHold()
    {
        SendRealtime('!');
    }

    public void Resume()
    {
        SendRealtime('~');
    }

    public void SoftReset()
    {
        SendRealtime((char)0x18);
    }

    /// <summary>
    /// Builds only the text shown through CommandSent. Bytes that have no label are shown as the
    /// character itself.
    /// </summary>
    private static string RealtimeLabel(char command)
    {
        return command switch
        {
            '?' => "?  [status]",
            '!' => "!  [feed hold]",
            '~' => "~  [resume]",
            (char)0x18 => "Ctrl-X  [soft reset / abort]",
            _ => command.ToString()
        };
    }

    /// <summary>
    /// Runs on the serial port's event thread. The port reference is copied under the lock, and
    /// every exception is logged here rather than leaving this thread.
    /// </summary>
    private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            SerialPort? port;
            lock (_portSync)
                port = _port;

            if (port is null || !port.IsOpen)
                return;

            string chunk;
            try
            {
                // ReadExisting throws InvalidOperationException if Disconnect closes the port
                // between the check above and this read, and that case is simply dropped.
                chunk = port.ReadExisting();
            }
            catch (InvalidOperationException)
            {
                return;
            }

            if (string.IsNullOrEmpty(chunk))
                return;

            var lines = ExtractCompleteLines(chunk);
            for (int i = 0; i < lines.Count; i++)
            {
                DispatchLine(lines[i]);
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Serial receive error.", ex);
        }
    }

    /// <summary>
    /// Appends the chunk and cuts out every line ended by CR or LF. For example, buffer
    /// "ok\r\n&lt;Idle": at i=2 "ok" is emitted and consumed becomes 3, the '\n' at i=3 adds
    /// nothing and consumed becomes 4, and "&lt;Idle" stays buffered for the next chunk.
    /// </summary>
    private List<string> ExtractCompleteLines(string chunk)
    {
        var results = new List<string>();
        lock (_receiveSync)
        {
            _receiveBuffer.Append(chunk);

            int consumed = 0;
            for (int i = 0; i < _receiveBuffer.Length; i++)
            {
                char ch = _receiveBuffer[i];
                if (ch == '\r' || ch == '\n')
                {
                    // Empty segments, such as the gap inside a CRLF pair, yield no line.
                    if (i > consumed)
                    {
                        string line = _receiveBuffer.ToString(consumed, i - consumed).Trim();
                        if (line.Length > 0)
                            results.Add(line);
                    }
                    consumed = i + 1;
                }
            }

            if (consumed > 0)
                _receiveBuffer.Remove(0, consumed);

            // A stuck firmware should not consume all memory.  This is not a normal
            // 16 KB protocol line, so retain the most recent portion for diagnostics.
            if (_receiveBuffer.Length > 16384)
            {
                string tail = _receiveBuffer.ToString(_receiveBuffer.Length - 4096, 4096);
                _receiveBuffer.Clear();
                _receiveBuffer.Append(tail);
                AppLog.Warn("Serial receive line exceeded 16 KB; retained last 4 KB.");
            }
        }

        return results;
    }

    private void DispatchLine(string line)
    {
        // Every line goes to LineReceived first, including status reports, which are then also
        // parsed for StatusReceived.
        RaiseLineReceived(line);
        if (GrblStatus.TryParse(line, out GrblStatus? status) && status is not null)
            RaiseStatusReceived(status);
    }

    private void RaiseLineReceived(string line)
    {
        // Copying the delegate to a local means a concurrent unsubscribe cannot null it between
        // the check and the call. Each subscriber is called on its own so that one throwing does
        // not skip the others.
        var handler = LineReceived;
        if (handler is null)
            return;

        foreach (Action<string> subscriber in handler.GetInvocationList())
        {
            try
            {
                subscriber(line);
            }
            catch (Exception ex)
            {
                AppLog.Error("LineReceived subscriber failed.", ex);
            }
        }
    }

    private void RaiseStatusReceived(GrblStatus status)
    {
        // Same per-subscriber isolation as RaiseLineReceived, applied to parsed status reports.
        var handler = StatusReceived;
        if (handler is null)
            return;

        foreach (Action<GrblStatus> subscriber in handler.GetInvocationList())
        {
            try
            {
                subscriber(status);
            }
            catch (Exception ex)
            {
                AppLog.Error("StatusReceived subscriber failed.", ex);
            }
        }
    }

    private void RaiseCommandSent(string command)
    {
        // Same per-subscriber isolation as RaiseLineReceived, applied to outgoing command labels.
        var handler = CommandSent;
        if (handler is null)
            return;

        foreach (Action<string> subscriber in handler.GetInvocationList())
        {
            try
            {
                subscriber(command);
            }
            catch (Exception ex)
            {
                AppLog.Error("CommandSent subscriber failed.", ex);
            }
        }
    }

    /// <summary>
    /// Only calls Disconnect and keeps no disposed flag, so Connect can still be called again
    /// afterwards.
    /// </summary>
    public void Dispose()
    {
        Disconnect();
    }
}
