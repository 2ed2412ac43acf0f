using Microsoft.Web.WebView2.Core;

namespace Runway.Desktop;

/// <summary>The helper Runway keeps, its settings file, and the repositories the page asks for.</summary>
internal sealed partial class MainForm
{
    /// <summary>Makes sure the settings are there, then starts the helper; each handover line it writes reaches the page.</summary>
    void StartHelper()
    {
        EnsureSettings();
        // The callback runs on the helper's reading thread, so the handover goes through OnUi.
        // Lines that Handover.Parse doesn't recognise are ignored.
        helper = HelperProcess.Start(line =>
        {
            if (Handover.Parse(line) is { } found) OnUi(() => HandOver(found.Port, found.Token));
        });
    }

    /// <summary>Hands the page the helper's port and token, now and for every later load.</summary>
    async void HandOver(string port, string token)
    {
        var core = web.CoreWebView2;
        if (core == null) return;
        // A later handover replaces the earlier script, so new documents get only the latest port
        // and token rather than both.
        if (handoverScript != null) core.RemoveScriptToExecuteOnDocumentCreated(handoverScript);
        var js = Handover.Script(door, port, token);
        handoverScript = await core.AddScriptToExecuteOnDocumentCreatedAsync(js);
        await core.ExecuteScriptAsync(js); // this page, now — for loads already past the script
        // A page already on the app's host reloads, so it starts again knowing the helper. Pages
        // elsewhere aren't touched.
        if (Routing.Parse(core.Source) is Uri here && here.Host.Equals(door.Host, StringComparison.OrdinalIgnoreCase)) core.Reload();
        Log.Write("helper handed to the page");
    }

    void EnsureSettings()
    {
        string file = Paths.Settings;
        bool first = !File.Exists(file);
        if (first)
        {
            // On first run, earlier settings are adopted when Settings.Adopt gives text. If the
            // copy fails, first stays true and fresh settings are made below.
            string? copy = Settings.Adopt(false, TryRead(Paths.LegacySettings), packaged, app.Name);
            if (copy != null)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                    File.WriteAllText(file, copy);
                    first = false; // the file is there now
                    Log.Write("copied this computer's settings from EltaTec's folder");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Log.Write($"couldn't copy the earlier settings: {ex.Message}");
                }
            }
        }
        string? next;
        if (first)
        {
            // Healed is tried with nothing to heal. When it gives null, fresh settings are built
            // from door.
            next = Settings.Healed(null, packaged, packagedClient, app.McpName) ?? Settings.Fresh(door).ToJsonString();
        }
        else
        {
            string? existing = TryRead(file);
            // An existing file that can't be read is left as it is, not overwritten.
            if (existing == null) return;
            next = Settings.Healed(existing, packaged, packagedClient, app.McpName);
        }
        // Null means nothing to change, so there is no write.
        if (next == null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, next);
            Log.Write(first ? "made this computer's settings" : $"set this computer's settings to {Routing.Origin(door)}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write($"couldn't make the settings: {ex.Message}");
        }
    }

    static string? ReadSettings() => TryRead(Paths.Settings);

    /// <summary>
    /// Null for a missing file and for one that can't be read. Other exceptions still reach the
    /// caller.
    /// </summary>
    static string? TryRead(string file)
    {
        try { return File.Exists(file) ? File.ReadAllText(file) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Only this window's own page may say things.</summary>
    void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var source = Routing.Parse(e.Source);
        // Messages from any other origin are dropped, frames included.
        if (source == null || Routing.Origin(source) != Routing.Origin(door)) return;
        // An update or the download page; otherwise the repositories the page needs.
        switch (Updates.Request(e.WebMessageAsJson))
        {
            case "update":
                InstallUpdate();
                return;
            case "get-the-app":
                OpenOutside(new Uri(Routing.Origin(door) + "/get-the-app"));
                return;
        }
        var posted = Repositories.FromMessage(e.WebMessageAsJson);
        if (posted == null) return;
        // The latest message replaces the earlier list.
        needed = posted;
        // The folder dialogs are modal, so they wait until the message handler has returned.
        BeginInvoke(() => AskForRepositories(false)); // not inside the message
    }

    /// <summary>Hands over what was asked for — asking only for what isn't already known, unless the menu asked for everything.</summary>
    void AskForRepositories(bool all)
    {
        if (needed.Count == 0) return;
        var known = Repositories.Recorded(ReadSettings());
        bool changed = false;
        // ToAsk is given Directory.Exists so it can check the recorded folders.
        foreach (string name in Repositories.ToAsk(needed, known, Directory.Exists, all))
        {
            using var dialog = new FolderBrowserDialog { Description = Repositories.Prompt(name), ShowNewFolderButton = false };
            // A recorded folder that still exists is preselected.
            if (known.TryGetValue(name, out string? previous) && Directory.Exists(previous)) dialog.SelectedPath = previous;
            // Cancel or an empty choice keeps what was recorded.
            if (dialog.ShowDialog(this) == DialogResult.OK && !string.IsNullOrEmpty(dialog.SelectedPath))
            {
                known[name] = dialog.SelectedPath;
                changed = true;
            }
        }
        if (!Repositories.ShouldWrite(changed, known, needed)) return; // nothing new named, nothing chosen
        string file = Paths.Settings;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // The settings are read again just before writing, so the repositories merge into the
            // file as it is now.
            File.WriteAllText(file, Repositories.WithRepositories(ReadSettings(), needed, known, door));
            Log.Write($"recorded {needed.Count(known.ContainsKey)} repositories");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write($"couldn't record the repositories: {ex.Message}");
            // A failed write leaves the running helper as it was.
            return;
        }
        // The old helper stops first, so only one runs at a time.
        helper?.Dispose();
        // The helper starts again with the settings as they are now.
        StartHelper();
    }
}
