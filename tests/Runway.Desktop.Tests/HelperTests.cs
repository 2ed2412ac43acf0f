using System.Net;
using System.Text.RegularExpressions;

namespace Runway.Desktop.Tests;

/// <summary>The helper the window keeps, started through the bundled Python's stand-in.</summary>
public class HelperTests
{
    public HelperTests() => Started.Clear();

    [Fact]
    public void The_helper_starts_with_the_settings_hands_its_port_and_token_to_the_page_and_ends_with_the_window()
    {
        Environment.SetEnvironmentVariable("PYTHONPATH", "/nowhere");
        try
        {
            using (var app = new Started())
            {
                var (port, token) = Handed(app.Saw("script run: if (location.origin"));
                app.Saw("reloaded https://app.example/app");
                int helper = Started.Wait(() => Helpers().SingleOrDefault());
                Assert.Contains("--settings\0" + Paths.Settings, File.ReadAllText($"/proc/{helper}/cmdline"));
                Assert.DoesNotContain("PYTHONPATH=", File.ReadAllText($"/proc/{helper}/environ"));
                Assert.Equal(HttpStatusCode.Forbidden, Ask(port, "not-the-token").Status);
                Assert.Equal("""{"repositories": []}""", Ask(port, token).Body);
            }
            Assert.Empty(Helpers());
        }
        finally { Environment.SetEnvironmentVariable("PYTHONPATH", null); }
    }

    [Fact]
    public void The_repositories_the_page_asks_for_are_recorded_and_the_helper_starts_again_with_them()
    {
        string docs = Directory.CreateDirectory(Path.Combine(Started.Home, "im-docs")).FullName;
        string old = Directory.CreateDirectory(Path.Combine(Started.Home, "old")).FullName;
        Started.Settings($$"""{"door": "https://app.example", "repositories": ["stray", {"name": "im-docs", "path": "{{docs}}"}, {"name": "old", "path": "{{old}}"}]}""");
        using var app = new Started();
        var first = Handed(app.Saw("script run: if (location.origin"));
        int before = Started.Wait(() => Helpers().SingleOrDefault());
        app.Play("""post {"name":"runwayApp","body":{"op":"repositories","names":["im-docs"]}}""");
        var now = Started.Wait(() => Handed(app.Saw("script run: if (location.origin")) is var h && h != first ? h : ((string Port, string Token)?)null).Value;
        var recorded = new Dictionary<string, string> { ["im-docs"] = docs };
        Assert.Equal(recorded, Repositories.Recorded(File.ReadAllText(Paths.Settings)));
        Assert.DoesNotContain(before, Helpers());
        Assert.Equal(recorded, Repositories.Recorded(Ask(now.Port, now.Token).Body));
    }

    [Fact]
    public void Without_the_helper_script_the_window_still_opens_and_says_why()
    {
        string script = Path.Combine(AppContext.BaseDirectory, "helper", "runway_helper.py");
        File.Move(script, script + ".away");
        try
        {
            using var app = new Started();
            Assert.Contains("no helper: " + script + " isn't there", app.Log);
            Assert.Equal("https://app.example/app", app.Do(() => app.Core.Source));
        }
        finally { File.Move(script + ".away", script); }
    }

    /// <summary>The helper's port and token from the handover script.</summary>
    static (string Port, string Token) Handed(string script)
    {
        var m = Regex.Match(script, @"port\\u0022:\\u0022(\d+)\\u0022,\\u0022token\\u0022:\\u0022([\w-]+)\\u0022");
        Assert.True(m.Success, script);
        return (m.Groups[1].Value, m.Groups[2].Value);
    }

    /// <summary>The helpers running for the tests' settings file.</summary>
    static int[] Helpers() => Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(p => p.All(char.IsDigit))
        .Where(p =>
        {
            try { return File.ReadAllText($"/proc/{p}/cmdline") is var c && c.Contains("runway_helper.py") && c.Contains(Started.Home); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        }).Select(int.Parse).ToArray();

    static (HttpStatusCode Status, string Body) Ask(string port, string token)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
        using var answer = http.GetAsync($"http://127.0.0.1:{port}/").Result;
        return (answer.StatusCode, answer.Content.ReadAsStringAsync().Result);
    }
}
