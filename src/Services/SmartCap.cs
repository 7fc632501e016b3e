using System;

namespace LiveFlow.Services;

/// <summary>Inputs sampled each poll.</summary>
public readonly record struct CapInput(
    bool Running, bool Mfg, int Multiplier,
    double InputFps, double LatencyMs, double SecondsSinceMfgOn,
    int CurrentCap, bool NetworkOn = true);

/// <summary>
/// ONE limiter. Enthusiast mode caps at most HALF the display refresh, snapped to a
/// clean divisor of the refresh. The cap only ever steps DOWN while real frames
/// undershoot it. Toggle off = the applied cap is cleared; a cap the plugin already
/// has is left untouched.
/// </summary>
public sealed class SmartCap
{
    public const double SettleSeconds = 5.0;
    public const int MinCap = 30;
    public const int MaxCap = 480;
    public const int TargetRealFps = 60;        // the real frames you want
    private int _appliedMult;

    public int RefreshHz { get; set; }          // display refresh
    public int AppliedCap { get; private set; }

    /// <summary>Cap of TargetRealFps per multiplier step, never above half the refresh,
    /// snapped down to a clean divisor of the refresh.</summary>
    public int StartCap(int multiplier)
        => Math.Clamp(SnapDown(Math.Min(TargetRealFps * Math.Clamp(multiplier, 2, 6), HalfRefresh), RefreshHz), MinCap, MaxCap);

    /// <summary>Pull an arbitrary cap DOWN to one that divides the refresh into a whole
    /// number of panel scanouts (RefreshHz/k). A cap that is not such a divisor makes the
    /// framerate float between the two neighbouring divisors - that float IS the in-game
    /// fps wiggle. Any cap you set, typed by hand or dragged, goes through this.</summary>
    public static int SnapDown(int cap, int hz)
    {
        // If the refresh is below 40 Hz or the ask is below 20, the cap is returned unsnapped.
        if (hz < 40 || cap < 20) return cap;
        // Only divisors of at least 20 fps are tried. The 3% slack lets a cap sit just above the
        // ask: 144 Hz with cap 70 gives 72, and cap 100 gives 72.
        for (int k = 1; k <= hz / 20; k++)
        {
            if (hz % k != 0) continue;
            int d = hz / k;                 // a whole number of panel cycles per displayed frame
            if (d <= cap * 1.03) return d;  // highest divisor that does not exceed the ask
        }
        // Reached when no allowed divisor fits. For example, 41 Hz with cap 30 stays 30.
        return cap;                         // absurd true refresh: change nothing
    }

    // step the cap DOWN while real frames undershoot it. At most 4 steps per session.
    // Never INCREASES - new caps only set when controls change.
    private int _steps;                   // step-down count this session
    private const int MaxStepDowns = 4;
    private double _fill;                 // smoothed fill toward the target
    private DateTime _looseSince;
    private const int TightenSeconds = 10;
    private DateTime _lastAdjust;

    /// <summary>
    /// The result stays within MinCap..MaxCap even for very low or very high refresh rates.
    /// </summary>
    public int HalfRefresh => Math.Clamp((int)Math.Round(RefreshHz / 2.0), MinCap, MaxCap);

    /// <summary>Force the half cap and defend it - used to recapture the latency window
    /// while real frames still undershoot (otherwise a loose plugin cap sticks forever).</summary>
    public int ForceHalf(int multiplier, DateTime now)
    {
        AppliedCap = StartCap(Math.Clamp(multiplier, 2, 6));
        // Recorded so Step can tell when the multiplier changes.
        _appliedMult = Math.Clamp(multiplier, 2, 6);   // later mult changes must RE-CAP
        _lastAdjust = now; _steps = 0; _fill = 0; _looseSince = default;
        return AppliedCap;
    }

    public int? Step(DateTime now, in CapInput s)
    {
        // 0 means clear the applied cap. null means no change, and is returned when nothing had
        // been applied.
        if (!s.Running || !s.Mfg) { bool was = AppliedCap > 0; Reset(); return was ? 0 : null; }
        if (RefreshHz < 40) return null;   // display refresh unknown yet
        // The smoothing is dropped but AppliedCap is kept.
        if (!s.NetworkOn) { _fill = 0; _looseSince = default; return null; }
        int mult = Math.Clamp(s.Multiplier, 2, 6);

        if (AppliedCap <= 0)   // enthusiast: capping at (refresh / 2)
        {
            if (s.CurrentCap > 0) return null;   // plugin already caps - leave it be
            // Engaging needs at least 25 real fps, while stepping only needs 15.
            if (s.SecondsSinceMfgOn < SettleSeconds || s.LatencyMs > 45 || s.InputFps < 25) return null;
            return ForceHalf(mult, now);
        }

        // multiplier changed: cancel the settle so the new cap lands fast.
        if (mult != _appliedMult)
        {
            _appliedMult = mult; _fill = 0; _looseSince = default; _steps = 0;
            int fast = StartCap(mult);
            // Already at the new start cap, so there is nothing to send.
            if (AppliedCap == fast) return null;
            AppliedCap = fast; _lastAdjust = now;
            return fast;
        }

        if (s.SecondsSinceMfgOn < SettleSeconds || s.LatencyMs > 45 || s.InputFps < 15) return null;

        // Adaptive step-down, PERSISTENT by design: you step toward the real frame rate
        // only while real frames genuinely undershoot - and it STAYS there. It does NOT
        // step back up the moment fill recovers, so it cannot oscillate.
        // fill = realFps*mult/cap, smoothed; at most 4 step-downs per session;
        // 10s of sustained looseness between steps.
        double fill = s.InputFps * mult / Math.Max(1, AppliedCap);
        // A zero _fill, after any reset, seeds the average with the raw sample. After that, each
        // sample weighs 10%.
        _fill = _fill <= 0 ? fill : _fill * 0.9 + fill * 0.1;

        // Any near-full sample restarts the 10 s looseness timer.
        if (_fill >= 0.90) { _looseSince = default; return null; }         // at/near target: hold the cap

        if (_looseSince == default) _looseSince = now;
        if (_steps >= MaxStepDowns) return null;
        if (now - _looseSince < TimeSpan.FromSeconds(TightenSeconds)) return null;
        // A step needs both 10 s of looseness and 10 s since the last cap change.
        if (now - _lastAdjust < TimeSpan.FromSeconds(TightenSeconds)) return null;

        // step down one notch straight toward the target (never past it).
        int step = SnapDown((int)Math.Round(AppliedCap * _fill * 0.98), RefreshHz);
        // Cleared even when the step is rejected, so the next attempt waits another full window.
        _looseSince = default; _fill = 0; _lastAdjust = now;
        // A cap is never raised here and never dropped below MinCap.
        if (step >= AppliedCap || step < MinCap) return null;
        _steps++; AppliedCap = step;
        return step;
    }

    public void Reset()
    {
        AppliedCap = 0; _appliedMult = 0; _steps = 0; _fill = 0;
        _looseSince = default; _lastAdjust = default;
    }
}
