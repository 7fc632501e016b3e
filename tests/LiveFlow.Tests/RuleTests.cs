using LiveFlow.Models;
using LiveFlow.Services;
using Xunit;
using static LiveFlow.Tests.TestSetup;

namespace LiveFlow.Tests;

/// <summary>The rules the jobs rest on: Auto cap, Flow Pilot, config files and runtime search.</summary>
public class RuleTests
{
    private static CapInput Cap(double fps, double sinceOn = 10, int mult = 2, bool mfg = true, int currentCap = 0) =>
        new(Running: true, Mfg: mfg, Multiplier: mult, InputFps: fps, LatencyMs: 20, SecondsSinceMfgOn: sinceOn, CurrentCap: currentCap);

    [Fact]
    public void SnapDown_picks_the_highest_refresh_divisor_within_three_percent()
    {
        Assert.Equal(72, SmartCap.SnapDown(70, 144));
        Assert.Equal(48, SmartCap.SnapDown(69, 144));
        Assert.Equal(144, SmartCap.SnapDown(200, 144));
        Assert.Equal(50, SmartCap.SnapDown(50, 30));   // refresh unknown: unchanged
    }

    [Fact]
    public void Auto_cap_engages_after_settle_steps_down_at_most_four_times_and_clears()
    {
        var cap = new SmartCap { RefreshHz = 480 };
        var t = new DateTime(2026, 1, 1);
        Assert.Null(cap.Step(t, Cap(100, sinceOn: 2)));            // still settling
        Assert.Null(cap.Step(t, Cap(20)));                          // under 25 fps
        Assert.Null(cap.Step(t, Cap(100, currentCap: 90)));         // the runtime already caps
        Assert.Equal(120, cap.Step(t, Cap(100)));                  // half refresh, 60 real fps × 2

        // Real frames undershoot: one step down per 10 s of looseness, never up, four at most.
        var steps = new List<int>();
        foreach (var fps in new[] { 50.0, 40, 33, 25, 20 })
        {
            Assert.Null(cap.Step(t = t.AddSeconds(1), Cap(fps)));
            if (cap.Step(t = t.AddSeconds(10), Cap(fps)) is int step) steps.Add(step);
        }
        Assert.Equal(new[] { 96, 80, 60, 48 }, steps);
        Assert.Null(cap.Step(t = t.AddSeconds(11), Cap(200)));     // full again: holds, never raises

        Assert.Equal(160, cap.Step(t, Cap(200, mult: 3)));         // a new multiplier re-caps at once
        Assert.Equal(0, cap.Step(t, Cap(200, mult: 3, mfg: false))); // MFG off clears the cap
        Assert.Null(cap.Step(t, Cap(200, mult: 3, mfg: false)));
    }

    private static PilotInput Pilot(bool running = true, bool mfg = true, int mult = 2, int passes = 1, bool lowLatency = true,
        double latency = 20, double fps = 60, double display = 120, double gpu = 50, double since = 20, int hz = 144,
        int autoCap = 0, bool display_source = false) =>
        new(running, mfg, mult, passes, lowLatency, latency, fps, display, gpu, since, hz, autoCap, display_source);

    [Fact]
    public void Flow_pilot_checks_run_in_priority_order()
    {
        var cases = new (PilotInput input, string title, PilotAction action)[]
        {
            (Pilot(running: false, lowLatency: false), "Runtime stopped", PilotAction.None),
            (Pilot(lowLatency: false, mult: 6, passes: 4), "Low Latency is off", PilotAction.EnableLowLatency),
            (Pilot(mult: 5, passes: 3, since: 1, latency: 80), "3 passes at ×5 saturate the GPU", PilotAction.LimitPasses),
            (Pilot(since: 1, latency: 80, mult: 4, gpu: 99, display: 90, fps: 40), "Calibrating Low Latency…", PilotAction.None),
            (Pilot(mult: 4, gpu: 99, fps: 40, display: 90, display_source: true), "GPU is full - ×4 is not reachable", PilotAction.LowerMultiplier),
            (Pilot(display_source: true, latency: 80), "Source is the whole display", PilotAction.None),
            (Pilot(latency: 80, autoCap: 72, mult: 3), "Latency is high", PilotAction.None),
            (Pilot(autoCap: 72, mult: 3), "Flow is healthy - ×2 fits better", PilotAction.SuggestMultiplier),
            (Pilot(autoCap: 180, mult: 2, hz: 360, fps: 90, display: 180), "Flow is healthy - ×3 is within reach", PilotAction.SuggestMultiplier),
            (Pilot(autoCap: 72), "Flow is healthy", PilotAction.None),
            (Pilot(mfg: false), "Ready", PilotAction.None),
        };
        foreach (var (input, title, action) in cases)
        {
            var report = FlowPilot.Evaluate(input);
            Assert.Equal((title, action), (report.Title, report.Action));
        }
        Assert.Equal(2, FlowPilot.Evaluate(Pilot(mult: 4, gpu: 99, fps: 40, display: 90)).ActionValue);
    }

