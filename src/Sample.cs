using System;

namespace RigDoctor;

/// <summary>
/// One second of the rig as Live.Tick reads it, with the verdict Judge gives it. The nvidia-smi
/// readings and the sim's frame rate start at −1, which Live and the window read as "no reading".
/// </summary>
public sealed class Sample
{
    public DateTime At = DateTime.Now;
    public double CpuTotal, CpuMaxCore, RamUsedPct;
    public int CpuMaxCoreIndex;
    public string SimName = "";
    public double SimCpu;
    public double Gpu3D, GpuEncode, GpuDecode, GpuCopy;
    public double GpuUtilSmi = -1, GpuEncSmi = -1;
    public double GpuTempC, GpuPowerW, GpuClockMHz;
    public string GpuHog = "";
    public int UsbDrops;
    public double Fps, DecodeMs, EncodeMs, Reproj, Glitches;
    public double AppFps = -1;
    public bool SteamVrBesideMeta;
    public string Bottleneck = "";
    public string Advice = "";

    /// <summary>
    /// The advice for a process other than the sim taking the GPU; hog reads like "obs64 35%",
    /// and a process name may itself hold spaces, so the share is split off at the last one.
    /// </summary>
    public static string HogAdvice(string hog)
    {
        int space = hog.LastIndexOf(' ');
        string name = space > 0 ? hog[..space] : hog;
        return $"{name} is taking GPU time from the sim ({hog}). Close {name} while you drive.";
    }
}
