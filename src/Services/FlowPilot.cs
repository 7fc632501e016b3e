using System;

namespace LiveFlow.Services;

public readonly record struct PilotInput(
    bool Running,
    bool Mfg,
    int Multiplier,
    int Passes,
    bool LowLatency,
    double LatencyMs,
    double InputFps,
    double DisplayFps,
    double GpuUtil,
    double SecondsSinceMfgOn,
    int RefreshHz,
    int AutoCap = 0,
    bool SourceIsDisplay = false);

public enum PilotLevel { Idle, Good, Calibrating, Warn, Bad }

/// <summary>What the Pilot offers to do. The MainWindow applies it through its own
/// handlers — the Pilot itself never touches the UI or the engine (testable, no side effects).</summary>
public enum PilotAction { None, EnableLowLatency, LimitPasses, LowerMultiplier, SuggestMultiplier }

public sealed record PilotReport(
    PilotLevel Level,
    string Title,
    string Detail,
    PilotAction Action = PilotAction.None,
    string ActionLabel = "",
    int ActionValue = 0);

public static class FlowPilot
{
    /// <summary>FLOW settles its resolution thresholds ~4 s after (re)start. Inside this
    /// window its own numbers (latency, Auto cap) are a calibration artifact.</summary>
    public const double CalibrationWindowS = 4.0;

    /// <summary>The multiplier that brings a 60 fps source to about half the refresh rate,
    /// clamped to ×2…×6.</summary>
    public static int RecommendedMultiplier(int refreshHz) =>
        Math.Clamp((int)Math.Ceiling(refreshHz / 2.0 / 60.0 - 1e-9), 2, 6);

    /// <summary>
    /// Checks run in priority order and the first match wins, so a stopped runtime or Low Latency
    /// being off hides every later warning.
    /// </summary>
    public static PilotReport Evaluate(in PilotInput s)
    {
        if (!s.Running)
            return new PilotReport(PilotLevel.Idle, "Runtime stopped", "Start the runtime to see live flow health.");

        // Achieved multiplier; 0 when input fps is 1 or less, which keeps a division by near zero
        // out of the GPU check. Example: 40 in, 110 out gives ×2.75.
        var mult = s.InputFps > 1 ? s.DisplayFps / s.InputFps : 0;
        var detail = $"{(s.LatencyMs > 0 ? $"{s.LatencyMs:0} ms" : "— ms")} · {s.InputFps:0} → {s.DisplayFps:0} fps"
                     + (s.Mfg && mult >= 1.05 ? $" · ×{mult:0.0}" : "");

        if (!s.LowLatency)
            return new PilotReport(PilotLevel.Bad, "Low Latency is off",
                s.Mfg ? "With FLOW MFG this costs ~250 ms of input delay. Turn it on."
                      : "Measured 130–200 ms of input delay without it, even with MFG off. Turn it on.",
                PilotAction.EnableLowLatency, "Turn Low Latency on");

        // ×5 and above with more than 2 passes saturates the GPU; 2 passes are sustainable.
        if (s.Mfg && s.Multiplier >= 5 && s.Passes > 2)
            return new PilotReport(PilotLevel.Warn, $"{s.Passes} passes at ×{s.Multiplier} saturate the GPU",
                "Measured: real fps drops to 3–9 for ~20 s. 2 passes are the safe maximum here.",
                PilotAction.LimitPasses, "Limit to 2 passes", 2);

        var calibrating = s.SecondsSinceMfgOn < CalibrationWindowS;
        // Only high latency or low input fps count as calibration noise here; a healthy reading
        // inside the window falls through to the normal checks.
        if (calibrating && (s.LatencyMs > 45 || s.InputFps < 40))
            return new PilotReport(PilotLevel.Calibrating, "Calibrating Low Latency…",
                $"One-off measurement, ~{Math.Max(1, (int)Math.Ceiling(CalibrationWindowS - s.SecondsSinceMfgOn))} s left. Latency settles right after.");

        // GPU full AND the multiplier is not reached → offer a lower one.
        if (s.Mfg && s.Multiplier >= 3 && s.GpuUtil >= 94 && mult > 0 && mult < s.Multiplier * 0.6
            && s.DisplayFps < s.RefreshHz * 0.85)
        {
            // Rounds the achieved multiplier and keeps it below the current one, never under ×2.
            // Example: ×4 set, ×2.3 achieved gives ×2.
            var next = Math.Clamp((int)Math.Floor(mult + 0.5), 2, s.Multiplier - 1);
            return new PilotReport(PilotLevel.Warn, $"GPU is full - ×{s.Multiplier} is not reachable",
                $"You get about ×{mult:0.0}. ×{next} would run with more headroom and less latency.  {detail}",
                PilotAction.LowerMultiplier, $"Switch to ×{next}", next);
        }

        // Capturing the whole display also pushes the desktop through the pipeline; a game window avoids that.
        if (s.Mfg && s.SourceIsDisplay && s.SecondsSinceMfgOn >= 6)
            return new PilotReport(PilotLevel.Warn, "Source is the whole display",
                "A game window as SOURCE runs smoother (no desktop mirror to process). Pick the game in the list below.");

        if (s.Mfg && s.LatencyMs > 45)
            return new PilotReport(PilotLevel.Warn, "Latency is high", detail + ". Try a lower multiplier or network scale.");

        // Once the Auto cap is known, compare the current multiplier with the one that fits the refresh rate.
        if (s.Mfg && s.AutoCap > 0 && s.RefreshHz >= 60 && s.SecondsSinceMfgOn >= 12)
        {
            // Example: 144 Hz gives 144 / 2 / 60 = 1.2, rounded up to 2; 360 Hz gives exactly 3,
            // and the 1e-9 stops floating error from pushing that to 4.
            var rec = RecommendedMultiplier(s.RefreshHz);

            if (s.Multiplier > rec)
                return new PilotReport(PilotLevel.Good, $"Flow is healthy - ×{rec} fits better",
                    $"{detail}. ×{rec} shows the same fps with more real frames and less latency.",
                    PilotAction.SuggestMultiplier, $"Switch to ×{rec}", rec);

            // GpuUtil >= 0 excludes a negative reading; the fps test requires the source to
            // already hold about 95 % of the Auto cap divided by the current multiplier.
            if (s.Multiplier < rec && s.GpuUtil >= 0 && s.GpuUtil < 82
                && s.InputFps >= 0.95 * s.AutoCap / s.Multiplier)
                return new PilotReport(PilotLevel.Good, $"Flow is healthy - ×{rec} is within reach",
                    $"{detail}. The GPU has headroom: ×{rec} would reach {Math.Min(60 * rec, s.RefreshHz / 2)} fps shown.",
                    PilotAction.SuggestMultiplier, $"Switch to ×{rec}", rec);
        }

        if (s.Mfg)
            return new PilotReport(PilotLevel.Good, "Flow is healthy", detail
                + (s.AutoCap > 0 ? $" · Auto cap {s.AutoCap}" : ""));

        // Reached only when the runtime is on and MFG is off, with Low Latency already on.
        return new PilotReport(PilotLevel.Good, "Ready", "MFG off · " + detail);
    }
}
