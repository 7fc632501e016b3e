using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using LiveFlow.Services;

namespace LiveFlow;

public partial class MainWindow : Window
{
    // Applies the current licence state to the controls.
    //   is_pro = false -> badge FREE, lock the Pro features, passes at 1,
    //                    and force FPS off if it was on,
    //   is_pro = true  -> unlock everything, badge PRO.
    // Never throws: a failure here would otherwise go unobserved as a crash.
    private void ApplyLicenseState()
    {
        try
        {
            bool pro = LicenseService.IsPro;
            // This is captured before the flag is set, so it holds the value from before this
            // call.
            bool firstApply = _licenseApplied;
            _licenseApplied = true;

            var badge = C<Border>("LicBadge");
            var badgeTxt = C<TextBlock>("LicBadgeText");
            var licStatus = C<TextBlock>("LicStatus");

            if (pro)
            {
                badgeTxt.Text = "PRO";
                badgeTxt.Foreground = new SolidColorBrush(Color.Parse("#86EFAC"));
                badge.Background = new SolidColorBrush(Color.Parse("#2622C55E"));
                badge.BorderBrush = new SolidColorBrush(Color.Parse("#5522C55E"));
                // A value of zero or less means the licence has no expiry.
                string expTxt = LicenseService.ExpiresUnix <= 0
                    ? "lifetime"
                    : "valid until " + DateTimeOffset.FromUnixTimeSeconds(LicenseService.ExpiresUnix).ToLocalTime().ToString("yyyy-MM-dd");
                licStatus.Text = "Pro active for " + LicenseService.Name + " · " + expTxt;
            }
            else
            {
                badgeTxt.Text = "FREE";
                badgeTxt.Foreground = new SolidColorBrush(Color.Parse("#FCD34D"));
                badge.Background = new SolidColorBrush(Color.Parse("#26F59E0B"));
                badge.BorderBrush = new SolidColorBrush(Color.Parse("#55F59E0B"));
                licStatus.Text = string.IsNullOrEmpty(LicenseService.Message)
                    ? "Free version. Enter a licence key to unlock Pro."
                    : LicenseService.Message;
            }

            // A revoked licence loses the reveal too, whatever it gave away.
            if (!pro) _licReveal = false;

            ApplyLicenseVisibility();

            // PRO-only sections of the panel
            foreach (string n in new[] { "PresetsCard" })
            {
                var c = C<Border>(n);
                c.IsEnabled = pro;
                // The card stays visible but is dimmed to 0.45 opacity and disabled.
                c.Opacity = pro ? 1.0 : 0.45;
                ToolTip.SetTip(c, pro ? null : "Pro feature. Enter a licence key in the LICENSE section.");
            }

            // Locked rows: non-Pro keeps the visible controls but cannot change them.
            foreach (string n in new[]
            {
                "FpsLite", "FpsOn", "SrOn", "MfgOn", "VrrOn", "MfgQuality", "MfgPerformance",
                "MultiplierBox", "HeadroomReserveSlider", "GpuTargetSlider"
            })
            {
                var c = C<Control>(n);
                c.IsEnabled = pro;
                var row = LicenseRowOf(c);
                // The dimming and tooltip go on the whole row, not just the control.
                row.Opacity = pro ? 1.0 : 0.45;
                ToolTip.SetTip(row, pro ? null : "Pro feature. Enter a licence key in the LICENSE section.");
            }

            // This is read before anything is changed, so it reflects whether FPS was on when the
            // licence state was applied.
            bool downgradeNeeded = false;
            if (!pro)
            {
                // Non-Pro keeps the stable flow; Pro owns advanced pacing and output tools.
                downgradeNeeded = _cfg.FpsMode || _cfg.FpsLite;
                // The config is forced down here, before the controls are updated, so the values
                // shown below come from the already-limited config.
                _cfg.Passes = 1; _cfg.SuperResolution = false; _cfg.FlowMfg = false; _cfg.FlowPerformance = false;
                _cfg.Vrr = false;
                _cfg.FlowMultiplier = Math.Min(_cfg.FlowMultiplier, 2);
                _cfg.MfgGpuReserve = 0.25; _cfg.MfgGpuTargetUtil = 0.88;
            }

            // Multiplier and pass-count choices reset without self-clearing the active preset.
            _updatingUi = true;
            // The finally block always clears the flag, even if setting a control throws.
            // Otherwise the panel would keep ignoring user changes.
            try
            {
                var multiplierBox = C<ComboBox>("MultiplierBox");
                // Non-Pro sees only the first multiplier, which matches the cap of 2 set above.
                multiplierBox.ItemsSource = pro ? FlowMultipliers : [FlowMultipliers[0]];
                // The index is the multiplier minus 2, so 2 maps to 0 and 6 maps to 4. Non-Pro is
                // clamped to 0, which matches its one-item list.
                multiplierBox.SelectedIndex = Math.Clamp(_cfg.FlowMultiplier - 2, 0, pro ? 4 : 0);
                var passes = C<Slider>("PassesSlider");
                passes.Maximum = pro ? 6 : 1;
                passes.Value = Math.Clamp(_cfg.Passes, 1, pro ? 6 : 1);
                if (!pro)
                {
                    C<Slider>("HeadroomReserveSlider").Value = 0.25;
                    C<Slider>("GpuTargetSlider").Value = 0.88;
                }
            }
            finally { _updatingUi = false; }
            if (!pro)
            {
                UpdateLabels(); SetAllSegments();
                // The limited config is saved first, then pushed to the running session, so a
                // restart and the live session both use the same settings.
                ConfigService.Save(_cfg);
                if (_live.IsRunning)
                {
                    _live.UpdateGovernor(_cfg, _detectedRefreshHz);
                    // The result is not awaited. skipUnchanged is false, so every setting is
                    // reapplied.
                    _ = _live.ApplyAsync(_cfg, skipUnchanged: false);
                }
                // Lite is turned off before FPS mode; on: false switches both off.
                if (downgradeNeeded) FpsSwitchAsync(async () => { if (_cfg.FpsLite) await SetFpsLiteAsync(on: false); await SetFpsModeAsync(on: false); });
            }

            if (!firstApply)
                AppendStatus(pro ? "Licence: Pro active." : "Licence: Free mode (Super Resolution, FLOW MFG and VRR need Pro).");
        }
        catch (Exception ex) { CrashLogger.Write("ApplyLicenseState", ex); }
    }
}
