/*
 * Shows the student a window that asks the guard service for its status when loaded and then every
 * two seconds, turning each reply into a one-line state summary and a panel of launch buttons.
 * Refresh runs the blocking status call off the UI thread, and a flag skips any tick that arrives
 * while an earlier call is still pending. The buttons are rebuilt only when the configuration or
 * an entry's expiry state changes. The whole panel is disabled unless the service reports a
 * usable, fresh, non-degraded state, and the timer stops when the window closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace StudyGuard{public sealed class StudentWindow:Window{readonly GuardClient client;readonly TextBlock state=new TextBlock{FontSize=14,Foreground=Brushes.SlateGray,Margin=new Thickness(0,12,0,20),TextWrapping=TextWrapping.Wrap};readonly WrapPanel links=new WrapPanel();readonly System.Windows.Threading.DispatcherTimer timer=new System.Windows.Threading.DispatcherTimer();bool polling;string previous;public StudentWindow(GuardClient client){this.client=client;Title="珅泽守护 · 学习入口";Width=830;Height=630;MinWidth=580;MinHeight=420;WindowStartupLocation=WindowStartupLocation.CenterScreen;Background=new SolidColorBrush(Color.FromRgb(244,247,252));FontFamily=new FontFamily("Microsoft YaHei UI");var stack=new StackPanel{Margin=new Thickness(26)};stack.Children.Add(new TextBlock{Text="开始今天的学习",FontSize=28,FontWeight=FontWeights.Bold});stack.Children.Add(state);stack.Children.Add(links);stack.Children.Add(new TextBlock{Text="这台电脑由家长管理，访问限制与事件记录状态会在此显示。\n需要修改允许的应用时，请家长通过 Ctrl＋Alt＋P 验证。",Margin=new Thickness(0,25,0,0),Foreground=Brushes.SlateGray,TextWrapping=TextWrapping.Wrap});Content=new ScrollViewer{Content=stack,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};Loaded+=async(_,__)=>await Refresh();timer.Interval=TimeSpan.FromSeconds(2);timer.Tick+=async(_,__)=>await Refresh();timer.Start();Closed+=(_,__)=>timer.Stop();}
/// <summary>
/// Links stay enabled only when the service is initialized, a parent is registered, maintenance is
/// off, the mode is not locked, and health is fresh and not degraded; a failed or empty reply, or
/// any exception, disables them and shows a message instead. The state text is updated on every
/// tick, before the signature check. The signature joins the serialized config with each site's and
/// app's expiry flag, so an entry that expires between ticks forces a rebuild even when the config
/// text is unchanged. Only entries that are both enabled and unexpired get buttons. The finally
/// block clears the flag even after the early returns.
/// </summary>
async System.Threading.Tasks.Task Refresh(){if(polling)return;polling=true;try{var response=await System.Threading.Tasks.Task.Run(()=>client.Send(new GuardRequest{Command="status"}));if(!response.Ok||response.Snapshot==null){state.Text="后台状态待确认，请联系家长。";links.IsEnabled=false;return;}var snapshot=response.Snapshot;bool ready=snapshot.Initialized&&snapshot.ParentRegistered&&!snapshot.Maintenance&&snapshot.Mode!="locked"&&HealthRules.IsFresh(snapshot.Health,DateTime.UtcNow)&&snapshot.Health.Status!="degraded";links.IsEnabled=ready;state.Text=!snapshot.ParentRegistered?"请先由家长打开珅泽守护，完成手机号注册和短信验证。":HealthRules.Label(snapshot.Health,DateTime.UtcNow)+" · "+(snapshot.Maintenance?"维护中":snapshot.Mode=="class"?"课堂管控中 · 访问拦截会记录":snapshot.Mode=="study"?"作业管控中 · 白名单持续生效 · 在座提醒暂停":snapshot.Mode=="locked"?"家长已锁定":"当前未开启课堂管控")+(snapshot.Config.QuietAlerts?" · 静默提醒":"")+(snapshot.Config.CameraEnabled?" · 在座检测已开启设置，实际采集以检测窗口为准":" · 摄像头检测关闭");var signature=JsonCodec.Serialize(snapshot.Config)+string.Join("|",snapshot.Config.Sites.Select(a=>PolicyRules.IsNotExpired(a.ExpiresUtc).ToString()))+string.Join("|",snapshot.Config.Apps.Select(a=>PolicyRules.IsNotExpired(a.ExpiresUtc).ToString()));if(signature==previous)return;previous=signature;links.Children.Clear();foreach(var item in snapshot.Config.Sites.Where(a=>a.Enabled&&PolicyRules.IsNotExpired(a.ExpiresUtc)))Add(item.Name,"学习网站",()=>new LearningWindow(client,"https://"+item.Host).Show());foreach(var item in snapshot.Config.Apps.Where(a=>a.Enabled&&PolicyRules.IsNotExpired(a.ExpiresUtc)))Add(item.Name,"学习应用",()=>DesktopActions.LaunchApp(item,client));if(links.Children.Count==0)links.Children.Add(new TextBlock{Text="家长还没有添加可用的学习入口。"});}catch(Exception ex){state.Text="暂时无法读取学习入口："+ex.Message;links.IsEnabled=false;}finally{polling=false;}}
/// <summary>
/// Each button shows the entry name above its kind label, and a click runs the captured action,
/// which opens the site over https in a learning window or launches the app.
/// </summary>
void Add(string title,string kind,Action action){var panel=new StackPanel();panel.Children.Add(new TextBlock{Text=title,FontSize=16,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap});panel.Children.Add(new TextBlock{Text=kind,Foreground=Brushes.SlateGray,Margin=new Thickness(0,8,0,0)});var button=new Button{Content=panel,Width=235,MinHeight=85,Margin=new Thickness(0,0,14,14),Padding=new Thickness(18),Background=Brushes.White,BorderBrush=new SolidColorBrush(Color.FromRgb(220,229,248)),HorizontalContentAlignment=HorizontalAlignment.Left};button.Click+=(_,__)=>action();links.Children.Add(button);}}}
