/*
 * Runs the desktop program end to end through the Started helper and checks its window's
 * behaviour. Do runs code on the window's thread, Play feeds the page a scripted event, and Saw
 * waits for a logged line. The tests cover the start address and user agent, handing a link to a
 * window already open, where each kind of navigation goes, which page gets permissions and
 * messages, and restoring the window's place.
 */
namespace Runway.Desktop.Tests;

/// <summary>The window's jobs, through Program.Main, with the WebView2 stand-in playing the page.</summary>
public class WindowTests
{
    /// <summary>
    /// Started keeps static state, so it is cleared here and each test begins fresh.
    /// </summary>
    public WindowTests() => Started.Clear();

    [Fact]
    public void The_window_opens_the_doors_app_or_the_page_a_link_asks_for_with_the_version_in_its_user_agent()
    {
        using (var app = new Started())
        {
            Assert.Equal("https://app.example/app", app.Do(() => app.Core.Source));
            Assert.EndsWith(" IMRunwayApp/1.4.0 (windows) IMRunwayBuild/" + Started.Build, app.Do(() => app.Core.Settings.UserAgent));
        }
        Started.Settings("[]"); // names no door
        using (var app = new Started("imrunway://documents/7?x=1"))
            Assert.Equal("https://app.example/documents/7?x=1", app.Do(() => app.Core.Source));
    }

    [Fact]
    public void A_second_start_hands_its_link_to_the_window_already_open()
    {
        using var app = new Started();
        // A second Main must return within 30 seconds, and the window already open loads its link.
        Assert.True(Task.Run(() => Started.Main("imrunway://documents/9")).Wait(30000));
        app.Saw("loaded https://app.example/documents/9");
    }

    [Fact]
    public void Runways_pages_keep_the_window_and_other_addresses_go_to_the_browser()
    {
        using var app = new Started();
        // Other addresses are cancelled whether they come from the page, a frame or a new window,
        // and Browser counts them.
        app.Play("go https://elsewhere.example/a");
        app.Saw("cancelled: https://elsewhere.example/a");
        app.Play("frame https://elsewhere.example/b");
        app.Saw("frame cancelled: https://elsewhere.example/b");
        app.Play("open https://elsewhere.example/c");
        app.Saw("new window left to the program: https://elsewhere.example/c");
        app.Play("open https://app.example/settings");
        app.Saw("loaded https://app.example/settings");
        // An api address on the host opens in a second form, found below as the open form that is
        // not MainForm.
        app.Play("open https://app.example/api/documents/3");
        app.Saw("opened in the window given: https://app.example/api/documents/3");
        var document = Started.Wait(() => app.Do(() => Application.OpenForms.OfType<Form>().FirstOrDefault(f => f is not MainForm)));
        Assert.Equal("https://app.example/api/documents/3",
            app.Do(() => document.Controls.OfType<Microsoft.Web.WebView2.WinForms.WebView2>().Single().CoreWebView2.Source));
        Assert.Equal(3, app.Browser);
    }

    [Fact]
    public void Only_runways_page_is_heard_and_may_read_the_clipboard()
    {
        using var app = new Started();
        app.Play("ask ClipboardRead");
        app.Saw("ClipboardRead for https://app.example/app: Allow");
        app.Play("ask Camera");
        app.Saw("Camera for https://app.example/app: Default");
        // Once the page has left the host, its permission requests fall to Default and its
        // messages are ignored, so Browser stays 0.
        app.Play("go https://login.microsoftonline.com/x");
        app.Play("ask ClipboardRead");
        app.Saw("ClipboardRead for https://login.microsoftonline.com/x: Default");
        app.Play("""post {"name":"runwayApp","body":{"op":"get-the-app"}}""");
        Assert.Equal(0, app.Browser);
        app.Play("go https://app.example/app");
        app.Play("""post {"name":"runwayApp","body":{"op":"get-the-app"}}""");
        Assert.Equal(1, app.Browser);
    }

    [Fact]
    public void The_window_is_where_it_was_left_and_back_on_a_screen_when_that_is_gone()
    {
        // Closing a Normal window writes its place to Paths.Window, which must read back.
        using (var app = new Started()) app.Do(() => app.Form.WindowState = FormWindowState.Normal);
        Assert.NotNull(WindowPlace.Read(File.ReadAllText(Paths.Window)));
        var left = new Rectangle(100, 80, 1000, 700);
        File.WriteAllText(Paths.Window, WindowPlace.Write(left, false));
        using (var app = new Started()) Assert.Equal(left, app.Do(() => app.Form.Bounds));
        // At x 5000 the saved place is on no screen, so the window falls back to the primary
        // screen's working area.
        File.WriteAllText(Paths.Window, WindowPlace.Write(new Rectangle(5000, 80, 1000, 700), false));
        using (var app = new Started()) Assert.Equal(Screen.PrimaryScreen.WorkingArea, app.Do(() => app.Form.Bounds));
    }
}
