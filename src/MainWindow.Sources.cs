/*
 * Rebuilds the capture source list from backend state and chooses which entry to select. The
 * choice goes to a pending pick first, then the saved config source, matched exactly or, for
 * windows, by title after ':'. After that it tries the backend's current source, then the first
 * entry. The combo box list is replaced only when the (Kind, Raw) pairs change. The overlay
 * cadence is refreshed on a source change or every 5 s. While the live session runs and the
 * backend has not confirmed the saved source, it is re-sent at most every 1.2 s.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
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

public partial class MainWindow
{
    private void UpdateSources(Dictionary<string, JsonElement> state, bool force)
    {
        var options = new List<SourceOption>();
        // Monitors are listed before windows; empty strings are skipped, and each option uses the
        // same string as Raw and Display.
        if (state.TryGetValue("monitors", out var monitors) && monitors.ValueKind == JsonValueKind.Array)
            foreach (var m in monitors.EnumerateArray())
                if (m.ValueKind == JsonValueKind.String && (m.GetString() ?? "").Length > 0)
                    options.Add(new SourceOption { Kind = "monitor", Raw = m.GetString()!, Display = m.GetString()! });
        if (state.TryGetValue("windows", out var windows) && windows.ValueKind == JsonValueKind.Array)
            foreach (var w in windows.EnumerateArray())
                if (w.ValueKind == JsonValueKind.String && (w.GetString() ?? "").Length > 0)
                    options.Add(new SourceOption { Kind = "window", Raw = w.GetString()!, Display = w.GetString()! });
        // With no sources the previous _sources list and box items stay as they are; only the hint
        // and selection display are cleared.
        if (options.Count == 0)
        {
            C<TextBlock>("SourceHint").Text = "No video sources reported yet.";
            UpdateSourceSelectionDisplay(null);
            return;
        }
        // Changes are compared by Kind and Raw only; force rebuilds the list even when nothing
        // differs.
        var changed = force || _sources.Count != options.Count || !_sources.Select(x => (x.Kind, x.Raw)).SequenceEqual(options.Select(x => (x.Kind, x.Raw)));
        if (changed)
            _sources = options;

        var box = C<ComboBox>("SourceBox");
        if (changed)
            box.ItemsSource = _sources;
        string windowCurrent = state.TryGetValue("window_current", out var wc) && wc.ValueKind == JsonValueKind.String ? wc.GetString() ?? "" : "";
        string mon = state.TryGetValue("monitor", out var m2) && m2.ValueKind == JsonValueKind.String ? m2.GetString() ?? "" : "";
        // Prefer the captured window over the monitor the backend reports.
        string current = !String.IsNullOrWhiteSpace(windowCurrent) ? windowCurrent : mon;
        // A pending pick is cleared once the backend reports it as current.
        if (_pendingSource == current) _pendingSource = null;

        // A saved window pick can change between runs. Match the saved source exactly first,
        // then windows by the title that follows the ':' in each source row.
        SourceOption? sticky = null;
        if (!String.IsNullOrWhiteSpace(_cfg.SourceRaw))
        {
            sticky = _sources.FirstOrDefault(x => x.Raw == _cfg.SourceRaw &&
                (String.IsNullOrWhiteSpace(_cfg.SourceKind) || x.Kind == _cfg.SourceKind));
            if (sticky is null && _cfg.SourceKind == "window")
            {
                // Only the text after the first ':' counts as the title, so a saved "a:Game"
                // matches a new row "b: game" ignoring case, and SourceRaw is rewritten and saved.
                // A saved value with no ':' gets no title fallback.
                int sep = _cfg.SourceRaw.IndexOf(':');
                string oldTitle = sep >= 0 ? _cfg.SourceRaw[(sep + 1)..].Trim() : "";
                if (!String.IsNullOrWhiteSpace(oldTitle))
                {
                    sticky = _sources.FirstOrDefault(x => x.Kind == "window" &&
                        x.Raw.Contains(':') &&
                        String.Equals(x.Raw[(x.Raw.IndexOf(':') + 1)..].Trim(), oldTitle, StringComparison.OrdinalIgnoreCase));
                    if (sticky is not null && sticky.Raw != _cfg.SourceRaw)
                    {
                        _cfg.SourceRaw = sticky.Raw;
                        ConfigService.Save(_cfg);
                    }
                }
            }
        }
        string wantedRaw = _pendingSource ?? sticky?.Raw ?? current;
        // If wantedRaw is not in the list the backend's current source is used, then the first
        // entry, so selected is never null here.
        var selected = _sources.FirstOrDefault(x => x.Raw == wantedRaw) ??
                       _sources.FirstOrDefault(x => x.Raw == current) ?? _sources[0];
        if (!box.IsDropDownOpen && !ReferenceEquals(box.SelectedItem, selected))
            box.SelectedItem = selected;
        UpdateSourceSelectionDisplay(selected);
        bool sourceSynced = selected.Raw == current;
        string sourceText = selected.Kind == "window" ? "window capture" : "monitor capture";
        // Refresh the overlay cadence when the source changes, and at least every 5 seconds.
        string cadenceKey = selected.Kind + "|" + selected.Raw;
        // With the same key, a call 3 s after the last refresh does nothing, while one 5 s after
        // refreshes the cadence without repainting the game UI.
        bool cadenceRefresh = cadenceKey != _cadenceKey || (DateTime.UtcNow - _lastCadenceAt) >= TimeSpan.FromSeconds(5);
        if (cadenceRefresh)
        {
            // The game UI is only repainted when the source itself changed.
            if (cadenceKey != _cadenceKey) _gameUiDirty = true;
            _cadenceKey = cadenceKey;
            _lastCadenceAt = DateTime.UtcNow;
            UpdateOverlayCadence(selected);
            if (_gameUiDirty) { _gameUiDirty = false; UpdateGameUi(); }
        }
        C<TextBlock>("SourceHint").Text = sourceSynced
            ? $"{_sources.Count} sources · {sourceText} · {_detectedRefreshHz} Hz display"
            : $"{_sources.Count} sources · restoring {sourceText}… · {_detectedRefreshHz} Hz display";

        // Keep reissuing the saved selection until the backend confirms it.
        if (sticky is not null && !sourceSynced &&
            _live.IsRunning && (DateTime.UtcNow - _lastStickySourceApply) > TimeSpan.FromMilliseconds(1200))
        {
            _lastStickySourceApply = DateTime.UtcNow;
            _pendingSource = sticky.Raw;
            _ = RestoreStickySourceAsync(sticky);
        }
    }

    private async Task RestoreStickySourceAsync(SourceOption source)
    {
        // Any kind other than "monitor" is sent as "window".
        try { await _live.SetAsync(source.Kind == "monitor" ? "monitor" : "window", source.Raw); }
        catch (Exception ex) { CrashLogger.Write("RestoreStickySource", ex); }
    }
}
