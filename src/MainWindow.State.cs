/*
 * Applies each state snapshot from the engine, a dictionary of JSON values, to the window.
 * Settings are copied into _cfg unless their key is locally locked. Controls and lists are
 * refreshed at throttled intervals, and a runtime status line is built. FlowPilot and the smart
 * frame cap get the latest fps, latency and GPU readings. UpdatePilot stores the pilot's suggested
 * action, which PilotAction_Click later carries out. UpdateProfiles rebuilds the profile list and
 * sets LiveFlowService.EngineHasPeace, which ApplyState reads when it decides whether to accept a
 * profile change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using LiveFlow.Models;
using LiveFlow.Services;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace LiveFlow;

public partial class MainWindow : Window
{
    private void ApplyState(Dictionary<string, JsonElement> state)
    {
        // The raw snapshot is kept before any step can throw. _updatingUi stays true for the whole
        // update and is reset in the finally block, even on an exception.
        _lastState = state;
        HideError();
        _updatingUi = true;
        try
        {
            // Only a JSON true or false updates the last confirmed "nr" value; a missing key or
            // any other value kind leaves the previous one in place.
            if (state.TryGetValue("nr", out var nrState) && (nrState.ValueKind == JsonValueKind.True || nrState.ValueKind == JsonValueKind.False))
                _lastConfirmedDlssState = nrState.GetBoolean();

            // Each setting takes the engine's value unless IsLocallyLocked reports that key, in
            // which case the local value wins. The current _cfg value is passed as the fallback
            // argument to B, I, D and S.
            if (!IsLocallyLocked("nr")) _cfg.Dlss5 = B("nr", _cfg.Dlss5);
            if (!IsLocallyLocked("upscaler")) _cfg.SuperResolution = B("upscaler", _cfg.SuperResolution);
            if (!IsLocallyLocked("vrr")) _cfg.Vrr = B("vrr", _cfg.Vrr);
            if (!IsLocallyLocked("low_latency")) _cfg.LowLatency = B("low_latency", _cfg.LowLatency);
            if (!IsLocallyLocked("flow_mfg")) _cfg.FlowMfg = B("flow_mfg", _cfg.FlowMfg);
            if (!IsLocallyLocked("flow_performance")) _cfg.FlowPerformance = B("flow_performance", _cfg.FlowPerformance);
            if (!IsLocallyLocked("flow_multiplier")) _cfg.FlowMultiplier = I("flow_multiplier", _cfg.FlowMultiplier);
            if (!IsLocallyLocked("passes")) _cfg.Passes = I("passes", _cfg.Passes);
            if (!IsLocallyLocked("work_scale")) _cfg.NetworkScale = D("work_scale", _cfg.NetworkScale);
            if (!IsLocallyLocked("frame_limit")) _cfg.FrameLimit = I("frame_limit", _cfg.FrameLimit);
            if (!IsLocallyLocked("sharpness")) _cfg.Sharpness = D("sharpness", _cfg.Sharpness);
            if (!IsLocallyLocked("halo")) _cfg.Denoiser = D("halo", _cfg.Denoiser);
            if (!IsLocallyLocked("edge_smooth")) _cfg.EdgeSmoothing = D("edge_smooth", _cfg.EdgeSmoothing);
            if (!IsLocallyLocked("style")) _cfg.Style = I("style", _cfg.Style);
            if (!IsLocallyLocked("brightness")) _cfg.Brightness = D("brightness", _cfg.Brightness);
            if (!IsLocallyLocked("contrast")) _cfg.Contrast = D("contrast", _cfg.Contrast);
            if (!IsLocallyLocked("saturation")) _cfg.Saturation = D("saturation", _cfg.Saturation);
            if (!IsLocallyLocked("warmth")) _cfg.Warmth = D("warmth", _cfg.Warmth);
            if (!IsLocallyLocked("split")) _cfg.Split = D("split", _cfg.Split);
            if (!IsLocallyLocked("motion_backend"))
            {
                var backend = S("motion_backend", _cfg.MotionBackend);
                // A blank or whitespace backend from the engine is ignored, so this path never
                // empties _cfg.MotionBackend.
                if (!string.IsNullOrWhiteSpace(backend)) _cfg.MotionBackend = backend;
            }

            var stateProfile = S("profile", _cfg.Profile);
            if (!IsLocallyLocked("profile") && !string.IsNullOrWhiteSpace(stateProfile))
            {
                // When the local profile is "Peace / Settings" and the engine does not list it, a
                // reported "Extreme / Overdrive" is not taken, so the local choice survives.
                // UpdateProfiles inserts "Peace / Settings" after "Extreme / Overdrive" in that
                // case.
                if (!(_cfg.Profile == "Peace / Settings" && !LiveFlowService.EngineHasPeace &&
                      stateProfile == "Extreme / Overdrive"))
                    _cfg.Profile = stateProfile;
            }
            // The nested "params" object is optional. Each field is applied only when it is
            // present, numeric and not locked.
            if (state.TryGetValue("params", out var p) && p.ValueKind == JsonValueKind.Object)
            {
                if (!IsLocallyLocked("intensity") && p.TryGetProperty("intensity", out var a) && a.TryGetDouble(out var av))
                    _cfg.Intensity = av;
                if (!IsLocallyLocked("local_tone") && p.TryGetProperty("local_tone", out var b) && b.TryGetDouble(out var bv))
                    _cfg.LocalTone = bv;
                if (!IsLocallyLocked("local_structure") && p.TryGetProperty("local_structure", out var c) && c.TryGetDouble(out var cv))
                    _cfg.LocalStructure = cv;
                if (!IsLocallyLocked("skin_structure") && p.TryGetProperty("skin_structure", out var d) && d.TryGetDouble(out var dv))
                    _cfg.SkinStructure = dv;
            }
            var now = DateTime.UtcNow;
            // Controls refresh at most every 80 ms, while _cfg is updated on every snapshot. With
            // snapshots every 30 ms, refreshes happen at 0, 90 and 180 ms, so about one snapshot
            // in three.
            if (now - _lastControlRefresh >= TimeSpan.FromMilliseconds(80))
            {
                _lastControlRefresh = now;
                SetAllSegments();
                // Multipliers 2 to 6 map to items 0 to 4. For example, 4 maps to index 2, and
                // anything below 2 maps to 0.
                C<ComboBox>("MultiplierBox").SelectedIndex = Math.Clamp(_cfg.FlowMultiplier - 2, 0, 4);
                // The slider value is clamped to 0 to 0.60, but the label shows the unclamped
                // reserve times 100. For example, 0.25 shows as "25%".
                C<Slider>("HeadroomReserveSlider").Value = Math.Clamp(_cfg.MfgGpuReserve, 0, 0.60);
                C<TextBlock>("HeadroomReserveValue").Text = $"{_cfg.MfgGpuReserve*100:0}%";
                C<Slider>("GpuTargetSlider").Value = Math.Clamp(_cfg.MfgGpuTargetUtil, 0.70, 0.98);
                C<TextBlock>("GpuTargetValue").Text = $"{_cfg.MfgGpuTargetUtil*100:0}%";
                SyncMotionCombo();
                // A slider named by _draggingSliderKey is skipped, so a snapshot does not move the
                // thumb the user is dragging.
                if (_draggingSliderKey != "passes") C<Slider>("PassesSlider").Value = _cfg.Passes;
                if (_draggingSliderKey != "frame_limit") C<Slider>("FrameLimitSlider").Value = _cfg.FrameLimit;
                if (_draggingSliderKey != "sharpness") C<Slider>("SharpnessSlider").Value = _cfg.Sharpness;
                if (_draggingSliderKey != "halo") C<Slider>("DenoiserSlider").Value = _cfg.Denoiser;
                if (_draggingSliderKey != "edge_smooth") C<Slider>("EdgeSlider").Value = _cfg.EdgeSmoothing;
                if (_draggingSliderKey != "work_scale") C<Slider>("NetworkSlider").Value = _cfg.NetworkScale;
                // Style is clamped to the three combo items, 0 to 2.
                C<ComboBox>("ModelBox").SelectedIndex = Math.Clamp(_cfg.Style, 0, 2);
                if (_draggingSliderKey != "intensity") C<Slider>("IntensitySlider").Value = _cfg.Intensity;
                if (_draggingSliderKey != "local_tone") C<Slider>("LocalToneSlider").Value = _cfg.LocalTone;
                if (_draggingSliderKey != "local_structure") C<Slider>("LocalStructureSlider").Value = _cfg.LocalStructure;
                if (_draggingSliderKey != "skin_structure") C<Slider>("SkinStructureSlider").Value = _cfg.SkinStructure;
                if (_draggingSliderKey != "brightness") C<Slider>("BrightnessSlider").Value = _cfg.Brightness;
                if (_draggingSliderKey != "contrast") C<Slider>("ContrastSlider").Value = _cfg.Contrast;
                if (_draggingSliderKey != "saturation") C<Slider>("SaturationSlider").Value = _cfg.Saturation;
                if (_draggingSliderKey != "warmth") C<Slider>("WarmthSlider").Value = _cfg.Warmth;
                if (_draggingSliderKey != "split") C<Slider>("SplitSlider").Value = _cfg.Split;
                UpdateLabels();
            }

            // These labels and the ready state are updated on every snapshot, outside the
            // throttle.
            C<TextBlock>("GpuText").Text = S("gpu_text", "GPU unknown");
            C<TextBlock>("WorkSizeText").Text = S("work_size", "—");
            SetReady(true, _cfg.Dlss5 ? "Ready" : "Ready · DLSS 5 Off");

            // The source list refreshes every 250 ms, and the profile and settings lists every
            // 1200 ms.
            if (now - _lastSourceRefresh >= TimeSpan.FromMilliseconds(250))
            {
                _lastSourceRefresh = now;
                UpdateSources(state, false);
            }
            if (now - _lastListRefresh >= TimeSpan.FromMilliseconds(1200))
            {
                _lastListRefresh = now;
                UpdateProfiles(state);
                UpdateSettingsLists(state);
            }

            // Both rates default to 0 when the snapshot lacks them.
            var live = D("live_fps", 0);
            var display = D("display_fps", 0);
            _lastLiveFps = live;
            _lastDisplayFps = display;
            _lastPerfLine = BuildPerfLine(state);
            var mult = I("running_multiplier", 0);
            var inferredMfg = false;
            // With MFG on but no running multiplier reported, the multiplier is inferred from
            // display/live when display is more than 1.45 times live. For example, live 40 and
            // display 118 gives 2.95, which rounds to 3 and is accepted. Rounded ratios outside 2
            // to 6 are dropped.
            if (_cfg.FlowMfg && mult <= 0 && live > 1 && display > live * 1.45)
            {
                var inferred = (int)Math.Round(display / live);
                if (inferred >= 2 && inferred <= 6) { mult = inferred; inferredMfg = true; }
            }
            if (_cfg.FlowMfg && mult >= 2 && live > 1)
            {
                // The overlay rate becomes live times mult, capped at the detected refresh rate
                // when that is at least 40 Hz. For example, 50 × 3 = 150 with 144 Hz shows 144.
                // Below 40 Hz the product is used uncapped.
                _lastDisplayFps = _detectedRefreshHz >= 40 ? Math.Min(live * mult, _detectedRefreshHz) : live * mult;
            }
            else if (!_cfg.FlowMfg && live > 1)
            {
                // With MFG on but mult below 2, _lastDisplayFps keeps the engine's display rate.
                _lastDisplayFps = live;
            }
            // The overlay multiplier is 0 unless MFG is on with mult of at least 2, and it is
            // capped at 6.
            _lastMult = _cfg.FlowMfg && mult >= 2 ? Math.Min(mult, 6) : 0;
            UpdateFpsOverlay();
            var latencyAvg = "—";
            if (state.TryGetValue("latency_ms", out var lat) && lat.ValueKind == JsonValueKind.Object && lat.TryGetProperty("avg", out var avg))
            {
                // The raw JSON text of "avg" is used as is, whatever its value kind.
                latencyAvg = avg.ToString() + " ms";
            }

            // Memory is sampled at most once per second, with integer division truncating to whole
            // MB. A failure is swallowed, so the previous figures remain.
            if (now - _lastMemorySample >= TimeSpan.FromSeconds(1))
            {
                _lastMemorySample = now;
                try
                {
                    using var proc = System.Diagnostics.Process.GetCurrentProcess();
                    _managerWorkingSetMb = proc.WorkingSet64 / (1024 * 1024);
                    _managerManagedMb = GC.GetTotalMemory(false) / (1024 * 1024);
                }
                catch { }
            }
            string headroom = "Headroom Off";
            // Without a governor object whose "enabled" is true, the text stays "Headroom Off". A
            // missing reserve, scale or GPU target falls back to the config. A missing gpu_util
            // becomes -1, which drops the GPU part. Other missing fields become 0.
            if (state.TryGetValue("mfg_governor", out var governor) && governor.ValueKind == JsonValueKind.Object)
            {
                var reserveEnabled = governor.TryGetProperty("enabled", out var enabledValue) && enabledValue.ValueKind == JsonValueKind.True;
                var target = governor.TryGetProperty("target_input_fps", out var targetValue) && targetValue.TryGetDouble(out var td) ? td : 0;
                var sleep = governor.TryGetProperty("sleep_ms", out var sleepValue) && sleepValue.TryGetDouble(out var sd) ? sd : 0;
                var reserve = governor.TryGetProperty("reserve", out var reserveValue) && reserveValue.TryGetDouble(out var rd) ? rd : _cfg.MfgGpuReserve;
                var networkScale = governor.TryGetProperty("adaptive_scale", out var scaleValue) && scaleValue.TryGetDouble(out var scaleD) ? scaleD : _cfg.NetworkScale;
                var workerBudget = governor.TryGetProperty("worker_budget_ms", out var budgetValue) && budgetValue.TryGetDouble(out var budgetD) ? budgetD : 0;
                var gpuUtil = governor.TryGetProperty("gpu_util", out var gpuUtilValue) && gpuUtilValue.TryGetDouble(out var gpuUtilD) ? gpuUtilD : -1;
                var gpuPressure = governor.TryGetProperty("gpu_pressure", out var gpuPressureValue) && gpuPressureValue.TryGetDouble(out var gpuPressureD) ? gpuPressureD : 0;
                var gpuOverTarget = governor.TryGetProperty("gpu_over_target", out var gpuOverValue) && gpuOverValue.TryGetDouble(out var gpuOverD) ? gpuOverD : 0;
                var gpuTarget = governor.TryGetProperty("gpu_target", out var gpuTargetValue) && gpuTargetValue.TryGetDouble(out var gpuTargetD) ? gpuTargetD : _cfg.MfgGpuTargetUtil;
                var effectiveMult = governor.TryGetProperty("effective_multiplier", out var effMultValue) && effMultValue.TryGetDouble(out var effMultD) ? effMultD : 0;
                var latencyPressure = governor.TryGetProperty("latency_pressure", out var latPressureValue) && latPressureValue.TryGetDouble(out var latPressureD) ? latPressureD : 0;
                var emergency = governor.TryGetProperty("emergency", out var emergencyValue) && emergencyValue.ValueKind == JsonValueKind.True;
                var emergencyCap = governor.TryGetProperty("emergency_target_cap", out var emergencyCapValue) && emergencyCapValue.TryGetDouble(out var emergencyCapD) ? emergencyCapD : 0;
                // gpu_util is printed as is, while the target is scaled by 100. For example, 87
                // and 0.9 give "GPU 87%/90%". The over-target part appears only above 0.005, so
                // 0.004 is hidden and 0.02 shows "Over +2%".
                var gpuPart = gpuUtil < 0 ? "" : $" · GPU {gpuUtil:0}%/{gpuTarget*100:0}% · Pressure {gpuPressure*100:0}%" + (gpuOverTarget > 0.005 ? $" · Over +{gpuOverTarget*100:0}%" : "");
                var effPart = effectiveMult > 0.1 ? $" · Eff x{effectiveMult:0.00}" : "";
                var latPart = latencyPressure > 0.01 ? $" · LatPress {latencyPressure*100:0}%" : "";
                var emergencyPart = emergency ? " · EMERGENCY" + (emergencyCap > 0.1 ? $" cap {emergencyCap:0} fps" : "") : "";
                headroom = reserveEnabled ? $"Competitive {reserve*100:0}% · Target {target:0} fps · Net {networkScale*100:0}% · Budget {workerBudget:0.0} ms · Idle {sleep:0.0} ms{gpuPart}{effPart}{latPart}{emergencyPart}" : "Headroom Off";
            }
            // A "~" marks a multiplier that was inferred from the fps ratio rather than reported.
            var mfgMode = !_cfg.FlowMfg ? "MFG Off" : $"MFG x{mult}{(inferredMfg ? "~" : "")}";
            var runtimeStatus = C<TextBlock>("RuntimeStatusText");
            runtimeStatus.Text = $"Input {live:0.0} fps   ·   Display {display:0.0} fps   ·   {mfgMode}   ·   {headroom}   ·   Latency {latencyAvg}   ·   {_lastPerfLine}   ·   Manager RAM {_managerWorkingSetMb} MB / GC {_managerManagedMb} MB   ·   Controller {_live.WorkingSetMb} MB   ·   UI {(_managerActive ? "active" : "game/background")} / Display {_detectedRefreshHz} Hz   ·   Screen {S("screen_size", "—")}   ·   Network {S("work_size", "—")}";
            // _mfgOnAt resets whenever FlowMfg changes in either direction, so the "seconds since
            // MFG on" inputs count from the last toggle.
            if (_cfg.FlowMfg != _prevMfg)
            {
                _prevMfg = _cfg.FlowMfg;
                _mfgOnAt = now;
            }
            // GPU use and latency are read again as numbers for the automatic logic. They are -1
            // and 0 when absent.
            double gpuUtilForAuto = -1;
            if (state.TryGetValue("mfg_governor", out var govForAuto) && govForAuto.ValueKind == JsonValueKind.Object &&
                govForAuto.TryGetProperty("gpu_util", out var gUtilEl) && gUtilEl.TryGetDouble(out var gUtilD))
                gpuUtilForAuto = gUtilD;
            double latencyAvgForAuto = 0;
            if (state.TryGetValue("latency_ms", out var latForAuto) && latForAuto.ValueKind == JsonValueKind.Object &&
                latForAuto.TryGetProperty("avg", out var latAvgEl) && latAvgEl.TryGetDouble(out var latAvgD))
                latencyAvgForAuto = latAvgD;
            var pilotInput = new PilotInput(
                Running: _live.IsRunning,
                Mfg: _cfg.FlowMfg,
                Multiplier: _cfg.FlowMultiplier,
                Passes: _cfg.Passes,
                LowLatency: _cfg.LowLatency,
                LatencyMs: latencyAvgForAuto,
                InputFps: live,
                DisplayFps: display,
                GpuUtil: gpuUtilForAuto,
                SecondsSinceMfgOn: (now - _mfgOnAt).TotalSeconds,
                RefreshHz: _detectedRefreshHz,
                AutoCap: _smartCap.AppliedCap,
                SourceIsDisplay: CurrentSourceOption() is { Kind: "monitor" });
            UpdatePilot(FlowPilot.Evaluate(pilotInput));

            // The smart cap steps only with Auto frame cap on and no MFG-off pending. Its warm-up
            // time is the shorter of time since the MFG toggle and time since runtime start, so a
            // restart counts as fresh. A null result leaves the limit unchanged.
            if (_cfg.AutoFrameCap && !_mfgOffPending)
            {
                _smartCap.RefreshHz = _detectedRefreshHz;
                var capInput = new CapInput(
                    Running: _live.IsRunning,
                    Mfg: _cfg.FlowMfg,
                    Multiplier: _cfg.FlowMultiplier,
                    InputFps: live,
                    LatencyMs: latencyAvgForAuto,
                    SecondsSinceMfgOn: Math.Min((now - _mfgOnAt).TotalSeconds, (now - _runtimeUpAt).TotalSeconds),
                    CurrentCap: _cfg.FrameLimit,
                    NetworkOn: _cfg.Dlss5);
                var target = _smartCap.Step(now, capInput);
                if (target is int t) SetFrameLimit(t);
            }

            // If Auto has a limit in place but the engine reports a different one, send it again.
            var engineLimit = I("frame_limit", -1);
            // Every condition must hold on each snapshot. A mismatch must persist 2.5 s before the
            // first resend, then resends repeat at 2.5 s intervals, up to 3 in total. For example,
            // a mismatch first seen at 0 s is resent at 2.5, 5 and 7.5 s, then no more.
            if (_live.IsRunning && _cfg.FlowMfg && _cfg.AutoFrameCap && !_cfg.FpsMode && !_mfgOffPending &&
                _smartCap.AppliedCap > 0 && _cfg.FrameLimit == _smartCap.AppliedCap &&
                engineLimit >= 0 && engineLimit != _cfg.FrameLimit &&
                (now - _mfgOnAt).TotalSeconds > 2.5 && (now - _runtimeUpAt).TotalSeconds > 2.5)
            {
                if (_limitMismatchSince == default)
                {
                    _limitMismatchSince = now;
                }
                else if ((now - _limitMismatchSince).TotalSeconds >= 2.5 && _limitFixes < 3)
                {
                    var fix = _cfg.FrameLimit;
                    _limitFixes++;
                    _limitMismatchSince = now;
                    AppendStatus($"Frame limit: engine reports {engineLimit}, Auto wants {fix} - sending it again ({_limitFixes}/3).");
                    _live.ManagerLog($"limit watchdog: engine reports {engineLimit}, Auto wants {fix} - sending it again ({_limitFixes}/3)");
                    // The send runs on the thread pool and is not awaited, so the UI update does
                    // not wait for the engine.
                    _ = Task.Run(async () => await _live.SetAsync("frame_limit", fix));
                }
            }
            else
            {
                // Any snapshot that fails the conditions clears the timer. The retry counter
                // resets only once the engine's limit matches the config, so a brief drop in
                // conditions grants no new retries.
                _limitMismatchSince = default;
                if (engineLimit == _cfg.FrameLimit) _limitFixes = 0;
            }

            // The fps cap step runs on every snapshot, after the Auto cap logic above.
            FpsCapStep(now, live);

            var error = S("error", "");
            // HideError at the start clears older errors, so an error stays visible only while the
            // engine keeps reporting it.
            if (!string.IsNullOrWhiteSpace(error)) ShowError(error);
        }
        finally
        {
            _updatingUi = false;
        }
    }

    private void UpdatePilot(PilotReport r)
    {
        // Unknown levels fall back to the grey colour.
        var color = r.Level switch
        {
            PilotLevel.Good => "#34D399",
            PilotLevel.Calibrating => "#60A5FA",
            PilotLevel.Warn => "#F59E0B",
            PilotLevel.Bad => "#F87171",
            _ => "#64748B"
        };
        // The brush is rebuilt and the texts are assigned only when they differ from what is
        // already shown.
        if (color != _pilotColor)
        {
            _pilotColor = color;
            C<Avalonia.Controls.Shapes.Ellipse>("PilotDot").Fill = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(color));
        }
        var t = C<TextBlock>("PilotTitle");
        if (t.Text != r.Title) t.Text = r.Title;
        var d = C<TextBlock>("PilotDetail");
        if (d.Text != r.Detail) d.Text = r.Detail;

        var btn = C<Button>("PilotActionButton");
        // The action and value are stored on every report, so a click always acts on the latest
        // one.
        _pilotAction = r.Action;
        _pilotValue = r.ActionValue;
        var has = r.Action != PilotAction.None;
        // The button is hidden through opacity and hit testing rather than visibility, so it keeps
        // its layout space.
        btn.Opacity = has ? 1 : 0;
        btn.IsHitTestVisible = has;
        if (has && !Equals(btn.Content, r.ActionLabel)) btn.Content = r.ActionLabel;
    }

    private async void PilotAction_Click(object? s, RoutedEventArgs e)
    {
        // This async void handler acts on whatever action the most recent UpdatePilot stored.
        switch (_pilotAction)
        {
            case PilotAction.EnableLowLatency:
                await SetToggleAsync("low_latency", true, v => _cfg.LowLatency = v, "LatencyOff", "LatencyOn");
                break;
            case PilotAction.LimitPasses:
                // The suggested pass count is clamped to 1 to 6, so a value of 8 becomes 6.
                _cfg.Passes = Math.Clamp(_pilotValue, 1, 6);
                // The slider and label are set with _updatingUi raised, the same guard ApplyState
                // uses for code-driven changes.
                _updatingUi = true;
                try
                {
                    C<Slider>("PassesSlider").Value = _cfg.Passes;
                    C<TextBlock>("PassesLabel").Text = $"Multi-pass  {_cfg.Passes}×";
                }
                finally { _updatingUi = false; }
                MarkLocalWrite("passes", 1400);
                ConfigService.Save(_cfg);
                // The config is saved first. The engine gets the value only while it is running.
                if (_live.IsRunning) await _live.SetAsync("passes", _cfg.Passes);
                break;
            case PilotAction.LowerMultiplier:
            case PilotAction.SuggestMultiplier:
                SetMultiplierFromCode(_pilotValue);
                break;
        }
    }

    private void UpdateProfiles(Dictionary<string, JsonElement> state)
    {
        // A missing or non-array "profiles" value leaves the list untouched.
        if (!state.TryGetValue("profiles", out var profiles) || profiles.ValueKind != JsonValueKind.Array) return;
        var values = profiles.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        // If no usable entries remain after dropping non-strings and blanks, the combo and
        // EngineHasPeace stay as they were.
        if (values.Count == 0) return;
        LiveFlowService.EngineHasPeace = values.Contains("Peace / Settings");
        if (!LiveFlowService.EngineHasPeace)
        {
            var i = values.IndexOf("Extreme / Overdrive");
            // When the engine lacks "Peace / Settings", it is inserted after "Extreme /
            // Overdrive", or at the end if that is absent. For example, ["A", "Extreme /
            // Overdrive", "B"] gets it at index 2.
            values.Insert(i >= 0 ? i + 1 : values.Count, "Peace / Settings");
        }
        var box = C<ComboBox>("ProfileBox");
        // The items are not replaced while the dropdown is open. The next refresh, 1200 ms later,
        // tries again.
        if (box.IsDropDownOpen) return;
        // If the current profile is not in the list, the first entry is selected.
        SetStringItems(box, values, values.Contains(_cfg.Profile) ? _cfg.Profile : values[0]);
    }
}
