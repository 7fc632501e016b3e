using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace LiveFlow;

/// <summary>Small borderless, topmost, non-activating FPS counter shown above the game.</summary>
public sealed class FpsOverlayWindow : HudWindow
{
    private readonly TextBlock _fps = new() { FontSize = 18, FontWeight = FontWeight.Bold, Foreground = Brushes.White };
    private readonly TextBlock _perf = new() { FontSize = 10, Foreground = new SolidColorBrush(Color.Parse("#CBD5E1")) };

    public FpsOverlayWindow()
    {
        WindowStartupLocation = WindowStartupLocation.Manual;
        Position = new PixelPoint(16, 16);
        Background = new SolidColorBrush(Color.Parse("#B0000000"));
        Content = new StackPanel { Margin = new Thickness(10, 6), Children = { _fps, _perf } };
    }

    public void SetValues(double liveFps, double displayFps, int refreshHz, string perfLine, int multiplier)
    {
        _fps.Text = multiplier >= 2
            ? $"{displayFps:0} FPS  ·  {liveFps:0} real ×{multiplier}  ·  {refreshHz} Hz"
            : $"{liveFps:0} FPS  ·  {refreshHz} Hz";
        _perf.Text = perfLine;
    }

    /// <summary>Re-asserts topmost after another window took the top.</summary>
    public void EnsureVisibleAboveGame() => RaiseToTop();
}
