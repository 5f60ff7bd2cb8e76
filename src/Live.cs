/*
 * Samples the PC's load once per Tick call. CPU total, per-core, committed-memory and per-process
 * GPU engine counters are read inline. One background thread, started by the first Tick, refreshes
 * readings from the GPU command-line tool, USB disconnect events and headset link stats into a
 * shared Sample under a lock, and Tick copies them from there. Judge turns each Sample into a
 * single bottleneck and advice, and Tick appends it to a capped history, to the benchmark list
 * while a benchmark runs, and to Worst when it outranks the current one. Score grades a
 * benchmark's samples by per-stage headroom, and the letter comes from the weakest stage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;

namespace RigDoctor;

/// <summary>
/// Live view of the rig: CPU, GPU, memory and the headset link on every Tick, a verdict on
/// the current bottleneck, and a one-minute benchmark. Windows' own performance counters,
/// nvidia-smi for the card, the headset's link stats and the "USB device disconnected"
/// event; the slow ones are read on a background thread so Tick never waits.
/// </summary>
public sealed class Live : IDisposable
{
    /// <summary>
    /// Tick searches these in array order whenever no sim is tracked. The first name with a running
    /// process wins, so the order decides which sim is tracked when several run.
    /// </summary>
    public static readonly string[] SimProcesses = { "iRacingSim64DX11", "acs", "AC2-Win64-Shipping", "AMS2AVX", "rFactor2", "Le Mans Ultimate", "pCARS2AVX", "WRC", "dirtrally2", "F1_25", "ForzaMotorsport", "BeamNG.drive.x64", "RaceRoomRacing", "KartKraft-Win64-Shipping", "RRRE64", "GTR2", "eurotrucks2", "amertrucks" };
    /// <summary>
    /// Stays null if the constructor's try block failed before creating it; Tick then reports 0 CPU
    /// total.
    /// </summary>
    private PerformanceCounter? _cpuTotal;
    private readonly List<PerformanceCounter> _cores = new();
    /// <summary>
    /// Keyed by instance name, which carries the process id and engine type. Tick rebuilds it at
    /// most every 10 seconds.
    /// </summary>
    private readonly Dictionary<string, PerformanceCounter> _gpu = new();
    /// <summary>
    /// Last value read per instance, kept so the per-process attribution can reuse it after the
    /// summing loop.
    /// </summary>
    private readonly Dictionary<string, double> _gpuLast = new();
    /// <summary>
    /// MinValue makes the first Tick build the engine list immediately.
    /// </summary>
    private DateTime _gpuListAt = DateTime.MinValue;
    private PerformanceCounter? _ram;
    private Process? _sim;
    /// <summary>
    /// Together with _simCpu0, the baseline for the next sim CPU delta; both move only when a delta
    /// is computed.
    /// </summary>
    private DateTime _simT0;
    private TimeSpan _simCpu0;
    /// <summary>
    /// Oldest first, capped at 1800 entries by Tick.
    /// </summary>
    public readonly List<Sample> History = new();
    public Sample? Worst;  // the worst moment of the session
    /// <summary>
    /// Shared between the background thread and Tick, always accessed under lock(_slow). UsbDrops
    /// accumulates here until Tick takes it and resets it to 0.
    /// </summary>
    private readonly Sample _slow = new();
    /// <summary>
    /// volatile so the background loop sees the flag set by Dispose.
    /// </summary>
    private volatile bool _stop;
    private Thread? _slowThread;
    /// <summary>
    /// Start of the next event-log query window. Starting at construction time keeps earlier
    /// disconnects out of the count.
    /// </summary>
    private DateTime _lastEvent = DateTime.Now;

    public Live()
    {
        // A failure part-way leaves later fields null or the core list partial; Tick then reads 0
        // for whatever is missing.
        try
        {
            // The final true opens the counter read-only.
            _cpuTotal = new PerformanceCounter("Processor", "% Processor Time", "_Total", true);
            // One counter per logical processor, with instances named "0" to "n-1".
            for (int i = 0; i < Environment.ProcessorCount; i++)
                _cores.Add(new PerformanceCounter("Processor", "% Processor Time", i.ToString(), true));
            _ram = new PerformanceCounter("Memory", "% Committed Bytes In Use", true);
            // The first read of a rate counter is always 0: prime them here.
            _cpuTotal.NextValue();
            foreach (var c in _cores) c.NextValue();
            _ram.NextValue();
        }
        catch { }
    }

    /// <summary>
    /// Only the system directory is checked. The background loop re-checks this every iteration
    /// before launching the tool.
    /// </summary>
    public static bool NvidiaSmiAvailable =>
        File.Exists(Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe"));

    public static string GpuName()
    {
        try
        {
            // WMI query over all video adapters.
            using var s = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController");
            var names = s.Get().Cast<ManagementObject>().Select(o => o["Name"]?.ToString() ?? "")
                         .Where(n => n.Length > 0).ToList();
            // Blank names were dropped above; names containing "Basic Render" or "Virtual"
            // (case-insensitive) are dropped here. For example, adapters "A" and "B" give "A + B".
            // Any exception gives an empty string.
            return string.Join(" + ", names.Where(n => !n.Contains("Basic Render") && !n.Contains("Virtual", StringComparison.OrdinalIgnoreCase)));
        }
        catch { return ""; }
    }

    /// <summary>
    /// Meant to be called about once a second: the history cap assumes that rate, and sim CPU needs
    /// over half a second between calls. Each section has its own try, so a failure leaves only
    /// that section's fields at their defaults.
    /// </summary>
    public Sample Tick()
    {
        var s = new Sample();
        try
        {
            s.CpuTotal = _cpuTotal?.NextValue() ?? 0;
            for (int i = 0; i < _cores.Count; i++)
            {
                double v = _cores[i].NextValue();
                // Strictly greater, so on a tie the lowest-numbered core is reported.
                if (v > s.CpuMaxCore) { s.CpuMaxCore = v; s.CpuMaxCoreIndex = i; }
            }
            s.RamUsedPct = _ram?.NextValue() ?? 0;
        }
        catch { }
        try
        {
            // Searches again only when nothing is tracked or the tracked process exited. The
            // baseline is taken on discovery, so the first SimCpu value appears on a later Tick.
            if (_sim is null || _sim.HasExited)
            {
                _sim = null;
                foreach (var n in SimProcesses)
                {
                    var p = Process.GetProcessesByName(n).FirstOrDefault();
                    if (p != null) { _sim = p; _simT0 = DateTime.Now; _simCpu0 = p.TotalProcessorTime; break; }
                }
            }
            if (_sim != null)
            {
                s.SimName = _sim.ProcessName;
                var now = DateTime.Now; var cpu = _sim.TotalProcessorTime;
                double dt = (now - _simT0).TotalSeconds;
                if (dt > 0.5)
                {
                    // Share of the whole machine. For example, 4 s of CPU time over 2 s on 8
                    // logical processors gives 4/2/8*100 = 25%. When dt is 0.5 s or less, SimCpu
                    // keeps its default and the baseline stays, so the next call measures a longer
                    // window.
                    s.SimCpu = (cpu - _simCpu0).TotalSeconds / dt / Environment.ProcessorCount * 100;
                    _simT0 = now; _simCpu0 = cpu;
                }
            }
        }
        catch { }
        try
        {
            // GPU engine instances come and go per process: the list is refreshed every 10 s,
            // counters of exited processes are closed, and only 3D, video and copy engines are kept.
            if ((DateTime.Now - _gpuListAt).TotalSeconds > 10)
            {
                var cat = new PerformanceCounterCategory("GPU Engine");
                var names = new HashSet<string>(cat.GetInstanceNames());
                // ToList snapshots the keys so entries can be removed without modifying the
                // dictionary while enumerating it.
                foreach (var gone in _gpu.Keys.Where(k => !names.Contains(k)).ToList())
                {
                    _gpu[gone].Dispose(); _gpu.Remove(gone);  // exited process: close its counter
                }
                foreach (var n in names)
                {
                    if (_gpu.ContainsKey(n)) continue;
                    // Instances of any other engine type are never tracked.
                    if (!(n.Contains("engtype_3D") || n.Contains("engtype_Video") || n.Contains("engtype_Copy"))) continue;
                    // Primed so the first real read isn't 0. A counter that fails to open is not
                    // stored, so the next refresh tries it again.
                    try { var c = new PerformanceCounter("GPU Engine", "Utilization Percentage", n); c.NextValue(); _gpu[n] = c; }
                    catch { }
                }
                _gpuListAt = DateTime.Now;
            }
            foreach (var (k, c) in _gpu)
            {
                double v;
                // A failing counter is skipped for this Tick and its previous _gpuLast value
                // stays.
                try { v = c.NextValue(); } catch { continue; }
                _gpuLast[k] = v;
                // Instances of the same engine type are summed across processes, so Gpu3D can
                // exceed 100. Judge and Score cap it at 100.
                if (k.Contains("engtype_3D")) s.Gpu3D += v;
                else if (k.Contains("engtype_VideoEncode")) s.GpuEncode += v;
                else if (k.Contains("engtype_VideoDecode")) s.GpuDecode += v;
                else if (k.Contains("engtype_Copy")) s.GpuCopy += v;
            }
        }
        catch { }
        // nvidia-smi, the headset probe's counters and the driver's USB events are read slowly
        // on ONE background thread (a query per second).
        StartSlowReader();
        // UsbDrops is reset in the same lock, so each drop is reported by exactly one Tick.
        lock (_slow)
        {
            s.GpuUtilSmi = _slow.GpuUtilSmi; s.GpuEncSmi = _slow.GpuEncSmi;
            s.GpuTempC = _slow.GpuTempC; s.GpuPowerW = _slow.GpuPowerW; s.GpuClockMHz = _slow.GpuClockMHz;
            s.UsbDrops = _slow.UsbDrops; _slow.UsbDrops = 0;
            s.Fps = _slow.Fps; s.DecodeMs = _slow.DecodeMs; s.EncodeMs = _slow.EncodeMs;
            s.Reproj = _slow.Reproj; s.Glitches = _slow.Glitches; s.AppFps = _slow.AppFps;
            s.SteamVrBesideMeta = _slow.SteamVrBesideMeta;
        }
        // Which process is the GPU work attributed to right now (per pid, not per instance).
        try
        {
            // Sums the 3D engine values per process id, using the values just stored in _gpuLast.
            var byPid = new Dictionary<int, double>();
            foreach (var (k, _) in _gpu)
                if (k.Contains("engtype_3D"))
                {
                    // Instance names without a pid_ part are skipped.
                    var m = Regex.Match(k, @"pid_(\d+)"); if (!m.Success) continue;
                    double v = _gpuLast.GetValueOrDefault(k); int pid = int.Parse(m.Groups[1].Value);
                    byPid[pid] = byPid.GetValueOrDefault(pid) + v;
                }
            // Take the busiest process other than the sim.
            int simPid = _sim?.Id ?? -1;
            // On an empty sequence FirstOrDefault yields pid 0 with value 0, which the >= 10 check
            // rejects. For example, pid 400 at 35% beside the sim at 80% yields that process at
            // 35%.
            var top = byPid.Where(p => p.Key != simPid && p.Value >= 10).OrderByDescending(p => p.Value).FirstOrDefault();
            if (top.Value >= 10)
                try { s.GpuHog = $"{Process.GetProcessById(top.Key).ProcessName} {top.Value:0}%"; } catch { }
        }
        catch { }
        // Must run before the Worst check, because Rank reads the Bottleneck that Judge sets.
        Judge(s);
        History.Add(s);
        // Keeps the last 1800 samples, which is 30 minutes at one sample a second.
        if (History.Count > 1800) History.RemoveAt(0);
        // Only samples taken within BenchSeconds of StartBench are collected.
        if (BenchRunning) BenchSamples.Add(s);
        // Strictly greater, so the earliest sample of the highest rank is kept.
        if (Worst is null || Rank(s) > Rank(Worst)) Worst = s;
        return s;
    }

    private void StartSlowReader()
    {
        // Only the first call creates the thread; every later Tick returns here.
        if (_slowThread != null) return;
        _slowThread = new Thread(() =>
        {
            int tick = 0;
            while (!_stop)
            {
                try
                {
                    if (NvidiaSmiAvailable)
                    {
                        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe"),
                            "--query-gpu=utilization.gpu,utilization.encoder,temperature.gpu,power.draw,clocks.gr --format=csv,noheader,nounits")
                        { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
                        // Only the first output line is read, and WaitForExit bounds the wait for
                        // the tool to finish at 1.5 s.
                        using var nsmi = Process.Start(psi)!;
                        string line = nsmi.StandardOutput.ReadLine() ?? "";
                        nsmi.WaitForExit(1500);
                        var parts = line.Split(',').Select(x => x.Trim()).ToArray();
                        // With fewer than five fields the previous readings are kept.
                        if (parts.Length >= 5)
                            lock (_slow)
                            {
                                // Reading turns anything unparseable into −1, which Judge and Score
                                // treat as "no nvidia-smi reading".
                                _slow.GpuUtilSmi = Reading(parts[0]); _slow.GpuEncSmi = Reading(parts[1]);
                                _slow.GpuTempC = Reading(parts[2]); _slow.GpuPowerW = Reading(parts[3]); _slow.GpuClockMHz = Reading(parts[4]);
                            }
                    }
                }
                catch { }
                try
                {
                    // USB drops: the driver says so, on the system log, as one fact.
                    // Each query ends where the next one starts, so an event logged during the read
                    // is counted once, by the next query.
                    var until = DateTime.Now;
                    // Half-open window [_lastEvent, until) in UTC, written in round-trip "o"
                    // format inside an XPath filter on event ID 1010.
                    var q = new EventLogQuery("Microsoft-Windows-Kernel-PnP/Device Management",
                        PathType.LogName, $"*[System[EventID=1010 and TimeCreated[@SystemTime>='{_lastEvent.ToUniversalTime():o}' and @SystemTime<'{until.ToUniversalTime():o}']]]");
                    _lastEvent = until;
                    using var reader = new EventLogReader(q);
                    int drops = 0;
                    for (var e = reader.ReadEvent(); e != null; e = reader.ReadEvent())
                        if (Regex.IsMatch(e.FormatDescription() ?? "", @"VID_(2833|28DE|0BB4|2D40|2BB0|34A4|35BD)", RegexOptions.IgnoreCase)) drops++;
                    if (drops > 0) lock (_slow) { _slow.UsbDrops += drops; }
                }
                catch { }
                // Runs on iterations 0, 5, 10 and so on, so the first pass reads the link stats
                // immediately.
                if (tick++ % 5 == 0)                 // ~every 5 s: the headset's own counters
                    try
                    {
                        var kv = Diagnosis.LatestLinkStats(out _, out _);
                        // A null result leaves the previous link values in place.
                        if (kv != null)
                        {
                            lock (_slow)
                            {
                                // The p50 durations arrive in seconds and are stored in
                                // milliseconds.
                                _slow.Fps = Stat(kv, "fps"); _slow.DecodeMs = Stat(kv, "decode_duration_seconds_p50") * 1000;
                                _slow.EncodeMs = Stat(kv, "encode_duration_seconds_p50") * 1000;
                                double frames = Stat(kv, "num_completed_frames");
                                // For example, 90 reprojections out of 900 completed frames gives
                                // 10%. With no completed frames it reads 0.
                                _slow.Reproj = frames > 0 ? Stat(kv, "num_reprojections") / frames * 100 : 0;
                                _slow.Glitches = Stat(kv, "num_glitches");
                                double dur = Stat(kv, "collection_duration_seconds");
                                double appFrames = Stat(kv, "num_completed_app_frames");
                                // For example, 2700 app frames over 30 s gives 90. Windows of 5 s
                                // or less give −1, which Judge and Score treat as no reading.
                                _slow.AppFps = dur > 5 ? appFrames / dur : -1;
                            }
                        }
                        bool steamVrRunning = Process.GetProcessesByName("vrserver").Length > 0 || Process.GetProcessesByName("steamtours").Length > 0;
                        using var openXr = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Khronos\OpenXR\1");
                        string active = openXr?.GetValue("ActiveRuntime")?.ToString() ?? "";
                        // True when either process runs and the OpenXR ActiveRuntime value does
                        // not contain "steam". A missing key reads as empty, so the flag is then
                        // true whenever either process runs.
                        lock (_slow) { _slow.SteamVrBesideMeta = steamVrRunning && !active.Contains("steam", StringComparison.OrdinalIgnoreCase); }
                    }
                    catch { }
                // The sleep follows the work, so each loop takes a second plus the time of the
                // queries.
                Thread.Sleep(1000);
            }
        }) { IsBackground = true, Name = "rigdoctor-slow" };
        // A background thread, so it does not keep the application alive.
        _slowThread.Start();
    }

    /// <summary>
    /// Follows Judge's branch order. Memory, reprojection and the no-bottleneck case all rank 0.
    /// "Headset" matches the headset-decode verdict.
    /// </summary>
    static int Rank(Sample s) => s.UsbDrops > 0 ? 100
        : s.Bottleneck.StartsWith("The sim is delivering") ? 90
        : s.Bottleneck.StartsWith("Headset") ? 80
        : s.Bottleneck.StartsWith("GPU") ? 60
        : s.Bottleneck.StartsWith("CPU") ? 50
        : s.Bottleneck.StartsWith("Encoder") ? 40 : 0;

    /// <summary>
    /// The first matching rule wins, so the branch order is the priority. Thresholds: GPU 95%, one
    /// core 95% with the GPU under 85%, encoder 90%, memory 92%, and reprojection over 10%.
    /// </summary>
    private static void Judge(Sample s)
    {
        // Milliseconds per frame. For example, 72 fps gives 13.9 ms.
        double budget = s.Fps > 0 ? 1000.0 / s.Fps : 11.1;  // 90 Hz until the headset reports
        // The tool's reading is preferred; −1 means none, so the summed 3D counters capped at 100
        // are used instead.
        double gpu = s.GpuUtilSmi >= 0 ? s.GpuUtilSmi : Math.Min(100, s.Gpu3D);
        double enc = s.GpuEncSmi >= 0 ? s.GpuEncSmi : Math.Min(100, s.GpuEncode);
        if (s.UsbDrops > 0)
        {
            s.Bottleneck = "USB: the headset just dropped off the bus";
            s.Advice = "Port or power-management problem, not a graphics setting. See the Check page's USB findings.";
        }
        else if (s.SimName.Length > 0 && s.Fps > 0 && s.AppFps >= 0 && s.AppFps < s.Fps * 0.92)
        {
            // Needs a running sim and known FPS values. For example, with Fps 90 and AppFps 80: 80
            // < 90*0.92 = 82.8, so this branch applies.
            s.Bottleneck = $"The sim is delivering {s.AppFps:0} of {s.Fps:0} frames a second";
            // Within this branch the advice is chosen in this order: a second VR runtime, then a
            // named GPU hog, then a full GPU, then a pegged core, then the generic hint.
            s.Advice = s.SteamVrBesideMeta
                ? $"SteamVR is running beside the Meta runtime and taking GPU from the sim" + (s.GpuHog.Length > 0 ? $" ({s.GpuHog})" : "") + ". Exit the sim, close SteamVR, start again."
                : s.GpuHog.Length > 0 ? Sample.HogAdvice(s.GpuHog)  // name it BEFORE the generic GPU/CPU advice
                : gpu >= 90 ? "The GPU is full: one notch down on render resolution or the sim's graphics."
                : s.CpuMaxCore >= 90 ? $"Core {s.CpuMaxCoreIndex} is at {s.CpuMaxCore:0}%: the sim's main thread is the limit."
                : "Frames are late with nothing pegged: look for a recorder, a browser video, or another VR runtime running.";
        }
        else if (s.DecodeMs > budget)
        {
            // For example, 12.5 ms decode against an 11.1 ms budget at 90 Hz.
            s.Bottleneck = $"Headset decode {s.DecodeMs:0.0} ms > {budget:0.0} ms budget";
            s.Advice = "Lower the Link encode bitrate (Oculus Debug Tool). The PC is not the limit here.";
        }
        else if (gpu >= 95) { s.Bottleneck = $"GPU at {gpu:0}%"; s.Advice = "The card is the limit: one notch down on render resolution or the sim's shadows/reflections/crowds."; }
        else if (s.CpuMaxCore >= 95 && gpu < 85) { s.Bottleneck = $"CPU: core {s.CpuMaxCoreIndex} at {s.CpuMaxCore:0}% while the GPU has room"; s.Advice = "The sim's main thread is the limit: fewer cars drawn, lower physics/AI detail, close background apps."; }
        else if (enc >= 90) { s.Bottleneck = $"Encoder at {enc:0}%"; s.Advice = "The GPU's video encoder is saturated: lower the encode bitrate or encode resolution."; }
        else if (s.RamUsedPct >= 92) { s.Bottleneck = $"Memory at {s.RamUsedPct:0}%"; s.Advice = "Close other apps; the sim is paging."; }
        else if (s.Reproj > 10) { s.Bottleneck = $"Reprojection {s.Reproj:0}% (last minute)"; s.Advice = "Frames are late but no single part is pegged: often a background process stealing time. Watch the CPU line."; }
        else { s.Bottleneck = "No bottleneck right now"; s.Advice = s.SimName.Length > 0 ? $"{s.SimName} running, everything inside budget." : "No sim running. Start one and drive; this page watches."; }
    }

    /// <summary>
    /// Calling it again restarts the minute and discards the samples collected so far.
    /// </summary>
    public void StartBench() { BenchStart = DateTime.Now; BenchSamples.Clear(); }
    public DateTime? BenchStart;
    public const int BenchSeconds = 60;
    public List<Sample> BenchSamples = new();
    /// <summary>
    /// Stays false until StartBench is first called.
    /// </summary>
    public bool BenchRunning => BenchStart.HasValue && (DateTime.Now - BenchStart.Value).TotalSeconds < BenchSeconds;
    /// <summary>
    /// For example, 12.4 s in gives 60 − 12 = 48.
    /// </summary>
    public int BenchRemaining => BenchStart.HasValue ? Math.Max(0, BenchSeconds - (int)(DateTime.Now - BenchStart.Value).TotalSeconds) : 0;

    /// <summary>Per-stage headroom (0-100, higher = more room) over the benchmark, and the
    /// overall letter. The overall is the WEAKEST stage: a rig with a spare core and an idle
    /// encoder still stutters if the GPU has nothing in reserve.</summary>
    public static (string letter, string report) Score(List<Sample> s)
    {
        // Sorts the values and takes index floor(pct*n), clamped to the last element. For example,
        // 60 samples at 0.95 give index 57. An empty input gives 0.
        double Percentile(IEnumerable<double> xs, double pct) { var a = xs.OrderBy(x => x).ToArray(); return a.Length == 0 ? 0 : a[Math.Min(a.Length - 1, (int)(pct * a.Length))]; }
        // Fewer than 10 samples produce a dash instead of a grade.
        if (s.Count < 10) return ("—", "Not enough samples. Start the benchmark, then drive for a minute.");
        // GPU, CPU, encoder and memory grade on the 95th percentile, not the peak.
        double gpu = Percentile(s.Select(x => x.GpuUtilSmi >= 0 ? x.GpuUtilSmi : Math.Min(100, x.Gpu3D)), 0.95);
        double cpu = Percentile(s.Select(x => x.CpuMaxCore), 0.95);
        double enc = Percentile(s.Select(x => x.GpuEncSmi >= 0 ? x.GpuEncSmi : Math.Min(100, x.GpuEncode)), 0.95);
        // Decode uses the peak rather than the 95th percentile, and zeros are left out as missing
        // readings.
        double maxDecode = s.Where(x => x.DecodeMs > 0).Select(x => x.DecodeMs).DefaultIfEmpty(0).Max();
        double fps = s.Where(x => x.Fps > 0).Select(x => x.Fps).DefaultIfEmpty(0).Max();
        double budget = fps > 0 ? 1000.0 / fps : 0;
        // Also the peak, taken only over samples that had a headset frame rate.
        double reproj = s.Where(x => x.Fps > 0).Select(x => x.Reproj).DefaultIfEmpty(0).Max();
        int drops = s.Sum(x => x.UsbDrops);
        double ram = Percentile(s.Select(x => x.RamUsedPct), 0.95);
        string simName = s.Select(x => x.SimName).FirstOrDefault(n => n.Length > 0) ?? "";
        var rows = new List<(string name, double pts, string how)> {
            ("GPU", Clamp(100 - gpu), $"busiest 5% of seconds at {gpu:0}% load"),
            ("CPU (one core)", Clamp(100 - cpu), $"busiest core's busiest 5% at {cpu:0}%"),
            ("Video encoder", Clamp(100 - enc), $"encoder at {enc:0}%"),
        };
        // Room left in the frame budget, doubled. For example, 8.3 ms of 11.1 ms leaves 25.2%,
        // which gives 50.5 points. Decode at or over the budget clamps to 0.
        if (budget > 0 && maxDecode > 0)
            rows.Add(("Headset decode", Clamp((budget - maxDecode) / budget * 100 * 2), $"{maxDecode:0.0} ms of a {budget:0.0} ms budget at {fps:0} Hz"));
        // Each reprojected percent costs 10 points, so 10% reaches 0.
        if (fps > 0)
            rows.Add(("Frame delivery", Clamp(100 - reproj * 10), $"{reproj:0.0}% reprojected"));
        // The lowest sim frame rate seen; −1 when no sample had one.
        double appFps = s.Where(x => x.AppFps >= 0).Select(x => x.AppFps).DefaultIfEmpty(-1).Min();
        // (delivered % − 60) × 2.5: 100% delivered gives 100, 80% gives 50, and 60% or less gives
        // 0.
        if (fps > 0 && appFps >= 0)
            rows.Add(("Sim frame rate", Clamp((appFps / fps * 100 - 60) * 2.5), $"{appFps:0} of {fps:0} frames a second delivered by the sim"));
        // A single drop sets this stage to 0, so the grade becomes F.
        rows.Add(("USB stability", drops == 0 ? 100 : 0, drops == 0 ? "no headset drops" : $"{drops} headset drop(s)"));
        // For example, 80% in use gives 40 points.
        rows.Add(("Memory", Clamp((100 - ram) * 2), $"{ram:0}% in use"));
        double worst = rows.Min(r => r.pts);
        // Same thresholds as Letter. For example, stages at 70, 45 and 30 give a worst of 30, so
        // the grade is B.
        string grade = worst >= 40 ? "A" : worst >= 25 ? "B" : worst >= 12 ? "C" : worst >= 5 ? "D" : "F";
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"RIG DOCTOR BENCHMARK  —  grade {grade}  ({worst:0} headroom points, worst stage)");
        // The timestamp comes from the first sample.
        sb.AppendLine($"{s.Count} seconds of {(simName.Length > 0 ? simName : "driving")}{(fps > 0 ? $" at {fps:0} Hz" : "")}, {s[0].At:yyyy-MM-dd HH:mm}");
        sb.AppendLine();
        foreach (var r in rows) sb.AppendLine($"  {Letter(r.pts)}  {r.name,-16} {r.pts,3:0} pts   {r.how}");
        sb.AppendLine(); sb.AppendLine("How to read it: points are headroom, 100 = idle, 0 = pegged. A = 40+ on every stage (room for more resolution),");
        sb.AppendLine("B = 25+, C = 12+ (fine, nothing to spare), D = under 12 (it will stutter in traffic), F = a stage at zero (fix that first).");
        sb.AppendLine("The grade is the WORST stage, not the average: the weakest link is what you feel.");
        return (grade, sb.ToString());
    }

    /// <summary>
    /// Keeps every stage's points within 0 to 100.
    /// </summary>
    static double Clamp(double v) => Math.Clamp(v, 0, 100);

    static string Letter(double p) => p >= 40 ? "A" : p >= 25 ? "B" : p >= 12 ? "C" : p >= 5 ? "D" : "F";

    /// <summary>
    /// Unparseable text, including empty fields, becomes −1.
    /// </summary>
    static double Reading(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : -1;
    /// <summary>
    /// A missing or unparseable link stat reads as 0, unlike Reading, which gives −1.
    /// </summary>
    internal static double Stat(Dictionary<string, string> kv, string k) => kv.TryGetValue(k, out var v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

    /// <summary>
    /// Setting _stop ends the background loop after its current pass; the thread is not waited for.
    /// </summary>
    public void Dispose() { _stop = true; _cpuTotal?.Dispose(); foreach (var c in _cores) c.Dispose(); _ram?.Dispose(); foreach (var c in _gpu.Values) c.Dispose(); }
}
