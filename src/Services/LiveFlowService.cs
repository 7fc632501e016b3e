/*
 * Starts and drives an external Python controller process and talks to it in line-delimited JSON
 * over stdin and stdout. StartAsync first prepares the data folder: it writes config.json, the
 * governor file, a patched copy of engine.py and the embedded bridge scripts. It then launches
 * python with environment variables pointing at those files and starts three background readers.
 * Each stdout line carrying a "state" object replaces _latestState; the first one completes the
 * start-up wait, and later ones let ApplyAsync skip keys the runtime already holds. Settings go
 * out through SetAsync, which lowers gated features for non-Pro licences, and every stdin write
 * shares one semaphore. StopAsync asks the runtime to quit and kills the process tree after five
 * seconds, while UpdateGovernor rewrites mfg_governor.json whenever its content changes.
 */
using System.Diagnostics;
using System.Collections.Generic;
using System.Text.Json;
using LiveFlow.Models;

namespace LiveFlow.Services;

/// <summary>
/// Holds one controller process per instance. StartAsync returns early while it is still running,
/// and Dispose kills it and releases the write lock.
/// </summary>
public sealed class LiveFlowService : IDisposable
{
    /// <summary>
    /// Assigned by StartAsync and never cleared. IsRunning, SendAsync and StopAsync all go through
    /// HasExited, so an exited process reads as not running.
    /// </summary>
    Process? _process;
    /// <summary>
    /// Null until the first StartAsync, and ManagerLog writes nothing while it is null or empty.
    /// </summary>
    string? _debugLogPath;
    /// <summary>
    /// Serialises whole JSON lines onto the controller's stdin, so concurrent SetAsync calls cannot
    /// interleave their bytes.
    /// </summary>
    readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Replaced on each start and completed by the first state packet.
    /// RunContinuationsAsynchronously keeps StartAsync's continuation off the stdout reader's
    /// thread.
    /// </summary>
    TaskCompletionSource<bool>? _firstState;
    /// <summary>
    /// Swapped as a whole new dictionary by the stdout reader and never mutated in place. Being
    /// volatile, ApplyAsync on another thread sees the newest reference.
    /// </summary>
    volatile Dictionary<string, JsonElement>? _latestState;

    // Governor config: written to mfg_governor.json, whose path is handed to the
    // controller (LIVEFLOW_GOVERNOR_FILE).
    readonly object _governorGate = new();
    /// <summary>
    /// The last payload that reached disk. With the empty start value, the first UpdateGovernor
    /// always writes the file.
    /// </summary>
    string _lastGovernorJson = "";
    /// <summary>
    /// These defaults are placeholders only, because StartAsync calls UpdateGovernor before
    /// launching, and that call overwrites all seven under _governorGate.
    /// </summary>
    bool _govEnabled = true;
    int _govDisplayHz = 60;
    double _govReserve = 0.25;
    int _govMultiplier = 6;
    double _govBaseScale = 1.0;
    double _govGpuTarget = 0.88;
    bool _govAdaptiveNet;
    static string GovernorPath => Path.Combine(ConfigService.RuntimeDataFolder, "mfg_governor.json");

    public event Action<string>? Log;
    public event Action<Dictionary<string, JsonElement>>? State;
    public event Action? Stopped;
    public bool IsRunning => _process is { HasExited: false };
    public long WorkingSetMb
    {
        // Integer division truncates to whole mebibytes: for example, 524,288,000 bytes reads as
        // 500.
        get
        {
            // Refresh drops the figures the Process caches, so each read is current. WorkingSet64
            // can throw once the process exits between the check and the read, hence 0.
            try { _process?.Refresh(); return IsRunning && _process != null ? _process.WorkingSet64 / 1048576 : 0; }
            catch { return 0; }
        }
    }

    // Appends a [manager] line to this session's debug log.
    public void ManagerLog(string text)
    {
        // Every failure, from a missing folder to a locked file, is swallowed. FileShare.ReadWrite
        // lets the runtime-log mirror append to the same file at the same time.
        try
        {
            // Read once into a local, so the empty check and the open use the same path even if a
            // restart replaces the field.
            var path = _debugLogPath;
            if (string.IsNullOrEmpty(path)) return;
            using var output = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            // Same timestamp layout as the header lines PrepareDebugLog writes, ending in CRLF.
            var bytes = System.Text.Encoding.UTF8.GetBytes($"{DateTime.Now:HH:mm:ss.fff}  [manager] {text}\r\n");
            output.Write(bytes, 0, bytes.Length);
        }
        catch { }
    }

