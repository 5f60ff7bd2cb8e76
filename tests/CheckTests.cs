using Xunit;

namespace RigDoctor.Tests;

public class CheckTests
{
    [Fact]
    public void Run_ReportsTheLinkFindingsFromTheHeadsetLog()
    {
        string log = HeadsetLog.Write(HeadsetLog.Folder(), "Service.txt", DateTime.UtcNow, "starting", HeadsetLog.Stats, "idle");
        var r = Diagnosis.Run();
        var decode = Assert.Single(r.Findings, f => f.Title.StartsWith("Headset decode 16.0 ms"));
        Assert.Equal(3, decode.Level);
        Assert.Equal(decode.Title + ".", r.Headline);
        Assert.Equal(log, r.LogFile);
        Assert.Contains("decode_duration_seconds_p50 = 0.016", r.RawStats);
        // Windows' device list can't be read here, so no headset is found.
        Assert.Contains(r.Findings, f => f.Level == 1 && f.Title == "No headset found on USB");
    }

    [Fact]
    public void ReportTexts_CarryTheFindingsTheLogAndTheRawStats()
    {
        string log = HeadsetLog.Write(HeadsetLog.Folder(), "Service.txt", DateTime.UtcNow, HeadsetLog.Stats);
        var r = Diagnosis.Run();
        string text = r.ToText();
        Assert.Contains(r.Headline, text);
        Assert.Contains("Fix: Lower the Link encode bitrate", text);
        Assert.Contains("Link stats from: " + log, text);
        string ask = r.ToAssistantText();
        Assert.StartsWith("Here is my sim-racing VR rig report", ask);
        Assert.Contains("Fix: Lower the Link encode bitrate", ask);
        Assert.Contains(r.RawStats, ask);
    }

    [Fact]
    public void Run_IsAllClearWhenTheLinkSessionStaysInsideItsBudget()
    {
        HeadsetLog.Write(HeadsetLog.Folder(), "Service.txt", DateTime.UtcNow, HeadsetLog.Stats.Replace("decode_duration_seconds_p50=0.016", "decode_duration_seconds_p50=0.009"));
        var r = Diagnosis.Run();
        Assert.Contains(r.Findings, f => f.Level == 0 && f.Title == "The Link session stayed inside its budget");
        Assert.DoesNotContain(r.Findings, f => f.Level >= 2);
        Assert.StartsWith("All clear", r.Headline);
    }

    [Fact]
    public void LatestLinkStats_TakesTheNewestFilesLastStatsLineInEachPairForm()
    {
        string folder = HeadsetLog.Folder();
        Assert.Null(Diagnosis.LatestLinkStats(out string noFile, out string noRaw));
        Assert.Equal("", noFile + noRaw);
        HeadsetLog.Write(folder, "old.txt", DateTime.UtcNow.AddHours(-1), "fps=90 num_completed_frames=1");
        string newest = HeadsetLog.Write(folder, "new.log", DateTime.UtcNow,
            "fps=72 num_completed_frames=2", "{\"fps\": 80, num_completed_frames: 3, decode_duration_seconds_p50=1.5e-2}", "no stats here");
        var kv = Diagnosis.LatestLinkStats(out string file, out string raw)!;
        Assert.Equal(newest, file);
        Assert.Equal(("80", "3", "1.5e-2"), (kv["fps"], kv["num_completed_frames"], kv["decode_duration_seconds_p50"]));
        Assert.Contains("fps = 80", raw);
    }
}
