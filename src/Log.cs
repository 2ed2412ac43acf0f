namespace Runway.Desktop;

/// <summary>
/// A plain log in the app's %LocalAppData% folder. The file is cleared each time the app starts, so it
/// covers only the current run.
/// </summary>
internal static class Log
{
    private static readonly object Gate = new();

    public static void Start()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Paths.LogFile)!);
            // Truncating here keeps the log to this run. Failures are swallowed so a locked or
            // unwritable log never stops startup.
            File.WriteAllText(Paths.LogFile, "");
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        Write(Paths.App.Name + " started");
    }

    public static void Write(string s)
    {
        // Gate serializes appends, because the link listener writes from a pool thread while the
        // UI thread may write too.
        lock (Gate)
        {
            try
            {
                File.AppendAllText(Paths.LogFile, $"{DateTime.Now:HH:mm:ss} {s}{Environment.NewLine}");
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
