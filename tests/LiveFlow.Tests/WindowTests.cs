/*
 * Drives the real window through one user task per test. Each test opens a WindowSession, acts
 * through clicks, key presses or control values, and uses Until to wait for the runtime's reported
 * keys or the window's text to follow. Record keeps every text a status line shows, because some
 * texts are replaced before a poll could see them. Tests share the runtime, the config folder and
 * the logs folder, so each test ends with Close. Close also writes the saved settings that some
 * assertions read back.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using LiveFlow.Services;
using Xunit;
using static LiveFlow.Tests.TestSetup;

namespace LiveFlow.Tests;

/// <summary>What a user does in the window, one test per task, through the real window on the stand-in runtime, as a Free user.</summary>
public class WindowTests
{
    /// <summary>
    /// The handler adds each new Text value in order after this returns, so callers check the list
    /// with Any inside Until rather than reading it once.
    /// </summary>
    private static List<string> Record(TextBlock block)
    {
        var seen = new List<string>();
        block.PropertyChanged += (_, e) => { if (e.Property == TextBlock.TextProperty) seen.Add(block.Text ?? ""); };
        return seen;
    }

    [AvaloniaFact]
    public async Task Start_reaches_ready_with_the_runtime_lists()
    {
        var s = await WindowSession.Open();
        // The GPU line joins the first GPU's name with the runtime's name.
        Assert.True(await Until(() => s.Text("GpuText") == "Stand-in GPU 0 · stand-in runtime"));
        Assert.Equal(4, s.C<ComboBox>("SourceBox").ItemCount);
        Assert.True(await Until(() => s.Text("RuntimeStatusText").StartsWith("Input ")));
        Assert.Contains("Display ", s.Text("RuntimeStatusText"));
        Assert.False(s.C<TextBlock>("ErrorText").IsVisible);
        await s.Close();
    }

    [AvaloniaFact]
    public async Task Live_state_reaches_the_window()
    {
        var s = await WindowSession.Open();
        Assert.True(await Until(() => s.Text("WorkSizeText") == "1920x1080"));
        var profiles = s.C<ComboBox>("ProfileBox").Items.Cast<string>().ToList();
        // Peace / Settings must sit directly after Extreme / Overdrive in the list, so its index
        // is exactly one higher.
        Assert.Equal(profiles.IndexOf("Extreme / Overdrive") + 1, profiles.IndexOf("Peace / Settings"));
        Assert.Equal(new[] { "Stand-in GPU 0", "Stand-in GPU 1" }, s.C<ComboBox>("GpuBox").Items.Cast<string>());
        Assert.Matches(@"Pipeline \d+\.\d ms · Grab", s.Text("RuntimeStatusText"));
        // An error the engine reports is shown.
        await s.Live.SetAsync("window", "0:gone");
        // A window handle that cannot be found is expected to come back as an error that makes
        // ErrorText visible.
        Assert.True(await Until(() => s.C<TextBlock>("ErrorText").IsVisible));
        Assert.Equal("Window not found: 0:gone", s.Text("ErrorText"));
        // The controller's memory is read anew: a setting that holds 32 MB shows up in it.
        int ControllerMb() => int.Parse(Regex.Match(s.Text("RuntimeStatusText"), @"Controller (\d+) MB").Groups[1].Value);
        // The baseline is taken before the padding is sent, so that only the growth is measured.
        var before = ControllerMb();
        // 32 << 20 is 33,554,432 characters. The wait below asks only for growth of more than 24
        // MB, not the full 32.
        await s.Live.SetAsync("_padding", new string('x', 32 << 20));
        Assert.True(await Until(() => ControllerMb() > before + 24), $"Controller {ControllerMb()} MB, was {before} MB");
        await s.Close();
    }

    [AvaloniaFact]
    public async Task Dlss_switch_is_confirmed_and_the_end_key_switches_back()
    {
        var s = await WindowSession.Open();
        // Recording starts before the click because the confirmation can be replaced by later
        // status text.
        var status = Record(s.C<TextBlock>("RuntimeStatusText"));
        s.Click("DlssOff");
        // The Off choice has to reach the engine as nr false before its confirmation is looked
        // for.
        Assert.True(await s.EngineReports("nr", v => v.ValueKind == JsonValueKind.False));
        Assert.True(await Until(() => status.Any(t => t.StartsWith("DLSS 5 UI: Off confirmed"))));
        await Task.Delay(300); // one switch at a time: the gate opens shortly after the confirmation
        // The End key is expected to flip the same switch back, and its confirmation names End
        // instead of UI.
        s.W.KeyPress(Key.End, RawInputModifiers.None, PhysicalKey.End, null);
        Assert.True(await s.EngineReports("nr", v => v.ValueKind == JsonValueKind.True));
        Assert.True(await Until(() => status.Any(t => t.StartsWith("DLSS 5 End: On confirmed"))));
        await Task.Delay(300); // closing disposes the gate the switch still releases
        await s.Close();
    }

    [AvaloniaFact]
    public async Task Low_latency_off_then_the_pilot_turns_it_back_on()
    {
        var s = await WindowSession.Open();
        s.Click("LatencyOff");
        Assert.True(await s.EngineReports("low_latency", v => v.ValueKind == JsonValueKind.False));
        // Once low latency is off, the pilot panel reports it and offers a button that turns it
        // back on.
        Assert.True(await Until(() => s.Text("PilotTitle") == "Low Latency is off"));
        var action = s.C<Button>("PilotActionButton");
        Assert.Equal("Turn Low Latency on", action.Content);
        s.Click(action);
        Assert.True(await s.EngineReports("low_latency", v => v.ValueKind == JsonValueKind.True));
        Assert.True(await Until(() => s.Text("PilotTitle") == "Ready"));
        await s.Close();
    }

    [AvaloniaFact]
    public async Task Pro_toggles_stay_locked_while_free()
    {
        var s = await WindowSession.Open();
        // Each Pro-only control must be disabled for a Free user. The name is passed so a failure
        // shows which control it was.
        foreach (var name in new[] { "SrOn", "VrrOn", "MfgOn", "MfgPerformance", "FpsOn", "FpsLite", "MultiplierBox" })
            Assert.False(s.C<Control>(name).IsEnabled, name);
        Assert.Equal("×2", s.C<ComboBox>("MultiplierBox").SelectedItem);
        // Whatever is sent, a Free runtime never runs FLOW MFG or more than ×2.
        await s.Live.SetAsync("flow_mfg", true);
        await s.Live.SetAsync("flow_multiplier", 5);
        await s.Live.SetAsync("passes", 4);
        // Once passes reads 1 after a request for 4, flow_mfg and flow_multiplier are checked
        // directly. The runtime is expected to report false and 2 for them, not the sent true and
        // 5.
        Assert.True(await s.EngineReports("passes", v => v.GetInt32() == 1));
        Assert.False(s.Engine("flow_mfg")!.Value.GetBoolean());
        Assert.Equal(2, s.Engine("flow_multiplier")!.Value.GetInt32());
        await s.Close();
    }

    [AvaloniaFact]
    public async Task Headroom_off_and_auto_reach_the_status_line()
    {
        var s = await WindowSession.Open();
        // With headroom on Auto, the status line shows the Competitive share and the frame target.
        Assert.True(await Until(() => s.Text("RuntimeStatusText").Contains("Competitive 25% · Target 30 fps")));
        s.Click("HeadroomOff");
        Assert.True(await Until(() => s.Text("RuntimeStatusText").Contains("Headroom Off")));
        s.Click("HeadroomAuto");
        // Switching back to Auto brings back the Competitive text in place of Headroom Off.
        Assert.True(await Until(() => s.Text("RuntimeStatusText").Contains("Competitive 25%")));
        await s.Close();
    }

    [AvaloniaFact]
    public async Task Processing_sliders_reach_the_runtime()
    {
        var s = await WindowSession.Open();
        // Setting Value directly runs the window's change handler, so the engine receives 0.4 and
        // the label shows 40%.
        s.C<Slider>("SharpnessSlider").Value = 0.4;
        Assert.True(await s.EngineReports("sharpness", v => v.GetDouble() == 0.4));
        Assert.Equal("Sharpness  40%", s.Text("SharpnessLabel"));
        // The search is limited to the slider's parent, so a button with the same text elsewhere
        // in the window is not picked.
        s.Click(s.ButtonWith("Quality", within: (Control)s.C<Slider>("NetworkSlider").Parent!));
        Assert.True(await s.EngineReports("work_scale", v => v.GetDouble() == 0.75));
        // A work scale of 0.75 applied to 1920x1080 gives 1440x810.
        Assert.True(await Until(() => s.Text("WorkSizeText") == "1440x810"));
        await s.Close();
    }

    [AvaloniaFact]
    public async Task Frame_limit_is_sent_in_range_and_auto_toggles()
    {
        var s = await WindowSession.Open();
        var slider = s.C<Slider>("FrameLimitSlider");
        slider.Value = 90;
        Assert.True(await s.EngineReports("frame_limit", v => v.GetInt32() == 90));
        Assert.Equal("Frame limit  90 FPS", s.Text("FrameLimitLabel"));
        // Once the limit of 90 applies, the reported live_fps must settle at or below it.
        Assert.True(await Until(() => s.Engine("live_fps")!.Value.GetDouble() <= 90));
        slider.Value = 10;
        // A slider value of 10 is expected to reach the engine as a frame_limit of 0.
        Assert.True(await s.EngineReports("frame_limit", v => v.GetInt32() == 0));
        var auto = s.C<Button>("AutoCapBtn");
        Assert.Equal("Off", auto.Content);
        // The Auto button changes its content synchronously, so it is checked straight after each
        // click without waiting.
        s.Click(auto);
        Assert.Equal("Auto", auto.Content);
        s.Click(auto);
        Assert.Equal("Off", auto.Content);
        await s.Close();
    }

    [AvaloniaFact]
    public async Task Look_profile_peace_and_colour_reset()
    {
        var s = await WindowSession.Open();
        s.C<Slider>("BrightnessSlider").Value = 0.3;
        Assert.True(await s.EngineReports("brightness", v => v.GetDouble() == 0.3));
        s.C<ComboBox>("ProfileBox").SelectedItem = "Peace / Settings";
        // local_tone reading 0.95 shows that the profile's params have arrived. The other fields
        // are then read from the same snapshot.
        Assert.True(await s.EngineReports("params", p => p.GetProperty("local_tone").GetDouble() == 0.95));
        var p = s.Engine("params")!.Value;
        Assert.Equal((0.98, 1.0, -0.25), (p.GetProperty("intensity").GetDouble(), p.GetProperty("local_structure").GetDouble(), p.GetProperty("skin_structure").GetDouble()));
        // After the pick, the engine's profile key is still expected to read Extreme / Overdrive.
        Assert.Equal("Extreme / Overdrive", s.Engine("profile")!.Value.GetString());
        // Reset colours is expected to bring brightness back to 0, both in the engine and in its
        // label.
        s.Click(s.ButtonWith("Reset colours"));
        Assert.True(await s.EngineReports("brightness", v => v.GetDouble() == 0));
        Assert.Equal("Brightness  0%", s.Text("BrightnessLabel"));
        await s.Close();
    }

    [AvaloniaFact]
    public async Task Source_pick_and_reconnect()
    {
        var s = await WindowSession.Open();
        var box = s.C<ComboBox>("SourceBox");
        // Sources are matched by their Raw value, which joins a handle and a title with a colon.
        box.SelectedItem = box.Items.Cast<LiveFlow.Models.SourceOption>().First(o => o.Raw == "1A2B3C:Stand-in Game");
        Assert.True(await s.EngineReports("window_current", v => v.GetString() == "1A2B3C:Stand-in Game"));
        Assert.Equal("1A2B3C:Stand-in Game", s.Text("SourceSelectionText"));
        s.Click(s.ButtonWith("Reconnect"));
        // The last debug log in name order is taken as the current session's log, and the
        // reconnect must write the chosen source there.
        var log = Directory.GetFiles(ConfigService.LogsFolder, "*_debug_*.log").OrderBy(f => f).Last();
        Assert.True(await Until(() => File.ReadAllText(log).Contains("[screen] source: 1A2B3C:Stand-in Game")));
        await s.Close();
        // The pick is saved and restored on the next start.
        var cfg = ConfigService.Load();
        Assert.Equal(("window", "1A2B3C:Stand-in Game"), (cfg.SourceKind, cfg.SourceRaw));
    }

    [AvaloniaFact]
    public async Task Settings_motion_glass_fps_overlay_and_restart()
    {
        var s = await WindowSession.Open();
        // The second entry in the motion list selects the software backend.
        s.C<ComboBox>("MotionBox").SelectedIndex = 1;
        Assert.True(await s.EngineReports("motion_backend", v => v.GetString() == "software"));
        s.C<Slider>("GlassSlider").Value = 50;
        // The glass percentage becomes the window's opacity, so 50 gives 0.5.
        Assert.Equal(0.5, s.W.Opacity);
        Assert.Equal("Glass 50%", s.Text("GlassLabel"));
        var overlay = Field<FpsOverlayWindow>(s.W, "_fpsOverlay");
        Assert.True(overlay.IsVisible);
        s.Click("FpsButton");
        Assert.False(overlay.IsVisible);
        // The old process id is kept so that a restart is proven by a new id, not only by
        // IsRunning.
        var pid = Field<Process>(s.Live, "_process").Id;
        s.Click(s.ButtonWith("Restart"));
        Assert.True(await Until(() => Field<Process>(s.Live, "_process").Id != pid && s.Live.IsRunning));
        Assert.True(await Until(() => s.Text("StatusText").StartsWith("Ready")));
        await s.Close();
    }

    [AvaloniaFact]
    public async Task Presets_card_is_locked_while_free()
    {
        var s = await WindowSession.Open();
        Assert.False(s.C<Border>("PresetsCard").IsEnabled);
        Assert.Contains("default", s.C<ComboBox>("SavedPresetBox").Items.Cast<string>());
        await s.Close();
    }

    [AvaloniaFact]
    public async Task Activation_shows_the_refusal_and_stays_free()
    {
        // A licence server is started here, and the session is opened with licenceServerClosed
        // false so that the window talks to it.
        using var server = await LicenceTests.StartServer();
        try
        {
            var s = await WindowSession.Open(licenceServerClosed: false);
            Assert.True(await Until(() => s.Text("ServerText") == "LiveFlow Server · Online"));
            Assert.Equal(LicenseService.Hwid, s.C<TextBox>("LicHwidBox").Text);
            s.C<TextBox>("LicKeyBox").Focus();
            // KeyTextInput types into whichever control has focus, which is the key box focused
            // above.
            s.W.KeyTextInput("ABCD-EFGH-1234");
            s.Click("LicActivateBtn");
            Assert.True(await Until(() => s.Text("LicStatus") == "This licence key is not valid."));
            // After the refusal, the badge and LicenseService must both still report Free.
            Assert.Equal("FREE", s.Text("LicBadgeText"));
            Assert.False(LicenseService.IsPro);
            await s.Close();
        }
        finally { server.Kill(); }
    }

    [AvaloniaFact]
    public async Task Delete_key_compacts_and_closing_saves_and_stops()
    {
        var s = await WindowSession.Open();
        var height = s.W.Height;
        s.W.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
        // The first Delete compacts the window to a height of 105, and the second restores the
        // height it had before.
        Assert.Equal(105, s.W.Height);
        s.W.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
        Assert.Equal(height, s.W.Height);
        s.C<Slider>("GlassSlider").Value = 80;
        await s.Close();
        // Closing saves the settings, so the glass value set just before appears in manager.json.
        Assert.Contains("\"GlassPercent\": 80", File.ReadAllText(Path.Combine(ConfigService.Folder, "manager.json")));
    }

    /// <summary>
    /// A plain Fact, because only the hotkey service is exercised and no window is involved.
    /// </summary>
    [Fact]
    public void Closing_ends_the_hotkey_polling_quietly()
    {
        // Closing disposes the global hotkeys wherever their polling thread is; a throw there
        // would end the process.
        for (var i = 0; i < 100; i++)
        {
            var keys = new GlobalHotkeyService();
            keys.Start();
            // i % 20 gives delays from 0 to 19 ms, so Dispose lands at different points of the
            // polling loop.
            Thread.Sleep(i % 20);
            keys.Dispose();
        }
        // The final pause lets the last polling thread finish while the test is still running.
        Thread.Sleep(100);
    }

    [AvaloniaFact]
    public async Task A_silent_runtime_after_a_switch_is_restarted_and_logs_are_kept()
    {
        var s = await WindowSession.Open();
        // The switch comes first, because this test covers a runtime that goes silent after one.
        s.Click("DlssOff");
        Assert.True(await s.EngineReports("nr", v => v.ValueKind == JsonValueKind.False));
        var process = Field<Process>(s.Live, "_process");
        var status = Record(s.C<TextBlock>("RuntimeStatusText"));
        // SIGSTOP freezes the process without ending it, so it stays alive but sends nothing, and
        // only the hang watchdog can act.
        Process.Start("kill", $"-STOP {process.Id}")!.WaitForExit();
        // Up to 30 s is allowed, so the watchdog has time to notice the silence and start a new
        // process.
        Assert.True(await Until(() => Field<Process>(s.Live, "_process").Id != process.Id && s.Live.IsRunning, 30000));
        Assert.Contains(status, t => t.StartsWith("The engine has been silent for "));
        Assert.True(process.HasExited);
        var logs = Directory.GetFiles(ConfigService.LogsFolder, "*_debug_*.log").OrderBy(f => f).ToList();
        // logs[^2] is the log of the frozen session, and logs[^1] is the log of the session
        // started in its place.
        Assert.Contains("hang watchdog: no runtime packet", File.ReadAllText(logs[^2]));
        // The new session's log mirrors the stand-in's lines (the old mirror may still delete the
        // first Screen.log of the new runtime, so a reconnect is asked for until one shows).
        var asks = 0;
        Assert.True(await Until(() =>
        {
            if (File.ReadAllText(logs[^1]).Contains("[screen] source: ")) return true;
            // A reconnect is sent on the first poll and on every twentieth after it, not on every
            // poll.
            if (asks++ % 20 == 0) _ = s.Live.ActionAsync("retry_source");
            return false;
        }));
        await s.Close();
    }
}
