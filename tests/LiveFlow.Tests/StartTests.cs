/*
 * Starts the main window with the runtime removed and the licence check aimed at a local address,
 * then expects the status to read "files missing" and the error line to name the runtime.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;
using static LiveFlow.Tests.TestSetup;

namespace LiveFlow.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task Start_without_runtime_shows_files_missing()
    {
        RemoveRuntime();
        PointLicenceAt("http://127.0.0.1:9/");
        var window = new MainWindow();
        window.Show();
        Assert.True(await Until(() => Control<TextBlock>(window, "StatusText").Text == "files missing"));
        var error = Control<TextBlock>(window, "ErrorText");
        Assert.True(error.IsVisible);
        Assert.Contains("runtime was not found", error.Text);
        window.Close();
    }
}
