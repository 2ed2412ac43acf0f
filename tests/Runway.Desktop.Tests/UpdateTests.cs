using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Runway.Desktop.Tests;

/// <summary>The update the page asks for, with the app's site and the command interpreter played by their stand-ins.</summary>
public class UpdateTests
{
    const string Update = """post {"name":"runwayApp","body":{"op":"update"}}""";
    const string Installer = "IM-Runway-1.5.0-windows-x64.msi";

    public UpdateTests() => Started.Clear();

    [Fact]
    public void With_nothing_newer_the_page_is_told_it_has_the_latest()
    {
        using var site = Site.Door("1.4.0");
        using var app = new Started();
        app.Play(Update);
        app.Saw("\"state\":\"latest\"");
    }

    [Fact]
    public void A_newer_installer_is_downloaded_checked_and_handed_to_the_command_interpreter_and_the_window_closes()
    {
        using var site = Site.Door("1.5.0");
        using var app = new Started();
        app.Play(Update);
        Started.Wait(() => app.Closed, 60);
        string script = Path.Combine(Paths.UpdatesFolder, "update.cmd");
        string text = File.ReadAllText(script);
        Assert.Contains($"\"pid eq {Process.GetCurrentProcess().Id}\"", text);
        Assert.Contains($"msiexec /i \"{Path.Combine(Paths.UpdatesFolder, Installer)}\" /qn /norestart /l*v \"{Path.Combine(Paths.UpdatesFolder, "install.log")}\"", text);
        Assert.Contains($"\"{Process.GetCurrentProcess().MainModule!.FileName}\" --installed", text);
        Assert.Equal("an installer", File.ReadAllText(Path.Combine(Paths.UpdatesFolder, Installer)));
        Assert.Equal("/d /s /c " + script, File.ReadAllText(Path.Combine(Paths.UpdatesFolder, "cmd-line.txt")).Trim());
    }

    [Fact]
    public void A_download_that_does_not_match_or_a_site_that_does_not_answer_tells_the_page_it_failed()
    {
        string folder = Directory.CreateDirectory(Path.Combine(Started.Home, "site", "downloads")).FullName;
        File.WriteAllText(Path.Combine(folder, Installer), "not what was published");
        File.WriteAllText(Path.Combine(folder, "apps"), $$"""{"apps": [{"platform": "windows-x64", "version": "1.5.0", "url": "/downloads/{{Installer}}", "sha256": "{{new string('0', 64)}}"}]}""");
        var site = new Site(port => $"-m http.server --bind 127.0.0.1 --directory \"{Path.GetDirectoryName(folder)}\" {port}");
        using var app = new Started();
        app.Play(Update);
        app.Saw("\"state\":\"failed\",\"message\":\"The download didn\\u0027t match");
        Assert.False(File.Exists(Path.Combine(Paths.UpdatesFolder, Installer)));
        site.Dispose();
        app.Play(Update);
        app.Saw("\"state\":\"failed\",\"message\":\"The download didn\\u0027t finish");
    }

    [Fact]
    public void A_start_removes_an_earlier_updates_leftovers_but_not_right_after_an_install()
    {
        string[] left = [Installer, "install.log", "notes.txt", "update.cmd"];
        Directory.CreateDirectory(Paths.UpdatesFolder);
        foreach (string file in left) File.WriteAllText(Path.Combine(Paths.UpdatesFolder, file), "");
        using (new Started("--installed")) { }
        Assert.Equal(left, Directory.GetFiles(Paths.UpdatesFolder).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        using (new Started()) { }
        Assert.Equal(["notes.txt"], Directory.GetFiles(Paths.UpdatesFolder).Select(Path.GetFileName));
    }

    /// <summary>A site on 127.0.0.1, served by python3 with these arguments, that the settings' door points at.</summary>
    sealed class Site : IDisposable
    {
        readonly Process process;

        public Site(Func<int, string> arguments)
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            process = Process.Start(new ProcessStartInfo("python3", arguments(port)) { UseShellExecute = false })!;
            Started.Wait(() =>
            {
                try { using var client = new TcpClient("127.0.0.1", port); return true; }
                catch (SocketException) { return false; }
            });
            Started.Settings($$"""{"door": "http://127.0.0.1:{{port}}"}""");
        }

        /// <summary>The door's stand-in, offering one installer of this version.</summary>
        public static Site Door(string version)
        {
            string folder = Directory.CreateDirectory(Path.Combine(Started.Home, "installers")).FullName;
            File.WriteAllText(Path.Combine(folder, Installer), "an installer");
            return new Site(port => $"\"{Path.Combine(Started.Repo, "stubs", "door", "door.py")}\" --port {port} --folder \"{folder}\" --version {version}");
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }
    }
}
