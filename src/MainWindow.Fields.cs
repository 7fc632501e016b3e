using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using LiveFlow.Models;
using LiveFlow.Services;

namespace LiveFlow;

/// <summary>The window's state, constants, state readers, Win32 imports and constructor.</summary>
public partial class MainWindow : Window
{
    // FLOW settles about 4 s after a (re)start (FlowPilot.CalibrationWindowS).
    private const int MfgSettleMs = 4000;
    private const int DlssToggleCooldownMs = 1500;
    // The Peace profile's local tone.
    private const double PeaceLocalTone = 0.95;
    // Multiplier box labels: index = factor − 2.
    private static readonly string[] FlowMultipliers = { "×2", "×3", "×4", "×5", "×6" };

    private LiveFlowConfig _cfg;
    private readonly LiveFlowService _live = new();
    private readonly SmartCap _smartCap = new();
    private readonly GlobalHotkeyService _globalHotkeys = new();
    private readonly SemaphoreSlim _dlssTransitionGate = new(1, 1);
    private readonly SemaphoreSlim _fpsGate = new(1, 1);
    private readonly Dictionary<string, DateTime> _localWriteUntil = new();
    private readonly Dictionary<string, CancellationTokenSource> _setDebounce = new();
    private readonly List<double> _fpsCapSamples = new();
    private readonly object _stateGate = new();

    private DispatcherTimer? _guiRecovery, _topBurst, _hangWatch, _multKeyTimer, _serverTimer, _licRefreshTimer, _licGuardTimer;
    private int _guiRecoveryTicks, _topBurstTicks;
    private CancellationTokenSource? _configSaveDebounce;
    private FpsOverlayWindow? _fpsOverlay;
    private DlssToastWindow? _dlssToast;

    private bool _updatingUi, _loaded, _compact, _licReveal, _licenseApplied, _managerActive, _guiChangeActive;
    private bool _mfgOffPending, _fpsCapPending, _fpsCapApplied, _autoPausedByManual, _prevMfg, _gameUiDirty;
    private bool _litePrevPerf;
    private double _litePrevScale = 1.0;
    private string? _draggingSliderKey;
    private int _detectedRefreshHz = 60;
    private int _multKeyTarget, _limitFixes;
    private double _expandedHeight = 680;

    private List<SourceOption> _sources = new();
    private string? _pendingSource, _gameKey, _gameKeyRaw, _cadenceKey;
    private SourceOption? _cadenceSource;
    private volatile bool _cadenceHasSource;
    private int _cadenceBusy, _stateDirty;
    private long _lastStatePacketTicks;
    private Dictionary<string, JsonElement>? _lastState, _pendingUiState;
    private bool? _lastConfirmedDlssState;

    private DateTime _mfgOnAt, _runtimeUpAt, _fpsCapStart, _fpsCapFrom, _limitMismatchSince, _lastStickySourceApply;
    private DateTime _lastMfgCommandAt, _lastDlssCommandAt, _hangHandledFor, _lastGuiChangeAt;
    private DateTime _lastControlRefresh, _lastSourceRefresh, _lastListRefresh, _lastMemorySample, _lastCadenceAt;

    private double _lastLiveFps, _lastDisplayFps;
    private int _lastMult;
    private string _lastPerfLine = "";
    private long _managerWorkingSetMb, _managerManagedMb;
    private PilotAction _pilotAction;
    private int _pilotValue;
    private string? _pilotColor;

    public MainWindow()
    {
        InitializeComponent();
        _cfg = ConfigService.Load();
        _live.State += OnRuntimeState;
        _live.Log += line => Dispatcher.UIThread.Post(() => AppendStatus(line));
        _live.Stopped += () => Dispatcher.UIThread.Post(() => SetReady(false, "Runtime stopped"));
        _globalHotkeys.MultiplierKeys = _cfg.MultiplierHotkeys;
        _globalHotkeys.EndPressed += () => Dispatcher.UIThread.Post(() => DlssHotkey_Click(this, new RoutedEventArgs()));
        _globalHotkeys.DeletePressed += () => Dispatcher.UIThread.Post(OnGlobalOverlayKey);
        _globalHotkeys.MultUpPressed += () => Dispatcher.UIThread.Post(() => OnMultiplierKey(+1));
        _globalHotkeys.MultDownPressed += () => Dispatcher.UIThread.Post(() => OnMultiplierKey(-1));
        // Tunnelling, so the ScrollViewer does not take the End key for itself first.
        AddHandler(KeyDownEvent, Window_KeyDown, RoutingStrategies.Tunnel);
        Activated += (_, _) => _managerActive = true;
        Deactivated += (_, _) => _managerActive = false;
        // The thumb handles the pointer itself, so the handlers must see handled events too.
        foreach (var slider in this.GetLogicalDescendants().OfType<Slider>().Where(s => SliderKey(s) != null))
        {
            slider.AddHandler(PointerPressedEvent, Slider_PointerPressed, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
            slider.AddHandler(PointerReleasedEvent, Slider_PointerReleased, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
        }
        InitializeControlsFromConfig();
        InitLicense();
    }

    // Readers of the last runtime state: the key's value when it has that JSON kind, else the fallback.
    private bool B(string key, bool fallback) =>
        _lastState != null && _lastState.TryGetValue(key, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : fallback;

    private int I(string key, int fallback) =>
        _lastState != null && _lastState.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : fallback;

    private double D(string key, double fallback) =>
        _lastState != null && _lastState.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : fallback;

    private string S(string key, string fallback) =>
        _lastState != null && _lastState.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : fallback;

    // Win32 (Windows only; elsewhere the calls throw and the callers' catch blocks take over).
    private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010;
    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);
    [DllImport("user32.dll")] private static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extraInfo);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
}
