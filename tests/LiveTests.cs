using Xunit;

namespace RigDoctor.Tests;

public class LiveTests
{
    [Fact]
    public void Tick_JudgesTheHeadsetDecodeFromTheLog()
    {
        HeadsetLog.Write(HeadsetLog.Folder(), "Service.txt", DateTime.UtcNow, HeadsetLog.Stats);
        using var live = new Live();
        var s = live.Tick();
        // The headset's stats arrive on the background reader's first pass.
        for (int i = 0; i < 50 && s.Fps == 0; i++) { Thread.Sleep(100); s = live.Tick(); }
        Assert.Equal("Headset decode 16.0 ms > 13.9 ms budget", s.Bottleneck);
        Assert.Same(s, live.Worst);
    }

    [Fact]
    public void Score_GradesTheWeakestStageAndNeedsTenSamples()
    {
        var minute = Enumerable.Range(0, 60).Select(_ => new Sample
        {
            GpuUtilSmi = 80, GpuEncSmi = 20, CpuMaxCore = 50, RamUsedPct = 40, Fps = 72, DecodeMs = 8, AppFps = 72
        }).ToList();
        var (grade, text) = Live.Score(minute);
        // The GPU at 80% leaves 20 points, a C; every other stage has 40 or more.
        Assert.Equal("C", grade);
        Assert.Contains("grade C", text);
        Assert.Equal("—", Live.Score(minute.Take(9).ToList()).letter);
    }
}