    /// <summary>
    /// The order matters: files the controller reads at launch (config, governor file, engine copy,
    /// bridge scripts) are all written before Process.Start.
    /// </summary>
    public async Task StartAsync(LiveFlowConfig cfg)
    {
        // A second call while the controller runs does nothing, not even rewriting the config.
        if (IsRunning) return;
        // A null result throws before anything is written or launched.
        var filesRoot = RuntimeDetector.FindModFiles(cfg.ModFilesPath) ??
            throw new DirectoryNotFoundException("The 'files' folder was not found in LiveFlow\\ next to the EXE (or choose it in Settings).");
        // Writes the resolved folder back into the caller's config object.
        cfg.ModFilesPath = filesRoot;
        var native = Path.Combine(filesRoot, "native");
        var python = Path.Combine(native, "runtime", "python.exe");
        var screen = Path.Combine(native, "screen");
        var controller = Path.Combine(screen, "controller.py");
        var dataDir = ConfigService.RuntimeDataFolder;
        Directory.CreateDirectory(dataDir);
        // Debug log (LiveFlow\data\logs\<date>_debug_<time>.log, the runtime log is mirrored into it):
        // open the new file first, then clear the old runtime log so both start clean.
        var debugLog = PrepareDebugLog(dataDir, cfg, filesRoot);
        // Set before launch, so ManagerLog calls made during start already reach this session's
        // file.
        _debugLogPath = debugLog;
        var configPath = Path.Combine(dataDir, "config.json");
        // The bridge is given this path through --config, so it must exist before Start.
        WriteRuntimeConfig(configPath, cfg);
        UpdateGovernor(cfg, 60);   // safe pre-state: governor adopts its own on the first poll
        // Runs on every start and rebuilds the data-folder copy from the current engine.py. False
        // means the copy is unpatched or was not written.
        var lowLatencyPatched = EnsureLowLatencyEngine(screen, dataDir);
        // Throws FileNotFoundException for a missing embedded script, which aborts the start
        // before any process exists.
        var bridgePath = EnsurePerformanceBridge(dataDir);
        if (!lowLatencyPatched) Log?.Invoke("low-latency engine patch not applied (upstream engine.py changed?) - using stock capture path");
        // Redirecting all three streams requires UseShellExecute false, which also makes the
        // Environment entries below take effect.
        var psi = new ProcessStartInfo
        {
            FileName = python,
            Arguments = $"\"{bridgePath}\" --config \"{configPath}\"",
            WorkingDirectory = screen,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };
        // These variables are the only channel, besides --config, through which the child learns
        // the data folder, Radeon mode, the original screen folder and the governor file.
        psi.Environment["DLSS_MANAGER_SCREEN_DATA"] = dataDir;
        psi.Environment["LIVEFLOW_RADEON"] = cfg.AmdMode ? "1" : "0";
        psi.Environment["LIVEFLOW_ORIGINAL_SCREEN"] = screen;
        psi.Environment["LIVEFLOW_GOVERNOR_FILE"] = GovernorPath;
        psi.Environment["LF_LATENCY_CLASS"] = "realtime";
        // Created before Start, so a state packet that arrives at once still has a task to
        // complete.
        _firstState = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // EnableRaisingEvents is what makes Exited fire. Stopped is raised on whatever thread the
        // Process class uses for that event.
        _process.Exited += (_, _) => Stopped?.Invoke();
        if (!_process.Start()) throw new InvalidOperationException("Live Flow controller did not start.");
        // Setting the priority can throw if the child has already exited; that is ignored.
        try { _process.PriorityClass = ProcessPriorityClass.Normal; } catch { }
        Log?.Invoke($"controller started (PID {_process.Id}, normal priority performance bridge)");
        // Fire-and-forget workers: each one ends on its own when the child exits or its stream
        // closes.
        _ = Task.Run(() => MirrorRuntimeLog(_process, Path.Combine(dataDir, "Screen.log"), debugLog));
        _ = Task.Run(() => ReadOutputAsync(_process));
        _ = Task.Run(() => ReadErrorsAsync(_process));
        // A timeout is only logged, and start-up goes on without a state.
        if (await Task.WhenAny(_firstState.Task, Task.Delay(15000)) != _firstState.Task)
            Log?.Invoke("runtime started, but no state packet arrived within 15 seconds");
        // If no state arrived, _latestState is still null, so ApplyAsync sends every key.
        if (IsRunning) await ApplyAsync(cfg, skipUnchanged: true);
    }

