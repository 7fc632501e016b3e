using System;
using System.Threading;

namespace LiveFlow.Services;

/// <summary>
/// Global hotkeys that work while a fullscreen game/injector owns the keyboard
/// (a normal window can't see those). Polls physical key state — no hook in the
/// game's input path.
/// </summary>
public sealed class GlobalHotkeyService : IDisposable
{
    private const int VkDelete = 0x2E;
    private const int VkEnd    = 0x23;
    private const int VkUp     = 0x26; // CTRL + Up: MFG multiplier
    private const int VkDown   = 0x28; // CTRL + Down
    private const int VkControl = 0x11;
    private const int PollMs   = 16;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    private CancellationTokenSource? _cts;

    public event Action? EndPressed;
    public event Action? MultUpPressed;    // CTRL + Up
    public event Action? MultDownPressed;  // CTRL + Down
    public event Action? DeletePressed;

    // CTRL+Up/Down is also a global key chord (other apps read them too) — this lets the
    // multiplier keys be switched off.
    public bool MultiplierKeys { get; set; } = true;

    /// <summary>Starts polling on a background thread; does nothing if already running.</summary>
    public void Start()
    {
        if (_cts is not null) return;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        new Thread(() => Poll(token)) { IsBackground = true, Name = "liveflow-hotkeys", Priority = ThreadPriority.BelowNormal }.Start();
    }

    /// <summary>
    /// Edge-triggered: each event fires once per press, on the poll where the key goes from up to
    /// down, and holding a key never repeats it.
    /// </summary>
    private void Poll(CancellationToken token)
    {
        bool endWas = false, delWas = false, upWas = false, downWas = false;

        while (!token.IsCancellationRequested)
        {
            try
            {
                // Bit 0x8000 is the "currently down" bit of GetAsyncKeyState; the low "pressed
                // since last call" bit is ignored, so a press shorter than one 16 ms poll can be
                // missed.
                bool end    = (GetAsyncKeyState(VkEnd) & 0x8000) != 0;
                bool del    = (GetAsyncKeyState(VkDelete) & 0x8000) != 0;

                // Handlers run on the polling thread, not the UI thread, and a throwing handler is
                // swallowed by the catch below.
                if (end && !endWas) EndPressed?.Invoke();
                if (del && !delWas) DeletePressed?.Invoke();

                // With MultiplierKeys off, ctrl stays false, so up and down stay false and no
                // multiplier event can fire.
                bool ctrl   = MultiplierKeys && (GetAsyncKeyState(VkControl) & 0x8000) != 0;
                bool up     = ctrl && (GetAsyncKeyState(VkUp) & 0x8000) != 0;
                bool down   = ctrl && (GetAsyncKeyState(VkDown) & 0x8000) != 0;

                if (up && !upWas) MultUpPressed?.Invoke();
                if (down && !downWas) MultDownPressed?.Invoke();

                upWas = up; downWas = down;
                endWas = end; delWas = del;
            }
            catch { /* keep polling */ }

            // Waiting on the token's handle lets Dispose end the loop at once instead of after a
            // full sleep.
            if (token.WaitHandle.WaitOne(PollMs)) break;
        }
    }

    public void Dispose()
    {
        // Cancelling only signals the loop; Dispose does not wait for the thread, so one last
        // event may still fire after it returns. The source is not disposed: the polling thread
        // may still be about to wait on its handle, which would then throw and end the process.
        try { _cts?.Cancel(); } catch { /* noop */ }
        _cts = null;
    }
}
