/*
 * Gathers the policy and state helpers that a WinForms shell around WebView2 relies on. Request
 * handling uses them to pick cancellation tokens and to decide whether realtime voice traffic and
 * its content security policy are allowed. A bounded in-memory cache serves installed asset files,
 * and drafts are kept on disk encrypted per user and per actor. DwpDraftAuthority is the gate that
 * decides when such a draft may be saved or restored. AccountReaderPlan builds a dashboard request
 * that names a cached snapshot and merges the reply into that snapshot. LocalPane holds the
 * per-pane view, loading and navigation state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Result record of a logout attempt, with separate flags for whether it was tried and whether it
/// was confirmed, plus a status code and a detail text that defaults to empty.
/// </summary>
internal sealed class LogoutOutcome {
    internal bool Attempted;
    internal bool Confirmed;
    internal int Status;
    internal string Detail = "";
}

internal static class DesktopReadCancellation {
    /// <summary>
    /// GET, HEAD and read-style POSTs get the navigation token, so leaving the page aborts them.
    /// Any other method gets CancellationToken.None, which never fires, so it runs to completion
    /// whatever the navigation does.
    /// </summary>
    internal static CancellationToken ForRequest(string method, bool readPost, CancellationToken navigation) {
        return method == "GET" || method == "HEAD" || readPost ? navigation : CancellationToken.None;
    }
}

internal sealed class InstalledAssetCache {
    private readonly object gate=new object(); private readonly Dictionary<string,byte[]> entries=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase); private readonly Queue<string> order=new Queue<string>(); private long bytes; internal int DiskReads, Hits;
    /// <summary>
    /// Eviction is first-in-first-out by insertion, because a hit does not requeue the key. Files
    /// over 512 KiB are returned but never stored. For example, with 7.9 MiB cached, a 300 KiB file
    /// removes the oldest entries until the total plus 300 KiB is at most 8 MiB.
    /// </summary>
    internal byte[] Read(string file) {
        lock(gate) { byte[] value; if(entries.TryGetValue(file,out value)) { Hits++; return value; } }
        // The disk read happens outside the lock, so two threads can both read the same file. The
        // ContainsKey check then stops the second one from enqueuing the key twice, which would
        // unbalance bytes when the key is dequeued.
        byte[] content=File.ReadAllBytes(file); lock(gate) { DiskReads++; if(content.Length<=512*1024 && !entries.ContainsKey(file)) { while(order.Count>0 && (entries.Count>=64 || bytes+content.Length>8L*1024L*1024L)) { string n=order.Dequeue(); bytes-=entries[n].Length; entries.Remove(n); } entries[file]=content; order.Enqueue(file); bytes+=content.Length; } } return content;
    }
}

internal static class DesktopVoicePolicy {
    internal const string Endpoint="wss://generativelanguage.googleapis.com/ws/google.ai.generativelanguage.v1beta.GenerativeService.BidiGenerateContentConstrained";
    internal const string BasePolicy="default-src 'self' blob: data:; connect-src 'self' blob:; script-src 'self' 'unsafe-inline' blob:; style-src 'self' 'unsafe-inline'; img-src 'self' data: blob:; media-src 'self' blob:; frame-src 'self' blob:; worker-src 'self' blob:; object-src 'none'; base-uri 'self'";
    /// <summary>
    /// Matches only an https URL with no user info on the default port, on the one fixed host,
    /// whose path is exactly /agent. The query string is not checked.
    /// </summary>
    internal static bool AgentDocument(string value) { Uri u; return Uri.TryCreate(value,UriKind.Absolute,out u) && u.Scheme=="https" && u.Host=="app.pririzo-orbit.local" && u.Port==443 && u.UserInfo.Length==0 && u.AbsolutePath=="/agent"; }
    internal static bool CanUseVoice(bool signedIn, bool readOnlyPreview, bool syntheticQa, string document) { return signedIn && !readOnlyPreview && !syntheticQa && AgentDocument(document); }
    /// <summary>
    /// Voice must be allowed, and the request must be a POST to /api/agent/realtime naming one of
    /// eight listed actions. Anything else gives false.
    /// </summary>
    internal static bool ServerValidatesControl(bool signedIn, bool readOnlyPreview, bool syntheticQa, string document, string path, string method, string action) { if(!CanUseVoice(signedIn,readOnlyPreview,syntheticQa,document) || path!="/api/agent/realtime" || method!="POST") return false; return action=="conversation" || action=="checkpoint" || action=="start" || action=="check" || action=="lookup" || action=="remember" || action=="audio" || action=="end"; }
    /// <summary>
    /// Widens connect-src to the voice endpoint only for HTML responses where voice is allowed.
    /// Replace matches the exact connect-src text in BasePolicy, so editing that directive without
    /// editing this pattern would silently drop the endpoint.
    /// </summary>
    internal static string ContentSecurityPolicy(bool signedIn, bool readOnlyPreview, bool syntheticQa, string document, bool html) { return html && CanUseVoice(signedIn,readOnlyPreview,syntheticQa,document) ? BasePolicy.Replace("connect-src 'self' blob:;","connect-src 'self' blob: "+Endpoint+";") : BasePolicy; }
    /// <summary>
    /// The query must be exactly ?access_token= followed by at least one character, with no further
    /// parameters and no fragment.
    /// </summary>
    internal static bool GeminiHandshake(string value) { Uri u; if(!Uri.TryCreate(value,UriKind.Absolute,out u)) return false; if(u.Scheme!="wss" || u.Host!="generativelanguage.googleapis.com" || u.Port!=443 || u.UserInfo.Length!=0 || u.Fragment.Length!=0) return false; if(u.AbsolutePath!="/ws/google.ai.generativelanguage.v1beta.GenerativeService.BidiGenerateContentConstrained") return false; return u.Query.StartsWith("?access_token=",StringComparison.Ordinal) && u.Query.Length>"?access_token=".Length && u.Query.IndexOf('&')<0; }
    internal static bool CanPassThrough(bool signedIn, bool readOnlyPreview, bool syntheticQa, string document, string request, string method, bool websocket) { return websocket && method=="GET" && CanUseVoice(signedIn,readOnlyPreview,syntheticQa,document) && GeminiHandshake(request); }
}

internal sealed class ProtectedDwpDraft {
    internal const int Limit=256*1024;
    private readonly object gate=new object(); private readonly string root;
    internal ProtectedDwpDraft(string folder) { root=Path.GetFullPath(folder); }
    /// <summary>
    /// The actor must be a GUID in hyphenated D form, otherwise this throws. The hashed result is
    /// both the file name and the DPAPI entropy, so a file only decrypts for the actor it was saved
    /// for.
    /// </summary>
    private string Key(string actor) { Guid g; if(!Guid.TryParseExact(actor,"D",out g)) throw new InvalidDataException("Invalid draft actor."); return DesktopPolicy.Hash("https://workspace.example\nDWP-BMU-DRAFT-v1\n"+g.ToString("D")); }
    internal static void Validate(string draft) {
        if(string.IsNullOrEmpty(draft) || Encoding.UTF8.GetByteCount(draft)>Limit) throw new InvalidDataException("Draft is too large.");
        JavaScriptSerializer j=new JavaScriptSerializer{MaxJsonLength=Limit,RecursionLimit=64};
        Dictionary<string,object> d=j.DeserializeObject(draft) as Dictionary<string,object>; string[] allowed={"date","flowId","materials","note","attachmentIds","submissionId","works"};
        // The top level must be an object that uses only the seven allowed keys. It must contain a
        // works array of at most 30 items, whose contents are not inspected.
        if(d==null || d.Keys.Any(k=>!allowed.Contains(k)) || !d.ContainsKey("works") || !(d["works"] is object[]) || ((object[])d["works"]).Length>30) throw new InvalidDataException("Invalid DWP draft fields.");
        foreach(string k in new[]{"date","flowId","materials","note","submissionId"}) if(d.ContainsKey(k) && !(d[k] is string)) throw new InvalidDataException("Invalid draft value.");
        // attachmentIds is optional, but when present it must be an array of at most 10 strings.
        object ids; if(d.TryGetValue("attachmentIds",out ids) && (!(ids is object[]) || ((object[])ids).Length>10 || ((object[])ids).Any(v=>!(v is string)))) throw new InvalidDataException("Invalid draft attachments.");
    }
    internal void Save(string actor,string draft) {
        // Key runs before Validate, so a bad actor is reported ahead of a bad draft. Only
        // validated JSON is encrypted, with CurrentUser scope.
        string key=Key(actor); Validate(draft); byte[] protectedBytes=ProtectedData.Protect(Encoding.UTF8.GetBytes(draft),Encoding.UTF8.GetBytes(key),DataProtectionScope.CurrentUser);
        // The ciphertext goes to a .pending file first and then replaces or becomes the .bin file.
        // A failed write therefore leaves the previous .bin in place.
        lock(gate) { Directory.CreateDirectory(root); string path=Path.Combine(root,key+".bin"),temp=Path.Combine(root,key+".pending"); File.WriteAllBytes(temp,protectedBytes); if(File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path); }
    }
    internal string Load(string actor) {
        // Gives null for a missing file, a file over the Limit plus 64 KiB allowance for the
        // encryption envelope, data that fails to decrypt, or content that fails Validate. Other
        // I/O exceptions propagate.
        string key=Key(actor),path=Path.Combine(root,key+".bin"); lock(gate) { if(!File.Exists(path) || new FileInfo(path).Length>Limit+64L*1024L) return null; try { string json=Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path),Encoding.UTF8.GetBytes(key),DataProtectionScope.CurrentUser)); Validate(json); return json; } catch(CryptographicException) { return null; } catch(ArgumentException) { return null; } catch(InvalidDataException) { return null; } }
    }
    /// <summary>
    /// Also deletes a leftover .pending file from an interrupted Save.
    /// </summary>
    internal void Clear(string actor) { string key=Key(actor); lock(gate) { string path=Path.Combine(root,key+".bin"),temp=Path.Combine(root,key+".pending"); if(File.Exists(path)) File.Delete(path); if(File.Exists(temp)) File.Delete(temp); } }
}

internal sealed class DwpDraftAuthority {
    private string actor=""; private int generation=-1; private DateTime checkedAt=DateTime.MinValue;
    /// <summary>
    /// A view lacking canSubmit or actor leaves any earlier grant untouched. Otherwise the grant is
    /// reset first, and it is renewed only when canSubmit is boolean true and actor.id equals the
    /// current actor.
    /// </summary>
    internal void Observe(string current,int currentGeneration,Dictionary<string,object> view,DateTime now) {
        if(!view.ContainsKey("canSubmit") || !view.ContainsKey("actor")) return; Reset(); Dictionary<string,object> viewActor=DesktopPolicy.Object(view["actor"]);
        if(!(view["canSubmit"] is bool) || !(bool)view["canSubmit"] || DesktopPolicy.String(viewActor,"id")!=current) return; actor=current; generation=currentGeneration; checkedAt=now;
    }
    internal bool CanSave(string current,int currentGeneration) { return actor.Length>0 && actor==current && generation==currentGeneration; }
    /// <summary>
    /// Restore also needs a check made no more than 60 seconds earlier and not in the future. For
    /// example, a check at 10:00:00 allows restore at 10:00:45 but refuses it at 10:01:01 or after
    /// the clock moves back.
    /// </summary>
    internal bool CanRestore(string current,int currentGeneration,DateTime now) { return CanSave(current,currentGeneration) && now>=checkedAt && (now-checkedAt).TotalSeconds <= 60; }
    internal void Reset() { actor=""; generation=-1; checkedAt=DateTime.MinValue; }
}

internal sealed class AccountReaderPlan {
    internal Dictionary<string,object> Candidate;
    internal byte[] RequestBody;
    internal static string Action(JavaScriptSerializer json,byte[] body) {
        // Any failure to parse yields an empty action rather than an exception.
        try { return DesktopPolicy.String(DesktopPolicy.Object(json.DeserializeObject(Encoding.UTF8.GetString(body ?? new byte[0]))),"action"); }
        catch { return ""; }
    }
    internal static AccountReaderPlan Prepare(JavaScriptSerializer json,byte[] cachedContent) {
        Dictionary<string,object> cached=null;
        // A cached snapshot is only a candidate when it has a transactions array and a non-empty
        // sourceModified. Unreadable cache content is ignored.
        if(cachedContent!=null) { try { Dictionary<string,object> c=DesktopPolicy.Object(json.DeserializeObject(Encoding.UTF8.GetString(cachedContent))); if(DesktopPolicy.Get(c,"transactions") is object[] && DesktopPolicy.String(c,"sourceModified").Length>0) cached=c; } catch {}
        }
        // cachedSourceModified is an empty array when there is no candidate, and otherwise a
        // one-element array holding its revision.
        return new AccountReaderPlan{Candidate=cached,RequestBody=Encoding.UTF8.GetBytes(json.Serialize(new{action="fetchDashboard",cachedSourceModified=cached==null?new string[0]:new[]{DesktopPolicy.String(cached,"sourceModified")}}))};
    }
    internal byte[] Merge(JavaScriptSerializer json,byte[] serverResponse) {
        Dictionary<string,object> server=DesktopPolicy.Object(json.DeserializeObject(Encoding.UTF8.GetString(serverResponse)));
        object unchanged=DesktopPolicy.Get(server,"unchanged");
        // Unless the server sets unchanged to true, its response is passed through untouched.
        if(!(unchanged is bool) || !(bool)unchanged) return serverResponse;
        if(Candidate==null || DesktopPolicy.String(Candidate,"sourceModified")!=DesktopPolicy.String(server,"sourceModified")) throw new InvalidDataException("The source revision did not match the protected snapshot.");
        // Server fields overwrite the candidate in place, including unchanged, which is set back
        // to false below. The candidate is mutated, so it reflects the merge after this call.
        foreach(KeyValuePair<string,object> field in server) Candidate[field.Key]=field.Value;
        if(DesktopPolicy.Get(server,"attachmentsUnavailable") is bool && (bool)DesktopPolicy.Get(server,"attachmentsUnavailable")) Candidate.Remove("attachments");
        Candidate["unchanged"]=false; Candidate["desktopSourceRevalidated"]=true; return Encoding.UTF8.GetBytes(json.Serialize(Candidate));
    }
}

/// <summary>
/// Per-pane state: the hosted view, a hidden Loading cover label, loading and filter flags, the
/// navigation counters, and a token source for cancelling reads. It starts at /workspace titled
/// Dashboard.
/// </summary>
internal sealed class LocalPane { internal readonly WebView2 View=new WebView2(); internal readonly Label LoadingCover=new Label{Text="Loading…",TextAlign=ContentAlignment.MiddleCenter,Visible=false}; internal bool Loading,Open,FilterAvailable,FilterExpanded; internal ulong LoadingNavigationId; internal string Path="/workspace",Title="Dashboard"; internal int Navigation; internal CancellationTokenSource Reads=new CancellationTokenSource(); internal Task Preparation; internal readonly Stopwatch Clock=new Stopwatch(); internal object RestoreState; }
