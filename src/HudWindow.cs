using Avalonia.Controls;

namespace LiveFlow;

/// <summary>Base of the small HUD windows: borderless, topmost, never taking focus or a taskbar slot.</summary>
public abstract class HudWindow : Window
{
    protected HudWindow()
    {
        SystemDecorations = SystemDecorations.None;
        Topmost = true;
        ShowActivated = false;
        ShowInTaskbar = false;
        CanResize = false;
        SizeToContent = SizeToContent.WidthAndHeight;
    }

    /// <summary>Re-asserts topmost after another window took the top.</summary>
    protected void RaiseToTop()
    {
        Topmost = false;
        Topmost = true;
    }
}
