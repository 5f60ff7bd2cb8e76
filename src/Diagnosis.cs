using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace RigDoctor;

/// <summary>
/// The check behind the Check page: reads the GPU, the USB tree and the headset service's Link
/// stats, and turns them into findings with the same thresholds Live.Judge uses, so the Check and
/// Live pages agree.
/// </summary>
public static class Diagnosis
{
    // name=value, name: value or "name": value, with a number as the value.
    static readonly Regex Pair = new(@"""?\b([A-Za-z_]\w*)""?\s*[=:]\s*(-?\d+(?:\.\d+)?(?:[eE][-+]?\d+)?)");

    public static Report Run()
    {
        var r = new Report { GpuName = Live.GpuName(), Usb = Devices.Map() };
        var kv = LatestLinkStats(out var logFile, out var raw);
        r.LogFile = logFile; r.RawStats = raw;
        if (kv != null)
        {
            r.Fps = Live.Stat(kv, "fps"); r.DecodeMs = Live.Stat(kv, "decode_duration_seconds_p50") * 1000;
            double frames = Live.Stat(kv, "num_completed_frames");
            r.Reproj = frames > 0 ? Live.Stat(kv, "num_reprojections") / frames * 100 : 0;
            double dur = Live.Stat(kv, "collection_duration_seconds");
            r.AppFps = dur > 5 ? Live.Stat(kv, "num_completed_app_frames") / dur : -1;
        }
        var f = r.Findings;
        var hmd = r.Usb.FirstOrDefault(d => d.Kind == "headset");
        if (hmd == null)
            f.Add(new Finding { Level = 1, Title = "No headset found on USB", Detail = "It may be on Air Link, unplugged, or Windows' device list could not be read." });
        else
        {
            if (hmd.BehindSwitch)
                f.Add(new Finding { Level = 3, Title = "The headset is behind a hub or switch", Detail = $"{hmd.Name} hangs off {hmd.HubName}.", Fix = "Plug the Link cable into a USB port straight on the PC (rear I/O), not a hub, switch or front-panel port." });
            foreach (var d in r.Usb.Where(d => d != hmd && hmd.HubId.Length > 0 && d.HubId == hmd.HubId
                                               && d.Kind is "wheel" or "pedals" or "webcam" or "shifter" or "capture" or "storage" or "receiver"))
                f.Add(new Finding { Level = 2, Title = $"{d.Name} shares the headset's hub", Detail = $"A {d.Kind} on {d.HubName} competes with the headset for the same link.", Fix = "Move it to a port on another hub." });
        }
        // Judged as the Devices page judges it: the port counts, not the device's own flag.
        foreach (var d in r.Usb.Where(d => d.Kind is "headset" or "wheel" && (d.ControllerIdleOff == true || d.HubIdleOff == true)))
            f.Add(new Finding { Level = 2, Title = $"Windows may power down the port of the {d.Kind}", Detail = $"{d.Name}: hub or controller is allowed to turn off to save power.", Fix = "Fixes page: keep the headset's and wheel's USB ports powered." });
        if (kv == null)
            f.Add(new Finding { Level = 1, Title = "No Link session stats yet", Detail = "The headset service's log holds none. Drive a few minutes on Link, then run the check again." });
        else
        {
            // 90 Hz until the headset reports, as in Live.Judge.
            double budget = r.Fps > 0 ? 1000.0 / r.Fps : 11.1;
            int before = f.Count;
            if (r.DecodeMs > budget)
                f.Add(new Finding { Level = 3, Title = $"Headset decode {r.DecodeMs:0.0} ms is over the {budget:0.0} ms frame budget", Detail = "The headset cannot unpack frames as fast as they arrive: the PC is not the limit.", Fix = "Lower the Link encode bitrate (Oculus Debug Tool)." });
            if (r.Fps > 0 && r.AppFps >= 0 && r.AppFps < r.Fps * 0.92)
                f.Add(new Finding { Level = 3, Title = $"The sim delivered {r.AppFps:0} of {r.Fps:0} frames a second", Detail = "Frames were late from the PC side; the Live page shows which part is full.", Fix = "Drive with the Live page open to see the bottleneck." });
            if (r.Reproj > 10)
                f.Add(new Finding { Level = 2, Title = $"Reprojection {r.Reproj:0}%", Detail = "The headset filled in missing frames often in the last Link session." });
            if (f.Count == before)
                f.Add(new Finding { Level = 0, Title = "The Link session stayed inside its budget", Detail = $"{r.Fps:0} Hz, headset decode {r.DecodeMs:0.0} ms of {budget:0.0} ms." });
        }
        if (r.GpuName.Length == 0)
            f.Add(new Finding { Level = 1, Title = "The graphics card could not be read", Detail = "Windows' video controller list gave no name." });

        var worst = f.OrderByDescending(x => x.Level).First();
        r.Headline = worst.Level >= 2 ? worst.Title + "." : "All clear: nothing on this rig needs changing.";
        r.Summary = $"GPU: {(r.GpuName.Length > 0 ? r.GpuName : "unknown")}   ·   Headset: {hmd?.Name ?? "none on USB"}   ·   {r.Usb.Count} USB devices read";
        return r;
    }

    /// <summary>
    /// The last line holding num_completed_frames in the newest headset service log that has one,
    /// as name → number text. Null, with both strings empty, when there is none.
    /// </summary>
    public static Dictionary<string, string>? LatestLinkStats(out string logFile, out string raw)
    {
        logFile = ""; raw = "";
        try
        {
            var dir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Oculus"));
            if (!dir.Exists) return null;
            // Live calls this every five seconds, so only the three newest logs are opened.
            var files = dir.EnumerateFiles("*", SearchOption.AllDirectories)
                .Where(x => x.Extension.ToLowerInvariant() is ".txt" or ".log")
                .OrderByDescending(x => x.LastWriteTimeUtc).Take(3);
            foreach (var file in files)
            {
                string? line = null;
                // The service keeps its log open for writing, so it is shared for reading.
                using (var reader = new StreamReader(new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    for (var l = reader.ReadLine(); l != null; l = reader.ReadLine())
                        if (l.Contains("num_completed_frames")) line = l;
                if (line == null) continue;
                var kv = new Dictionary<string, string>();
                foreach (Match m in Pair.Matches(line)) kv[m.Groups[1].Value] = m.Groups[2].Value;
                logFile = file.FullName;
                raw = string.Join("\n", kv.Select(p => $"{p.Key} = {p.Value}"));
                return kv;
            }
        }
        catch { }
        return null;
    }
}
