/*
 * Hosts the main window's handlers for DLSS 5, FPS mode, FPS Lite, frame limiting, FLOW MFG and
 * the image sliders, keeping the saved config, the on-screen segments and the live runtime in
 * step. Each user change first updates `_cfg`, refreshes the UI with `_updatingUi` set so slider
 * handlers ignore programmatic moves, and records a hold time through `MarkLocalWrite`. If `_live`
 * is running, the value is then sent to it, either directly through `SetAsync` or through
 * `QueueSet`. The DLSS and FPS paths can each run only one at a time, using the
 * `_dlssTransitionGate` and `_fpsGate` semaphores. Once the frame limit is cleared, FPS mode
 * measures the real frame rate over several seconds and derives a new frame limit from its median.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using LiveFlow.Services;
using System.Runtime.InteropServices;
using Avalonia.VisualTree;
using System.Text.Json;
using Microsoft.Win32;

namespace LiveFlow;

public partial class MainWindow : Window
{
    /// <summary>
    /// The `origin` text only labels status lines, except that "FPS mode" also skips the hand-off
    /// below, because `SetFpsModeAsync` already owns the caps when it calls in.
    /// </summary>
    private async Task SetDlssStateSafeAsync(bool target, string origin)
    {
        // Every DLSS 5 switch goes through here: one transition at a time,
        // spaced by a cooldown, and only after the FLOW MFG pipeline restart
        // that the previous switch triggered has had time to finish.
        if (!await _dlssTransitionGate.WaitAsync(0))
        {
            // `WaitAsync(0)` does not queue: a second request made during a transition is dropped,
            // not run afterwards.
            AppendStatus($"DLSS 5 {origin}: transition already in progress; input ignored.");
            return;
        }
        try
        {
            // Only a real change is handed off; asking for the state DLSS 5 is already in leaves
            // the FPS caps alone.
            if (origin != "FPS mode" && _cfg.FpsMode && target != _cfg.Dlss5)
            {
                // While FPS mode is active the DLSS 5 button is also the
                // performance hand-off: the FPS caps follow the switch.
                await FpsModeNetworkChangeAsync(target);
            }
            // The remaining cooldown is the constant minus the time since the last sent command. A
            // negative result, meaning the cooldown is already over, skips the delay.
            var cooldown = DlssToggleCooldownMs - (int)(DateTime.UtcNow - _lastDlssCommandAt).TotalMilliseconds;
            if (cooldown > 0)
            {
                await Task.Delay(cooldown);
            }
            // Measured from the last MFG command in the same way, so a DLSS switch made right
            // after an MFG toggle waits out the rest of `MfgSettleMs`.
            var wait = MfgSettleMs - (int)(DateTime.UtcNow - _lastMfgCommandAt).TotalMilliseconds;
            if (wait > 0)
            {
                // No switch reaches the engine before the FLOW MFG restart
                // completes.
                AppendStatus($"DLSS 5 {origin}: waiting {wait / 1000.0:0.0} s for the FLOW MFG restart to finish.");
                await Task.Delay(wait);
            }
            // Config and UI are updated before the runtime is told. The "nr" hold of 2600 ms
            // covers the send and the confirmation wait below.
            _cfg.Dlss5 = target;
            MarkLocalWrite("nr", 2600);
            SetAllSegments();
            QueueConfigSave(250);
            // With no runtime, the switch is only stored. The timestamp is still set, so the
            // cooldown also applies to offline clicks.
            if (!_live.IsRunning)
            {
                _lastDlssCommandAt = DateTime.UtcNow;
                return;
            }
            // Cleared before sending so that a confirmation left over from an earlier switch
            // cannot end the wait below early.
            _lastConfirmedDlssState = null;
            await _live.SetAsync("nr", target);
            // Stamped after the send returns, so the next cooldown counts from when the command
            // went out.
            _lastDlssCommandAt = DateTime.UtcNow;
            ShowDlssToast(target);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Polls every 25 ms for up to 2200 ms. It ends early only when the confirmed state
            // equals the target.
            while (sw.ElapsedMilliseconds < 2200 && _lastConfirmedDlssState != target)
            {
                await Task.Delay(25);
            }
            if (_lastConfirmedDlssState != target)
            {
                AppendStatus($"DLSS 5 {origin}: runtime confirmation timed out (requested {(target ? "On" : "Off")}).");
            }
            else
            {
                AppendStatus($"DLSS 5 {origin}: {(target ? "On" : "Off")} confirmed in {sw.ElapsedMilliseconds} ms.");
            }
            // A short pause before the gate is released, so two transitions never follow each
            // other with no gap at all.
            await Task.Delay(120);
        }
        catch (Exception ex) { CrashLogger.Write("DLSS transition", ex); AppendStatus("DLSS transition error: " + ex.Message); }
        finally
        {
            // Released on every path, including exceptions and the offline early return, so the
            // gate cannot stay taken.
            _dlssTransitionGate.Release();
        }
    }

    /// <summary>
    /// The timer ticks every 100 ms, so `seconds * 10` is the tick count: the default 4 s gives 40
    /// re-raises. Calling again while a burst is running resets the counter and lengthens the
    /// burst, without adding a second timer.
    /// </summary>
    private void KeepHudOnTop(int seconds = 4)
    {
        _topBurstTicks = seconds * 10;
        if (_topBurst == null)
        {
            // Created once and reused. The tick handler stops it when the counter runs out.
            _topBurst = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _topBurst.Tick += (_, _) =>
            {
                try
                {
                    // Failures while re-raising the HUD or the toast are swallowed, so one bad
                    // tick never ends the burst early.
                    if (_fpsOverlay is { } hud && hud.IsVisible) { _fpsOverlay.EnsureVisibleAboveGame(); }
                    _dlssToast?.EnsureOnTop();
                }
                catch { }
                if (--_topBurstTicks <= 0) { _topBurst?.Stop(); }
            };
        }
        if (!_topBurst.IsEnabled) { _topBurst.Start(); }
    }

    /// <summary>
    /// Posting to the UI thread lets this be called from continuations of `SetDlssStateSafeAsync`
    /// that may not run on the UI thread.
    /// </summary>
    private void ShowDlssToast(bool on)
    {
        // Safe wrapper: a crash showing the toast must never kill the app.
        try
        {
            Dispatcher.UIThread.Post(() =>
            {
                // The toast window is created on first use and reused for later flashes.
                _dlssToast ??= new DlssToastWindow();
                _dlssToast.Flash(on);
                KeepHudOnTop();
            });
        }
        catch (Exception ex)
        {
            CrashLogger.Write("DLSS toast", ex);
        }
    }

    /// <summary>
    /// While FLOW MFG is on, Low Latency cannot be turned off. The segment pair is put back to On,
    /// and no config or runtime change is made.
    /// </summary>
    private async void LatencyOff_Click(object? s, RoutedEventArgs e)
    {
        if (_cfg.FlowMfg)
        {
            AppendStatus("Low Latency stays ON while FLOW MFG is active (off = ~250 ms input delay). Turn MFG off first.");
            SetActive("LatencyOff", "LatencyOn", true);
            return;
        }
        await SetToggleAsync("low_latency", false, v => _cfg.LowLatency = v, "LatencyOff", "LatencyOn");
    }

    private bool ClampPassesForMfg(bool mfgOn)
    {
        // Passes stay exactly where the user put them.
        return false;
    }

    private async void LatencyOn_Click(object? s, RoutedEventArgs e)
    {
        await SetToggleAsync("low_latency", true, v => _cfg.LowLatency = v, "LatencyOff", "LatencyOn");
    }

    private async void SrOff_Click(object? s, RoutedEventArgs e)
    {
        await SetToggleAsync("upscaler", false, v => _cfg.SuperResolution = v, "SrOff", "SrOn");
    }

    private async void SrOn_Click(object? s, RoutedEventArgs e)
    {
        await SetToggleAsync("upscaler", true, v => _cfg.SuperResolution = v, "SrOff", "SrOn");
    }

    private async void VrrOff_Click(object? s, RoutedEventArgs e)
    {
        await SetToggleAsync("vrr", false, v => _cfg.Vrr = v, "VrrOff", "VrrOn");
    }

    private async void VrrOn_Click(object? s, RoutedEventArgs e)
    {
        await SetToggleAsync("vrr", true, v => _cfg.Vrr = v, "VrrOff", "VrrOn");
    }

    /// <summary>
    /// The click turns Auto cap on or off. Either way `_smartCap` is reset, so no earlier applied
    /// cap carries over.
    /// </summary>
    private void AutoCap_Click(object? s, RoutedEventArgs e)
    {
        // A user decision always wins over the auto-assist.
        _autoPausedByManual = false;

        if (_cfg.AutoFrameCap)
        {
            _cfg.AutoFrameCap = false;
            _smartCap.Reset();
            // Turning Auto off clears a frame limit only if one is set, so an existing 0 is not
            // sent again.
            if (_cfg.FrameLimit > 0)
            {
                SetFrameLimit(0);
            }
        }
        else
        {
            _cfg.AutoFrameCap = true;
            _smartCap.Reset();
            _smartCap.RefreshHz = _detectedRefreshHz;
            // An immediate cap is applied only when live, with MFG and DLSS 5 on, and with a
            // detected refresh of at least 40 Hz. Otherwise Auto waits with no limit.
            if (_live.IsRunning && _cfg.FlowMfg && _cfg.Dlss5 && _detectedRefreshHz >= 40)
            {
                SetFrameLimit(_smartCap.ForceHalf(_cfg.FlowMultiplier, DateTime.UtcNow));
            }
        }
        ConfigService.Save(_cfg);
        UpdateLabels();
    }

    /// <summary>
    /// The refresh rate is re-read from the current source. A reading below 24 Hz, or a failure,
    /// keeps the last detected value. The cap is stored and shown, but not sent: the caller sends
    /// it.
    /// </summary>
    private int AutoStartCapNow()
    {
        int hz = _detectedRefreshHz;
        try { var r = DisplayRefreshService.GetRefreshRateForSource(CurrentSourceOption()); if (r >= 24) { hz = r; _detectedRefreshHz = r; } } catch { }
        _smartCap.RefreshHz = hz;
        // The multiplier is clamped to 2..6 here, so an out-of-range config value cannot reach
        // `ForceHalf`.
        var initial = _smartCap.ForceHalf(Math.Clamp(_cfg.FlowMultiplier, 2, 6), DateTime.UtcNow);
        bool old = _updatingUi;
        // `_updatingUi` stops `ProcessingSlider_Changed` from treating the slider move as a manual
        // limit, which would pause Auto. The old value is restored rather than set to false, so
        // nested calls keep working.
        _updatingUi = true;
        try { _cfg.FrameLimit = initial; C<Slider>("FrameLimitSlider").Value = initial; }
        finally { _updatingUi = old; }
        // The long 18000 ms hold keeps this freshly chosen cap marked as a local write for a long
        // time.
        MarkLocalWrite("frame_limit", 18000);
        UpdateLabels();
        return initial;
    }

    /// <summary>
    /// Config and slider change together under `_updatingUi`, for the same reason as in
    /// `AutoStartCapNow`.
    /// </summary>
    private void SetFrameLimit(int cap)
    {
        bool old = _updatingUi;
        _updatingUi = true;
        try
        {
            _cfg.FrameLimit = cap;
            C<Slider>("FrameLimitSlider").Value = cap;
        }
        finally
        {
            _updatingUi = old;
        }
        MarkLocalWrite("frame_limit", 1400);
        UpdateLabels();
        if (!_live.IsRunning) return;
        // The send runs on the thread pool, fire and forget. Failures are logged, not thrown back
        // to the caller.
        _ = Task.Run(async () =>
        {
            // Only 20..480 fps goes out as a limit; anything else is sent as 0, meaning no limit.
            // For example, 144 is sent as 144, while 500 or 10 becomes 0.
            try { await _live.SetAsync("frame_limit", cap is >= 20 and <= 480 ? cap : 0); }
            catch (Exception ex) { CrashLogger.Write("SetFrameLimit", ex); }
        });
    }

    private async Task FpsModeNetworkChangeAsync(bool networkOn)
    {
        // DLSS 5 was switched while FPS mode is active: the FPS caps are
        // released; with the network off a fresh measurement seeds a new
        // frame limit.
        _fpsCapPending = false;
        // `_mfgOffPending` blocks `FpsCapStep` while the caps are being torn down. It is cleared
        // in the `finally`, even if the wait throws.
        _mfgOffPending = true;
        try
        {
            // Either an FPS-mode cap or an Auto cap counts as a limit that must be lifted.
            var wasLimited = _fpsCapApplied || _smartCap.AppliedCap > 0;
            _fpsCapApplied = false;
            _smartCap.Reset();
            if (networkOn)
            {
                // Turning the network on restores the Auto cap setting remembered when FPS mode
                // began, and stamps `_mfgOnAt`.
                _cfg.AutoFrameCap = _cfg.FpsPrevAutoCap;
                _mfgOnAt = DateTime.UtcNow;
            }
            else
            {
                _cfg.AutoFrameCap = false;
            }
            if (wasLimited)
            {
                SetFrameLimit(0);
                // This 1300 ms pause after clearing the limit is the same one used in
                // `SetFpsModeAsync`.
                await Task.Delay(1300);
            }
        }
        finally
        {
            _mfgOffPending = false;
        }
        SetAllSegments();
        UpdateLabels();
        ConfigService.Save(_cfg);
        // A new measurement is armed only with the network off and no frame limit left. A limit
        // that remains blocks the re-measure. Sampling starts 5 s from now.
        if (!networkOn && _cfg.FrameLimit <= 0)
        {
            _fpsCapApplied = false;
            _fpsCapSamples.Clear();
            _fpsCapStart = default;
            _fpsCapFrom = DateTime.UtcNow.AddSeconds(5);
            _fpsCapPending = true;
        }
        AppendStatus(networkOn
            ? "FPS mode: DLSS 5 on - Auto cap active."
            : "FPS mode: DLSS 5 off - measuring the frame limit...");
    }

    /// <summary>
    /// Runs only while a measurement is pending, FPS mode is on, DLSS 5 is off, the runtime is live
    /// with MFG on, no teardown is running, the start delay has passed and the reading is at least
    /// 25 fps. Any one failed check skips the sample.
    /// </summary>
    private void FpsCapStep(DateTime now, double liveFps)
    {
        if (!_fpsCapPending) return;
        if (!_cfg.FpsMode) { _fpsCapPending = false; return; }
        // Only with the network down.
        if (_cfg.Dlss5) return;
        if (!_live.IsRunning || !_cfg.FlowMfg || _mfgOffPending || now < _fpsCapFrom || liveFps < 25) return;
        // The first sample that gets through starts the 6-second window.
        if (_fpsCapStart == default) { _fpsCapStart = now; }
        _fpsCapSamples.Add(liveFps);
        // Both at least 6 s and at least 4 samples are needed. One slow reading cannot decide
        // alone.
        if ((now - _fpsCapStart).TotalSeconds < 6 || _fpsCapSamples.Count < 4) return;
        // The pending flag is cleared before the result is known, so an out-of-range result is not
        // measured again.
        _fpsCapPending = false;
        var sorted = _fpsCapSamples.OrderBy(x => x).ToList();
        // For an even count this takes the upper middle value. For example, samples 58, 60, 61 and
        // 63 give 61.
        double real = sorted[sorted.Count / 2];
        int m = Math.Clamp(_cfg.FlowMultiplier, 2, 6);
        // Compensated estimate: the raw number sits ~6% below the real
        // refresh usage. Then the snap.
        int proposed = SmartCap.SnapDown((int)Math.Round(real * m * 1.06), _detectedRefreshHz);
        if (proposed > 480 || proposed < 20)
        {
            AppendStatus($"FPS mode: real {real:0} fps at ×{m} - plenty of headroom, no frame limit.");
            return;
        }
        SetFrameLimit(proposed);
        _fpsCapApplied = true;
        AppendStatus($"FPS mode: frame limit {proposed} (a refresh divisor the card can feed; measured {real:0} real fps ×{m}).");
    }

    /// <summary>
    /// The FPS mode / FPS Lite pair is compared before and after the change. The hand-over runs
    /// only if that pair actually changed and FLOW MFG is on, and it is called without await.
    /// </summary>
    private async Task FpsSwitchAsync(Func<Task> change)
    {
        var before = (_cfg.FpsMode, _cfg.FpsLite);
        await change();
        // Switching FPS mode/FPS Lite on or off changes the network by
        // definition: the master is restarted.
        if (before != (_cfg.FpsMode, _cfg.FpsLite) && _cfg.FlowMfg)
        {
            HandOverToSourceAsync(1200);
        }
    }

    private Task FpsOn_ClickCore()
    {
        // FPS mode and FPS Lite exclude each other: the other one is turned off first. Each inner
        // call takes and releases `_fpsGate` on its own, so the two run one after the other.
        return FpsSwitchAsync(async () => { if (_cfg.FpsLite) { await SetFpsLiteAsync(false); } await SetFpsModeAsync(true); });
    }

    private async void FpsOn_Click(object? s, RoutedEventArgs e)
    {
        // Turning FPS mode on requires Pro. `FpsOff_Click` has no such check.
        if (!LicenseService.IsPro) return;
        await FpsOn_ClickCore();
    }

    private async void FpsOff_Click(object? s, RoutedEventArgs e)
    {
        await FpsSwitchAsync(async () => { if (_cfg.FpsLite) { await SetFpsLiteAsync(false); } await SetFpsModeAsync(false); });
    }

    private async void FpsLite_Click(object? s, RoutedEventArgs e)
    {
        if (!LicenseService.IsPro) return;
        await FpsSwitchAsync(async () => { if (_cfg.FpsMode) { await SetFpsModeAsync(false); } await SetFpsLiteAsync(true); });
    }

    /// <summary>
    /// Asking for the current state only refreshes the segments. If `_fpsGate` is held by an
    /// FPS-mode or FPS-Lite change, the request is dropped.
    /// </summary>
    private async Task SetFpsLiteAsync(bool on)
    {
        if (on == _cfg.FpsLite) { SetAllSegments(); return; }
        if (!await _fpsGate.WaitAsync(0)) return;
        try
        {
            if (on)
            {
                // The network scale and MFG quality are saved before FPS Lite overrides them, and
                // turning it off puts them back.
                _litePrevScale = _cfg.NetworkScale;
                _litePrevPerf = _cfg.FlowPerformance;
                _cfg.FpsLite = true;
                SetAllSegments();
                // FPS Lite requires DLSS 5. It is switched on through the gated path, followed by
                // a 700 ms pause before the network scale changes.
                if (!_cfg.Dlss5)
                {
                    await SetDlssStateSafeAsync(true, "FPS Lite");
                    await Task.Delay(700);
                }
                SetNetworkScale(0.55);
                // The switch to Performance waits 900 ms and is skipped if Performance is already
                // on.
                if (!_cfg.FlowPerformance)
                {
                    await Task.Delay(900);
                    _cfg.FlowPerformance = true;
                    MarkLocalWrite("flow_performance");
                    if (_live.IsRunning) { await _live.SetAsync("flow_performance", true); }
                }
                AppendStatus("FPS Lite ON: DLSS 5 kept, network scale 55 %, FLOW MFG Performance.");
            }
            else
            {
                _cfg.FpsLite = false;
                SetAllSegments();
                SetNetworkScale(_litePrevScale);
                // Quality is touched only if it differs from the saved value, so no needless
                // runtime send happens.
                if (_cfg.FlowPerformance != _litePrevPerf)
                {
                    await Task.Delay(900);
                    _cfg.FlowPerformance = _litePrevPerf;
                    MarkLocalWrite("flow_performance");
                    if (_live.IsRunning) { await _live.SetAsync("flow_performance", _litePrevPerf); }
                }
                AppendStatus("FPS Lite OFF: previous network scale / MFG quality restored.");
            }
            SetAllSegments();
            ConfigService.Save(_cfg);
        }
        catch (Exception ex) { CrashLogger.Write("FPS Lite", ex); }
        finally { _fpsGate.Release(); }
    }

    private async Task SetFpsModeAsync(bool on)
    {
        // The same no-op and drop rules as in `SetFpsLiteAsync`. The two share `_fpsGate`.
        if (on == _cfg.FpsMode) { SetAllSegments(); return; }
        if (!await _fpsGate.WaitAsync(0)) return;
        try
        {
            // Entering or leaving FPS mode is a user decision, so it clears any remembered manual
            // pause of Auto.
            _autoPausedByManual = false;
            if (on)
            {
                // The values that were on before are remembered and put back
                // when FPS mode turns off.
                _cfg.FpsPrevAutoCap = _cfg.AutoFrameCap;
                _cfg.FpsPrevDlss5 = _cfg.Dlss5;
                _cfg.FpsMode = true;
                _cfg.AutoFrameCap = false;
                // Blocks measurement until the limit is cleared and DLSS 5 is off. It is lowered
                // again below, or in the `catch`.
                _mfgOffPending = true;
                _smartCap.Reset();
                SetAllSegments();
                UpdateLabels();
                ConfigService.Save(_cfg);
                if (_cfg.FrameLimit > 0 || _smartCap.AppliedCap > 0)
                {
                    SetFrameLimit(0);
                    await Task.Delay(1300);
                }
                if (_cfg.Dlss5)
                {
                    // The origin "FPS mode" makes `SetDlssStateSafeAsync` skip
                    // `FpsModeNetworkChangeAsync`, which would otherwise run here.
                    await SetDlssStateSafeAsync(false, "FPS mode");
                }
                _mfgOffPending = false;
                _fpsCapApplied = false;
                _fpsCapSamples.Clear();
                _fpsCapStart = default;
                // Sampling can begin 4 s from now. `FpsCapStep` then needs a further 6 s and 4
                // samples.
                _fpsCapFrom = DateTime.UtcNow.AddSeconds(4);
                _fpsCapPending = true;
                AppendStatus($"FPS mode ON: DLSS 5 off, FLOW MFG ×{_cfg.FlowMultiplier} kept; measuring the frame limit...");
            }
            else
            {
                _cfg.FpsMode = false;
                _mfgOffPending = true;
                _fpsCapPending = false;
                SetAllSegments();
                ConfigService.Save(_cfg);
                // Only a limit that FPS mode set itself is cleared. A limit the user set by hand
                // stays.
                if (_fpsCapApplied)
                {
                    _fpsCapApplied = false;
                    SetFrameLimit(0);
                    await Task.Delay(1300);
                }
                // DLSS 5 is turned back on only if it was on before FPS mode and is off now.
                if (_cfg.FpsPrevDlss5 && !_cfg.Dlss5)
                {
                    await SetDlssStateSafeAsync(true, "FPS mode");
                }
                _cfg.AutoFrameCap = _cfg.FpsPrevAutoCap;
                _smartCap.Reset();
                _mfgOnAt = DateTime.UtcNow;
                _mfgOffPending = false;
                UpdateLabels();
                ConfigService.Save(_cfg);
                AppendStatus("FPS mode OFF: previous DLSS 5 / multiplier / Auto cap restored.");
            }
        }
        catch (Exception ex) { _mfgOffPending = false; CrashLogger.Write("FPS mode", ex); AppendStatus("FPS mode error: " + ex.Message); }
        finally { _fpsGate.Release(); }
    }

    private async void MfgOff_Click(object? s, RoutedEventArgs e)
    {
        await SetToggleAsync("flow_mfg", false, v => _cfg.FlowMfg = v, "MfgOff", "MfgOn");
    }

    private async void MfgOn_Click(object? s, RoutedEventArgs e)
    {
        // FLOW MFG is paired with Low Latency: it is forced on first, with a 5000 ms hold, and
        // sent before MFG itself.
        if (!_cfg.LowLatency)
        {
            _cfg.LowLatency = true;
            SetActive("LatencyOff", "LatencyOn", true);
            MarkLocalWrite("low_latency", 5000);
            if (_live.IsRunning) { await _live.SetAsync("low_latency", true); }
        }
        if (ClampPassesForMfg(true) && _live.IsRunning) { await _live.SetAsync("passes", _cfg.Passes); }
        await SetToggleAsync("flow_mfg", true, v => _cfg.FlowMfg = v, "MfgOff", "MfgOn");
        ConfigService.Save(_cfg);
    }

    private void HeadroomOff_Click(object? s, RoutedEventArgs e)
    {
        _cfg.MfgHeadroomAuto = false;
        SetAllSegments();
        QueueConfigSave(350);
        // The governor gets the whole config and the refresh rate after each headroom change.
        _live.UpdateGovernor(_cfg, _detectedRefreshHz);
    }

    private void HeadroomAuto_Click(object? s, RoutedEventArgs e)
    {
        _cfg.MfgHeadroomAuto = true;
        SetAllSegments();
        QueueConfigSave(350);
        _live.UpdateGovernor(_cfg, _detectedRefreshHz);
    }

    private void HeadroomReserve_Changed(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (!_loaded || _updatingUi || sender is not Slider sl) { return; }
        // Clamped to 0..0.6 and rounded to two places. For example, 0.347 is stored as 0.35 and
        // shown as "35%".
        _cfg.MfgGpuReserve = Math.Round(Math.Clamp(sl.Value, 0.0, 0.6), 2);
        C<TextBlock>("HeadroomReserveValue").Text = $"{_cfg.MfgGpuReserve * 100:0}%";
        QueueConfigSave(350);
        _live.UpdateGovernor(_cfg, _detectedRefreshHz);
    }

    private void GpuTarget_Changed(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (!_loaded || _updatingUi || sender is not Slider sl) { return; }
        // Clamped to 0.7..0.98. A slider value of 0.6 is stored as 0.70 and shown as "70%".
        _cfg.MfgGpuTargetUtil = Math.Round(Math.Clamp(sl.Value, 0.7, 0.98), 2);
        C<TextBlock>("GpuTargetValue").Text = $"{_cfg.MfgGpuTargetUtil * 100:0}%";
        QueueConfigSave(350);
        _live.UpdateGovernor(_cfg, _detectedRefreshHz);
    }

    private async void MfgQuality_Click(object? s, RoutedEventArgs e)
    {
        _cfg.FlowPerformance = false;
        SetAllSegments();
        MarkLocalWrite("flow_performance");
        ConfigService.Save(_cfg);
        if (_live.IsRunning) { await _live.SetAsync("flow_performance", false); }
    }

    private async void MfgPerformance_Click(object? s, RoutedEventArgs e)
    {
        _cfg.FlowPerformance = true;
        SetAllSegments();
        MarkLocalWrite("flow_performance");
        ConfigService.Save(_cfg);
        if (_live.IsRunning) { await _live.SetAsync("flow_performance", true); }
    }

    private async void Multiplier_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_updatingUi || !_loaded) { return; }
        // The combo index maps to the multiplier by adding 2: index 0 is ×2 and index 4 is ×6.
        // Anything beyond is clamped to 2..6.
        _cfg.FlowMultiplier = Math.Clamp(C<ComboBox>("MultiplierBox").SelectedIndex + 2, 2, 6);
        MarkLocalWrite("flow_multiplier");
        if (ClampPassesForMfg(_cfg.FlowMfg) && _live.IsRunning) { await _live.SetAsync("passes", _cfg.Passes); }
        ConfigService.Save(_cfg);
        _live.UpdateGovernor(_cfg, _detectedRefreshHz);
        // Changing the multiplier retunes the Auto cap, but never a limit the
        // user picked by hand (0, or a number other than the applied cap),
        // and never while FPS mode owns the limit.
        int newCap = 0;
        // The Auto cap is retuned only when the current limit still equals the cap Auto applied. A
        // limit the user changed by hand does not match, so it stays.
        if (_cfg.FlowMfg && _cfg.AutoFrameCap && !_cfg.FpsMode
            && _smartCap.AppliedCap > 0 && _cfg.FrameLimit == _smartCap.AppliedCap)
        {
            newCap = AutoStartCapNow();
        }
        if (_live.IsRunning && newCap > 0) { _live.ManagerLog($"multiplier x{_cfg.FlowMultiplier}: Auto cap {newCap} fps"); }
        // The multiplier is sent before the new cap.
        if (_live.IsRunning) { await _live.SetAsync("flow_multiplier", _cfg.FlowMultiplier); if (newCap > 0) { await _live.SetAsync("frame_limit", newCap); } }
    }

    private void ProcessingSlider_Changed(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (!_loaded || _updatingUi || sender is not Slider slider) { return; }
        switch (slider.Name)
        {
            // Each case sends under its runtime key, and the key can differ from the slider name:
            // Denoiser goes out as "halo" and Network as "work_scale".
            case "PassesSlider":
                _cfg.Passes = (int)Math.Round(slider.Value);
                ClampPassesForMfg(_cfg.FlowMfg);
                QueueSet("passes", _cfg.Passes, 45);
                break;
            case "FrameLimitSlider":
                {
                    int rawCap = (int)Math.Round(slider.Value);
                    // Dragging the slider to 0 puts Auto back to work, but only
                    // when a manual value paused it.
                    if (rawCap <= 0 && _autoPausedByManual && !_cfg.AutoFrameCap)
                    {
                        _autoPausedByManual = false;
                        _cfg.AutoFrameCap = true;
                        _smartCap.Reset();
                        _cfg.FrameLimit = 0;
                        if (_draggingSliderKey != "frame_limit")
                        {
                            QueueSet("frame_limit", 0, 45);
                        }
                        UpdateLabels();
                        break;
                    }
                    if (_cfg.AutoFrameCap)
                    {
                        // Manual input prevails: Auto is paused, and the pause
                        // is remembered.
                        _cfg.AutoFrameCap = false;
                        _autoPausedByManual = true;
                        _smartCap.Reset();
                        UpdateLabels();
                    }
                    _cfg.FrameLimit = rawCap;
                    // The value was chosen by the user: the FPS-mode seed
                    // (if any) is over and complete.
                    _fpsCapPending = false;
                    // While the slider is being dragged, only the config changes. No value is
                    // queued until the drag key no longer names this slider.
                    if (_draggingSliderKey == "frame_limit")
                    {
                        // Dragging: the live value updates continuously; the
                        // send waits for the release.
                        break;
                    }
                    // The same 20..480 rule as in `SetFrameLimit`: a value outside the range is
                    // queued as 0.
                    QueueSet("frame_limit", _cfg.FrameLimit is >= 20 and <= 480 ? _cfg.FrameLimit : 0, 45);
                    break;
                }
            case "SharpnessSlider":
                _cfg.Sharpness = RoundPercent(slider.Value);
                QueueSet("sharpness", _cfg.Sharpness, 45);
                break;
            case "DenoiserSlider":
                _cfg.Denoiser = RoundPercent(slider.Value);
                QueueSet("halo", _cfg.Denoiser, 45);
                break;
            case "EdgeSlider":
                _cfg.EdgeSmoothing = RoundPercent(slider.Value);
                QueueSet("edge_smooth", _cfg.EdgeSmoothing, 45);
                break;
            case "NetworkSlider":
                _cfg.NetworkScale = RoundPercent(slider.Value);
                QueueSet("work_scale", _cfg.NetworkScale, 45);
                break;
        }
        UpdateLabels();
        QueueConfigSave(350);
    }

    private void EffectSlider_Changed(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (!_loaded || _updatingUi || sender is not Slider slider) { return; }
        switch (slider.Name)
        {
            case "IntensitySlider":
                _cfg.Intensity = RoundHundredth(slider.Value);
                QueueSet("intensity", _cfg.Intensity, 45);
                break;
            case "LocalToneSlider":
                _cfg.LocalTone = RoundHundredth(slider.Value);
                QueueSet("local_tone", _cfg.LocalTone, 45);
                break;
            case "LocalStructureSlider":
                _cfg.LocalStructure = RoundHundredth(slider.Value);
                QueueSet("local_structure", _cfg.LocalStructure, 45);
                break;
            case "SkinStructureSlider":
                _cfg.SkinStructure = RoundHundredth(slider.Value);
                QueueSet("skin_structure", _cfg.SkinStructure, 45);
                break;
        }
        UpdateLabels();
        QueueConfigSave(350);
    }

    private void ColorSlider_Changed(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (!_loaded || _updatingUi || sender is not Slider slider) { return; }
        switch (slider.Name)
        {
            case "BrightnessSlider":
                _cfg.Brightness = RoundHundredth(slider.Value);
                QueueSet("brightness", _cfg.Brightness, 45);
                break;
            case "ContrastSlider":
                _cfg.Contrast = RoundHundredth(slider.Value);
                QueueSet("contrast", _cfg.Contrast, 45);
                break;
            case "SaturationSlider":
                _cfg.Saturation = RoundHundredth(slider.Value);
                QueueSet("saturation", _cfg.Saturation, 45);
                break;
            case "WarmthSlider":
                _cfg.Warmth = RoundHundredth(slider.Value);
                QueueSet("warmth", _cfg.Warmth, 45);
                break;
        }
        UpdateLabels();
        QueueConfigSave(350);
    }

    private void SplitSlider_Changed(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (!_loaded || _updatingUi || sender is not Slider slider) { return; }
        _cfg.Split = RoundPercent(slider.Value);
        QueueSet("split", _cfg.Split, 45);
        UpdateLabels();
        QueueConfigSave(350);
    }

    /// <summary>
    /// The value is scaled by 100, rounded half away from zero, then divided back. For example,
    /// 0.125 becomes 12.5, then 13, then 0.13.
    /// </summary>
    private static double RoundPercent(double value) => Math.Round(value * 100, MidpointRounding.AwayFromZero) / 100;

    /// <summary>
    /// Rounds straight to two places, half away from zero. For example, 1.005 and 0.125 give 0.13
    /// for the exact 0.125, matching `RoundPercent` for exactly representable values.
    /// </summary>
    private static double RoundHundredth(double value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Each key keeps one deadline, and a later call replaces it, so a shorter hold can cut a
    /// longer one short. The default hold is 1400 ms.
    /// </summary>
    private void MarkLocalWrite(string key, int holdMs = 1400)
    {
        _localWriteUntil[key] = DateTime.UtcNow.AddMilliseconds(holdMs);
        // GUI recovery is posted only while the window is active, or within 4 s of the last GUI
        // change. That keeps a series of quick edits running it.
        if (IsActive || (DateTime.UtcNow - _lastGuiChangeAt).TotalSeconds < 4)
        {
            _guiChangeActive = true;
            _lastGuiChangeAt = DateTime.UtcNow;
            Dispatcher.UIThread.Post(StartGuiRecovery);
        }
    }

    /// <summary>
    /// Walks up the Z-order from `h` and reports whether any visible window of another process lies
    /// above it.
    /// </summary>
    private static bool ForeignWindowAbove(IntPtr h)
    {
        // Another window of this process (an alert) on top does not count.
        int guard = 0;
        // 3 is `GW_HWNDPREV`: each step moves to the window just above.
        var w = GetWindow(h, 3u);
        // The walk stops at the top, or after at most 64 steps, and then reports no foreign
        // window.
        while (w != IntPtr.Zero && guard++ < 64)
        {
            GetWindowThreadProcessId(w, out uint pid);
            // The first visible window above that belongs to another process counts as foreign;
            // hidden ones cover nothing.
            if ((int)pid != Environment.ProcessId && IsWindowVisible(w)) { return true; }
            w = GetWindow(w, 3u);
        }
        return false;
    }
}
