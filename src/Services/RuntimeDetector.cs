using System.IO;

namespace LiveFlow.Services;

/// <summary>
/// Find a portable mod-files root (dlss 5 runtime + native payload + controller),
/// wherever it physically lives. The interface executable can sit on the Desktop,
/// beside the runtime, or anywhere else, so the old hard-coded path guesses are
/// not enough.
/// </summary>
public static class RuntimeDetector
{
    // An explicit override the user gave (Browse), persisted in the config folder.
    private static string OverrideFile => Path.Combine(ConfigService.Folder, "modfiles_path.txt");

    public static string? GetOverride()
    {
        // A missing or unreadable file gives null. Trim strips a trailing newline or spaces from a
        // hand-edited file, which would otherwise end up in the path.
        try { return File.Exists(OverrideFile) ? File.ReadAllText(OverrideFile).Trim() : null; }
        catch { return null; }
    }

    public static void SetOverride(string? path)
    {
        try
        {
            // A null, empty or blank path clears the override by deleting the file, so the
            // automatic search applies again.
            if (string.IsNullOrWhiteSpace(path)) { if (File.Exists(OverrideFile)) File.Delete(OverrideFile); return; }
            Directory.CreateDirectory(ConfigService.Folder);
            File.WriteAllText(OverrideFile, path);
        }
        catch { }
    }

    public static string? FindModFiles(string? preferred = null)
    {
        // a manual Browse choice beats everything, including our own assumptions
        var ov = GetOverride();
        // The override is expanded like any root, so picking a parent folder still works. If no
        // candidate is valid, the automatic search runs instead.
        if (!string.IsNullOrWhiteSpace(ov))
            foreach (var c in Expand(ov)) if (IsValid(c)) return Path.GetFullPath(c);

        var roots = new List<string>();
        // Roots are compared case-insensitively so the same folder is not probed twice.
        void Add(string? p) { if (!string.IsNullOrWhiteSpace(p) && !roots.Contains(p, StringComparer.OrdinalIgnoreCase)) roots.Add(p); }
        Add(AppContext.BaseDirectory);
        // BaseDirectory ends with a separator. Without the trim, GetDirectoryName would return the
        // same folder instead of its parent.
        Add(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
        foreach (var r in roots)
            foreach (var c in Expand(r))
                if (IsValid(c)) return Path.GetFullPath(c);
        return null;
    }

    /// <summary>
    /// Order matters: the first valid candidate wins, so the root itself beats its subfolders.
    /// </summary>
    private static IEnumerable<string> Expand(string root)
    {
        yield return root;
        yield return Path.Combine(root, "LiveFlow", "files");
        yield return Path.Combine(root, "files");
        yield return Path.Combine(root, "runtime");
        yield return Path.Combine(root, "mod files");
        yield return Path.Combine(root, "mod-files");
        yield return Path.Combine(root, "modfiles");
        yield return Path.Combine(root, "DLSS 5 MANAGER", "mod files");
    }

    /// <summary>
    /// All four files must exist, so a partly copied folder is rejected.
    /// </summary>
    public static bool IsValid(string root) =>
        Directory.Exists(root) &&
        File.Exists(Path.Combine(root, "native", "runtime", "python.exe")) &&
        File.Exists(Path.Combine(root, "native", "screen", "controller.py")) &&
        File.Exists(Path.Combine(root, "native", "nvngx.dll")) &&
        File.Exists(Path.Combine(root, "dlss 5", "nvngx_dlssnr.dll"));
}
