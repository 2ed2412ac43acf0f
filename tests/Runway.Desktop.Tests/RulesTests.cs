using System.Text;

namespace Runway.Desktop.Tests;

/// <summary>The rules the jobs rest on: links, the update's choice and script, leftovers, the shortcut, app.json.</summary>
public class RulesTests
{
    static readonly Uri Door = new("https://app.example");

    [Fact]
    public void A_link_asks_for_a_page_of_the_doors_site_and_nothing_that_could_leave_it()
    {
        Assert.Equal("imrunway://documents/7?x=1", Scheme.LinkIn(["--installed", "other://x", "imrunway://documents/7?x=1"], "imrunway"));
        Assert.Null(Scheme.LinkIn(["--installed"], "imrunway"));
        Assert.Equal("/documents/7?x=1", Scheme.PathFrom("imrunway://documents/7?x=1", "imrunway"));
        Assert.Equal("/documents", Scheme.PathFrom("imrunway://documents/", "imrunway"));
        foreach (string leaving in new[] { "other://documents/7", "imrunway://me@evil.example/x", "imrunway://evil.example:8080/x", "imrunway:////evil.example/x" })
            Assert.Null(Scheme.PathFrom(leaving, "imrunway"));
        Assert.Null(Scheme.PathFrom(null, "imrunway"));
        Assert.Equal(new Uri("https://app.example/documents/7?x=1"), Scheme.Address(new Uri("https://app.example/base/"), "/documents/7?x=1"));
        Assert.Null(Scheme.Address(Door, null));
    }

    [Fact]
    public void The_scheme_is_registered_to_open_this_exe_and_not_without_one()
    {
        Assert.Equal([
            (@"Software\Classes\imrunway", "", "URL:IM Runway"),
            (@"Software\Classes\imrunway", "URL Protocol", ""),
            (@"Software\Classes\imrunway\shell\open\command", "", "\"C:\\Apps\\Runway.exe\" \"%1\""),
        ], Scheme.Registration(@"C:\Apps\Runway.exe", "imrunway", "IM Runway"));
        Assert.Empty(Scheme.Registration(null, "imrunway", "IM Runway"));
    }

    static string App(string platform, string version, string url, string sha = "ab") =>
        $$"""{"platform": "{{platform}}", "version": "{{version}}", "url": "{{url}}", "sha256": "{{string.Concat(Enumerable.Repeat(sha, 32))}}"}""";

    [Fact]
    public void The_update_offered_is_the_newest_usable_windows_installer_newer_than_this_one()
    {
        string listing = "{\"apps\": [" + string.Join(", ", App("windows-x64", "1.5.0", "/downloads/a-1.5.0.msi"),
            App("windows-x64", "1.6.0", "/downloads/a-1.6.0.msi", "cd"), App("macos-arm64", "2.0.0", "/downloads/a-2.0.0.dmg"),
            App("windows-x64", "3.0.0", "/downloads/a.exe"), App("windows-x64", "4.0.0", "/x.msi", "z"),
            App("windows-x64", "5.0.0", "ftp://files.example/a.msi"), """{"platform": "windows-x64"}""") + "]}";
        Assert.Equal(new Updates.Offer("1.6.0", "a-1.6.0.msi", new Uri("https://app.example/downloads/a-1.6.0.msi"), string.Concat(Enumerable.Repeat("cd", 32))),
            Updates.Pick(listing, "1.4.0", Door));
        Assert.Null(Updates.Pick(listing, "1.6.0", Door));
        foreach (string unusable in new[] { "", "not json", """{"apps": {}}""", "[]", """{"apps": [1]}""" })
            Assert.Null(Updates.Pick(unusable, "1.4.0", Door));
    }

    [Fact]
    public void A_download_is_installed_only_when_its_sha256_is_the_published_one()
    {
        const string sha = "3A6EB0790F39AC87C94F3856B2DD2C5D110E6811602261A9A923D3BB23ADC8B7"; // "data"
        Assert.True(Updates.ShaMatches(sha, new MemoryStream(Encoding.ASCII.GetBytes("data"))));
        Assert.False(Updates.ShaMatches(sha, new MemoryStream(Encoding.ASCII.GetBytes("date"))));
    }

