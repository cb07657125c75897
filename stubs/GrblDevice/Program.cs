// GrblDevice: a stand-in for the laser controller. It simulates a GRBL 1.1h laser controller
// (laser mode $32=1, 15-block planner, 128-byte serial RX buffer) and speaks GRBL's serial
// protocol as raw bytes on stdin/stdout; with-grbl-device.sh connects it to the pseudo terminal
// /dev/ttyUSB0 through socat. Every answer comes from the simulated machine's own state: the
// head moves in simulated time along the queued blocks, GRBL_SIM_SPEED times faster than a real
// machine would (default 10), so Run, Hold, Jog and a full planner can be observed.
//
// Threads, all sharing one lock ("gate"): the main thread reads bytes and acts on realtime
// commands at once (?, !, ~, Ctrl-X, 0x85 jog cancel); the executor runs one received line at a
// time and answers it, waiting while the planner is full (that is the backpressure a
// character-counting streamer sees); the stepper advances the head along the planner blocks.

using System.Diagnostics;
using System.Globalization;
using System.Text;

double speed = double.TryParse(Environment.GetEnvironmentVariable("GRBL_SIM_SPEED"),
    NumberStyles.Float, CultureInfo.InvariantCulture, out double s) && s > 0 ? s : 10.0;
new GrblDevice(speed).Run();

sealed class GrblDevice(double speed)
{
    const int PlannerBlocks = 15;
    const int RxBufferBytes = 128;          // one byte of the ring always stays free: 127 usable
    const int LineBufferChars = 80;
    const string Banner = "\r\nGrbl 1.1h ['$' for help]\r\n";
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    enum State { Idle, Run, Hold, Jog, Home, Alarm, Sleep }

    sealed record Block(double[] Target, double Rate, int Power);

    readonly object gate = new();
    readonly Stream output = Console.OpenStandardOutput();
    readonly Queue<(string Text, int Bytes)> lines = new();  // complete lines waiting in the RX buffer
    readonly StringBuilder partial = new();         // the line still being received
    readonly Queue<Block> planner = new();
    int rxBytes;                                    // bytes held in the RX buffer
    int partialBytes;                               // how many of them belong to the partial line
    bool executorIdle;                              // the executor is waiting for a line: bytes go straight to it
    bool overflowing;                               // bytes are being dropped (reported once per burst)
    int epoch;                                      // bumped by every soft reset
    State state = State.Idle;

    readonly double[] pos = new double[3];          // machine position the head has reached
    readonly double[] planned = new double[3];      // machine position where the last block ends
    readonly double[][] coordSystems = [new double[3], new double[3], new double[3], new double[3], new double[3], new double[3]];
    readonly double[] g92 = new double[3];
    int coordIndex, motionMode, spindleMode = 5, coolant = 9;
    bool absolute = true, inches;
    double feed, spindleS;
    int wcoCounter, ovCounter;

    readonly SortedDictionary<int, double> settings = new()
    {
        [0] = 10, [1] = 25, [2] = 0, [3] = 0, [4] = 0, [5] = 0, [6] = 0, [10] = 1, [11] = 0.010, [12] = 0.002,
        [13] = 0, [20] = 0, [21] = 0, [22] = 1, [23] = 0, [24] = 25, [25] = 3000, [26] = 250, [27] = 1,
        [30] = 1000, [31] = 0, [32] = 1, [100] = 80, [101] = 80, [102] = 250, [110] = 6000, [111] = 6000,
        [112] = 500, [120] = 500, [121] = 500, [122] = 10, [130] = 350, [131] = 350, [132] = 50,
    };
    static readonly HashSet<int> IntegerSettings = [0, 1, 2, 3, 4, 5, 6, 10, 13, 20, 21, 22, 23, 26, 30, 31, 32];

