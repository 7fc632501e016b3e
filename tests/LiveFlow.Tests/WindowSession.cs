/*
 * Opens the real main window the way a start does and gives each test one handle on it. Open
 * places the runtime, deletes the saved manager settings, hooks the LiveFlowService events and
 * waits for Ready. The State handler keeps the latest key-value snapshot the runtime sent, and
 * Engine and EngineReports read that snapshot. Stopped sets a flag that Close clears and then
 * waits on. Click sends real pointer input at a control's centre, so the window's own handlers
 * run. Every session must end with Close so the runtime has stopped before the next test.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using LiveFlow.Services;
using Xunit;
using static LiveFlow.Tests.TestSetup;

namespace LiveFlow.Tests;

/// <summary>The real MainWindow, started as the program starts it, on the stand-in runtime.</summary>
public sealed class WindowSession
{
    public MainWindow W { get; private set; } = null!;
    public LiveFlowService Live { get; private set; } = null!;
    /// <summary>
    /// Volatile so that polling in Until sees a snapshot set by the State handler, whichever thread
    /// raises the event.
    /// </summary>
    private volatile Dictionary<string, JsonElement>? _last;
    private volatile bool _stopped;
    public Dictionary<string, JsonElement>? Last => _last;

    public static async Task<WindowSession> Open(bool licenceServerClosed = true)
    {
        PlaceRuntime();
        File.Delete(Path.Combine(ConfigService.Folder, "manager.json"));
        if (licenceServerClosed) PointLicenceAt($"http://127.0.0.1:{LicenceTests.FreePort()}/");
        var s = new WindowSession { W = new MainWindow() };
        s.Live = Field<LiveFlowService>(s.W, "_live");
        s.Live.State += state => s._last = state;
        s.Live.Stopped += () => s._stopped = true;
        s.W.Show();
        // Ready alone is not enough, because tests also need a first state snapshot and a filled
        // source list before they act.
        Assert.True(await Until(() => s.Text("StatusText").StartsWith("Ready") && s.Last != null
            && s.C<ComboBox>("SourceBox").ItemCount > 0), "the window did not reach Ready");
        return s;
    }

    public T C<T>(string name) where T : Control => Control<T>(W, name);
    public string Text(string name) => C<TextBlock>(name).Text ?? "";

    /// <summary>The stand-in's last reported value of a key, or null.</summary>
    public JsonElement? Engine(string key) => Last is { } s && s.TryGetValue(key, out var v) ? v : null;

    public Task<bool> EngineReports(string key, Func<JsonElement, bool> test, int timeoutMs = 15000) =>
        Until(() => Engine(key) is { } v && test(v), timeoutMs);

    /// <summary>Clicks a control with the mouse, after scrolling it into view.</summary>
    public void Click(Control c)
    {
        c.BringIntoView();
        Dispatcher.UIThread.RunJobs();
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), W)!.Value;
        W.MouseDown(p, MouseButton.Left, RawInputModifiers.None);
        W.MouseUp(p, MouseButton.Left, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();
    }

    public void Click(string name) => Click(C<Control>(name));

    public Button ButtonWith(string content, Control? within = null) =>
        (within ?? W).GetLogicalDescendantsOf<Button>().First(b => Equals(b.Content, content));

    public async Task Close()
    {
        // Cleared first so that a Stopped raised earlier cannot satisfy the wait below.
        _stopped = false;
        W.Close();
        Assert.True(await Until(() => _stopped), "the runtime did not stop");
    }
}

internal static class LogicalTreeHelpers
{
    public static IEnumerable<T> GetLogicalDescendantsOf<T>(this Control root) =>
        Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(root).OfType<T>();
}