    [Fact]
    public void The_install_script_reopens_the_app_with_the_installers_failure_code_and_refuses_paths_it_cannot_quote()
    {
        string script = Updates.InstallScript(42, @"C:\U\new.msi", @"C:\Apps\Runway.exe", @"C:\U\install.log", new Uri("https://app.example/get-the-app"))!;
        Assert.Contains("\"pid eq 42\"", script);
        Assert.Contains(@"msiexec /i ""C:\U\new.msi"" /qn /norestart /l*v ""C:\U\install.log""", script);
        Assert.Contains(@"start """" ""C:\Apps\Runway.exe"" --installed", script);
        Assert.Contains(@"start """" ""https://app.example/get-the-app""", script);
        string reopened = script.Split(' ', '\n', '(', ')').Single(w => w.StartsWith("--update-failed="));
        Assert.Equal(1603, Updates.FailedCode(["x", reopened.Replace("%code%", "1603")]));
        Assert.Null(Updates.FailedCode(["--installed"]));
        Assert.Null(Updates.InstallScript(42, "C:\\U\\\"new.msi", @"C:\Apps\Runway.exe", @"C:\U\install.log", new Uri("https://app.example/get-the-app")));
        Assert.Null(Updates.InstallScript(42, @"C:\U\new.msi", @"C:\100%\Runway.exe", @"C:\U\install.log", new Uri("https://app.example/get-the-app")));

        string? comSpec = Environment.GetEnvironmentVariable("ComSpec");
        try
        {
            Environment.SetEnvironmentVariable("ComSpec", @"C:\Windows\system32\cmd.exe");
            Assert.Equal((@"C:\Windows\system32\cmd.exe", @"/d /s /c """"C:\U s\update.cmd"""""), Updates.InstallCommand(@"C:\U s\update.cmd"));
            Environment.SetEnvironmentVariable("ComSpec", null);
            Assert.Equal("cmd.exe", Updates.InstallCommand(@"C:\U\update.cmd")!.Value.Program);
            Assert.Null(Updates.InstallCommand("C:\\U\"\\update.cmd"));
        }
        finally { Environment.SetEnvironmentVariable("ComSpec", comSpec); }
    }

    [Theory]
    [InlineData("IM-Runway-1.5.0-windows-x64.msi", true)]
    [InlineData("update.cmd", true)]
    [InlineData("install.log", true)]
    [InlineData("notes.txt", false)]
    public void An_earlier_updates_leftovers_are_its_installer_script_and_log(string file, bool leftover) =>
        Assert.Equal(leftover, Updates.IsLeftover(file));

    [Theory]
    [InlineData(false, false, false, false, false)]
    [InlineData(true, true, false, false, false)]
    [InlineData(true, false, true, false, true)]
    [InlineData(true, false, false, true, true)]
    public void The_desktop_shortcut_is_made_once_for_a_packaged_build(bool packaged, bool checkedBefore, bool exists, bool create, bool remember) =>
        Assert.Equal((create, remember), DesktopShortcut.Decide(packaged, checkedBefore, exists));

    [Fact]
    public void App_json_names_the_app_and_anything_unusable_is_im_runway()
    {
        var read = AppIdentity.Read("""{"name": "Acme Runway", "scheme": "acmerunway", "mcpName": "acme-runway"}""");
        Assert.Equal(("Acme Runway", "acmerunway", "acme-runway"), (read.Name, read.Scheme, read.McpName));
        Assert.NotEqual(AppIdentity.Default.MutexName, read.MutexName);
        foreach (string? unusable in new[] { null, "", "[]", """{"name": "..\\x", "scheme": "acme"}""", """{"name": "Acme", "scheme": "Not a scheme"}""", """{"name": "Acme"}""", """{"name": "Acme", "scheme": "acme", "mcpName": 3}""" })
            Assert.Equal(AppIdentity.Default, AppIdentity.Read(unusable));
        Assert.Equal(("IM Runway", "imrunway", null), (AppIdentity.Default.Name, AppIdentity.Default.Scheme, AppIdentity.Default.McpName));
    }
}
