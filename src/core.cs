using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Runway.Desktop;

/// A Runway page keeps the window; anything else is lent to a real browser.
public static class Routing
{
    /// Microsoft sign-in hosts, which keep the window like a Runway page does.
    public static readonly string[] SignIn =
    [
        "login.microsoftonline.com", "login.microsoft.com", "login.live.com",
        "aadcdn.msftauth.net", "aadcdn.msauth.net",
        "autologon.microsoftazuread-sso.com", "device.login.microsoftonline.com",
    ];

    /// <summary>
    /// A host counts as sign-in when it equals a listed host or ends in "." plus one, so a
    /// subdomain matches but a host that only ends with the same letters, like "xlogin.live.com",
    /// does not.
    /// </summary>
    public static bool IsSignIn(string host) => SignIn.Any(s =>
        host.Equals(s, StringComparison.OrdinalIgnoreCase)
        || host.EndsWith("." + s, StringComparison.OrdinalIgnoreCase));

    private static bool IsWeb(Uri u) => u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp;

    /// <summary>
    /// Only the host is compared with the door's, over http or https.
    /// </summary>
    private static bool IsRunway(Uri u, Uri door) => IsWeb(u) && u.Host.Equals(door.Host, StringComparison.OrdinalIgnoreCase);

    public static Uri AppAddress(Uri door) => new(door.GetLeftPart(UriPartial.Authority) + door.AbsolutePath.TrimEnd('/') + "/app");

    /// scheme://host[:port] — the address's whole identity, compared the way a browser does.
    public static string Origin(Uri u) => u.GetLeftPart(UriPartial.Authority);

    public const string DefaultDoor = "https://app.example";

    /// <summary>
    /// The order matters: about, data and blob stay in the window before the web test, which would
    /// otherwise send them nowhere. Sign-in hosts keep the window like Runway pages.
    /// </summary>
    public static Place Navigate(Uri? u, Uri door)
    {
        if (u is null) return Place.InWindow;
        if (u.Scheme is "about" or "data" or "blob") return Place.InWindow;
        if (u.Scheme == "mailto") return Place.Browser;
        if (!IsWeb(u)) return Place.Nowhere;
        if (!IsRunway(u, door) && !IsSignIn(u.Host)) return Place.Browser;
        return Place.InWindow;
    }

    /// <summary>
    /// Unlike Navigate, a null address opens nothing, and sign-in hosts get no exception here, so a
    /// new window for one goes to the browser.
    /// </summary>
    public static NewWindowPlace NewWindow(Uri? u, Uri door)
    {
        if (u is null) return NewWindowPlace.Nowhere;
        if (u.Scheme == "mailto") return NewWindowPlace.Browser;
        if (!IsWeb(u)) return NewWindowPlace.Nowhere;
        if (!IsRunway(u, door)) return NewWindowPlace.Browser;
        // Only a case-sensitive "/api/documents/" path prefix gets its own document window; every
        // other Runway address is shown in the main window.
        if (!u.AbsolutePath.StartsWith("/api/documents/", StringComparison.Ordinal)) return NewWindowPlace.MainWindow;
        return NewWindowPlace.DocumentWindow;
    }

    public static bool SafeOutside(Uri u) => IsWeb(u) || u.Scheme == "mailto";

    public static Uri? Parse(string s) => Uri.TryCreate(s, UriKind.Absolute, out var u) ? u : null;
}

/// The signal the helper hands over when it starts.
public static class Handover
{
    private static readonly Regex Port = new("""^[0-9]{1,5}$""");
    private static readonly Regex Token = new("""^[A-Za-z0-9_-]+$""");

    public static (string Port, string Token)? Parse(string? line)
    {
        if (line is null || !line.Contains("#port=", StringComparison.Ordinal)) return null;
        var port = "";
        var token = "";
        // Fragment parameters, not a query: a fragment is never sent to a server.
        foreach (var part in line[(line.LastIndexOf('#') + 1)..].Trim().Split('&'))
        {
            // The split stops at the first '=', so any '=' inside a value stays in it; when a name
            // repeats, the later value wins.
            var kv = part.Split('=', 2);
            if (kv.Length != 2) continue;
            if (kv[0] == "port") port = kv[1];
            if (kv[0] == "token") token = kv[1];
        }
        // A missing port or token stays empty, fails its pattern and makes the whole line null.
        return Port.IsMatch(port) && Token.IsMatch(token) ? (port, token) : null;
    }

