/*
 * Runs a one-shot system diagnosis when the window loads, then shows the findings by severity, a
 * device table with placement notes and a tickable list of fixes. The first time the second or
 * third tab is selected, or a bench run is started, a live sampler is built on a background
 * thread. After that, a one-second dispatcher timer pulls one sample per tick, refreshes the
 * readouts, advances the bench scorecard and appends to a capped text log. Most handlers share the
 * report and sampler fields and check them for null first. Closing the window stops the timer and
 * disposes the sampler, and a flag covers a sampler that finishes building after close.
 */
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RigDoctor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Latest diagnosis, null until the first RunCheck; a device refresh replaces only its Usb
    /// list.
    /// </summary>
    private Report? _report;
    /// <summary>
    /// Null until EnsureLive finishes building it; this class never sets it back to null.
    /// </summary>
    private Live? _live;
    private System.Windows.Threading.DispatcherTimer? _timer;
    /// <summary>
    /// Rolling log of live samples, trimmed in LiveTick; OnCopy also reads its last 60 lines.
    /// </summary>
    private readonly StringBuilder _log = new();

    public MainWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => RunCheck();
        // _closed is set before disposal so that a sampler EnsureLive is still building gets
        // disposed there instead of started.
        Closed += (_, _) => { _closed = true; _timer?.Stop(); _live?.Dispose(); };
    }

    /// <summary>
    /// One finding as bound to the findings list; FixVis hides the fix line when the finding has no
    /// fix.
    /// </summary>
    private sealed class Row
    {
        public string Icon { get; set; } = "";
        public string Title { get; set; } = "";
        public string Detail { get; set; } = "";
        public string FixText { get; set; } = "";
        public Brush Brush { get; set; } = Brushes.White;
        public Visibility FixVis { get; set; } = Visibility.Collapsed;
    }

    /// <summary>
    /// Level 3 is red, 2 amber, 1 blue, and anything else, including 0 or out-of-range values, is
    /// green; bench grades A to D reuse levels 0 to 3. Each call creates a new brush.
    /// </summary>
    private static Brush Colour(int level) => level switch
    {
        3 => new SolidColorBrush(Color.FromRgb(255, 77, 77)),
        2 => new SolidColorBrush(Color.FromRgb(255, 176, 32)),
        1 => new SolidColorBrush(Color.FromRgb(56, 182, 255)),
        _ => new SolidColorBrush(Color.FromRgb(61, 220, 132))
    };

    private void RunCheck()
    {
        Headline.Text = "Reading…";
        List.ItemsSource = null;
        _report = Diagnosis.Run();
        Headline.Text = _report.Headline;
        // The headline takes the colour of the worst finding; the Count check is there because Max
        // throws on an empty list, so no findings means green.
        Headline.Foreground = Colour(_report.Findings.Count == 0 ? 0 : _report.Findings.Max(f => f.Level));
        // The log file source is added only when a file name exists, and the live note only once a
        // sampler exists.
        Summary.Text = _report.Summary + (_report.LogFile.Length > 0
            ? $"   (Link stats from {_report.LogFile})" : "")
            + (_live != null ? "   ·   Live sampling is running" : "");
        // Most severe findings come first; rows are materialised so the binding gets a fixed list.
        List.ItemsSource = _report.Findings.OrderByDescending(f => f.Level).Select(f => new Row
        {
            Icon = f.Icon, Title = f.Title, Detail = f.Detail,
            FixText = f.Fix == null ? "" : "Fix: " + f.Fix,
            FixVis = f.Fix == null ? Visibility.Collapsed : Visibility.Visible,
            Brush = Colour(f.Level)
        }).ToList();
        FillDevices();
        // A failure while building fixes does not abort the check; its message replaces the fix
        // result text.
        try { BuildFixes(); }
        catch (Exception ex) { FixResult.Text = "Could not build the fix list: " + ex.Message; }
    }

    // --- the one-click fixes ---

    private sealed class FixRow
    {
        /// <summary>
        /// Always assigned in BuildFixes' initializer before the row is bound.
        /// </summary>
        public Fix Fix = null!;
        public bool Ticked { get; set; }
        public string Title => Fix.Title;
        public string Why => Fix.Why;
        public string What => Fix.What;
        /// <summary>
        /// An optional fix that needs elevation reads "administrator prompt  ·  optional".
        /// </summary>
        public string Tag => (Fix.NeedsAdmin ? "administrator prompt" : "no prompt")
                           + (Fix.Recommended ? "" : "  ·  optional");
        /// <summary>
        /// Recommended fixes are green and optional ones blue, the same shades as Colour(0) and
        /// Colour(1).
        /// </summary>
        public Brush Brush => Fix.Recommended ? new SolidColorBrush(Color.FromRgb(61, 220, 132))
                                              : new SolidColorBrush(Color.FromRgb(56, 182, 255));
    }

    private List<FixRow> _fixRows = new();

    private void BuildFixes()
    {
        if (_report == null) return;
        // Drops fixes whose AlreadyDone check returns true; a fix with no check is kept, because
        // null?.Invoke() gives null, not true. Recommended fixes start ticked.
        _fixRows = Fixes.Build(_report).Where(f => f.AlreadyDone?.Invoke() != true).Select(f => new FixRow
        {
            Fix = f, Ticked = f.Recommended
        }).ToList();
        FixList.ItemsSource = _fixRows;
        FixResult.Text = _fixRows.Count == 0
            ? "Nothing to change: every setting Rig Doctor knows how to fix is already where it should be." : "";
        WhatIfText.Text = Fixes.WhatIf(_report);
    }

    /// <summary>
    /// Text of the last scorecard, empty until a bench is scored; BenchTick and OnBenchCopy both
    /// test its length.
    /// </summary>
    private string _benchText = "";

    private void OnRefreshFixes(object sender, RoutedEventArgs e) => RunCheck();

    private void OnApplyFixes(object sender, RoutedEventArgs e)
    {
        var ticked = _fixRows.Where(r => r.Ticked).Select(r => r.Fix).ToList();
        if (ticked.Count == 0) { FixResult.Text = "Nothing ticked."; return; }
        string applied = Fixes.Apply(ticked);
        // Re-reads the system after applying so the findings and fix list reflect what actually
        // changed; what was applied stays on top of what the re-read says.
        RunCheck();
        // After RunCheck, FixResult holds either nothing, the nothing-to-change message or a build
        // error, and that text is put on its own line under the applied summary.
        FixResult.Text = applied + (FixResult.Text.Length > 0 ? "\n" + FixResult.Text : "");
    }

    // --- devices ---

    private sealed class DevRow
    {
        /// <summary>
        /// Set for rows whose note asks for action.
        /// </summary>
        public bool Flag { get; set; }
        public string Kind { get; set; } = "";
        public string Name { get; set; } = "";
        public string Where { get; set; } = "";
        public string Hub { get; set; } = "";
        public string Power { get; set; } = "";
        public string Note { get; set; } = "";
    }

    private void OnRefreshDevices(object sender, RoutedEventArgs e)
    {
        // Without a report, a full check runs instead, and that check also fills the devices.
        if (_report == null) { RunCheck(); return; }
        // Only the USB map is re-read; the findings and fixes stay as they were.
        _report.Usb = Devices.Map();
        FillDevices();
        DevStatus.Text = $"Re-read at {DateTime.Now:HH:mm:ss}: {_report.Usb.Count} devices";
    }

    /// <summary>
    /// For each device, the first matching rule sets the note: headset behind a switch, then a
    /// wheel, pedals or similar on the headset's hub, then a headset or wheel whose hub or
    /// controller may idle off, then "good" for any other headset or wheel. Other devices get no
    /// note.
    /// </summary>
    private void FillDevices()
    {
        if (_report == null) return;
        // Only the first headset is used as the reference for hub sharing, and sharing is skipped
        // when its HubId is empty.
        var hmd = _report.Usb.FirstOrDefault(d => d.Kind == "headset");
        DevGrid.ItemsSource = _report.Usb.Select(d =>
        {
            string note = "";
            bool flag = false;
            if (d.Kind == "headset" && d.BehindSwitch)
            { note = "move to a CPU-direct port"; flag = true; }
            else if (hmd != null && d != hmd && hmd.HubId.Length > 0 && d.HubId == hmd.HubId
                     && d.Kind is "wheel" or "pedals" or "webcam" or "shifter" or "capture" or "storage" or "receiver")
            { note = "shares the headset's hub"; flag = true; }
            else if ((d.Kind is "headset" or "wheel") && (d.ControllerIdleOff == true || d.HubIdleOff == true))
            { note = "Windows may power its port down"; flag = true; }
            else if (d.Kind is "headset" or "wheel") note = "good";
            // Power shows idle-off for the device, its hub and its controller, in that order.
            return new DevRow
            {
                Kind = d.Kind, Name = d.Name, Where = d.Where,
                Hub = d.HubName.Length > 0 ? d.HubName : "(root)",
                Power = $"{YesNo(d.IdleOff)} / {YesNo(d.HubIdleOff)} / {YesNo(d.ControllerIdleOff)}",
                Note = note, Flag = flag
            };
        }).ToList();
    }

    /// <summary>
    /// An unknown (null) setting shows as a dash.
    /// </summary>
    private static string YesNo(bool? b) => b switch { true => "yes", false => "no", _ => "–" };

    private void OnRun(object sender, RoutedEventArgs e) => RunCheck();

    /// <summary>
    /// Runs the callback at once if the sampler exists; otherwise queues it, builds the sampler
    /// once, and runs the queued callbacks after the timer starts. On failure the queue and the
    /// starting flag are cleared, so a later call tries again.
    /// </summary>
    private async void EnsureLive(Action? then = null)
    {
        if (_live != null) { then?.Invoke(); return; }
        // A call while the sampler is still being built leaves its callback waiting, so a bench
        // start pressed during loading runs once the sampler is up.
        _waiting += then;
        // A second call during the build only queues its callback.
        if (_liveStarting) return;
        _liveStarting = true;
        LiveLoading.Visibility = Visibility.Visible;
        LiveLine.Text = "Loading…";
        try
        {
            // The constructor runs on the thread pool so the window stays responsive; the await
            // resumes on the UI thread.
            _live = await Task.Run(() => new Live());
        }
        catch (Exception ex)
        {
            LiveLine.Text = "The sampler could not start: " + ex.Message;
            LiveLoading.Visibility = Visibility.Collapsed;
            _liveStarting = false; _waiting = null;
            return;
        }
        // A window closed while the sampler was being built has already run its Closed handler,
        // so the sampler is disposed here and no timer is started.
        if (_closed) { _live.Dispose(); return; }
        // Ticks are raised on the UI thread, so LiveTick can touch controls directly.
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => LiveTick();
        _timer.Start();
        _liveStarting = false;
        // The queue is taken and cleared before invoking, so each queued callback runs exactly
        // once.
        var waiting = _waiting; _waiting = null;
        waiting?.Invoke();
    }

    /// <summary>
    /// Multicast delegate collecting callbacks that arrive while the sampler is being built.
    /// </summary>
    private Action? _waiting;
    private bool _closed;

    /// <summary>
    /// The loading message appears only when the sampler does not exist yet; the bench itself
    /// starts from the callback.
    /// </summary>
    private void OnBenchStart(object sender, RoutedEventArgs e)
    {
        BenchGrade.Text = "…";
        BenchText.Text = "";
        if (_live == null)
            BenchStatus.Text = "Loading the sampler, a few seconds…";
        EnsureLive(() =>
        {
            // Safe to dereference because EnsureLive invokes callbacks only after _live is
            // assigned.
            _live!.StartBench();
            BenchStatus.Text = $"Drive. {Live.BenchSeconds} s to go.";
        });
    }

    private void OnBenchCopy(object sender, RoutedEventArgs e)
    {
        // Copies only after a scorecard exists; a clipboard failure is ignored.
        try { if (_benchText.Length > 0) { Clipboard.SetText(_benchText); BenchStatus.Text = "Scorecard copied."; } }
        catch { /* busy clipboard */ }
    }

    /// <summary>
    /// Called from LiveTick after each sample. While the bench runs it shows the countdown; once it
    /// ends it scores once, when no scorecard exists yet or the status still shows the "Drive"
    /// countdown. Scoring sets the status to "Done…", so later ticks skip it until a new run
    /// starts.
    /// </summary>
    private void BenchTick()
    {
        if (_live == null || _live.BenchStart == null) return;
        if (_live.BenchRunning)
        {
            BenchStatus.Text = $"Drive. {_live.BenchRemaining} s to go.";
            return;
        }
        if (_benchText.Length == 0 || BenchStatus.Text.StartsWith("Drive"))
        {
            var (grade, text) = Live.Score(_live.BenchSamples);
            _benchText = text; BenchText.Text = text;
            BenchGrade.Text = "Grade " + grade;
            // A, B and C map to green, blue and amber; any other grade is red.
            BenchGrade.Foreground = grade switch { "A" => Colour(0), "B" => Colour(1), "C" => Colour(2), _ => Colour(3) };
            BenchStatus.Text = "Done. Copy it, or run again.";
        }
    }

    /// <summary>
    /// True while the sampler constructor runs, so concurrent EnsureLive calls do not build a
    /// second one.
    /// </summary>
    private bool _liveStarting;

    private void OnTab(object sender, SelectionChangedEventArgs e)
    {
        // Only the second and third tabs start the sampler.
        if (Tabs.SelectedIndex is 1 or 2 && _live == null) EnsureLive();
    }

    private void LiveTick()
    {
        if (_live == null) return;
        Sample s;
        // A failed sample shows the error and skips the readouts, the bench and the log for that
        // tick.
        try { s = _live.Tick(); }
        catch (Exception ex) { LiveLine.Text = "Sampler error: " + ex.Message; return; }
        BenchTick();
        // The loading indicator is hidden after the first successful sample.
        if (LiveLoading.Visibility == Visibility.Visible) LiveLoading.Visibility = Visibility.Collapsed;

        LiveLine.Text = s.Bottleneck;
        LiveAdvice.Text = s.Advice;
        // Green for "No bottleneck"; red when USB drops occurred or the text starts with "Headset"
        // or "The sim is delivering"; amber for everything else.
        LiveLine.Foreground = s.Bottleneck.StartsWith("No bottleneck") ? Colour(0)
            : (s.UsbDrops > 0 || s.Bottleneck.StartsWith("Headset") || s.Bottleneck.StartsWith("The sim is delivering"))
                ? Colour(3) : Colour(2);

        // A non-negative Smi reading is preferred; otherwise the counter value is used, capped at
        // 100, so Smi -1 with Gpu3D 130 shows 100%.
        double gpu = s.GpuUtilSmi >= 0 ? s.GpuUtilSmi : Math.Min(100, s.Gpu3D);
        double enc = s.GpuEncSmi >= 0 ? s.GpuEncSmi : Math.Min(100, s.GpuEncode);
        GpuBig.Text = $"{gpu:0}%";
        // The temperature, power and clock line appears only when a temperature above 0 is
        // reported.
        GpuSmall.Text = (s.GpuTempC > 0 ? $"{s.GpuTempC:0}°C  {s.GpuPowerW:0} W  {s.GpuClockMHz:0} MHz\n" : "")
            + $"encoder {enc:0}%  decode {Math.Min(100, s.GpuDecode):0}%";
        CpuBig.Text = $"{s.CpuTotal:0}%";
        string gpuHog = s.GpuHog.Length > 0 ? "\nalso on the GPU: " + s.GpuHog : "";
        CpuSmall.Text = $"busiest core {s.CpuMaxCoreIndex} at {s.CpuMaxCore:0}%"
            + (s.SimName.Length > 0 ? $"\n{s.SimName}: {s.SimCpu:0}% of all cores" : "");

        // A refresh rate above zero is taken as the sign that Link stats are present.
        if (s.Fps > 0)
        {
            // The frame budget in milliseconds: at 72 Hz it is 1000/72, about 13.9 ms.
            double budget = 1000.0 / s.Fps;
            LinkBig.Text = s.AppFps >= 0 ? $"{s.AppFps:0} fps" : $"{s.DecodeMs:0.0} ms";
            // Red when the sim delivers under 92% of the refresh rate: at 90 Hz the threshold is
            // 82.8, so 82 fps is red.
            LinkBig.Foreground = (s.AppFps >= 0 && s.AppFps < s.Fps * 0.92) ? Colour(3) : Foreground;
            LinkSmall.Text = (s.AppFps >= 0 ? $"delivered by the sim, of {s.Fps:0} Hz\n" : "")
                + $"headset decode {s.DecodeMs:0.0} ms, budget {budget:0.0} ms\n"
                + $"encode {s.EncodeMs:0.0} ms  reproj {s.Reproj:0}%  glitches {s.Glitches:0}/min"
                + gpuHog;
        }
        else
        {
            LinkBig.Text = "—";
            LinkSmall.Text = "no Link session stats yet";
        }
        SimBig.Text = s.SimName.Length > 0 ? s.SimName : "no sim";
        SimSmall.Text = $"RAM {s.RamUsedPct:0}%  USB headset drops this second: {s.UsbDrops}";

        // The worst second uses the same Smi-first GPU choice, but without the cap at 100.
        if (_live.Worst != null)
            WorstLine.Text = $"{_live.Worst.At:HH:mm:ss}  {_live.Worst.Bottleneck}"
                           + $"  (GPU {(_live.Worst.GpuUtilSmi >= 0 ? _live.Worst.GpuUtilSmi : _live.Worst.Gpu3D):0}%, core {_live.Worst.CpuMaxCoreIndex} {_live.Worst.CpuMaxCore:0}%, decode {_live.Worst.DecodeMs:0.0} ms)";

        // Fixed-width columns keep the log lines aligned.
        _log.AppendLine($"{s.At:HH:mm:ss}  gpu {gpu,3:0}%  enc {enc,3:0}%  cpu {s.CpuTotal,3:0}%  core{s.CpuMaxCoreIndex,2} {s.CpuMaxCore,3:0}%  ram {s.RamUsedPct,3:0}%  dec {s.DecodeMs,5:0.0}ms  usb {s.UsbDrops}  {s.Bottleneck}");
        // Past 200,000 characters the first 100,000 are dropped; the cut can fall mid-line, so the
        // oldest line may start partway.
        if (_log.Length > 200_000) _log.Remove(0, 100_000);
        LiveLog.Text = _log.ToString();
        LiveLog.ScrollToEnd();
    }

    /// <summary>
    /// Report text first; then, if the sampler has history, the worst second and the last 60 log
    /// lines. Clipboard errors are ignored.
    /// </summary>
    private void OnCopy(object sender, RoutedEventArgs e)
    {
        var sb = new StringBuilder();
        if (_report != null) sb.Append(_report.ToText());
        if (_live != null && _live.History.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Live session:");
            if (_live.Worst != null) sb.AppendLine($"  worst second: {_live.Worst.At:HH:mm:ss} {_live.Worst.Bottleneck}");
            sb.AppendLine("  last 60 samples:");
            // TrimEnd removes the final newline, so the split yields no empty last entry to use up
            // one of the 60.
            sb.Append(string.Join("\n", _log.ToString().TrimEnd().Split('\n').TakeLast(60)));
        }
        try { Clipboard.SetText(sb.ToString()); Headline.Text = "Report copied. " + _report?.Headline; } catch { }
    }

    /// <summary>
    /// Copies the assistant text and opens the page in the default browser; if the clipboard call
    /// throws, the browser is not opened, and every failure is ignored.
    /// </summary>
    private void OnCopyAssistant(object sender, RoutedEventArgs e)
    {
        if (_report == null) return;
        try
        {
            Clipboard.SetText(_report.ToAssistantText());
            Headline.Text = "Copied. Paste it into the RaceVisor Assistant on the site (opening it now). " + _report.Headline;
            Process.Start(new ProcessStartInfo("https://rigtools.example/racevisor-rig-doctor.html#assistant") { UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>
    /// Shows the raw stats in a modal window owned by this one, with its colours, or a fallback
    /// line when there are none.
    /// </summary>
    private void OnRaw(object sender, RoutedEventArgs e)
    {
        if (_report == null) return;
        var w = new Window
        {
            Title = "Rig Doctor - raw numbers from the Meta service log",
            Width = 640, Height = 600, Owner = this,
            Background = Background, Foreground = Foreground,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 12,
            Content = new TextBox
            {
                Text = _report.RawStats.Length > 0 ? _report.RawStats : "No Link session stats were found.",
                IsReadOnly = true, Background = Background, Foreground = Foreground,
                BorderThickness = new Thickness(0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(12)
            }
        };
        w.ShowDialog();
    }

    private void OnSite(object sender, RoutedEventArgs e)
    {
        // Opens the notes page in the default browser; failures are ignored.
        try { Process.Start(new ProcessStartInfo("https://rigtools.example/racevisor-pit-notes.html") { UseShellExecute = true }); } catch { }
    }
}
