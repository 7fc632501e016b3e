/*
 * Lists the machine's display adapters through EnumDisplayDevicesW, keeping only entries whose
 * device id starts with PCI\ and dropping repeated ids. List walks adapter indexes from 0 until
 * the call fails or 16 are tried, filling a fresh struct on each pass.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace LiveFlow.Services;

/// <summary>Win32 EnumDisplayDevices — the PCI display adapters as (name, device id), used by GpuInfo.Detect.</summary>
internal static class DisplayDevices
{
    // CharSet.Unicode binds EnumDisplayDevicesW.
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? lpDevice, int iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, int dwFlags);

    /// <summary>
    /// Field order and SizeConst values mirror the native DISPLAY_DEVICEW layout, so changing
    /// either breaks marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string? DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string? DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string? DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string? DeviceKey;
    }

    /// <summary>(friendly name, PCI id) per adapter entry, first-seen order.</summary>
    public static System.Collections.Generic.List<(string Desc, string PciId)> List()
    {
        var found = new System.Collections.Generic.List<(string Desc, string PciId)>();
        try
        {
            for (int i = 0; i < 16; i++)
            {
                // cb must hold the marshalled struct size before every call so the API accepts the
                // buffer.
                var d = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
                // A false return ends the walk; later indexes are not tried.
                if (!EnumDisplayDevices(null, i, ref d, 0)) break;
                var id = d.DeviceID ?? "";
                // Ids compare case-insensitively, so a second entry with the same PCI id keeps
                // only the first description.
                if (id.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase) &&
                    !found.Any(x => x.PciId.Equals(id, StringComparison.OrdinalIgnoreCase)))
                    found.Add((d.DeviceString ?? "", id));
            }
        }
        catch { /* user32 unavailable in this session (e.g. service) */ }
        // After an exception, entries collected before it are still returned.
        return found;
    }
}
