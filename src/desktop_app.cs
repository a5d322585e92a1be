/*
 * Checks URLs, request paths and methods for a desktop shell tied to a fixed portal origin, and
 * keeps response bytes in an encrypted per-user disk cache. In DesktopPolicy, SafePath underlies
 * AssignedBoxPath and ApiPath, and ApiPath in turn gates RecordReportRead. Other static helpers
 * decide cacheability, build upload headers, hash strings and read loosely typed dictionaries.
 * ProtectedCache names each entry by a SHA-256 hash of actor, authority and endpoint, encrypts it
 * with DPAPI for the current user, and runs its file work under one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class DesktopPolicy
{
    internal const string Origin = "https://portal.example";
    internal const string Host = "app.pririzo-orbit.local";
    internal const string Local = "https://" + Host;
    internal const string Version = "0.2.16";

    internal static bool LocalUrl(string input)
    {
        Uri uri;
        return Uri.TryCreate(input, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.Host == Host && uri.IsDefaultPort && uri.UserInfo.Length == 0;
    }

    /// <summary>
    /// Same rules as LocalUrl, but the portal host is written as a literal instead of being taken
    /// from Origin.
    /// </summary>
    internal static bool SiteUrl(string input)
    {
        Uri uri;
        return Uri.TryCreate(input, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.Host == "portal.example" && uri.IsDefaultPort && uri.UserInfo.Length == 0;
    }

    internal static bool SafePath(string input)
    {
        // A leading "//" would be read as a protocol-relative URL naming another host, so only
        // single-slash root paths pass.
        if (string.IsNullOrEmpty(input) || !input.StartsWith("/") || input.StartsWith("//")) return false;
        // Backslashes and control characters are checked after one round of percent-decoding, so
        // "%5C" and "%0A" are refused too.
        var decoded = Uri.UnescapeDataString(input);
        if (decoded.Contains("\\") || decoded.Any(char.IsControl)) return false;
        // The query is removed at its raw "?" before the segment check, so "." or ".." in query
        // values is allowed. Encoded slashes and question marks are decoded and checked as segments.
        var path = Uri.UnescapeDataString(input.Split('?')[0]);
        return !path.Split('/').Any(x => x == ".." || x == ".");
    }

    /// <summary>
    /// The name after "/dashboard-box/" must be non-empty decoded ASCII letters, digits, '-', '_'
    /// or '.'; "/dashboard-box/a%2Fb" decodes to "a/b" and fails on the slash.
    /// </summary>
    internal static bool AssignedBoxPath(string input)
    {
        if (!SafePath(input)) return false;
        var decoded = Uri.UnescapeDataString(input);
        const string prefix = "/dashboard-box/";
        if (!decoded.StartsWith(prefix, StringComparison.Ordinal) || decoded.Length <= prefix.Length) return false;
        return decoded.Substring(prefix.Length).All(c =>
            (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.');
    }

    internal static bool ApiPath(string input)
    {
        return SafePath(input) && (input.StartsWith("/api/") || input.StartsWith("/attachments/")) &&
            !input.StartsWith("/api/auth/") && !input.StartsWith("/api/viewer/login") &&
            !input.StartsWith("/api/workspace-shell");
    }

    internal static bool RecordReportRead(string input, string method)
    {
        if (method != "POST" || !ApiPath(input)) return false;
        // ApiPath has already required a leading "/", so prefixing Origin yields an absolute URI
        // whose AbsolutePath and Query can be read.
        var uri = new Uri(Origin + input);
        if (uri.AbsolutePath != "/api/attendance" && uri.AbsolutePath != "/api/leave") return false;
        // Only the first "action" key decides, with '+' read as a space: "?x=1&action=records"
        // passes, "?action" fails for lack of a value.
        foreach (var item in uri.Query.TrimStart('?').Split('&'))
        {
            var pair = item.Split(new[] { '=' }, 2);
            if (Uri.UnescapeDataString(pair[0].Replace('+', ' ')) == "action")
                return pair.Length == 2 && Uri.UnescapeDataString(pair[1].Replace('+', ' ')) == "records";
        }
        return false;
    }

    internal static bool StoreExportRead(string input, string method)
    {
        // Exact match, so any added query string fails.
        return method == "POST" && input == "/api/store/export";
    }

    internal static bool FuelRecordsRead(string input, string method)
    {
        return method == "POST" && input == "/api/management?action=fuel-records";
    }

    internal static Dictionary<string, string> DwpUploadHeaders(string path, string method, string uploadId, string encodedName)
    {
        var headers = new Dictionary<string, string>();
        // Returns an empty dictionary unless this is a POST to the media path; each header is then
        // added on its own.
        if (method != "POST" || path != "/api/daily-working-progress/media") return headers;
        Guid id;
        // Only the canonical hyphenated GUID form ("D") is accepted.
        if (!string.IsNullOrEmpty(uploadId) && Guid.TryParseExact(uploadId, "D", out id))
            headers["X-DWP-Upload-ID"] = uploadId;
        // The name must already be encoded: at most 4096 printable ASCII characters in the range
        // 32–126.
        if (!string.IsNullOrEmpty(encodedName) && encodedName.Length <= 4096 &&
            !encodedName.Any(c => c < 32 || c > 126))
            headers["X-DWP-Name"] = encodedName;
        return headers;
    }

    internal static bool Cacheable(string path, string method, string body)
    {
        // "/api/store" and "/api/modules" match exactly or before a "?", so "/api/storefront" is
        // not cacheable, while the fuel-center and daily-working-progress entries are plain
        // prefixes.
        return (method == "GET" && (path.StartsWith("/api/store?") || path == "/api/store" || path.StartsWith("/api/modules?") || path == "/api/modules" || path.StartsWith("/api/fuel-center") || path.StartsWith("/api/daily-working-progress"))) ||
               (method == "POST" && path == "/api/reader" && body.Contains("fetchDashboard"));
    }

    internal static string Hash(string value)
    {
        // Gives 64 lowercase hex characters, which ProtectedCache uses as file names.
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Any value that is not a dictionary becomes an empty one; String returns "" and Get returns
    /// null for missing keys.
    /// </summary>
    internal static Dictionary<string, object> Object(object value) { return value as Dictionary<string, object> ?? new Dictionary<string, object>(); }
    internal static string String(Dictionary<string, object> value, string key)
    {
        object item; return value.TryGetValue(key, out item) && item != null ? Convert.ToString(item) : "";
    }
    internal static object Get(Dictionary<string, object> value, string key) { object item; return value.TryGetValue(key, out item) ? item : null; }
}

internal sealed class ProtectedCache
{
    private readonly string root;
    /// <summary>
    /// Serializes writes, reads and Clear within this instance.
    /// </summary>
    private readonly object gate = new object();
    internal ProtectedCache(string folder)
    {
        root = Path.GetFullPath(folder);
        Directory.CreateDirectory(root);
    }
    private string Key(string actor, string authority, string endpoint)
    {
        return DesktopPolicy.Hash("https://portal.example\n" + actor + "\n" + authority + "\n" + endpoint);
    }
    internal void Put(string actor, string authority, string endpoint, byte[] data)
    {
        // Entries with an empty actor or authority, null data or more than 8 MiB are skipped
        // without error.
        if (string.IsNullOrEmpty(actor) || string.IsNullOrEmpty(authority) || data == null || data.Length > 8 * 1024 * 1024) return;
        var key = Key(actor, authority, endpoint);
        var final = Path.Combine(root, key + ".bin");
        var pending = final + ".pending";
        // The key bytes serve as DPAPI entropy, so a file renamed to another key does not decrypt.
        var protectedData = ProtectedData.Protect(data, Encoding.UTF8.GetBytes(key), DataProtectionScope.CurrentUser);
        lock (gate)
        {
            // Writing to ".pending" first means the final name only ever holds a fully written
            // file.
            File.WriteAllBytes(pending, protectedData);
            if (File.Exists(final)) File.Delete(final);
            File.Move(pending, final);
            // Newest first by write time: files from index 32 onward are deleted, as is any file
            // once the running total passes 50 MiB; sizes 30, 15 and 10 MiB give totals 30, 45 and
            // 55, so the third is removed.
            var files = new DirectoryInfo(root).GetFiles("*.bin").OrderByDescending(f => f.LastWriteTimeUtc).ToArray();
            long bytes = 0;
            for (var i = 0; i < files.Length; i++) { bytes += files[i].Length; if (i >= 32 || bytes > 50L * 1024 * 1024) files[i].Delete(); }
        }
    }
    internal byte[] GetAfterValidation(string actor, string authority, string endpoint, bool endpointValidated)
    {
        // A miss (null) unless the caller states the endpoint was validated and both identity
        // strings are non-empty.
        if (!endpointValidated || string.IsNullOrEmpty(actor) || string.IsNullOrEmpty(authority)) return null;
        var key = Key(actor, authority, endpoint);
        var file = Path.Combine(root, key + ".bin");
        lock (gate)
        {
            if (!File.Exists(file)) return null;
            try { return ProtectedData.Unprotect(File.ReadAllBytes(file), Encoding.UTF8.GetBytes(key), DataProtectionScope.CurrentUser); }
            catch (CryptographicException) { File.Delete(file); return null; }
        }
    }
    internal byte[] CandidateForServerRevalidation(string actor, string authority, string endpoint)
    {
        // Passes true for endpointValidated without a check of its own.
        return GetAfterValidation(actor, authority, endpoint, true);
    }
    /// <summary>
    /// Also removes ".pending" files left by an interrupted Put.
    /// </summary>
    internal void Clear() { lock (gate) { foreach (var file in Directory.GetFiles(root, "*.bin")) File.Delete(file); foreach (var file in Directory.GetFiles(root, "*.pending")) File.Delete(file); } }
}
