/*
 * Runs a whitelisted learning browser in a WebView2 control, driven by a one-second poll of the
 * guard's status snapshot. Every page, frame, new window and sub-resource is checked against that
 * snapshot, which must be no older than four seconds. A stale, failed or locked status blanks and
 * hides the page. Completed navigations feed a usage tracker that is flushed back to the guard. A
 * second three-second timer sends a compressed page capture for analysis at most once every 180
 * seconds, and only when the page is visible, in the foreground and has no sensitive content.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
namespace StudyGuard;

public class LearningWindow : Window
{
    /// <summary>
    /// Bumped on every main-frame NavigationStarting. A capture copies it before its awaits and
    /// drops the image if the value has changed, so a frame from a page that is already gone is
    /// never sent.
    /// </summary>
    private long visionRevision;
    /// <summary>
    /// Stops a new capture from starting while the previous one is still awaiting.
    /// </summary>
    private bool visionCapturing;
    /// <summary>
    /// The first capture can happen no sooner than 180 seconds after the window is created.
    /// </summary>
    private DateTime nextVision = DateTime.UtcNow.AddSeconds(180);
    private void InitializeVisionCapture()
    {
        // The timer only polls; the 180-second spacing comes from nextVision.
        var clock = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        clock.Tick += async (_, _) => await CaptureLearningVision();
        Loaded += (_, _) => clock.Start();
        Closed += (_, _) => clock.Stop();
    }
    /// <summary>
    /// Every condition must hold again when it is rechecked after the screenshot. These include
    /// fresh guard state, foreground window ownership and a visible, non-minimized view.
    /// </summary>
    private bool CanCaptureLearningVision() => !closed && Fresh() && VisionRules.Ready(state, DateTime.UtcNow)
        && state.Config.CloudVisionBrowser && web.CoreWebView2 != null
        && web.Visibility == Visibility.Visible && WindowState != WindowState.Minimized
        && CloudVisionCapture.GetForegroundWindow() == new System.Windows.Interop.WindowInteropHelper(this).Handle
        && CloudVisionCapture.NormalDesktop();
    /// <summary>
    /// ExecuteScriptAsync returns JSON, so only a literal boolean true passes. A script error, a
    /// frame, a password, one-time-code or card field, a matching title, or a page that is still
    /// loading all skip the capture.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> PageSafeForVision()
    {
        var current = web.CoreWebView2.Source;
        if (!Allowed(current) || CloudVisionCapture.Sensitive(current)) return false;
        string result = await web.CoreWebView2.ExecuteScriptAsync("(()=>{try{if(/密码|登录|支付|付款|聊天|私信|password|login|payment|checkout/i.test(document.title))return false;if(document.querySelector('iframe,frame,input[type=password],input[autocomplete=one-time-code],input[autocomplete=cc-number],input[autocomplete=cc-csc]'))return false;return document.readyState==='complete';}catch(e){return false;}})()");
        return result == "true";
    }
    private async System.Threading.Tasks.Task CaptureLearningVision()
    {
        if (visionCapturing || !CanCaptureLearningVision() || DateTime.UtcNow < nextVision) return;
        // Set before any await, so a skipped or failed attempt still waits the full 180 seconds
        // instead of retrying on the next 3-second tick.
        nextVision = DateTime.UtcNow.AddSeconds(180);
        visionCapturing = true;
        byte[] jpeg = null;
        try
        {
            long revision = visionRevision;
            if (!await PageSafeForVision()) { status.Text = "AI 本次跳过：登录、隐私表单或嵌入页面；本地规则继续生效。"; return; }
            using (var preview = new System.IO.MemoryStream())
            {
                await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Jpeg, preview);
                // Navigation may have started while the preview was being captured, so
                // eligibility, revision and page safety are all checked again before the image is
                // used.
                if (!CanCaptureLearningVision() || revision != visionRevision || !await PageSafeForVision()) return;
                // Rewinds the stream so Compress reads from the start. A null result is reported
                // below as an oversized image.
                preview.Position = 0; jpeg = CloudVisionCapture.Compress(preview);
            }
            if (jpeg == null) { status.Text = "AI 本次跳过：画面过大；本地规则继续生效。"; return; }
            var capture = new VisionCapture { AppId = "browser", Image = Convert.ToBase64String(jpeg) };
            try
            {
                // Sent on a worker thread so the blocking client call does not freeze the UI.
                var response = await Task.Run(() => client.Send(new GuardRequest { Command = "visionAnalyze", Value = JsonCodec.Serialize(capture) }));
                if (!closed) status.Text = response.Ok ? "已提交本次 AI 抽检 · 仅记录画面类别 · 下次间隔 3 分钟" : response.Error;
            }
            finally { capture.Image = null; }
        }
        catch { if (!closed) status.Text = "AI 本次画面未能识别；学习浏览与本地规则继续生效。"; }
        finally
        {
            // Zeroes the JPEG bytes on every exit path, including early returns and exceptions.
            if (jpeg != null) Array.Clear(jpeg, 0, jpeg.Length);
            visionCapturing = false;
        }
    }
    private readonly GuardClient client;
    private readonly WebView2 web = new();
    private readonly TextBox address = new();
    private readonly TextBlock status = new();
    private readonly System.Windows.Threading.DispatcherTimer timer = new();
    private readonly UsageSiteTracker usageSites = new();
    private bool flushingUsage;
    /// <summary>
    /// MinValue lets the first fresh status with recording on flush at once.
    /// </summary>
    private DateTime nextUsageFlush = DateTime.MinValue;
    private GuardSnapshot state;
    /// <summary>
    /// clearing lets the single about:blank navigation started by SuspendPage pass the allow check.
    /// </summary>
    private bool refreshing, closed, clearing;
    /// <summary>
    /// Time of the last successful status reply. Fresh() depends on it.
    /// </summary>
    private DateTime lastGood = DateTime.MinValue;
    private readonly string initial;
    /// <summary>
    /// The home, Go and Enter actions all pass through Navigate, so they get the same allow check
    /// as links. Closing sets closed before disposing the view so pending async handlers stop
    /// touching it.
    /// </summary>
    public LearningWindow(GuardClient client, string initialUrl){this.client=client;initial=initialUrl;InitializeVisionCapture();Title="学习浏览器 · 珅泽守护";Width=1160;Height=800;MinWidth=800;MinHeight=580;WindowStartupLocation=WindowStartupLocation.CenterScreen;Background=new SolidColorBrush(Color.FromRgb(245,248,254));FontFamily=new FontFamily("Microsoft YaHei UI");var panel=new Grid();panel.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});panel.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});panel.RowDefinitions.Add(new RowDefinition());var bar=new DockPanel{Margin=new Thickness(16,12,16,10)};var back=new Button{Content="← 学习首页",Padding=new Thickness(14,8,14,8),Margin=new Thickness(0,0,12,0)};back.Click+=(_,_)=>Navigate("https://gespoj.com");DockPanel.SetDock(back,Dock.Left);bar.Children.Add(back);var go=new Button{Content="前往",Padding=new Thickness(18,8,18,8),Margin=new Thickness(12,0,0,0)};go.Click+=(_,_)=>Navigate(address.Text);DockPanel.SetDock(go,Dock.Right);bar.Children.Add(go);var refresh=new Button{Content="刷新",Padding=new Thickness(12,8,12,8),Margin=new Thickness(12,0,0,0)};refresh.Click+=(_,_)=>{if(web.CoreWebView2!=null)web.Reload();};DockPanel.SetDock(refresh,Dock.Right);bar.Children.Add(refresh);address.VerticalContentAlignment=VerticalAlignment.Center;address.FontSize=14;address.Padding=new Thickness(10,3,10,3);address.KeyDown+=(s,e)=>{if(e.Key==System.Windows.Input.Key.Return)Navigate(address.Text);};bar.Children.Add(address);panel.Children.Add(bar);status.Text="正在连接白名单…";status.Foreground=new SolidColorBrush(Color.FromRgb(75,95,124));status.Margin=new Thickness(20,0,20,12);status.TextWrapping=TextWrapping.Wrap;Grid.SetRow(status,1);panel.Children.Add(status);Grid.SetRow(web,2);panel.Children.Add(web);Content=panel;Loaded+=async(_,_)=>await Initialize();timer.Interval=TimeSpan.FromSeconds(1);timer.Tick+=async(_,_)=>await RefreshState();timer.Start();Closed+=(_,_)=>{closed=true;timer.Stop();web.Dispose();};}
    private async System.Threading.Tasks.Task Initialize()
    {try
    {
        // Loads a snapshot first, so the first Navigate has rules to check against.
        await RefreshState();
        var folder=System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZenveraStudyGuard","Browser");
        // The profile lives in a per-user local data folder. The closed check covers the window
        // closing during environment creation.
        var environment=await CoreWebView2Environment.CreateAsync(null,folder,new CoreWebView2EnvironmentOptions("--disable-features=msEdgeSidebarV2,msEdgeShoppingAssistant"));if(closed)return;await web.EnsureCoreWebView2Async(environment);var core=web.CoreWebView2;core.NavigationStarting+=(_,_)=>visionRevision++;
        core.NavigationCompleted+=async (_,e)=>{
            // Only successful recording with fresh state produces usage. The tracker returns a
            // record when a completed site is ready to report.
            if(closed||state==null||!state.UsageRecording||!Fresh())return;
            var record=usageSites.Completed(core.Source,e.IsSuccess,"builtin",DateTime.UtcNow);
            if(record!=null)await FlushUsage();
        };
        core.Settings.AreDevToolsEnabled=false;core.Settings.AreDefaultContextMenusEnabled=false;core.Settings.AreBrowserAcceleratorKeysEnabled=false;core.Settings.IsStatusBarEnabled=false;core.Settings.IsBuiltInErrorPageEnabled=true;
        core.Settings.IsPasswordAutosaveEnabled=false;core.Settings.IsGeneralAutofillEnabled=false;core.Settings.AreHostObjectsAllowed=false;core.Settings.IsWebMessageEnabled=false;
        // The clearing flag is used up by the first about:blank start. Any other disallowed URL is
        // cancelled and reported.
        core.NavigationStarting+=(s,e)=>{if(clearing&&e.Uri=="about:blank"){clearing=false;return;}if(!Allowed(e.Uri)){e.Cancel=true;Blocked(e.Uri,e.IsUserInitiated);}else address.Text=e.Uri;};
        // Only the disallowed frame is cancelled; the main page keeps running.
        core.FrameNavigationStarting+=(s,e)=>{if(!Allowed(e.Uri)){e.Cancel=true;status.Text="已阻止未获允许的嵌入页面；学习主页面仍可使用。";}};
        // No new window is ever opened; an allowed target loads in this view instead.
        core.NewWindowRequested+=(s,e)=>{e.Handled=true;if(Allowed(e.Uri))Navigate(e.Uri);else Blocked(e.Uri,e.IsUserInitiated);};
        core.PermissionRequested+=(s,e)=>e.State=CoreWebView2PermissionState.Deny;
        core.DownloadStarting+=(s,e)=>{e.Cancel=true;status.Text="本版学习浏览器禁止下载。老师资料请通过腾讯会议或由家长在课前准备。";};
        core.LaunchingExternalUriScheme+=(s,e)=>{e.Cancel=true;Blocked(e.Uri,true);};
        core.ServerCertificateErrorDetected+=(s,e)=>e.Action=CoreWebView2ServerCertificateErrorAction.Cancel;
        core.ProcessFailed+=(_,_)=>status.Text="浏览器进程异常，请关闭此窗口后重开；白名单未被放宽。";
        // A catch-all filter makes WebResourceRequested see every request of every kind.
        core.AddWebResourceRequestedFilter("*",CoreWebView2WebResourceContext.All,CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested += (s,e) => { var media = e.ResourceContext == CoreWebView2WebResourceContext.Media;
            // An empty 403 response with no-store means the block is not cached. The status line
            // is changed only for rule blocks, because RefreshState already shows its own stale or
            // locked message.
            if (!Fresh() || state.Mode=="locked" || (media && !LessonPolicy.MediaRequestAllowed(core.Source,e.Request.Uri,state.Config)) || !ResourceAllowed(e.Request.Uri, e.ResourceContext))
            { e.Response = core.Environment.CreateWebResourceResponse(new System.IO.MemoryStream(new byte[0]), 403, "Blocked by parent policy", "Content-Type: text/plain\r\nCache-Control: no-store"); if(!media && Fresh() && state.Mode!="locked") status.Text="部分外部资源已被白名单拦截。如登录或题目异常，请家长检查所需域名。";}
        };
        // Runs in every new document. "play" does not bubble, so a capture-phase listener is used.
        // The observer pauses media added after load. RefreshState turns the flag on or off each
        // second.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(@"(() => {
                    window.__studyguardBlockMedia = true;
                    const stop = () => {if(window.__studyguardBlockMedia)document.querySelectorAll('video,audio').forEach(e => { e.pause(); });};
                    window.__studyguardStopMedia=stop;
                    document.addEventListener('play', e => { if(window.__studyguardBlockMedia && e.target instanceof HTMLMediaElement){e.target.pause();} },true);
                    document.addEventListener('DOMContentLoaded',()=>{stop();new MutationObserver(stop).observe(document.documentElement,{childList:true,subtree:true});});
                })();");
        Navigate(initial);
    }
    catch(Exception ex){status.Text="学习浏览器无法启动："+ex.Message+"。请检查 Microsoft Edge WebView2 Runtime。";}}
    private async System.Threading.Tasks.Task RefreshState()
    {if(refreshing||closed)return;refreshing=true;try{GuardResponse response=await Task.Run(()=>client.Send(new GuardRequest{Command="status"}));
        if(closed)return;
        // Usage flushes at most every five seconds while recording; turning recording off resets
        // the tracker.
        if(response.Ok&&response.Snapshot!=null){state=response.Snapshot;lastGood=DateTime.UtcNow;if(state.UsageRecording){if(DateTime.UtcNow>=nextUsageFlush)await FlushUsage();}else usageSites.Reset();}
        else{SuspendPage();status.Text="后台连接中断，已暂停浏览。请家长修复后台。";return;}
        if(closed)return;
        // Rules can change between ticks, so the page already open is checked again. The media
        // flag is pushed every tick because the injected script cannot see policy changes.
        if(state.Mode=="locked"||!Fresh()){SuspendPage();status.Text=state.Mode=="locked"?"电脑已由家长锁定，请在家长面板中解锁。":"后台检查状态待确认，学习浏览已暂停。";return;}web.Visibility=Visibility.Visible;if(web.CoreWebView2==null)return;var current=web.CoreWebView2.Source;if(current!="about:blank"&&!string.IsNullOrEmpty(current)&&!Allowed(current)){SuspendPage();status.Text="当前页面已不在允许范围。家长规则已更新。";}await web.CoreWebView2.ExecuteScriptAsync("window.__studyguardBlockMedia="+(LessonPolicy.MediaAllowed(current,state.Config)?"false":"true")+";if(window.__studyguardStopMedia)window.__studyguardStopMedia();");}
        catch{if(!closed){SuspendPage();status.Text="后台连接中断，已暂停浏览。";}}
        finally{refreshing=false;}}
    private async System.Threading.Tasks.Task FlushUsage()
    {
        // nextUsageFlush is moved forward before sending, so a failing guard is retried at most
        // every five seconds.
        if(flushingUsage||closed)return;flushingUsage=true;nextUsageFlush=DateTime.UtcNow.AddSeconds(5);
        // Flush is given a send callback that returns the reply's Ok. Errors are swallowed so the
        // browser keeps running.
        try{await Task.Run(()=>usageSites.Flush(record=>client.Send(new GuardRequest{Command="usageReport",Usage=record}).Ok,DateTime.UtcNow));}catch{}
        finally{flushingUsage=false;}
    }
    /// <summary>
    /// With a one-second poll, a four-second window tolerates about three missed or failed replies
    /// before browsing pauses.
    /// </summary>
    private bool Fresh()=>DesktopSafety.IsReady(state,DateTime.UtcNow)&&DateTime.UtcNow-lastGood<TimeSpan.FromSeconds(4);
    /// <summary>
    /// The page is replaced with about:blank as well as hidden, so its scripts and media stop.
    /// clearing lets that blank navigation through NavigationStarting.
    /// </summary>
    private void SuspendPage(){if(web.CoreWebView2!=null){web.Stop();if(web.CoreWebView2.Source!="about:blank"){clearing=true;web.CoreWebView2.Navigate("about:blank");}}web.Visibility=Visibility.Hidden;}
    private bool Allowed(string url)=>Fresh()&&state.Mode!="locked"&&LessonPolicy.PageAllowed(url,state.Config);
    internal static bool IsCommunityRoute(string url)=>LessonPolicy.IsCommunityRoute(url);
    private bool ResourceAllowed(string url,CoreWebView2WebResourceContext context){
        // On a whitelisted site, any sub-resource is allowed, but a document must also pass the
        // page policy.
        if(PolicyRules.IsSiteAllowed(url,state.Config))return context!=CoreWebView2WebResourceContext.Document||LessonPolicy.PageAllowed(url,state.Config);
        if(!Uri.TryCreate(url,UriKind.Absolute,out var value)||value.Scheme!="https"||!string.IsNullOrEmpty(value.UserInfo)||!value.IsDefaultPort)return false;
        if(context is CoreWebView2WebResourceContext.Document or CoreWebView2WebResourceContext.Websocket or CoreWebView2WebResourceContext.Media)return false;
        string[] cdn={"fecdn.luogu.com.cn","cdn.luogu.com.cn","cdn.luogu.com","fe-static.luogu.com","cdn-static.luogu.com.cn","static.gespoj.com"};
        // The host is compared by its IDN form in lower case against a fixed static-host list.
        return cdn.Contains(value.IdnHost.ToLowerInvariant());}
    private void Navigate(string url){if(string.IsNullOrWhiteSpace(url))return;if(!url.Contains("://"))url="https://"+url.Trim();if(!Allowed(url)){Blocked(url,true);return;}if(web.CoreWebView2!=null){status.Text="家长网站白名单与监控事项正在生效 · 外部应用与下载已限制";web.CoreWebView2.Navigate(url);}}
    private async void Blocked(string url,bool userAction)
    {status.Text="此页面未获允许。请家长在学习白名单中核对域名，或为指定题解添加限时页面例外。";
        // The status line is always shown, but a report goes to the guard only for user-initiated
        // attempts in learning mode. It sends the host when the URL parses, otherwise the raw
        // text.
        if(!userAction||state==null||!PolicyRules.IsLearningMode(state.Mode))return;try{string target=Uri.TryCreate(url,UriKind.Absolute,out var parsed)?parsed.Host:url;await Task.Run(()=>client.Send(new GuardRequest{Command="report",Event=new GuardEvent{Kind="blocked_site",Target=target,Detail="学习浏览器：用户打开未获允许的页面",Outcome="已拦截"}}));}catch{}}
}