    /// <summary>
    /// Sends each setting as its own message. With skipUnchanged, only keys whose value differs
    /// from the last state snapshot are sent.
    /// </summary>
    public async Task ApplyAsync(LiveFlowConfig cfg, bool skipUnchanged = false)
    {
        // The config passes through LicenseService.Effective first, and SetAsync applies its own
        // licence limits afterwards as well.
        cfg = LicenseService.Effective(cfg);
        if (!IsRunning) return;
        // An identical settings save is common. When the runtime state already matches,
        // the unchanged keys are not sent again.
        var snap = skipUnchanged ? _latestState : null;
        // Keys are awaited one after another, so they reach stdin in this order.
        async Task Send(string key, object value) { if (snap == null || !SameAsRuntime(snap, key, value)) await SetAsync(key, value); }
        await Send("nr", cfg.Dlss5);
        await Send("upscaler", cfg.SuperResolution);
        await Send("vrr", cfg.Vrr);
        // Clamps match WriteRuntimeConfig. For example, Passes 9 becomes 6 here, then SetAsync
        // lowers it to 1 without Pro.
        await Send("passes", Math.Clamp(cfg.Passes, 1, 6));
        await Send("work_scale", Math.Clamp(cfg.NetworkScale, 0.10, 1.0));
        await Send("low_latency", cfg.LowLatency);
        await Send("flow_mfg", cfg.FlowMfg);
        await Send("flow_multiplier", Math.Clamp(cfg.FlowMultiplier, 2, 6));
        await Send("flow_performance", cfg.FlowPerformance);
        // Values outside 20 to 480 go out as 0, for example 10 or 500.
        await Send("frame_limit", NormalizeFrameLimit(cfg.FrameLimit));
        await Send("sharpness", Math.Clamp(cfg.Sharpness, 0, 1));
        await Send("halo", Math.Clamp(cfg.Denoiser, 0, 1));
        await Send("edge_smooth", Math.Clamp(cfg.EdgeSmoothing, 0, 1));
        await Send("profile", EngineProfile(cfg.Profile));
        await Send("style", Math.Clamp(cfg.Style, 0, 2));
        await Send("intensity", Math.Clamp(cfg.Intensity, 0, 1));
        await Send("local_tone", Math.Clamp(cfg.LocalTone, 0.0, 2.0));
        await Send("local_structure", Math.Clamp(cfg.LocalStructure, 0.0, 2.0));
        await Send("skin_structure", Math.Clamp(cfg.SkinStructure, -1.0, 2.5));
        await Send("brightness", Math.Clamp(cfg.Brightness, -1, 1));
        await Send("contrast", Math.Clamp(cfg.Contrast, -1, 1));
        await Send("saturation", Math.Clamp(cfg.Saturation, -1, 1));
        await Send("warmth", Math.Clamp(cfg.Warmth, -1, 1));
        await Send("split", Math.Clamp(cfg.Split, 0, 1));
        // A blank backend is sent as "nvofa", the same default the config file uses.
        await Send("motion_backend", string.IsNullOrWhiteSpace(cfg.MotionBackend) ? "nvofa" : cfg.MotionBackend);
        await Send("skip_static", cfg.SkipStatic);
    }

    // Does the runtime ALREADY hold this value? The key is looked up in the
    // state itself and then in its params echo.
    static bool SameAsRuntime(Dictionary<string, JsonElement> st, string key, object value)
    {
        // A key found neither at the top level nor in "params" counts as different, so it is sent.
        if (!st.TryGetValue(key, out var e)
            && !(st.TryGetValue("params", out var p) && p.ValueKind == JsonValueKind.Object
                 && p.TryGetProperty(key, out e)))
            return false;
        switch (value)
        {
            // Only JSON true or false can match a bool. A number or string in the state forces a
            // resend.
            case bool b: return e.ValueKind is JsonValueKind.True or JsonValueKind.False && e.GetBoolean() == b;
            // Strings are compared ignoring case, so "Natural" matches "natural".
            case string s: return e.ValueKind == JsonValueKind.String && string.Equals(e.GetString(), s, StringComparison.OrdinalIgnoreCase);
            // Numbers are widened to double and compared within 0.005: sending 0.5 against a
            // stored 0.503 is skipped, but against 0.51 it is sent.
            case int or long or double or float: return e.ValueKind == JsonValueKind.Number && Math.Abs(e.GetDouble() - Convert.ToDouble(value)) < 0.005;
            // Any other type, null included, never counts as matching and is always sent.
            default: return false;
        }
    }

