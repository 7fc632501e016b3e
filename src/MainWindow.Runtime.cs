/*
 * Runtime half of the main window: it copies the saved config into the controls, starts and
 * restarts the Live Flow engine through _live, and brings engine state packets onto the UI thread.
 * Packets reach OnRuntimeState on any thread. Only the newest one is kept under _stateGate, and
 * DrainRuntimeState hands it to ApplyState on the UI thread. Window_Opened starts hotkeys, the
 * overlay and the hang watchdog, finds the mod files and then calls StartRuntimeAsync, which picks
 * the NVIDIA or Radeon engine, starts from a cloned config and then re-syncs the controls. While
 * _updatingUi is set, control handlers skip their config writes, and QueueConfigSave debounces
 * saves.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System;
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using LiveFlow.Models;
using LiveFlow.Services;

namespace LiveFlow
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rounds the slider value and clamps it to 30..100 before using it as window opacity, so
        /// 87.6 gives 88 and Opacity 0.88. The label update and the config write wait until the
        /// window is loaded.
        /// </summary>
        private void Glass_Changed(object sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            var slider = sender as Slider;
            if (slider == null)
                return;
            var value = (int)Math.Clamp(Math.Round(slider.Value), 30, 100);
            Opacity = value / 100.0;
            if (!IsLoaded)
                return;
            C<TextBlock>("GlassLabel").Text = $"Glass {value}%";
            // Programmatic sets from InitializeControlsFromConfig raise this handler too, and this
            // early return keeps them from writing back and saving.
            if (_updatingUi)
                return;
            _cfg.GlassPercent = value;
            QueueConfigSave();
        }
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// Looks up a control by name. Nothing is cached, so every call searches the name scope
        /// again.
        /// </summary>
        private T C<T>(string name) where T : Control => this.FindControl<T>(name);

        /// <summary>
        /// Pushes _cfg into every control while _updatingUi is set, so the change handlers neither
        /// write back nor queue saves. The finally block clears the flag even if a lookup throws
        /// partway.
        /// </summary>
        private void InitializeControlsFromConfig()
        {
            _updatingUi = true;
            try
            {
                C<Slider>("GlassSlider").Value = Math.Clamp(_cfg.GlassPercent, 30, 100);
                C<TextBlock>("GlassLabel").Text = $"Glass {Math.Clamp(_cfg.GlassPercent, 30, 100)}%";
                C<ComboBox>("MultiplierBox").ItemsSource = FlowMultipliers;
                // The multiplier index is FlowMultiplier minus 2, clamped to 0..4. So x2 selects
                // index 0, x6 selects 4, and anything outside that range snaps to the nearest end.
                C<ComboBox>("MultiplierBox").SelectedIndex = Math.Clamp(_cfg.FlowMultiplier - 2, 0, 4);
                C<Slider>("HeadroomReserveSlider").Value = Math.Clamp(_cfg.MfgGpuReserve, 0d, 0.6d);
                // The label shows the unclamped config value while the slider is clamped. A
                // reserve of 0.75 reads "75%" with the slider at 0.6.
                C<TextBlock>("HeadroomReserveValue").Text = $"{_cfg.MfgGpuReserve * 100.0:0}%";
                C<Slider>("GpuTargetSlider").Value = Math.Clamp(_cfg.MfgGpuTargetUtil, 0.70d, 0.98d);
                C<TextBlock>("GpuTargetValue").Text = $"{_cfg.MfgGpuTargetUtil * 100.0:0}%";
                // The slider the user is dragging, named by its engine key (for example "halo" for
                // the denoiser, "work_scale" for the network slider), is skipped so a resync does
                // not pull the thumb away mid-drag.
                if (_draggingSliderKey != "passes") C<Slider>("PassesSlider").Value = _cfg.Passes;
                if (_draggingSliderKey != "frame_limit") C<Slider>("FrameLimitSlider").Value = _cfg.FrameLimit;
                if (_draggingSliderKey != "sharpness") C<Slider>("SharpnessSlider").Value = _cfg.Sharpness;
                if (_draggingSliderKey != "halo") C<Slider>("DenoiserSlider").Value = _cfg.Denoiser;
                if (_draggingSliderKey != "edge_smooth") C<Slider>("EdgeSlider").Value = _cfg.EdgeSmoothing;
                if (_draggingSliderKey != "work_scale") C<Slider>("NetworkSlider").Value = _cfg.NetworkScale;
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
                C<TextBox>("RuntimePathBox").Text = _cfg.ModFilesPath;
                // Segments, labels and presets are refreshed while still inside the _updatingUi
                // guard.
                SyncMotionCombo();
                SetAllSegments();
                UpdateLabels();
                RefreshLocalPresets("default");
                C<TextBox>("PresetNameBox").Text = "default";
            }
            finally
            {
                _updatingUi = false;
            }
        }
        /// <summary>
        /// Calling this again is harmless: once a timer exists it returns at once, so only one
        /// watchdog ticks.
        /// </summary>
        private void StartHangWatch()
        {
            if (_hangWatch != null)
                return;
            _hangWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.0) };
            _hangWatch.Tick += async (_, __) =>
            {
                try
                {
                    if (!_live.IsRunning)
                        return;
                    // The reference time is the later of the last MFG command and the last DLSS
                    // command. MinValue means neither has happened yet.
                    var cmd = _lastMfgCommandAt > _lastDlssCommandAt ? _lastMfgCommandAt : _lastDlssCommandAt;
                    // _hangHandledFor makes sure each command time triggers at most one restart.
                    if (cmd == DateTime.MinValue || cmd == _hangHandledFor)
                        return;
                    var now = DateTime.UtcNow;
                    var sinceCmd = (now - cmd).TotalSeconds;
                    // The packet time is read with Interlocked because OnRuntimeState writes it
                    // from the engine's callback thread.
                    var sincePkt = (now - new DateTime(Interlocked.Read(ref _lastStatePacketTicks), DateTimeKind.Utc)).TotalSeconds;
                    // It acts only from 7 to 45 s after the switch, and only when no packet has
                    // arrived for at least 7 s. A switch 10 s ago with the last packet 8 s ago
                    // restarts; a switch 50 s ago is ignored.
                    if (sinceCmd < 7.0 || sinceCmd > 45.0 || sincePkt < 7.0)
                        return;
                    // This is recorded before awaiting the restart, so ticks that fire while the
                    // restart runs do not trigger it again.
                    _hangHandledFor = cmd;
                    AppendStatus($"The engine has been silent for {sincePkt:0} s after the last FLOW MFG / DLSS 5 switch - restarting the runtime.");
                    _live.ManagerLog($"hang watchdog: no runtime packet for {sincePkt:0} s, {sinceCmd:0} s after the last switch - restarting the runtime");
                    await StartRuntimeAsync();
                }
                catch (Exception ex)
                {
                    // The tick handler is an async lambda, so any failure is logged here instead
                    // of escaping the timer.
                    CrashLogger.Write("Hang watchdog", ex);
                }
            };
            _hangWatch.Start();
        }
        /// <summary>
        /// Records the arrival time for the watchdog and replaces any packet not yet drained, so
        /// only the newest survives. A drain is posted only when _stateDirty goes from 0 to 1, so a
        /// burst of packets causes one UI update.
        /// </summary>
        private void OnRuntimeState(Dictionary<string, JsonElement> state)
        {
            Interlocked.Exchange(ref _lastStatePacketTicks, DateTime.UtcNow.Ticks);
            lock (_stateGate)
                _pendingUiState = state;
            if (Interlocked.Exchange(ref _stateDirty, 1) == 0)
                Dispatcher.UIThread.Post(DrainRuntimeState, DispatcherPriority.Background);
        }
        /// <summary>
        /// Starts the refresh-rate worker with no source selected.
        /// </summary>
        private void StartUiFramePump()
        {
            UpdateOverlayCadence(null);
        }
        private void DrainRuntimeState()
        {
            // The dirty flag is cleared before the packet is taken, so a packet arriving during
            // ApplyState schedules a new drain instead of being dropped.
            Interlocked.Exchange(ref _stateDirty, 0);
            Dictionary<string, JsonElement> state;
            lock (_stateGate)
            {
                state = _pendingUiState;
                _pendingUiState = null;
            }
            // The state is null when an earlier drain already consumed the pending packet.
            if (state == null)
                return;
            try
            {
                ApplyState(state);
            }
            catch (Exception ex)
            {
                CrashLogger.Write("ApplyState", ex);
                // A failed apply marks the window not ready and shows the error, but the engine
                // keeps running and the next packet is drained normally.
                SetReady(false, "State error");
                ShowError("Live Flow state error: " + ex.Message);
                AppendStatus("STATE ERROR: " + ex);
            }
        }
        /// <summary>
        /// Stores the newest source, then makes sure a single background worker is running. The
        /// loop keeps re-reading until no newer source has arrived.
        /// </summary>
        private void UpdateOverlayCadence(SourceOption source)
        {
            _cadenceSource = source;
            _cadenceHasSource = true;
            if (Interlocked.Exchange(ref _cadenceBusy, 1) == 1) // already running -> it will see the new source
                return;
            Task.Run(() =>
            {
                try
                {
                    while (_cadenceHasSource)
                    {
                        var snapshot = _cadenceSource;
                        _cadenceHasSource = false;
                        var hz = DisplayRefreshService.GetRefreshRateForSource(snapshot);
                        // Rates below 24 Hz, such as 0 from a failed lookup, fall back to 60 Hz
                        // before going to the governor.
                        if (hz < 24)
                            hz = 60;
                        _detectedRefreshHz = hz;
                        _live.UpdateGovernor(_cfg, hz);
                    }
                }
                catch (Exception ex)
                {
                    CrashLogger.Write("UpdateOverlayCadence", ex);
                }
                finally
                {
                    Interlocked.Exchange(ref _cadenceBusy, 0);
                    // A source set after the loop's last check, while the flag was still held,
                    // found the worker busy; it is applied now.
                    if (_cadenceHasSource) UpdateOverlayCadence(_cadenceSource);
                }
            });
        }
        /// <summary>
        /// The combo box selection wins. Otherwise the saved raw id is matched, and the kind is
        /// compared only when a kind was saved. Any exception yields null.
        /// </summary>
        private SourceOption CurrentSourceOption()
        {
            try
            {
                if (C<ComboBox>("SourceBox").SelectedItem is SourceOption selected)
                    return selected;
                if (!string.IsNullOrWhiteSpace(_cfg.SourceRaw))
                    return _sources.FirstOrDefault(x => x.Raw == _cfg.SourceRaw && (string.IsNullOrWhiteSpace(_cfg.SourceKind) || x.Kind == _cfg.SourceKind));
            }
            catch { }
            return null;
        }
        /// <summary>
        /// With no source it shows grey placeholder text; otherwise it shows the source's display
        /// name in white. Failures are swallowed.
        /// </summary>
        private void UpdateSourceSelectionDisplay(SourceOption source = null)
        {
            try
            {
                if (source == null)
                    source = CurrentSourceOption();
                var text = C<TextBlock>("SourceSelectionText");
                if (source == null)
                {
                    text.Text = "Select a window or display";
                    text.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#94A3B8"));
                }
                else
                {
                    text.Text = source.Display;
                    text.Foreground = Avalonia.Media.Brushes.White;
                }
            }
            catch { }
        }
        /// <summary>
        /// Each call cancels the pending save and starts a new delay, so a slider drag that saves
        /// on every tick writes once, 350 ms after the last change. The save writes _cfg as it is
        /// then, not as it was when the call was made.
        /// </summary>
        private void QueueConfigSave(int delayMs = 350)
        {
            if (_configSaveDebounce != null)
            {
                try { _configSaveDebounce.Cancel(); _configSaveDebounce.Dispose(); }
                catch { }
            }
            var cts = new CancellationTokenSource();
            _configSaveDebounce = cts;
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(delayMs, cts.Token);
                    // Cancellation is checked again after the delay because a newer call may have
                    // cancelled just as the delay ended.
                    if (!cts.IsCancellationRequested)
                        ConfigService.Save(_cfg);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { CrashLogger.Write("QueueConfigSave", ex); }
            }, cts.Token);
        }
        /// <summary>
        /// This is an async void event handler, so the whole body is wrapped to turn startup
        /// failures into on-screen errors.
        /// </summary>
        private async void Window_Opened(object sender, EventArgs e)
        {
            try
            {
                _loaded = true;
                StartUiFramePump();
                // If hotkeys fail, the failure is logged and startup continues.
                try
                {
                    _globalHotkeys.Start();
                    AppendStatus("Global hotkeys active: Delete (overlay) / End (DLSS 5)" + (_cfg.MultiplierHotkeys ? " / Ctrl+Up / Ctrl+Down (FLOW MFG multiplier)" : ""));
                }
                catch (Exception hotkeyException)
                {
                    CrashLogger.Write("Global hotkeys", hotkeyException);
                    AppendStatus("Global hotkeys unavailable: " + hotkeyException.Message);
                }
                EnsureFpsOverlay();
                UpdateFpsOverlay();
                StartHangWatch();
                await Task.Delay(350);
                // A path that is found is stored in the config, the text box and on disk before
                // the engine starts, so later runs reuse it.
                var modFilesPath = RuntimeDetector.FindModFiles(_cfg.ModFilesPath);
                if (modFilesPath != null)
                {
                    _cfg.ModFilesPath = modFilesPath;
                    C<TextBox>("RuntimePathBox").Text = modFilesPath;
                    ConfigService.Save(_cfg);
                    await StartRuntimeAsync();
                }
                else
                {
                    SetReady(false, "files missing");
                    ShowError("The Live Flow runtime was not found. Put the 'files' folder into LiveFlow\\ next to the EXE, or choose it in Settings (Select files).");
                }
            }
            catch (Exception ex)
            {
                CrashLogger.Write("Window_Opened", ex);
                SetReady(false, "Startup error");
                ShowError("Startup error: " + ex.Message);
                AppendStatus(ex.ToString());
            }
        }
        /// <summary>
        /// Chooses the engine: an AMD-only machine, or a forced Radeon engine that is actually
        /// built, runs the Radeon engine. An AMD-only machine without that build stops here. An
        /// unknown GPU counts as not AMD.
        /// </summary>
        private async Task StartRuntimeAsync()
        {
            HideError();
            GpuInfo.Detect();
            // The Radeon engine counts as built only if its executable exists under ModFilesPath.
            // A null path is treated as empty.
            bool radeonBuilt = System.IO.File.Exists(System.IO.Path.Combine(_cfg.ModFilesPath ?? "", "native", "radeon", "liveflow_radeon.exe"));
            bool amdMachine = GpuInfo.Known && !GpuInfo.HasNvidia;        // AMD machine -> AMD
            // If an NVIDIA card is found, ForceAmdEngine is switched off and saved.
            if (GpuInfo.Known && GpuInfo.HasNvidia && _cfg.ForceAmdEngine)
            {
                _cfg.ForceAmdEngine = false; // NVIDIA wins over the forced Radeon engine
                ConfigService.Save(_cfg);
                AppendStatus("NVIDIA card found - ForceAmdEngine was switched off.");
            }
            // Forcing takes effect only when the Radeon build exists.
            bool forceAmd = _cfg.ForceAmdEngine && radeonBuilt;
            // Any running engine is stopped before refusing, so nothing is left running on
            // unsupported hardware.
            if (amdMachine && !radeonBuilt && !_cfg.ForceAmdEngine)
            {
                if (_live.IsRunning)
                    await _live.StopAsync();
                SetReady(false, "NVIDIA RTX required");
                ShowError("This PC has no NVIDIA RTX card (found: " + GpuInfo.Describe() + ") and the files have no Radeon engine (native\\radeon), so LiveFlow cannot start.");
                AppendStatus("No NVIDIA card found (" + GpuInfo.Describe() + ") and no native\\radeon engine - the runtime was not started.");
                return;
            }
            bool amdMode = amdMachine || forceAmd;
            if (_cfg.AmdMode != amdMode)
            {
                _cfg.AmdMode = amdMode;
                AppendStatus(forceAmd ? "ForceAmdEngine is on - starting the Radeon engine (" + GpuInfo.Describe() + ")." : amdMode ? "No NVIDIA card (" + GpuInfo.Describe() + ") - starting the Radeon engine." : "NVIDIA card found - using the NVIDIA engine.");
            }
            SetReady(false, "Starting…");
            try
            {
                if (_live.IsRunning)
                    await _live.StopAsync();
                // Every engine key is passed to MarkLocalWrite with 18000 ms before the restart.
                // Interactive toggles use 1400.
                foreach (var key in new[] { "nr", "upscaler", "vrr", "passes", "work_scale", "low_latency", "flow_mfg", "flow_multiplier", "flow_performance", "frame_limit", "sharpness", "halo", "edge_smooth", "profile", "style", "intensity", "local_tone", "local_structure", "skin_structure", "brightness", "contrast", "saturation", "warmth", "split", "motion_backend", "skip_static" })
                    MarkLocalWrite(key, 18000);
                // Turning MFG on forces low latency in _cfg before the clone, so the engine starts
                // with it on.
                if (_cfg.FlowMfg)
                    _cfg.LowLatency = true;
                int startCap = 0;
                // A start cap is computed only when MFG and Auto cap are both on and FPS mode is
                // off.
                if (_cfg.FlowMfg && _cfg.AutoFrameCap && !_cfg.FpsMode)
                    startCap = AutoStartCapNow();
                // The engine receives a JSON deep copy, so UI edits to _cfg during the await
                // cannot change what it was started with.
                var startupConfig = CloneConfig(_cfg);
                await _live.StartAsync(startupConfig);
                _runtimeUpAt = DateTime.UtcNow;
                if (startCap > 0)
                {
                    _live.ManagerLog($"start cap: Auto wants {startCap} fps (x{_cfg.FlowMultiplier}, {_detectedRefreshHz} Hz)");
                    // Two fire-and-forget checks, at 1.5 s and 4.5 s, compare the engine's
                    // reported frame_limit with the intended cap. They only log the result.
                    foreach (var delayMs in new[] { 1500, 4500 })
                    {
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await Task.Delay(delayMs);
                                var lastState = _lastState;
                                var reported = lastState != null && lastState.TryGetValue("frame_limit", out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var v) ? v : -1;
                                _live.ManagerLog($"start cap check: Auto wants {startCap}, engine reports {(reported >= 0 ? reported.ToString() : "unknown")}" + (reported == startCap ? " - OK" : ""));
                            }
                            catch (Exception ex) { CrashLogger.Write("Start cap log", ex); }
                        });
                    }
                }
                // FPS mode resets its cap-sampling state, and sampling starts 8 s after launch.
                if (_cfg.FpsMode)
                {
                    _fpsCapPending = true;
                    _fpsCapApplied = false;
                    _fpsCapSamples.Clear();
                    _fpsCapStart = default;
                    _fpsCapFrom = DateTime.UtcNow.AddSeconds(8.0);
                }
                // After the await, _cfg becomes the startup copy, but these four fields are taken
                // from the live config first, so changes made to them during startup are kept.
                var nextModFiles = _cfg.ModFilesPath ?? "";
                var nextSourceKind = _cfg.SourceKind;
                var nextSourceRaw = _cfg.SourceRaw;
                var nextGlassPercent = _cfg.GlassPercent;
                _cfg = startupConfig;
                _cfg.GlassPercent = nextGlassPercent;
                _cfg.ModFilesPath = nextModFiles;
                _cfg.SourceKind = nextSourceKind;
                _cfg.SourceRaw = nextSourceRaw;
                // The controls are re-synced to the adopted config before it is saved and marked
                // ready.
                InitializeControlsFromConfig();
                ConfigService.Save(_cfg);
                SetReady(true, "Ready");
                // The handover is not awaited.
                if (_cfg.FlowMfg)
                    HandOverToSourceAsync(MfgSettleMs, true);
            }
            catch (Exception ex)
            {
                SetReady(false, "Runtime error");
                ShowError(ex.Message);
                AppendStatus(ex.ToString());
            }
        }
        /// <summary>
        /// Deep copy through System.Text.Json: only what the serializer writes survives, and a null
        /// result falls back to a new default config.
        /// </summary>
        private static LiveFlowConfig CloneConfig(LiveFlowConfig source)
        {
            return JsonSerializer.Deserialize<LiveFlowConfig>(JsonSerializer.Serialize(source)) ?? new LiveFlowConfig();
        }
        /// <summary>
        /// The dot and text are shown only while not ready. The green fill set for ready is
        /// therefore hidden.
        /// </summary>
        private void SetReady(bool ready, string text)
        {
            C<TextBlock>("StatusText").Text = text;
            C<Ellipse>("StatusDot").Fill = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(ready ? "#34D399" : "#64748B"));
            C<Ellipse>("StatusDot").IsVisible = !ready;
            C<TextBlock>("StatusText").IsVisible = !ready;
        }
        private void ShowError(string text)
        {
            var block = C<TextBlock>("ErrorText");
            // The error stays visible until HideError, which StartRuntimeAsync calls first.
            if (block.Text != text)
                block.Text = text; // avoid re-dirtying every state frame
            if (!block.IsVisible)
                block.IsVisible = true;
        }
        private void HideError()
        {
            var block = C<TextBlock>("ErrorText");
            if (block.IsVisible)
                block.IsVisible = false;
        }
        private void AppendStatus(string text)
        {
            // Keeps only the last 420 characters, so a 500-character exception shows characters 80
            // to 499: its tail.
            C<TextBlock>("RuntimeStatusText").Text = text.Length > 420 ? text.Substring(text.Length - 420) : text;
        }
        /// <summary>
        /// Exactly one button of the pair carries the "active" class.
        /// </summary>
        private void SetActive(string offName, string onName, bool enabled)
        {
            var off = C<Button>(offName);
            var on = C<Button>(onName);
            off.Classes.Set("active", !enabled);
            on.Classes.Set("active", enabled);
        }
        private void UpdateLabels()
        {
            // The pass count is clamped to 1..6 for display even if the config holds a value
            // outside that range.
            C<TextBlock>("PassesLabel").Text = $"Multi-pass  {Math.Clamp(_cfg.Passes, 1, 6)}×";
            var autoCap = C<Button>("AutoCapBtn");
            autoCap.Classes.Set("active", _cfg.AutoFrameCap);
            autoCap.Content = _cfg.AutoFrameCap ? "Auto" : "Off";
            // The "Auto" wording needs both Auto cap and MFG. Otherwise a limit of 0.5 or less
            // reads "Off", and 144 reads "144 FPS".
            C<TextBlock>("FrameLimitLabel").Text = _cfg.AutoFrameCap && _cfg.FlowMfg
                ? (_cfg.FrameLimit > 0 ? $"Frame limit  Auto · {_cfg.FrameLimit} FPS" : "Frame limit  Auto")
                : (_cfg.FrameLimit <= 0.5 ? "Frame limit  Off" : $"Frame limit  {Math.Max(1, _cfg.FrameLimit)} FPS");
            C<TextBlock>("SharpnessLabel").Text = $"Sharpness  {(int)Math.Round(_cfg.Sharpness * 100.0)}%";
            C<TextBlock>("DenoiserLabel").Text = $"Denoiser  {(int)Math.Round(_cfg.Denoiser * 100.0)}%";
            C<TextBlock>("EdgeLabel").Text = $"Edge smoothing  {(int)Math.Round(_cfg.EdgeSmoothing * 100.0)}%";
            C<TextBlock>("IntensityValue").Text = _cfg.Intensity.ToString("0.00");
            C<TextBlock>("LocalToneValue").Text = _cfg.LocalTone.ToString("0.00");
            C<TextBlock>("LocalStructureValue").Text = _cfg.LocalStructure.ToString("0.00");
            C<TextBlock>("SkinStructureValue").Text = _cfg.SkinStructure.ToString("0.00");
            C<TextBlock>("BrightnessLabel").Text = "Brightness  " + FormatSignedPercent(_cfg.Brightness);
            C<TextBlock>("ContrastLabel").Text = "Contrast  " + FormatSignedPercent(_cfg.Contrast);
            C<TextBlock>("SaturationLabel").Text = "Saturation  " + FormatSignedPercent(_cfg.Saturation);
            C<TextBlock>("WarmthLabel").Text = "Warmth  " + FormatSignedPercent(_cfg.Warmth);
            C<TextBlock>("SplitValue").Text = $"{(int)Math.Round(_cfg.Split * 100.0)}%";
        }
        /// <summary>
        /// Math.Round rounds halves to even: 0.125 gives 12.5, which rounds to 12 and shows "+12%".
        /// -0.3 shows "-30%", and 0 shows "0%" with no sign.
        /// </summary>
        private static string FormatSignedPercent(double value)
        {
            var percent = (int)Math.Round(value * 100.0);
            // positive values are explicit and negative values keep their minus sign.
            return percent > 0 ? $"+{percent}%" : $"{percent}%";
        }
        private void SetAllSegments()
        {
            SetActive("DlssOff", "DlssOn", _cfg.Dlss5);
            SetActive("LatencyOff", "LatencyOn", _cfg.LowLatency);
            SetActive("SrOff", "SrOn", _cfg.SuperResolution);
            SetActive("MfgOff", "MfgOn", _cfg.FlowMfg);
            SetActive("VrrOff", "VrrOn", _cfg.Vrr);
            // These are not off/on pairs, so they are set by hand. FpsOff is active only when
            // neither FPS mode is on.
            C<Button>("MfgQuality").Classes.Set("active", !_cfg.FlowPerformance);
            C<Button>("MfgPerformance").Classes.Set("active", _cfg.FlowPerformance);
            SetActive("HeadroomOff", "HeadroomAuto", _cfg.MfgHeadroomAuto);
            C<Button>("FpsOff").Classes.Set("active", !_cfg.FpsMode && !_cfg.FpsLite);
            C<Button>("FpsLite").Classes.Set("active", _cfg.FpsLite);
            C<Button>("FpsOn").Classes.Set("active", _cfg.FpsMode);
        }
        /// <summary>
        /// Updates the config and segment buttons first, saves, then tells the engine. Every
        /// flow_mfg command time is stamped for the hang watchdog.
        /// </summary>
        private async Task SetToggleAsync(string key, bool value, Action<bool> assign, string offName, string onName)
        {
            // Turning FLOW MFG off while Auto cap holds a cap: clear the cap first,
            // then tell the engine that MFG is off.
            if (key == "flow_mfg" && !value && _live.IsRunning && _cfg.AutoFrameCap && _smartCap.AppliedCap > 0)
            {
                // _mfgOffPending stays set for the whole clear-cap sequence. The finally block
                // clears it even if the engine call fails.
                _mfgOffPending = true;
                _smartCap.Reset();
                // The previous _updatingUi value is restored rather than simply cleared, in case
                // the flag was already set when this ran.
                var old = _updatingUi;
                _updatingUi = true;
                try
                {
                    _cfg.FrameLimit = 0;
                    C<Slider>("FrameLimitSlider").Value = 0;
                }
                finally { _updatingUi = old; }
                // The frame_limit key is marked with MarkLocalWrite before the engine is told to
                // clear the cap.
                MarkLocalWrite("frame_limit", 1400);
                UpdateLabels();
                try
                {
                    await _live.SetAsync("frame_limit", 0);
                    await Task.Delay(1300); // let the source cap settle before the engine hears MFG-off
                }
                catch (Exception ex) { CrashLogger.Write("MFG off: clear cap", ex); }
                finally { _mfgOffPending = false; }
            }
            assign(value);
            SetActive(offName, onName, value);
            MarkLocalWrite(key, 1400);
            ConfigService.Save(_cfg);
            if (key == "flow_mfg")
            {
                // When AutoHideGui is on and the source is a window, control is handed to that
                // window. Otherwise the GUI is kept in front if it is active. Neither call is
                // awaited.
                var src = _cfg.AutoHideGui ? CurrentSourceOption() : null;
                if (src != null && src.Kind == "window") { HandOverToSourceAsync(3000, value); }
                else if (IsActive) KeepGuiFrontAsync();
            }
            if (key == "flow_mfg")
                _lastMfgCommandAt = DateTime.UtcNow;
            // Turning MFG on with Auto cap and no limit applies the computed cap first, then waits
            // 700 ms before the engine hears MFG-on.
            if (key == "flow_mfg" && value && _live.IsRunning && _cfg.AutoFrameCap && _cfg.FrameLimit <= 0 && !_cfg.FpsMode)
            {
                var capNow = AutoStartCapNow();
                await _live.SetAsync("frame_limit", capNow);
                await Task.Delay(700);
            }
            if (_live.IsRunning)
                await _live.SetAsync(key, value);
            if (key == "flow_mfg") _lastMfgCommandAt = DateTime.UtcNow;
        }
        private async Task KeepGuiFrontAsync()
        {
            // Raises the GUI after 1.2, 2.5 and 4.0 s, then again MfgSettleMs later. A failed
            // raise is logged and the loop continues.
            foreach (var delayMs in new[] { 1200, 1300, 1500, MfgSettleMs })
            {
                await Task.Delay(delayMs);
                try { await Dispatcher.UIThread.InvokeAsync(RaiseGui); }
                catch (Exception ex) { CrashLogger.Write("KeepGuiFront", ex); }
            }
        }
        private void RaiseGui()
        {
            if (WindowState == WindowState.Minimized)
                return;
            // Nothing is done without a native window handle.
            var handle = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
            if (handle == IntPtr.Zero)
                return;
            var source = CurrentSourceOption();
            // A window source's raw id starts with a hex handle before the first ':', so
            // "1A2B:..." parses as 0x1A2B. If the raw id is not hex, the check fails and the GUI
            // is raised.
            if (source != null && source.Kind == "window"
                && long.TryParse(source.Raw.Split(':', 2)[0].Trim(), System.Globalization.NumberStyles.HexNumber, null, out var sourceHwnd)
                && GetForegroundWindow() == new IntPtr(sourceHwnd))
                return; // the borderless game is foreground: never raise OUR window over it
            // Topmost is set every time. A forced foreground happens only when the window is not
            // already active.
            Topmost = true;
            if (!IsActive)
                ForceForeground(handle);
        }
        /// <summary>
        /// Both buttons pass "UI" as the origin to SetDlssStateSafeAsync.
        /// </summary>
        private async void DlssOff_Click(object s, RoutedEventArgs e) => await SetDlssStateSafeAsync(false, "UI");
        private async void DlssOn_Click(object s, RoutedEventArgs e) => await SetDlssStateSafeAsync(true, "UI");
    }
}
