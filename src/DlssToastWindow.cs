using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace LiveFlow;

/// <summary>Small borderless topmost toast that shows a switch and hides itself after about 1.5 s.</summary>
public sealed class DlssToastWindow : HudWindow
{
    private readonly TextBlock _title = new() { FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#CBD5E1")), HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _state = new() { FontSize = 22, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly DispatcherTimer _hide = new() { Interval = TimeSpan.FromMilliseconds(1500) };

    public DlssToastWindow()
    {
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.Parse("#D0101418"));
        Content = new StackPanel { Margin = new Thickness(22, 12), Children = { _title, _state } };
        _hide.Tick += (_, _) => { _hide.Stop(); Hide(); };
    }

    public void Flash(bool on) => FlashText("DLSS 5", on ? "On" : "Off", on ? "#4ADE80" : "#F87171");

    public void FlashText(string title, string state, string colorHex)
    {
        _title.Text = title;
        _state.Text = state;
        _state.Foreground = new SolidColorBrush(Color.Parse(colorHex));
        if (!IsVisible) Show();
        // Each flash restarts the countdown.
        _hide.Stop();
        _hide.Start();
    }

    /// <summary>Re-asserts topmost while the toast is shown.</summary>
    public void EnsureOnTop()
    {
        if (!IsVisible) return;
        RaiseToTop();
    }
}