    public Task SetAsync(string key, object value)
    {
        // ENFORCE Patreon-only features regardless of what the UI sends
        // (upscaler, VRR, Frame Gen, FPS Boost and FPS mode): free accounts must not get them.
        if (!LicenseService.IsPro
            && (key == "upscaler" || key == "vrr" || key == "flow_mfg" || key == "flow_performance" || key == "fps_mode")
            && value is bool b && b)
            value = false;
        if (!LicenseService.IsPro
            && key == "flow_multiplier" && value is int m && m > 2)
            value = 2;     // 2x is the free limit, >2x needs Patreon
        if (!LicenseService.IsPro && key == "passes" && value is int pp && pp > 1)
            value = 1;     // 1 pass is the free limit, >1 needs Patreon
        // Values that are not a bool true or an int over the limit pass through unchanged. The
        // message is one line, {"set": key, "value": value}.
        return SendAsync(new Dictionary<string, object?> { ["set"] = key, ["value"] = value });
    }
    /// <summary>
    /// Unlike SetAsync, actions and presets go straight to SendAsync without any licence check.
    /// </summary>
    public Task ActionAsync(string action) => SendAsync(new Dictionary<string, object?> { ["action"] = action });

    // Whether the runtime's engine knows the Peace profile; where it does not,
    // the Peace profile is sent as its base profile instead.
    public static bool EngineHasPeace { get; set; }
    public const string PeaceProfile = "Peace / Settings";
    public const string PeaceBase = "Extreme / Overdrive";
    /// <summary>
    /// "" or whitespace gives "Natural". PeaceProfile without engine support gives PeaceBase, and
    /// any other name passes unchanged.
    /// </summary>
    public static string EngineProfile(string name)
        => string.IsNullOrWhiteSpace(name) ? "Natural"
         : (name == PeaceProfile && !EngineHasPeace) ? PeaceBase : name;

    public Task PresetAsync(string action, string name, string? previous = null)
    {
        var message = new Dictionary<string, object?> { ["action"] = action, ["name"] = name };
        // A blank previous name is omitted from the message rather than sent empty.
        if (!string.IsNullOrWhiteSpace(previous)) message["previous"] = previous;
        return SendAsync(message);
    }

    async Task SendAsync(Dictionary<string, object?> message)
    {
        // Messages sent while nothing runs are dropped silently, with no error or queue.
        if (!IsRunning || _process is null) return;
        var json = JsonSerializer.Serialize(message);
        // The lock covers both the write and the flush, so a line is fully pushed into the pipe
        // before the next writer starts.
        await _writeLock.WaitAsync();
        try
        {
            await _process.StandardInput.WriteLineAsync(json);
            await _process.StandardInput.FlushAsync();
        }
        finally { _writeLock.Release(); }
    }

    public async Task StopAsync()
    {
        if (!IsRunning || _process is null) return;
        // Kept in a local so the kill below targets this process even if the field changes during
        // the wait.
        var proc = _process;
        try
        {
            // The runtime gets five seconds to quit on its own before the whole process tree is
            // killed; the kill is waited for, so a restart never finds the old process running.
            await ActionAsync("quit");
            // WaitForExitAsync throws OperationCanceledException when the five seconds elapse,
            // which routes to the tree kill.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try { await proc.WaitForExitAsync(cts.Token); }
            catch (OperationCanceledException) { proc.Kill(true); await proc.WaitForExitAsync(); }
        }
        catch
        {
            // Any other failure, such as a closed stdin during the quit message, falls back to an
            // immediate kill if the child is still alive.
            try { if (IsRunning) proc.Kill(true); } catch { }
        }
    }

