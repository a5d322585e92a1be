/*
 * Runs sign-out scenarios against Backend instances rooted in a fresh temporary folder. Each
 * Backend gets an HttpClient factory whose clients wrap scripted Probe handlers. Check counts
 * passed assertions and throws on the first failure. Run catches that failure, prints a JSON
 * summary and returns 1, or returns 0 after all scenarios pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
static internal class LogoutTests {
 static int assertions, scenarios;
 static void Check(bool value, string name) { if (!value) throw new Exception(name); assertions++; }
 /// <summary>
 /// Records the call count, the last path, the actor header (joined, or empty when absent) and the
 /// Accept header, then answers with Reply. Disposed shows whether its client released it.
 /// </summary>
 sealed class Probe : HttpMessageHandler {
  internal Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> Reply;
  internal int Calls; internal bool Disposed; internal string Path, Actor, Accept;
  protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) {
   Calls++; Path = request.RequestUri.AbsolutePath;
   IEnumerable<string> e; Actor = request.Headers.TryGetValues("X-Orbit-Actor", out e) ? string.Join("", e) : "";
   Accept = request.Headers.Accept.ToString();
   return Reply(request, token);
  }
  protected override void Dispose(bool disposing) { Disposed = true; base.Dispose(disposing); }
 }
 static HttpResponseMessage Ok() { return new HttpResponseMessage(HttpStatusCode.OK){Content = new StringContent("{\"signedOut\":true}", Encoding.UTF8, "application/json")}; }
 /// <summary>
 /// Simulates a new sign-in after logout by rewriting the identity fields and the actor id in both
 /// the profile and preferences bootstrap objects.
 /// </summary>
 static void NextSyntheticActor(Backend b) { b.LoadQa(); b.Actor="synthetic-next-actor"; b.Username="synthetic-next"; b.Authority="synthetic-next-authority"; DesktopPolicy.Object(b.Bootstrap["profile"])["actorId"]=b.Actor; DesktopPolicy.Object(b.Bootstrap["preferences"])["actorId"]=b.Actor; }
 internal static int Run() {
  string root = Path.Combine(Path.GetTempPath(), "PRIRIZO-LOGOUT-FOCUSED-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
  try {
   var delayed = new TaskCompletionSource<HttpResponseMessage>();
   // The first client's reply stays pending until delayed is set. This lets local clearing be
   // checked while the logout request is still in flight. Later clients answer at once.
   var old = new Probe{Reply = (r,c) => delayed.Task}; int factories = 0;
   using (var b = new Backend(Path.Combine(root,"delay"), false, ()=>{factories++;return new HttpClient(factories==1?old:new Probe{Reply=(r,c)=>Task.FromResult(Ok())});})) {
    b.LoadQa(); int generation=b.Generation; string oldActor=b.Actor;
    File.WriteAllText(Path.Combine(root,"delay","old.bin"), "SYNTHETIC ENCRYPTED-CACHE PLACEHOLDER");
    var first = b.BeginLogout();
    Check(!first.IsCompleted, "local clear does not wait for old server");
    Check(!b.SignedIn && b.Actor=="" && b.Authority=="" && b.Username=="" && b.Bootstrap==null, "all local authority cleared immediately");
    Check(b.Generation>generation && !b.IsCurrent(generation), "old generation invalidated");
    Check(Directory.GetFiles(Path.Combine(root,"delay")).Length==0, "old protected cache entries cleared");
    Check(old.Path=="/api/auth/logout" && old.Actor==oldActor, "old session request retains captured actor/client");
    Check(old.Accept.Contains("application/json"), "source-supported JSON acknowledgement requested");
    Check(!old.Disposed, "old cookie client retained through request");
    // A second BeginLogout while the first is pending must return the same task and send no new
    // request. With factories at 2, only one client beyond the old one was created.
    Check(ReferenceEquals(first,b.BeginLogout()) && old.Calls==1 && factories==2, "duplicate pending logout coalesced");
    // The new session is installed before the old reply arrives, so the checks below show that a
    // late acknowledgement leaves it intact.
    NextSyntheticActor(b); int nextGeneration=b.Generation; delayed.SetResult(Ok());
    var acknowledged=first.GetAwaiter().GetResult();
    Check(acknowledged.Confirmed && acknowledged.Attempted, "explicit signedOut response confirms old revocation");
    Check(old.Disposed, "retired client disposed after acknowledgement");
    Check(b.SignedIn && b.Actor=="synthetic-next-actor" && b.Generation==nextGeneration, "old completion cannot clear new actor/session");
   }
   scenarios++;

   var fail = new Probe{Reply=(r,c)=>Task.FromResult(new HttpResponseMessage(HttpStatusCode.InternalServerError){Content=new StringContent("failed")})};
   factories=0;
   // Only the first client gets the failing handler, and later clients answer Ok.
   using (var b=new Backend(Path.Combine(root,"failure"), false, ()=> new HttpClient(factories++==0?fail:new Probe{Reply=(r,c)=>Task.FromResult(Ok())}))) {
    b.LoadQa(); var result=b.BeginLogout().GetAwaiter().GetResult();
    Check(!b.SignedIn && !result.Confirmed && result.Status==500, "server failure stays unconfirmed; local signed-out state retained");
   }
   scenarios++;

   // This handler never replies on its own and ends only when its token is cancelled, so the 40 ms
   // bound decides the result.
   var slow = new Probe{Reply=async (r,c)=>{await Task.Delay(Timeout.Infinite,c);return Ok();}};
   factories=0;
   using (var b=new Backend(Path.Combine(root,"timeout"), false, ()=> new HttpClient(factories++==0?slow:new Probe{Reply=(r,c)=>Task.FromResult(Ok())}))) {
    b.LoadQa(); var result=b.BeginLogout(TimeSpan.FromMilliseconds(40)).GetAwaiter().GetResult();
    Check(!b.SignedIn && !result.Confirmed && result.Detail=="timeout", "bounded remote timeout is not reported as success");
    Check(slow.Disposed, "timed-out old client released");
   }
   scenarios++;

   var profile = new TaskCompletionSource<HttpResponseMessage>();
   // /api/profile waits on its own task source. Logout gets Ok, and any other path gets a body
   // naming the QA actor.
   var reads = new Probe{Reply=(r,c)=>r.RequestUri.AbsolutePath=="/api/profile"?profile.Task:Task.FromResult(r.RequestUri.AbsolutePath=="/api/auth/logout"?Ok():new HttpResponseMessage(HttpStatusCode.OK){Content=new StringContent("{\"actorId\":\"qa-synthetic-actor\"}",Encoding.UTF8,"application/json")})};
   factories=0;
   using (var b=new Backend(Path.Combine(root,"late-read"), false, ()=>new HttpClient(factories++==0?reads:new Probe{Reply=(r,c)=>Task.FromResult(Ok())}))) {
    // The authority refresh starts before logout and stays pending, and its 401 is delivered only
    // after a new actor signs in.
    b.LoadQa(); var active=b.RefreshAuthority(); b.BeginLogout().GetAwaiter().GetResult(); NextSyntheticActor(b); int nextGeneration=b.Generation;
    profile.SetResult(new HttpResponseMessage(HttpStatusCode.Unauthorized){Content=new StringContent("{}")});
    bool rejected=false; try { active.GetAwaiter().GetResult(); } catch { rejected=true; }
    Check(rejected && b.IsCurrent(nextGeneration) && b.Actor=="synthetic-next-actor", "late old 401/bootstrap cannot expire or restore a new session");
   }
   scenarios++;

   bool valid=false;
   // With the validity callback returning false, the first read must throw IOException.
   using (var stream=new ResponseStream(new MemoryStream(new byte[]{1}), null, ()=>valid)) {
    bool rejected=false; try { stream.Read(new byte[1],0,1); } catch(IOException) { rejected=true; }
    Check(rejected, "old response bytes rejected before read");
   }
   valid=true;
   // FlipStream makes the callback false during its own read, so bytes read across sign-out must
   // be rejected.
   using (var stream=new ResponseStream(new FlipStream(()=>valid=false), null, ()=>valid)) {
    bool rejected=false; try { stream.Read(new byte[3],0,3); } catch(IOException) { rejected=true; }
    Check(rejected, "read crossing sign-out rejected before bytes returned");
   }
   scenarios++;

   // The gate admits one prompt until Finish reopens it.
   var gate = new SignOutGate();
   Check(gate.TryBegin(), "first prompt admitted");
   Check(!gate.TryBegin(), "duplicate prompt suppressed");
   gate.Finish(); Check(gate.TryBegin(), "later independent logout may open one prompt"); gate.Finish();
   scenarios++;

   factories=0;
   using (var b=new Backend(Path.Combine(root,"cache-failure"), false, ()=>new HttpClient(new Probe{Reply=(r,c)=>Task.FromResult(Ok())}))) {
    b.LoadQa();
    // The cache folder is replaced by a file of the same name, so the cache clear fails on every
    // platform while sign-out goes on.
    Directory.Delete(Path.Combine(root,"cache-failure")); File.WriteAllText(Path.Combine(root,"cache-failure"), "SYNTHETIC");
    var result=b.BeginLogout().GetAwaiter().GetResult();
    Check(!b.SignedIn && b.CacheClearFailed, "cache IO failure never leaves signed-in identity");
    Check(result.Confirmed, "cache IO failure does not prevent old server revocation");
   }
   scenarios++;
   // Passed can be fixed true here because any failed Check throws before this point.
   Console.WriteLine(new JavaScriptSerializer().Serialize(new{Scenarios=scenarios,Assertions=assertions,Passed=true,Failures=0,Skipped=0,Warnings=0,Retries=0}));
   return 0;
  } catch(Exception exception){ Console.WriteLine(new JavaScriptSerializer().Serialize(new{Scenarios=scenarios,Assertions=assertions,Passed=false,Error=exception.Message})); return 1; }
  finally { foreach(var file in Directory.GetFiles(root,"*",SearchOption.AllDirectories)) File.Delete(file); foreach(var dir in Directory.GetDirectories(root)) Directory.Delete(dir); Directory.Delete(root); }
 }
 /// <summary>
 /// Wraps three bytes and calls flip after the bytes are copied but before Read returns.
 /// </summary>
 sealed class FlipStream : MemoryStream {
  readonly Action flip;
  internal FlipStream(Action action):base(new byte[]{1,2,3}){flip=action;}
  public override int Read(byte[] b,int o,int c){int n=base.Read(b,o,c);flip();return n;}
 }
}
