// Stand-in for the WebView2 control (Microsoft.Web.WebView2.WinForms), which needs the Windows-only
// Edge runtime. On screen it plainly shows the document's URL and text and the messages the page
// received, and has a one-line console where a person types what the page would do: a JSON object
// is posted as the page's message; "GET /path" or "POST /path {json}" makes a fetch and shows its
// status and body.
using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly Label display = new Label { Dock = DockStyle.Fill, Padding = new Padding(6) };
        private readonly TextBox console = new TextBox { Dock = DockStyle.Bottom };
        private string lastAnswer = "";

        public WebView2()
        {
            Controls.Add(display);
            Controls.Add(console);
            console.KeyDown += async (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await RunConsole(console.Text.Trim()); } };
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; display.BackColor = value; }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2.Changed += () => { if (!IsDisposed) ShowPage(); };
            }
            return Task.CompletedTask;
        }

        private async Task RunConsole(string line)
        {
            if (CoreWebView2 == null || line.Length == 0) return;
            console.Clear();
            if (line.StartsWith("{")) { CoreWebView2.PostMessageFromPage(line); return; }
            var parts = line.Split(new[] { ' ' }, 3);
            if (parts.Length < 2) { lastAnswer = "Type a JSON message, GET /path or POST /path {json}."; ShowPage(); return; }
            var response = await CoreWebView2.FetchFromPage(parts[0].ToUpperInvariant(), parts[1], parts.Length > 2 ? parts[2] : null);
            lastAnswer = response == null ? parts[1] + ": nothing answered" : parts[1] + ": " + response.StatusCode + "\r\n" + response.Body;
            ShowPage();
        }

        private void ShowPage()
        {
            var text = Regex.Replace(CoreWebView2.DocumentText ?? "", "<(script|style)[^>]*>.*?</\\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(text, "<[^>]*>", " "), "\\s+", " ")).Trim();
            // Kept short: a control that holds much text is slow to lay out.
            var messages = CoreWebView2.ReceivedMessages.Skip(Math.Max(0, CoreWebView2.ReceivedMessages.Count - 5)).Select(m => Cut(m, 400));
            display.Text = CoreWebView2.Source + "\r\n\r\n" + Cut(text, 2000) + "\r\n\r\nLast messages received:\r\n" + string.Join("\r\n", messages) + (lastAnswer.Length > 0 ? "\r\n\r\nConsole:\r\n" + Cut(lastAnswer, 2000) : "");
        }

        private static string Cut(string text, int length)
        {
            return text.Length <= length ? text : text.Substring(0, length) + "…";
        }
    }
}
