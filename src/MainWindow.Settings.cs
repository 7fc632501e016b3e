/*
 * Turns backend state into UI text and lists: a one-line pipeline timing summary, and the GPU and
 * monitor combo boxes. List updates reassign items and selection only when they differ from what
 * is shown, and they skip a box whose dropdown is open, so repeated polling leaves the user's
 * interaction alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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

public partial class MainWindow
{
    private static string BuildPerfLine(Dictionary<string, JsonElement> state)
    {
        // Read yields 0 for a missing key, a non-number, or a number that does not fit a double,
        // so one bad field zeroes only its own stage.
        double Read(JsonElement obj, string key)
        {
            if (obj.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number)
                return value.TryGetDouble(out double d) ? d : 0;
            return 0;
        }
        if (!state.TryGetValue("perf_ms", out var perf) || perf.ValueKind != JsonValueKind.Object)
            return "Pipeline —";
        double grab = Read(perf, "grab");
        double guides = Read(perf, "guides");
        double send = Read(perf, "send");
        double recv = Read(perf, "recv");
        double show = Read(perf, "show");
        double fullResize = Read(perf, "resize_full");
        double total = grab + guides + send + recv + show + fullResize;
        // When every stage is zero or tiny a warming message is shown, so no Hot stage is picked
        // from zeros.
        if (total <= 0.001) return "Pipeline warming up…";
        // Example: grab 2.0, guides 0.5, send 0.3, recv 6.1, show 1.2, resize 0 give total 10.1
        // and Hot Worker 6.1. Guides, Send and Resize add to the total but appear only when
        // hottest; on a tie the earlier entry wins, since OrderByDescending is stable.
        var bottleneck = new[]
        {
            ("Grab", grab), ("Guides", guides), ("Send", send), ("Worker", recv),
            ("Show", show), ("Resize", fullResize)
        }.OrderByDescending(x => x.Item2).First();
        return $"Pipeline {total:0.0} ms · Grab {grab:0.0} · Worker {recv:0.0} · Show {show:0.0} · Hot {bottleneck.Item1} {bottleneck.Item2:0.0} ms";
    }

    private static void SetStringItems(ComboBox box, List<string> list, string selected)
    {
        // Items are reassigned only when the contents differ, and the selection only when it
        // differs, so an unchanged state causes no reassignment.
        if (box.ItemsSource is not List<string> current || !current.SequenceEqual(list))
            box.ItemsSource = list;
        if (!Equals(box.SelectedItem, selected))
            box.SelectedItem = selected;
    }

    private void UpdateSettingsLists(Dictionary<string, JsonElement> state)
    {
        if (state.TryGetValue("gpus", out var gpus) && gpus.ValueKind == JsonValueKind.Array)
        {
            // Non-string entries and blank names are dropped before comparison.
            var list = gpus.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "").Where(x => !String.IsNullOrWhiteSpace(x)).ToList();
            var box = C<ComboBox>("GpuBox");
            string? current = state.TryGetValue("gpu", out var g) && g.ValueKind == JsonValueKind.String ? g.GetString() : null;
            // When the reported gpu is not in the list the first entry is chosen, and an empty
            // list selects null; nothing changes while the dropdown is open.
            if (!box.IsDropDownOpen) SetStringItems(box, list, list.FirstOrDefault(x => x == current) ?? list.FirstOrDefault());
        }
        if (state.TryGetValue("monitors", out var monitors) && monitors.ValueKind == JsonValueKind.Array)
        {
            var list = monitors.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "").Where(x => !String.IsNullOrWhiteSpace(x)).ToList();
            var box = C<ComboBox>("MonitorBox");
            string? current = state.TryGetValue("monitor", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
            if (!box.IsDropDownOpen) SetStringItems(box, list, list.FirstOrDefault(x => x == current) ?? list.FirstOrDefault());
        }
    }
}