    async Task ReadOutputAsync(Process p)
    {
        try
        {
            // ReadLineAsync returns null at end of stream; that, not HasExited, ends the loop, so
            // output buffered before exit is still read.
            while (true)
            {
                // Each line is one complete JSON message from the bridge.
                var line = await p.StandardOutput.ReadLineAsync();
                if (line is null) break;
                try
                {
                    // A line that is not JSON, or whose "error" is not a string, lands in the
                    // catch below and is logged raw.
                    using var doc = JsonDocument.Parse(line);
                    if (doc.RootElement.TryGetProperty("state", out var st) && st.ValueKind == JsonValueKind.Object)
                    {
                        // Clone is needed because the JsonElements belong to doc, which is
                        // disposed when this iteration ends.
                        var cloned = new Dictionary<string, JsonElement>();
                        foreach (var prop in st.EnumerateObject()) cloned[prop.Name] = prop.Value.Clone();
                        _latestState = cloned; // current state, ApplyAsync compares against it
                        // TrySetResult only has an effect on the first packet, and later packets
                        // leave the task as it is.
                        _firstState?.TrySetResult(true);
                        // Handlers run on this reader's thread, so a slow subscriber delays
                        // reading further stdout.
                        State?.Invoke(cloned);
                    }
                    else if (doc.RootElement.TryGetProperty("error", out var msg)) Log?.Invoke("ERROR: " + msg.GetString());
                    else if (doc.RootElement.TryGetProperty("exited", out var code)) Log?.Invoke("exited: " + code);
                }
                catch { CrashLogger.Write("runtime stdout", line); Log?.Invoke(line); }
            }
        }
        catch (Exception ex) { Log?.Invoke("output reader: " + ex.Message); }
    }

    async Task ReadErrorsAsync(Process p)
    {
        try
        {
            // Like stdout, read to the end of the stream, so lines written just before a crash
            // are still logged.
            while (true)
            {
                var line = await p.StandardError.ReadLineAsync();
                if (line is null) break;
                // Blank stderr lines are skipped, so they neither reach the crash log nor the Log
                // event.
                if (string.IsNullOrWhiteSpace(line)) continue;
                CrashLogger.Write("runtime stderr", line);
                Log?.Invoke("ERR: " + line);
            }
        }
        catch { }
    }

    // Stage a copy of the extracted engine in the data folder (the original engine.py
    // stays untouched): in the manager's low-latency mode the stock per-tick
    // _safe_grab() call is skipped.
    static bool EnsureLowLatencyEngine(string screenDir, string dataDir)
    {
        var changed = false;
        try
        {
            // The copy is always written from the extracted engine.py, patched or not. Only an
            // exact ordinal match of stockChain, including indentation and \n line ends, is
            // replaced.
            var live = Path.Combine(screenDir, "engine.py");
            var overlay = Path.Combine(dataDir, "engine.py");
            var source = File.ReadAllText(live);
            const string stockChain =
                "            upcoming = None\n"
                + "            if not st.luma_live:\n"
                + "                t0 = time.perf_counter()\n"
                + "                upcoming = _safe_grab()\n"
                + "                _perf('grab', t0)\n"
                + "            if upcoming is not None:\n"
                + "                if upcoming.shape[1] != st.screen_w or upcoming.shape[0] != st.screen_h:\n"
                + "                    t0 = time.perf_counter()\n"
                + "                    try:\n"
                + "                        cv2.resize(upcoming, (st.screen_w, st.screen_h), interpolation=_resample_mode(upcoming, st.screen_w, st.screen_h), dst=st.full_frame)\n"
                + "                    except cv2.error:\n"
                + "                        st.full_frame = np.empty((st.screen_h, st.screen_w, 4), dtype=np.uint8)\n"
                + "                        cv2.resize(upcoming, (st.screen_w, st.screen_h), interpolation=_resample_mode(upcoming, st.screen_w, st.screen_h), dst=st.full_frame)\n"
                + "                    _perf('resize_full', t0)\n"
                + "                    upcoming = st.full_frame\n"
                + "                else:\n"
                + "                    upcoming = np.ascontiguousarray(upcoming, dtype=np.uint8)";
            // Embedded low-latency mode: no grab here, the stock grab stays for all other cases.
            const string latestChain =
                "            upcoming = None\n"
                + "            _manager_latest = bool(st.settings.get('_manager_embedded')) and bool(st.settings.get('low_latency', False))\n"
                + "            if (not _manager_latest) and (not st.luma_live):\n"
                + "                t0 = time.perf_counter()\n"
                + "                upcoming = _safe_grab()\n"
                + "                _perf('grab', t0)\n"
                + "            if upcoming is not None:\n"
                + "                if upcoming.shape[1] != st.screen_w or upcoming.shape[0] != st.screen_h:\n"
                + "                    t0 = time.perf_counter()\n"
                + "                    try:\n"
                + "                        cv2.resize(upcoming, (st.screen_w, st.screen_h), interpolation=_resample_mode(upcoming, st.screen_w, st.screen_h), dst=st.full_frame)\n"
                + "                    except cv2.error:\n"
                + "                        st.full_frame = np.empty((st.screen_h, st.screen_w, 4), dtype=np.uint8)\n"
                + "                        cv2.resize(upcoming, (st.screen_w, st.screen_h), interpolation=_resample_mode(upcoming, st.screen_w, st.screen_h), dst=st.full_frame)\n"
                + "                    _perf('resize_full', t0)\n"
                + "                    upcoming = st.full_frame\n"
                + "                else:\n"
                + "                    upcoming = np.ascontiguousarray(upcoming, dtype=np.uint8)";
            // An engine.py whose block differs by even one character, or uses \r\n line ends, is
            // copied unchanged and reported as unpatched.
            if (source.Contains(stockChain, StringComparison.Ordinal))
            {
                source = source.Replace(stockChain, latestChain, StringComparison.Ordinal);
                changed = true;
            }
            File.WriteAllText(overlay, source);
        }
        catch (Exception ex) { CrashLogger.Write("EnsureLowLatencyEngine", ex); }
        // False both when the block was not found and when reading or writing threw.
        return changed;
    }

