/*
 * Streams G-code lines to a GRBL controller by character counting. A background pump thread sends
 * queued lines while the summed byte length of unacknowledged lines stays within an RX budget.
 * Each ok from the connection's LineReceived event frees the oldest line's bytes and wakes the
 * pump again. One lock guards all mutable state, while serial writes, logging and event handlers
 * run outside it. Start fills the queue, Pause and Resume wrap feed-hold and resume, and an error
 * or ALARM line, a send exception or Abort empties the job. GrblStreamSnapshot carries a copy of
 * the counters to Telemetry handlers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using RhinoLaserGRBL.Diagnostics;
using RhinoLaserGRBL.GRBL;

namespace RhinoLaserGRBL.GCode
{
    /// <summary>
    /// Character-counting GRBL streamer. It does not wait for one ok per G-code
    /// line; instead it keeps the controller's serial buffer as full as the
    /// reported RX budget allows. A dedicated pump thread keeps the connection's
    /// UI synchronization context free while responding to GRBL ok/error lines.
    /// </summary>
    internal sealed class GrblStreamer : IDisposable
    {
        /// <summary>
        /// Raised with accepted and total line counts on each telemetry emission, on whichever
        /// thread produced it, the pump thread included.
        /// </summary>
        public event Action<int, int> Progress;
        public event Action<GrblStreamSnapshot> Telemetry;
        public event Action Completed;
        public event Action<string> Failed;

        /// <summary>
        /// The grbl 1.x RX buffer is 128 bytes. Eight bytes are intentionally
        /// left unused for command echoes/status transitions and to stay
        /// comfortably below firmware edge cases.
        /// </summary>
        private const int DefaultRxBudgetBytes = 128 - 8;
        private const int TelemetryIntervalMs = 75;

        private readonly GrblConnection _connection;
        private readonly object _sync = new object();
        private readonly AutoResetEvent _pumpSignal = new AutoResetEvent(false);
        private readonly Thread _pumpThread;

        private int _rxBudgetBytes = DefaultRxBudgetBytes;
        private Queue<string> _queue = new Queue<string>();
        /// <summary>
        /// Byte count of each sent but unanswered line, oldest first. GRBL answers lines in order,
        /// so each ok or error removes the head entry; its Count is the number of buffered lines.
        /// </summary>
        private Queue<int> _inFlightBytes = new Queue<int>();
        /// <summary>
        /// Running sum of _inFlightBytes, so the pump can test the window without summing the
        /// queue.
        /// </summary>
        private int _bytesInFlight;
        /// <summary>
        /// Environment.TickCount of the last emission, used to limit unforced telemetry to one per
        /// TelemetryIntervalMs.
        /// </summary>
        private int _lastTelemetryTick;
        private bool _disposed;
        private bool _isRunning;
        private bool _isPaused;
        private int _totalLines;
        private int _acceptedLines;
        private int _sentLines;

        public bool IsRunning
        {
            get { lock (_sync) return _isRunning; }
        }

        public bool IsPaused
        {
            get { lock (_sync) return _isPaused; }
        }

        public int TotalLines
        {
            get { lock (_sync) return _totalLines; }
        }

        public int AcceptedLines
        {
            get { lock (_sync) return _acceptedLines; }
        }

        public int SentLines
        {
            get { lock (_sync) return _sentLines; }
        }

        public int BufferedLines
        {
            get { lock (_sync) return _inFlightBytes.Count; }
        }

        public int BufferedBytes
        {
            get { lock (_sync) return _bytesInFlight; }
        }

        public int RxBudgetBytes
        {
            get { lock (_sync) return _rxBudgetBytes; }
        }

        /// <summary>
        /// Keeps 8 bytes of a reported buffer size in reserve and caps the result at 4096; reports
        /// outside 64..65536 fall back to the default. For example 128 gives 120, 1024 gives 1016,
        /// 10000 gives 4096 and 40 gives the default 120. In-flight bookkeeping is left alone, so a
        /// change during a job applies from the next send decision.
        /// </summary>
        public void ConfigureRxBuffer(int reportedRxBytes)
        {
            lock (_sync)
            {
                if (reportedRxBytes >= 64 && reportedRxBytes <= 65536)
                    _rxBudgetBytes = Math.Max(48, Math.Min(4096, reportedRxBytes - 8));
                else
                    _rxBudgetBytes = DefaultRxBudgetBytes;
            }
            AppLog.Info("STREAM RX budget configured=" + RxBudgetBytes + " (reported=" + reportedRxBytes + ")");
        }

        /// <summary>
        /// Subscribes to incoming lines and starts the background pump at construction. The thread
        /// idles on the signal until a job starts, and being a background thread it does not keep
        /// the process alive.
        /// </summary>
        public GrblStreamer(GrblConnection connection)
        {
            _connection = connection;
            _connection.LineReceived += OnLine;
            _pumpThread = new Thread(PumpLoop)
            {
                IsBackground = true,
                Name = "RhinoLaserGRBL Stream Pump"
            };
            _pumpThread.Start();
        }

        /// <summary>
        /// Throws when the connection is down or a job is already running; otherwise resets every
        /// counter and copies the lines into a fresh queue under the lock. A null or empty list
        /// leaves the streamer idle and raises Completed at once, without sending anything.
        /// </summary>
        public void Start(IEnumerable<string> lines)
        {
            if (!_connection.IsConnected)
                throw new InvalidOperationException("GRBL is not connected.");

            lock (_sync)
            {
                ThrowIfDisposed();
                if (_isRunning)
                    throw new InvalidOperationException("A laser job is already running.");

                _queue = new Queue<string>(lines ?? Array.Empty<string>());
                _inFlightBytes.Clear();
                _bytesInFlight = 0;
                _totalLines = _queue.Count;
                _acceptedLines = 0;
                _sentLines = 0;
                _isPaused = false;
                _isRunning = _totalLines > 0;
                // Backdates the throttle so the next unforced telemetry call is not held back.
                _lastTelemetryTick = Environment.TickCount - TelemetryIntervalMs;
            }

            AppLog.Info("STREAM START total=" + TotalLines + " rxBudget=" + RxBudgetBytes);
            RaiseTelemetry(true);

            if (IsRunning)
                _pumpSignal.Set();
            else
                Completed?.Invoke();
        }

        /// <summary>
        /// Only the first Pause of a running job has effect. Setting _isPaused before the feed hold
        /// makes the pump stop at its next check, while ok replies for lines already sent still
        /// count.
        /// </summary>
        public void Pause()
        {
            lock (_sync)
            {
                if (!_isRunning || _isPaused) return;
                _isPaused = true;
            }

            // Feed-hold lets in-flight commands finish. The planner queue and
            // serial buffer therefore remain intact and resume can continue
            // without skipping or re-sending commands.
            _connection.FeedHold();
            AppLog.Info("STREAM HOLD ack=" + AcceptedLines + "/" + TotalLines);
            RaiseTelemetry(true);
        }

        public void Resume()
        {
            lock (_sync)
            {
                if (!_isRunning || !_isPaused) return;
                _isPaused = false;
            }

            _connection.Resume();
            AppLog.Info("STREAM RESUME ack=" + AcceptedLines + "/" + TotalLines);
            RaiseTelemetry(true);
            // The pump stopped at the pause check and may have no pending ok to wake it, so it is
            // signalled here to refill the window.
            _pumpSignal.Set();
        }

        /// <summary>
        /// Clears the job before the soft reset, so OnLine ignores any replies GRBL sends
        /// afterwards. Abort raises neither Completed nor Failed and also runs when no job is
        /// active.
        /// </summary>
        public void Abort()
        {
            lock (_sync)
            {
                _queue.Clear();
                _inFlightBytes.Clear();
                _bytesInFlight = 0;
                _isRunning = false;
                _isPaused = false;
            }

            AppLog.Warn("STREAM ABORT ack=" + AcceptedLines + "/" + TotalLines);
            RaiseTelemetry(true);
            if (_connection.IsConnected)
                _connection.SoftReset();
        }

        /// <summary>
        /// Matches each reply to the oldest in-flight line. An ok frees that line's bytes, counts
        /// it accepted and wakes the pump, and the job completes once queue and window are empty
        /// and every line is accepted. An error: or ALARM: line stops the job; other lines change
        /// nothing. Events run after the lock is released: telemetry and wake-up first, then Failed
        /// or Completed.
        /// </summary>
        private void OnLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            bool completed = false;
            string failed = null;
            bool acknowledgedSend = false;

            lock (_sync)
            {
                if (!_isRunning) return;

                if (line.Equals("ok", StringComparison.OrdinalIgnoreCase))
                {
                    // An ok with nothing in flight leaves the counters unchanged.
                    if (_inFlightBytes.Count > 0)
                    {
                        _bytesInFlight -= _inFlightBytes.Dequeue();
                        if (_bytesInFlight < 0) _bytesInFlight = 0;
                        _acceptedLines++;
                        if (_acceptedLines > _totalLines) _acceptedLines = _totalLines;
                        acknowledgedSend = true;
                    }
                    // Example with three lines: the third ok removes the last in-flight entry and
                    // brings accepted to 3, so the job completes.
                    if (_queue.Count == 0 && _inFlightBytes.Count == 0 && _acceptedLines >= _totalLines)
                    {
                        _isRunning = false;
                        _isPaused = false;
                        completed = true;
                    }
                }
                else if (line.StartsWith("error:", StringComparison.OrdinalIgnoreCase)
                         || line.StartsWith("ALARM:", StringComparison.OrdinalIgnoreCase))
                {
                    if (_inFlightBytes.Count > 0)
                    {
                        _bytesInFlight -= _inFlightBytes.Dequeue();
                        if (_bytesInFlight < 0) _bytesInFlight = 0;
                    }
                    _queue.Clear();
                    _inFlightBytes.Clear();
                    _bytesInFlight = 0;
                    _isRunning = false;
                    _isPaused = false;
                    failed = line;
                }
            }

            if (acknowledgedSend)
            {
                RaiseTelemetry(false);
                _pumpSignal.Set();
            }

            if (failed != null)
            {
                AppLog.Warn("STREAM FAILED " + failed + " ack=" + AcceptedLines + "/" + TotalLines);
                RaiseTelemetry(true);
                Failed?.Invoke(failed);
            }
            else if (completed)
            {
                AppLog.Info("STREAM ACK COMPLETE total=" + TotalLines);
                RaiseTelemetry(true);
                Completed?.Invoke();
            }
        }

        /// <summary>
        /// Several Set calls before a wake collapse into one, which loses nothing because
        /// PumpUntilBlocked keeps sending until it is blocked. Dispose sets the flag and then the
        /// signal, which ends the loop.
        /// </summary>
        private void PumpLoop()
        {
            while (true)
            {
                _pumpSignal.WaitOne();

                lock (_sync)
                {
                    if (_disposed) break;
                }

                PumpUntilBlocked();
            }
        }

        /// <summary>
        /// A line is dequeued and booked in flight under the lock but written outside it, so a slow
        /// write does not block OnLine. Example with a 120-byte budget: 100 bytes in flight plus a
        /// 10-character line needs 111 bytes and is sent. A second such line would need 122, so the
        /// pump stops until an ok frees bytes.
        /// </summary>
        private void PumpUntilBlocked()
        {
            while (true)
            {
                string line;

                lock (_sync)
                {
                    if (_disposed || !_isRunning || _isPaused || _queue.Count == 0)
                        break;

                    // Peeks so that a line that does not fit stays at the head for the next wake.
                    line = _queue.Peek();
                    int sendBytes = Encoding.ASCII.GetByteCount(line) + 1;

                    // A single over-long line can never be split safely. Send
                    // it only when it is already alone in GRBL's serial window.
                    if (_inFlightBytes.Count > 0
                        && _bytesInFlight + sendBytes > _rxBudgetBytes)
                    {
                        break;
                    }

                    if (_inFlightBytes.Count == 0 && sendBytes > _rxBudgetBytes)
                    {
                        // Let oversized commands through; GRBL will report an
                        // error and the normal failure path stops the stream.
                    }
                    else if (_inFlightBytes.Count == 0 && sendBytes <= _rxBudgetBytes)
                    {
                        // First normal command always fits into the empty window.
                    }
                    else if (_bytesInFlight + sendBytes > _rxBudgetBytes)
                    {
                        break;
                    }

                    _queue.Dequeue();
                    _inFlightBytes.Enqueue(sendBytes);
                    _bytesInFlight += sendBytes;
                    _sentLines++;
                }

                // A send failure fails the whole job; the line already booked in flight is
                // discarded with the rest.
                try
                {
                    _connection.SendLine(line);
                }
                catch (Exception ex)
                {
                    FailFromPump(ex.Message);
                    break;
                }

                RaiseTelemetry(false);
            }
        }

        private void FailFromPump(string message)
        {
            lock (_sync)
            {
                _queue.Clear();
                _inFlightBytes.Clear();
                _bytesInFlight = 0;
                _isRunning = false;
                _isPaused = false;
            }
            AppLog.Warn("STREAM SEND FAILED " + message);
            RaiseTelemetry(true);
            Failed?.Invoke(message);
        }

        /// <summary>
        /// Forced calls always emit; others emit only once TelemetryIntervalMs has passed. The
        /// unchecked difference stays correct when Environment.TickCount wraps. A handler exception
        /// is swallowed so it cannot stop the pump or reply handling.
        /// </summary>
        private void RaiseTelemetry(bool force)
        {
            GrblStreamSnapshot snapshot;
            bool shouldRaise = force;

            lock (_sync)
            {
                int now = Environment.TickCount;
                if (!shouldRaise && unchecked(now - _lastTelemetryTick) >= TelemetryIntervalMs)
                    shouldRaise = true;
                if (!shouldRaise) return;

                _lastTelemetryTick = now;
                snapshot = CreateSnapshotUnsafe();
            }

            try { Progress?.Invoke(snapshot.AcceptedLines, snapshot.TotalLines); }
            catch { }
            try { Telemetry?.Invoke(snapshot); }
            catch { }
        }

        /// <summary>
        /// Callers hold _sync, so the fields are copied as one consistent set.
        /// </summary>
        private GrblStreamSnapshot CreateSnapshotUnsafe()
        {
            return new GrblStreamSnapshot
            {
                TotalLines = _totalLines,
                SentLines = _sentLines,
                AcceptedLines = _acceptedLines,
                QueuedLines = _queue.Count,
                BufferedLines = _inFlightBytes.Count,
                BufferedBytes = _bytesInFlight,
                RxBudgetBytes = _rxBudgetBytes,
                IsRunning = _isRunning,
                IsPaused = _isPaused,
            };
        }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException("GrblStreamer");
        }

        /// <summary>
        /// Empties the job under the lock, unsubscribes, then wakes the pump so PumpLoop sees the
        /// flag and exits. It waits up to 500 ms for that thread, except when running on it, since
        /// a thread cannot wait for its own end. Repeat calls return at once.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
                _isRunning = false;
                _isPaused = false;
                _queue.Clear();
                _inFlightBytes.Clear();
                _bytesInFlight = 0;
            }

            _connection.LineReceived -= OnLine;
            _pumpSignal.Set();

            try
            {
                if (!ReferenceEquals(Thread.CurrentThread, _pumpThread) && _pumpThread.IsAlive)
                    _pumpThread.Join(500);
            }
            catch { }
            // A pump thread still running (Dispose called from a Failed handler on it, or a slow
            // write past the join) waits on the signal once more before it sees the flag, so the
            // signal is disposed only once that thread has ended.
            if (!_pumpThread.IsAlive) _pumpSignal.Dispose();
        }
    }

    /// <summary>
    /// Point-in-time copy of the streamer's counters, so Telemetry handlers read values without
    /// locking.
    /// </summary>
    internal sealed class GrblStreamSnapshot
    {
        public int TotalLines { get; set; }
        public int SentLines { get; set; }
        public int AcceptedLines { get; set; }
        public int QueuedLines { get; set; }
        public int BufferedLines { get; set; }
        public int BufferedBytes { get; set; }
        public int RxBudgetBytes { get; set; }
        public bool IsRunning { get; set; }
        public bool IsPaused { get; set; }
    }
}