    public void Run()
    {
        new Thread(ExecutorLoop) { IsBackground = true, Name = "executor" }.Start();
        new Thread(StepperLoop) { IsBackground = true, Name = "stepper" }.Start();
        lock (gate) Send(Banner);

        using Stream input = Console.OpenStandardInput();
        var buffer = new byte[512];
        int count;
        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            lock (gate)
                for (int i = 0; i < count; i++)
                    Receive(buffer[i]);
        }
    }

    void Send(string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        output.Write(bytes, 0, bytes.Length);
        output.Flush();
    }

    // ---- serial input: realtime bytes act at once, everything else goes into the RX buffer ----

    void Receive(byte b)
    {
        switch (b)
        {
            case (byte)'?': Send(StatusReport()); return;
            case (byte)'!': FeedHold(); return;
            case (byte)'~': CycleStart(); return;
            case 0x18: SoftReset(); return;
            case 0x85: if (state == State.Jog) CancelJog(); return;
        }
        if (b >= 0x80) return;  // overrides and other extended realtime commands are not simulated

        // A byte waits in the RX buffer unless GRBL's main loop is idle and reading it right away.
        if (!executorIdle || lines.Count > 0)
        {
            if (rxBytes >= RxBufferBytes - 1)
            {
                if (!overflowing) Console.Error.WriteLine("GrblDevice: serial RX buffer overflow, bytes dropped (the host sent more than 127 unacknowledged bytes)");
                overflowing = true;
                return;
            }
            overflowing = false;
            rxBytes++;
            partialBytes++;
        }
        if (b == '\n' || b == '\r')
        {
            lines.Enqueue((partial.ToString(), partialBytes));
            partial.Clear();
            partialBytes = 0;
            Monitor.PulseAll(gate);
        }
        else
            partial.Append((char)b);
    }

    string StatusReport()
    {
        string name = state == State.Hold ? "Hold:0" : state.ToString();
        double[] wco = Wco();
        int mask = (int)settings[10];
        var sb = new StringBuilder("<").Append(name);
        if ((mask & 1) != 0) sb.Append("|MPos:").Append(Xyz(pos));
        else sb.Append("|WPos:").Append(Xyz([pos[0] - wco[0], pos[1] - wco[1], pos[2] - wco[2]]));
        if ((mask & 2) != 0) sb.Append("|Bf:").Append(PlannerBlocks - planner.Count).Append(',').Append(RxBufferBytes - rxBytes);

        Block? current = Moving && planner.Count > 0 ? planner.Peek() : null;
        int reportedFeed = current is null ? 0 : (int)Math.Round(current.Rate);
        int reportedS = current is not null ? current.Power : (spindleMode == 5 ? 0 : (int)Math.Round(spindleS));
        sb.Append("|FS:").Append(reportedFeed).Append(',').Append(reportedS);

        bool busy = state is State.Run or State.Hold or State.Jog or State.Home;
        if (wcoCounter > 0) wcoCounter--;
        else
        {
            // As GRBL does: WCO every 10 reports when idle (30 when busy) and right after a change.
            wcoCounter = busy ? 29 : 9;
            if (ovCounter == 0) ovCounter = 1;
            sb.Append("|WCO:").Append(Xyz(wco));
            return sb.Append(">\r\n").ToString();
        }
        if (ovCounter > 0) ovCounter--;
        else
        {
            ovCounter = busy ? 19 : 9;
            sb.Append("|Ov:100,100,100");
        }
        return sb.Append(">\r\n").ToString();
    }

    bool Moving => state is State.Run or State.Jog or State.Home;

    void FeedHold()
    {
        if (state is State.Run or State.Idle) state = State.Hold;
        else if (state == State.Jog) CancelJog();    // a hold during a jog cancels the jog
    }

    void CycleStart()
    {
        if (state != State.Hold) return;
        state = planner.Count > 0 ? State.Run : State.Idle;
        Monitor.PulseAll(gate);
    }

    void CancelJog()
    {
        planner.Clear();
        Array.Copy(pos, planned, 3);
        state = State.Idle;
        Monitor.PulseAll(gate);
    }

    void SoftReset()
    {
        bool homing = state == State.Home;
        bool inMotion = Moving || (state == State.Hold && planner.Count > 0);
        bool alarm = inMotion || state is State.Alarm or State.Sleep;
        epoch++;
        planner.Clear();
        lines.Clear();
        partial.Clear();
        rxBytes = partialBytes = 0;
        Array.Copy(pos, planned, 3);
        // The parser returns to its power-up modes; G54..G59 offsets are kept (EEPROM), G92 is not.
        coordIndex = 0; motionMode = 0; spindleMode = 5; coolant = 9;
        absolute = true; inches = false; feed = 0; spindleS = 0;
        Array.Clear(g92);
        wcoCounter = 0; ovCounter = 0;
        if (inMotion) Send(homing ? "ALARM:6\r\n" : "ALARM:3\r\n");
        state = alarm ? State.Alarm : State.Idle;
        Send(Banner);
        if (alarm) Send("[MSG:'$H'|'$X' to unlock]\r\n");
        Monitor.PulseAll(gate);
    }

    // ---- stepper: moves the head along the planner blocks in simulated time ----

    void StepperLoop()
    {
        var clock = Stopwatch.StartNew();
        double last = 0;
        while (true)
        {
            Thread.Sleep(5);
            lock (gate)
            {
                double now = clock.Elapsed.TotalSeconds;
                double seconds = (now - last) * speed;
                last = now;
                if (!Moving) continue;
                bool finishedBlock = false;
                while (seconds > 0 && planner.Count > 0)
                {
                    Block block = planner.Peek();
                    double need = Distance(pos, block.Target) / (block.Rate / 60.0);
                    if (need <= seconds)
                    {
                        Array.Copy(block.Target, pos, 3);
                        planner.Dequeue();
                        seconds -= need;
                        finishedBlock = true;
                    }
                    else
                    {
                        double f = seconds / need;
                        for (int a = 0; a < 3; a++) pos[a] += (block.Target[a] - pos[a]) * f;
                        seconds = 0;
                    }
                }
                if (planner.Count == 0 && state is State.Run or State.Jog) state = State.Idle;
                if (finishedBlock) Monitor.PulseAll(gate);
            }
        }
    }

    // ---- executor: one line at a time, answered when it is done or has entered the planner ----

    void ExecutorLoop()
    {
        lock (gate)
        {
            while (true)
            {
                // While asleep GRBL reads nothing: lines wait in the RX buffer until a reset clears it.
                while (lines.Count == 0 || state == State.Sleep)
                {
                    if (state != State.Sleep)
                    {
                        // Idle main loop: it takes the partial line out of the RX buffer as it arrives.
                        executorIdle = true;
                        rxBytes -= partialBytes;
                        partialBytes = 0;
                    }
                    Monitor.Wait(gate);
                }
                executorIdle = false;
                var (raw, bytes) = lines.Dequeue();
                rxBytes -= bytes;
                int lineEpoch = epoch;
                string? reply = Execute(raw);
                if (reply is not null && epoch == lineEpoch) Send(reply + "\r\n");
            }
        }
    }

    /// <summary>Waits (releasing the gate) until done() holds; false when a soft reset came first.</summary>
    bool WaitUntil(Func<bool> done)
    {
        int start = epoch;
        while (!done())
        {
            Monitor.Wait(gate);
            if (epoch != start) return false;
        }
        return true;
    }

    bool WaitSimulated(double seconds)
    {
        int start = epoch;
        var deadline = DateTime.UtcNow.AddSeconds(seconds / speed);
        for (TimeSpan left; (left = deadline - DateTime.UtcNow) > TimeSpan.Zero;)
        {
            Monitor.Wait(gate, left);
            if (epoch != start) return false;
        }
        return true;
    }

    /// <summary>GRBL's buffer synchronize: wait until every queued block has been executed.</summary>
    bool Synchronize() => WaitUntil(() => planner.Count == 0);

    static string Error(int code) => "error:" + code;

    string? Execute(string raw)
    {
        // Like GRBL: drop whitespace and control characters, ( ) and ; comments, upper-case the rest.
        var sb = new StringBuilder();
        bool inParens = false;
        foreach (char c in raw)
        {
            if (inParens) { if (c == ')') inParens = false; continue; }
            if (c == '(') { inParens = true; continue; }
            if (c == ';') break;
            if (c <= ' ') continue;
            sb.Append(char.ToUpperInvariant(c));
        }
        string line = sb.ToString();
        if (line.Length > LineBufferChars - 1) return Error(14);
        if (line.Length == 0) return "ok";
        if (line[0] == '$') return SystemCommand(line);
        if (state is State.Alarm or State.Jog) return Error(9);
        return GCode(line, jog: false);
    }

    string? SystemCommand(string line)
    {
        if (line == "$") { Send("[HLP:$$ $# $G $I $N $x=val $Nx=line $J=line $SLP $C $X $H ~ ! ? ctrl-x]\r\n"); return "ok"; }
        if (line.StartsWith("$J"))
        {
            if (state is not (State.Idle or State.Jog)) return Error(8);
            return line.StartsWith("$J=") ? GCode(line[3..], jog: true) : Error(3);
        }
        switch (line)
        {
            case "$$":
                if (state is State.Run or State.Hold) return Error(8);
                foreach (var (key, value) in settings)
                    Send($"${key}={(IntegerSettings.Contains(key) ? value.ToString("0", Inv) : value.ToString("0.000", Inv))}\r\n");
                return "ok";
            case "$G":
                Send($"[GC:G{motionMode} G{54 + coordIndex} G17 {(inches ? "G20" : "G21")} {(absolute ? "G90" : "G91")} G94 M{spindleMode} M{coolant} T0 F{Unit(feed):0.###} S{spindleS:0.###}]\r\n");
                return "ok";
            case "$X":
                if (state == State.Alarm) { Send("[MSG:Caution: Unlocked]\r\n"); state = State.Idle; }
                return "ok";
        }
        // The remaining commands need the machine to be Idle or in Alarm.
        if (state is not (State.Idle or State.Alarm)) return Error(8);
        switch (line)
        {
            case "$I":
                Send("[VER:1.1h.20190825:]\r\n[OPT:V,15,128]\r\n");
                return "ok";
            case "$#":
                for (int i = 0; i < 6; i++) Send($"[G{54 + i}:{Xyz(coordSystems[i])}]\r\n");
                Send($"[G28:0.000,0.000,0.000]\r\n[G30:0.000,0.000,0.000]\r\n[G92:{Xyz(g92)}]\r\n[TLO:0.000]\r\n[PRB:0.000,0.000,0.000:0]\r\n");
                return "ok";
            case "$N":
                Send("$N0=\r\n$N1=\r\n");
                return "ok";
            case "$SLP":
                Send("ok\r\n");
                spindleMode = 5;
                state = State.Sleep;
                Send("[MSG:Sleeping]\r\n");
                return null;
            case "$H":
                if (settings[22] == 0) return Error(5);
                return Home();
        }
        // $<number>=<value> stores a setting.
        int eq = line.IndexOf('=');
        if (eq > 1 && int.TryParse(line[1..eq], NumberStyles.None, Inv, out int number))
        {
            if (!double.TryParse(line[(eq + 1)..], NumberStyles.Float, Inv, out double value)) return Error(2);
            if (!settings.ContainsKey(number)) return Error(3);
            if (value < 0) return Error(4);
            settings[number] = IntegerSettings.Contains(number) ? Math.Floor(value) : value;
            return "ok";
        }
        return Error(3);
    }

    /// <summary>The homing cycle: seek to the switches at $25, locate them, then machine zero.</summary>
    string? Home()
    {
        state = State.Home;
        double rate = settings[25];
        if (Distance(pos, [0, 0, 0]) > 1e-9) planner.Enqueue(new Block([0, 0, 0], rate, 0));
        Monitor.PulseAll(gate);
        if (!WaitUntil(() => planner.Count == 0)) return null;
        if (!WaitSimulated(1.5)) return null;   // locate and pull-off phases
        Array.Clear(pos);
        Array.Clear(planned);
        state = State.Idle;
        return "ok";
    }

    string? GCode(string line, bool jog)
    {
        // Split into words: a letter followed by a number.
        var words = new List<(char Letter, double Value)>();
        for (int i = 0; i < line.Length;)
        {
            char letter = line[i++];
            if (letter is < 'A' or > 'Z') return Error(1);
            int start = i;
            while (i < line.Length && (char.IsDigit(line[i]) || line[i] is '.' or '-' or '+')) i++;
            if (!double.TryParse(line[start..i], NumberStyles.Float, Inv, out double number)) return Error(2);
            words.Add((letter, number));
        }

        int? motion = null, newCoord = null, newSpindle = null, newCoolant = null;
        bool? newAbsolute = null, newInches = null;
        bool dwell = false, setCoord = false, setG92 = false, clearG92 = false, machineCoords = false, programEnd = false;
        var values = new Dictionary<char, double>();
        foreach (var (letter, number) in words)
        {
            int code = (int)Math.Round(number * 10);
            if (letter == 'G')
            {
                if (jog && code is not (200 or 210 or 530 or 900 or 910)) return Error(16);
                switch (code)
                {
                    case 0 or 10: motion = code / 10; break;
                    case 40: dwell = true; break;
                    case 100: setCoord = true; break;
                    case 170 or 940: break;
                    case 200 or 210: newInches = code == 200; break;
                    case 530: machineCoords = true; break;
                    case >= 540 and <= 590 when code % 10 == 0: newCoord = code / 10 - 54; break;
                    case 900 or 910: newAbsolute = code == 900; break;
                    case 920: setG92 = true; break;
                    case 921: clearG92 = true; break;
                    default: return Error(20);
                }
            }
            else if (letter == 'M' && !jog)
            {
                switch (code)
                {
                    case 20 or 300: programEnd = true; break;
                    case 30 or 40 or 50: newSpindle = code / 10; break;
                    case 70 or 80 or 90: newCoolant = code / 10; break;
                    default: return Error(20);
                }
            }
            else if ("XYZF".Contains(letter) || (!jog && "SPLNT".Contains(letter)))
            {
                if (!values.TryAdd(letter, number)) return Error(25);
            }
            else return jog ? Error(16) : Error(20);
        }

        // Validate everything before acting, as GRBL does.
        bool useInches = newInches ?? inches;
        double unit = useInches ? 25.4 : 1;
        bool hasAxis = values.ContainsKey('X') || values.ContainsKey('Y') || values.ContainsKey('Z');
        bool axesMove = hasAxis && !setCoord && !setG92;
        int mode = jog ? 1 : motion ?? motionMode;
        double newFeed = values.TryGetValue('F', out double f) ? f * unit : (jog ? 0 : feed);
        if (values.TryGetValue('F', out f) && f <= 0) return Error(jog ? 22 : 4);
        if (axesMove && mode == 1 && newFeed <= 0) return Error(22);
        if (values.TryGetValue('S', out double sv) && sv < 0) return Error(4);
        if (dwell && !values.ContainsKey('P')) return Error(28);
        int l = values.TryGetValue('L', out double lv) ? (int)lv : 0;
        int p = values.TryGetValue('P', out double pv) ? (int)pv : 0;
        if (setCoord && l is not (2 or 20)) return Error(20);
        if (setCoord && p is < 0 or > 6) return Error(29);

        if (jog)
        {
            var jogTarget = Target(values, unit, newAbsolute ?? absolute, machineCoords);
            return QueueBlock(jogTarget, newFeed, 0, jog: true) ? "ok" : null;
        }

        // Modal state first (feed, spindle, coolant), synchronized where GRBL synchronizes.
        if (values.ContainsKey('F')) feed = newFeed;
        bool sChanges = values.TryGetValue('S', out sv) && sv != spindleS;
        if ((newSpindle is not null && newSpindle != spindleMode) || (sChanges && spindleMode != 5 && !axesMove))
            if (!Synchronize()) return null;
        if (values.ContainsKey('S')) spindleS = sv;
        if (newSpindle is not null) spindleMode = newSpindle.Value;
        if (newCoolant is not null) { if (!Synchronize()) return null; coolant = newCoolant.Value; }
        if (dwell && !(Synchronize() && WaitSimulated(values['P']))) return null;
        inches = useInches;
        if (newCoord is not null) { if (!Synchronize()) return null; coordIndex = newCoord.Value; wcoCounter = 0; }
        if (newAbsolute is not null) absolute = newAbsolute.Value;
        if (motion is not null) motionMode = motion.Value;

        if (setCoord)
        {
            if (!Synchronize()) return null;
            double[] system = coordSystems[p == 0 ? coordIndex : p - 1];
            for (int a = 0; a < 3; a++)
                if (values.TryGetValue("XYZ"[a], out double v))
                    system[a] = l == 20 ? pos[a] - g92[a] - v * unit : v * unit;
            wcoCounter = 0;
        }
        if (setG92 || clearG92)
        {
            if (!Synchronize()) return null;
            for (int a = 0; a < 3; a++)
                if (clearG92) g92[a] = 0;
                else if (values.TryGetValue("XYZ"[a], out double v)) g92[a] = pos[a] - coordSystems[coordIndex][a] - v * unit;
            wcoCounter = 0;
        }
        if (axesMove)
        {
            bool laserMode = settings[32] != 0;
            int power = spindleMode == 5 || (mode == 0 && laserMode) ? 0 : (int)Math.Round(spindleS);
            if (!QueueBlock(Target(values, unit, absolute, machineCoords), mode == 0 ? double.MaxValue : feed, power, jog: false))
                return null;
        }
        if (programEnd)
        {
            if (!Synchronize()) return null;
            // M2/M30 reset the modes (G92 offsets stay, as in GRBL) and stop the laser.
            motionMode = 1; coordIndex = 0; absolute = true; spindleMode = 5; coolant = 9;
            wcoCounter = 0;
            Send("[MSG:Pgm End]\r\n");
        }
        return "ok";
    }

    double[] Target(Dictionary<char, double> values, double unit, bool absoluteMode, bool machineCoords)
    {
        double[] wco = Wco();
        var target = (double[])planned.Clone();
        for (int a = 0; a < 3; a++)
        {
            if (!values.TryGetValue("XYZ"[a], out double v)) continue;
            v *= unit;
            target[a] = machineCoords ? v : absoluteMode ? v + wco[a] : planned[a] + v;
        }
        return target;
    }

    /// <summary>Puts a move into the planner, waiting while it is full; false when reset meanwhile.</summary>
    bool QueueBlock(double[] target, double requestedRate, int power, bool jog)
    {
        double length = Distance(planned, target);
        if (length < 1e-9) return true;   // GRBL drops zero-length moves
        double rate = requestedRate;
        for (int a = 0; a < 3; a++)
        {
            double d = Math.Abs(target[a] - planned[a]);
            if (d > 0) rate = Math.Min(rate, settings[110 + a] * length / d);
        }
        if (!WaitUntil(() => planner.Count < PlannerBlocks)) return false;
        planner.Enqueue(new Block(target, rate, power));
        Array.Copy(target, planned, 3);
        if (state == State.Idle) state = jog ? State.Jog : State.Run;
        Monitor.PulseAll(gate);
        return true;
    }

    double[] Wco()
    {
        double[] system = coordSystems[coordIndex];
        return [system[0] + g92[0], system[1] + g92[1], system[2] + g92[2]];
    }

    double Unit(double mm) => inches ? mm / 25.4 : mm;

    static double Distance(double[] a, double[] b) =>
        Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]) + (a[2] - b[2]) * (a[2] - b[2]));

    static string Xyz(double[] v) =>
        string.Join(",", v[0].ToString("0.000", Inv), v[1].ToString("0.000", Inv), v[2].ToString("0.000", Inv));
}
