namespace LiveFlow.Services;

/// <summary>Appends one timestamped line per fault to LiveFlow/logs/crash.log; never throws.</summary>
public static class CrashLogger
{
    // Past this size the log rolls over to crash.log.old.
    private const long MaxBytes = 1024 * 1024;
    private static readonly object Gate = new();

    public static void Write(string where, Exception ex) => Write(where, ex.ToString());

    public static void Write(string where, string text)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(ConfigService.LogsFolder);
                var path = Path.Combine(ConfigService.LogsFolder, "crash.log");
                if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                    File.Move(path, Path.Combine(ConfigService.LogsFolder, "crash.log.old"), true);
                var line = (text ?? "").Replace("\r", "").Replace("\n", " | ");
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  [{where}] {line}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