    /// The script that leaves the helper's port and key in the page's session storage.
    public static string Script(Uri door, string port, string token)
    {
        // The patterns are checked again because Script may be given values that never passed
        // through Parse.
        if (!Port.IsMatch(port) || !Token.IsMatch(token)) throw new ArgumentException("not a helper port and key");
        // The pair is serialized twice: once here, and again as a string literal below, so session
        // storage holds the JSON text {"port":"8123","token":"ab_c"}.
        var wire = JsonSerializer.Serialize(new { port, token });
        // Only for our own site: the port and key never ride along to whatever else the page opens.
        return "if (location.origin === "
            + JsonSerializer.Serialize(Routing.Origin(door))
            + ") { try { sessionStorage.setItem('runway.helper', "
            + JsonSerializer.Serialize(wire) + "); } catch (e) {} }";
    }

    /// The way a Runway page learns that it is running in the application.
    ///
    /// Our site, top frame, having a WebView2 bridge at all — and not already
    /// having a bridge of its own.
    public static string AppBridgeScript(Uri door) =>
        "(function () { if (location.origin !== " + JsonSerializer.Serialize(Routing.Origin(door))
        + " || window !== window.top || window.webkit || !(window.chrome && window.chrome.webview)) return;"
        + " window.webkit = { messageHandlers: { runwayApp: { postMessage: function (m) { window.chrome.webview.postMessage({ name: 'runwayApp', body: m }); } } } }; })();";
}

public static class Repositories
{
    private static readonly Regex Name = new("""^[a-z0-9-]{1,40}$""");

    /// Reads the page's request and keeps only what the words say.
    ///
    /// Everything the page sends is someone's input, so each name must be in
    /// the shape a repository has — anything else is dropped rather than
    /// judged, because a request is always free to ask for nothing.
    public static List<string>? FromMessage(string? webMessageJson)
    {
        try
        {
            // An empty message fails to parse and is null; a name or op that is not a string
            // throws and is caught below, also as null.
            var root = JsonNode.Parse(webMessageJson ?? "");
            if (root?["name"]?.GetValue<string>() != "runwayApp") return null;
            var body = root["body"];
            if (body?["op"]?.GetValue<string>() != "repositories") return null;
            if (body["names"] is not JsonArray names) return null;
            // Entries that are not strings become "" and fail the pattern; names are lower-cased
            // before matching, so "Im-Docs" is kept as "im-docs". An empty array gives an empty
            // list, not null.
            return names.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s.ToLowerInvariant() : "")
                .Where(s => Name.IsMatch(s)).ToList();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { return null; }
    }

    /// What is already recorded, by name. A settings file that cannot be read
    /// is no record at all, which is the same thing as an empty one.
    public static Dictionary<string, string> Recorded(string? settingsJson)
    {
        var known = new Dictionary<string, string>();
        try
        {
            // Names are lower-cased to match FromMessage; a name recorded twice keeps its later
            // path.
            if ((JsonNode.Parse(settingsJson ?? "") as JsonObject)?["repositories"] is not JsonArray arr) return known;
            foreach (var item in arr)
                if (item is JsonObject && item["name"] is JsonValue nv && nv.TryGetValue<string>(out var n)
                    && item["path"] is JsonValue pv && pv.TryGetValue<string>(out var p))
                    known[n.ToLowerInvariant()] = p;
        }
        catch (JsonException) { }
        return known;
    }

    /// What still has to be asked for: what was never recorded, what is
    /// recorded at a folder that no longer exists, and all of it when `all` is set.
    public static List<string> ToAsk(IEnumerable<string> needed,
                                     IReadOnlyDictionary<string, string> known,
                                     Func<string, bool> folderExists, bool all) =>
        needed.Where(n => all || !known.TryGetValue(n, out var p) || !folderExists(p)).ToList();

