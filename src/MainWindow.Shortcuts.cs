/*
 * Handles window-level input and chrome. It covers the persisted FPS overlay toggle, the End and
 * Delete keys, and a hotkey that brings the window forward or minimizes it through Win32 calls. It
 * also handles compact mode, which pins the height and keeps the window on top, plus title-bar
 * dragging and double-click maximize. Closing cancels pending debounced saves before the final
 * config save, then stops the live session. ForceForeground attaches thread input and, as a last
 * step, sends a synthetic key to win foreground rights.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Microsoft.Win32;
using LiveFlow;
using LiveFlow.Models;
using LiveFlow.Services;
namespace LiveFlow;

public partial class MainWindow
{
    private void Fps_Click(object? s, RoutedEventArgs e)
    {
        // The new setting is saved at once; the overlay is then created if needed and shown or
        // hidden to match.
        _cfg.FpsCounter = !_cfg.FpsCounter;
        C<Button>("FpsButton").Content = _cfg.FpsCounter ? "● FPS · On" : "○ FPS · Off";
        C<Button>("FpsButton").Foreground = new SolidColorBrush(Color.Parse(_cfg.FpsCounter ? "#A7F3D0" : "#CBD5E1"));
        ConfigService.Save(_cfg);
        EnsureFpsOverlay();
        UpdateFpsOverlay();
    }

    private void EnsureFpsOverlay()
    {
        if (_fpsOverlay is not null) return;
        _fpsOverlay = new FpsOverlayWindow();
    }

    private void UpdateFpsOverlay()
    {
        // Nothing happens before the window has loaded; the overlay is created lazily and only
        // updated with the latest values while the counter is on.
        if (!_loaded) return;
        EnsureFpsOverlay();
        if (_fpsOverlay is null) return;
        if (!_cfg.FpsCounter)
        {
            if (_fpsOverlay.IsVisible) _fpsOverlay.Hide();
            return;
        }
        if (!_fpsOverlay.IsVisible) _fpsOverlay.Show();
        _fpsOverlay.SetValues(_lastLiveFps, _lastDisplayFps, _detectedRefreshHz, _lastPerfLine, _lastMult);
    }

    private void Overlay_Click(object? s, RoutedEventArgs e) => OnGlobalOverlayKey();
    /// <summary>
    /// The target state is the inverse of the last state the backend confirmed, or of the
    /// configured Dlss5 when none has been confirmed yet; "End" is passed as the second argument.
    /// </summary>
    private async void DlssHotkey_Click(object? s, RoutedEventArgs e)
        => await SetDlssStateSafeAsync(!(_lastConfirmedDlssState ?? _cfg.Dlss5), "End");

    private void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Source is TextBox) return; // don't hijack typing in text boxes
        if (e.Key == Key.End)
        {
            DlssHotkey_Click(sender, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (e.Key == Key.Delete)
        {
            ToggleCompact();
            e.Handled = true;
        }
    }

    private void OnGlobalOverlayKey()
    {
        try
        {
            var hwnd = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
            if (hwnd == IntPtr.Zero) return;

            // Toggle: bring to front, or minimize when already focused.
            bool iconic = IsIconic(hwnd);
            // The hotkey minimizes only when the window is visible and already foreground;
            // otherwise it restores or shows it. WindowState is set as well, so the framework's
            // state matches the native window.
            if (!iconic && GetForegroundWindow() == hwnd)
            {
                ShowWindow(hwnd, 6); // SW_MINIMIZE
                WindowState = WindowState.Minimized;
                return;
            }

            if (iconic)
                ShowWindow(hwnd, SW_RESTORE);
            else
                ShowWindow(hwnd, 5); // SW_SHOW

            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;

            // Windows rarely lets a background process steal focus with SetForegroundWindow alone.
            ForceForeground(hwnd);
            Activate();
        }
        catch (Exception ex) { CrashLogger.Write("OnGlobalOverlayKey", ex); }
    }

    private void ToggleCompact()
    {
        // Entering compact stores the current height and pins min, max and height to 105. Leaving
        // it restores min 680 and a height of at least 680: a stored 900 comes back as 900, a
        // stored 500 as 680.
        _compact = !_compact;
        if (_compact)
        {
            Topmost = true;
            _expandedHeight = Height;
            Height = 105;
            MinHeight = 105;
            MaxHeight = 105; // keep the window chrome from snapping it back to its normal height
        }
        else
        {
            Topmost = false;
            MinHeight = 680;
            MaxHeight = double.PositiveInfinity;
            Height = Math.Max(680, _expandedHeight);
        }
        // The overlay cadence is recomputed for the current source after every size change.
        UpdateOverlayCadence(CurrentSourceOption());
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // A double click toggles maximize instead of starting a drag.
        if (e.ClickCount == 2) { Maximize_Click(null, new RoutedEventArgs()); return; }
        BeginMoveDrag(e);
    }

    private void Minimize_Click(object? s, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void Maximize_Click(object? s, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void Close_Click(object? s, RoutedEventArgs e) => Close();

    private async void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        // Stop debounced save tasks first: one could otherwise run AFTER the explicit Save()
        // below and overwrite the final config with a stale snapshot.
        foreach (var cts in _setDebounce.Values)
        {
            try { cts.Cancel(); cts.Dispose(); } catch { }
        }
        // Each entry is cancelled then disposed, and errors are ignored so closing always
        // continues.
        _setDebounce.Clear();
        _guiRecovery?.Stop();
        if (_configSaveDebounce is not null)
        {
            try { _configSaveDebounce.Cancel(); _configSaveDebounce.Dispose(); } catch { }
            _configSaveDebounce = null;
        }
        // The final save comes only after every debounce is cancelled. Stop errors are swallowed
        // so _live.Dispose still runs.
        ConfigService.Save(_cfg);
        _globalHotkeys.Dispose();
        try { await _live.StopAsync(); } catch { }
        _live.Dispose();
    }

    /// <summary>Brings the window to the foreground even when Windows' focus-stealing rules
    /// reject a plain SetForegroundWindow from a background process.</summary>
    private static void ForceForeground(IntPtr hwnd)
    {
        try
        {
            if (hwnd == IntPtr.Zero) return;
            var fg = GetForegroundWindow();
            if (fg == hwnd) return;
            // When no window is foreground the thread id stays 0 and no attach is tried.
            uint fgThread = fg == IntPtr.Zero ? 0 : GetWindowThreadProcessId(fg, out _);
            uint myThread = GetCurrentThreadId();
            // Input is attached only when another thread owns the foreground window, so
            // SetForegroundWindow can pass. The finally block detaches it, so the attachment never
            // outlives this call.
            bool attached = fgThread != 0 && fgThread != myThread && AttachThreadInput(myThread, fgThread, true);
            try
            {
                SetForegroundWindow(hwnd);
                BringWindowToTop(hwnd);
            }
            finally
            {
                if (attached) AttachThreadInput(myThread, fgThread, false);
            }
            // Last resort: a synthetic key tap unlocks SetForegroundWindow.
            if (GetForegroundWindow() != hwnd)
            {
                keybd_event(0xE8, 0, 0, UIntPtr.Zero);   // unassigned key down
                keybd_event(0xE8, 0, 2, UIntPtr.Zero);   // KEYEVENTF_KEYUP
                SetForegroundWindow(hwnd);
            }
        }
        catch (Exception ex) { CrashLogger.Write("ForceForeground", ex); }
    }
}
