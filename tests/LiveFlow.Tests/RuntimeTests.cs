using System.Text.Json;
using LiveFlow.Models;
using LiveFlow.Services;
using Xunit;
using static LiveFlow.Tests.TestSetup;

namespace LiveFlow.Tests;

/// <summary>LiveFlowService on the stand-in runtime, through the embedded bridge.</summary>
public class RuntimeTests
{
    private static async Task<Dictionary<string, JsonElement>> Next(Func<Dictionary<string, JsonElement>?> last,
        Func<Dictionary<string, JsonElement>, bool> condition)
    {
        Assert.True(await Until(() => last() is { } s && condition(s)), "no matching state packet");
        return last()!;
    }

    [Fact]
    public async Task Service_runs_the_stand_in_through_the_bridge()
    {
        PlaceRuntime();
        var cfg = new LiveFlowConfig { Sharpness = 0.3, NetworkScale = 0.5, FlowMultiplier = 3, MfgGpuReserve = 0.25 };
        using var live = new LiveFlowService();
        Dictionary<string, JsonElement>? last = null;
        live.State += s => last = s;
        await live.StartAsync(cfg);

        var state = await Next(() => last, s => s.ContainsKey("mfg_governor"));
        Assert.Equal(0.3, state["sharpness"].GetDouble());
        Assert.Equal(0.5, state["work_scale"].GetDouble());
        var governor = state["mfg_governor"];
        Assert.True(governor.GetProperty("enabled").GetBoolean());
        // Free: the multiplier is held at 2, so 60 Hz / 2 = 30 fps with 25 % held back.
        Assert.Equal(30, governor.GetProperty("target_input_fps").GetDouble(), 3);
        Assert.Equal(25, governor.GetProperty("worker_budget_ms").GetDouble(), 3);
        Assert.True(governor.TryGetProperty("gpu_pressure", out _));

        var data = ConfigService.RuntimeDataFolder;
        Assert.Contains("_manager_latest = bool(st.settings.get('_manager_embedded'))", File.ReadAllText(Path.Combine(data, "engine.py")));
        Assert.Contains("\"_manager_embedded\": true", File.ReadAllText(Path.Combine(data, "config.json")));
        // The patched engine skips the grab while Low Latency is on.
        Assert.False(state["perf_ms"].TryGetProperty("grab", out _));

        await live.SetAsync("nr", false);
        await Next(() => last, s => s.TryGetValue("nr", out var nr) && nr.ValueKind == JsonValueKind.False);
        await live.SetAsync("flow_mfg", true);
        await live.SetAsync("nr", true);
        state = await Next(() => last, s => s.TryGetValue("nr", out var nr) && nr.ValueKind == JsonValueKind.True);
        Assert.False(state["flow_mfg"].GetBoolean());

        await live.StopAsync();
        Assert.False(live.IsRunning);
    }

    [Fact]
    public async Task The_last_lines_of_an_exiting_controller_are_logged()
    {
        // A runtime whose controller reports a state, then an error on each stream, and exits.
        PlaceRuntime();
        var files = Path.Combine(Path.GetTempPath(), "liveflow-exiting-runtime");
        if (Directory.Exists(files)) Directory.Delete(files, true);
        Directory.CreateDirectory(files);
        foreach (var file in Directory.GetFiles(FilesFolder, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(files, Path.GetRelativePath(FilesFolder, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        File.WriteAllText(Path.Combine(files, "native", "screen", "controller.py"), """
            import json, os, sys
            sys.stdout.write(json.dumps({"state": {}}) + "\n" + json.dumps({"error": "engine failed"}) + "\n" + json.dumps({"exited": 3}) + "\n")
            sys.stderr.write("Traceback (most recent call last):\nRuntimeError: engine failed\n")
            sys.stderr.flush()
            os._exit(3)
            """);
        RuntimeDetector.SetOverride(files);
        try
        {
            using var live = new LiveFlowService();
            var log = new System.Collections.Concurrent.ConcurrentQueue<string>();
            live.Log += log.Enqueue;
            await live.StartAsync(new LiveFlowConfig());
            Assert.True(await Until(() => log.Contains("exited: 3") && log.Contains("ERR: RuntimeError: engine failed"), 3000),
                string.Join("\n", log));
            Assert.Contains("ERROR: engine failed", log);
        }
        finally { RuntimeDetector.SetOverride(null); Directory.Delete(files, true); }
    }

    [Fact]
    public async Task Headroom_off_reaches_the_governor_report()
    {
        PlaceRuntime();
        var cfg = new LiveFlowConfig();
        using var live = new LiveFlowService();
        Dictionary<string, JsonElement>? last = null;
        live.State += s => last = s;
        await live.StartAsync(cfg);
        await Next(() => last, s => s["mfg_governor"].GetProperty("enabled").GetBoolean());
        cfg.MfgHeadroomAuto = false;
        live.UpdateGovernor(cfg, 120);
        var state = await Next(() => last, s => !s["mfg_governor"].GetProperty("enabled").GetBoolean());
        Assert.Equal(60, state["mfg_governor"].GetProperty("target_input_fps").GetDouble(), 3);
        await live.StopAsync();
    }
}
