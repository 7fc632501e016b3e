/*
 * Keeps the app's JSON settings, presets, game profiles, logs and server files in a LiveFlow
 * folder beside the executable. The static constructor runs MigrateLayout once, before any member
 * is first used. It moves legacy folders and files into this layout, skips each move whose target
 * already exists, and swallows any failure. Load rewrites the factory defaults to disk, overlays a
 * fixed set of user fields from manager.json and saves the merged result back. Presets and game
 * profiles are one file per cleaned name, with paths and source blanked, and all file writes go
 * through a locked temp-file swap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using LiveFlow.Models;

namespace LiveFlow.Services;

/// <summary>Loads and saves settings, presets and game profiles below the application folder.</summary>
public static class ConfigService
{
    /// <summary>
    /// Every other path is built from Root. Static initializers run in textual order and finish
    /// before the static constructor, so a field that combines another field must be declared after
    /// it.
    /// </summary>
    public static readonly string Root = Path.Combine(AppContext.BaseDirectory, "LiveFlow");

    /// <summary>Configuration folder.</summary>
    public static readonly string Folder = Path.Combine(Root, "configs");

    /// <summary>Logs.</summary>
    public static readonly string LogsFolder = Path.Combine(Root, "logs");

    /// <summary>Server files.</summary>
    public static readonly string ServerFolder = Path.Combine(Root, "server");

    public static readonly string PresetsFolder = Path.Combine(Folder, "presets");
    public static readonly string GamesFolder = Path.Combine(Folder, "games");
    /// <summary>
    /// Same location that MigrateLayout fills when it moves configs/runtime up one level.
    /// </summary>
    public static readonly string RuntimeDataFolder = Path.Combine(Root, "runtime");

    /// <summary>
    /// Holds the user's saved settings, but Load carries over only a few of its fields.
    /// </summary>
    private static readonly string FilePath = Path.Combine(Folder, "manager.json");

    /// <summary>
    /// Only output is indented; reads and Clone use default options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Locks writes.</summary>
    private static readonly object WriteGate = new();

    /// <summary>
    /// Rewritten from factory values on every Load, so hand edits to it do not persist.
    /// </summary>
    private static readonly string DefaultPath = Path.Combine(Folder, "default.json");

    static ConfigService()
    {
        MigrateLayout();
    }

    /// <summary>Moves files and folders from the legacy layout into the current one.</summary>
    public static void MigrateLayout()
    {
        // The outer catch keeps any migration error from escaping the static constructor, which
        // would make every member of the type throw.
        try
        {
            string legacyRoot = AppContext.BaseDirectory;
            Directory.CreateDirectory(Root);

            string legacyConfigs = Path.Combine(legacyRoot, "configs");
            // The move happens only when the destination is absent, so an install that is already
            // migrated stays untouched. If the move fails, the next line creates an empty folder
            // instead.
            if (Directory.Exists(legacyConfigs) && !Directory.Exists(Folder))
            {
                try { Directory.Move(legacyConfigs, Folder); } catch { }
            }
            Directory.CreateDirectory(Folder);

            // The runtime folder used to sit inside configs and now sits directly under Root.
            string cfgRuntime = Path.Combine(Folder, "runtime");
            string newRuntime = Path.Combine(Root, "runtime");
            if (Directory.Exists(cfgRuntime) && !Directory.Exists(newRuntime))
            {
                try { Directory.Move(cfgRuntime, newRuntime); } catch { }
            }

            Directory.CreateDirectory(ServerFolder);
            foreach (string f in new[] { "liveflow_server.txt" })
            {
                string oldP = Path.Combine(Folder, f);
                string newP = Path.Combine(ServerFolder, f);
                if (File.Exists(oldP) && !File.Exists(newP))
                {
                    try { File.Move(oldP, newP); } catch { }
                }
            }

            string legacyFiles = Path.Combine(legacyRoot, "mod files");
            string newFiles = Path.Combine(Root, "files");
            if (Directory.Exists(legacyFiles) && !Directory.Exists(newFiles))
            {
                try { Directory.Move(legacyFiles, newFiles); } catch { }
            }

            string legacyRuntime = Path.Combine(legacyRoot, "runtime");
            // The legacy runtime folder is adopted as the files folder only if nothing was moved
            // there above and it contains native/nvngx.dll.
            if (!Directory.Exists(newFiles) && Directory.Exists(legacyRuntime)
                && File.Exists(Path.Combine(legacyRuntime, "native", "nvngx.dll")))
            {
                try { Directory.Move(legacyRuntime, newFiles); } catch { }
            }

            // Runs after Folder exists because one of the old log locations is inside it.
            MigrateLogs();
        }
        catch
        {
        }
    }

    /// <summary>Moves old log files into the logs folder.</summary>
    public static void MigrateLogs()
    {
        try
        {
            Directory.CreateDirectory(LogsFolder);
            // The old log locations are logs beside the executable and logs inside configs.
            foreach (string oldDir in new[] { Path.Combine(AppContext.BaseDirectory, "logs"), Path.Combine(Folder, "logs") })
            {
                if (!Directory.Exists(oldDir)) continue;
                foreach (string file in Directory.GetFiles(oldDir))
                {
                    try
                    {
                        // Overwrite is false, so a name clash throws and is caught. The old file
                        // then stays, and its folder is kept by the emptiness check below.
                        File.Move(file, Path.Combine(LogsFolder, Path.GetFileName(file)), false);
                    }
                    catch { }
                }
                // The old folder is deleted only when every entry has been moved out.
                try { if (!Directory.EnumerateFileSystemEntries(oldDir).Any()) Directory.Delete(oldDir); } catch { }
            }
            // Crash logs used to live directly in configs; an existing copy in logs wins.
            foreach (string f in new[] { "crash.log", "crash.log.old" })
            {
                string oldP = Path.Combine(Folder, f);
                string newP = Path.Combine(LogsFolder, f);
                if (File.Exists(oldP) && !File.Exists(newP)) { try { File.Move(oldP, newP); } catch { } }
            }
        }
        catch
        {
        }
    }

    /// <summary>Atomic save.</summary>
    private static void WriteAtomic(string path, string content)
    {
        lock (WriteGate)
        {
            // A failure while writing touches only the .tmp file, and the move with overwrite then
            // replaces the target. The lock stops two threads in this process from sharing one
            // .tmp path.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, content);
            File.Move(tmp, path, true);
        }
    }

    public static LiveFlowConfig Load()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            EnsureDefaultFile();
            EnsureDefaultPreset();
            // default.json has just been rewritten from factory values, so this yields factory
            // settings unless parsing returns null.
            LiveFlowConfig cfg = JsonSerializer.Deserialize<LiveFlowConfig>(File.ReadAllText(DefaultPath)) ?? CreateFactoryDefault();

            if (File.Exists(FilePath))
            {
                LiveFlowConfig? saved = JsonSerializer.Deserialize<LiveFlowConfig>(File.ReadAllText(FilePath));
                if (saved is not null)
                {
                    // Only these fields come from manager.json; every other setting takes its
                    // value from default.json.
                    cfg.ModFilesPath = saved.ModFilesPath;
                    cfg.ForceAmdEngine = saved.ForceAmdEngine;
                    cfg.SourceKind = saved.SourceKind;
                    cfg.SourceRaw = saved.SourceRaw;
                    cfg.FlowMfg = saved.FlowMfg;
                    // For example, 8 becomes 6 and 1 becomes 2.
                    cfg.FlowMultiplier = Math.Clamp(saved.FlowMultiplier, 2, 6);
                    cfg.AutoFrameCap = saved.AutoFrameCap;
                    // Values outside 30 to 100 reset to 68, so 25 becomes 68 while 50 is kept.
                    cfg.GlassPercent = saved.GlassPercent is >= 30 and <= 100 ? saved.GlassPercent : 68;
                }
            }
            // Writing back normalizes manager.json to the merged and clamped values.
            Save(cfg);
            return cfg;
        }
        catch
        {
            // Any read or parse error returns factory defaults without touching manager.json.
            return CreateFactoryDefault();
        }
    }

    /// <summary>Writes the factory defaults to default.json.</summary>
    private static void EnsureDefaultFile()
    {
        File.WriteAllText(DefaultPath, JsonSerializer.Serialize(CreateFactoryDefault(), JsonOptions));
    }

    /// <summary>
    /// Writes the factory defaults as the default preset, without paths or source, and removes the old built-in preset.
    /// </summary>
    private static void EnsureDefaultPreset()
    {
        // Overwrites presets/default.json on each Load, so a preset saved under the name default
        // is replaced.
        Directory.CreateDirectory(PresetsFolder);
        var preset = CreateFactoryDefault();
        preset.ModFilesPath = string.Empty;
        preset.SourceKind   = string.Empty;
        preset.SourceRaw    = string.Empty;
        File.WriteAllText(Path.Combine(PresetsFolder, "default.json"), JsonSerializer.Serialize(preset, JsonOptions));
        try
        {
            var oldPath = Path.Combine(PresetsFolder, "Peace.json");
            if (!File.Exists(oldPath)) return;
            // Peace.json is removed only when its profile and four values exactly match the old
            // built-in preset; an edited copy is kept.
            var old = JsonSerializer.Deserialize<LiveFlowConfig>(File.ReadAllText(oldPath), JsonOptions);
            if (old is not null
                && old.Profile == "Peace / Settings"
                && old.Intensity == 0.98
                && old.LocalStructure == 1.0
                && old.LocalTone == 0.95
                && old.SkinStructure == -0.25)
            {
                File.Delete(oldPath);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Single source of factory values for Load, default.json and the default preset.
    /// </summary>
    private static LiveFlowConfig CreateFactoryDefault() => new()
    {
        ModFilesPath = string.Empty,
        Dlss5 = true, SuperResolution = false, Vrr = false, Passes = 1, NetworkScale = 1.0,
        LowLatency = true,
        FlowMfg = false,
        FlowMultiplier = 6,
        FlowPerformance = false,
        MfgHeadroomAuto = true,
        MfgGpuReserve = 0.25,
        MfgGpuTargetUtil = 0.88,
        FrameLimit = 0, AutoFrameCap = true, Sharpness = 0.02, Denoiser = 0.03, EdgeSmoothing = 0.04,
        Profile = "Extreme / Overdrive", Style = 2, Intensity = 1, LocalTone = 1.5, LocalStructure = 1.5, SkinStructure = 1.5,
        Brightness = 0, Contrast = 0, Saturation = 0, Warmth = 0, Split = 0,
        MotionBackend = "nvofa", SkipStatic = false, FpsCounter = true, AmdMode = false,
        SourceKind = string.Empty, SourceRaw = string.Empty
    };

    public static void Save(LiveFlowConfig config)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // Errors are swallowed, so a failed save leaves the previous manager.json.
            WriteAtomic(FilePath, JsonSerializer.Serialize(config, JsonOptions));
        }
        catch
        {
        }
    }

    // Global quality presets.
    public static IReadOnlyList<string> ListPresets()
    {
        try
        {
            Directory.CreateDirectory(PresetsFolder);
            // Returns cleaned file names without extension, nulls and blanks dropped, sorted
            // case-insensitively. This includes default.
            return Directory.EnumerateFiles(PresetsFolder, "*.json", SearchOption.TopDirectoryOnly)
                .Select(Path.GetFileNameWithoutExtension)
                .OfType<string>()
                .Where(static x => !string.IsNullOrWhiteSpace(x))
                .OrderBy(static x => x, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    public static void SavePreset(string name, LiveFlowConfig config)
    {
        Directory.CreateDirectory(PresetsFolder);
        // The name is cleaned first, and one made only of invalid characters, dots or spaces is
        // rejected.
        var safe = SafeName(name);
        if (string.IsNullOrWhiteSpace(safe)) throw new ArgumentException("Invalid preset name.");
        // The deep copy lets the blanking below leave the caller's config unchanged.
        var portable = Clone(config);
        portable.ModFilesPath = string.Empty; // no paths or source; settings only.
        portable.SourceKind   = string.Empty;
        portable.SourceRaw    = string.Empty;
        WriteAtomic(Path.Combine(PresetsFolder, safe + ".json"), JsonSerializer.Serialize(portable, JsonOptions));
    }

    public static LiveFlowConfig? LoadPreset(string name)
    {
        try
        {
            // Cleans the name the same way as SavePreset, so names that differ only by invalid
            // characters share one file.
            var path = Path.Combine(PresetsFolder, SafeName(name) + ".json");
            return File.Exists(path) ? JsonSerializer.Deserialize<LiveFlowConfig>(File.ReadAllText(path)) : null;
        }
        catch
        {
            return null;
        }
    }

    public static void DeletePreset(string name)
    {
        try
        {
            var path = Path.Combine(PresetsFolder, SafeName(name) + ".json");
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }

    // Game profiles
    public static bool HasGame(string exe)
    {
        // Looks up the profile by the cleaned executable name; any error counts as absent.
        try { return File.Exists(Path.Combine(GamesFolder, SafeName(exe) + ".json")); }
        catch { return false; }
    }

    public static void SaveGame(string exe, LiveFlowConfig config)
    {
        Directory.CreateDirectory(GamesFolder);
        var safe = SafeName(exe);
        if (string.IsNullOrWhiteSpace(safe)) throw new ArgumentException("Invalid game name.");
        var p = Clone(config);
        // Besides paths and source, a profile never stores FpsMode or FpsLite as on.
        p.ModFilesPath = string.Empty; p.SourceKind = string.Empty; p.SourceRaw = string.Empty; p.FpsMode = false; p.FpsLite = false;
        // With AutoFrameCap on, the stored manual limit is zeroed.
        if (p.AutoFrameCap) p.FrameLimit = 0;
        WriteAtomic(Path.Combine(GamesFolder, safe + ".json"), JsonSerializer.Serialize(p, JsonOptions));
    }

    public static LiveFlowConfig? LoadGame(string exe)
    {
        try
        {
            var path = Path.Combine(GamesFolder, SafeName(exe) + ".json");
            return File.Exists(path) ? JsonSerializer.Deserialize<LiveFlowConfig>(File.ReadAllText(path)) : null;
        }
        catch { return null; }
    }

    public static void DeleteGame(string exe)
    {
        // A missing profile or a delete error is ignored.
        try { var path = Path.Combine(GamesFolder, SafeName(exe) + ".json"); if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    private static LiveFlowConfig Clone(LiveFlowConfig config)
        => JsonSerializer.Deserialize<LiveFlowConfig>(JsonSerializer.Serialize(config)) ?? new LiveFlowConfig();

    private static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Example: " My:Game. " is trimmed to "My:Game.", and removing ':' gives "MyGame.".
        var value = new string(name.Trim().Where(c => !invalid.Contains(c)).ToArray());
        // The second trim and the TrimEnd then give "MyGame", so trailing dots and spaces never
        // reach the file name.
        return value.Trim().TrimEnd('.');
    }
}
