/*
 * Hosts a WebView2 desktop front end with one shell view for the chrome page, two local panes that
 * show modules singly or side by side, and borderless popups for account, appearance and document
 * pages. Every view's document requests go to the Resource handler, which serves packaged files,
 * answers a few desktop endpoints itself, and forwards API calls through the backend with
 * generation, actor and read-only checks. Pages talk to the form through web messages. The form
 * answers by posting a state message to the shell, which replies with the pane rectangle that
 * LayoutPanes applies. The backend's sign-in generation is read before each await and checked
 * after it, so work begun under one session is dropped once the session ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Re-entry guard for sign-out: TryBegin atomically changes 0 to 1 and returns true only for the
/// caller that made the change, so later callers get false until Finish puts the flag back to 0.
/// </summary>
internal sealed class SignOutGate {
    private int active;
    internal bool TryBegin(){ return Interlocked.CompareExchange(ref active,1,0)==0; }
    internal void Finish(){ Interlocked.Exchange(ref active,0); }
}

/// <summary>
/// Holds one entry per pane index, 0 and 1, plus the home, split and active-pane flags. ViewStates
/// is filled only by CaptureNavigationWithState, and GoBack hands it back to each pane as
/// RestoreState.
/// </summary>
internal sealed class NavigationSnapshot {
    internal string[] Paths=new string[2];
    internal string[] Titles=new string[2];
    internal bool[] Open=new bool[2];internal object[] ViewStates=new object[2];internal bool Home;internal bool Split;internal int Active;
}

/// <summary>
/// Main window. Each handler runs on the UI thread, so the fields below are read and written
/// without locks. Async handlers can interleave at each await, which is why generation and per-pane
/// navigation counters are rechecked after waiting.
/// </summary>
internal sealed class DesktopClient:Form{
 /// <summary>
 /// launchClock starts when the form is built, and shellReadyMs is read from it whenever the shell
 /// finishes a navigation.
 /// </summary>
 private readonly string directory,appData;private readonly WebView2 shell=new WebView2();private readonly LocalPane[] panes=new[]{new LocalPane(),new LocalPane()};private readonly Backend backend;private readonly InstalledAssetCache assets=new InstalledAssetCache();private readonly Stopwatch launchClock=Stopwatch.StartNew();
  /// <summary>
  /// profileClear is created by the first Setup call and then awaited by every later one, so all
  /// views share one clear of the common profile's stored data.
  /// </summary>
  private Task profileClear;private long shellReadyMs;private int initializedViews;private readonly DesktopAppearanceStore appearance;private readonly DwpDraftAuthority dwpDraftAuthority=new DwpDraftAuthority();private Form appearancePopup,accountPopup;private WebView2 accountView;private bool accountOpening;private WebView2 appearanceView;
 private readonly List<Dictionary<string,string>> recent=new List<Dictionary<string,string>>();
  /// <summary>
  /// lastSignOut and lastSignOutGeneration describe the most recent sign-out for the diagnostic
  /// file. history holds snapshots taken before each view change and is capped at 50 by Open.
  /// </summary>
  private readonly List<Form> popups=new List<Form>();private readonly List<CoreWebView2DownloadOperation> downloads=new List<CoreWebView2DownloadOperation>();private readonly SignOutGate signOutGate=new SignOutGate();private Task signOutObservation=Task.FromResult(0);private string lastSignOut="not-requested";private int lastSignOutGeneration=-1;private readonly Stack<NavigationSnapshot> history=new Stack<NavigationSnapshot>();
 private readonly Label startup=new Label();private CoreWebView2Environment environment;
 /// <summary>
 /// The counters and timings list are only reported by Diagnostic. They do not change behaviour.
 /// </summary>
 private readonly bool qa,readOnlyPreview;private bool home=true,split,initialized,loginOpen;private int active,localDocuments,blocked,clientErrors,appearanceChanges;private readonly List<object> timings=new List<object>();
 /// <summary>
 /// paneRegion is the pane area as fractions of the client size, reported by the shell page. It
 /// counts only while paneRegionValid is true and expectedLayoutKey still equals LayoutKey().
 /// routeAliases maps /p/ routes to names from routes.json.
 /// </summary>
 private RectangleF paneRegion=RectangleF.Empty;private bool paneRegionValid;private string expectedLayoutKey="";private readonly string diagnostic,ownerLoginFile;private string error="";private Dictionary<string,string> routeAliases=new Dictionary<string,string>();
 /// <summary>
 /// approvedLoginFile, when given, is read once after startup for an automatic sign-in. readOnly
 /// and qaMode change the data folder and what the API and draft handlers accept.
 /// </summary>
 internal DesktopClient(bool qaMode,string diagnostics,string approvedLoginFile=null,bool readOnly=false){
  directory=AppDomain.CurrentDomain.BaseDirectory;qa=qaMode;readOnlyPreview=readOnly;diagnostic=diagnostics;ownerLoginFile=approvedLoginFile;
  // Each mode gets its own folder under local application data, so caches, profiles, drafts and
  // layouts are not shared between modes. QA takes precedence when both flags are set, giving the
  // -QA suffix.
  appData=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PRIRIZO ORBIT","ResponsiveDesktop"+(qa?"-QA":readOnly?"-ReadOnly":""));
  appearance=new DesktopAppearanceStore(appData);
  // BeginInvoke posts the lock and state refresh onto the form's UI thread, so the handler works
  // wherever Expired is raised. Client size example: a 1366x728 working area gives
  // min(1420,1296)=1296 by min(920,638)=638.
  backend=new Backend(Path.Combine(appData,"ProtectedDataCache"),qa,null);backend.Expired+=()=>BeginInvoke(new Action(()=>{LockPanes();State();}));if(qa)backend.LoadQa();Text="PRIRIZO ORBIT";Font=new Font("Segoe UI",9f);BackColor=Color.FromArgb(244,246,250);StartPosition=FormStartPosition.CenterScreen;AutoScaleMode=AutoScaleMode.Dpi;MinimumSize=new Size(960,680);var wa=Screen.PrimaryScreen.WorkingArea;ClientSize=new Size(Math.Min(1420,wa.Width-70),Math.Min(920,wa.Height-90));var icon=Path.Combine(directory,"PRIRIZO-ORBIT.ico");if(File.Exists(icon))Icon=new Icon(icon);
  // The pane views start hidden and become visible only through LayoutPanes. Focusing a pane makes
  // it the active one. The startup label covers everything until the shell's first navigation
  // completes. Shown awaits Initialize before any sign-in attempt.
  shell.Dock=DockStyle.Fill;Controls.Add(shell);for(int i=0;i<2;i++){var index=i;panes[i].View.Visible=false;panes[i].View.Enter+=(s,e)=>{if(active!=index){active=index;State();}};Controls.Add(panes[i].View);Controls.Add(panes[i].LoadingCover);}startup.Dock=DockStyle.Fill;startup.TextAlign=ContentAlignment.MiddleCenter;startup.Font=new Font("Segoe UI",13f);startup.Text="PRIRIZO ORBIT\r\nOpening installed screen components…";Controls.Add(startup);startup.BringToFront();Shown+=async(s,e)=>{await Initialize();
  // The file-based sign-in runs only when initialization succeeded and the client is not in QA
  // mode, because it needs the shell and a live backend.
  if(initialized&&!qa&&!string.IsNullOrEmpty(ownerLoginFile))await OwnerFileLogin();
  };Resize+=(s,e)=>{if(initialized)State();};FormClosed+=(s,e)=>{foreach(var pop in popups.ToArray())if(!pop.IsDisposed)pop.Close();Diagnostic();backend.Dispose();foreach(var pane in panes)pane.View.Dispose();shell.Dispose();};
 }
 /// <summary>
 /// Builds the route alias table, creates the shared WebView2 environment and loads the shell page.
 /// Any failure replaces the startup text with the exception message and leaves initialized false,
 /// so Resize and LayoutPanes do nothing.
 /// </summary>
 private async Task Initialize(){
  try{
  foreach(KeyValuePair<string,object> m in DesktopPolicy.Object(backend.Json.DeserializeObject(File.ReadAllText(Path.Combine(directory,"web","routes.json"))))){
    // routes.json maps a name to an identifier, and the table is keyed the other way round. For
    // example, {"/fuel":"ab12"} yields routeAliases["/p/ab12"]="/fuel", which Canonical uses to
    // turn /p/ab12 back into /fuel.
    routeAliases["/p/"+Convert.ToString(m.Value)]=m.Key;}
  // Every view is created from this single environment and its RenderRuntime data folder. Single
  // sign-on with the OS account is turned off, so no Windows identity is passed to pages.
  var userDataFolder=Path.Combine(appData,"RenderRuntime");environment=await CoreWebView2Environment.CreateAsync(null,userDataFolder,new CoreWebView2EnvironmentOptions{AllowSingleSignOnUsingOSPrimaryAccount=false});
  // initialized is set before Navigate, so State and LayoutPanes already work when the shell's
  // first messages arrive.
  await Setup(shell,true);initialized=true;shell.CoreWebView2.Navigate("https://app.pririzo-orbit.local/responsive.html");
  }catch(Exception e){startup.Text="The desktop app could not open.\r\n"+e.Message;}
 }
 /// <summary>
 /// Prepares any view: chrome is true only for the shell. The background colour is set before the
 /// core exists so the empty view matches the current appearance.
 /// </summary>
 private async Task Setup(WebView2 view,bool chrome){view.DefaultBackgroundColor=DesktopAppearanceColors.For(appearance.Current).Surface;
  // Host objects, dev tools, autofill, password saving and the status bar are turned off for every
  // view. Each Setup waits for the shared profile clear before adding handlers, so no page can
  // load until it has finished.
  await view.EnsureCoreWebView2Async(environment);initializedViews++;var c=view.CoreWebView2;c.Settings.AreHostObjectsAllowed=false;c.Settings.IsWebMessageEnabled=true;c.Settings.AreDevToolsEnabled=false;c.Settings.IsPasswordAutosaveEnabled=false;c.Settings.IsGeneralAutofillEnabled=false;c.Settings.IsStatusBarEnabled=false;if(profileClear==null)profileClear=c.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.IndexedDb|CoreWebView2BrowsingDataKinds.LocalStorage|CoreWebView2BrowsingDataKinds.Cookies|CoreWebView2BrowsingDataKinds.DiskCache|CoreWebView2BrowsingDataKinds.ServiceWorkers);await profileClear;
  // The filter catches every URL requested by a document, so all loads and fetches from these
  // views pass through Resource, including non-local ones, which Resource blocks or lets through.
  c.AddWebResourceRequestedFilter("*",CoreWebView2WebResourceContext.All,CoreWebView2WebResourceRequestSourceKinds.Document);
  c.WebResourceRequested+=Resource;
  // Shell may only show responsive.html; panes and popups may show blank.html, or safe paths and
  // local blob documents once signed in. All other navigations are cancelled.
  c.NavigationStarting+=(s,e)=>{if(e.Uri=="about:blank"||(!chrome&&backend.SignedIn&&e.Uri.StartsWith("blob:"+DesktopPolicy.Local+"/")))return;if(!DesktopPolicy.LocalUrl(e.Uri)){e.Cancel=true;blocked++;return;}var u=new Uri(e.Uri);if(u.AbsolutePath=="/responsive.html"&&chrome)return;if(!chrome&&(u.AbsolutePath=="/blank.html"||(backend.SignedIn&&DesktopPolicy.SafePath(u.PathAndQuery))))return;e.Cancel=true;};
  // Added after the policy handler, so it sees e.Cancel already set and ignores blocked
  // navigations. For an allowed pane navigation it shows the loading cover, resets filter state
  // and cancels the old CancellationTokenSource, so API reads from the previous page stop.
  if(!chrome)c.NavigationStarting+=(s,e)=>{if(e.Cancel)return;var pane=panes.FirstOrDefault(p=>p.View==view);if(pane!=null){pane.LoadingNavigationId=e.NavigationId;pane.Loading=true;LayoutPanes();pane.FilterAvailable=false;pane.FilterExpanded=false;State();pane.Reads.Cancel();pane.Reads.Dispose();pane.Reads=new CancellationTokenSource();}};
  // Frames may load only local, about: or blob: URLs. New windows are always handled here, and
  // nothing opens while signed out. Blob and about:blank windows get their own popup view. The
  // generation check after Setup drops the popup if the session changed meanwhile.
  c.FrameNavigationStarting+=(s,e)=>{if(!DesktopPolicy.LocalUrl(e.Uri)&&!e.Uri.StartsWith("about:")&&!e.Uri.StartsWith("blob:")){e.Cancel=true;blocked++;}};c.NewWindowRequested+=async(s,e)=>{var deferral=e.GetDeferral();e.Handled=true;try{if(!backend.SignedIn)return;var generation=backend.Generation;if(e.Uri.StartsWith("blob:")||e.Uri=="about:blank"){var popup=new Form{Text="PRIRIZO ORBIT · Document",Size=new Size(1100,800),StartPosition=FormStartPosition.CenterParent};var documentView=new WebView2{Dock=DockStyle.Fill};popup.Controls.Add(documentView);await Setup(documentView,false);if(!backend.IsCurrent(generation)){documentView.Dispose();popup.Dispose();return;}popups.Add(popup);popup.FormClosed+=(x,y)=>{documentView.Dispose();popups.Remove(popup);};e.NewWindow=documentView.CoreWebView2;popup.Show(this);return;}
   // Other site or local URLs open in the active pane through Navigate instead of a new window.
   // Anything else opens externally only when the user started it, and External still asks first.
   if(DesktopPolicy.SiteUrl(e.Uri)||DesktopPolicy.LocalUrl(e.Uri)){await Navigate(e.Uri);return;}if(e.IsUserInitiated)External(e.Uri);}finally{deferral.Complete();}};
  // Grants are never saved in the profile. Requests are denied in QA, while signed out, when not
  // user-initiated, or from non-local pages. Only camera, microphone, geolocation and clipboard
  // read reach a Yes/No prompt, and No is the default button.
  c.PermissionRequested+=(s,e)=>{e.SavesInProfile=false;if(qa||!backend.SignedIn||!e.IsUserInitiated||!DesktopPolicy.LocalUrl(e.Uri)){e.State=CoreWebView2PermissionState.Deny;return;}var safe=e.PermissionKind==CoreWebView2PermissionKind.Camera||e.PermissionKind==CoreWebView2PermissionKind.Microphone||e.PermissionKind==CoreWebView2PermissionKind.Geolocation||e.PermissionKind==CoreWebView2PermissionKind.ClipboardRead;if(!safe){e.State=CoreWebView2PermissionState.Deny;return;}e.State=MessageBox.Show(this,"Allow "+e.PermissionKind+" for this SSR desktop session?\r\nOnly use this when you requested the related feature.","PRIRIZO ORBIT permission",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)==DialogResult.Yes?CoreWebView2PermissionState.Allow:CoreWebView2PermissionState.Deny;};
  // Downloads are cancelled while signed out. Each running download is tracked until it leaves
  // InProgress so LockPanes can cancel it. The saved file keeps only the suggested file name,
  // placed in the user's Personal folder.
  c.DownloadStarting+=(s,e)=>{if(!backend.SignedIn){e.Cancel=true;return;}var operation=e.DownloadOperation;downloads.Add(operation);operation.StateChanged+=(x,y)=>{if(operation.State!=CoreWebView2DownloadState.InProgress)downloads.Remove(operation);};e.Handled=false;e.ResultFilePath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),Path.GetFileName(e.ResultFilePath));};
  c.WebMessageReceived+=async(s,e)=>{
   // Messages whose source is not the local host are ignored before any parsing.
   if(!DesktopPolicy.LocalUrl(e.Source))return;
   try{
    var m=DesktopPolicy.Object(backend.Json.DeserializeObject(e.WebMessageAsJson));var action=DesktopPolicy.String(m,"action");
    // Every message except the shell's "ready" must carry the current generation as an invariant
    // string. With generation 3, "3" passes and "2" is dropped, so a page still running from an
    // earlier sign-in cannot act.
    if(!(chrome&&action=="ready")&&DesktopPolicy.String(m,"generation")!=backend.Generation.ToString(CultureInfo.InvariantCulture))return;
    // Popup pages are recognised by both their view and their path, and their actions are kept
    // apart from pane handling.
    if(accountView==view&&new Uri(e.Source).AbsolutePath=="/account-panel.html"){await AccountPanelAction(action,m);return;}
    if(appearanceView==view&&new Uri(e.Source).AbsolutePath=="/appearance-menu.html"){if(action=="appearanceSet")SetAppearance(m);else if(action=="appearanceClose"&&appearancePopup!=null)appearancePopup.Close();else if(action=="appearanceReady")BroadcastAppearance();return;}
    // Shell messages are dispatched before the signed-in check below, so sign-in, appearance and
    // home work while signed out. Pane messages after this point need a signed-in session.
    if(chrome){await ShellMessage(action,m);return;}
    if(!backend.SignedIn)return;
    if(action=="appearanceClose"){if(appearancePopup!=null)appearancePopup.Close();return;}
    var pane=panes.FirstOrDefault(p=>p.View==view);
    // The cover is lifted only when the reporting page matches the pane's own path, directly or
    // through ReadyPathMatches. A late message from a page the pane has left does not hide the
    // cover of its new load.
    if(pane!=null&&(action=="moduleLayoutReady"||action=="moduleReady"||action=="moduleFailure")&&ReadyPathMatches(new Uri("https://app.pririzo-orbit.local"+pane.Path).PathAndQuery,new Uri(e.Source).PathAndQuery)){pane.Loading=false;LayoutPanes();}
    // Filter state counts only when the message comes from the document the view currently shows.
    // Expanded can be true only if the filter is also visible, and non-boolean values read as
    // false.
    if(action=="filterState"&&pane!=null&&new Uri(view.CoreWebView2.Source).PathAndQuery==new Uri(e.Source).PathAndQuery){pane.FilterAvailable=DesktopPolicy.Get(m,"visible") is bool&&(bool)m["visible"];pane.FilterExpanded=pane.FilterAvailable&&DesktopPolicy.Get(m,"expanded") is bool&&(bool)m["expanded"];State();return;}
    if(action=="navigate"){await Navigate(DesktopPolicy.String(m,"path"));return;}
    if(action=="logout"){await SignOut();return;}
    // Each remaining action has its own branch. Timing actions are recorded against the pane's
    // current navigation number and clock.
    if(action=="sessionExpired")backend.Expire();
    else if(action=="external")External(DesktopPolicy.String(m,"url"));
    else if(action=="modulePainted"||action=="firstDataResponse"||action=="dataReady")RecordTiming(pane,action);
    else if(action=="moduleReady"){if(pane!=null&&pane.Title=="Module")pane.Title=DesktopPolicy.String(m,"title");RecordTiming(pane,action);if(pane!=null&&pane.RestoreState!=null){var restore=pane.RestoreState;pane.RestoreState=null;view.CoreWebView2.PostWebMessageAsJson(backend.Json.Serialize(new{type="desktopAction",action="restoreView",state=restore}));}State();}
    else if(action=="clientError"||action=="moduleFailure"){clientErrors++;RecordTiming(pane,action);Diagnostic();}
   }catch{error="The local module could not complete the request.";State();}
  };
  c.NavigationCompleted+=(s,e)=>{
   // A failed navigation clears the cover only when it is the navigation the pane last started, so
   // an old failure cannot reveal a newer page mid-load.
   if(!e.IsSuccess){var pane=panes.FirstOrDefault(p=>p.View==view);if(pane!=null&&pane.LoadingNavigationId==e.NavigationId){pane.Loading=false;LayoutPanes();}}
   // Each completed shell navigation hides the startup label, records shellReadyMs and pushes
   // fresh state.
   if(chrome){shellReadyMs=launchClock.ElapsedMilliseconds;startup.Visible=false;State();}
   Diagnostic();
  };
 }
 /// <summary>
 /// Dispatches chrome actions from the shell page. Unknown actions are ignored.
 /// </summary>
 private async Task ShellMessage(string action,Dictionary<string,object> m){
  if(action=="appearanceClose"){if(appearancePopup!=null)appearancePopup.Close();return;}
  if(action=="appearanceSet"){SetAppearance(m);return;}
  if(action=="appearanceMenu"){await ShowAppearanceMenu(m);return;}
  if(action=="accountMenu"){await ShowAccountPanel(m);return;}
  if(action=="ready"){State();return;}
  if(action=="login"){await Login();return;}
  if(action=="logout"){await SignOut();return;}
  if(action=="back"){await GoBack();return;}
  // The filter command is forwarded only to the active open pane whose page reported a visible
  // filter.
  if(action=="filter"){if(backend.SignedIn&&!home&&panes[active].Open&&panes[active].FilterAvailable)panes[active].View.CoreWebView2.PostWebMessageAsJson("{\"type\":\"desktopAction\",\"action\":\"filter\"}");return;}
  // The shell reports the pane area as fractions of the client size. It counts only when sent for
  // the current layout key, with all values inside 0..1 and a small tolerance for rounding: x=0.2
  // with width 0.8015 sums to 1.0015 and is accepted. Missing or non-numeric fields throw and are
  // ignored.
  if(action=="layout"){var key=DesktopPolicy.String(m,"layoutKey");if(expectedLayoutKey.Length>0&&key==expectedLayoutKey){try{float x=Convert.ToSingle(m["x"]),y=Convert.ToSingle(m["y"]),w=Convert.ToSingle(m["width"]),h=Convert.ToSingle(m["height"]);if(x>=0f&&y>=0f&&w>0f&&h>0f&&x+w<=1.002&&y+h<=1.002){paneRegion=new RectangleF(x,y,w,h);paneRegionValid=true;LayoutPanes();}}catch{}}return;}
    // Going home clears back history, so Back cannot return to views opened before it.
    if(action=="home"){home=true;history.Clear();LayoutPanes();State();return;}
  // Split toggles. Turning it on from home opens the dashboard in both panes. Turning it on while
  // pane 1 is closed copies pane 0's path into pane 1. Turning it off keeps both panes' paths.
  if(action=="split"){var wasHome=home;split=!split;if(split&&wasHome&&backend.SignedIn){await Open("/workspace","Dashboard",0);await Open("/workspace","Dashboard",1);}else if(split&&!home&&!panes[1].Open&&backend.SignedIn)await Open(panes[0].Path,panes[0].Title,1);LayoutPanes();State();return;}
  // Picking a pane only sets the active index and returns to home, so the next open goes into that
  // pane.
  if(action=="choosePane"){active=DesktopPolicy.String(m,"index")=="1"?1:0;home=true;State();return;}
  // Opens a fixed remote page in the default browser through the shell, and is refused in QA mode.
  if(action=="web"){if(qa){error="Web Preview is disabled in offline QA.";State();return;}Process.Start(new ProcessStartInfo("https://portal.example/workspace"){UseShellExecute=true});return;}
  if(action=="open"){await Open(DesktopPolicy.String(m,"path"),DesktopPolicy.String(m,"label"),active);return;}
  // Refresh checks access with the backend before telling the active pane to reload its data. If
  // the check throws, the panes are locked and the message is shown.
  if(action=="refresh"){if(!backend.SignedIn){await Login();return;}try{await backend.RefreshAuthority();error="";if(!home&&panes[active].Open)panes[active].View.CoreWebView2.PostWebMessageAsJson("{\"type\":\"desktopAction\",\"action\":\"refresh\"}");}catch(Exception refreshError){error=refreshError.Message;LockPanes();}State();return;}
  // Only the local protected cache is cleared. The message tells the user that server data is
  // unchanged.
  if(action=="clearCache"){backend.Cache.Clear();error="Local data cache cleared. Server records are unchanged.";State();}
 }
 /// <summary>
 /// Collects the canonical form of each menu href in the bootstrap preferences. AccountPanelAction
 /// uses the set to check that a requested account page is still granted.
 /// </summary>
 private HashSet<string> AccountRoutes(){
  var routes=new HashSet<string>(StringComparer.Ordinal);
  var preferences=DesktopPolicy.Object(DesktopPolicy.Get(backend.Bootstrap,"preferences"));
  var menus=DesktopPolicy.Get(preferences,"menus") as System.Collections.IEnumerable;
  if(menus!=null)foreach(var raw in menus){var href=DesktopPolicy.String(DesktopPolicy.Object(raw),"href");if(!string.IsNullOrEmpty(href))routes.Add(Canonical(href));}
  return routes;
 }
 /// <summary>
 /// Toggles the account popup. accountOpening blocks a second request while the awaits below are
 /// still running, and a second click while the popup is open closes it.
 /// </summary>
 private async Task ShowAccountPanel(Dictionary<string,object> message){
  if(!backend.SignedIn||accountOpening)return;
  if(accountPopup!=null){accountPopup.Close();return;}
  float right,bottom;
  try{right=Convert.ToSingle(message["anchorRight"]);bottom=Convert.ToSingle(message["anchorBottom"]);}
  catch{return;}
  // Negated comparisons also reject NaN, because every comparison with NaN is false, so only
  // anchors inside 0..1 continue.
  if(!(right>=0f)||!(right<=1f)||!(bottom>=0f)||!(bottom<=1f))return;
  accountOpening=true;
  var generation=backend.Generation;
  Form popup=null;
  try{
    // Access and identity are refreshed before the panel is shown. If the generation moved during
    // either call, nothing opens.
    await backend.RefreshAuthority();
    await backend.RefreshAccountIdentity();
    if(!backend.IsCurrent(generation))return;
    State();
    // The size is scaled by hand because AutoScaleMode is None. At 144 DPI the scale is 1.5 and
    // the client area is 495 by 555 pixels.
    float scale;using(var graphics=CreateGraphics())scale=graphics.DpiX/96f;
    popup=new Form{Text="PRIRIZO ORBIT · My account",FormBorderStyle=FormBorderStyle.None,ShowInTaskbar=false,StartPosition=FormStartPosition.Manual,AutoScaleMode=AutoScaleMode.None,ClientSize=new Size((int)(330f*scale),(int)(370f*scale)),BackColor=Color.FromArgb(34,49,60)};
    // The anchor is given as fractions of the shell. The popup's right edge lines up with it, 6
    // pixels below, clamped to the working area. Anchor x 1500 with width 495 gives left 1005 on a
    // 1920-wide screen.
    var anchor=shell.PointToScreen(new Point((int)(shell.Width*right),(int)(shell.Height*bottom)));
    var workingArea=Screen.FromControl(this).WorkingArea;
    popup.Location=new Point(Math.Max(workingArea.Left,Math.Min(anchor.X-popup.Width,workingArea.Right-popup.Width)),Math.Max(workingArea.Top,Math.Min(anchor.Y+6,workingArea.Bottom-popup.Height)));
    var view=new WebView2{Dock=DockStyle.Fill};
    popup.Controls.Add(view);
    accountPopup=popup;accountView=view;popups.Add(popup);
    popup.FormClosed+=(s,e)=>{view.Dispose();popups.Remove(popup);if(accountPopup==popup){accountPopup=null;accountView=null;}};
    // The panel closes as soon as it loses activation. FormClosed then disposes the view and
    // clears the fields that pointed to it.
    popup.Deactivate+=(s,e)=>{if(!popup.IsDisposed)popup.Close();};
    await Setup(view,false);
    // The popup can close, or the session can change, while Setup is awaited. Either case closes
    // it without navigating.
    if(popup.IsDisposed||!backend.IsCurrent(generation)){if(!popup.IsDisposed)popup.Close();return;}
    view.CoreWebView2.Navigate("https://app.pririzo-orbit.local/account-panel.html");popup.Show(this);
  }catch{
    if(popup!=null&&!popup.IsDisposed)popup.Close();
    error="Your account panel could not load. Refresh and try again.";State();
  }finally{accountOpening=false;}
 }
 /// <summary>
 /// Handles account panel actions. Close works signed out, while logout and navigation need a
 /// session. Navigation accepts only three fixed paths, and each must still appear in the refreshed
 /// menu set before Open runs.
 /// </summary>
 private async Task AccountPanelAction(string action,Dictionary<string,object> message){
  if(action=="accountClose"){if(accountPopup!=null)accountPopup.Close();return;}
  if(!backend.SignedIn)return;
  if(action=="accountLogout"){if(accountPopup!=null)accountPopup.Close();await SignOut();return;}
  if(action!="accountNavigate")return;
  var path=DesktopPolicy.String(message,"path");
  if(path!="/access"&&path!="/id-card"&&path!="/preferences")return;
  var generation=backend.Generation;
  await backend.RefreshNavigationAuthority();
  if(!backend.IsCurrent(generation))return;
  var routes=AccountRoutes();
  // A path no longer granted closes the panel and refreshes state without navigating.
  if(!routes.Contains(path)){if(accountPopup!=null)accountPopup.Close();State();return;}
  if(accountPopup!=null)accountPopup.Close();
  await Open(path,path=="/access"?"My profile":path=="/id-card"?"ID card":"Settings",active);
 }
 /// <summary>
 /// The gate makes a second sign-out request return at once while one is running. Panes lock before
 /// logout begins so no protected view stays visible. The server outcome is observed in the
 /// background while the login dialog opens.
 /// </summary>
 private async Task SignOut(){
  if(!backend.SignedIn||!signOutGate.TryBegin())return;
  try{
  LockPanes();
  var operation=backend.BeginLogout();
  var generation=backend.Generation;
  // lastSignOutGeneration ties the pending status to this sign-out, so ObserveSignOut for an older
  // one cannot overwrite a newer status.
  error="";lastSignOut="pending-server-revocation";lastSignOutGeneration=generation;State();
  signOutObservation=ObserveSignOut(operation,generation);
  await Login();
  }
  finally{signOutGate.Finish();}
 }
 /// <summary>
 /// Waits for the logout result. An error is shown only if the client is still signed out under the
 /// same generation. A cache-clear failure replaces the revocation message because it is set
 /// second.
 /// </summary>
 private async Task ObserveSignOut(Task<LogoutOutcome> operation,int generation){
  var outcome=await operation;if(lastSignOutGeneration==generation)lastSignOut=outcome.Detail;if(IsDisposed)return;
  if(!backend.SignedIn&&backend.Generation==generation){if(outcome.Attempted&&!outcome.Confirmed)error="This device is signed out. Server session revocation could not be confirmed ("+outcome.Detail+").";if(backend.CacheClearFailed)error="This device is signed out. Some protected cache files could not be cleared.";State();}
  Diagnostic();
 }
 /// <summary>
 /// loginOpen stops a second dialog. A failed login clears the identity, and the dialog's password
 /// is cleared in every case. State is always posted at the end.
 /// </summary>
 private async Task Login(){
  if(loginOpen)return;loginOpen=true;
  try{using(var dialog=new LoginDialog(appearance.Current)){if(dialog.ShowDialog(this)!=DialogResult.OK)return;
   startup.Text="Verifying your SSR session and access…";startup.Visible=true;startup.BringToFront();
   try{await backend.Login(dialog.Username,dialog.Password);error="";}
    catch(Exception e){error=e.Message;backend.ClearIdentity();}
    finally{dialog.ClearPassword();startup.Visible=false;}
   }}
   finally{loginOpen=false;State();}
 }
 /// <summary>
 /// Reads the user name from the first line and the password from the second. The name is trimmed,
 /// the password is used as read, and a blank name or empty password fails before any network call.
 /// </summary>
 private async Task OwnerFileLogin(){
  string user=null,password=null;
  try{
   using(var input=File.OpenText(ownerLoginFile)){user=input.ReadLine();password=input.ReadLine();}
   if(string.IsNullOrWhiteSpace(user)||string.IsNullOrEmpty(password))throw new InvalidDataException("The selected credential pair is incomplete.");
   startup.Text="Checking your SSR account…";startup.Visible=true;startup.BringToFront();
   await backend.Login(user.Trim(),password);
   error="";
  }catch(Exception e){error=e.Message;backend.ClearIdentity();}
  finally{user=null;password=null;startup.Visible=false;State();}
 }
 private string Canonical(string input){
  // Absolute URLs are reduced to path, query and fragment only for the site or local host; others
  // return null. Input that starts with '/' is a path: Mono on Unix would read it as a file URL.
  Uri uri;if(!input.StartsWith("/")&&Uri.TryCreate(input,UriKind.Absolute,out uri)){if(!DesktopPolicy.SiteUrl(input)&&!DesktopPolicy.LocalUrl(input))return null;input=uri.PathAndQuery+uri.Fragment;}
  // Anything SafePath rejects yields null, and callers then do nothing.
  if(!DesktopPolicy.SafePath(input))return null;
  // Separates the route from its query or fragment: "/fuel?x=1#a" gives route "/fuel" and suffix
  // "?x=1#a". The suffix is added back unchanged after the route is rewritten.
  var cut=input.IndexOfAny(new[]{'?','#'});var route=cut<0?input:input.Substring(0,cut);var suffix=cut<0?"":input.Substring(cut);
  // Routes under this one fixed /p/ segment move under /dashboard-box/ with the remainder kept, so
  // they skip the alias table.
  if(route.StartsWith("/p/01ea8f6b/"))route="/dashboard-box/"+route.Substring("/p/01ea8f6b/".Length);
  // With the alias example above, "/p/ab12?x=1" returns "/fuel?x=1". A route without an alias is
  // returned as it stands.
  string alias;return (routeAliases.TryGetValue(route,out alias)?alias:route)+suffix;
 }
 /// <summary>
 /// Any /login target becomes a sign-out. Other targets open in the active pane, titled Dashboard
 /// only for exactly /workspace.
 /// </summary>
 private async Task Navigate(string path){
  var canonical=Canonical(path);if(canonical==null)return;
  if(canonical.StartsWith("/login")){await SignOut();return;}
  await Open(canonical,canonical.Split('?','#')[0]=="/workspace"?"Dashboard":"Module",active);
 }
 /// <summary>
 /// Records paths, titles and flags without view state, so it returns at once.
 /// CaptureNavigationWithState adds view state on top.
 /// </summary>
 private NavigationSnapshot CaptureNavigation(){
  var snapshot=new NavigationSnapshot{Home=home,Split=split,Active=active};
  for(int i=0;i<panes.Length;i++){snapshot.Paths[i]=panes[i].Path;snapshot.Titles[i]=panes[i].Title;snapshot.Open[i]=panes[i].Open;}
  return snapshot;
 }
 /// <summary>
 /// Restores the previous snapshot. With no history it only returns home. Every pane's navigation
 /// counter is bumped first, so an Open still awaiting for either pane abandons its result.
 /// </summary>
 private async Task GoBack(){
  if(!backend.SignedIn)return;
  var generation=backend.Generation;
  if(history.Count==0){home=true;LayoutPanes();State();return;}
  var snapshot=history.Pop();home=snapshot.Home;split=snapshot.Split;active=snapshot.Active;
  foreach(var item in panes){item.Navigation++;item.Clock.Restart();}
  for(int i=0;i<panes.Length;i++){
   var pane=panes[i];var navigation=pane.Navigation;
   pane.Path=snapshot.Paths[i];pane.Title=snapshot.Titles[i];pane.Open=snapshot.Open[i];pane.RestoreState=snapshot.ViewStates[i];
   // A fragment-only change stays in the same document and sends no ready message, so the cover is
   // shown only for real loads. The loop stops if the session or this pane's navigation changed
   // while the view was prepared.
   if(pane.Open){await EnsurePane(pane);pane.Loading=!IsFragmentNavigation(pane.View.CoreWebView2.Source,"https://app.pririzo-orbit.local"+pane.Path);if(!backend.IsCurrent(generation)||navigation!=pane.Navigation)return;pane.View.CoreWebView2.Navigate("https://app.pririzo-orbit.local"+pane.Path);}
   else if(pane.View.CoreWebView2!=null)pane.View.CoreWebView2.Navigate("https://app.pririzo-orbit.local/blank.html");
  }
  LayoutPanes();State();
 }
 /// <summary>
 /// Setup runs once per pane. Later callers await the same task, even one that has already
 /// completed or failed.
 /// </summary>
 private Task EnsurePane(LocalPane pane){
  if(pane.Preparation==null)pane.Preparation=Setup(pane.View,false);
  return pane.Preparation;
 }
 /// <summary>
 /// Asks each open pane's page for its view state and waits at most 180 ms. Results over 16384
 /// characters, results from slow or failing pages, and results after a session change are left
 /// out, so navigation never waits long.
 /// </summary>
 private async Task<NavigationSnapshot> CaptureNavigationWithState(){
  var snapshot=CaptureNavigation();var generation=backend.Generation;
  for(int i=0;i<panes.Length;i++){
   var pane=panes[i];if(!pane.Open||pane.View.CoreWebView2==null)continue;
   try{
    var script=pane.View.CoreWebView2.ExecuteScriptAsync("window.Desktop && Desktop.captureViewState ? Desktop.captureViewState() : null");
    if(await Task.WhenAny(script,Task.Delay(180))!=script)continue;
    var json=await script;if(json.Length<=16384&&backend.IsCurrent(generation))snapshot.ViewStates[i]=backend.Json.DeserializeObject(json);
   }catch{}
  }
  return snapshot;
 }
 /// <summary>
 /// Accepts a fuel page that added the default tab itself: expected "/fuel?id=7" matches
 /// "/fuel?id=7&amp;tab=overview". An expected query that already names a tab needs an exact match.
 /// </summary>
 internal static bool ReadyPathMatches(string expected,string actual){
  if(expected==actual)return true;
  if(!expected.StartsWith("/fuel?",StringComparison.Ordinal)||expected.Contains("tab="))return false;
  return actual==expected+"&tab=overview";
 }
 internal static bool IsFragmentNavigation(string current,string target){
  Uri a,b;return Uri.TryCreate(current,UriKind.Absolute,out a)&&Uri.TryCreate(target,UriKind.Absolute,out b)&&a.GetLeftPart(UriPartial.Query)==b.GetLeftPart(UriPartial.Query)&&a.Fragment!=b.Fragment;
 }
 /// <summary>
 /// Opens a path in one pane. It signs in first when needed, canonicalises the path, records
 /// history when the view changes, prepares the pane, navigates, and then checks access. Each await
 /// is followed by generation and per-pane navigation checks, so a newer Open or a sign-out wins.
 /// </summary>
 private async Task Open(string path,string title,int index){
  if(!backend.SignedIn){await Login();if(!backend.SignedIn)return;}
  var canonical=Canonical(path);if(canonical==null)return;
  var pane=panes[index];pane.Clock.Restart();var navigation=++pane.Navigation;var generation=backend.Generation;
  // Paths under these prefixes wait for a navigation access check, and Open reports its failure
  // after navigating. For other paths the backend's NavigationValidation becomes a completed task,
  // so Resource and Api do not wait.
  var privileged=canonical.StartsWith("/admin/")||canonical.StartsWith("/safasohaspapa")||canonical.StartsWith("/passwords");
  Task validation=privileged?backend.RefreshNavigationAuthority():Task.FromResult(0);
  if(!privileged)backend.NavigationValidation=validation;
  // History is recorded only when what is shown changes. Reopening the active pane's current path
  // from a non-home view adds nothing.
  if(home||active!=index||!pane.Open||pane.Path!=canonical){
   var snapshot=await CaptureNavigationWithState();
   if(!backend.IsCurrent(generation)||navigation!=pane.Navigation)return;
   // A Stack enumerates newest first, so Take(49) keeps the newest 49. Reverse pushes them back
   // oldest first to restore order, and the push below makes 50.
   if(history.Count>=50){var kept=history.Take(49).Reverse().ToArray();history.Clear();foreach(var item in kept)history.Push(item);}
   history.Push(snapshot);
  }
  await EnsurePane(pane);
  if(!backend.IsCurrent(generation)||navigation!=pane.Navigation)return;
  // The cover is shown unless the move is fragment-only within the current document.
  pane.Loading=!IsFragmentNavigation(pane.View.CoreWebView2.Source,"https://app.pririzo-orbit.local"+canonical);
  pane.RestoreState=null;pane.Path=canonical;pane.Title=title;pane.Open=true;home=false;active=index;error="";LayoutPanes();State();
  pane.View.CoreWebView2.Navigate("https://app.pririzo-orbit.local"+canonical);
  // Recent items are unique by href, newest first, and limited to 6 entries.
  recent.RemoveAll(m=>m["href"]==canonical);recent.Insert(0,new Dictionary<string,string>{{"href",canonical},{"label",title}});if(recent.Count>6)recent.RemoveAt(6);
  State();
  // A failed access check locks every pane and shows the error, unless the session already
  // changed, in which case it is dropped.
  try{await validation;if(navigation==pane.Navigation&&backend.IsCurrent(generation)){RecordTiming(pane,privileged?"adminMenuChecked":"localNavigationReady");State();}}
  catch(Exception e){if(!backend.IsCurrent(generation))return;error=e.Message;LockPanes();State();}
 }
 /// <summary>
 /// Gives the current palette and mode with the generation. Pages also receive it in the bootstrap
 /// and in a script injected into each HTML file.
 /// </summary>
 private object AppearancePayload(){
  return new{palette=appearance.Current.palette,mode=appearance.Current.mode,generation=backend.Generation,popupOpen=appearancePopup!=null};
 }
 /// <summary>
 /// Sends the appearance to the shell, both panes and any open popups. Disposed views and views
 /// without a core are skipped, and Distinct prevents duplicates.
 /// </summary>
 private void BroadcastAppearance(){
  LayoutPanes();
  var message=backend.Json.Serialize(new{type="appearance",appearance=AppearancePayload()});
  foreach(var view in new[]{shell,panes[0].View,panes[1].View,appearanceView,accountView}.Where(v=>v!=null&&!v.IsDisposed).Distinct())
   if(view.CoreWebView2!=null)view.CoreWebView2.PostWebMessageAsJson(message);
 }
 /// <summary>
 /// Invalid palette or mode pairs are ignored. A save that fails on disk or permissions shows a
 /// message and leaves the current appearance as it was.
 /// </summary>
 private void SetAppearance(Dictionary<string,object> message){
  var palette=DesktopPolicy.String(message,"palette");var mode=DesktopPolicy.String(message,"mode");
  if(!DesktopAppearanceSettings.Valid(palette,mode))return;
  try{appearance.Save(palette,mode);appearanceChanges++;BroadcastAppearance();State();}
  catch(IOException){error="The appearance could not be saved on this PC.";State();}
  catch(UnauthorizedAccessException){error="The appearance could not be saved on this PC.";State();}
 }
 /// <summary>
 /// Toggles the appearance popup. The anchor is taken relative to the form's client area, and the
 /// popup keeps an 8-pixel margin inside the working area.
 /// </summary>
 private async Task ShowAppearanceMenu(Dictionary<string,object> message){
  if(appearancePopup!=null){appearancePopup.Close();return;}
  float right,bottom;
  try{right=Convert.ToSingle(message["anchorRight"]);bottom=Convert.ToSingle(message["anchorBottom"]);}
  catch{return;}
  // NaN and infinite anchors are rejected explicitly, together with values outside 0..1.
  if(float.IsNaN(right)||float.IsNaN(bottom)||float.IsInfinity(right)||float.IsInfinity(bottom)||right<0f||right>1f||bottom<0f||bottom>1f)return;
  float scale;using(var graphics=CreateGraphics())scale=graphics.DpiX/96f;
  var popup=new Form{Text="PRIRIZO ORBIT · Appearance",FormBorderStyle=FormBorderStyle.None,ShowInTaskbar=false,StartPosition=FormStartPosition.Manual,AutoScaleMode=AutoScaleMode.None,ClientSize=new Size((int)(300f*scale),(int)(395f*scale)),BackColor=Color.FromArgb(30,43,62)};
  var anchor=PointToScreen(new Point((int)(ClientSize.Width*right),(int)(ClientSize.Height*bottom)));
  var workingArea=Screen.FromControl(this).WorkingArea;
  popup.Location=new Point(Math.Max(workingArea.Left+8,Math.Min(anchor.X-popup.Width,workingArea.Right-popup.Width-8)),Math.Max(workingArea.Top+8,Math.Min(anchor.Y+6,workingArea.Bottom-popup.Height-8)));
  var view=new WebView2{Dock=DockStyle.Fill};
  popup.Controls.Add(view);
  appearancePopup=popup;appearanceView=view;popups.Add(popup);
  popup.FormClosed+=(s,e)=>{view.Dispose();popups.Remove(popup);if(appearancePopup==popup){appearancePopup=null;appearanceView=null;}if(!IsDisposed){BroadcastAppearance();State();}};
  var focusTimer=new System.Windows.Forms.Timer{Interval=180};
  // When deactivated, the popup waits 180 ms and closes only if focus moved to neither itself nor
  // the main form, so clicks in the main window keep it open.
  focusTimer.Tick+=(s,e)=>{focusTimer.Stop();if(!popup.IsDisposed&&Form.ActiveForm!=popup&&Form.ActiveForm!=this)popup.Close();};
  popup.Deactivate+=(s,e)=>focusTimer.Start();
  popup.Activated+=(s,e)=>focusTimer.Stop();
  popup.FormClosed+=(s,e)=>focusTimer.Dispose();
  try{
   await Setup(view,false);
   // The popup can be closed during Setup. Then there is nothing to show, and FormClosed has
   // already cleaned up.
   if(popup.IsDisposed)return;
   view.CoreWebView2.Navigate("https://app.pririzo-orbit.local/appearance-menu.html");popup.Show(this);BroadcastAppearance();State();
  }catch{
   if(!popup.IsDisposed)popup.Close();
   error="The desktop appearance menu could not open.";State();
  }
 }
 /// <summary>
 /// Returns to a signed-out view: closes popups, clears recent and history, cancels downloads, and
 /// points each pane at blank.html. Bumping each pane's navigation counter makes any Open or GoBack
 /// still awaiting abandon its result.
 /// </summary>
 private void LockPanes(){
  if(accountPopup!=null)accountPopup.Close();
  home=true;split=false;active=0;recent.Clear();history.Clear();
  foreach(var operation in downloads.ToArray()){try{operation.Cancel();}catch{}}
  downloads.Clear();
  foreach(var pop in popups.ToArray())if(!pop.IsDisposed)pop.Close();
  foreach(var pane in panes){pane.Open=false;pane.Navigation++;pane.Path="/workspace";pane.Title="Workspace";pane.View.Visible=false;if(pane.View.CoreWebView2!=null){pane.View.CoreWebView2.Stop();pane.View.CoreWebView2.Navigate("https://app.pririzo-orbit.local/blank.html");}}
  LayoutPanes();
 }
 /// <summary>
 /// Changing any part, such as window size, home, split, sign-in, generation or the error text,
 /// invalidates the pane area until the shell reports a new one under this key.
 /// </summary>
 private string LayoutKey(){return ClientSize.Width+"x"+ClientSize.Height+"|"+home+"|"+split+"|"+backend.SignedIn+"|"+qa+"|"+readOnlyPreview+"|"+backend.Generation+"|"+error;}
 private void LayoutPanes(){
  if(!initialized)return;
  var valid=paneRegionValid&&expectedLayoutKey==LayoutKey();
  // Without a confirmed area for the current key, panes and covers are hidden instead of placed at
  // stale bounds.
  if(!valid){foreach(var p in panes){p.View.Visible=false;p.LoadingCover.Visible=false;}return;}
  // Fractions become pixels. On a 1400-pixel-wide client, X 0.25 gives x 350.
  int x=(int)Math.Round(ClientSize.Width*paneRegion.X),y=(int)Math.Round(ClientSize.Height*paneRegion.Y),w=(int)Math.Round(ClientSize.Width*paneRegion.Width),h=(int)Math.Round(ClientSize.Height*paneRegion.Height);
  // In split mode each pane gets half the width less 2 pixels. With w=1000, pane 0 is 498 wide at
  // x and pane 1 is 498 wide at x+502. A pane shows only away from home, when open, and when split
  // or active.
  for(int i=0;i<2;i++){var view=panes[i].View;view.Bounds=split?new Rectangle(x+(i==0?0:w/2+2),y,Math.Max(0,w/2-2),h):new Rectangle(x,y,w,h);view.Visible=!home&&panes[i].Open&&(split||i==active);if(view.Visible)view.BringToFront();
   // The cover takes the view's bounds and colours and is shown only over a visible pane that is
   // still loading.
   var cover=panes[i].LoadingCover;var colors=DesktopAppearanceColors.For(appearance.Current);view.DefaultBackgroundColor=colors.Surface;cover.BackColor=colors.Surface;cover.ForeColor=colors.Muted;cover.Bounds=view.Bounds;cover.Visible=view.Visible&&panes[i].Loading;if(cover.Visible)cover.BringToFront();
  }
 }
 /// <summary>
 /// Posts the full state to the shell. A new layout key marks the pane area invalid first, so panes
 /// stay hidden until the shell answers with a matching layout.
 /// </summary>
 private void State(){
  if(shell.CoreWebView2==null)return;
  var profile=backend.Bootstrap==null?new Dictionary<string,object>():DesktopPolicy.Object(DesktopPolicy.Get(backend.Bootstrap,"profile"));
  var prefs=backend.Bootstrap==null?new Dictionary<string,object>():DesktopPolicy.Object(DesktopPolicy.Get(backend.Bootstrap,"preferences"));
  var layoutKey=LayoutKey();if(expectedLayoutKey!=layoutKey){expectedLayoutKey=layoutKey;paneRegionValid=false;}
  // The display name falls back to the profile name and then to the signed-in user name.
  var name=DesktopPolicy.String(profile,"displayName");if(name.Length==0)name=DesktopPolicy.String(profile,"name");if(name.Length==0)name=backend.Username;
  var menus=DesktopPolicy.Get(prefs,"menus")??new object[0];var nav=DesktopPolicy.Get(prefs,"navigation") as object[];
  // canBack is true whenever there is history or a pane view is showing, because Back from a pane
  // with no history returns home.
  shell.CoreWebView2.PostWebMessageAsJson(backend.Json.Serialize(new{type="state",version=DesktopPolicy.Version,generation=backend.Generation,layoutKey=expectedLayoutKey,signedIn=backend.SignedIn,qaMode=qa,readOnly=readOnlyPreview,actor=backend.Actor,name=name,company=DesktopPolicy.String(profile,"company"),menus=menus,nav=nav,recent=recent,home=home,canBack=history.Count>0||!home,filterable=backend.SignedIn&&!home&&panes[active].FilterAvailable,filterOpen=panes[active].FilterExpanded,split=split,active=active,title=home?"Home":panes[active].Title,appearance=appearance.Current.mode,desktopAppearance=AppearancePayload(),appearanceOpen=appearancePopup!=null,title0=panes[0].Title,title1=panes[1].Title,path0=panes[0].Path,path1=panes[1].Path,sync=backend.LastSync,error=error}));LayoutPanes();Diagnostic();
 }
 /// <summary>
 /// Serves every document request. It is async void, so the deferral holds the response until the
 /// finally block completes it. Any exception becomes a 503 telling the user that no write was
 /// retried.
 /// </summary>
 private async void Resource(object sender,CoreWebView2WebResourceRequestedEventArgs e){
  var deferral=e.GetDeferral();
  try{
   // For non-local URLs the voice policy decides. When it allows a request, no response is set, so
   // WebView2 lets the request continue to the network. Otherwise a 403 is returned.
   if(!DesktopPolicy.LocalUrl(e.Request.Uri)){var sourceView=sender as CoreWebView2;if(!DesktopVoicePolicy.CanPassThrough(backend.SignedIn,readOnlyPreview,qa,sourceView==null?null:sourceView.Source,e.Request.Uri,e.Request.Method.ToUpperInvariant(),e.ResourceContext==CoreWebView2WebResourceContext.Websocket)){blocked++;Reply(e,403,"text/plain","Only installed application files, SSR API data and the assigned Gemini voice connection are allowed.");}return;}
   var uri=new Uri(e.Request.Uri);var path=uri.PathAndQuery;var local=uri.AbsolutePath;var method=e.Request.Method.ToUpperInvariant();
   // The bootstrap waits for any pending navigation check and answers 401 if the session changed
   // meanwhile. The reply is a copy, so the desktop fields never enter backend.Bootstrap.
   if(local=="/desktop/bootstrap"){var generation=backend.Generation;await backend.NavigationValidation;if(!backend.IsCurrent(generation)){Reply(e,401,"application/json","{\"error\":\"Sign in to SSR.\"}");return;}
    var boot=new Dictionary<string,object>(backend.Bootstrap);boot["readOnlyPreview"]=readOnlyPreview;boot["desktopGeneration"]=backend.Generation;boot["desktopAppearance"]=AppearancePayload();Reply(e,200,"application/json",backend.Json.Serialize(boot));return;}
   if(local=="/desktop/dwp-draft"){
    // Draft access needs the page's actor and generation headers to match the current session, and
    // the draft authority to approve. QA and read-only modes always get 403.
    var generation=backend.Generation;var actor=e.Request.Headers.Contains("X-PRIRIZO-Draft-Actor")?e.Request.Headers.GetHeader("X-PRIRIZO-Draft-Actor"):"";var requested=e.Request.Headers.Contains("X-PRIRIZO-Draft-Generation")?e.Request.Headers.GetHeader("X-PRIRIZO-Draft-Generation"):"";
    if(qa||readOnlyPreview||!backend.IsCurrent(generation)||actor!=backend.Actor||requested!=generation.ToString(CultureInfo.InvariantCulture)||!dwpDraftAuthority.CanSave(actor,generation)){Reply(e,403,"application/json","{\"error\":\"Draft access is not validated for this account.\"}");return;}
    var drafts=new ProtectedDwpDraft(Path.Combine(appData,"DwpDrafts"));
    if(method=="GET"){if(!dwpDraftAuthority.CanRestore(actor,generation,DateTime.UtcNow)){Reply(e,403,"application/json","{\"error\":\"Refresh DWP access before restoring a draft.\"}");return;}Reply(e,200,"application/json",backend.Json.Serialize(new{draft=drafts.Load(actor)}));return;}
    if(method!="POST"){Reply(e,405,"application/json","{\"error\":\"Unsupported draft method.\"}");return;}
    if(e.Request.Content==null){Reply(e,400,"application/json","{\"error\":\"Draft body required.\"}");return;}
    // Reading one character past the limit detects oversize bodies: 528384 characters are
    // accepted, and a full 528385 returns 413.
    string text;using(var reader=new StreamReader(e.Request.Content,Encoding.UTF8)){var chars=new char[528385];var count=reader.ReadBlock(chars,0,chars.Length);if(count>528384){Reply(e,413,"application/json","{\"error\":\"Draft too large.\"}");return;}text=new string(chars,0,count);}
    var body=DesktopPolicy.Object(backend.Json.DeserializeObject(text));var action=DesktopPolicy.String(body,"action");
    // Only save and clear change the protected draft for this actor. Other actions return 400
    // before the success reply.
    if(action=="save")drafts.Save(actor,DesktopPolicy.String(body,"draft"));else if(action=="clear")drafts.Clear(actor);else{Reply(e,400,"application/json","{\"error\":\"Unknown draft action.\"}");return;}
    Reply(e,200,"application/json","{\"saved\":true}");return;
   }
    if(local=="/desktop/dashboard-context" || local=="/desktop/dashboard-layout"){
    // Context is GET only; layout also accepts POST. Both refresh navigation authority first when
    // signed in; signed out, or a generation change in between, returns 401.
    if(local.EndsWith("-context")&&method!="GET"||local.EndsWith("-layout")&&method!="GET"&&method!="POST"){Reply(e,405,"application/json","{\"error\":\"Unsupported local method\"}");return;}var generation=backend.Generation;if(backend.SignedIn)await backend.RefreshNavigationAuthority();if(!backend.IsCurrent(generation)){Reply(e,401,"application/json","{\"error\":\"Sign in again\"}");return;}
    // Allowed cards are computed again for each request from the bootstrap and the catalog and
    // routes files, so a layout can only reference cards the account may see.
    var allowedCards=DashboardLayoutStore.Allowed(backend.Bootstrap,Path.Combine(directory,"web","dashboard-catalog.json"),Path.Combine(directory,"web","routes.json"));var layouts=new DashboardLayoutStore(Path.Combine(appData,"DashboardLayouts"));object outcome;
    // Layout POST bodies are capped at 8192 characters the same way, and only the save and reset
    // actions are accepted.
    if(method=="POST"){string raw;using(var reader=new StreamReader(e.Request.Content,Encoding.UTF8)){var chars=new char[8193];int count=reader.ReadBlock(chars,0,chars.Length);if(count>8192){Reply(e,413,"application/json","{\"error\":\"Layout too large\"}");return;}raw=new string(chars,0,count);}var body=DesktopPolicy.Object(backend.Json.DeserializeObject(raw));var action=DesktopPolicy.String(body,"action");if(action!="save"&&action!="reset"){Reply(e,400,"application/json","{\"error\":\"Invalid layout action\"}");return;}outcome=action=="reset"?layouts.Reset(backend.Actor,allowedCards):layouts.Save(backend.Actor,body,allowedCards);}else outcome=layouts.Load(backend.Actor,allowedCards);
    // The context endpoint returns a bootstrap copy with the layout added, and the layout endpoint
    // returns the layout alone.
    if(local.EndsWith("-context")){var boot=new Dictionary<string,object>(backend.Bootstrap);boot["desktopGeneration"]=backend.Generation;boot["desktopAppearance"]=AppearancePayload();boot["dashboardLayout"]=outcome;boot["readOnlyPreview"]=readOnlyPreview;Reply(e,200,"application/json",backend.Json.Serialize(boot));}else Reply(e,200,"application/json",backend.Json.Serialize(outcome));return;
   }
   // blank.html is generated here, so the signed-out page works without a packaged file.
   if(local=="/blank.html"){Reply(e,200,"text/html","<!doctype html><title>Signed out</title><p>Sign in to continue.</p>");return;}
   // API calls from a pane use that pane's read token, so navigating the pane cancels its reads.
   // Calls from other views get no token and no document URL.
   if(DesktopPolicy.ApiPath(path)){var activePane=panes.FirstOrDefault(p=>p.View.CoreWebView2==sender);await Api(e,path,method,activePane==null?CancellationToken.None:activePane.Reads.Token,activePane==null?null:activePane.View.CoreWebView2.Source);return;}
   if(method!="GET"&&method!="HEAD"){Reply(e,405,"text/plain","Unsupported local method.");return;}
   if(local.StartsWith("/api/")){Reply(e,403,"application/json","{\"error\":\"Use the desktop sign-in controls.\"}");return;}
   // The path is unescaped and resolved under the web folder. Comparing against the root plus a
   // separator rejects paths that climb out of it or land in a folder that only shares the root's
   // name prefix.
   var rel=Uri.UnescapeDataString(local).TrimStart('/');
   var full=Path.GetFullPath(Path.Combine(directory,"web",rel.Replace('/',Path.DirectorySeparatorChar)));
   var root=Path.GetFullPath(Path.Combine(directory,"web"))+Path.DirectorySeparatorChar;
   if(!DesktopPolicy.SafePath(local)||!full.StartsWith(root,StringComparison.OrdinalIgnoreCase)){Reply(e,403,"text/plain","Invalid local resource path.");return;}
   string file=null;
   if(File.Exists(full))file=full;
   else{string site=Path.Combine(directory,"web","assets-site",rel.Replace('/',Path.DirectorySeparatorChar));if(File.Exists(site))file=site;}
   // A missing path with no extension, or an assigned box path, is served module.html, which loads
   // the module client-side. Other missing files return 404.
   if(file==null){if(Path.HasExtension(local)&&!DesktopPolicy.AssignedBoxPath(local)){Reply(e,404,"text/plain","The local asset is not packaged.");return;}file=Path.Combine(directory,"web","module.html");localDocuments++;}
   byte[] data;
   if(method=="HEAD")data=new byte[0];
   else data=await Task.Run(()=>assets.Read(file));
   // Each literal <head> in an HTML file gets the appearance script inserted after it, so the page
   // starts in the current appearance. HEAD requests get no body.
   if(method!="HEAD"&&Path.GetExtension(file).Equals(".html",StringComparison.OrdinalIgnoreCase)){
    var html=Encoding.UTF8.GetString(data);
    var appearanceScript="<script>window.__PRIRIZO_APPEARANCE__="+backend.Json.Serialize(AppearancePayload())+";</script>";
    data=Encoding.UTF8.GetBytes(html.Replace("<head>","<head>"+appearanceScript));
   }
   Reply(e,200,Mime(file),data);
  }catch(Exception){
   Reply(e,503,"application/json","{\"error\":\"Connection could not finish. No automatic write retry was made. Refresh the record or its receipt before repeating an action.\"}");
  }finally{
   deferral.Complete();Diagnostic();
  }
 }
 /// <summary>
 /// Forwards one API call. It checks session and actor, classifies the call as a read or a write,
 /// enforces read-only and QA rules, re-checks access before writes, sends through the backend, and
 /// wraps the reply. Session changes are checked again after the send and after buffering.
 /// </summary>
 private async Task Api(CoreWebView2WebResourceRequestedEventArgs e,string path,string method,CancellationToken readCancellation,string document){
  var generation=backend.Generation;
  await backend.NavigationValidation;
  if(!backend.IsCurrent(generation)){Reply(e,401,"application/json","{\"error\":\"Sign in again.\"}");return;}
  // A page that names a different actor than the signed-in one gets 409 and must reload.
  if(e.Request.Headers.Contains("X-Orbit-Actor")&&e.Request.Headers.GetHeader("X-Orbit-Actor")!=backend.Actor){Reply(e,409,"application/json","{\"error\":\"Your account changed. Reload this page.\"}");return;}
  if(method!="GET"&&method!="HEAD"&&method!="POST"){Reply(e,405,"application/json","{\"error\":\"Unsupported API method.\"}");return;}
  byte[] body=null;
  // The body is copied in 64 KiB chunks with a 150 MiB cap (157286400 bytes). Going over throws,
  // and Resource's catch turns that into 503.
  if(e.Request.Content!=null){using(var buffer=new MemoryStream()){var chunk=new byte[65536];int count;while((count=e.Request.Content.Read(chunk,0,chunk.Length))>0){if(buffer.Length+count>157286400L)throw new InvalidDataException();buffer.Write(chunk,0,count);}body=buffer.ToArray();}}
  var contentType=e.Request.Headers.Contains("Content-Type")?e.Request.Headers.GetHeader("Content-Type"):null;
  var apiPath=new Uri("https://portal.example"+path).AbsolutePath;
  var readerAction=AccountReaderPlan.Action(backend.Json,body);
  var accountRead=method=="POST"&&apiPath=="/api/reader"&&(readerAction=="fetchDashboard"||readerAction=="exportDashboard");
  var reportRead=method=="POST"&&apiPath=="/api/reports"&&(readerAction=="preview"||readerAction=="export");
  // These reads are POSTs that only fetch, preview or export. They pass read-only mode and QA and
  // are cancelled with the pane's navigation.
  var read=accountRead||reportRead||(method=="POST"&&apiPath=="/api/id-card"&&readerAction=="download")||DesktopPolicy.RecordReportRead(path,method)||DesktopPolicy.StoreExportRead(path,method)||DesktopPolicy.FuelRecordsRead(path,method)||(method=="POST"&&(apiPath=="/api/loadEntryContext"||apiPath=="/api/getSubmissionStatus"||apiPath=="/api/previewEntries"||apiPath=="/api/accounts/transactions/export"));
  // Read-only preview refuses every non-read method other than GET and HEAD. QA answers non-GET
  // writes with 403 and everything else from the local fixtures.
  if(readOnlyPreview&&method!="GET"&&method!="HEAD"&&!read){Reply(e,403,"application/json","{\"error\":\"This is a read-only desktop preview. No record or setting was changed.\"}");return;}
  if(qa){if(method!="GET"&&!read){Reply(e,403,"application/json","{\"error\":\"DEMO DATA: live writes and uploads are disabled.\"}");return;}QaReply(e,path);return;}
  if(!backend.IsCurrent(generation)){Reply(e,409,"application/json","{\"error\":\"The account changed before this request could start.\"}");return;}
  // Writes trigger an access refresh unless the voice policy says the server validates that
  // control itself, and they are counted as mutations only after the session check.
  if(method=="POST"&&!read){
   if(!DesktopVoicePolicy.ServerValidatesControl(backend.SignedIn,readOnlyPreview,qa,document,path,method,readerAction))await backend.RefreshAuthority();
   if(!backend.IsCurrent(generation)){Reply(e,409,"application/json","{\"error\":\"The account changed.\"}");return;}
   backend.Mutations++;
  }
  AccountReaderPlan plan=null;
  // For a dashboard fetch, a cached snapshot is offered to the server for revalidation and the
  // request body is replaced with the plan's body.
  if(accountRead&&readerAction=="fetchDashboard"){var cached=backend.Cache.CandidateForServerRevalidation(backend.Actor,backend.Authority,"accounts/source-snapshot");plan=AccountReaderPlan.Prepare(backend.Json,cached);body=plan.RequestBody;}
  var range=e.Request.Headers.Contains("Range")?e.Request.Headers.GetHeader("Range"):null;
  var uploadId=e.Request.Headers.Contains("X-DWP-Upload-ID")?e.Request.Headers.GetHeader("X-DWP-Upload-ID"):null;
  var uploadName=e.Request.Headers.Contains("X-DWP-Name")?e.Request.Headers.GetHeader("X-DWP-Name"):null;
  var headers=DesktopPolicy.DwpUploadHeaders(path,method,uploadId,uploadName);
  // Only reads take the cancellation token, through DesktopReadCancellation, so a write that has
  // started is not cut off by navigation.
  var response=await backend.SendRaw(path,method,body,contentType,range,headers,DesktopReadCancellation.ForRequest(method,read,readCancellation));
  if((method=="GET"||method=="HEAD"||read)&&readCancellation.IsCancellationRequested){response.Dispose();Reply(e,409,"application/json","{\"error\":\"This read was superseded by navigation.\"}");return;}
  if(generation!=backend.Generation){response.Dispose();Reply(e,409,"application/json","{\"error\":\"The account changed. Sign in again.\"}");return;}
  var status=(int)response.StatusCode;
  if(status==403&&apiPath=="/api/daily-working-progress")dwpDraftAuthority.Reset();
  // A 401 or any redirect means the remote session ended. The backend is expired, which locks the
  // panes through Expired, and the page gets a 401.
  if(status==401||status==302||status==303||status==307||status==308){response.Dispose();backend.Expire();Reply(e,401,"application/json","{\"error\":\"Your SSR session ended. Sign in again.\"}");return;}
  // A 403 clears the whole local cache, so data cached under earlier access is not reused.
  if(status==403)backend.Cache.Clear();
  var type=response.Content.Headers.ContentType==null?"application/octet-stream":response.Content.Headers.ContentType.ToString();
  // HTML is refused unless the path names print or format=html, or it is a fuel records read. This
  // stops a login or error page from loading as data.
  if(type.StartsWith("text/html",StringComparison.OrdinalIgnoreCase)&&!path.Contains("print")&&!path.Contains("format=html")&&!DesktopPolicy.FuelRecordsRead(path,method)){response.Dispose();backend.RemoteDocuments++;Reply(e,502,"application/json","{\"error\":\"A webpage was returned where API data was expected. No remote page was loaded.\"}");return;}
  var responseHeaders="Content-Type: "+type+"\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer\r\n";
  // HTML that is allowed through is sandboxed, with no scripts and only inline styles and data
  // images.
  if(type.StartsWith("text/html"))responseHeaders+="Content-Security-Policy: default-src 'none'; style-src 'unsafe-inline'; img-src data:; sandbox\r\n";
  if(response.Content.Headers.ContentDisposition!=null)responseHeaders+="Content-Disposition: "+response.Content.Headers.ContentDisposition+"\r\n";
  if(response.Content.Headers.ContentRange!=null)responseHeaders+="Content-Range: "+response.Content.Headers.ContentRange+"\r\n";
  // JSON is buffered and may be replaced by a merge, so only non-JSON bodies keep the server's
  // length.
  if(response.Content.Headers.ContentLength.HasValue&&!type.StartsWith("application/json"))responseHeaders+="Content-Length: "+response.Content.Headers.ContentLength.Value+"\r\n";
  Stream stream;
  if(type.StartsWith("application/json")){
   var data=await response.Content.ReadAsByteArrayAsync();response.Dispose();
   // Buffered JSON is capped at 40 MiB (41943040 bytes). Over that, the exception becomes a 503 in
   // Resource.
   if(data.Length>41943040)throw new InvalidDataException();
   if(generation!=backend.Generation){Reply(e,401,"application/json","{\"error\":\"The SSR account changed while loading this data.\"}");return;}
   if(status>=200&&status<300){
    // A successful daily working progress read updates the draft authority with the time and
    // response, while a 403 from that path resets it.
    if(apiPath=="/api/daily-working-progress"&&method=="GET")dwpDraftAuthority.Observe(backend.Actor,generation,DesktopPolicy.Object(backend.Json.DeserializeObject(Encoding.UTF8.GetString(data))),DateTime.UtcNow);
    backend.LastSync=DateTime.UtcNow.ToString("o");
    // The merged dashboard snapshot is cached only when it contains transactions. Other cacheable
    // replies are keyed by path, a newline, and a hash of the request body.
    if(plan!=null){data=plan.Merge(backend.Json,data);var merged=DesktopPolicy.Object(backend.Json.DeserializeObject(Encoding.UTF8.GetString(data)));if(DesktopPolicy.Get(merged,"transactions")!=null)backend.Cache.Put(backend.Actor,backend.Authority,"accounts/source-snapshot",data);}
    else if(DesktopPolicy.Cacheable(path,method,body==null?"":Encoding.UTF8.GetString(body)))backend.Cache.Put(backend.Actor,backend.Authority,path+"\n"+(body==null?"":DesktopPolicy.Hash(Encoding.UTF8.GetString(body))),data);
   }
   // The stream is given a generation check, so data is tied to the session that asked for it.
   stream=new ResponseStream(new MemoryStream(data),null,()=>backend.IsCurrent(generation));
  }
  else stream=new ResponseStream(await response.Content.ReadAsStreamAsync(),response,()=>backend.IsCurrent(generation));
  e.Response=environment.CreateWebResourceResponse(stream,status,status>=200&&status<300?"OK":"SSR API response",responseHeaders);
 }
 /// <summary>
 /// Fixtures are looked up by full path and then by the path without its query. An endpoint with no
 /// fixture returns 403.
 /// </summary>
 private void QaReply(CoreWebView2WebResourceRequestedEventArgs e,string path){var file=Path.Combine(directory,"qa-fixtures.json");var items=DesktopPolicy.Object(backend.Json.DeserializeObject(File.ReadAllText(file)));object body;if(!items.TryGetValue(path,out body)&&!items.TryGetValue(path.Split('?')[0],out body)){Reply(e,403,"application/json","{\"error\":\"DEMO DATA: no synthetic fixture for this endpoint.\"}");return;}Reply(e,200,"application/json",backend.Json.Serialize(body));
 }

private void Reply(CoreWebView2WebResourceRequestedEventArgs e,int status,string type,string text){Reply(e,status,type,Encoding.UTF8.GetBytes(text));}
 /// <summary>
 /// Every desktop-made reply is no-store and nosniff, with a content security policy chosen by the
 /// voice policy for the session, mode, URL and whether the reply is HTML.
 /// </summary>
 private void Reply(CoreWebView2WebResourceRequestedEventArgs e,int status,string type,byte[] data){
  var csp=DesktopVoicePolicy.ContentSecurityPolicy(backend.SignedIn,readOnlyPreview,qa,e.Request.Uri,type.StartsWith("text/html",StringComparison.OrdinalIgnoreCase));
  e.Response=environment.CreateWebResourceResponse(new MemoryStream(data),status,status==200?"OK":"Desktop response","Content-Type: "+type+"\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nContent-Security-Policy: "+csp+"\r\n");
 }
 /// <summary>
 /// Unknown extensions are served as application/octet-stream.
 /// </summary>
 private static string Mime(string path){
  switch(Path.GetExtension(path).ToLowerInvariant()){case ".html":return"text/html; charset=utf-8";case ".js":case ".mjs":return"application/javascript; charset=utf-8";case ".css":return"text/css; charset=utf-8";case ".json":return"application/json";case ".png":return"image/png";case ".jpg":case ".jpeg":return"image/jpeg";case".svg":return"image/svg+xml";case ".woff2":return"font/woff2";case ".woff":return"font/woff";case ".wasm":return"application/wasm";default:return"application/octet-stream";}
 }
 private void External(string value){
  // Only absolute https URLs without user info are offered. The prompt names just the host, and No
  // is the default button.
  Uri u;if(!Uri.TryCreate(value,UriKind.Absolute,out u)||u.Scheme!="https"||u.UserInfo.Length>0)return;
  if(MessageBox.Show(this,"Open "+u.Host+" in your default browser?","External link",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)==DialogResult.Yes)Process.Start(new ProcessStartInfo(u.AbsoluteUri){UseShellExecute=true});
 }
 /// <summary>
 /// Keeps the last 300 timing entries, each tagged with the pane's path, navigation number and
 /// elapsed time since that navigation began.
 /// </summary>
 private void RecordTiming(LocalPane pane,string phase){if(pane==null)return;timings.Add(new{path=pane.Path,navigation=pane.Navigation,phase=phase,ms=pane.Clock.ElapsedMilliseconds});if(timings.Count>300)timings.RemoveAt(0);Diagnostic();}
 private void Diagnostic(){
  if(string.IsNullOrEmpty(diagnostic))return;
  // Overwrites the diagnostic file with a full JSON snapshot on each call. Write or serialisation
  // errors are swallowed so diagnostics cannot interrupt the app.
  try{File.WriteAllText(diagnostic,backend.Json.Serialize(new{version=DesktopPolicy.Version,shellReadyMs=shellReadyMs,initializedViews=initializedViews,diskReads=assets.DiskReads,hits=assets.Hits,appearance=AppearancePayload(),appearanceChanges=appearanceChanges,popupOpen=appearancePopup!=null,qaMode=qa,readOnly=readOnlyPreview,signedIn=backend.SignedIn,username=backend.Username,menus=backend.Bootstrap==null?new object[0]:DesktopPolicy.Get(DesktopPolicy.Object(DesktopPolicy.Get(backend.Bootstrap,"preferences")),"menus"),demoData=qa,proofLocalDocuments=localDocuments,proofDoxRuns=0,proofRemoteDocuments=backend.RemoteDocuments,proofApiRequests=backend.ApiRequests,proofMutations=backend.Mutations,proofBlocked=blocked,proofClientErrors=clientErrors,proofLastSignOut=lastSignOut,proofLastSignOutGeneration=lastSignOutGeneration,proofCacheClearFailed=backend.CacheClearFailed,home=home,split=split,active=active,panes=panes.Select(p=>p.Path).ToArray(),timings=timings,statusReadFailed=false,backgroundReadFailed=false}));}catch{}
 }
}
