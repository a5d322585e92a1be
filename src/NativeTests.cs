/*
 * Runs two self-contained check suites, and each one prints one JSON summary line and returns 0 on
 * success or 1 on failure, like a process exit code. Every assertion goes through Check, which
 * bumps a shared static counter or throws with the check's label, so a suite stops at its first
 * failure. RoutePaths probes route matching and path rules. Run probes URL and API rules, the
 * encrypted disk cache, a backend whose network is disabled, and merging of account reader
 * snapshots, all inside a unique temp folder that is removed afterwards. The counter is never
 * reset, so running both suites in one process adds up the counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

internal static class NativeTests {
    /// <summary>
    /// Shared by both suites and never reset, so the count in each summary includes any checks
    /// already passed earlier in the same process.
    /// </summary>
    private static int passed;

    /// <summary>
    /// The label becomes the exception message, which the suite's catch block prints as "error", so
    /// a failing run names the exact check; passed counts only the checks before it.
    /// </summary>
    private static void Check(bool value, string name) {
        if (!value) throw new Exception(name);
        passed++;
    }

    internal static int RoutePaths() {
        try {
            // The checks expect a match when the candidate keeps the ready path and query, even
            // with an extra tab parameter added. A different pane or scope value must not match,
            // and the same extra tab on the store route must not match either.
            Check(DesktopClient.ReadyPathMatches("/fuel?siteHubPane=resources", "/fuel?siteHubPane=resources&tab=overview"), "Fuel overview ready");
            Check(DesktopClient.ReadyPathMatches("/fuel?siteHubPane=resources", "/fuel?siteHubPane=resources"), "exact ready");
            Check(!DesktopClient.ReadyPathMatches("/fuel?siteHubPane=resources", "/fuel?siteHubPane=operations&tab=overview"), "different pane rejected");
            Check(!DesktopClient.ReadyPathMatches("/fuel?scope=BMU", "/fuel?scope=HO&tab=overview"), "different scope rejected");
            Check(!DesktopClient.ReadyPathMatches("/store?view=stock", "/store?view=stock&tab=overview"), "other module unchanged");
            // Fragment-only navigation is expected when origin, path and query are equal and only
            // the fragment differs, including adding one. An identical URL, a changed query or a
            // different origin must not count.
            Check(DesktopClient.IsFragmentNavigation("https://app.pririzo-orbit.local/modules#documents", "https://app.pririzo-orbit.local/modules#issues"), "hash-only module switch must not wait for document-ready");
            Check(DesktopClient.IsFragmentNavigation("https://app.pririzo-orbit.local/preferences", "https://app.pririzo-orbit.local/preferences#personal-appearance"), "in-page anchor must not cover content");
            Check(!DesktopClient.IsFragmentNavigation("https://app.pririzo-orbit.local/modules#issues", "https://app.pririzo-orbit.local/modules#issues"), "same URL refresh retains loading guard");
            Check(!DesktopClient.IsFragmentNavigation("https://app.pririzo-orbit.local/site-hubs?view=progress", "https://app.pririzo-orbit.local/site-hubs?view=resources"), "query route retains loading guard");
            Check(!DesktopClient.IsFragmentNavigation("https://app.pririzo-orbit.local/modules#issues", "https://other.invalid/modules#documents"), "other origin not treated as same document");
            // The accepted paths have one non-empty segment after the box prefix. The rejected
            // list covers an empty segment, plain and percent-encoded traversal, nested segments,
            // another prefix, a protocol-relative form, a query string and a backslash.
            string[] boxes = new string[] { "/dashboard-box/standard.present-stock", "/dashboard-box/standard.latest-received", "/dashboard-box/standard.latest-issued", "/dashboard-box/DEMO-ASSIGNED-STOCK", "/dashboard-box/01234567-89ab-cdef-0123-456789abcdef" };
            foreach (string path in boxes) Check(DesktopPolicy.AssignedBoxPath(path), "assigned document " + path);
            string[] rejectedBoxes = new string[] { "/dashboard-box/", "/dashboard-box/../file.js", "/dashboard-box/%2e%2e/file.js", "/dashboard-box/a/b", "/assets-site/file.js", "//evil/dashboard-box/a", "/dashboard-box/a?unsafe=1", "/dashboard-box/a\\b" };
            foreach (string path in rejectedBoxes) Check(!DesktopPolicy.AssignedBoxPath(path), "reject asset/escape " + path);
            // The fuel read exception is expected to apply only to POST with a single
            // action=fuel-records query. GET, no query, or a second action value fall back to the
            // normal rules.
            Check(DesktopPolicy.FuelRecordsRead("/api/management?action=fuel-records", "POST"), "Fuel report read POST");
            Check(!DesktopPolicy.FuelRecordsRead("/api/management?action=fuel-records", "GET"), "Fuel report exact method");
            Check(!DesktopPolicy.FuelRecordsRead("/api/management", "POST"), "Management mutation retains normal guard");
            Check(!DesktopPolicy.FuelRecordsRead("/api/management?action=fuel-records&action=issue", "POST"), "No Fuel read exception for added actions");
            // product and live are reported as zero, and the layer string labels which suite
            // produced the line.
            Console.WriteLine(new JavaScriptSerializer().Serialize(new { passed = passed, failed = 0, layer = "focused source route policy", product = 0, live = 0 }));
            return 0;
        } catch (Exception ex) {
            // ex.Message is the failing check's label, or the message of any unexpected exception
            // thrown by the code under test.
            Console.WriteLine(new JavaScriptSerializer().Serialize(new { passed = passed, failed = 1, error = ex.Message }));
            return 1;
        }
    }

    internal static int Run() {
        // The GUID in "N" format is 32 hex digits with no hyphens, so each run gets its own
        // folder; the finally block deletes it whatever the outcome.
        string temp = Path.Combine(Path.GetTempPath(), "PRIRIZO-LOCAL-CACHE-QA-" + Guid.NewGuid().ToString("N"));
        try {
            Check(DesktopPolicy.LocalUrl("https://app.pririzo-orbit.local/index.html"), "local host");
            // Each URL differs from the local one in a single way: a lookalike host suffix, the
            // http scheme, a non-default port, userinfo before the host, or the file scheme.
            string[] externalUrls = new string[] { "https://app.pririzo-orbit.local.evil.invalid/", "http://app.pririzo-orbit.local/", "https://app.pririzo-orbit.local:444/", "https://evil@app.pririzo-orbit.local/", "file:///C:/" };
            foreach (string url in externalUrls) Check(!DesktopPolicy.LocalUrl(url), "reject other surface");
            string[] allowed = new string[] { "/api/store", "/api/messages?id=known", "/api/fuel-center?month=2026-10" };
            foreach (string path in allowed) Check(DesktopPolicy.ApiPath(path), "API allow");
            // The rejected paths mix traversal in plain, percent-encoded and query-hiding forms
            // with auth and shell routes, a backslash separator and an absolute URL on another
            // host.
            string[] escapes = new string[] { "/workspace", "//evil/api/store", "/api/../admin", "/api/%2e%2e/admin", "/api/store%3F/../auth/logout", "/api/auth/login", "/api/auth/logout", "/api/workspace-shell", "/api\\store", "https://ops.example/api/store" };
            foreach (string path in escapes) Check(!DesktopPolicy.ApiPath(path), "reject API escape or HTML/auth route");
            Check(DesktopPolicy.RecordReportRead("/api/attendance?action=records", "POST"), "attendance filtered reports are reads");
            Check(DesktopPolicy.RecordReportRead("/api/leave?view=team&action=records", "POST"), "leave filtered reports are reads");
            // The query key is percent-encoded, so it passes only if the key is decoded before
            // comparison, as a URL parser would decode it.
            Check(DesktopPolicy.RecordReportRead("/api/attendance?%61ction=records", "POST"), "record query matches source URL decoding");
            // A POST with no action, with another action, with records repeated after a write
            // action, or with records on an endpoint outside attendance and leave must not be
            // treated as a read.
            string[] mutations = new string[] { "/api/attendance", "/api/attendance?action=verified-punch", "/api/attendance?action=access", "/api/attendance?action=check-in&action=records", "/api/leave?action=submit", "/api/messages?action=records" };
            foreach (string path in mutations) Check(!DesktopPolicy.RecordReportRead(path, "POST"), "writes never inherit report-read exception");
            // Only a GET to the stock endpoint is expected to be cacheable; mailbox, profile and
            // admin reads, and any write, must not be persisted.
            Check(DesktopPolicy.Cacheable("/api/store", "GET", ""), "stock cache");
            Check(!DesktopPolicy.Cacheable("/api/messages", "GET", ""), "private mailbox not persisted");
            Check(!DesktopPolicy.Cacheable("/api/profile", "GET", ""), "identity not persisted");
            Check(!DesktopPolicy.Cacheable("/api/store", "POST", ""), "writes never cached");
            Check(!DesktopPolicy.Cacheable("/api/admin", "GET", ""), "admin not persisted");

            ProtectedCache cache = new ProtectedCache(temp);
            byte[] resource = Encoding.UTF8.GetBytes("SYNTHETIC CACHE RECORD 12345");
            cache.Put("actor-a", "policy-a", "/api/store", resource);
            // Reads the only cache file as raw bytes and expects the plaintext marker to be
            // absent, so entries must not be stored readable.
            Check(!Encoding.UTF8.GetString(File.ReadAllBytes(Directory.GetFiles(temp, "*.bin")[0])).Contains("SYNTHETIC"), "disk cache encrypted");
            // With the final argument false, even an exact key must return null. The next lines
            // expect the lookup to depend on actor, policy and endpoint together.
            Check(cache.GetAfterValidation("actor-a", "policy-a", "/api/store", false) == null, "no prevalidation exposure");
            Check(cache.GetAfterValidation("actor-b", "policy-a", "/api/store", true) == null, "actor isolation");
            Check(cache.GetAfterValidation("actor-a", "policy-b", "/api/store", true) == null, "authority isolation");
            Check(cache.GetAfterValidation("actor-a", "policy-a", "/api/modules", true) == null, "endpoint isolation");
            Check(cache.GetAfterValidation("actor-a", "policy-a", "/api/store", true).SequenceEqual(resource), "verified identity roundtrip");
            string cacheFile = Directory.GetFiles(temp, "*.bin")[0];
            byte[] tampered = File.ReadAllBytes(cacheFile);
            // Flips the lowest bit of the middle byte; for a 200-byte file that is byte 100. The
            // read must then return null rather than throw or return altered data.
            tampered[tampered.Length / 2] ^= 1;
            File.WriteAllBytes(cacheFile, tampered);
            Check(cache.GetAfterValidation("actor-a", "policy-a", "/api/store", true) == null, "DPAPI integrity");
            // Forty distinct endpoints are written on top of the existing entry, and the check
            // expects eviction to keep at most 32 files.
            for (int i = 0; i < 40; i++) cache.Put("actor-a", "policy-a", "record-" + i, resource);
            Check(Directory.GetFiles(temp, "*.bin").Length <= 32, "bounded cache count");
            cache.Clear();
            // Counts every file in the folder, not only .bin files, so clearing must leave nothing
            // behind.
            Check(Directory.GetFiles(temp).Length == 0, "logout cache clear");

            using (Backend backend = new Backend(temp, true, null)) {
                backend.LoadQa();
                Check(backend.SignedIn, "synthetic session");
                bool networkDisabled = false;
                // GetAwaiter().GetResult() rethrows the task's exception unwrapped, so the
                // InvalidOperationException can be caught directly instead of inside an
                // AggregateException.
                try { backend.SendRaw("/api/store", "GET", null, null, null, null, System.Threading.CancellationToken.None).GetAwaiter().GetResult(); }
                catch (InvalidOperationException) { networkDisabled = true; }
                // The thrown exception is not enough: the request counter must also stay at zero,
                // showing no request was counted.
                Check(networkDisabled && backend.ApiRequests == 0, "QA network hard disabled");
                backend.ClearIdentity();
                Check(!backend.SignedIn, "session clear");
            }
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            byte[] cached = Encoding.UTF8.GetBytes("{\"sourceModified\":\"rev-1\",\"transactions\":[{\"amount\":123}],\"attachments\":{\"old\":true}}");
            // With no cached snapshot the request body carries an empty cachedSourceModified array,
            // which asks for a full snapshot.
            AccountReaderPlan fullFirst = AccountReaderPlan.Prepare(serializer, null);
            // Parses the outgoing request body as JSON and reads the cachedSourceModified field,
            // which must be an empty array.
            Check(((object[])DesktopPolicy.Get(DesktopPolicy.Object(serializer.DeserializeObject(Encoding.UTF8.GetString(fullFirst.RequestBody))), "cachedSourceModified")).Length == 0, "cache miss requests full snapshot");
            AccountReaderPlan fullBad = AccountReaderPlan.Prepare(serializer, Encoding.UTF8.GetBytes("bad"));
            // Bytes that are not JSON must yield no candidate snapshot, so the plan falls back to
            // requesting the full source.
            Check(fullBad.Candidate == null, "damaged snapshot requests full source");
            AccountReaderPlan delta = AccountReaderPlan.Prepare(serializer, cached);
            // The request must carry the revision read from the cached snapshot.
            Check(Encoding.UTF8.GetString(delta.RequestBody).Contains("rev-1"), "known revision only from protected snapshot");
            // An "unchanged" reply at the same revision rev-1 must keep the cached transaction
            // list of one item and swap in the reply's attachments object.
            Dictionary<string, object> merged = DesktopPolicy.Object(serializer.DeserializeObject(Encoding.UTF8.GetString(delta.Merge(serializer, Encoding.UTF8.GetBytes("{\"unchanged\":true,\"sourceModified\":\"rev-1\",\"attachments\":{\"fresh\":true}}")))));
            Check(((object[])merged["transactions"]).Length == 1, "validated cache retains records");
            Check(DesktopPolicy.Object(merged["attachments"]).ContainsKey("fresh"), "fresh attachment metadata replaces old metadata");
            // Each scenario prepares a new plan from the same cached bytes, so no scenario depends
            // on an earlier merge.
            delta = AccountReaderPlan.Prepare(serializer, cached);
            merged = DesktopPolicy.Object(serializer.DeserializeObject(Encoding.UTF8.GetString(delta.Merge(serializer, Encoding.UTF8.GetBytes("{\"unchanged\":true,\"sourceModified\":\"rev-1\",\"attachmentsUnavailable\":true}")))));
            // When the reply flags attachments as unavailable, the cached attachments must be
            // dropped rather than carried forward.
            Check(!merged.ContainsKey("attachments"), "unavailable attachments not resurrected");
            delta = AccountReaderPlan.Prepare(serializer, cached);
            byte[] fresh = Encoding.UTF8.GetBytes("{\"sourceModified\":\"rev-2\",\"transactions\":[]}");
            // A reply at a new revision without the unchanged flag must be returned byte for byte
            // as received.
            Check(delta.Merge(serializer, fresh).SequenceEqual(fresh), "changed source uses fresh complete response");
            bool rejected = false;
            // An unchanged reply naming a revision other than the cached one must throw
            // InvalidDataException rather than merge.
            try { delta.Merge(serializer, Encoding.UTF8.GetBytes("{\"unchanged\":true,\"sourceModified\":\"rev-other\"}")); }
            catch (InvalidDataException) { rejected = true; }
            Check(rejected, "mismatched source never merges");
            bool rejectedWithoutSnapshot = false;
            // A plan built with no snapshot has nothing to merge into, so an unchanged reply must
            // also throw.
            try { fullFirst.Merge(serializer, Encoding.UTF8.GetBytes("{\"unchanged\":true,\"sourceModified\":\"rev-1\"}")); }
            catch (InvalidDataException) { rejectedWithoutSnapshot = true; }
            Check(rejectedWithoutSnapshot, "no snapshot cannot expose an unchanged response");
            Console.WriteLine(new JavaScriptSerializer().Serialize(new { passed = passed, failed = 0, layer = "native synthetic", product = 0, live = 0 }));
            return 0;
        } catch (Exception ex) {
            Console.WriteLine(new JavaScriptSerializer().Serialize(new { passed = passed, failed = 1, error = ex.Message }));
            return 1;
        } finally {
            // Non-recursive Directory.Delete needs the folder empty, so its top-level files are
            // deleted first; this runs after both passing and failing runs.
            if (Directory.Exists(temp)) { foreach (string file in Directory.GetFiles(temp)) File.Delete(file); Directory.Delete(temp); }
        }
    }
}
