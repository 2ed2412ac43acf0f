// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2, the browser control that cannot start off Windows.
// It shows the address it has loaded, a list of what the program did to the page, and one input line that
// plays the page's part: post <json>, go <url>, frame <url>, open <url>, ask <permission>, close.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    readonly Label address = new() { Dock = DockStyle.Top, Height = 28, Text = "about:blank", TextAlign = ContentAlignment.MiddleLeft };
    readonly ListBox record = new() { Dock = DockStyle.Fill, HorizontalScrollbar = true, IntegralHeight = false };
    readonly TextBox input = new() { Dock = DockStyle.Bottom };

    public WebView2()
    {
        Controls.Add(record);
        Controls.Add(input);
        Controls.Add(address);
        input.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter || CoreWebView2 == null) return;
            e.SuppressKeyPress = true;
            string line = input.Text;
            input.Clear();
            await CoreWebView2.Play(line);
        };
    }

    public CoreWebView2 CoreWebView2 { get; private set; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
    {
        if (CoreWebView2 != null) return Task.CompletedTask;
        CoreWebView2 = new CoreWebView2();
        CoreWebView2.Changed += what =>
        {
            address.Text = CoreWebView2.Source;
            record.TopIndex = record.Items.Add(what.Length > 300 ? what.Substring(0, 300) + "…" : what);
        };
        input.Focus();
        return Task.CompletedTask;
    }
}