    [Fact]
    public void Load_keeps_only_the_carried_fields_and_clamps_them()
    {
        Directory.CreateDirectory(ConfigService.Folder);
        File.WriteAllText(Path.Combine(ConfigService.Folder, "manager.json"),
            "{\"FlowMultiplier\": 9, \"GlassPercent\": 20, \"Sharpness\": 0.9, \"ModFilesPath\": \"/x\", \"SourceKind\": \"window\", \"SourceRaw\": \"1:A\", \"FlowMfg\": true, \"AutoFrameCap\": false}");
        var cfg = ConfigService.Load();
        Assert.Equal((6, 68, 0.02), (cfg.FlowMultiplier, cfg.GlassPercent, cfg.Sharpness));
        Assert.Equal(("/x", "window", "1:A", true, false), (cfg.ModFilesPath, cfg.SourceKind, cfg.SourceRaw, cfg.FlowMfg, cfg.AutoFrameCap));
        File.WriteAllText(Path.Combine(ConfigService.Folder, "manager.json"), "{\"FlowMultiplier\": 1, \"GlassPercent\": 75}");
        cfg = ConfigService.Load();
        Assert.Equal((2, 75), (cfg.FlowMultiplier, cfg.GlassPercent));
        File.Delete(Path.Combine(ConfigService.Folder, "manager.json"));
    }

    [Fact]
    public void Presets_and_game_presets_keep_settings_only()
    {
        var cfg = new LiveFlowConfig
        {
            ModFilesPath = "/files", SourceKind = "window", SourceRaw = "1:A", FpsMode = true, FpsLite = true,
            AutoFrameCap = true, FrameLimit = 90, Sharpness = 0.5,
        };
        ConfigService.SavePreset("  my/pre:set.  ", cfg);
        Assert.Contains("mypre:set", ConfigService.ListPresets());
        var preset = ConfigService.LoadPreset("mypre:set")!;
        Assert.Equal(("", "", "", 0.5, 90), (preset.ModFilesPath, preset.SourceKind, preset.SourceRaw, preset.Sharpness, preset.FrameLimit));
        ConfigService.DeletePreset("mypre:set");
        Assert.Null(ConfigService.LoadPreset("mypre:set"));
        Assert.Throws<ArgumentException>(() => ConfigService.SavePreset(" /. ", cfg));

        ConfigService.SaveGame("game", cfg);
        var game = ConfigService.LoadGame("game")!;
        Assert.Equal(("", "", false, false, 0, 0.5), (game.ModFilesPath, game.SourceRaw, game.FpsMode, game.FpsLite, game.FrameLimit, game.Sharpness));
        cfg.AutoFrameCap = false;
        ConfigService.SaveGame("game", cfg);
        Assert.Equal(90, ConfigService.LoadGame("game")!.FrameLimit);   // a manual limit is kept
        ConfigService.DeleteGame("game");
        Assert.False(ConfigService.HasGame("game"));
    }

    [Fact]
    public void Migrate_layout_moves_a_legacy_configs_folder_only_into_an_empty_place()
    {
        var legacy = Path.Combine(AppContext.BaseDirectory, "configs");
        Directory.CreateDirectory(legacy);
        File.WriteAllText(Path.Combine(legacy, "old.json"), "{}");
        ConfigService.MigrateLayout();
        Assert.True(Directory.Exists(legacy));     // the current layout exists: nothing is overwritten

        Directory.Delete(ConfigService.Folder, true);
        ConfigService.MigrateLayout();
        Assert.False(Directory.Exists(legacy));
        Assert.True(File.Exists(Path.Combine(ConfigService.Folder, "old.json")));
        File.Delete(Path.Combine(ConfigService.Folder, "old.json"));
    }

    [Fact]
    public void Runtime_search_needs_all_four_files_and_the_override_wins()
    {
        PlaceRuntime();
        var picked = Directory.CreateTempSubdirectory().FullName;
        var files = Path.Combine(picked, "files");
        var required = new[] { "native/runtime/python.exe", "native/screen/controller.py", "native/nvngx.dll", "dlss 5/nvngx_dlssnr.dll" };
        foreach (var f in required)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(files, f))!);
            File.WriteAllText(Path.Combine(files, f), "");
        }
        Assert.True(RuntimeDetector.IsValid(files));
        foreach (var f in required)
        {
            File.Move(Path.Combine(files, f), Path.Combine(files, f + ".gone"));
            Assert.False(RuntimeDetector.IsValid(files), f);
            File.Move(Path.Combine(files, f + ".gone"), Path.Combine(files, f));
        }
        try
        {
            // A picked parent folder is searched for its "files" child, ahead of LiveFlow/files.
            RuntimeDetector.SetOverride(picked);
            Assert.Equal(files, RuntimeDetector.FindModFiles());
            RuntimeDetector.SetOverride(null);
            Assert.Equal(Path.GetFullPath(FilesFolder), RuntimeDetector.FindModFiles());
        }
        finally
        {
            RuntimeDetector.SetOverride(null);
            Directory.Delete(picked, true);
        }
    }
}