    /// What the user is asked about a repository's folder.
    public static string Prompt(string name) => name switch
    {
        "im-docs" => "Where is im-docs on this computer? Runway's console starts there, with the estate's rules.",
        _ => "Where is " + name + " on this computer? Your work in Runway needs it.",
    };

    /// Whether the settings file has to be written at all.
    public static bool ShouldWrite(bool changed, IReadOnlyDictionary<string, string> known,
                                   IReadOnlyCollection<string> needed) =>
        changed || known.Keys.Any(k => !needed.Contains(k));

    public static string WithRepositories(string? settingsJson, IEnumerable<string> needed,
                                          IReadOnlyDictionary<string, string> known, Uri door)
    {
        JsonObject o;
        // An unreadable or non-object file is replaced by a fresh one naming only the door.
        try { o = JsonNode.Parse(settingsJson ?? "") as JsonObject ?? Settings.Fresh(door); }
        catch (JsonException) { o = Settings.Fresh(door); }

        // The list is rebuilt from needed, in its order: names with no recorded path are left out
        // and recorded names no longer needed are dropped, while every other setting is kept.
        var arr = new JsonArray();
        foreach (var name in needed)
            if (known.TryGetValue(name, out var path))
                arr.Add(new JsonObject { ["name"] = name, ["path"] = path });
        o["repositories"] = arr;
        return o.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }
}

/// The address the application opens, and the settings file that names it.
///
/// A packaged build's own address wins; otherwise the file's address is used,
/// and the production address when the file says nothing usable.
public static class Settings
{
    /// <summary>
    /// A packaged door always wins over the file's.
    /// </summary>
    public static Uri Door(Uri? packaged, string? settingsJson) => packaged ?? Door(settingsJson);

    /// The packaged application's own doorway, or null when there is none (a source
    /// run), in which case Door(string) reads the file as before.
    public static Uri? Packaged(string? text)
    {
        var t = text?.Trim();
        return string.IsNullOrEmpty(t) || Routing.Parse(t) is not { Scheme: "https", UserInfo: "",
            AbsolutePath: "/", Query: "", Fragment: "" } u ? null : new Uri(Routing.Origin(u));
    }

    private static readonly Regex ClientId = new("""^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$""");
    /// A packaged build's Microsoft 365 client ID. Null or anything that is not a
    /// client ID means the build has no sign-in to point at.
    /// Lower-cased so it compares with character equality against other records
    /// of the same ID.
    public static string? PackagedClient(string? text)
    {
        var t = text?.Trim();
        return t is not null && ClientId.IsMatch(t) ? t.ToLowerInvariant() : null;
    }

