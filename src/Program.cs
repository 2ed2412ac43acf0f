using System.IO.Pipes;
using Microsoft.Win32;

namespace Runway.Desktop;

/// <summary>
/// One copy of IM Runway at a time. The first one to start holds a mutex and is the one that opens links.
/// A second start passes its link to the copy that is already running. If there is no link to pass, it
/// says the app is already open.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        AppIdentity app = Paths.App;
        string? link = Scheme.LinkIn(args, app.Scheme);
        // The first copy owns the mutex for its whole run. first is false whenever another copy
        // already holds it.
        Mutex mutex = new(true, app.MutexName, out bool first);
        try
        {
            if (!first)
            {
                // A link the running copy accepted ends this start silently. If the send fails,
                // the checks below still run.
                if (link != null && OpenLinks.Send(link)) return 0;
                // Starts after an install or after a failed update never show the already-open
                // message.
                if (args.Contains("--installed") || Updates.FailedCode(args) != null) return 0;
                MessageBox.Show(
                    $"{app.Name} is already open. Look for it on the taskbar.",
                    app.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Only the first copy clears the log, so a second start never wipes the running copy's
            // log.
            Log.Start();
            RegisterScheme();
            Application.Run(new MainForm(Scheme.PathFrom(link, app.Scheme), Updates.FailedCode(args),
                args.Contains("--installed")));
            return 0;
        }
        finally
        {
            // The finally releases the mutex handle on every return, including the early
            // second-copy exits.
            mutex.Dispose();
        }
    }

    /// <summary>
    /// Registers the app's link scheme under HKEY_CURRENT_USER, so no elevation is needed.
    /// </summary>
    private static void RegisterScheme()
    {
        try
        {
            foreach ((string key, string value, string text) in Scheme.Registration(
                Environment.ProcessPath, Paths.App.Scheme, Paths.App.Name))
            {
                using RegistryKey? open = Registry.CurrentUser.CreateSubKey(key, true);
                // Only differing values are written, so repeated starts leave matching keys
                // untouched.
                if (open!.GetValue(value) as string != text) open.SetValue(value, text);
            }
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        { Log.Write(Paths.App.Scheme + ":// links weren't registered: " + e.Message); }
    }
}

/// <summary>Links that asked for this window rather than the one already open.</summary>
internal static class OpenLinks
{
    /// <summary>
    /// The session id is part of the name, so copies in different Windows sessions never reach each
    /// other.
    /// </summary>
    private static string Pipe => Scheme.PipeName(System.Diagnostics.Process.GetCurrentProcess().SessionId,
        Paths.App.Name);

    public static bool Send(string link)
    {
        try
        {
            using NamedPipeClientStream pipe = new(".", Pipe, PipeDirection.Out);
            // Waits up to 3000 ms. A timeout returns false, and the caller falls back to its own
            // checks.
            pipe.Connect(3000);
            using StreamWriter writer = new(pipe);
            writer.WriteLine(link);
            return true;
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
        { return false; }
    }

    /// <summary>
    /// Only one pipe instance exists at a time, and it is recreated after each connection.
    /// Cancelling the token ends the loop.
    /// </summary>
    public static void Listen(Action<string> open, CancellationToken stop) => Task.Run(async () =>
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                using NamedPipeServerStream pipe = new(Pipe, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(stop);
                using StreamReader reader = new(pipe);
                string? path = Scheme.PathFrom(await reader.ReadLineAsync(stop), Paths.App.Scheme);
                // open is called on a pool thread, not the UI thread. Lines outside the app's
                // scheme give null and are dropped.
                if (path != null) open(path);
            }
            catch (OperationCanceledException) { return; }
            catch (IOException e) { Log.Write("an Open in IM Runway link didn't arrive: " + e.Message); }
        }
    });
}
