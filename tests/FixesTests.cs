using Xunit;

namespace RigDoctor.Tests;

public class FixesTests
{
    [Fact]
    public void Build_PowerFixTargetsExactlyTheFlaggedIds()
    {
        var headset = new UsbDevice
        {
            Kind = "headset", InstanceId = @"USB\VID_2833&PID_0183\1", ParentId = @"USB\ROOT_HUB30\4", ControllerId = @"PCI\VEN_8086&DEV_A36D\3",
            IdleOff = false, HubIdleOff = true, ControllerIdleOff = true
        };
        var keyboard = new UsbDevice { Kind = "other", InstanceId = @"USB\VID_046D&PID_C52B\9", IdleOff = true };
        var fixes = Fixes.Build(new Report { Usb = { headset, keyboard } });
        var power = Assert.Single(fixes, f => f.NeedsAdmin);
        Assert.Contains(@"'USB\ROOT_HUB30\4_0', 'PCI\VEN_8086&DEV_A36D\3_0')", power.Command);
        Assert.DoesNotContain("VID_2833", power.Command);
        Assert.DoesNotContain("VID_046D", power.Command);
        // With no WMI or powercfg to read, no check says its fix is in place, so all stay listed.
        Assert.All(fixes, f => Assert.False(f.AlreadyDone!()));
        Assert.DoesNotContain(Fixes.Build(new Report { Usb = { keyboard } }), f => f.NeedsAdmin);
    }

    [Fact]
    public void WhatIf_GivesEachRatesBudgetAndVerdicts()
    {
        string text = Fixes.WhatIf(new Report { Fps = 72, DecodeMs = 12, AppFps = 70 });
        Assert.Contains(" 72 Hz: 13.9 ms a frame, decode fits, the sim keeps up.", text);
        Assert.Contains(" 90 Hz: 11.1 ms a frame, decode does not fit, the sim falls short.", text);
        Assert.StartsWith("What if: no Link session stats yet", Fixes.WhatIf(new Report()));
    }

    [Fact]
    public void Apply_SaysSoWhenPowerShellCannotStart()
    {
        var fix = Fixes.Build(new Report()).First(f => !f.NeedsAdmin);
        Assert.StartsWith(fix.Title + ": PowerShell could not start (", Fixes.Apply(new List<Fix> { fix }));
    }
}
