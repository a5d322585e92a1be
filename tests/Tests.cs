using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// The jobs' tests. Each creates DesktopClient as Program.Main does and drives it through the
/// stand-in renderer's page side, doing what the pages do. Named checks; the run stops at the first
/// failure and ends with the summary line.
/// </summary>
internal static class Tests {
    private static int passed;
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    private static void Check(bool value, string name) {
        if (!value) throw new Exception(name);
        passed++;
    }

    /// <summary>
    /// Runs the message loop until the condition holds or the time is up.
    /// </summary>
    private static bool Wait(Func<bool> done, int milliseconds = 15000) {
        var clock = Stopwatch.StartNew();
        while (!done()) {
            if (clock.ElapsedMilliseconds > milliseconds) return false;
            Application.DoEvents();
            Thread.Sleep(2);
        }
        return true;
    }

    private static T Await<T>(Task<T> task) {
        if (!Wait(() => task.IsCompleted)) throw new Exception("the page's request never finished");
        return task.GetAwaiter().GetResult();
    }

    private static T Field<T>(object target, string name) {
        return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
    }

    private static Dictionary<string, object> Parse(string text) { return DesktopPolicy.Object(Json.DeserializeObject(text)); }

    /// <summary>
    /// One desktop window, as Program.Main creates it.
    /// </summary>
    private sealed class Desk : IDisposable {
        internal readonly DesktopClient Client;
        internal Desk(bool qa, string diagnostics = null, string loginFile = null, bool readOnly = false) {
            Client = new DesktopClient(qa, diagnostics, loginFile, readOnly);
            Client.Show();
            if (!Wait(() => Shell != null && State != null)) throw new Exception("the shell never received its state");
        }
        internal CoreWebView2 Shell { get { return Field<WebView2>(Client, "shell").CoreWebView2; } }
        internal LocalPane[] Panes { get { return Field<LocalPane[]>(Client, "panes"); } }
        internal Backend Backend { get { return Field<Backend>(Client, "backend"); } }
        internal CoreWebView2 Pane(int index) { return Panes[index].View.CoreWebView2; }

        /// <summary>
        /// The last state message that the shell page received.
        /// </summary>
        internal Dictionary<string, object> State {
            get {
                var last = Shell == null ? null : Shell.ReceivedMessages.LastOrDefault(m => m.StartsWith("{\"type\":\"state\""));
                return last == null ? null : Parse(last);
            }
        }

        /// <summary>
        /// What the shell page posts: the generation comes from its last state message.
        /// </summary>
        internal void Send(Dictionary<string, object> message) {
            message["generation"] = State["generation"];
            Shell.PostMessageFromPage(Json.Serialize(message));
        }

        public void Dispose() { Client.Close(); Client.Dispose(); Application.DoEvents(); }
    }

    /// <summary>
    /// What any other page posts: the generation comes from window.__PRIRIZO_APPEARANCE__, which the
    /// desktop put into the document's head.
    /// </summary>
    private static void Post(CoreWebView2 page, Dictionary<string, object> message) {
        message["generation"] = int.Parse(Regex.Match(page.DocumentText, "__PRIRIZO_APPEARANCE__=\\{[^}]*\"generation\":(\\d+)").Groups[1].Value);
        page.PostMessageFromPage(Json.Serialize(message));
    }

    private static Dictionary<string, object> Message(params object[] pairs) {
        var message = new Dictionary<string, object>();
        for (int i = 0; i < pairs.Length; i += 2) message[(string)pairs[i]] = pairs[i + 1];
        return message;
    }

    private static void OfflineStart() {
        using (var desk = new Desk(true)) {
            Check(desk.Shell.Source == "https://app.pririzo-orbit.local/responsive.html", "offline start: the shell shows responsive.html");
            var state = desk.State;
            Check(Equals(state["signedIn"], true) && Equals(state["qaMode"], true) && ((object[])state["menus"]).Length == 15, "offline start: signed in to the demo with its 15 menus");
        }
    }

    [STAThread]
    private static int Main() {
        try {
            OfflineStart();
        } catch (Exception ex) {
            Console.WriteLine("FAILED: " + ex.Message);
            Console.WriteLine(passed + " passed, 1 failed");
            return 1;
        }
        Console.WriteLine(passed + " passed, 0 failed");
        return 0;
    }
}
