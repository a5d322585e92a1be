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
    /// <summary>
    /// Counts only the checks that held. A failing check throws before it can add one, which is why
    /// Main reports exactly one failure beside this count.
    /// </summary>
    private static int passed;
    /// <summary>
    /// MaxJsonLength is raised so that long state messages and response bodies stay within the
    /// serializer's length limit, which is far smaller by default.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    /// <summary>
    /// The check's name becomes the exception message, and Main prints that message, so the name is
    /// the only report of which step failed.
    /// </summary>
    private static void Check(bool value, string name) {
        if (!value) throw new Exception(name);
        passed++;
    }

    /// <summary>
    /// Runs the message loop until the condition holds or the time is up.
    /// </summary>
    private static bool Wait(Func<bool> done, int milliseconds = 15000) {
        // Polls rather than blocks. Application.DoEvents lets posted UI work run on this thread,
        // such as the renderer's Load and the dialog watcher's timer. The clock is read only after
        // done() has returned false, so a condition that holds at the deadline still counts. Used
        // negatively, as in !Wait(..., 500), it passes when the condition stays false for the
        // whole half second.
        var clock = Stopwatch.StartNew();
        while (!done()) {
            if (clock.ElapsedMilliseconds > milliseconds) return false;
            Application.DoEvents();
            // A short sleep keeps the loop from spinning at full speed between rounds of the
            // message loop.
            Thread.Sleep(2);
        }
        return true;
    }

    /// <summary>
    /// GetResult on a task that has already finished rethrows the fault's own exception rather than
    /// an AggregateException. IdentityRules depends on this to catch InvalidOperationException
    /// directly.
    /// </summary>
    private static T Await<T>(Task<T> task) {
        Await((Task)task);
        return task.GetAwaiter().GetResult();
    }
    private static void Await(Task task) {
        // Waits through the message loop, so continuations posted to the UI thread can run while
        // the task is pending. A task still unfinished after 15 seconds fails the run with this
        // message.
        if (!Wait(() => task.IsCompleted)) throw new Exception("a request never finished");
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Reads a private instance field by its name. A misspelt name makes GetField return null, and
    /// the GetValue call on it throws. A field of another type makes the cast throw. Private fields
    /// declared on a base class are not found this way.
    /// </summary>
    private static T Field<T>(object target, string name) {
        return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
    }

    /// <summary>
    /// JavaScriptSerializer gives arrays as object[] and small whole numbers as int. That is why
    /// the checks cast to object[] and (int), and why Equals against a value boxed as another
    /// numeric type fails.
    /// </summary>
    private static Dictionary<string, object> Parse(string text) { return DesktopPolicy.Object(Json.DeserializeObject(text)); }

    /// <summary>
    /// One desktop window, as Program.Main creates it.
    /// </summary>
    private sealed class Desk : IDisposable {
        /// <summary>
        /// The form under test, shown at construction and closed by Dispose.
        /// </summary>
        internal readonly DesktopClient Client;
        /// <summary>
        /// The arguments go straight to DesktopClient's constructor in the same order. Construction
        /// waits until the shell view exists and its page has received at least one state message,
        /// and throws after 15 seconds.
        /// </summary>
        internal Desk(bool qa, string diagnostics = null, string loginFile = null, bool readOnly = false) {
            Client = new DesktopClient(qa, diagnostics, loginFile, readOnly);
            Client.Show();
            if (!Wait(() => Shell != null && State != null)) throw new Exception("the shell never received its state");
        }
        /// <summary>
        /// Each access reads the field again, so a view or backend the client replaces is seen at
        /// once. Pane returns null until that pane's control has created its CoreWebView2, which is
        /// why the waits test it for null first.
        /// </summary>
        internal CoreWebView2 Shell { get { return Field<WebView2>(Client, "shell").CoreWebView2; } }
        internal LocalPane[] Panes { get { return Field<LocalPane[]>(Client, "panes"); } }
        internal Backend Backend { get { return Field<Backend>(Client, "backend"); } }
        internal CoreWebView2 Pane(int index) { return Panes[index].View.CoreWebView2; }

        /// <summary>
        /// The last state message that the shell page received.
        /// </summary>
        internal Dictionary<string, object> State {
            get {
                // Matches only messages whose text begins exactly with {"type":"state". This holds
                // only while type is the first key and the JSON has no whitespace. The property
                // stays null until such a message arrives.
                var last = Shell == null ? null : Shell.ReceivedMessages.LastOrDefault(m => m.StartsWith("{\"type\":\"state\""));
                return last == null ? null : Parse(last);
            }
        }

        /// <summary>
        /// What the shell page posts: the generation comes from its last state message.
        /// </summary>
        internal void Send(Dictionary<string, object> message) {
            // Throws if no state has arrived yet. The generation is copied as the parsed object,
            // so the serializer writes back the same JSON value the shell received.
            message["generation"] = State["generation"];
            Shell.PostMessageFromPage(Json.Serialize(message));
        }

        /// <summary>
        /// DoEvents runs the work that Close posted, before the next job opens a window.
        /// OneWindowPerMode then expects no DesktopClient among the open forms.
        /// </summary>
        public void Dispose() { Client.Close(); Client.Dispose(); Application.DoEvents(); }
    }

    /// <summary>
    /// What any other page posts: the generation comes from window.__PRIRIZO_APPEARANCE__, which the
    /// desktop put into the document's head.
    /// </summary>
    private static void Post(CoreWebView2 page, Dictionary<string, object> message) {
        // Takes the digits after "generation": inside the first brace pair following the marker,
        // so the object must hold no closing brace before that key. For example,
        // __PRIRIZO_APPEARANCE__={"mode":"dark","generation":3} gives 3. A document without the
        // marker gives an empty group, and int.Parse then throws FormatException.
        message["generation"] = int.Parse(Regex.Match(page.DocumentText, "__PRIRIZO_APPEARANCE__=\\{[^}]*\"generation\":(\\d+)").Groups[1].Value);
        page.PostMessageFromPage(Json.Serialize(message));
    }

    /// <summary>
    /// Pairs alternate between key and value. An odd count throws at pairs[i + 1], and a repeated
    /// key keeps its later value.
    /// </summary>
    private static Dictionary<string, object> Message(params object[] pairs) {
        var message = new Dictionary<string, object>();
        for (int i = 0; i < pairs.Length; i += 2) message[(string)pairs[i]] = pairs[i + 1];
        return message;
    }

    /// <summary>
    /// The origin that pane Sources are compared against; relative fetches resolve to it while a
    /// pane shows one of its documents.
    /// </summary>
    private const string Local = "https://app.pririzo-orbit.local";

    /// <summary>
    /// Answers each modal dialog (sign-in, message box) that opens; set by the test that expects it.
    /// Unset, a dialog is cancelled. The captions of the dialogs seen are kept.
    /// </summary>
    private static Action<Form> answer;
    /// <summary>
    /// Never cleared during the run, so checks compare counts taken before a step, or read the last
    /// caption.
    /// </summary>
    private static readonly List<string> captions = new List<string>();
    /// <summary>
    /// Remembers each dialog already handled. A modal form stays in OpenForms across several ticks
    /// and must be answered only once.
    /// </summary>
    private static readonly HashSet<Form> answered = new HashSet<Form>();
    /// <summary>
    /// The timer ticks on the UI thread whenever any message loop runs. This includes Wait's
    /// DoEvents and the loop of a modal dialog, so a dialog shown with ShowDialog is still answered
    /// while the code that opened it is blocked.
    /// </summary>
    private static void WatchDialogs() {
        var timer = new System.Windows.Forms.Timer { Interval = 40 };
        timer.Tick += (s, e) => {
            // Only modal, visible forms are handled, so popups and the desktop window are left
            // alone. ToArray takes a snapshot before the loop starts.
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && !answered.Contains(f)).ToArray()) {
                answered.Add(form); captions.Add(form.Text);
                // The reply is captured during the tick. Resetting answer to null afterwards does
                // not change a reply already queued for a dialog.
                var reply = answer;
                // Answered after this tick ends, so that a dialog that the answer opens is answered too.
                form.BeginInvoke(new Action(() => { if (reply != null) reply(form); else form.Close(); }));
            }
        };
        timer.Start();
    }

    /// <summary>
    /// Clicks the dialog's button whose text holds the word.
    /// </summary>
    private static void Click(Form form, string word) {
        // The ampersands that mark keyboard mnemonics are removed before matching. The first
        // button in depth-first order whose text contains the word is clicked.
        foreach (var control in All(form).OfType<Button>())
            if (control.Text.Replace("&", "").Contains(word)) { control.PerformClick(); return; }
        // With no matching button the form is closed, and closing a modal form sets its
        // DialogResult to Cancel.
        form.Close();
    }
    /// <summary>
    /// Walks the whole control tree depth-first, yielding each parent before its children.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) { foreach (Control c in parent.Controls) { yield return c; foreach (var d in All(c)) yield return d; } }

    private static CoreWebView2WebResourceResponse Fetch(CoreWebView2 page, string method, string url, string body = null, Dictionary<string, string> headers = null) {
        return Await(page.FetchFromPage(method, url, body, headers));
    }

    /// <summary>
    /// Live runs use the folder ending ResponsiveDesktop, and QA runs the one ending
    /// ResponsiveDesktop-QA. These folders persist between windows and between runs.
    /// </summary>
    private static string AppData(string mode) { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIRIZO ORBIT", "ResponsiveDesktop" + mode); }

    private static void OfflineStart() {
        using (var desk = new Desk(true)) {
            Check(desk.Shell.Source == "https://app.pririzo-orbit.local/responsive.html", "offline start: the shell shows responsive.html");
            var state = desk.State;
            // Equals(object, object) compares boxed values and gives false on a missing value,
            // while a (bool) cast would throw on null.
            Check(Equals(state["signedIn"], true) && Equals(state["qaMode"], true) && ((object[])state["menus"]).Length == 15, "offline start: signed in to the demo with its 15 menus");
        }
    }

    private static void Modules() {
        using (var desk = new Desk(true)) {
            desk.Send(Message("action", "open", "path", "/store/overview", "label", "Store Overview"));
            // The pane exists only after the open message is handled and its navigation loads, so
            // the check polls until Source and the document both match.
            Check(Wait(() => desk.Pane(0) != null && desk.Pane(0).Source == Local + "/store/overview" && desk.Pane(0).DocumentText.Contains("id=\"label\"")), "modules: open loads the route in the pane from module.html");
            Check((string)desk.State["title"] == "Store Overview" && Equals(desk.State["home"], false), "modules: the state names the open module");
            // The region is given as fractions of the client area. With a client height of 600, y
            // = 0.25 puts the pane's Top at 150, and width = 1.0 makes it as wide as the client.
            desk.Send(Message("action", "layout", "layoutKey", desk.State["layoutKey"], "x", 0.0, "y", 0.25, "width", 1.0, "height", 0.75));
            // Kept for the home check below, which tests that this same control is hidden.
            var view = desk.Panes[0].View;
            Check(view.Visible && view.Top == (int)Math.Round(desk.Client.ClientSize.Height * 0.25) && view.Width == desk.Client.ClientSize.Width, "modules: the pane sits in the region the shell reported");
            Post(desk.Pane(0), Message("action", "navigate", "path", "/fuel"));
            // Reached through the page's own navigate, so the title stays the generic Module until
            // the page reports moduleReady.
            Check(Wait(() => desk.Pane(0).Source == Local + "/fuel") && (string)desk.State["title"] == "Module", "modules: a page's navigate opens a Module");
            Post(desk.Pane(0), Message("action", "moduleReady", "title", "Fuel"));
            Check((string)desk.State["title"] == "Fuel", "modules: moduleReady names a navigated Module");
            Post(desk.Pane(0), Message("action", "navigate", "path", "/p/951cf4a7"));
            Check(Wait(() => desk.Pane(0).Source == Local + "/admin/control"), "modules: a /p/CODE link lands on its route");
            desk.Send(Message("action", "back"));
            Check(Wait(() => desk.Pane(0).Source == Local + "/fuel") && (string)desk.State["title"] == "Fuel", "modules: back restores the previous module");
            desk.Send(Message("action", "home"));
            // canBack is false after home, so the back history does not survive the return to the
            // menus.
            Check(Equals(desk.State["home"], true) && Equals(desk.State["canBack"], false) && !view.Visible, "modules: home shows the menus and hides the panes");
            desk.Send(Message("action", "split"));
            // Both panes must reach /workspace. Pane(1) stays null until the split creates its
            // view.
            Check(Wait(() => desk.Pane(1) != null && desk.Pane(1).Source == Local + "/workspace" && desk.Pane(0).Source == Local + "/workspace") && Equals(desk.State["split"], true), "modules: split opens the dashboard in both panes");
            desk.Send(Message("action", "choosePane", "index", 1));
            Check((int)desk.State["active"] == 1, "modules: choosePane makes the second pane active");
            desk.Send(Message("action", "open", "path", "/reports", "label", "Report Studio"));
            Check(Wait(() => desk.Pane(1).Source == Local + "/reports"), "modules: open goes to the chosen pane");
            Post(desk.Pane(1), Message("action", "filterState", "visible", true, "expanded", false));
            Check(Equals(desk.State["filterable"], true), "modules: a pane's filterState makes the state filterable");
            desk.Send(Message("action", "filter"));
            // Reads only the last message of pane 1, so nothing else may be posted to that page
            // between the filter and this check.
            Check(desk.Pane(1).ReceivedMessages.Last().Contains("\"action\":\"filter\""), "modules: the shell's filter reaches the pane");
            Post(desk.Pane(1), Message("action", "navigate", "path", "/login"));
            // Nothing answers here, so the watcher cancels the sign-in dialog. The caption check
            // depends on that dialog being the latest one shown.
            Check(Wait(() => Equals(desk.State["signedIn"], false)) && captions.Last().Contains("Sign in"), "modules: a /login route signs out and opens sign-in");
        }
    }

    private static void Appearance() {
        using (var desk = new Desk(true)) {
            desk.Send(Message("action", "appearanceMenu", "anchorRight", 0.9, "anchorBottom", 0.1));
            // Reads appearanceView afresh on each call, so a reopened popup is found, and null is
            // returned while none exists.
            Func<CoreWebView2> menu = () => { var v = Field<WebView2>(desk.Client, "appearanceView"); return v == null ? null : v.CoreWebView2; };
            Check(Wait(() => menu() != null && menu().Source == Local + "/appearance-menu.html"), "appearance: the menu opens appearance-menu.html in a popup");
            // The QA folder, because this desk runs in QA mode.
            var file = Path.Combine(AppData("-QA"), "DesktopAppearance.json");
            Post(menu(), Message("action", "appearanceSet", "palette", "ocean", "mode", "dark"));
            Check(File.ReadAllText(file).Contains("\"ocean\"") && desk.Shell.ReceivedMessages.Last().Contains("\"palette\":\"ocean\""), "appearance: appearanceSet saves DesktopAppearance.json and tells the shell");
            Check(menu().ReceivedMessages.Any(m => m.StartsWith("{\"type\":\"appearance\"") && m.Contains("\"mode\":\"dark\"")), "appearance: every open view receives the appearance");
            // Counted before the refused palette, so the next check can prove that nothing was
            // posted to the shell.
            int messages = desk.Shell.ReceivedMessages.Count;
            Post(menu(), Message("action", "appearanceSet", "palette", "neon", "mode", "light"));
            Check(File.ReadAllText(file).Contains("\"ocean\"") && desk.Shell.ReceivedMessages.Count == messages, "appearance: an unknown palette changes nothing");
            // Sets classic light again. The file under AppData outlives this window, and without
            // this step it would keep ocean and dark for the later jobs and runs.
            Post(menu(), Message("action", "appearanceSet", "palette", "classic", "mode", "light"));
        }
    }

    private static CoreWebView2 AccountPanel(Desk desk) {
        // Anchors are fractions of the window, as in the layout message.
        desk.Send(Message("action", "accountMenu", "anchorRight", 0.95, "anchorBottom", 0.08));
        Func<CoreWebView2> panel = () => { var v = Field<WebView2>(desk.Client, "accountView"); return v == null ? null : v.CoreWebView2; };
        // Returns null when the panel has not loaded account-panel.html within 15 seconds. The
        // jobs call this again before each panel message.
        return Wait(() => panel() != null && panel().Source == Local + "/account-panel.html") ? panel() : null;
    }

    private static void AccountPanelOffline() {
        using (var desk = new Desk(true)) {
            var panel = AccountPanel(desk);
            Check(panel != null, "account panel: accountMenu opens account-panel.html");
            Post(panel, Message("action", "accountNavigate", "path", "/access"));
            Check(Wait(() => desk.Pane(0) != null && desk.Pane(0).Source == Local + "/access"), "account panel: accountNavigate opens /access in the pane");
            panel = AccountPanel(desk);
            Post(panel, Message("action", "accountNavigate", "path", "/admin/control"));
            // A negative wait: it passes when the pane stays on /access for half a second. A
            // change that came later than that would go unnoticed.
            Check(!Wait(() => desk.Pane(0).Source != Local + "/access", 500), "account panel: a path outside the account's menus is not opened");
        }
    }

    private static void PageContextAndLayout() {
        using (var desk = new Desk(true)) {
            desk.Send(Message("action", "web"));
            Check((string)desk.State["error"] == "Web Preview is disabled in offline QA.", "links: the web action is refused in the demo");
            desk.Send(Message("action", "open", "path", "/workspace", "label", "Dashboard"));
            Check(Wait(() => desk.Pane(0) != null && desk.Pane(0).Source == Local + "/workspace"), "page context: the dashboard opens");
            var page = desk.Pane(0);
            var boot = Fetch(page, "GET", "/desktop/bootstrap");
            // Object.Equals on the boxed number also compares types, so this holds only while
            // Generation boxes as the int the serializer produced.
            Check(boot.StatusCode == 200 && Parse(boot.Body)["desktopGeneration"].Equals(desk.Backend.Generation) && boot.Body.Contains("DEMO DATA"), "page context: bootstrap answers the account and the generation");
            var context = Parse(Fetch(page, "GET", "/desktop/dashboard-context").Body);
            Check(context.ContainsKey("dashboardLayout") && context.ContainsKey("profile"), "page context: dashboard-context adds the layout");
            // The order holds a repeat, an admin id and an unknown id. The expected result keeps
            // latest-issued and present-stock in their first positions, and keeps hidden as sent.
            var saved = Fetch(page, "POST", "/desktop/dashboard-layout", "{\"action\":\"save\",\"order\":[\"standard.latest-issued\",\"admin.control\",\"standard.present-stock\",\"standard.latest-issued\",\"unknown\"],\"hidden\":[\"standard.latest-received\"]}");
            Check(saved.StatusCode == 200 && saved.Body.Contains("\"order\":[\"standard.latest-issued\",\"standard.present-stock\"],\"hidden\":[\"standard.latest-received\"]"), "dashboard layout: save keeps allowed ids, in order, once each");
            // The load must match the save's body character for character, not merely hold the
            // same ids.
            Check(Fetch(page, "GET", "/desktop/dashboard-layout").Body == saved.Body, "dashboard layout: load returns the saved layout");
            Check(Fetch(page, "POST", "/desktop/dashboard-layout", "{\"action\":\"reset\"}").Body.Contains("\"order\":[]"), "dashboard layout: reset empties it");
            Check(Fetch(page, "POST", "/desktop/dashboard-context", "{}").StatusCode == 405, "dashboard layout: POST to the context is 405");
            Check(Fetch(page, "POST", "/desktop/dashboard-layout", "{\"action\":\"drop\"}").StatusCode == 400, "dashboard layout: an unknown action is 400");
            // The x's alone are 8200 characters, so the body is past 8192 whatever wrapper
            // surrounds them.
            Check(Fetch(page, "POST", "/desktop/dashboard-layout", "{\"action\":\"save\",\"x\":\"" + new string('x', 8200) + "\"}").StatusCode == 413, "dashboard layout: a body over 8192 characters is 413");
            var store = Fetch(page, "GET", "/api/store");
            Check(store.StatusCode == 200 && store.Body.Contains("Cement"), "demo API: a read is answered from qa-fixtures.json");
            Check(Fetch(page, "GET", "/api/messages").StatusCode == 403, "demo API: a path with no fixture is 403");
            var write = Fetch(page, "POST", "/api/store", "{\"item\":\"x\"}");
            Check(write.StatusCode == 403 && write.Body.Contains("DEMO DATA"), "demo API: a write is refused");
            Post(page, Message("action", "sessionExpired"));
            Check(Wait(() => Equals(desk.State["signedIn"], false)), "page context: sessionExpired signs out");
            // FetchFromPage resolves relative URLs against the pane's Source. Absolute URLs keep
            // these requests on the local origin whatever document the pane holds after expiry.
            Check(Fetch(page, "GET", Local + "/desktop/bootstrap").StatusCode == 401 && Fetch(page, "GET", Local + "/desktop/dashboard-context").StatusCode == 401, "page context: after expiry both answer 401");
        }
    }

    private static void ReadOnlyPreviewOffline() {
        // QA mode and read-only together; no diagnostics file or login file.
        using (var desk = new Desk(true, null, null, true)) {
            desk.Send(Message("action", "open", "path", "/store/overview", "label", "Store Overview"));
            Check(Wait(() => desk.Pane(0) != null && desk.Pane(0).Source == Local + "/store/overview"), "read-only preview: a module opens");
            var write = Fetch(desk.Pane(0), "POST", "/api/store", "{\"item\":\"x\"}");
            Check(write.StatusCode == 403 && write.Body.Contains("read-only"), "read-only preview: a write is refused");
            Check(Fetch(desk.Pane(0), "POST", "/desktop/dwp-draft", "{\"action\":\"clear\"}").StatusCode == 403, "read-only preview: drafts are refused");
        }
    }

    private static void InstalledFilesAndDiagnostics() {
        // A fresh name for each run, so diagnostics from earlier runs can't satisfy the check. It
        // is deleted once the window has closed.
        var smoke = Path.Combine(Path.GetTempPath(), "DESKTOP-SMOKE-" + Guid.NewGuid().ToString("N") + ".json");
        using (var desk = new Desk(true, smoke)) {
            // Looks for the appearance script placed right after the opening head tag of the
            // shell's document.
            Check(desk.Shell.DocumentText.Contains("<head><script>window.__PRIRIZO_APPEARANCE__={"), "installed files: HTML gets the appearance in its head");
            desk.Send(Message("action", "open", "path", "/messages", "label", "Mailbox"));
            Check(Wait(() => desk.Pane(0) != null && desk.Pane(0).DocumentText.Contains("moduleReady")), "installed files: an extensionless route gets module.html");
            Check(Fetch(desk.Pane(0), "GET", "/missing.js").StatusCode == 404, "installed files: a missing file is 404");
            Check(Fetch(desk.Pane(0), "GET", "/assets-site/..%2f..%2fProgram.exe.config").StatusCode == 403, "installed files: a path that leaves web/ is 403");
            Check(Fetch(desk.Pane(0), "GET", "https://other.example/data.json").StatusCode == 403, "installed files: another host is blocked");
            var diagnostics = Parse(File.ReadAllText(smoke));
            // The first pane is listed by its route path, /messages, rather than by a full URL.
            Check(Equals(diagnostics["signedIn"], true) && ((object[])diagnostics["panes"])[0].Equals("/messages"), "diagnostics: DESKTOP-SMOKE.json holds the session and the panes");
        }
        File.Delete(smoke);
    }

    /// <summary>
    /// Signs in through the shell's login and the sign-in dialog, as a person does.
    /// </summary>
    private static void SignIn(Desk desk, string username, string password) {
        // Only a LoginDialog is filled; any other dialog that opens meanwhile is closed.
        answer = form => { if (form is LoginDialog) Fill(form, username, password); else form.Close(); };
        desk.Send(Message("action", "login"));
        // The result is ignored. A dialog that never closes only costs 15 seconds, and the
        // following checks fail on the state.
        Wait(() => !Field<bool>(desk.Client, "loginOpen"));
        // Reset so that dialogs in later steps are cancelled.
        answer = null;
    }
    private static void Fill(Form dialog, string username, string password) {
        // Finds the fields by control name anywhere in the dialog. A missing name makes [0] throw.
        dialog.Controls.Find("Username", true)[0].Text = username;
        dialog.Controls.Find("Password", true)[0].Text = password;
        Click(dialog, "Sign in");
    }

    private static void SignInJobs() {
        using (var desk = new Desk(false)) {
            Check(Equals(desk.State["signedIn"], false), "sign in: a live start is signed out");
            SignIn(desk, "engineer", "wrong-password");
            Check(Equals(desk.State["signedIn"], false) && (string)desk.State["error"] == "The username or password was not accepted.", "sign in: a wrong password is refused");
            bool stayedOpen = false;
            // Clicking Sign in with an empty password is expected to show a message box with no
            // caption, which the else branch closes. Visible, read after that click returns, tells
            // whether the dialog stayed open. Setting DialogResult to Cancel then ends the modal
            // dialog.
            answer = form => { if (form is LoginDialog) { Fill(form, "engineer", ""); stayedOpen = form.Visible; form.DialogResult = DialogResult.Cancel; } else form.Close(); };
            desk.Send(Message("action", "login"));
            answer = null;
            // The empty caption recorded by the watcher is the message box that was shown.
            Check(stayedOpen && captions.Contains(""), "sign in: an empty password keeps the dialog open with a message");
            SignIn(desk, "engineer", "orbit-engineer-1");
            Check(Equals(desk.State["signedIn"], true) && (string)desk.State["name"] == "Amira Haddad" && ((object[])desk.State["menus"]).Length == 8, "sign in: the state has the account's name and menus");
            int requests = desk.Backend.ApiRequests;
            desk.Send(Message("action", "refresh"));
            // Refresh must cost exactly three portal requests, counted from before it was sent,
            // and it must leave no error in the state.
            Check(Wait(() => desk.Backend.ApiRequests == requests + 3) && Equals(desk.State["signedIn"], true) && (string)desk.State["error"] == "", "refresh: re-reads the account's authority and keeps the session");
            var panel = AccountPanel(desk);
            // Bootstrap is read after the panel opens, so it holds the profile as re-read for the
            // menu.
            Check(panel != null && DesktopPolicy.String(DesktopPolicy.Object(desk.Backend.Bootstrap["profile"]), "displayName") == "Amira Haddad", "account panel: accountMenu re-reads the full name and opens the panel");
            Post(panel, Message("action", "accountNavigate", "path", "/id-card"));
            Check(Wait(() => desk.Pane(0) != null && desk.Pane(0).Source == Local + "/id-card"), "account panel: accountNavigate opens /id-card in the pane");
            panel = AccountPanel(desk);
            Post(panel, Message("action", "accountLogout"));
            // Open is false once signing out has locked the pane, not merely once it is hidden.
            Check(Wait(() => Equals(desk.State["signedIn"], false)) && !desk.Panes[0].Open, "account panel: accountLogout signs out");
            desk.Send(Message("action", "refresh"));
            // answer is null, so the sign-in dialog that refresh opens is cancelled; only its
            // caption is checked.
            Check(captions.Last().Contains("Sign in"), "refresh: signed out, it opens sign-in");
        }
    }

    private static void LoginFile() {
        // The login file holds the username on its first line and the password on its second.
        var file = Path.GetTempFileName();
        File.WriteAllLines(file, new[] { "admin", "orbit-admin-1" });
        using (var desk = new Desk(false, null, file)) {
            Check(Wait(() => Equals(desk.State["signedIn"], true)) && (string)desk.State["name"] == "Jonas Weber", "login file: signs in at start");
            desk.Send(Message("action", "open", "path", "/p/951cf4a7", "label", "Admin Control"));
            // timings is read on each poll, so the wait lasts until the admin check has been
            // recorded, as well as until the route loads.
            Check(Wait(() => desk.Pane(0) != null && desk.Pane(0).Source == Local + "/admin/control" && Field<List<object>>(desk.Client, "timings").Any(t => t.ToString().Contains("adminMenuChecked"))), "privileged route: the admin link lands on /admin/control after the check");
        }
        // A single line gives a username with no password.
        File.WriteAllLines(file, new[] { "admin" });
        using (var desk = new Desk(false, null, file)) {
            Check(Wait(() => (string)desk.State["error"] == "The selected credential pair is incomplete.") && Equals(desk.State["signedIn"], false), "login file: an incomplete file leaves it signed out with its error");
        }
        File.Delete(file);
    }

    private static void SignOutAndExpiry() {
        var smoke = Path.GetTempFileName();
        // GetTempFileName creates the file empty, so the polling below reads an existing file
        // until the diagnostics appear.
        using (var desk = new Desk(false, smoke)) {
            SignIn(desk, "engineer", "orbit-engineer-1");
            desk.Send(Message("action", "open", "path", "/store", "label", "Store"));
            Check(Wait(() => desk.Pane(0) != null && desk.Pane(0).Source == Local + "/store") && Fetch(desk.Pane(0), "GET", "/api/store").StatusCode == 200, "sign out: a cached read first");
            var cache = Path.Combine(AppData(""), "ProtectedDataCache");
            Check(Directory.GetFiles(cache, "*.bin").Length > 0, "sign out: the read was kept in the protected cache");
            desk.Send(Message("action", "logout"));
            // Read straight after Send with no wait, so the sign-out, the emptied cache and the
            // dialog must all be in place by the time the message is handled. The portal's
            // confirmation comes later and is waited for below.
            Check(Equals(desk.State["signedIn"], false) && Directory.GetFiles(cache, "*.bin").Length == 0 && captions.Last().Contains("Sign in"), "sign out: signed out at once, cache emptied, sign-in opened");
            Check(Wait(() => File.ReadAllText(smoke).Contains("\"proofLastSignOut\":\"confirmed\"")), "sign out: the portal confirmed the end of the session");
            SignIn(desk, "engineer", "orbit-engineer-1");
            desk.Send(Message("action", "open", "path", "/store", "label", "Store"));
            Check(Wait(() => desk.Pane(0) != null && desk.Pane(0).Source == Local + "/store"), "expiry: a module is open");
            Post(desk.Pane(0), Message("action", "sessionExpired"));
            // The pane both loads blank.html and is locked; reaching only one of them fails the
            // check.
            Check(Wait(() => Equals(desk.State["signedIn"], false) && desk.Pane(0).Source == Local + "/blank.html") && !desk.Panes[0].Open, "expiry: a page's sessionExpired signs out and locks the panes");
        }
        File.Delete(smoke);
    }

    /// <summary>
    /// A portal whose answers the test writes, for what the stand-in's data can't show.
    /// </summary>
    private sealed class Portal : System.Net.Http.HttpMessageHandler {
        /// <summary>
        /// Maps a request's PathAndQuery to the body of the answer. A null answer means the request
        /// was not allowed.
        /// </summary>
        internal Func<string, string> Answer;
        protected override Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage request, CancellationToken token) {
            var path = request.RequestUri.PathAndQuery;
            // The login path answers 303 and every other path 200. HttpClient follows redirects
            // only through HttpClientHandler, so Backend sees the 303 itself.
            var response = new System.Net.Http.HttpResponseMessage(path == "/api/auth/login" ? System.Net.HttpStatusCode.SeeOther : System.Net.HttpStatusCode.OK);
            var text = Answer(path);
            // A null answer gives 401 with no body on any path, login included.
            if (text == null) response.StatusCode = System.Net.HttpStatusCode.Unauthorized;
            else response.Content = new System.Net.Http.StringContent(text, System.Text.Encoding.UTF8, "application/json");
            return Task.FromResult(response);
        }
    }

    private static void IdentityRules() {
        var root = Path.Combine(Path.GetTempPath(), "ORBIT-IDENTITY-" + Guid.NewGuid().ToString("N"));
        // One admin account with one menu link. It is used as the answer to preferences and theme,
        // and in the second step to every path.
        const string admin = "{\"actorId\":\"a\",\"admin\":true,\"menus\":[{\"href\":\"/p/951cf4a7\"}]}";
        // The profile names actor b while the other reads name actor a, so the identities
        // disagree.
        var portal = new Portal { Answer = path => path == "/api/profile" ? "{\"actorId\":\"b\"}" : admin };
        // The backend gets a temporary root folder, live mode, and a client factory that routes
        // every request through this handler.
        using (var backend = new Backend(root, false, () => new System.Net.Http.HttpClient(portal))) {
            bool refused = false;
            try { Await(backend.Login("someone", "secret")); } catch (InvalidOperationException) { refused = true; }
            Check(refused && !backend.SignedIn, "identity rules: profile, preferences and theme naming different actors is refused");
            portal.Answer = path => admin;
            Await(backend.Login("someone", "secret"));
            // A one-byte cache entry for the current actor and authority, so that a .bin file is
            // there for the refresh to remove.
            backend.Cache.Put(backend.Actor, backend.Authority, "/api/store", new byte[] { 1 });
            // The menus now hold only /store, and the answer has no admin key.
            portal.Answer = path => "{\"actorId\":\"a\",\"menus\":[{\"href\":\"/store\"}]}";
            Await(backend.RefreshNavigationAuthority());
            Check(Equals(DesktopPolicy.Object(backend.Bootstrap["theme"])["admin"], false) && Directory.GetFiles(root, "*.bin").Length == 0, "identity rules: losing the admin link turns admin off and empties the cache");
            bool expired = false;
            backend.Expired += () => expired = true;
            // Every path now answers 401.
            portal.Answer = path => null;
            // The exception is expected and ignored; the check rests only on the Expired event and
            // SignedIn.
            try { Await(backend.RefreshAuthority()); } catch (InvalidOperationException) { }
            Check(expired && !backend.SignedIn, "expiry: a portal 401 to an authority read ends the session");
        }
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Throws when the store never opens. The caller owns the desk and disposes it.
    /// </summary>
    private static Desk Live(string username, string password, bool readOnly = false, string diagnostics = null) {
        var desk = new Desk(false, diagnostics, null, readOnly);
        SignIn(desk, username, password);
        desk.Send(Message("action", "open", "path", "/store", "label", "Store"));
        if (!Wait(() => desk.Pane(0) != null && desk.Pane(0).Source == Local + "/store")) throw new Exception("live: the store module never opened");
        return desk;
    }

    private static void PortalApi() {
        var smoke = Path.GetTempFileName();
        using (var desk = Live("engineer", "orbit-engineer-1", false, smoke)) {
            var page = desk.Pane(0);
            int requests = desk.Backend.ApiRequests;
            var store = Fetch(page, "GET", "/api/store");
            // Exactly one portal request for the read, counted from before it.
            Check(store.StatusCode == 200 && store.Body.Contains("Cement 50 kg") && desk.Backend.ApiRequests == requests + 1, "portal API: a read reaches the portal and answers the account's rows");
            var cache = Directory.GetFiles(Path.Combine(AppData(""), "ProtectedDataCache"), "*.bin");
            // The cached file must not hold the row text in plain form.
            Check(cache.Length == 1 && !File.ReadAllText(cache[0]).Contains("Cement"), "portal API: the read is kept encrypted in the protected cache");
            var write = Fetch(page, "POST", "/api/store", "{\"item\":\"Sand\",\"quantity\":12}", new Dictionary<string, string> { { "Content-Type", "application/json" } });
            // The five requests include the earlier read; the write adds four: its re-read of
            // authority and the write itself.
            Check(write.StatusCode == 200 && write.Body.Contains("Sand") && desk.Backend.ApiRequests == requests + 5 && File.ReadAllText(smoke).Contains("\"proofMutations\":1"), "portal API: a write re-reads authority, reaches the portal and counts as a mutation");
            const string reader = "{\"action\":\"fetchDashboard\"}";
            // The first call sends nothing cached. The portal returns the full dashboard with its
            // revision, and the desktop keeps it.
            Check(Fetch(page, "POST", "/api/reader", reader).Body.Contains("invoice-1102.pdf"), "portal API: the first dashboard read is answered in full");
            // The second call can offer the kept revision, so the portal answers unchanged. The
            // desktop then fills in the single transaction from its cache.
            var again = Parse(Fetch(page, "POST", "/api/reader", reader).Body);
            Check(Equals(again["desktopSourceRevalidated"], true) && ((object[])again["transactions"]).Length == 1, "portal API: an unchanged dashboard is merged from the cache");
            // The header names an actor other than the signed-in one.
            Check(Fetch(page, "GET", "/api/store", null, new Dictionary<string, string> { { "X-Orbit-Actor", "someone-else" } }).StatusCode == 409, "portal API: a request for another actor is 409");
            desk.Send(Message("action", "clearCache"));
            Check(Directory.GetFiles(Path.Combine(AppData(""), "ProtectedDataCache"), "*.bin").Length == 0 && ((string)desk.State["error"]).StartsWith("Local data cache cleared"), "clear cache: the protected cache is emptied and the state says so");
            // The backend's own client carries the session cookie, so this logout ends the session
            // at the portal without the desktop knowing.
            var portalClient = Field<System.Net.Http.HttpClient>(desk.Backend, "client");
            Await(portalClient.PostAsync("https://portal.example/api/auth/logout", new System.Net.Http.StringContent("")));
            Check(Fetch(page, "GET", "/api/store").StatusCode == 401 && Wait(() => Equals(desk.State["signedIn"], false)), "portal API: a session the portal ended answers 401 and signs out");
        }
        // Deleted after the using, once the window has closed.
        File.Delete(smoke);
        using (var desk = Live("engineer", "orbit-engineer-1", true)) {
            int requests = desk.Backend.ApiRequests;
            // An unchanged request count shows the write was refused without reaching the portal.
            Check(Fetch(desk.Pane(0), "POST", "/api/store", "{\"item\":\"x\"}").StatusCode == 403 && desk.Backend.ApiRequests == requests, "read-only preview: a write is refused before the portal");
            Check(Fetch(desk.Pane(0), "POST", "/api/reader", "{\"action\":\"fetchDashboard\"}").StatusCode == 200, "read-only preview: a dashboard read passes");
        }
    }

    private static void DwpDrafts() {
        using (var desk = Live("engineer", "orbit-engineer-1")) {
            var page = desk.Pane(0);
            // Every draft request carries the signed-in actor and the current generation. Each
            // test below changes one of them to see it refused.
            var headers = new Dictionary<string, string> { { "X-PRIRIZO-Draft-Actor", desk.Backend.Actor }, { "X-PRIRIZO-Draft-Generation", desk.Backend.Generation.ToString() } };
            // The draft is a JSON string inside JSON, escaped twice here. The body sent is
            // {"action":"save","draft":"{\"works\":[\"Slab formwork\"],\"note\":\"level 3\"}"}.
            const string save = "{\"action\":\"save\",\"draft\":\"{\\\"works\\\":[\\\"Slab formwork\\\"],\\\"note\\\":\\\"level 3\\\"}\"}";
            // The order matters: the save is tried before the portal has been asked about daily
            // working progress, and the next check grants it with a read.
            Check(Fetch(page, "POST", "/desktop/dwp-draft", save, headers).StatusCode == 403, "DWP drafts: refused before the portal grants canSubmit");
            Check(Fetch(page, "GET", "/api/daily-working-progress").StatusCode == 200 && Fetch(page, "POST", "/desktop/dwp-draft", save, headers).StatusCode == 200, "DWP drafts: saved once the portal granted canSubmit");
            Check(Parse(Fetch(page, "GET", "/desktop/dwp-draft", null, headers).Body)["draft"].Equals("{\"works\":[\"Slab formwork\"],\"note\":\"level 3\"}"), "DWP drafts: restore gives the same draft back");
            // Single throws unless exactly one draft file exists.
            var file = Directory.GetFiles(Path.Combine(AppData(""), "DwpDrafts"), "*.bin").Single();
            Check(!File.ReadAllText(file).Contains("Slab"), "DWP drafts: the draft on disk is encrypted");
            // Only one key changes, other in place of note.
            Check(Fetch(page, "POST", "/desktop/dwp-draft", save.Replace("note", "other"), headers).StatusCode != 200, "DWP drafts: an invalid draft is refused");
            // A copy of the headers with the generation set to 99.
            var wrong = new Dictionary<string, string>(headers) { ["X-PRIRIZO-Draft-Generation"] = "99" };
            Check(Fetch(page, "GET", "/desktop/dwp-draft", null, wrong).StatusCode == 403, "DWP drafts: a wrong generation is 403");
            // The same path found after the save must be gone.
            Check(Fetch(page, "POST", "/desktop/dwp-draft", "{\"action\":\"clear\"}", headers).StatusCode == 200 && !File.Exists(file), "DWP drafts: clear removes it");
            const string media = "/api/daily-working-progress/media";
            var id = Guid.NewGuid().ToString("D");
            // The body PHOTO is five bytes in UTF-8, so the portal reports size 5.
            var upload = Fetch(page, "POST", media, "PHOTO", new Dictionary<string, string> { { "X-DWP-Upload-ID", id }, { "X-DWP-Name", "site.jpg" } });
            Check(upload.StatusCode == 200 && upload.Body.Contains(id) && upload.Body.Contains("site.jpg") && upload.Body.Contains("\"size\":5"), "DWP media: an upload reaches the portal with its id and name");
            // The desktop refuses the malformed id with 400 instead of sending it to the portal.
            Check(Fetch(page, "POST", media, "PHOTO", new Dictionary<string, string> { { "X-DWP-Upload-ID", "not-a-guid" }, { "X-DWP-Name", "site.jpg" } }).StatusCode == 400, "DWP media: an id that is not a GUID is not passed on");
        }
        using (var desk = Live("storekeeper", "orbit-store-1")) {
            var headers = new Dictionary<string, string> { { "X-PRIRIZO-Draft-Actor", desk.Backend.Actor }, { "X-PRIRIZO-Draft-Generation", desk.Backend.Generation.ToString() } };
            // The first read leaves at least one cache file, so the emptying below is observable.
            Check(Fetch(desk.Pane(0), "GET", "/api/store").StatusCode == 200 && Directory.GetFiles(Path.Combine(AppData(""), "ProtectedDataCache"), "*.bin").Length > 0, "portal API: the storekeeper's read is cached");
            Check(Fetch(desk.Pane(0), "GET", "/api/daily-working-progress").StatusCode == 403 && Fetch(desk.Pane(0), "POST", "/desktop/dwp-draft", "{\"action\":\"clear\"}", headers).StatusCode == 403, "DWP drafts: an account the portal refuses has no drafts");
            // The 403 came from the portal's daily-working-progress answer, and the cache is
            // checked only after it.
            Check(Directory.GetFiles(Path.Combine(AppData(""), "ProtectedDataCache"), "*.bin").Length == 0, "portal API: a 403 from the portal empties the cache");
        }
    }

    private static void WindowsDownloadsPermissionsLinks() {
        using (var desk = Live("engineer", "orbit-engineer-1")) {
            var page = desk.Pane(0);
            // The new window's control is taken as the popup's first control, and popups must hold
            // only this window.
            Await(page.OpenWindowFromPage("about:blank"));
            var popups = Field<List<Form>>(desk.Client, "popups");
            Check(popups.Count == 1 && Wait(() => ((WebView2)popups[0].Controls[0]).CoreWebView2.Source == "about:blank"), "new windows: about:blank opens a document popup");
            // Closing a popup must remove it from the list; the next check again expects exactly
            // one.
            popups[0].Close();
            var blob = "blob:" + Local + "/5d0c2f9e-7b1a-4c3e-9f60-2a8b1e4d7c10";
            Await(page.OpenWindowFromPage(blob));
            Check(popups.Count == 1 && Wait(() => ((WebView2)popups[0].Controls[0]).CoreWebView2.Source == blob), "new windows: a generated blob document shows in its popup");
            popups[0].Close();
            // Relative to the pane's document; it must load in the pane itself, not in a popup.
            Await(page.OpenWindowFromPage("/overview"));
            Check(Wait(() => page.Source == Local + "/overview"), "new windows: a local route opens in the pane");
            var download = Await(page.DownloadFromPage("/dashboard-catalog.json"));
            var saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "dashboard-catalog.json");
            Check(download.State == CoreWebView2DownloadState.Completed && download.ResultFilePath == saved && File.ReadAllText(saved).Contains("standard.present-stock"), "downloads: saved to Documents under its own name");
            File.Delete(saved);
            int asked = captions.Count;
            // answer is null, so the watcher closes the question unanswered, and Deny is what the
            // check expects back. The caption count grows by exactly one.
            Check(page.RequestPermissionFromPage(CoreWebView2PermissionKind.Camera) == CoreWebView2PermissionState.Deny && captions.Count == asked + 1 && captions.Last() == "PRIRIZO ORBIT permission", "permissions: camera is asked, and No denies it");
            // An unchanged count shows that no question was shown for this kind.
            Check(page.RequestPermissionFromPage(CoreWebView2PermissionKind.Notifications) == CoreWebView2PermissionState.Deny && captions.Count == asked + 1, "permissions: another kind is denied without asking");
            // Mono on Linux can't hand a URL to the system's opener, so the link is followed up to the
            // question, which is answered No.
            Post(page, Message("action", "external", "url", "https://example.org/guide"));
            Post(page, Message("action", "external", "url", "http://example.org/plain"));
            // Two links were posted but the count grows by two in total, so the plain http link
            // opened no dialog.
            Check(captions.Count == asked + 2 && captions.Last() == "External link", "links: an https link asks before it opens, another is not offered");
            desk.Send(Message("action", "open", "path", "/agent", "label", "Voice Agent"));
            Check(Wait(() => page.Source == Local + "/agent"), "voice: the agent page opens");
            // Headers is the raw header text the desktop wrote, so the check is a search of that
            // text.
            Check(Fetch(page, "GET", "/agent").Headers.Contains(DesktopVoicePolicy.Endpoint) && !Fetch(page, "GET", "/store").Headers.Contains(DesktopVoicePolicy.Endpoint), "voice: only the signed-in agent page's policy names the endpoint");
            Check(Fetch(page, "GET", DesktopVoicePolicy.Endpoint + "?access_token=abc") == null, "voice: the agent page's handshake passes");
            Check(Fetch(page, "GET", DesktopVoicePolicy.Endpoint + "?access_token=abc&key=x").StatusCode == 403, "voice: a handshake with another parameter is blocked");
            desk.Send(Message("action", "logout"));
            Check(Await(page.OpenWindowFromPage("about:blank")).NewWindow == null && popups.Count == 0, "new windows: signed out, window.open does nothing");
            // Signed out, the desktop's DownloadStarting handling cancels the download before
            // anything is written.
            Check(Await(page.DownloadFromPage("/dashboard-catalog.json")).State == CoreWebView2DownloadState.Interrupted, "downloads: a download signed out is cancelled");
        }
        using (var desk = new Desk(true)) {
            desk.Send(Message("action", "web"));
            Check((string)desk.State["error"] == "Web Preview is disabled in offline QA.", "links: the web action is refused in the demo");
            desk.Send(Message("action", "open", "path", "/workspace", "label", "Dashboard"));
            Check(Wait(() => desk.Pane(0) != null && desk.Pane(0).Source == Local + "/workspace") && desk.Pane(0).RequestPermissionFromPage(CoreWebView2PermissionKind.Camera) == CoreWebView2PermissionState.Deny, "permissions: every request is denied in the demo");
            Check(!Fetch(desk.Pane(0), "GET", "/agent").Headers.Contains(DesktopVoicePolicy.Endpoint), "voice: no endpoint in the demo");
        }
    }

    private static void OneWindowPerMode() {
        // Holds the QA mode's named mutex, as a running instance would. A mutex lets its owning
        // thread acquire it again, so a wait on it from Main on this thread would succeed at once.
        using (var running = new Mutex(true, "Local\\PRIRIZO_ORBIT_RESPONSIVE_DESKTOP_QA")) {
            int asked = captions.Count;
            // Main is non-public and static, so it is found by reflection; its argument array is
            // wrapped in object[] for Invoke.
            var main = typeof(DesktopClient).Assembly.GetType("Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            Check((int)main.Invoke(null, new object[] { new[] { "--qa" } }) == 0 && captions.Count == asked + 1 && Application.OpenForms.OfType<DesktopClient>().Count() == 0, "one window per mode: a second start in the same mode says so and exits 0");
        }
    }

    /// <summary>
    /// WinForms controls and modal dialogs need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main() {
        WatchDialogs();
        // The jobs share state in this order: the static dialog fields, the files under AppData,
        // and the portal's in-memory data. For example, the store row written by PortalApi remains
        // for later reads.
        try {
            OfflineStart();
            OneWindowPerMode();
            Modules();
            Appearance();
            AccountPanelOffline();
            PageContextAndLayout();
            ReadOnlyPreviewOffline();
            InstalledFilesAndDiagnostics();
            IdentityRules();
            SignInJobs();
            LoginFile();
            SignOutAndExpiry();
            PortalApi();
            DwpDrafts();
            WindowsDownloadsPermissionsLinks();
        } catch (Exception ex) {
            // Usually the name of the failed check; any other exception prints its own message.
            Console.WriteLine("FAILED: " + ex.Message);
            Console.WriteLine(passed + " passed, 1 failed");
            return 1;
        }
        Console.WriteLine(passed + " passed, 0 failed");
        return 0;
    }
}
