namespace LiveFlow.Models;

/// <summary>Shared profile model.</summary>
public sealed class LiveFlowConfig
{
    /// <summary>
    /// This is a shallow copy. Every property is a value type or an immutable string, so editing
    /// the copy never touches the original.
    /// </summary>
    public LiveFlowConfig Clone() => (LiveFlowConfig)MemberwiseClone();

    public bool   Dlss5 { get; set; }
    public bool   SuperResolution { get; set; } = false;
    public int    Style { get; set; } = 2;
    public double Intensity { get; set; } = 1.0;
    public double LocalTone { get; set; } = 1.5;
    public double LocalStructure { get; set; } = 1.5;
    public double SkinStructure { get; set; } = 1.5;
    public string MotionBackend { get; set; } = "nvofa";   // nvofa | optical_flow

    public bool   Vrr { get; set; }
    public bool   FlowMfg { get; set; }
    public bool   FlowPerformance { get; set; }
    public bool   AdaptiveNetworkScale { get; set; }
    public bool   FpsCounter { get; set; } = true;
    public int    GlassPercent { get; set; } = 68;
    public bool   MultiplierHotkeys { get; set; } = true;
    public bool   GamePresets { get; set; } = true;
    public int    Passes { get; set; } = 1;
    public double NetworkScale { get; set; } = 1.0;
    public bool   LowLatency { get; set; } = true;
    /// <summary>
    /// The default of 6 is the top of the 2..6 range that SmartCap clamps multipliers into.
    /// </summary>
    public int    FlowMultiplier { get; set; } = 6;
    public bool   MfgHeadroomAuto { get; set; } = true;
    public double MfgGpuReserve { get; set; } = 0.25;
    public double MfgGpuTargetUtil { get; set; } = 0.88;
    public bool   AutoFrameCap { get; set; } = true;
    public bool   FpsPrevAutoCap { get; set; } = true;
    public bool   FpsPrevDlss5 { get; set; } = true;
    public double Sharpness { get; set; } = 0.02;
    public double Denoiser { get; set; } = 0.03;
    public double EdgeSmoothing { get; set; } = 0.04;
    public int    FrameLimit { get; set; }   // 0 = off; else a cap in fps
    public bool   FpsMode { get; set; }      // FpsLite playback mode on/off
    public bool   FpsLite { get; set; }      // legacy "3rd-person friendly" flag (back-compat)
    public double Brightness { get; set; }
    public double Contrast { get; set; }
    public double Saturation { get; set; }
    public double Warmth { get; set; }
    public double Split { get; set; }

    public string Profile { get; set; } = "Extreme / Overdrive";
    public bool   SkipStatic { get; set; }
    public bool   AmdMode { get; set; } = false;
    public bool   ForceAmdEngine { get; set; } = false;

    // HUD / GUI behaviour
    public bool   AutoHideGui { get; set; } = true;        // hide the overlay when LiveFlow loses focus

    // path of the MOD FILES ROOT (the folder holding native\ and dlss 5\).
    public string ModFilesPath { get; set; } = "";

    // SOURCE = what LiveFlow should capture (desktop, a game window, a .trx, or auto).
    public string SourceKind { get; set; } = "";                 // auto | desktop | window | file
    /// <summary>
    /// The source fields default to empty strings rather than null, so a fresh profile needs no
    /// null checks.
    /// </summary>
    public string SourceRaw  { get; set; } = "";                 // window/exe name or trx path
}

/// <summary>One capture source on the radar (a game window or a .trx replay).</summary>
public sealed class SourceOption
{
    /// <summary>
    /// These are required init properties. Every SourceOption must set all three in its
    /// initializer, and they cannot change afterwards.
    /// </summary>
    public required string Kind    { get; init; }   // auto | desktop | window | file
    public required string Raw     { get; init; }   // exact window name OR trx path
    public required string Display { get; init; }   // what the dropdown shows
    /// <summary>
    /// Controls that render items through ToString show Display instead of the type name.
    /// </summary>
    public override string ToString() => Display;
}
