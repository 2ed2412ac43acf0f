namespace Runway.Desktop;

/// <summary>
/// Where everything lives:
///   <c>%LocalAppData%\&lt;app name&gt;</c> — WebView2's own files, the log and downloaded updates,
///   <c>%AppData%\&lt;app name&gt;</c>      — the local settings file and the saved window state,
///   the install folder itself      — app.json, helper\, python\, door.txt, build.txt, tools-client-id.txt
/// </summary>
internal static class Paths
{
    /// <summary>
    /// A missing or unreadable file yields null, and that null is what AppIdentity.Read receives.
    /// </summary>
    private static string? ReadBeside(string name)
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, name);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Read once, on first use of Paths. Roaming, Local and every path built from them depend on
    /// App.Name.
    /// </summary>
    public static readonly AppIdentity App = AppIdentity.Read(ReadBeside("app.json"));

    private static string Roaming => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), App.Name);
    private static string Local => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), App.Name);

    /// <summary>The settings file under the fixed folder name 'IM Runway'.</summary>
    public static string LegacySettings => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "IM Runway", "local-settings.json");

    /// <summary>
    /// helper\ sits beside the exe in the installed package. A developer running from the project's own
    /// folders gets the helper\ folder of the nearest parent folder that has one.
    /// </summary>
    public static string HelperDir
    {
        get
        {
            string beside = Path.Combine(AppContext.BaseDirectory, "helper");
            if (File.Exists(Path.Combine(beside, "runway_helper.py"))) return beside;
            // The walk starts at the base directory itself and climbs to the root. The first
            // folder holding helper\runway_helper.py wins.
            for (DirectoryInfo? d = new(AppContext.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "helper", "runway_helper.py")))
                    return Path.Combine(d.FullName, "helper");
            // With no helper found anywhere, the path beside the exe is still returned, so callers
            // can get a folder that doesn't exist.
            return Path.Combine(AppContext.BaseDirectory, "helper");
        }
    }

    public static string Python
    {
        get
        {
            string bundled = Path.Combine(AppContext.BaseDirectory, "python", "python.exe");
            // Without a bundled interpreter, only the bare name is returned and the normal
            // executable search must find it.
            return File.Exists(bundled) ? bundled : "python.exe";
        }
    }

    /// <summary>Where the helper itself reads and writes the local settings file.</summary>
    public static string Settings
    {
        get
        {
            // The roaming file wins once it exists. The copy in helper\ is used only until then.
            // When neither exists, the roaming path is returned.
            string roaming = Path.Combine(Roaming, "local-settings.json");
            if (File.Exists(roaming)) return roaming;
            // There is no roaming file yet, so use the one in helper\ if it exists.
            string packaged = Path.Combine(HelperDir, "local-settings.json");
            return File.Exists(packaged) ? packaged : roaming;
        }
    }

    public static string PackagedDoor => Path.Combine(AppContext.BaseDirectory, "door.txt");
    public static string PackagedClient => Path.Combine(AppContext.BaseDirectory, "tools-client-id.txt");

    /// <summary>The build the package was made from.</summary>
    public static string PackagedBuild => Path.Combine(AppContext.BaseDirectory, "build.txt");

    public static string UpdatesFolder => Path.Combine(Local, "updates");

    /// <summary>The saved state of the window.</summary>
    public static string Window => Path.Combine(Roaming, "window.json");

    /// <summary>Where WebView2 keeps its data between runs.</summary>
    public static string WebData => Path.Combine(Local, "WebView2");

    public static string LogFile => Path.Combine(Local, "app.log");
}