    // The performance bridge lives outside the mod tree.
    static string EnsurePerformanceBridge(string dataDir)
    {
        // Both scripts are overwritten on every start from manifest resources of this assembly,
        // looked up by these exact names.
        foreach (var name in new[] { "governor_core.py", "controller_bridge.py" })
        {
            using var src = typeof(LiveFlowService).Assembly.GetManifestResourceStream(name)
                ?? throw new FileNotFoundException("Embedded runtime script missing: " + name);
            using var r = new System.IO.StreamReader(src);
            File.WriteAllText(Path.Combine(dataDir, name), r.ReadToEnd());
        }
        // Only the bridge path is returned, because it is the script python runs, and
        // governor_core.py sits beside it in the same folder.
        return Path.Combine(dataDir, "controller_bridge.py");
    }

    // Licence status at session start, e.g. "licence valid until 2027-02-07".
    static string LicenseLogLine()
    {
        try
        {
            string status = LicenseService.IsPro ? "PRO" : "FREE";
            // A Pro licence with ExpiresUnix 0 shows "no expiry", and a free one shows "-".
            string until = LicenseService.IsPro && LicenseService.ExpiresUnix > 0
                ? System.DateTimeOffset.FromUnixTimeSeconds(LicenseService.ExpiresUnix).ToLocalTime().ToString("yyyy-MM-dd")
                : LicenseService.IsPro ? "no expiry" : "-";
            // ServerOnline is a nullable bool: null means unknown, true means online and false
            // means offline.
            string server = LicenseService.ServerOnline == null ? "unknown" : LicenseService.ServerOnline == true ? "online" : "offline";
            return $"{System.DateTime.Now:HH:mm:ss.fff}  [licence] {status} | licence valid until {until} | LiveFlow server {server} | Manager {LicenseService.AppVersion}";
        }
        catch { return $"{System.DateTime.Now:HH:mm:ss.fff}  [licence] unknown"; }
    }

    // [manager] diagnostic line: shows which engine was actually requested.
    static string EngineLogLine(LiveFlowConfig cfg, string filesRoot)
    {
        try
        {
            // Only the presence of the Radeon executable is checked, not whether it runs.
            var radeonExe = File.Exists(Path.Combine(filesRoot, "native", "radeon", "liveflow_radeon.exe"))
                ? "found" : "missing";
            // GPU names are included only when GpuInfo reports them as known.
            var cards = GpuInfo.Known ? GpuInfo.Describe() : "not detected";
            return $"{System.DateTime.Now:HH:mm:ss.fff}  [manager] engine requested: " +
                   $"{(cfg.AmdMode ? "Radeon" : "NVIDIA")} (AmdMode={cfg.AmdMode}, ForceAmdEngine={cfg.ForceAmdEngine}, native\\radeon {radeonExe}) | cards: {cards} | files: {filesRoot}";
        }
        catch { return $"{System.DateTime.Now:HH:mm:ss.fff}  [manager] engine requested: unknown"; }
    }