    /// Points a settings file at the packaged build's own door, allowed origin, client
    /// and MCP name, or returns null when nothing rebinds (a source run, or a file that
    /// already records the build's own binding).
    public static string? Healed(string? settingsJson, Uri? packaged, string? toolsClientId = null, string? mcpName = null)
    {
        if (packaged is null) return null;
        var origin = Routing.Origin(packaged);
        JsonObject? o;
        try { o = JsonNode.Parse(settingsJson ?? "") as JsonObject; }
        catch (JsonException) { o = null; }

        // A file that cannot be read has nothing to keep, so it becomes a fresh document with the
        // given client and MCP name.
        if (o is null)
        {
            var fresh = Fresh(packaged);
            if (toolsClientId is not null) fresh["toolsClientId"] = toolsClientId;
            if (mcpName is not null) fresh["mcpName"] = mcpName;
            return fresh.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }

        // A null client or MCP name expresses no requirement and counts as already bound.
        var clientBound = toolsClientId is null
            || (o["toolsClientId"] is JsonValue cv && cv.TryGetValue<string>(out var c) && c == toolsClientId);
        var nameBound = mcpName is null
            || (o["mcpName"] is JsonValue nv && nv.TryGetValue<string>(out var n) && n == mcpName);
        var recorded = o["door"] is JsonValue dv && dv.TryGetValue<string>(out var d) && Routing.Parse(d) is { } u
            ? Routing.Origin(u) : null;
        var doorBound = string.Equals(recorded, origin, StringComparison.OrdinalIgnoreCase);
        // A missing allowedOrigins counts as allowed; a value that is present but not an array
        // does not, and is replaced.
        var allowed = o["allowedOrigins"] is not { } ao
            || (ao is JsonArray arr && arr.Any(x => x is JsonValue xv && xv.TryGetValue<string>(out var s)
                && s.TrimEnd('/').Equals(origin, StringComparison.OrdinalIgnoreCase)));

        if (doorBound && allowed && clientBound && nameBound) return null;

        o["door"] = origin;
        // The rewrite leaves the packaged origin as the only allowed origin.
        if (!allowed) o["allowedOrigins"] = new JsonArray(origin);
        if (!clientBound) o["toolsClientId"] = toolsClientId;
        if (!nameBound) o["mcpName"] = mcpName;
        return o.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// Takes over the settings another installation left behind, when this one has
    /// none of its own and that file names the packaged door. Returning null is the
    /// refusal.
    public static string? Adopt(bool ownExists, string? legacyJson, Uri? packaged, string appName)
    {
        // An application named "IM Runway" never adopts; the legacy text is returned unchanged
        // when it is adopted.
        if (ownExists || packaged is null || appName == "IM Runway" || legacyJson is null) return null;
        try
        {
            if (JsonNode.Parse(legacyJson) is not JsonObject o) return null;
            if (o["door"] is not JsonValue dv || !dv.TryGetValue<string>(out var d) || Routing.Parse(d) is not { } u
                || !Routing.Origin(u).Equals(Routing.Origin(packaged), StringComparison.OrdinalIgnoreCase)) return null;
            return legacyJson;
        }
        catch (JsonException) { return null; }
    }

    /// Door from the settings file, falling back to the production door.
    public static Uri Door(string? settingsJson)
    {
        try
        {
            // Only an http or https door is used, with its path kept; anything else falls back to
            // the production door.
            if ((JsonNode.Parse(settingsJson ?? "") as JsonObject)?["door"] is JsonValue v
                && v.TryGetValue<string>(out var s) && Routing.Parse(s) is { } u
                && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp))
                return u;
        }
        catch (JsonException) { }
        return new Uri(Routing.DefaultDoor);
    }

    /// A settings document that names exactly one address, its door.
    public static JsonObject Fresh(Uri door) => new() { ["door"] = Routing.Origin(door) };
}

public static class WindowPlace
{
    public static readonly Size Minimum = new(900, 600);

    /// Where a saved window goes: where it was when a screen still holds all of it,
    /// otherwise into the screen that holds most of it — the whole of that screen
    /// when the part left over is smaller than the minimum size.
    public static Rectangle Fit(Rectangle saved, IReadOnlyList<Rectangle> workAreas)
    {
        // With no screens known, the saved bounds are returned unchanged.
        if (workAreas.Count == 0) return saved;
        if (workAreas.Any(a => a.Contains(saved))) return saved;
        // OrderByDescending is stable, so screens with equal overlap keep list order. With no
        // overlap at all, the first screen wins and is used whole.
        var best = workAreas.OrderByDescending(a => Area(Rectangle.Intersect(a, saved))).First();
        var overlap = Rectangle.Intersect(best, saved);
        // A 1000×800 window hanging 300 px off a 1920×1080 screen overlaps it 700 px wide, under
        // the 900 minimum, so the whole screen is used.
        return overlap.Width < Minimum.Width || overlap.Height < Minimum.Height ? best : overlap;
    }

    /// <summary>
    /// The area is computed in long so that large rectangles cannot overflow int.
    /// </summary>
    private static long Area(Rectangle r) => r.IsEmpty ? 0 : (long)r.Width * r.Height;

    /// Absent on first launch and after a profile reset; a file written by a
    /// build whose shape differs is treated as absent too, exactly as a
    /// corrupt settings file is, so an upgrade costs the shape of the window
    /// and never the window.
    public static Saved? Read(string? json)
    {
        try
        {
            // Empty text throws and becomes null; the text "null" deserializes to null.
            var s = JsonSerializer.Deserialize<Saved>(json ?? "");
            // An absent size must never be taken for a zero one.
            return s is { Width: > 0, Height: > 0 } ? s : null;
        }
        catch (JsonException) { return null; }
    }

