using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RigDoctor;

/// <summary>
/// One thing the check found. Level 3 is red, 2 amber, 1 blue and 0 green, as MainWindow.Colour
/// reads it; Fix is null when there is nothing to do.
/// </summary>
public sealed class Finding
{
    public int Level { get; set; }
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string? Fix { get; set; }
    public string Icon => Level switch { 3 => "✖", 2 => "▲", 1 => "ℹ", _ => "✔" };
}

/// <summary>
/// What Diagnosis.Run read: the findings, the USB tree, and the Link numbers from the headset
/// service's log, computed as Live's reader computes them (AppFps is −1 when not known).
/// </summary>
public sealed class Report
{
    public string Headline { get; set; } = "";
    public string Summary { get; set; } = "";
    public string LogFile { get; set; } = "";
    public string RawStats { get; set; } = "";
    public string GpuName { get; set; } = "";
    public List<Finding> Findings { get; set; } = new();
    public List<UsbDevice> Usb { get; set; } = new();
    public double Fps { get; set; }
    public double DecodeMs { get; set; }
    public double Reproj { get; set; }
    public double AppFps { get; set; } = -1;

    public string ToText()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"RIG DOCTOR REPORT  —  {DateTime.Now:yyyy-MM-dd HH:mm}");
        sb.AppendLine(Headline);
        sb.AppendLine(Summary);
        sb.AppendLine();
        foreach (var f in Findings.OrderByDescending(f => f.Level))
        {
            sb.AppendLine($"{f.Icon} {f.Title}");
            if (f.Detail.Length > 0) sb.AppendLine("    " + f.Detail);
            if (f.Fix != null) sb.AppendLine("    Fix: " + f.Fix);
        }
        sb.AppendLine();
        sb.AppendLine($"USB devices ({Usb.Count}):");
        foreach (var d in Usb)
            sb.AppendLine($"  {d.Kind,-9} {d.Name}  on {(d.HubName.Length > 0 ? d.HubName : "(root)")}, {d.Where}");
        sb.AppendLine();
        sb.AppendLine("Link stats from: " + (LogFile.Length > 0 ? LogFile : "no headset service log with Link stats"));
        return sb.ToString();
    }

    public string ToAssistantText() =>
        "Here is my sim-racing VR rig report from Rig Doctor. What should I fix first?\n\n"
        + ToText() + "\nRaw Link stats:\n" + (RawStats.Length > 0 ? RawStats : "(none)") + "\n";
}
