// Stand-in for Microsoft.Web.WebView2.Core, the browser engine that cannot start off Windows. It renders no
// page: it keeps the address it has loaded and a record of what the program did to the page, and Play runs the
// line that plays the page's part (post, go, frame, open, ask, close). Only the members Runway calls are here.
namespace Microsoft.Web.WebView2.Core;

public class WebView2RuntimeNotFoundException : Exception { }

public class CoreWebView2Environment
{
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
    {
        if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment());
    }
}

public class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; } = true;
    public string UserAgent { get; set; } = "Mozilla/5.0 (stand-in WebView2)";
}

[Flags]
public enum CoreWebView2BrowsingDataKinds { DiskCache = 1, CacheStorage = 2 }

public class CoreWebView2Profile
{
    readonly CoreWebView2 core;
    internal CoreWebView2Profile(CoreWebView2 core) => this.core = core;

    public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds kinds)
    {
        core.Did("cleared " + kinds);
        return Task.CompletedTask;
    }
}

public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead }

public enum CoreWebView2PermissionState { Default, Allow, Deny }

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri, bool user) => (Uri, IsUserInitiated) = (uri, user);
    public string Uri { get; }
    public bool IsUserInitiated { get; }
    public bool Cancel { get; set; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) => (Source, WebMessageAsJson) = (source, json);
    public string Source { get; }
    public string WebMessageAsJson { get; }
}

public class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    internal CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind kind) => (Uri, PermissionKind) = (uri, kind);
    public string Uri { get; }
    public CoreWebView2PermissionKind PermissionKind { get; }
    public CoreWebView2PermissionState State { get; set; }
}

public class CoreWebView2Deferral
{
    internal readonly TaskCompletionSource<bool> Done = new();
    public void Complete() => Done.TrySetResult(true);
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
    internal CoreWebView2Deferral Deferral;
    public string Uri { get; }
    public bool Handled { get; set; }
    public CoreWebView2 NewWindow { get; set; }
    public CoreWebView2Deferral GetDeferral() => Deferral ??= new CoreWebView2Deferral();
}

public class CoreWebView2
{
    readonly Dictionary<string, string> scripts = new();
    int lastScript;

    internal CoreWebView2() => Profile = new CoreWebView2Profile(this);

    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2Profile Profile { get; }
    public string Source { get; private set; } = "about:blank";

    /// <summary>What the program did to the page and how the page's part went, oldest first.</summary>
    public List<string> Record { get; } = new();
    internal event Action<string> Changed;

    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<object> WindowCloseRequested;

    internal void Did(string what)
    {
        Record.Add(what);
        Changed?.Invoke(what);
    }

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script)
    {
        string id = (++lastScript).ToString();
        scripts[id] = script;
        Did($"script {id} added to each page: {script}");
        return Task.FromResult(id);
    }

    public void RemoveScriptToExecuteOnDocumentCreated(string id)
    {
        if (scripts.Remove(id)) Did($"script {id} removed");
    }

    public Task<string> ExecuteScriptAsync(string script)
    {
        Did("script run: " + script);
        return Task.FromResult("null");
    }

    public void Navigate(string uri) => Start(uri, false);

    public void Reload() => Load(Source, "reloaded");

    void Start(string uri, bool user)
    {
        var e = new CoreWebView2NavigationStartingEventArgs(uri, user);
        NavigationStarting?.Invoke(this, e);
        if (e.Cancel) Did("cancelled: " + uri);
        else Load(uri, "loaded");
    }

    void Load(string uri, string how)
    {
        Source = uri;
        Did($"{how} {uri} (scripts {string.Join(", ", scripts.Keys)} ran first)");
    }

    /// <summary>Plays the page's part: post &lt;json&gt;, go &lt;url&gt;, frame &lt;url&gt;, open &lt;url&gt;, ask &lt;permission&gt;, close.</summary>
    public async Task Play(string line)
    {
        string[] words = line.Trim().Split(new[] { ' ' }, 2);
        string what = words.Length > 1 ? words[1].Trim() : "";
        switch (words[0])
        {
            case "post":
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, what));
                Did("posted " + what);
                break;
            case "go":
                Start(what, true);
                break;
            case "frame":
                var frame = new CoreWebView2NavigationStartingEventArgs(what, true);
                FrameNavigationStarting?.Invoke(this, frame);
                Did((frame.Cancel ? "frame cancelled: " : "frame loaded: ") + what);
                break;
            case "open":
                var open = new CoreWebView2NewWindowRequestedEventArgs(what);
                NewWindowRequested?.Invoke(this, open);
                if (open.Deferral != null) await open.Deferral.Done.Task;
                if (open.NewWindow != null) open.NewWindow.Navigate(what);
                Did(open.NewWindow != null ? "opened in the window given: " + what
                    : open.Handled ? "new window left to the program: " + what : "opened in a window of its own: " + what);
                break;
            case "ask" when Enum.TryParse(what, true, out CoreWebView2PermissionKind kind):
                var ask = new CoreWebView2PermissionRequestedEventArgs(Source, kind);
                PermissionRequested?.Invoke(this, ask);
                Did($"{kind} for {Source}: {ask.State}");
                break;
            case "close":
                WindowCloseRequested?.Invoke(this, null);
                Did("the page asked to close its window");
                break;
            default:
                Did("not understood: " + line);
                break;
        }
    }
}
