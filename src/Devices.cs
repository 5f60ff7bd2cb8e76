using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace RigDoctor;

/// <summary>
/// One USB device as the Devices page and the Check page see it: what it is, which controller
/// and hub it hangs off, and whether Windows may power it, its hub or its controller down.
/// </summary>
public sealed class UsbDevice
{
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    public string Where { get; set; } = "";
    public string HubId { get; set; } = "";
    public string HubName { get; set; } = "";
    public bool BehindSwitch { get; set; }
    public bool? IdleOff { get; set; }
    public bool? HubIdleOff { get; set; }
    public bool? ControllerIdleOff { get; set; }
    // The instance ids the power fix writes to: the device's own, its parent hub's (a root hub
    // too) and its controller's.
    public string InstanceId { get; set; } = "";
    public string ParentId { get; set; } = "";
    public string ControllerId { get; set; } = "";
}

/// <summary>
/// Maps the USB tree from WMI and cfgmgr32. Each read of Windows is caught where it reads, so on
/// a machine without them Map returns what it has and never throws.
/// </summary>
public static class Devices
{
    public static List<UsbDevice> Map()
    {
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var hubs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var controllerOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var enable = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var s = new ManagementObjectSearcher("SELECT DeviceID, Name, CompatibleID FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB\\\\VID_%'");
            foreach (ManagementObject o in s.Get())
            {
                string id = o["DeviceID"]?.ToString() ?? "";
                names[id] = o["Name"]?.ToString() ?? id;
                // USB class 09 is a hub, whatever Windows calls it in the user's language.
                if ((o["CompatibleID"] as string[] ?? Array.Empty<string>()).Any(c => c.Contains("Class_09", StringComparison.OrdinalIgnoreCase)))
                    hubs.Add(id);
            }
        }
        catch { }
        try
        {
            using var s = new ManagementObjectSearcher("SELECT DeviceID, Name FROM Win32_USBController");
            foreach (ManagementObject o in s.Get())
                names[o["DeviceID"]?.ToString() ?? ""] = o["Name"]?.ToString() ?? "";
        }
        catch { }
        try
        {
            using var s = new ManagementObjectSearcher("SELECT Antecedent, Dependent FROM Win32_USBControllerDevice");
            foreach (ManagementObject o in s.Get())
                controllerOf[RefId(o["Dependent"])] = RefId(o["Antecedent"]);
        }
        catch { }
        try
        {
            using var s = new ManagementObjectSearcher(@"root\WMI", "SELECT InstanceName, Enable FROM MSPower_DeviceEnable");
            foreach (ManagementObject o in s.Get())
            {
                // The instance name is the device's instance id with a _0 suffix.
                string n = o["InstanceName"]?.ToString() ?? "";
                enable[n.EndsWith("_0") ? n[..^2] : n] = o["Enable"] is true;
            }
        }
        catch { }

        var list = new List<UsbDevice>();
        foreach (var (id, name) in names)
        {
            if (!id.StartsWith(@"USB\VID_", StringComparison.OrdinalIgnoreCase) || hubs.Contains(id)
                || id.Contains("&MI_", StringComparison.OrdinalIgnoreCase)) continue;
            var d = new UsbDevice { InstanceId = id, Name = name, Kind = KindOf(id, name) };
            d.ControllerId = controllerOf.GetValueOrDefault(id, "");
            d.Where = names.GetValueOrDefault(d.ControllerId, "");
            string parent = Parent(id);
            PlaceUnder(d, parent, names.GetValueOrDefault(parent, parent));
            d.IdleOff = enable.TryGetValue(id, out var e) ? e : null;
            d.HubIdleOff = enable.TryGetValue(parent, out e) ? e : null;
            d.ControllerIdleOff = enable.TryGetValue(d.ControllerId, out e) ? e : null;
            list.Add(d);
        }
        return list;
    }

    /// <summary>
    /// A device straight on a root hub has no hub of its own, which the grid shows as "(root)";
    /// any other parent is a hub or switch between it and the PC.
    /// </summary>
    public static void PlaceUnder(UsbDevice d, string parentId, string parentName)
    {
        d.ParentId = parentId;
        bool root = parentId.Length == 0 || parentId.StartsWith(@"USB\ROOT_HUB", StringComparison.OrdinalIgnoreCase);
        d.HubId = root ? "" : parentId;
        d.HubName = root ? "" : parentName;
        d.BehindSwitch = !root;
    }

    /// <summary>
    /// The headset by the vendor ids Live's USB-drop pattern names, everything else by the words
    /// in its name that the Devices and Check pages read.
    /// </summary>
    public static string KindOf(string deviceId, string name)
    {
        if (Regex.IsMatch(deviceId, @"VID_(2833|28DE|0BB4|2D40|2BB0|34A4|35BD)", RegexOptions.IgnoreCase)) return "headset";
        string n = name.ToLowerInvariant();
        return n.Contains("wheel") ? "wheel"
            : n.Contains("pedal") ? "pedals"
            : n.Contains("shifter") || n.Contains("handbrake") ? "shifter"
            : n.Contains("webcam") || n.Contains("camera") ? "webcam"
            : n.Contains("capture") ? "capture"
            : n.Contains("storage") || n.Contains("disk") ? "storage"
            : n.Contains("receiver") || n.Contains("dongle") ? "receiver"
            : "other";
    }

    // A WMI reference reads like \\PC\root\cimv2:Win32_PnPEntity.DeviceID="USB\\VID_2833&PID_0183\\1WMHH",
    // with its backslashes doubled.
    static string RefId(object? reference)
    {
        var m = Regex.Match(reference?.ToString() ?? "", "DeviceID=\"(.*)\"");
        return m.Success ? m.Groups[1].Value.Replace(@"\\", @"\") : "";
    }

    static string Parent(string id)
    {
        try
        {
            var buffer = new StringBuilder(512);
            if (CM_Locate_DevNodeW(out uint node, id, 0) == 0 && CM_Get_Parent(out uint parent, node, 0) == 0
                && CM_Get_Device_IDW(parent, buffer, buffer.Capacity, 0) == 0)
                return buffer.ToString();
        }
        catch { }
        return "";
    }

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, int flags);

    [DllImport("cfgmgr32.dll")]
    static extern int CM_Get_Parent(out uint parent, uint devInst, int flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern int CM_Get_Device_IDW(uint devInst, StringBuilder buffer, int bufferLen, int flags);
}