    public static string Write(Rectangle bounds, bool maximized) =>
        JsonSerializer.Serialize(new Saved(bounds.X, bounds.Y, bounds.Width, bounds.Height, maximized));

    public record Saved(int X, int Y, int Width, int Height, bool Maximized)
    {
        public Rectangle Bounds => new(X, Y, Width, Height);
    }
}

/// How the helper is started.
public static class HelperStart
{
    /// The interpreter's arguments: UTF-8 mode, the helper script, and its settings file.
    public static string[] Arguments(string helperScript, string settingsFile) =>
        ["-X", "utf8", helperScript, "--settings", settingsFile];

    /// Environment variables the helper must not inherit.
    public static readonly string[] Removed = ["RUNWAY_APP_PID", "PYTHONHOME", "PYTHONPATH", "ANTHROPIC_API_KEY"];
}

/// How the application names itself in its user agent.
public static class AppMark
{
    public static string Mark(Version? version, string? build = null)
    {
        // Version 1.4.2 with build "ABC1234" gives "IMRunwayApp/1.4.2 (windows)
        // IMRunwayBuild/abc1234".
        var identity = "IMRunwayApp/" + (version is null ? "0.0.0" : version.ToString(3)) + " (windows)";
        var commit = Build(build);
        return commit is null ? identity : identity + " IMRunwayBuild/" + commit;
    }

    /// What the application puts in its own user agent: the platform's own,
    /// kept in full, with this application's mark on the end of it — a page
    /// that knows Edge keeps recognising the host; a page that asks what this
    /// is finds out.
    public static string UserAgent(string? edge, Version? version, string? build = null)
    {
        var mark = Mark(version, build);
        var platform = (edge ?? "").Trim();
        // An agent that already carries the mark is returned as is, so applying it twice never
        // doubles it.
        return platform.Contains("IMRunwayApp/", StringComparison.Ordinal) ? platform : platform.Length == 0 ? mark : platform + " " + mark;
    }

    /// A commit name, lower-cased so it means one thing on every platform.
    public static string? Build(string? text)
    {
        var commit = text?.Trim().ToLowerInvariant();
        return commit is not null && CommitWords.IsMatch(commit) ? commit : null;
    }

    private static readonly Regex CommitWords = new("""^[0-9a-f]{7,40}$""");
}

/// Who the application is, from app.json beside the exe: the name it shows and keeps its folders
/// under, the scheme of its links, and the MCP name it binds in the settings.
///
/// No file, or a field missing or not of its shape, is the default identity: IM Runway.
public sealed record AppIdentity(string Name, string Scheme, string MutexName, string? McpName)
{
    // The name is also a folder name, so it holds no path characters.
    private static readonly Regex NameWords = new("""^[A-Za-z0-9][A-Za-z0-9 ._-]{0,62}[A-Za-z0-9]$""");
    private static readonly Regex SchemeWords = new("""^[a-z][a-z0-9+.-]{1,31}$""");
    private static readonly Regex McpWords = new("""^[a-z0-9][a-z0-9_-]{0,63}$""");

    public static readonly AppIdentity Default = Of("IM Runway", "imrunway", null);

    /// <summary>
    /// "IM Runway" gets the mutex name "IM-Runway-one-window".
    /// </summary>
    private static AppIdentity Of(string name, string scheme, string? mcpName) =>
        new(name, scheme, name.Replace(' ', '-') + "-one-window", mcpName);

    public static AppIdentity Read(string? appJson)
    {
        try
        {
            if (JsonNode.Parse(appJson ?? "") is not JsonObject o) return Default;
            string? mcp = null;
            // A missing or null mcpName is allowed, but one that is present and badly shaped makes
            // the whole file the default identity.
            if (o["name"] is JsonValue nv && nv.TryGetValue<string>(out var name) && NameWords.IsMatch(name)
                && o["scheme"] is JsonValue sv && sv.TryGetValue<string>(out var scheme) && SchemeWords.IsMatch(scheme)
                && (o["mcpName"] is null || o["mcpName"] is JsonValue mv && mv.TryGetValue<string>(out mcp) && McpWords.IsMatch(mcp)))
                return Of(name, scheme, mcp);
        }
        catch (JsonException) { }
        return Default;
    }
}

