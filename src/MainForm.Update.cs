using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using Microsoft.Win32;

namespace Runway.Desktop;

/// <summary>The update the page asks for, the window menu, and closing.</summary>
internal sealed partial class MainForm
{
    /// <summary>Downloads the newest version, checks its SHA-256, and hands over to the installer, which opens Runway again.</summary>
    async void InstallUpdate()
    {
        // One update at a time. The flag is cleared on "latest" and in Failed, but not on success,
        // because the window closes then.
        if (updating) return;
        updating = true;
        // file always names something the catch can delete, even before the offer's own name is
        // known.
        string file = Path.Combine(Paths.UpdatesFolder, "IM-Runway-windows-x64.msi");
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // Only the first space-separated word of the mark goes in this request's user agent.
            http.DefaultRequestHeaders.UserAgent.ParseAdd(AppMark.Mark(version, build).Split(' ')[0]);
            string json = await http.GetStringAsync(Routing.Origin(door) + "/downloads/apps");
            string? mine = version?.ToString(3);
            var offer = Updates.Pick(json, mine, door);
            if (offer == null) { Bubble("latest", $"You have the latest version of {app.Name} already ({mine})."); updating = false; return; }
            Bubble("downloading", $"Downloading {app.Name} {offer.Version}…", offer.Version);
            Directory.CreateDirectory(Paths.UpdatesFolder);
            file = Path.Combine(Paths.UpdatesFolder, offer.Name);
            // ResponseHeadersRead streams the body into the file instead of holding the whole
            // installer in memory.
            using (var response = await http.GetAsync(offer.Source, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode(); // an error page saved as the installer is what this was written to stop
                using var output = File.Create(file);
                await response.Content.CopyToAsync(output);
            }
            // The file is read once — what was saved, and hashed.
            bool same;
            // The stream closes before the file is deleted or handed to the installer.
            using (var saved = File.OpenRead(file)) same = Updates.ShaMatches(offer.Sha256, saved);
            if (!same)
            {
                // A download that isn't what was published isn't installed.
                File.Delete(file);
                Log.Write("an update's download didn't match its SHA-256: not installed");
                Failed("The download didn't match the version Runway published, so it wasn't installed.");
                return;
            }

            string exe = Environment.ProcessPath!;
            string script = Path.Combine(Paths.UpdatesFolder, "update.cmd");
            // The script the installer runs from: this process, the download, the
            // program to open again, the install log and the page to show on failure.
            string? text = Updates.InstallScript(Environment.ProcessId, file, exe,
                Path.Combine(Paths.UpdatesFolder, "install.log"),
                new Uri(Routing.Origin(door) + "/get-the-app"));
            // A null from either Updates call stops the update before the script is written or
            // anything starts.
            if (text == null || Updates.InstallCommand(script) is not { } cmd) { Failed("This computer's folder names stop the installer from starting by itself."); return; }
            File.WriteAllText(script, text, new UTF8Encoding(false));
            Bubble("installing", $"Installing {app.Name} {offer.Version}. It closes now and opens again by itself in a minute.", offer.Version);
            Log.Write($"installing {offer.Version}");
            await Task.Delay(1500); // the bubble is read before Runway closes
            helper?.Dispose(); helper = null; // the helper stops before the install runs
            // The script runs with no console window, from the folder that holds it, the download
            // and the log.
            Process.Start(new ProcessStartInfo(cmd.Program, cmd.Arguments) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Paths.UpdatesFolder });
            Close(); // the installer replaces the running copy
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or Win32Exception)
        {
            // A failed cleanup is ignored, so the user still sees the first error.
            try { if (File.Exists(file)) File.Delete(file); } catch (Exception cleared) when (cleared is IOException or UnauthorizedAccessException) { }
            Log.Write($"an update didn't finish: {ex.Message}");
            // The 10-minute HttpClient timeout surfaces as TaskCanceledException, so it gets the
            // "online" message too.
            Failed(ex is HttpRequestException or TaskCanceledException
                ? "The download didn't finish. Check this computer is online, then try again."
                : "The new version couldn't be saved on this computer.");
        }
    }

    /// <summary>Tells the page how the update is going.</summary>
    void Bubble(string state, string message, string? newVersion = null) =>
        web.CoreWebView2?.ExecuteScriptAsync(Updates.Reply(state, message, newVersion));

    /// <summary>
    /// Clearing the flag lets the page ask again.
    /// </summary>
    void Failed(string message) { updating = false; Bubble("failed", message); }

    /// <summary>Adds the repositories and Reload to the window menu.</summary>
    void AddToWindowMenu()
    {
        try
        {
            nint menu = GetSystemMenu(Handle, false);
            AppendMenu(menu, MF_SEPARATOR, IntPtr.Zero, null!);
            AppendMenu(menu, MF_STRING, ID_REPOSITORIES, "Where are my repositories…");
            AppendMenu(menu, MF_STRING, ID_RELOAD, "Reload\tF5");
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            // Without these user32 functions the window works, just without the extra items.
            Log.Write($"no window menu here: {ex.Message}");
        }
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_SYSCOMMAND)
        {
            // Windows uses the low four bits of system commands, so they are masked off. 0x0100 &
            // 0xFFF0 is still 0x0100.
            nint command = (nint)m.WParam & 0xFFF0;
            if (command == ID_REPOSITORIES)
            {
                AskForRepositories(true);
                return;
            }
            if (command == ID_RELOAD)
            {
                web.CoreWebView2?.Reload();
                return;
            }
        }
        // Every other message, including other system commands, goes to the form.
        base.WndProc(ref m);
    }

    /// <summary>Saves where the window was, then stops the helper and the link listener.</summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Paths.Window)!);
            // For a maximized or minimized window, RestoreBounds is saved so the normal size comes
            // back. Maximized is stored separately.
            File.WriteAllText(Paths.Window, WindowPlace.Write(WindowState == FormWindowState.Normal ? Bounds : RestoreBounds, WindowState == FormWindowState.Maximized));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // The static event would otherwise keep calling this closed form.
        SystemEvents.DisplaySettingsChanged -= ScreensChanged;
        // Cancelling ends the link listener.
        stopping.Cancel();
        helper?.Dispose();
        helper = null;
        Log.Write($"{app.Name} closed");
        base.OnFormClosing(e);
    }
}
