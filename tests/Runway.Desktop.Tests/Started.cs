using System.Diagnostics;
using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Runway.Desktop.Tests;

/// <summary>
/// The program started as its users start it, through Program.Main, with the WebView2 stand-in as its page.
/// Every start runs on one window thread: Mono sends the continuations of awaits to the first thread that
/// had a window. %AppData% and %LocalAppData% are a folder of the tests' own.
/// </summary>
internal sealed class Started : IDisposable
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "runway-tests-" + Process.GetCurrentProcess().Id);
    public static readonly string Repo = Up(AppContext.BaseDirectory);
    public const string Build = "0123abc";

    static Started()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "roaming"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "local"));
        Environment.SetEnvironmentVariable("ComSpec", Path.Combine(Repo, "stubs", "cmd", "cmd"));
        File.WriteAllText(Paths.PackagedBuild, Build);
        var windows = new Thread(() => { foreach (var start in Starts.GetConsumingEnumerable()) start(); }) { IsBackground = true };
        windows.SetApartmentState(ApartmentState.STA);
        windows.Start();
    }

    static string Up(string dir) => Directory.Exists(Path.Combine(dir, "stubs")) ? dir : Up(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    /// <summary>Clears what earlier starts left: settings, window place, updates and log.</summary>
    public static void Clear()
    {
        foreach (string dir in new[] { "roaming", "local" })
            if (Directory.Exists(Path.Combine(Home, dir))) Directory.Delete(Path.Combine(Home, dir), true);
    }

    /// <summary>Writes the settings file the program reads, as the helper would.</summary>
    public static void Settings(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Paths.Settings)!);
        File.WriteAllText(Paths.Settings, json);
    }

    static readonly System.Collections.Concurrent.BlockingCollection<Action> Starts = new();
    readonly Task ended;
    public readonly MainForm Form;

    public Started(params string[] args)
    {
        var done = new TaskCompletionSource<bool>();
        Starts.Add(() =>
        {
            try { Main(args); done.SetResult(true); }
            catch (Exception e) { done.SetException(e); }
            // A program's end lets its mutex go; this thread goes on, so it lets it go itself.
            try { using var held = Mutex.OpenExisting(Paths.App.MutexName); held.ReleaseMutex(); }
            catch (Exception e) when (e is WaitHandleCannotBeOpenedException or ApplicationException) { }
        });
        ended = done.Task;
        Form = Wait(() => ended.IsCompleted ? throw new InvalidOperationException("the program ended", ended.Exception) : Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => f.Visible));
        Wait(() => Do(() => Core?.Source.StartsWith("http") == true));
    }

    public static void Main(params string[] args) =>
        typeof(MainForm).Assembly.GetType("Runway.Desktop.Program")!.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [args]);

    public CoreWebView2 Core => Form.Controls.OfType<WebView2>().Single().CoreWebView2;

    public T Do<T>(Func<T> act) => (T)Form.Invoke(act);

    /// <summary>Plays a line of the page's part on the stand-in, as typed on its input line.</summary>
    public void Play(string line) => Do(() => Core.Play(line));

    public string Log => File.Exists(Paths.LogFile) ? File.ReadAllText(Paths.LogFile) : "";

    /// <summary>How often the program sent an address to the browser. Mono here has no handler for
    /// addresses, so each one is logged as not opened.</summary>
    public int Browser => Log.Split('\n').Count(l => l.Contains("the browser didn't open"));

    /// <summary>Waits for the stand-in's record to hold a line with this text, and returns that line.</summary>
    public string Saw(string text)
    {
        try { return Wait(() => Do(() => Core.Record.LastOrDefault(r => r.Contains(text)))); }
        catch (TimeoutException)
        {
            throw new TimeoutException($"not seen: {text}\nthe page's record:\n{string.Join("\n", Do(() => Core.Record))}\nthe log:\n{Log}");
        }
    }

    public static T Wait<T>(Func<T?> found, int seconds = 30)
    {
        for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(50))
            if (found() is { } f && !f.Equals(false)) return f;
        throw new TimeoutException("not seen in time");
    }

    public bool Closed => ended.IsCompleted;

    public void Dispose()
    {
        if (!Closed && !Form.IsDisposed) Form.BeginInvoke(() => Form.Close());
        Assert.True(ended.Wait(30000), "the program didn't end");
        // Mono doesn't cancel a pipe's wait: an empty link lets the closed window's listener see it is stopping.
        OpenLinks.Send("");
    }
}