/// The app's own links: scheme://path opens that path of the door's site in the window.
public static class Scheme
{
    // A path that a browser could read as another site ("//host", "/\host") is no path of this one.
    private static readonly Regex OnSite = new("""^/(?![/\\])[^\\\s]*$""");

    private static Uri? Link(string? s, string scheme) =>
        s is not null && Routing.Parse(s) is { } u && u.Scheme.Equals(scheme, StringComparison.OrdinalIgnoreCase) ? u : null;

    public static string? LinkIn(string[] args, string scheme) => args.FirstOrDefault(a => Link(a, scheme) is not null);

    /// The page path a link asks for: scheme://documents/7?x=1 asks for /documents/7?x=1.
    public static string? PathFrom(string? link, string scheme)
    {
        // Links with user info or an explicit port are refused. The link's host becomes the first
        // path segment, and Uri lower-cases it.
        if (Link(link, scheme) is not { UserInfo: "", IsDefaultPort: true } u || u.Host.Length == 0) return null;
        var path = "/" + u.Host + (u.AbsolutePath == "/" ? u.Query : u.PathAndQuery);
        // Backslashes and whitespace anywhere, or a second leading slash or backslash, make the
        // path null.
        return OnSite.IsMatch(path) ? path : null;
    }

    /// That path on the door's own site; null for no path.
    public static Uri? Address(Uri door, string? path) => path is null ? null : Routing.Parse(Routing.Origin(door) + path);

    /// The HKEY_CURRENT_USER rows (key, value, text) that have Windows open the scheme's links with this exe.
    public static IEnumerable<(string Key, string Value, string Text)> Registration(string? exePath, string scheme, string appName)
    {
        // With no exe path, no rows are written.
        if (string.IsNullOrEmpty(exePath)) return [];
        var key = @"Software\Classes\" + scheme;
        // "%1" is quoted so Windows hands the whole link over as one argument.
        return [(key, "", "URL:" + appName), (key, "URL Protocol", ""), (key + @"\shell\open\command", "", $"\"{exePath}\" \"%1\"")];
    }

    /// The pipe a second start hands its link through: one for each Windows session.
    public static string PipeName(int sessionId, string appName) => appName.Replace(' ', '-') + "-links-" + sessionId;
}

/// The update the page asks for: what is offered, its check, and the script that installs it.
public static class Updates
{
    private static readonly Regex Sha = new("""^[0-9a-fA-F]{64}$""");
    private static readonly Regex MsiName = new("""^[A-Za-z0-9][A-Za-z0-9._-]*\.msi$""", RegexOptions.IgnoreCase);
    private const string FailedArgument = "--update-failed=";

    public sealed record Offer(string Version, string Name, Uri Source, string Sha256);