    static string PrepareDebugLog(string dataDir, LiveFlowConfig cfg, string filesRoot)
    {
        var logsDir = ConfigService.LogsFolder;
        // Migration runs before the new file name is built, so moved logs are already in place
        // when pruning starts.
        ConfigService.MigrateLogs();
        // DateTime.Now is read once, so the date and time parts come from the same moment.
        var debugLog = Path.Combine(logsDir, $"{DateTime.Now:yyyy-MM-dd'_debug_'HH-mm-ss}.log");
        try
        {
            Directory.CreateDirectory(logsDir);
            // WriteAllText creates the file fresh with two header lines. Since names begin with
            // the date then the time, sorting by name descending puts the newest first, and the
            // file just created counts toward the 30 kept.
            File.WriteAllText(debugLog, LicenseLogLine() + Environment.NewLine
                                      + EngineLogLine(cfg, filesRoot) + Environment.NewLine); // fresh file this session
            // Keep the 30 newest manager sessions (their runtime logs travel along).
            foreach (var old in new DirectoryInfo(logsDir).GetFiles("*_debug_*.log")
                         .OrderByDescending(f => f.Name).Skip(30))
                try { old.Delete(); } catch { }
            // Deleting the previous Screen.log lets the mirror, whose offset starts at 0, copy
            // only this session's output.
            var stale = Path.Combine(dataDir, "Screen.log");
            if (File.Exists(stale)) File.Delete(stale);
        }
        catch { }
        // The path is returned even when the writes above failed. ManagerLog and the mirror then
        // try it on their own and swallow errors.
        return debugLog;
    }

