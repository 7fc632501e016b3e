/*
 * Runs the program's App on Avalonia's headless platform for xUnit, with parallel test runs turned
 * off. Helpers find the repository root by its "stubs" folder, copy runtime files from there into
 * the program's files folder or delete that folder, write a licence server address, poll a
 * condition while pumping UI work, and fetch controls or private fields by name. PlaceRuntime
 * copies nothing when the files folder already exists, so RemoveRuntime must run first to get a
 * fresh copy.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using LiveFlow.Services;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(LiveFlow.Tests.TestSetup))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LiveFlow.Tests;

/// <summary>The program's App and styles on the headless platform, plus the places the program looks in.</summary>
public static class TestSetup
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).WithInterFont();

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }

    public static string FilesFolder => Path.Combine(ConfigService.Root, "files");

    /// <summary>Places the stand-in runtime where a user puts it: LiveFlow/files next to the program.</summary>
    public static void PlaceRuntime()
    {
        RuntimeDetector.SetOverride(null);
        if (Directory.Exists(FilesFolder)) return;
        var source = Path.Combine(RepoRoot, "stubs", "files");
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(FilesFolder, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
        // Gives the owner read, write and execute rights on python.exe so it can be launched.
        File.SetUnixFileMode(Path.Combine(FilesFolder, "native", "runtime", "python.exe"),
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public static void RemoveRuntime()
    {
        RuntimeDetector.SetOverride(null);
        if (Directory.Exists(FilesFolder)) Directory.Delete(FilesFolder, true);
    }

    /// <summary>Points the licence setting at an address (the stand-in, or a closed port).</summary>
    public static void PointLicenceAt(string url)
    {
        Directory.CreateDirectory(ConfigService.ServerFolder);
        File.WriteAllText(Path.Combine(ConfigService.ServerFolder, "liveflow_server.txt"), url + "\n");
    }

    /// <summary>Waits, while the UI thread keeps running, until the condition holds.</summary>
    public static async Task<bool> Until(Func<bool> condition, int timeoutMs = 15000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < end)
        {
            // Queued UI jobs run only when called on the UI thread; from another thread the loop
            // just polls.
            if (Dispatcher.UIThread.CheckAccess()) Dispatcher.UIThread.RunJobs();
            if (condition()) return true;
            await Task.Delay(50);
        }
        // One last check after the deadline catches a condition that became true during the final
        // delay.
        return condition();
    }

    public static T Control<T>(Window w, string name) where T : Control => w.FindControl<T>(name)!;

    public static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;
}