    /// "update" or "get-the-app" when the page asks for one; null for anything else.
    public static string? Request(string? webMessageJson)
    {
        try
        {
            var root = JsonNode.Parse(webMessageJson ?? "");
            if (root?["name"]?.GetValue<string>() != "runwayApp") return null;
            var op = root["body"]?["op"]?.GetValue<string>();
            return op is "update" or "get-the-app" ? op : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { return null; }
    }

    /// The newest Windows x64 installer in the door's /downloads/apps that is newer than this one, or
    /// null when nothing is newer or the answer is not usable.
    public static Offer? Pick(string? json, string? mine, Uri door)
    {
        // An unreadable version of our own leaves have null, so any usable entry qualifies and the
        // newest wins.
        Version.TryParse(mine ?? "", out var have);
        Offer? best = null;
        // The search starts at our own version, so only a strictly newer version is offered; among
        // equal versions, the first listed wins.
        Version? bestVersion = have;
        try
        {
            if (JsonNode.Parse(json ?? "")?["apps"] is not JsonArray apps) return null;
            foreach (var item in apps)
            {
                if (item?["platform"] is not JsonValue pv || !pv.TryGetValue<string>(out var p) || p != "windows-x64"
                    || item["version"] is not JsonValue vv || !vv.TryGetValue<string>(out var v) || !Version.TryParse(v, out var version)
                    || item["url"] is not JsonValue uv || !uv.TryGetValue<string>(out var url) || !Uri.TryCreate(door, url, out var source)
                    || item["sha256"] is not JsonValue hv || !hv.TryGetValue<string>(out var sha) || !Sha.IsMatch(sha)) continue;
                var name = source.Segments.LastOrDefault() ?? "";
                if (source.Scheme is not ("https" or "http") || !MsiName.IsMatch(name)) continue;
                if (bestVersion is null || version > bestVersion) (best, bestVersion) = (new Offer(v, name, source, sha), version);
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return null; }
        return best;
    }

    /// Whether the stream's SHA-256 is the published one.
    public static bool ShaMatches(string sha256, Stream stream)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        // Hashing starts at the stream's current position; case is ignored in the comparison.
        return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2"))).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    // Inside quotes cmd takes anything but a quote, a percent sign and a line break.
    private static string? Quote(string s) => s.Any(c => c is '"' or '%' || char.IsControl(c)) ? null : "\"" + s + "\"";

    /// update.cmd: waits for this process to end, installs quietly with a log, and opens the app again —
    /// with the installer's code when it failed, or the download page when the app is gone.
    public static string? InstallScript(int pid, string msi, string exe, string log, Uri failPage)
    {
        // Any path containing a quote, a percent sign or a control character makes the whole
        // script null rather than escaped.
        if (Quote(msi) is not { } m || Quote(exe) is not { } e || Quote(log) is not { } l || Quote(failPage.AbsoluteUri) is not { } f) return null;
        return string.Join("\r\n",
            "@echo off",
            ":wait",
            $"tasklist /fi \"pid eq {pid}\" /nh | find \" {pid} \" >nul && (timeout /t 1 /nobreak >nul & goto wait)",
            $"msiexec /i {m} /qn /norestart /l*v {l}",
            "set code=%errorlevel%",
            "if %code%==3010 set code=0",
            $"if %code%==0 (start \"\" {e} --installed) else if exist {e} (start \"\" {e} {FailedArgument}%code%) else (start \"\" {f})",
            "");
    }

    /// The program and arguments that run the script without a window: %ComSpec%, else cmd.exe.
    public static (string Program, string Arguments)? InstallCommand(string script)
    {
        var comSpec = Environment.GetEnvironmentVariable("ComSpec");
        // /d skips cmd's AutoRun commands; with /s, cmd strips only the outer pair of quotes, so
        // the quoted script path stays whole.
        return Quote(script) is { } s ? (string.IsNullOrEmpty(comSpec) ? "cmd.exe" : comSpec, $"/d /s /c \"{s}\"") : null;
    }

    /// The installer's failure code from the arguments update.cmd opens the app with.
    public static int? FailedCode(string[] args) =>
        args.Where(a => a.StartsWith(FailedArgument, StringComparison.Ordinal))
            .Select(a => int.TryParse(a[FailedArgument.Length..], out var code) ? code : (int?)null).FirstOrDefault();

    public static string FailedMessage(string appName, string? version, int code, string log) =>
        $"The update didn't install, so this is still {appName} {version}.\n\nThe installer stopped with code {code}; its log is {log}.\n\nOpen the download page to install it yourself?";

    /// The script that tells the page how the update is going.
    public static string Reply(string state, string message, string? newVersion) =>
        "window.dispatchEvent(new CustomEvent('runway-update', { detail: " + JsonSerializer.Serialize(new { state, message, version = newVersion }) + " }));";

    /// What an earlier update leaves in the updates folder: the installer, update.cmd and install.log.
    public static bool IsLeftover(string fileName) =>
        fileName.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) || fileName is "update.cmd" or "install.log";
}

/// The Desktop shortcut, made once for each user of a packaged build.
public static class DesktopShortcut
{
    public static string FileName(string appName) => appName + ".lnk";

    /// A source run does nothing; once checked, never again, so a removed shortcut stays removed;
    /// a shortcut that is already there is only remembered.
    public static (bool Create, bool Remember) Decide(bool packaged, bool checkedBefore, bool exists) =>
        !packaged || checkedBefore ? (false, false) : (!exists, true);
}
