using System;
using System.Collections.Generic;

namespace LiveFlow.Services;

/// <summary>
/// Names the graphics adapters to the user as they are named by the system, and
/// tells whether an NVIDIA adapter is present.
/// </summary>
public static class GpuInfo
{
    /// <summary>
    /// True once any of the three sources reported an adapter, even if none had a usable name.
    /// </summary>
    public static bool Known { get; private set; }

    /// <summary>True when an NVIDIA adapter is present.</summary>
    public static bool HasNvidia { get; private set; }

    /// <summary>Every adapter name found, in the order found.</summary>
    public static IReadOnlyList<string> Names { get; private set; } = Array.Empty<string>();

    private const string PciRoot = @"SYSTEM\CurrentControlSet\Enum\PCI";
    private const string DisplayClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11cd-bfbf-08002be10318}";

    /// <summary>
    /// Results are built in locals and published only at the end, so readers never see a
    /// half-filled list; the three properties are still set one by one, not together.
    /// </summary>
    public static void Detect()
    {
        var found = new List<string>();
        bool sawAny = false;
        bool nvidia = false;

        // Primary source: the Win32 display adapter enumeration.
        foreach (var (devDesc, devId) in DisplayDevices.List())
        {
            sawAny = true;
            // VEN_10DE in the device id, or the word in the name, marks an NVIDIA adapter.
            if (devId.Contains("VEN_10DE", StringComparison.OrdinalIgnoreCase) ||
                devDesc.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)) nvidia = true;
            if (!string.IsNullOrWhiteSpace(devDesc) && !found.Contains(devDesc)) found.Add(devDesc);
        }

        // Secondary: the PCI enumeration, which lists every display-class device with its name — incl.
        // an iGPU sitting next to a dGPU (dual-GPU laptops).
        try
        {
            using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(PciRoot);
            if (root != null)
                foreach (var bus in root.GetSubKeyNames())
                {
                    using var busKey = root.OpenSubKey(bus);
                    if (busKey is null) continue;
                    foreach (var dev in busKey.GetSubKeyNames())
                    {
                        using var devKey = busKey.OpenSubKey(dev);
                        if (!string.Equals(devKey?.GetValue("Class") as string, "Display", StringComparison.OrdinalIgnoreCase))
                            continue;

                        sawAny = true;
                        // The vendor is read from the bus key name, which under Enum\PCI starts
                        // with the VEN_ id.
                        if (bus.StartsWith("VEN_10DE", StringComparison.OrdinalIgnoreCase)) nvidia = true;

                        var desc = devKey?.GetValue("DeviceDesc") as string ?? "";
                        // DeviceDesc can hold an "@driver.inf,...;Name" form; only the text after
                        // the last semicolon is kept.
                        int semi = desc.LastIndexOf(';');
                        if (semi >= 0) desc = desc.Substring(semi + 1);
                        // With no readable name, the raw bus key name is shown instead of dropping
                        // the device.
                        if (string.IsNullOrWhiteSpace(desc)) desc = bus;
                        if (!found.Contains(desc.Trim())) found.Add(desc.Trim());
                    }
                }
        }
        catch { /* registry hardening / permissions — fall to the display class */ }

        // Last resort: the display adapter class entries, skipping the Microsoft Basic Render Driver.
        if (!sawAny)
        {
            try
            {
                using var cls = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(DisplayClass);
                if (cls != null)
                    foreach (var sub in cls.GetSubKeyNames())
                    {
                        // Only numeric subkeys such as 0000 are adapter entries; others, such as
                        // Properties, are skipped.
                        if (!int.TryParse(sub, out _)) continue;
                        using var subKey = cls.OpenSubKey(sub);
                        var match = (subKey?.GetValue("MatchingDeviceId") as string ?? "").ToLowerInvariant();
                        var provider = (subKey?.GetValue("ProviderName") as string ?? "").ToLowerInvariant();
                        var driverDesc = subKey?.GetValue("DriverDesc") as string;
                        if (match.Length == 0 && provider.Length == 0 && string.IsNullOrWhiteSpace(driverDesc))
                            continue;
                        // ven_1414 ids and the Basic Render driver are software renderers and are
                        // not counted as adapters.
                        if (match.Contains("ven_1414") || (driverDesc ?? "").Contains("Basic Render", StringComparison.OrdinalIgnoreCase))
                            continue;

                        sawAny = true;
                        // Names here are not de-duplicated, unlike the two sources above.
                        if (!string.IsNullOrWhiteSpace(driverDesc)) found.Add(driverDesc);
                        if (match.Contains("ven_10de") || provider.Contains("nvidia") ||
                            (driverDesc ?? "").Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)) nvidia = true;
                    }
            }
            catch { /* registry hardening / permissions */ }
        }

        Known = sawAny;
        HasNvidia = nvidia;
        Names = found;
    }

    /// <summary>How the adapter(s) are named to the user — comma-separated, or "unknown".</summary>
    public static string Describe() => Names.Count > 0 ? string.Join(", ", Names) : "unknown";
}
