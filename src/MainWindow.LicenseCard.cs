/*
 * Handles window shutdown and drives the membership card: it subscribes to license and server
 * events, starts three dispatcher timers for a 60 s server health check, a 5 min license refresh
 * and a 2 s Free-limit guard, and repaints the card from LicenseService state. The server dot and
 * text show three states. A change-key toggle hides or reveals the key rows for Pro users.
 * Activation runs asynchronously with the button disabled while it runs. LicenseRowOf maps a
 * restricted control to the row container that holds it.
 */
using System;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using LiveFlow.Models;
using LiveFlow.Services;

namespace LiveFlow;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each teardown step has its own try, so one failing close cannot skip the others or
    /// base.OnClosed; the null-conditional calls cover overlays that were never created.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        try { _fpsOverlay?.Close(); } catch { }
        try { _topBurst?.Stop(); } catch { }
        try { _dlssToast?.Close(); } catch { }
        try { _dlssTransitionGate.Dispose(); } catch { }
        base.OnClosed(e);
    }

    // ---- LiveFlow membership (license) card -----------------------------

    private void InitLicense()
    {
        try
        {
            // Handlers are posted to the UI dispatcher instead of run inline, so control updates
            // happen on the UI thread whatever thread raises the event.
            LicenseService.Changed += () => Dispatcher.UIThread.Post(ApplyLicenseState);
            LicenseService.ServerChanged += () => Dispatcher.UIThread.Post(ApplyServerState);

            // Periodic server health check.
            _serverTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            // The check also starts once right away, so the first result does not wait 60 s;
            // ApplyServerState then paints the current state, which may still be unknown, until
            // ServerChanged fires.
            _serverTimer.Tick += (_, _) => LicenseService.CheckServerAsync();
            _serverTimer.Start();
            LicenseService.CheckServerAsync();
            ApplyServerState();

            // Load has to run before the two boxes are filled, because Hwid and SavedKey are read
            // just after it.
            LicenseService.Load();
            C<TextBox>("LicHwidBox").Text = LicenseService.Hwid;
            C<TextBox>("LicKeyBox").Text = LicenseService.SavedKey;
            ApplyLicenseState();

            // Refresh the license every 5 minutes, and enforce the Free limits every couple
            // of seconds.
            LicenseService.RefreshAsync();
            _licRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
            _licRefreshTimer.Tick += (_, _) => LicenseService.RefreshAsync();
            _licRefreshTimer.Start();

            _licGuardTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _licGuardTimer.Tick += (_, _) =>
            {
                // Pro users never trigger work here; for a Free user ApplyLicenseState is re-run
                // only while the config is outside the Free limits, otherwise the tick does
                // nothing.
                if (!LicenseService.IsPro && !LicenseService.WithinFreeLimits(_cfg))
                    ApplyLicenseState();
            };
            _licGuardTimer.Start();
        }
        catch (Exception ex) { CrashLogger.Write("InitLicense", ex); }
    }

    /// <summary>LiveFlow server health indicator above the license card.</summary>
    private void ApplyServerState()
    {
        try
        {
            bool? online = LicenseService.ServerOnline;
            var dot = C<Ellipse>("ServerDot");
            var txt = C<TextBlock>("ServerText");
            // A null ServerOnline means no result yet, so the dot and text show a neutral pending
            // state.
            if (online is null)
            {
                dot.Fill = new SolidColorBrush(Color.Parse("#64748B"));
                txt.Text = "LiveFlow Server · …";
            }
            else if (online.Value)
            {
                dot.Fill = new SolidColorBrush(Color.Parse("#4ADE80"));
                txt.Text = "LiveFlow Server · Online";
            }
            else
            {
                dot.Fill = new SolidColorBrush(Color.Parse("#F87171"));
                txt.Text = "LiveFlow Server · Offline";
            }
        }
        catch (Exception ex) { CrashLogger.Write("ApplyServerState", ex); }
    }

    private void LicChange_Click(object? s, RoutedEventArgs e)
    {
        _licReveal = !_licReveal;
        ApplyLicenseVisibility();
    }

    private void ApplyLicenseVisibility()
    {
        bool pro = LicenseService.IsPro;
        // A Free user always sees both rows and no change button. For a Pro user with _licReveal
        // false the rows are hidden and the button reads "Change key"; one click sets it true,
        // showing the rows with "Hide key".
        bool show = !pro || _licReveal;
        C<Grid>("LicHwidRow").IsVisible = show;
        C<Grid>("LicKeyRow").IsVisible = show;
        var changeBtn = C<Button>("LicChangeBtn");
        changeBtn.IsVisible = pro;
        changeBtn.Content = _licReveal ? "Hide key" : "Change key";
    }

    private async void LicActivate_Click(object? s, RoutedEventArgs e)
    {
        var btn = C<Button>("LicActivateBtn");
        var status = C<TextBlock>("LicStatus");
        try
        {
            // The button stays disabled across the await so a second activation cannot overlap;
            // finally re-enables it on success and on failure.
            btn.IsEnabled = false;
            status.Text = "Checking the key…";
            string? msg = await LicenseService.ActivateAsync(C<TextBox>("LicKeyBox").Text ?? "");
            if (msg is not null) status.Text = msg;
            ApplyLicenseState();
            if (msg is not null) status.Text = msg; // update/error message survives ApplyLicenseState
        }
        catch (Exception ex)
        {
            CrashLogger.Write("LicActivate", ex);
            status.Text = "Activation failed: " + ex.Message;
        }
        finally { btn.IsEnabled = true; }
    }

    /// <summary>Finds a Free-restricted control's whole row — including its label, even when the
    /// control sits more than one level deep.</summary>
    private static Control LicenseRowOf(Control c)
    {
        // A Slider's row is its direct parent. Other controls climb to the nearest Grid ancestor,
        // and if there is none the control itself is returned.
        if (c is Slider) return c.Parent as Control ?? c;
        var p = c.Parent;
        while (p is not null && p is not Grid) p = p.Parent; // climb to the enclosing Grid row
        return p as Control ?? c;
    }
}