    /// <summary>
    /// Polls Screen.log every 500 ms and appends only the bytes not yet copied to the debug log, on
    /// a thread-pool thread until the child exits.
    /// </summary>
    static void MirrorRuntimeLog(Process proc, string src, string dst)
    {
        // The count of bytes already copied, which is the offset into src where the next drain
        // starts.
        long pos = 0;
        var buffer = new byte[64 * 1024];
        void Drain()
        {
            try
            {
                if (!File.Exists(src)) return;
                // Sharing ReadWrite and Delete lets the runtime keep writing to, or recreate, the
                // file while it is open here.
                using var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                if (input.Length < pos) pos = 0;      // restarted and truncated
                // Nothing new since the last drain, so the debug log is not opened.
                if (input.Length == pos) return;
                input.Seek(pos, SeekOrigin.Begin);
                using var output = new FileStream(dst, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                int read;
                // Reads until end of file in 64 KiB chunks, moving pos forward by exactly what was
                // written.
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { output.Write(buffer, 0, read); pos += read; }
            }
            catch { }
        }
        try
        {
            while (!proc.HasExited) { Drain(); Thread.Sleep(500); }
            // A short pause after exit lets the last writes land before the final drain.
            Thread.Sleep(300);
            Drain();
            // Screen.log is removed once its content has been copied, so the debug log is its only
            // record.
            try { if (File.Exists(src)) File.Delete(src); } catch { }
        }
        catch { }     // best effort
    }

    /// <summary>
    /// For example, 144 stays 144, while 19, 481 and 0 all become 0.
    /// </summary>
    static int NormalizeFrameLimit(int value) => value is >= 20 and <= 480 ? value : 0;

    // Save a fresh config snapshot for the controller.
    static void WriteRuntimeConfig(string path, LiveFlowConfig cfg)
    {
        // The licence-adjusted config is used, so the file and ApplyAsync start from the same
        // values.
        cfg = LicenseService.Effective(cfg);
        // Entries such as monitor, width, height, hdr and presets are fixed and written the same
        // every start; only the clamped settings vary.
        var payload = new Dictionary<string, object?>
        {
            ["monitor"] = 0,
            ["width"] = 1920,
            ["height"] = 1080,
            ["fullscreen"] = true,
            ["warmup"] = 4,
            ["profile"] = EngineProfile(cfg.Profile),
            ["intensity"] = Math.Clamp(cfg.Intensity, 0, 1),
            ["local_tone"] = Math.Clamp(cfg.LocalTone, 0.0, 2.0),
            ["local_structure"] = Math.Clamp(cfg.LocalStructure, 0.0, 2.0),
            ["skin_structure"] = Math.Clamp(cfg.SkinStructure, -1.0, 2.5),
            ["style"] = Math.Clamp(cfg.Style, 0, 2),
            ["work_scale"] = Math.Clamp(cfg.NetworkScale, 0.10, 1.0),
            ["nr_small"] = true,
            ["passes"] = Math.Clamp(cfg.Passes, 1, 6),
            ["halo"] = Math.Clamp(cfg.Denoiser, 0, 1),
            ["denoiser_v2"] = true,
            ["sharpness"] = Math.Clamp(cfg.Sharpness, 0, 1),
            ["edge_smooth"] = Math.Clamp(cfg.EdgeSmoothing, 0, 1),
            ["brightness"] = Math.Clamp(cfg.Brightness, -1, 1),
            ["contrast"] = Math.Clamp(cfg.Contrast, -1, 1),
            ["saturation"] = Math.Clamp(cfg.Saturation, -1, 1),
            ["warmth"] = Math.Clamp(cfg.Warmth, -1, 1),
            ["upscaler"] = cfg.SuperResolution,
            ["vrr"] = cfg.Vrr,
            ["low_latency"] = cfg.LowLatency,
            ["flow_performance"] = cfg.FlowPerformance,
            ["flow_mfg"] = cfg.FlowMfg,
            ["flow_multiplier"] = Math.Clamp(cfg.FlowMultiplier, 2, 6),
            ["frame_limit"] = NormalizeFrameLimit(cfg.FrameLimit),
            ["flow_view"] = false,
            ["spout"] = false,
            ["hdr"] = false,
            ["motion_backend"] = string.IsNullOrWhiteSpace(cfg.MotionBackend) ? "nvofa" : cfg.MotionBackend,
            ["motion_backend_gpu_default"] = true,
            ["skip_static"] = cfg.SkipStatic,
            ["split"] = Math.Clamp(cfg.Split, 0, 1),
            ["presets"] = new Dictionary<string, object?>(),
        };
        // Overwrites the whole file, indented, on each start.
        File.WriteAllText(path, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
    }

    // mfg_governor.json: the governor settings derived from the config and the
    // display rate. The file is only rewritten when its content changes.
    public void UpdateGovernor(LiveFlowConfig cfg, int displayHz)
    {
        // Each field is clamped before storage. For example, displayHz 0 becomes 30, 2000 becomes
        // 1000, and a reserve of 0.9 becomes 0.6.
        cfg = LicenseService.Effective(cfg);
        // The lock keeps the seven fields and the file write consistent when calls come from
        // different threads.
        lock (_governorGate)
        {
            _govEnabled = cfg.MfgHeadroomAuto;
            _govDisplayHz = Math.Clamp(displayHz, 30, 1000);
            _govReserve = Math.Clamp(cfg.MfgGpuReserve, 0.0, 0.6);
            _govMultiplier = Math.Clamp(cfg.FlowMultiplier, 2, 6);
            _govBaseScale = Math.Clamp(cfg.NetworkScale, 0.1, 1.0);
            _govGpuTarget = Math.Clamp(cfg.MfgGpuTargetUtil, 0.7, 0.98);
            _govAdaptiveNet = cfg.AdaptiveNetworkScale;
            WriteGovernorPayloadLocked();
        }
    }
    /// <summary>
    /// Callers must hold _governorGate, because it reads and writes the governor fields and
    /// _lastGovernorJson.
    /// </summary>
    void WriteGovernorPayloadLocked()
    {
        try
        {
            var payload = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["enabled"] = _govEnabled,
                ["display_hz"] = _govDisplayHz,
                ["reserve"] = _govReserve,
                ["multiplier"] = _govMultiplier,
                ["base_scale"] = _govBaseScale,
                ["gpu_target"] = _govGpuTarget,
                ["adaptive_net"] = _govAdaptiveNet,
            });
            // Skips the write when the content is unchanged, but rewrites it if the file was
            // deleted in the meantime.
            if (payload == _lastGovernorJson && File.Exists(GovernorPath)) return;
            Directory.CreateDirectory(ConfigService.RuntimeDataFolder);
            var tmp = GovernorPath + ".tmp";   // atomic: reader never sees a half-write
            File.WriteAllText(tmp, payload);
            // Up to five move attempts, 15 ms apart. The fifth IOException escapes to the outer
            // catch and is logged, leaving _lastGovernorJson unchanged so the next call tries
            // again.
            for (var tries = 0; ; tries++)
            {
                try { File.Move(tmp, GovernorPath, overwrite: true); break; }
                catch (IOException) when (tries < 4) { Thread.Sleep(15); }
            }
            // Recorded only after the move succeeds.
            _lastGovernorJson = payload;
        }
        catch (Exception ex) { Log?.Invoke("governor config: " + ex.Message); }
    }

    public void Dispose()
    {
        // Kills the whole process tree without a quit message, then releases the Process handle
        // and the semaphore.
        try { if (IsRunning) _process?.Kill(true); } catch { }
        _process?.Dispose();
        _writeLock.Dispose();
    }
}
