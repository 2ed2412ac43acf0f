using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;

namespace Runway.Desktop;

/// <summary>An earlier update's leftovers, and the Desktop shortcut.</summary>
internal sealed partial class MainForm
{
    /// <summary>Removes what an earlier update left in the updates folder.</summary>
    static void RemoveLeftoverInstallers()
    {
        try
        {
            if (!Directory.Exists(Paths.UpdatesFolder)) return;
            foreach (string file in Directory.GetFiles(Paths.UpdatesFolder))
            {
                if (Updates.IsLeftover(Path.GetFileName(file))) File.Delete(file);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write($"an earlier update's files weren't removed: {ex.Message}");
        }
    }

    /// <summary>Puts a shortcut on the Desktop when that is wanted. The registry key remembers the check, so a user who removed the shortcut doesn't get it back.</summary>
    void EnsureDesktopShortcut()
    {
        try
        {
            string key = "Software\\BrataNex\\" + app.Name;
            using var registry = Registry.CurrentUser.CreateSubKey(key, writable: true);
            string? desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrEmpty(desktop)) return; // no Desktop folder to put one in
            string link = Path.Combine(desktop, DesktopShortcut.FileName(app.Name));
            (bool create, bool remember) = DesktopShortcut.Decide(packaged != null, registry.GetValue("desktopShortcutChecked") != null, File.Exists(link));
            if (create)
            {
                // Windows' shortcut maker, reached through COM late binding.
                Type? shell = Type.GetTypeFromProgID("WScript.Shell");
                if (shell == null) { Log.Write("no Desktop shortcut: Windows' shortcut maker isn't here"); return; }
                dynamic maker = Activator.CreateInstance(shell)!;
                try
                {
                    dynamic shortcut = maker.CreateShortcut(link);
                    shortcut.TargetPath = Environment.ProcessPath; // the running copy — an update keeps the shortcut
                    shortcut.WorkingDirectory = AppContext.BaseDirectory;
                    shortcut.IconLocation = Environment.ProcessPath + ",0";
                    shortcut.Description = app.Name;
                    shortcut.Save();
                    Marshal.FinalReleaseComObject(shortcut);
                }
                finally { Marshal.FinalReleaseComObject(maker); }
                Log.Write($"made the Desktop shortcut: {link}");
            }
            if (remember) registry.SetValue("desktopShortcutChecked", 1, RegistryValueKind.DWord);
        }
        catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException or System.Security.SecurityException or InvalidCastException or RuntimeBinderException or NotImplementedException)
        {
            Log.Write($"the Desktop shortcut wasn't made: {ex.Message}"); // a shortcut is a courtesy
        }
    }
}
