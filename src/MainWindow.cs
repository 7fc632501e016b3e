/*
 * Wires the settings window's controls to a live-processing runtime. Each handler updates the
 * shared config `_cfg`, saves it through ConfigService and, when `_live` is running, sends the
 * changed key. QueueSet debounces sends per key and calls MarkLocalWrite, so IsLocallyLocked
 * reports that key as locked for a set time. Presets and per-game presets go through
 * ApplyConfigAsync, which keeps session-local fields, locks every pushed key and then applies the
 * whole config. Window-source values carry a hex window handle before the first colon, which is
 * parsed to restore, focus or identify the target process; two dispatcher timers keep the window
 * on top during restore and merge held multiplier hotkeys into one change.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace LiveFlow;

public partial class MainWindow : Window
{
// GUI watchdog: while the window is being restored the shell briefly shows
// it above a borderless game, then another window reclaims the top. Re-assert
// topmost briefly a few times so the settings panel stays visible on screen.
private void StartGuiRecovery()
{
    // Each call resets the budget to 40 ticks, about four seconds at the 100 ms interval. A call
    // while the timer is already running extends it rather than starting a second one.
    _guiRecoveryTicks = 40;
    // The timer and its handler are built once and reused; later calls only reset the count and
    // start the timer if it has stopped.
    if (_guiRecovery == null)
    {
        _guiRecovery = new Avalonia.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(100),
        };
        _guiRecovery.Tick += (_, _) =>
        {
            try
            {
                // With no platform handle yet, a minimised window or a hidden one, the tick does
                // nothing but still counts down.
                var hwnd = this.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
                if (hwnd != IntPtr.Zero && !IsIconic(hwnd) && IsVisible)
                {
                    Topmost = true;
                    // Passing -1 as the insert-after handle is HWND_TOPMOST in the Win32 API, so
                    // this re-raises the window within the topmost band. The flags keep it from
                    // being moved, resized or activated, and it runs only when another window sits
                    // above.
                    if (ForeignWindowAbove(hwnd))
                    {
                        SetWindowPos(hwnd, new IntPtr(-1), 0, 0, 0, 0,
                            SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
                    }
                    // Other apps (a launcher like MS Store/EA) can re-steal focus
                    // a moment after the GUI appears. Reclaim it at two spaced
                    // moments only — never continuously, which fights the user
                    // while the game/launcher window is in front.
                    if ((_guiRecoveryTicks == 28 || _guiRecoveryTicks == 35) &&
                        !IsActive && GetForegroundWindow() != hwnd)
                    {
                        // The first tick sees 40, so 35 falls on the sixth tick (about 0.6 s) and
                        // 28 on the thirteenth (about 1.3 s). Focus is forced only if this window
                        // is still not active then.
                        ForceForeground(hwnd);
                    }
                    // The FPS overlay and the toast are re-raised on the same ticks, so they stay
                    // above the game along with this window.
                    if (_fpsOverlay is { IsVisible: true })
                    {
                        _fpsOverlay.EnsureVisibleAboveGame();
                    }
                    _dlssToast?.EnsureOnTop();
                }
            }
            catch
            {
            }
            // The decrement sits outside the try, so a tick that throws still counts, and the
            // timer stops itself after 40 ticks.
            if (--_guiRecoveryTicks <= 0)
            {
                _guiRecovery?.Stop();
            }
        };
    }
    if (!_guiRecovery.IsEnabled)
    {
        _guiRecovery.Start();
    }
}

/// <summary>
/// A key is locked only while its recorded UTC expiry lies in the future; a key never marked is
/// unlocked.
/// </summary>
private bool IsLocallyLocked(string key) =>
    _localWriteUntil.TryGetValue(key, out var until) && until > DateTime.UtcNow;

private void QueueSet(string key, object value, int delayMs = 45)
{
    // 45 serves as the default marker: a call that passes no delay, or passes 45, gets 450 ms with
    // FlowMfg on or 200 ms otherwise. "split" keeps 45 ms, and callers passing 0 or 120 keep their
    // own value.
    if (delayMs == 45 && key != "split") delayMs = _cfg.FlowMfg ? 450 : 200;
    // The key is locked for 1400 ms from now, which covers the debounce wait plus the send.
    MarkLocalWrite(key, 1400);
    // Per-key debounce: a newer value cancels the older one's pending send. For example, three
    // calls 50 ms apart with a 200 ms delay send only the third, 200 ms after it arrives.
    if (_setDebounce.Remove(key, out var previous))
    {
        previous.Cancel();
        previous.Dispose();
    }
    var cts = new CancellationTokenSource();
    _setDebounce[key] = cts;
    // The send runs on the thread pool and is not awaited. Cancellation is swallowed, and any
    // other failure goes to the crash log under the key's name.
    _ = Task.Run(async () =>
    {
        try
        {
            await Task.Delay(delayMs, cts.Token);
            // The check repeats after the wait, and nothing is sent if the runtime stopped in the
            // meantime.
            if (!cts.IsCancellationRequested && _live.IsRunning)
                await _live.SetAsync(key, value);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            LiveFlow.Services.CrashLogger.Write("QueueSet " + key, ex);
        }
    }, cts.Token);
}

/// <summary>
/// Maps slider control names to runtime keys. An unlisted slider gives null and is ignored by the
/// pointer handlers.
/// </summary>
private string? SliderKey(Slider slider) => slider.Name switch
{
    "PassesSlider" => "passes",
    "FrameLimitSlider" => "frame_limit",
    "SharpnessSlider" => "sharpness",
    "DenoiserSlider" => "halo",
    "EdgeSlider" => "edge_smooth",
    "NetworkSlider" => "work_scale",
    "IntensitySlider" => "intensity",
    "LocalToneSlider" => "local_tone",
    "LocalStructureSlider" => "local_structure",
    "SkinStructureSlider" => "skin_structure",
    "BrightnessSlider" => "brightness",
    "ContrastSlider" => "contrast",
    "SaturationSlider" => "saturation",
    "WarmthSlider" => "warmth",
    "SplitSlider" => "split",
    _ => null,
};

private void Slider_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
{
    if (sender is not Slider { } slider) return;
    // The key stays locked for 5 s from the press, so the lock outlasts a long drag. The drag
    // marker also stops SetNetworkScale from moving that slider.
    _draggingSliderKey = SliderKey(slider);
    if (_draggingSliderKey != null) MarkLocalWrite(_draggingSliderKey, 5000);
}

private void Slider_PointerReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
{
    if (sender is not Slider { } slider) return;
    var key = SliderKey(slider);
    // Release replaces the drag lock with a 1600 ms one counted from now and clears the drag
    // marker.
    if (key != null) MarkLocalWrite(key, 1600);
    _draggingSliderKey = null;
    if (key == "frame_limit" && _live.IsRunning)
    {
        var value = (int)Math.Round(slider.Value);
        // The frame limit is sent only on release, not during the drag. A rounded value outside
        // 20–480 is sent as 0, so 15 becomes 0, 144 stays 144, and 19.6 rounds to 20 and passes.
        QueueSet("frame_limit", value is >= 20 and <= 480 ? value : 0, 120);
    }
}

/// <summary>
/// The three buttons set fixed work scales of 0.35, 0.55 and 0.75 through one path.
/// </summary>
private void NetworkFast_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e) => SetNetworkScale(0.35);
private void NetworkBalanced_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e) => SetNetworkScale(0.55);
private void NetworkQuality_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e) => SetNetworkScale(0.75);

private void SetNetworkScale(double v)
{
    _cfg.NetworkScale = RoundPercent(v);
    // The slider is left alone while the user is dragging it, so the button does not fight the
    // pointer.
    if (_draggingSliderKey != "work_scale")
        this.C<Slider>("NetworkSlider").Value = _cfg.NetworkScale;
    // A delay of 0 skips the default debounce, so the choice is sent at once.
    QueueSet("work_scale", _cfg.NetworkScale, 0);
    LiveFlow.Services.ConfigService.Save(_cfg);
}

private async void EffectCombo_Changed(object? sender, SelectionChangedEventArgs e)
{
    // _updatingUi blocks handlers while code itself sets controls, as ResetColors_Click does.
    // _loaded blocks them before the window has finished loading.
    if (_updatingUi || !_loaded) return;
    if (sender == this.C<ComboBox>("ProfileBox") && this.C<ComboBox>("ProfileBox").SelectedItem is string profile)
    {
        _cfg.Profile = profile;
        MarkLocalWrite("profile", 1400);
        // This profile also overwrites four tone values. They are locked longer (2200 ms) and the
        // controls are reloaded from config to show them.
        if (profile == "Peace / Settings")
        {
            _cfg.Intensity = 0.98;
            _cfg.LocalStructure = 1.0;
            _cfg.LocalTone = PeaceLocalTone;
            _cfg.SkinStructure = -0.25;
            foreach (var key in new[] { "intensity", "local_structure", "local_tone", "skin_structure" })
                MarkLocalWrite(key, 2200);
            InitializeControlsFromConfig();
        }
        LiveFlow.Services.ConfigService.Save(_cfg);
        // The config is saved even when the runtime is stopped; only the send is skipped. The
        // profile goes first, then the four values one after another.
        if (!_live.IsRunning) return;
        await _live.SetAsync("profile", LiveFlow.Services.LiveFlowService.EngineProfile(profile));
        if (profile == "Peace / Settings")
        {
            await _live.SetAsync("intensity", _cfg.Intensity);
            await _live.SetAsync("local_structure", _cfg.LocalStructure);
            await _live.SetAsync("local_tone", _cfg.LocalTone);
            await _live.SetAsync("skin_structure", _cfg.SkinStructure);
        }
    }
    else if (sender == this.C<ComboBox>("ModelBox"))
    {
        // The selected index is clamped to 0–2, so no selection (-1) is stored as style 0.
        _cfg.Style = Math.Clamp(this.C<ComboBox>("ModelBox").SelectedIndex, 0, 2);
        MarkLocalWrite("style", 1400);
        LiveFlow.Services.ConfigService.Save(_cfg);
        if (_live.IsRunning) await _live.SetAsync("style", _cfg.Style);
    }
}

private void ResetColors_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
{
    // The flag keeps the slider handlers quiet while the four sliders are zeroed. The config is
    // then set directly and each value is sent with no delay.
    _updatingUi = true;
    this.C<Slider>("BrightnessSlider").Value = 0;
    this.C<Slider>("ContrastSlider").Value = 0;
    this.C<Slider>("SaturationSlider").Value = 0;
    this.C<Slider>("WarmthSlider").Value = 0;
    _updatingUi = false;
    _cfg.Brightness = _cfg.Contrast = _cfg.Saturation = _cfg.Warmth = 0.0;
    UpdateLabels();
    QueueSet("brightness", 0.0, 0);
    QueueSet("contrast", 0.0, 0);
    QueueSet("saturation", 0.0, 0);
    QueueSet("warmth", 0.0, 0);
    LiveFlow.Services.ConfigService.Save(_cfg);
}

private void RefreshSource_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
{
    // A forced refresh needs a state already received; the hint text updates with the current
    // count either way.
    if (_lastState != null) UpdateSources(_lastState, force: true);
    this.C<TextBlock>("SourceHint").Text = $"{_sources.Count} sources · refreshed";
}

private async void ReconnectSource_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
{
    if (_live.IsRunning) await _live.ActionAsync("retry_source");
}

private async void Source_Changed(object? sender, SelectionChangedEventArgs e)
{
    // While the runtime is stopped, a new pick is neither saved nor sent.
    if (_updatingUi || !_loaded || !_live.IsRunning) return;
    if (this.C<ComboBox>("SourceBox").SelectedItem is not LiveFlow.Models.SourceOption source) return;
    _cfg.SourceKind = source.Kind;
    _cfg.SourceRaw = source.Raw;
    // These record the user's pick and when it was made.
    _pendingSource = source.Raw;
    _lastStickySourceApply = DateTime.UtcNow;
    LiveFlow.Services.ConfigService.Save(_cfg);
    UpdateOverlayCadence(source);
    UpdateSourceSelectionDisplay(source);
    this.C<TextBlock>("SourceHint").Text = $"Switching to {source.Display}… · {_detectedRefreshHz} Hz display";
    try
    {
        // Monitor sources are sent under "monitor" and every other kind under "window", each with
        // its raw value unchanged.
        await _live.SetAsync(source.Kind == "monitor" ? "monitor" : "window", source.Raw);
        UpdateGameUi();
        if (_cfg.GamePresets)
        {
            // GameKeyOf returns null for non-window sources, so only game windows load a preset.
            // It is applied 1.5 s after the switch, skipping unchanged keys, and the toast shows
            // at most 16 characters of the name.
            var gameExe = GameKeyOf(source);
            var gamePreset = gameExe == null ? null : LiveFlow.Services.ConfigService.LoadGame(gameExe);
            if (gamePreset != null)
            {
                await Task.Delay(1500);
                await ApplyConfigAsync(gamePreset, $"Game preset: {gameExe}", skipUnchanged: true);
                ShowToastText("GAME", gameExe!.Length > 16 ? gameExe[..16] : gameExe!, "#60A5FA");
            }
        }
    }
    catch (Exception ex)
    {
        LiveFlow.Services.CrashLogger.Write("Source_Changed", ex);
        ShowError("Source switch failed: " + ex.Message);
    }
}

/// <summary>After connect/restart, hop into the picked target window.
/// Only when auto-hide is on and, if given, the frame-generation state
/// still matches the expected one.</summary>
private async Task HandOverToSourceAsync(int delayMs, bool? expectMfg = null)
{
    if (!_cfg.AutoHideGui) return;
    var src = CurrentSourceOption();
    if (src == null || src.Kind != "window") return;
    // The raw value's part before the first colon is a hex handle, so "1A2B3C:..." gives 0x1A2B3C;
    // a prefix that does not parse ends the call silently.
    var hex = src.Raw.Split(':', 2)[0].Trim();
    if (!long.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var value)) return;
    var target = new IntPtr(value);
    try
    {
        await Task.Delay(delayMs);
        // After the delay, the checks rerun on the UI thread: the runtime must still be running,
        // the target must still be a window, and the MFG flag must match when one is expected.
        // Only then is this window minimised and the target restored and focused.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (!_live.IsRunning || !IsWindow(target)) return;
            if (expectMfg.HasValue && _cfg.FlowMfg != expectMfg.Value) return;
            WindowState = WindowState.Minimized;
            ShowWindow(target, SW_RESTORE);
            ForceForeground(target);
        });
    }
    catch (Exception ex)
    {
        LiveFlow.Services.CrashLogger.Write("HandOverToSource", ex);
    }
}

/// <summary>
/// The handle is parsed the same way as in HandOverToSourceAsync, but there is no auto-hide check
/// and no minimise, and focus uses plain SetForegroundWindow.
/// </summary>
private void GoToApp_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
{
    var src = CurrentSourceOption();
    if (src == null || src.Kind != "window") return;
    var hex = src.Raw.Split(':', 2)[0].Trim();
    if (!long.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var value)) return;
    var target = new IntPtr(value);
    ShowWindow(target, SW_RESTORE);
    SetForegroundWindow(target);
}

private async void Gpu_Changed(object? s, SelectionChangedEventArgs e)
{
    if (_updatingUi || !_loaded || !_live.IsRunning) return;
    // The GPU and monitor picks are sent straight to the runtime, without saving to config or a
    // local-write lock.
    if (this.C<ComboBox>("GpuBox").SelectedItem is string gpu) await _live.SetAsync("gpu", gpu);
}

private async void Monitor_Changed(object? s, SelectionChangedEventArgs e)
{
    if (_updatingUi || !_loaded || !_live.IsRunning) return;
    if (this.C<ComboBox>("MonitorBox").SelectedItem is string monitor) await _live.SetAsync("monitor", monitor);
}

private void SyncMotionCombo()
{
    var combo = this.C<ComboBox>("MotionBox");
    // Any backend other than "software" (compared case-insensitively), null included, selects the
    // "nvofa" item.
    var tag = string.Equals(_cfg.MotionBackend, "software", StringComparison.OrdinalIgnoreCase) ? "software" : "nvofa";
    foreach (var item in combo.Items.OfType<ComboBoxItem>())
    {
        if (item.Tag is string t && string.Equals(t, tag, StringComparison.OrdinalIgnoreCase))
        {
            // The selection is assigned only when it differs, so an already correct selection is
            // left untouched.
            if (!ReferenceEquals(combo.SelectedItem, item))
                combo.SelectedItem = item;
            return;
        }
    }
    // If no item carries a matching tag, the fallback is index 1 for software and 0 otherwise.
    combo.SelectedIndex = tag == "software" ? 1 : 0;
}

private async void Motion_Changed(object? s, SelectionChangedEventArgs e)
{
    if (_updatingUi || !_loaded || !_live.IsRunning) return;
    if (this.C<ComboBox>("MotionBox").SelectedItem is ComboBoxItem { Tag: string tag })
    {
        _cfg.MotionBackend = tag;
        MarkLocalWrite("motion_backend", 1400);
        LiveFlow.Services.ConfigService.Save(_cfg);
        await _live.SetAsync("motion_backend", tag);
    }
}

private void RefreshLocalPresets(string? select = null)
{
    var names = LiveFlow.Services.ConfigService.ListPresets();
    var box = this.C<ComboBox>("SavedPresetBox");
    box.ItemsSource = names;
    // Matching is case-insensitive, and the list's own spelling is the one selected.
    if (!string.IsNullOrWhiteSpace(select) && names.Contains(select, StringComparer.OrdinalIgnoreCase))
        box.SelectedItem = names.First(x => string.Equals(x, select, StringComparison.OrdinalIgnoreCase));
}

private void PresetSave_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
{
    var name = this.C<TextBox>("PresetNameBox").Text?.Trim();
    if (string.IsNullOrWhiteSpace(name)) return;
    try
    {
        // After saving, the list is reloaded with the new name selected.
        LiveFlow.Services.ConfigService.SavePreset(name, _cfg);
        RefreshLocalPresets(name);
        this.C<TextBlock>("RuntimeStatusText").Text = $"Preset saved: LiveFlow\\configs\\presets\\{name}.json";
    }
    catch (Exception ex)
    {
        ShowError("Preset save failed: " + ex.Message);
    }
}

private void PresetUpdate_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
{
    var selected = this.C<ComboBox>("SavedPresetBox").SelectedItem as string;
    var name = this.C<TextBox>("PresetNameBox").Text?.Trim();
    // A typed name wins over the selected one. If the two differ, the selected preset is deleted
    // before saving under the new name, which makes this a rename plus save; with neither, nothing
    // happens.
    var targetName = string.IsNullOrWhiteSpace(name) ? selected : name;
    if (string.IsNullOrWhiteSpace(targetName)) return;
    try
    {
        if (!string.IsNullOrWhiteSpace(selected) && !string.Equals(selected, targetName, StringComparison.OrdinalIgnoreCase))
            LiveFlow.Services.ConfigService.DeletePreset(selected);
        LiveFlow.Services.ConfigService.SavePreset(targetName, _cfg);
        RefreshLocalPresets(targetName);
        this.C<TextBlock>("RuntimeStatusText").Text = "Preset updated: " + targetName;
    }
    catch (Exception ex)
    {
        ShowError("Preset update failed: " + ex.Message);
    }
}

private async void PresetApply_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
{
    var name = this.C<ComboBox>("SavedPresetBox").SelectedItem as string;
    if (name == null) return;
    var preset = LiveFlow.Services.ConfigService.LoadPreset(name);
    // When LoadPreset returns null, nothing is applied.
    if (preset == null) return;
    await ApplyConfigAsync(preset, "Preset applied: " + name, skipUnchanged: false);
}

/// <summary>Swaps in a config, keeping the session-local fields, and pushes
/// it to the runtime. The pushed keys are locked briefly so stale values
/// aren't echoed back into the freshly loaded control state.</summary>
private async Task ApplyConfigAsync(LiveFlow.Models.LiveFlowConfig preset, string label, bool skipUnchanged)
{
    // These fields survive the swap: runtime path, source, glass level and the FPS-mode fields.
    // The preset object itself becomes _cfg from here on.
    var modFilesPath = _cfg.ModFilesPath;
    var sourceKind = _cfg.SourceKind;
    var sourceRaw = _cfg.SourceRaw;
    var glass = _cfg.GlassPercent;  // session-local, not part of presets
    var fpsModeLocal = _cfg.FpsMode;
    var fpsLite = _cfg.FpsLite;
    var prevAutoCap = _cfg.FpsPrevAutoCap;
    var prevDlss5 = _cfg.FpsPrevDlss5;
    var mfgWas = _cfg.FlowMfg;
    _cfg = preset;
    _cfg.GlassPercent = glass;
    _cfg.ModFilesPath = modFilesPath;
    _cfg.SourceKind = sourceKind;
    _cfg.SourceRaw = sourceRaw;
    _cfg.FpsMode = fpsModeLocal;
    _cfg.FpsLite = fpsLite;
    _cfg.FpsPrevAutoCap = prevAutoCap;
    _cfg.FpsPrevDlss5 = prevDlss5;
    _smartCap.Reset();
    InitializeControlsFromConfig();
    int capped = 0;
    // An automatic cap is taken only when the preset turns FlowMfg on from off, auto cap is
    // enabled, no frame limit is set and FPS mode is off. A result above 0 is a cap to send.
    if (_cfg.FlowMfg && !mfgWas && _cfg.AutoFrameCap && _cfg.FrameLimit <= 0 && !_cfg.FpsMode)
        capped = AutoStartCapNow();
    LiveFlow.Services.ConfigService.Save(_cfg);
    if (_live.IsRunning)
    {
        // All 26 keys the apply may touch are locked for 2200 ms before anything is sent.
        foreach (var lockedKey in new[] { "nr", "upscaler", "vrr", "passes", "work_scale", "low_latency",
                                          "flow_mfg", "flow_multiplier", "flow_performance", "frame_limit",
                                          "sharpness", "halo", "edge_smooth", "profile", "style", "intensity",
                                          "local_tone", "local_structure", "skin_structure",
                                          "brightness", "contrast", "saturation", "warmth", "split",
                                          "motion_backend", "skip_static" })
        {
            MarkLocalWrite(lockedKey, 2200);
        }
        // The cap goes out first and gets 700 ms before the full apply follows.
        if (capped > 0)
        {
            await _live.SetAsync("frame_limit", capped);
            await Task.Delay(700);
        }
        // skipUnchanged is true for game presets and false for saved presets.
        await _live.ApplyAsync(_cfg, skipUnchanged);
    }
    // The status label and log are updated whether or not the runtime is running.
    this.C<TextBlock>("RuntimeStatusText").Text = label;
    AppendStatus(label);
    UpdateGameUi();
}

/// <summary>Process name of the selected game window (cached).</summary>
private string? GameKeyOf(LiveFlow.Models.SourceOption? src)
{
    if (src == null || src.Kind != "window") return null;
    // The cache is keyed by the raw source value, so a repeated lookup returns the cached name, a
    // cached null included.
    if (src.Raw == _gameKeyRaw) return _gameKey;
    _gameKeyRaw = src.Raw;
    // The cache is cleared before the lookup, so a failed lookup leaves null cached for this raw
    // value.
    _gameKey = null;
    try
    {
        if (long.TryParse(src.Raw.Split(':', 2)[0].Trim(), System.Globalization.NumberStyles.HexNumber, null, out var value))
        {
            var hwnd = new IntPtr(value);
            GetWindowThreadProcessId(hwnd, out var pid);
            // A process id of 0 means no owning process was found; a process that has gone or
            // cannot be opened ends in the empty catch with null.
            if (pid != 0)
            {
                using var proc = System.Diagnostics.Process.GetProcessById((int)pid);
                _gameKey = proc.ProcessName;
            }
        }
    }
    catch
    {
    }
    return _gameKey;
}

private void UpdateGameUi()
{
    try
    {
        // Three states: no game window, a game with a saved preset, or a game without one. The
        // save and forget buttons follow them.
        var game = GameKeyOf(CurrentSourceOption());
        var exists = game != null && LiveFlow.Services.ConfigService.HasGame(game);
        this.C<TextBlock>("GameText").Text = game == null ? "Game preset: pick a game window as source"
            : exists ? $"Game preset: {game} · saved, loads when you pick this game"
            : $"Game preset: {game} · none yet";
        this.C<Button>("GameSaveBtn").IsEnabled = game != null;
        this.C<Button>("GameSaveBtn").Content = exists ? "Update" : "Save for game";
        this.C<Button>("GameForgetBtn").IsEnabled = exists;
    }
    catch
    {
    }
}

private void GameSave_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
{
    var game = GameKeyOf(CurrentSourceOption());
    if (game == null) return;
    // Saving is refused while either FPS mode flag is on.
    if (_cfg.FpsMode || _cfg.FpsLite)
    {
        this.C<TextBlock>("RuntimeStatusText").Text = "Switch FPS mode off before saving a game preset.";
        return;
    }
    try
    {
        LiveFlow.Services.ConfigService.SaveGame(game, _cfg);
        AppendStatus($"Game preset saved: LiveFlow\\configs\\games\\{game}.json");
        this.C<TextBlock>("RuntimeStatusText").Text = $"Game preset saved: {game}";
        ShowToastText("GAME", game.Length > 16 ? game[..16] : game, "#60A5FA");
    }
    catch (Exception ex)
    {
        ShowError("Game preset save failed: " + ex.Message);
    }
    // The preset display is refreshed even after a failed save.
    UpdateGameUi();
}

private void GameForget_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
{
    var game = GameKeyOf(CurrentSourceOption());
    if (game == null) return;
    LiveFlow.Services.ConfigService.DeleteGame(game);
    this.C<TextBlock>("RuntimeStatusText").Text = $"Game preset removed: {game}";
    UpdateGameUi();
}

/// <summary>Selects a frame-generation factor (×2–×6) in the multiplier box;
/// without Pro the factor is held at ×2.</summary>
private void SetMultiplierFromCode(int mult)
{
    // Without Pro the factor is cut to 2 before clamping. Index is factor minus 2, so ×2→0 and
    // ×6→4; 9 becomes 6 (index 4) and 1 becomes 2 (index 0).
    if (!LiveFlow.Services.LicenseService.IsPro) mult = Math.Min(mult, 2);
    var index = Math.Clamp(mult, 2, 6) - 2;
    var combo = this.C<ComboBox>("MultiplierBox");
    if (combo.SelectedIndex != index)
        combo.SelectedIndex = index;
}

/// <summary>Holding the hotkey walks the factor through every step instead of
/// jumping to the end (×2→×3→…→×6). The walk runs off a release timer;
/// key-repeat ticks keep extending it until the key comes up, then the
/// final value is applied once.</summary>
private void OnMultiplierKey(int delta)
{
    try
    {
        // While the timer runs, each step builds on the pending target rather than the config.
        // From ×2, three +1 repeats give ×3, ×4, ×5, applied 450 ms after the last.
        var next = Math.Clamp((_multKeyTimer is { IsEnabled: true } ? _multKeyTarget : _cfg.FlowMultiplier) + delta,
            2, 6);
        // Without Pro, a step above 2 only shows the toast and leaves the target unchanged.
        if (!LiveFlow.Services.LicenseService.IsPro && next > 2)
        {
            ShowToastText("FLOW MFG", "×2 · Pro for more", "#F59E0B");
            return;
        }
        _multKeyTarget = next;
        ShowToastText("FLOW MFG", "×" + next, "#4ADE80");
        // A step that lands back on the current factor with nothing pending starts no timer.
        if (next == _cfg.FlowMultiplier && _multKeyTimer is not { IsEnabled: true })
            return;
        if (_multKeyTimer == null)
        {
            _multKeyTimer = new Avalonia.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(450),
            };
            _multKeyTimer.Tick += (_, _) =>
            {
                // The timer fires once: it stops itself, then applies the final target through the
                // combo box.
                _multKeyTimer?.Stop();
                try { SetMultiplierFromCode(_multKeyTarget); }
                catch (Exception ex) { LiveFlow.Services.CrashLogger.Write("Multiplier key", ex); }
            };
        }
        // Stopping and restarting the timer begins the 450 ms wait again, so each repeat pushes
        // the apply back.
        _multKeyTimer.Stop();
        _multKeyTimer.Start();
    }
    catch (Exception ex)
    {
        LiveFlow.Services.CrashLogger.Write("OnMultiplierKey", ex);
    }
}

/// <summary>Compact toast with a text instead of an MFG number (FPS mode,
/// game-preset stamps).</summary>
private void ShowToastText(string title, string state, string colorHex)
{
    try
    {
        // Posted to the UI thread so any thread can call it. The toast window is created on first
        // use and reused after that.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _dlssToast ??= new DlssToastWindow();
            _dlssToast.FlashText(title, state, colorHex);
            KeepHudOnTop(4);
        });
    }
    catch
    {
    }
}

private void PresetDelete_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
{
    var name = this.C<ComboBox>("SavedPresetBox").SelectedItem as string;
    if (name == null) return;
    LiveFlow.Services.ConfigService.DeletePreset(name);
    // The list is reloaded with no selection.
    RefreshLocalPresets();
    this.C<TextBlock>("RuntimeStatusText").Text = "Preset deleted: " + name;
}

private async void SelectRuntime_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
{
    var folders = await StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
    {
        Title = "Select the LiveFlow files folder",
        AllowMultiple = false,
    });
    // A cancelled picker returns no folders and ends the call.
    if (folders.Count == 0) return;

    var chosen = folders[0].Path.LocalPath;
    // Accept the folder itself or one of its common child directories.
    var valid = LiveFlow.Services.RuntimeDetector.IsValid(chosen) ? chosen : null;
    if (valid == null)
    {
        // The child folders are tried in this order, and the first valid one is used.
        foreach (var child in new[] { "files", "runtime", "mod files", "mod-files", "modfiles" })
        {
            var candidate = Path.Combine(chosen, child);
            if (LiveFlow.Services.RuntimeDetector.IsValid(candidate)) { valid = candidate; break; }
        }
    }
    if (valid == null)
    {
        ShowError("That folder is not a valid Live Flow runtime. Select the 'files' directory.");
        return;
    }
    // The chosen path becomes the detector override, is saved, and the runtime restarts with it.
    LiveFlow.Services.RuntimeDetector.SetOverride(valid);
    _cfg.ModFilesPath = valid;
    this.C<TextBox>("RuntimePathBox").Text = valid;
    LiveFlow.Services.ConfigService.Save(_cfg);
    await StartRuntimeAsync();
}

private async void AutoRuntime_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
{
    // The override is cleared before searching, so detection is not pinned to an earlier manual
    // pick.
    LiveFlow.Services.RuntimeDetector.SetOverride(null);
    var found = LiveFlow.Services.RuntimeDetector.FindModFiles(null);
    if (found == null)
    {
        ShowError("The Live Flow runtime was not found. Put the 'files' folder into LiveFlow\\ next to the EXE.");
        return;
    }
    _cfg.ModFilesPath = found;
    this.C<TextBox>("RuntimePathBox").Text = found;
    LiveFlow.Services.ConfigService.Save(_cfg);
    await StartRuntimeAsync();
}

private async void RestartRuntime_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
{
    // Restarts the runtime with the current config, without changing its path.
    await StartRuntimeAsync();
}
}
