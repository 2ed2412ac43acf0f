using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Runway.Desktop;

/// <summary>Runway's one window.</summary>
internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Read once per process, before any window is made.
    /// </summary>
    static readonly Uri? packaged = Settings.Packaged(TryRead(Paths.PackagedDoor));
    static readonly string? packagedClient = Settings.PackagedClient(TryRead(Paths.PackagedClient));
    static readonly AppIdentity app = Paths.App;
    // The commit a package was bundled from, carried in the user agent.
    static readonly string? build = AppMark.Build(TryRead(Paths.PackagedBuild));
    static readonly Version? version = typeof(MainForm).Assembly.GetName().Version;

    readonly WebView2 web = new() { Dock = DockStyle.Fill };
    bool updating;
    CoreWebView2Environment? environment;
    HelperProcess? helper;
    string? handoverScript;
    // The app Runway opens.
    readonly Uri door = Settings.Door(packaged, ReadSettings());

    // A path handed to the program when it was opened for a link, and the
    // code an update installer failed with, which the window reports.
    readonly string? startPath;
    readonly int? updateFailed;
    // An install ran before this launch: its files are left alone.
    readonly bool afterInstall;
    // The repositories the page asked for.
    List<string> needed = [];
    readonly CancellationTokenSource stopping = new();

    public MainForm(string? startPath = null, int? updateFailed = null, bool afterInstall = false)
    {
        this.startPath = startPath;
        this.updateFailed = updateFailed;
        // A failed-install code counts as after an install, so leftover installers aren't removed
        // on that launch.
        this.afterInstall = afterInstall || updateFailed != null;
        Text = app.Name;
        MinimumSize = WindowPlace.Minimum;
        // Manual, so the Bounds set by PlaceWindow are kept instead of Windows choosing a place.
        StartPosition = FormStartPosition.Manual;
        // An icon that can't be read leaves the default one.
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch (ArgumentException) { }
        Controls.Add(web);
        // Placed before it is shown, so it first appears where it stays.
        PlaceWindow();
    }

    /// <summary>Restores the window where it was left — a monitor that's gone brings it onto a screen that's there — or fills the display when it has never been opened.</summary>
    void PlaceWindow()
    {
        WindowPlace.Saved? saved = WindowPlace.Read(TryRead(Paths.Window));
        if (saved == null)
        {
            // First run: the window fills the primary screen's working area.
            Bounds = Screen.PrimaryScreen!.WorkingArea;
            WindowState = FormWindowState.Maximized;
            return;
        }
        // Fit moves the saved bounds onto the working areas of the screens there now.
        Bounds = WindowPlace.Fit(saved.Bounds, Screen.AllScreens.Select(s => s.WorkingArea).ToList());
        if (saved.Maximized) WindowState = FormWindowState.Maximized;
    }

    const int WM_SYSCOMMAND = 0x0112, MF_STRING = 0, MF_SEPARATOR = 0x800;

    /// <summary>
    /// Both IDs end in a zero hex digit, as the mask in WndProc needs.
    /// </summary>
    static readonly nint ID_REPOSITORIES = 0x0100, ID_RELOAD = 0x0110;

    [DllImport("user32.dll")]
    static extern nint GetSystemMenu(nint window, bool revert);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool AppendMenu(nint menu, int flags, nint id, string text);

    /// <summary>
    /// DisplaySettingsChanged arrives off the window's thread.
    /// </summary>
    void ScreensChanged(object? sender, EventArgs e) => OnUi(() =>
    {
        // Only a normal window is refitted. Maximized and minimized windows are left to Windows.
        if (WindowState == FormWindowState.Normal) Bounds = WindowPlace.Fit(Bounds, Screen.AllScreens.Select(s => s.WorkingArea).ToList());
    });

    // Events from other threads reach the window through its own thread.
    void OnUi(Action act)
    {
        // BeginInvoke needs a live handle. Before one exists or after disposal it would throw.
        if (IsDisposed || Disposing || !IsHandleCreated) return; // the window is gone: nothing to tell it
        // The handle can go between the check and the call. That case is dropped too.
        try { BeginInvoke(act); } catch (InvalidOperationException) { }
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Repositories and Reload in the window menu.
        AddToWindowMenu();
        SystemEvents.DisplaySettingsChanged += ScreensChanged;
        try
        {
            // The web view's data lives in Runway's own folder, Paths.WebData.
            environment = await CoreWebView2Environment.CreateAsync(null, Paths.WebData);
            await web.EnsureCoreWebView2Async(environment);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            Log.Write("Edge's web view (WebView2 Runtime) isn't on this computer");
            MessageBox.Show(this, $"{app.Name} needs Microsoft's WebView2 Runtime, which this computer doesn't have yet. Your browser will open Microsoft's download page: install it, then open {app.Name} again.", app.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            OpenOutside(new Uri("https://go.microsoft.com/fwlink/p/?LinkId=2124703"));
            Close();
            return;
        }
        catch (Exception ex)
        {
            // The message points to another open copy, which would be using the same data folder.
            Log.Write($"Edge's web view didn't start: {ex.Message}");
            MessageBox.Show(this, $"{app.Name} couldn't open its window. Close any other {app.Name}, then open it again. If it keeps happening, send %LOCALAPPDATA%\\{app.Name}\\app.log.", app.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Close();
            return;
        }

        var core = web.CoreWebView2;
        Wire(core);
        core.Settings.AreDevToolsEnabled = true;
        core.WebMessageReceived += OnMessage;
        core.PermissionRequested += OnPermission;

        // Before any page loads: the bridge that hands the page the helper.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(Handover.AppBridgeScript(door));
        StartHelper();
        if (!afterInstall) RemoveLeftoverInstallers();
        EnsureDesktopShortcut(); // once for this user
        // The page's cached files go: each launch loads it fresh.
        try { await core.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache | CoreWebView2BrowsingDataKinds.CacheStorage); }
        catch (COMException ex) { Log.Write($"the saved page files weren't cleared: {ex.Message}"); }
        // A start path gives its own page. When Scheme.Address gives null, the app's address is
        // used.
        core.Navigate((Scheme.Address(door, startPath) ?? Routing.AppAddress(door)).AbsoluteUri);
        // The listener runs until stopping is cancelled. Paths reach the window through OnUi.
        OpenLinks.Listen(path => OnUi(() => OpenPath(path)), stopping.Token);
        // Queued through OnUi, so the message comes after the window has finished loading.
        if (updateFailed is int code) OnUi(() => SayUpdateFailed(code));
    }

    /// <summary>Tells the user an update didn't install, and offers the download page.</summary>
    void SayUpdateFailed(int code)
    {
        string log = Path.Combine(Paths.UpdatesFolder, "install.log");
        Log.Write($"an update didn't install: the installer's code was {code}; its log is {log}");
        // Yes opens the download page in the browser.
        if (MessageBox.Show(this, Updates.FailedMessage(app.Name, version?.ToString(3), code, log),
                app.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
        {
            OpenOutside(new Uri(Routing.Origin(door) + "/get-the-app"));
        }
    }

    /// <summary>A page for a path Runway was opened with.</summary>
    void OpenPath(string path)
    {
        Uri? dest = Scheme.Address(door, path);
        if (dest == null || web.CoreWebView2 == null) return;
        // A link brings a minimized window back and to the front.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        web.CoreWebView2.Navigate(dest.AbsoluteUri);
        Log.Write("opened from an Open in EltaTec link");
    }

    /// <summary>Keeps the page's navigations in the window and sends other addresses to the browser.</summary>
    void Wire(CoreWebView2 core)
    {
        // Edge's status bar stays hidden.
        core.Settings.IsStatusBarEnabled = false;
        // The version and build in the user agent.
        core.Settings.UserAgent = AppMark.UserAgent(core.Settings.UserAgent, version, build);
        core.NavigationStarting += (_, e) =>
        {
            var u = Routing.Parse(e.Uri);
            // Place.InWindow has no case: the navigation goes ahead.
            switch (Routing.Navigate(u, door))
            {
                case Place.Browser:
                    e.Cancel = true;
                    OpenOutside(u);
                    break;
                case Place.Nowhere:
                    // An address with no place to go is dropped with a record.
                    e.Cancel = true;
                    Log.Write("not opened: an address that isn't a web page");
                    break;
            }
        };
        core.FrameNavigationStarting += (_, e) =>
        {
            var u = Routing.Parse(e.Uri);
            Place place = Routing.Navigate(u, door);
            if (place == Place.InWindow) return;
            e.Cancel = true;
            // Frames that don't belong in the window are cancelled. The browser opens only when
            // the user started the navigation.
            if (place == Place.Browser && e.IsUserInitiated) OpenOutside(u);
        };
        core.NewWindowRequested += OnNewWindow;
    }

    /// <summary>A new window: a document the app opens gets a window of its own; other addresses go to the browser or the main window.</summary>
    async void OnNewWindow(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        var u = Routing.Parse(e.Uri);
        NewWindowPlace verdict = Routing.NewWindow(u, door);
        if (verdict != NewWindowPlace.DocumentWindow)
        {
            // Handled stops WebView2 from opening its own default window.
            e.Handled = true;
            if (verdict == NewWindowPlace.Browser) OpenOutside(u);
            else if (verdict == NewWindowPlace.MainWindow) ((CoreWebView2)sender!).Navigate(e.Uri);
            return;
        }
        // The deferral holds the request while the popup's web view starts. Every path below
        // completes it.
        var deferral = e.GetDeferral();
        var popup = new Form { Text = $"{app.Name}: document", Size = new Size(900, 760), StartPosition = FormStartPosition.CenterScreen, Icon = Icon, MinimumSize = new Size(400, 300) };
        var inner = new WebView2 { Dock = DockStyle.Fill };
        popup.Controls.Add(inner);
        // Showing the form creates the control's window, which the web view is made in.
        popup.Show();
        // The same environment means the popup shares the main window's profile.
        try { await inner.EnsureCoreWebView2Async(environment); }
        catch (Exception ex)
        {
            Log.Write($"the document's window didn't open: {ex.Message}");
            e.Handled = true;
            deferral.Complete();
            return;
        }
        // The popup follows the same routing rules as the main window.
        Wire(inner.CoreWebView2);
        // The document's own window.close() closes its window.
        inner.CoreWebView2.WindowCloseRequested += (_, _) => popup.Close();
        e.NewWindow = inner.CoreWebView2;
        e.Handled = true;
        deferral.Complete();
    }

    static void OpenOutside(Uri u)
    {
        // Only web and mail addresses leave for the browser.
        if (!Routing.SafeOutside(u)) { Log.Write("not opened outside: not a web or mail address"); return; }
        // Shell execute lets the system's default handler open the address.
        try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Log.Write($"the browser didn't open: {ex.Message}");
        }
    }

    /// <summary>Runway's own page may read the clipboard; requests from other pages are left unanswered.</summary>
    void OnPermission(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        // Only Runway's own page is answered.
        var u = Routing.Parse(e.Uri);
        // Returning without setting State leaves WebView2's default handling.
        if (u == null || Routing.Origin(u) != Routing.Origin(door)) return;
        // Only UnknownPermission and ClipboardRead are allowed. Every other kind keeps the
        // default.
        if (e.PermissionKind is not (CoreWebView2PermissionKind.UnknownPermission or CoreWebView2PermissionKind.ClipboardRead)) return;
        e.State = CoreWebView2PermissionState.Allow;
        Log.Write($"allowed for Runway's page: {e.PermissionKind}");
    }
}
