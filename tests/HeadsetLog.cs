using Xunit;

// The tests below point XDG_DATA_HOME, which is process-wide, at their own headset logs.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RigDoctor.Tests;

static class HeadsetLog
{
    public const string Stats = "2026-12-13 12:00:01 [Link] stats fps=72 num_completed_frames=4300 num_completed_app_frames=4260 num_reprojections=40 num_glitches=0 collection_duration_seconds=60 decode_duration_seconds_p50=0.016 encode_duration_seconds_p50=0.004";

    // On Linux the headset service's folder lies under XDG_DATA_HOME: a new one each call.
    public static string Folder()
    {
        string home = Path.Combine(Path.GetTempPath(), "rigdoctor-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        return Directory.CreateDirectory(Path.Combine(home, "Oculus", "Logs")).FullName;
    }

    public static string Write(string folder, string name, DateTime writtenUtc, params string[] lines)
    {
        string path = Path.Combine(folder, name);
        File.WriteAllLines(path, lines);
        File.SetLastWriteTimeUtc(path, writtenUtc);
        return path;
    }
}
