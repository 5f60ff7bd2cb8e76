using Xunit;

namespace RigDoctor.Tests;

public class DevicesTests
{
    [Fact]
    public void KindOf_TakesTheHeadsetByVendorAndTheRestByName()
    {
        Assert.Equal("headset", Devices.KindOf(@"USB\VID_2833&PID_0183\1WMHH", "USB Composite Device"));
        Assert.Equal("wheel", Devices.KindOf(@"USB\VID_0EB7&PID_0020\5", "Wheel base with pedals"));
        Assert.Equal("pedals", Devices.KindOf(@"USB\VID_30B7&PID_1001\6", "Load cell pedals"));
        Assert.Equal("shifter", Devices.KindOf(@"USB\VID_30B7&PID_1002\7", "Sequential handbrake"));
        Assert.Equal("webcam", Devices.KindOf(@"USB\VID_046D&PID_0825\8", "HD Camera"));
        Assert.Equal("other", Devices.KindOf(@"USB\VID_046D&PID_C52B\9", "Keyboard"));
    }

    [Fact]
    public void PlaceUnder_ARootHubIsNoHubAndAnyOtherHubIsASwitch()
    {
        var direct = new UsbDevice();
        Devices.PlaceUnder(direct, @"USB\ROOT_HUB30\4&2A1B", "USB Root Hub (USB 3.0)");
        Assert.Equal(("", "", false, @"USB\ROOT_HUB30\4&2A1B"), (direct.HubId, direct.HubName, direct.BehindSwitch, direct.ParentId));
        var behind = new UsbDevice();
        Devices.PlaceUnder(behind, @"USB\VID_05E3&PID_0610\5&1", "Generic USB Hub");
        Assert.Equal((@"USB\VID_05E3&PID_0610\5&1", "Generic USB Hub", true), (behind.HubId, behind.HubName, behind.BehindSwitch));
    }

    [Fact]
    public void Map_GivesAnEmptyListWhereWindowsCannotBeRead() => Assert.Empty(Devices.Map());
}
