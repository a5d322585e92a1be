/*
 * Runs one signed-in HTTP session against the portal for a desktop client. Sign-in is a form post,
 * and identity is then confirmed by reading profile, preferences and theme and requiring one
 * matching actor id across all three. Clearing identity increments Generation. Each async method
 * captures it before awaiting and throws or returns if it changed, so replies from an older
 * session are not applied. A hash of menus, navigation, widgets and the admin flag decides when
 * the protected cache is cleared. Logout swaps in a fresh client at once and revokes the old one
 * in the background, and QA mode replaces the network with synthetic data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class Backend : IDisposable
{
    /// <summary>
    /// The serializer is shared by ReadJson, AuthorityKey, logout parsing and QA loading. It
    /// accepts JSON up to 40 * 1024 * 1024 = 41,943,040 characters, nested up to 150 levels.
    /// </summary>
    internal readonly JavaScriptSerializer Json = new JavaScriptSerializer
    {
        MaxJsonLength = 40 * 1024 * 1024,
        RecursionLimit = 150
    };
    /// <summary>
    /// NewClient replaces this on each login and logout. Without a test factory, each replacement
    /// gets its own CookieContainer, so session cookies never carry over to the next identity.
    /// </summary>
    private HttpClient client;
    /// <summary>
    /// When set, NewClient uses this factory instead of building a handler, but the user agent
    /// header is still appended.
    /// </summary>
    private readonly Func<HttpClient> sessionClientFactory;
    /// <summary>
    /// Holds the most recent revocation task, so repeated logout calls during one revocation share
    /// it.
    /// </summary>
    private Task<LogoutOutcome> pendingLogout;
    internal readonly ProtectedCache Cache;
    internal Dictionary<string, object> Bootstrap;
    /// <summary>
    /// ClearIdentity and the reset in Login increment this. Async methods compare a captured copy
    /// after each await to detect that the session changed underneath them.
    /// </summary>
    internal int Generation;
    internal string Actor = "", Username = "", Authority = "", LastSync = "";
    internal int ApiRequests, Mutations, RemoteDocuments;
    internal bool QA, CacheClearFailed;
    /// <summary>
    /// Starts as a completed task, so the first RefreshNavigationAuthority call starts a
    /// validation.
    /// </summary>
    internal Task NavigationValidation = Task.FromResult(0);
    /// <summary>
    /// Raised by Expire after identity is cleared, so handlers already observe the signed-out
    /// state.
    /// </summary>
    internal event Action Expired;
    /// <summary>
    /// The ServicePointManager settings are process-wide: TLS 1.2, 8 connections per endpoint and
    /// no Expect: 100-continue. The cache is built before the first client.
    /// </summary>
    internal Backend(string cacheRoot, bool qa, Func<HttpClient> isolatedTestClientFactory = null)
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        ServicePointManager.DefaultConnectionLimit = 8;
        ServicePointManager.Expect100Continue = false;
        QA = qa; sessionClientFactory = isolatedTestClientFactory;
        Cache = new ProtectedCache(cacheRoot);
        NewClient();
    }
    private void NewClient()
    {
        // BeginLogout sets client to null before calling this, so the client it hands to
        // RevokeOutgoing is not disposed here.
        if (client != null) client.Dispose();
        if (sessionClientFactory != null) client = sessionClientFactory();
        else
        {
            // Redirects are not followed, so Login and ReadJson see 302/303 responses themselves
            // and can tell a sign-in success from a session that has ended.
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = true,
                CookieContainer = new CookieContainer(),
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };
            client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(150) };
        }
        client.DefaultRequestHeaders.UserAgent.ParseAdd("PRIRIZO-ORBIT-Desktop/" + DesktopPolicy.Version);
    }
    /// <summary>
    /// Both Bootstrap and a non-empty Actor are required, so a login stays signed out until
    /// RefreshAuthority has passed its identity checks.
    /// </summary>
    internal bool SignedIn { get { return Bootstrap != null && !String.IsNullOrEmpty(Actor); } }
    internal bool IsCurrent(int generation) { return Generation == generation && SignedIn; }
    internal async Task Login(string username, string password)
    {
        if (QA) throw new InvalidOperationException("QA cannot contact the live backend.");
        // An existing session is fully cleared, including the cache. Otherwise only the counter
        // and fields are reset, without touching the cache.
        if (SignedIn) ClearIdentity();
        else { Generation++; Actor = ""; Authority = ""; Bootstrap = null; LastSync = ""; }
        NewClient(); Username = username;
        // The generation and client are captured because a concurrent logout or second login
        // replaces both, and the check after the send then rejects this attempt.
        int generation = Generation; var outgoing = client;
        using (var request = new HttpRequestMessage(HttpMethod.Post, "https://portal.example/api/auth/login"))
        {
            request.Headers.TryAddWithoutValidation("Origin", "https://portal.example");
            request.Headers.Referrer = new Uri("https://portal.example/login");
            request.Content = new FormUrlEncodedContent(new Dictionary<string, string> { { "username", username }, { "password", password }, { "return_to", "/workspace" } });
            using (var response = await outgoing.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
            {
                if (generation != Generation || !ReferenceEquals(outgoing, client)) throw new InvalidOperationException("The session changed. Sign in again.");
                int status = (int)response.StatusCode;
                // Only a 302 or 303 redirect counts as success. For example, a 200 login page ends
                // as "could not finish (200)", while 429 and 401 get their own messages.
                if (status != 303 && status != 302) throw new InvalidOperationException(status == 429 ? "Too many sign-in attempts. Please wait before trying again." : status == 401 ? "The username or password was not accepted." : "Portal sign in could not finish (" + status + ").");
            }
        }
        // The redirect alone does not establish identity; the account must still be verified.
        await RefreshAuthority();
    }
    internal async Task RefreshAuthority()
    {
        if (QA) { if (Bootstrap == null) LoadQa(); return; }
        int generation = Generation;
        // All three requests start before any await, so they run concurrently. If one throws,
        // WhenAll rethrows and no field is assigned.
        var profileTask = ReadJson("/api/profile");
        var preferencesTask = ReadJson("/api/preferences");
        var themeTask = ReadJson("/api/theme");
        await Task.WhenAll(profileTask, preferencesTask, themeTask);
        var profile = profileTask.Result; var prefs = preferencesTask.Result; var theme = themeTask.Result;
        if (generation != Generation) throw new InvalidOperationException("The session changed. Sign in again.");
        string policyActor = DesktopPolicy.String(prefs, "actorId");
        string profileActor = DesktopPolicy.String(profile, "actorId");
        string themeActor = DesktopPolicy.String(theme, "actorId");
        // All three actor ids must be non-empty and equal. For example, preferences "a", profile
        // "a" and theme "b" clears identity and fails.
        if (policyActor.Length == 0 || policyActor != profileActor || policyActor != themeActor) { ClearIdentity(); throw new InvalidOperationException("Portal account identity could not be verified."); }
        string key = AuthorityKey(prefs, theme);
        // The cache is cleared only when an already known actor or authority changes. After
        // ClearIdentity both are empty, and that call has already cleared the cache.
        if ((Actor.Length > 0 && Actor != policyActor) || (Authority.Length > 0 && Authority != key)) Cache.Clear();
        Actor = policyActor; Authority = key;
        // Bootstrap is assigned last, so SignedIn becomes true only after every check above has
        // passed.
        Bootstrap = new Dictionary<string, object> { { "profile", profile }, { "preferences", prefs }, { "theme", theme }, { "username", Username }, { "qa", false } };
    }
    internal Task RefreshNavigationAuthority()
    {
        // Concurrent callers share one running validation. A faulted task counts as completed, so
        // the next call starts a new validation.
        if (NavigationValidation.IsCompleted) NavigationValidation = ValidateNavigation();
        return NavigationValidation;
    }
    private async Task ValidateNavigation()
    {
        if (QA) { if (Bootstrap == null) LoadQa(); return; }
        // The actor is captured before awaiting so it can be compared with the freshly read
        // preferences.
        int generation = Generation; string actor = Actor;
        var preferences = await ReadJson("/api/preferences");
        if (generation != Generation) throw new InvalidOperationException("The session changed. Sign in again.");
        // An empty actor means no one was signed in when validation began.
        if (String.IsNullOrEmpty(actor) || DesktopPolicy.String(preferences, "actorId") != actor) { Expire(); throw new InvalidOperationException("The account identity changed. Sign in again."); }
        // The stored theme dictionary is changed in place. The admin flag is forced false when
        // neither fixed admin path appears in the fresh menus, and it is never set true here.
        var theme = DesktopPolicy.Object(DesktopPolicy.Get(Bootstrap, "theme"));
        object[] menus = DesktopPolicy.Get(preferences, "menus") as object[] ?? new object[0];
        bool adminPresent = menus.Select(DesktopPolicy.Object).Any(m => DesktopPolicy.String(m, "href") == "/admin/control" || DesktopPolicy.String(m, "href") == "/p/951cf4a7");
        if (!adminPresent) theme["admin"] = false;
        // Removing a menu entry, for example, changes the hash input, so the key differs and the
        // cache is cleared.
        string key = AuthorityKey(preferences, theme);
        if (Authority != key) Cache.Clear();
        Authority = key; Bootstrap["preferences"] = preferences; Bootstrap["theme"] = theme;
    }
    /// <summary>
    /// Reads a view of preferences whose nested actor holds the display name, then copies that name
    /// into the stored profile.
    /// </summary>
    internal async Task RefreshAccountIdentity()
    {
        if (QA) return;
        int generation = Generation;
        var preferences = await ReadJson("/api/preferences?view=mobile-shell");
        // Unlike the other refresh methods, this one returns silently if the session changed or
        // ended while it waited.
        if (!IsCurrent(generation)) return;
        var actor = DesktopPolicy.Object(DesktopPolicy.Get(preferences, "actor"));
        // Both the top-level actorId and the nested actor id must equal the current Actor.
        if (DesktopPolicy.String(preferences, "actorId") != Actor || DesktopPolicy.String(actor, "id") != Actor) throw new InvalidOperationException("Your account identity changed. Refresh and try again.");
        string displayName = DesktopPolicy.String(actor, "name");
        if (String.IsNullOrWhiteSpace(displayName)) throw new InvalidOperationException("Your full account name is unavailable.");
        var profile = DesktopPolicy.Object(DesktopPolicy.Get(Bootstrap, "profile"));
        profile["displayName"] = displayName;
    }
    /// <summary>
    /// Performs a GET through SendRaw and turns every failure into an InvalidOperationException;
    /// only a JSON object body succeeds.
    /// </summary>
    private async Task<Dictionary<string, object>> ReadJson(string path)
    {
        int generation = Generation;
        using (var response = await SendRaw(path, "GET", null, null))
        {
            if (generation != Generation) throw new InvalidOperationException("The session changed. Sign in again.");
            // Because redirects are not followed, a 302/303 here means the portal sent the request
            // to sign-in. This is treated the same as 401.
            if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Found || response.StatusCode == HttpStatusCode.SeeOther) { Expire(); throw new InvalidOperationException("Your portal session ended. Sign in again."); }
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Portal could not verify this account (" + ((int)response.StatusCode) + ").");
            // MediaType excludes parameters, so "application/json; charset=utf-8" passes and any
            // other type fails.
            if (response.Content.Headers.ContentType == null || response.Content.Headers.ContentType.MediaType != "application/json") throw new InvalidOperationException("Portal did not return account data.");
            var text = await response.Content.ReadAsStringAsync();
            // Reading the body is a second await, so the session is checked again before the
            // result is returned.
            if (generation != Generation) throw new InvalidOperationException("The session changed. Sign in again.");
            return DesktopPolicy.Object(Json.DeserializeObject(text));
        }
    }
    /// <summary>
    /// The caller owns and must dispose the returned response. The body is not buffered because
    /// only headers are awaited.
    /// </summary>
    internal async Task<HttpResponseMessage> SendRaw(string path, string method, byte[] body, string contentType, string range = null, Dictionary<string, string> uploadHeaders = null, CancellationToken cancellation = default(CancellationToken))
{
        if (QA) throw new InvalidOperationException("Network is disabled in QA.");
        // The path is checked before it is appended to the fixed base address.
        if (!DesktopPolicy.SafePath(path)) throw new InvalidOperationException("Invalid portal API path.");
        using (var request = new HttpRequestMessage(new HttpMethod(method), "https://portal.example" + path))
        {
            request.Headers.TryAddWithoutValidation("Origin", "https://portal.example");
            request.Headers.Referrer = new Uri("https://portal.example/workspace");
            if (Actor.Length > 0) request.Headers.TryAddWithoutValidation("X-Orbit-Actor", Actor);
            // A Range value is forwarded only if it starts with "bytes=" and is under 128
            // characters; otherwise it is dropped without error.
            if (range != null && range.StartsWith("bytes=", StringComparison.Ordinal) && range.Length < 128) request.Headers.TryAddWithoutValidation("Range", range);
            if (uploadHeaders != null) {
                string uploadId; string uploadName;
                // Only these two entries are read, and the headers actually sent are whatever
                // DesktopPolicy.DwpUploadHeaders yields for them.
                uploadHeaders.TryGetValue("X-DWP-Upload-ID", out uploadId); uploadHeaders.TryGetValue("X-DWP-Name", out uploadName);
                foreach (var h in DesktopPolicy.DwpUploadHeaders(path, method, uploadId, uploadName)) request.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            if (body != null) { request.Content = new ByteArrayContent(body); if (!String.IsNullOrEmpty(contentType)) request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType); }
            // Counts every send through this method, whatever its outcome.
            ApiRequests++;
            return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
        }
    }
    internal Task<LogoutOutcome> BeginLogout(TimeSpan? isolatedTimeout = null)
    {
        // While a revocation is running and the session is already signed out, the same task is
        // returned instead of starting a second logout.
        if (!SignedIn && pendingLogout != null && !pendingLogout.IsCompleted) return pendingLogout;
        // Revocation is needed only for a live, signed-in session.
        var outgoing = client; var actor = Actor; bool required = !QA && SignedIn;
        // The outgoing client keeps its cookies, so it can still revoke the old session after the
        // new client replaces it.
        client = null;
        try { ClearIdentity(); }
        finally { NewClient(); }
        pendingLogout = RevokeOutgoing(outgoing, actor, required, isolatedTimeout ?? TimeSpan.FromSeconds(10));
        return pendingLogout;
    }
    /// <summary>
    /// Every path disposes the outgoing client: directly when revocation is not needed, otherwise
    /// in the finally.
    /// </summary>
    private async Task<LogoutOutcome> RevokeOutgoing(HttpClient outgoing, string actor, bool required, TimeSpan timeout)
    {
        if (!required) { outgoing.Dispose(); return new LogoutOutcome { Attempted = false, Confirmed = false, Detail = "not-required" }; }
        // A timeout maps to "timeout". Any other exception, including a malformed JSON body, maps
        // to "connection-or-response-failure".
        try
        {
            using (var cancellation = new CancellationTokenSource(timeout)) using (var request = new HttpRequestMessage(HttpMethod.Post, "https://portal.example/api/auth/logout"))
            {
                request.Headers.TryAddWithoutValidation("Origin", "https://portal.example");
                request.Headers.Referrer = new Uri("https://portal.example/workspace");
                request.Headers.TryAddWithoutValidation("Accept", "application/json");
                if (actor.Length > 0) request.Headers.TryAddWithoutValidation("X-Orbit-Actor", actor);
                request.Content = new ByteArrayContent(new byte[0]);
                request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/x-www-form-urlencoded");
                ApiRequests++;
                using (var response = await outgoing.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellation.Token))
                {
                    int status = (int)response.StatusCode; bool confirmed = false;
                    if (status == 200) {
                        var raw = await response.Content.ReadAsStringAsync();
                        var payload = DesktopPolicy.Object(Json.DeserializeObject(raw));
                        // Confirmed means a 200 with a boolean signedOut true, or a 303 whose
                        // Location is exactly "/login". A 303 to "/login?next=x" stays
                        // unconfirmed.
                        confirmed = DesktopPolicy.Get(payload, "signedOut") is bool && (bool)payload["signedOut"];
                    } else if (status == 303) confirmed = response.Headers.Location != null && response.Headers.Location.ToString() == "/login";
                    return new LogoutOutcome { Attempted = true, Confirmed = confirmed, Detail = confirmed ? "confirmed" : "unconfirmed-response", Status = status };
                }
            }
        }
        catch (OperationCanceledException) { return new LogoutOutcome { Attempted = true, Confirmed = false, Detail = "timeout" }; }
        catch { return new LogoutOutcome { Attempted = true, Confirmed = false, Detail = "connection-or-response-failure" }; }
        finally { outgoing.Dispose(); }
    }
    /// <summary>
    /// Unlike BeginLogout callers, this waits for the revocation to finish.
    /// </summary>
    internal async Task Logout() { await BeginLogout(); }
    internal void ClearIdentity()
    {
        // A failed cache clear is recorded in CacheClearFailed instead of being thrown, so callers
        // can still reset identity.
        Generation++; Actor = ""; Authority = ""; Username = ""; LastSync = ""; Bootstrap = null; CacheClearFailed = false;
        try { Cache.Clear(); }
        catch { CacheClearFailed = true; }
    }
    /// <summary>
    /// Identity is cleared before the event fires.
    /// </summary>
    internal void Expire() { ClearIdentity(); if (Expired != null) Expired(); }
    private string AuthorityKey(Dictionary<string, object> prefs, Dictionary<string, object> theme)
    {
        // The four JSON parts are joined with newlines and hashed, so a change in any one of them
        // yields a different key.
        return DesktopPolicy.Hash(Json.Serialize(DesktopPolicy.Get(prefs, "menus")) + "\n" + Json.Serialize(DesktopPolicy.Get(prefs, "navigation")) + "\n" + Json.Serialize(DesktopPolicy.Get(prefs, "widgets")) + "\n" + Json.Serialize(DesktopPolicy.Get(theme, "admin")));
    }
    /// <summary>
    /// Installs a fixed synthetic identity without touching the network.
    /// </summary>
    internal void LoadQa()
    {
        Username = "demo.engineer"; Actor = "qa-synthetic-actor"; Authority = "qa-no-network";
        var tabs = new[] {
            new { href = "/workspace", label = "Dashboard", category = "Workspace" }, new { href = "/overview", label = "Accounts Overview", category = "Finance" }, new { href = "/store/overview", label = "Store Overview", category = "Operations" }, new { href = "/daily-working-progress", label = "Daily Working Progress", category = "Engineering" }, new { href = "/modules#project", label = "Project / BOQ", category = "Engineering" }, new { href = "/modules#issues", label = "Site Issues", category = "Engineering" }, new { href = "/reports", label = "Report Studio", category = "Reporting" }, new { href = "/messages", label = "Mailbox", category = "Personal" }, new { href = "/fuel", label = "Fuel", category = "Operations" }, new { href = "/workflows", label = "My Approvals", category = "Workflow" }, new { href = "/notifications", label = "Notifications", category = "Personal" }, new { href = "/id-card", label = "My ID Card", category = "Personal" }, new { href = "/access", label = "My Profile", category = "Personal" }, new { href = "/leave", label = "Leave", category = "Personal" }, new { href = "/preferences", label = "Settings", category = "Personal" }
        };
        // The serialize-then-deserialize round trip turns the anonymous objects into Dictionary
        // and object[] values, the same shapes ReadJson produces for live data.
        Bootstrap = DesktopPolicy.Object(Json.DeserializeObject(Json.Serialize(new { profile = new { actorId = Actor, name = "DEMO DATA · Engineer", position = "Engineer", department = "SYNTHETIC PREVIEW" }, preferences = new { actorId = Actor, menus = tabs, navigation = new object[0], layout = 0 }, theme = new { actorId = Actor, admin = false }, username = Username, qa = true })));
        // An optional fixture file beside the executable can override preferences and profile.
        string fixtures = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qa-fixtures.json");
        if (!File.Exists(fixtures)) return;
        var set = DesktopPolicy.Object(Json.DeserializeObject(File.ReadAllText(fixtures)));
        var p = DesktopPolicy.Object(DesktopPolicy.Get(set, "/api/preferences"));
        // Fixture preferences replace the synthetic ones only if their actorId matches and menus
        // is an array.
        if (DesktopPolicy.String(p, "actorId") == Actor && DesktopPolicy.Get(p, "menus") is object[]) Bootstrap["preferences"] = p;
        var profile = DesktopPolicy.Object(DesktopPolicy.Get(set, "/api/profile"));
        if (DesktopPolicy.String(profile, "actorId") == Actor) Bootstrap["profile"] = profile;
    }
    /// <summary>
    /// Only the current client is disposed; a client handed to RevokeOutgoing is disposed there.
    /// </summary>
    public void Dispose() { if (client != null) client.Dispose(); }
}
