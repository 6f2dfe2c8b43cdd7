/*
 * Builds a WPF settings panel where a parent first checks the cloud vision service, then turns
 * screenshot uploads on or off and picks which sources to include. The check button calls the
 * injected checker, stores the result in availability, and ApplyAvailability then turns every
 * control on or off from availability, busy and parentReady. Save builds a VisionSettingsChange,
 * passes it to the injected saver, and trusts the returned snapshot only if it repeats the
 * requested on/off state. The busy flag keeps a check and a save from overlapping. Deactivate, run
 * on Unloaded, cancels a pending check and stops later UI updates.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using StudyGuard.Core;
namespace StudyGuard {
public sealed class VisionSettingsPanel : StackPanel {
 readonly Func<CancellationToken,Task<VisionServiceAvailability>> checker;
 readonly Func<VisionSettingsChange,Task<GuardResponse>> saver;
 readonly CancellationTokenSource cancellation=new CancellationTokenSource();
 readonly TextBlock serviceStatus=new TextBlock(),feedback=new TextBlock();
 readonly CheckBox enabled,browser;
 readonly System.Collections.Generic.Dictionary<string,CheckBox> choices=new System.Collections.Generic.Dictionary<string,CheckBox>();
 readonly Button checkButton,saveButton;
 /// <summary>
 /// availability starts as Unknown, so uploads cannot be switched on until a check returns Ready.
 /// resetting blocks the Checked handler from reacting while it undoes a tick itself.
 /// </summary>
 bool busy,closed,resetting;readonly bool parentReady;VisionServiceAvailability availability=VisionServiceAvailability.Unknown;
 public VisionSettingsPanel(GuardSnapshot state,Func<CancellationToken,Task<VisionServiceAvailability>> checker,Func<VisionSettingsChange,Task<GuardResponse>> saver){
  // Any missing input fails construction with one ArgumentException.
  if(state==null||state.Config==null||checker==null||saver==null) throw new ArgumentException("画面识别设置不完整。");
  this.checker=checker;this.saver=saver;parentReady=state.Initialized&&state.ParentRegistered;
  Children.Add(Label("AI 画面辅助识别",20,true));
  Children.Add(Label("每 3 分钟一次 · 账号每天最多 60 次 · 仅学习时段",12,false));
  serviceStatus.TextWrapping=TextWrapping.Wrap;serviceStatus.Margin=new Thickness(0,10,0,12);serviceStatus.Foreground=Brush("#526F70");
  Children.Add(serviceStatus);checkButton=Action("检查服务状态",async()=>await CheckServiceAsync(),false);Children.Add(checkButton);
  Children.Add(Label("检查只查询平台连接状态，不上传画面，也不代表账号已获额度授权。",12,false));
  enabled=new CheckBox{Content="开启云端画面识别，并同意上传下方选定的学习画面",IsChecked=state.Config.CloudVisionEnabled,FontSize=14,Margin=new Thickness(0,12,0,12)};
  // Ticking while the service is not Ready is undone at once and explained in feedback. A setting
  // that was already on when loaded stays ticked, so it can still be turned off.
  Children.Add(enabled);enabled.Checked+=(sender,e)=>{if(resetting)return;if(availability!=VisionServiceAvailability.Ready){resetting=true;enabled.IsChecked=false;resetting=false;feedback.Text="请先检查服务状态，平台接通后再选择开启。";}ApplyAvailability();};
  enabled.Unchecked+=(sender,e)=>ApplyAvailability();
  Children.Add(Label("需要已绑定家长手机，且账号已由管理员开通 AI 额度。只采集选定的前台学习窗口；不采集摄像头、麦克风或整个桌面，学生端持续显示抽检状态。",12,false));
  browser=new CheckBox{Content="内置学习浏览器（跳过登录、支付、密码表单和嵌入页面）",IsChecked=state.Config.CloudVisionBrowser,Margin=new Thickness(0,4,0,10)};Children.Add(browser);
  // Only enabled apps that are not of kind "meeting" and not excluded by
  // CloudVisionCapture.ExcludedProcess become choices, keyed by app Id.
  foreach(var app in state.Config.Apps.Where(a=>a.Enabled&&a.Kind!="meeting"&&!CloudVisionCapture.ExcludedProcess(a.Path))){
   var check=new CheckBox{Content=app.Name,IsChecked=state.Config.CloudVisionAppIds.Contains(app.Id),Margin=new Thickness(0,0,0,8)};choices[app.Id]=check;Children.Add(check);
  }
  Children.Add(Label("仅列出可抽检的学习应用。腾讯会议、聊天软件与外部浏览器不参与；请仅选择不含私人内容的画面，自动过滤无法覆盖所有情形。",11,false));
  Children.Add(Label("截图经 HTTPS 发送至服务端及阿里云百炼；APP 和本服务不保存原图，只记录时间与类别。云平台按其服务条款处理。识别结果供家长核对，不自动锁屏或发送短信。",11,false));
  if(state.Vision!=null)Children.Add(Label("本机今日已提交："+state.Vision.UsedToday+" / 60 次；账号多台设备共用额度。\n"+state.Vision.Message,12,false));
  feedback.TextWrapping=TextWrapping.Wrap;feedback.Margin=new Thickness(0,10,0,12);feedback.Foreground=Brush("#526F70");Children.Add(feedback);
  saveButton=Action("保存设置",async()=>await SaveAsync(),true);Children.Add(saveButton);
  // Closing the panel cancels any check still in progress. The last call gives the controls their
  // starting state.
  Unloaded+=(sender,e)=>Deactivate();ApplyAvailability();
 }
 static SolidColorBrush Brush(string color){return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));}
 static TextBlock Label(string text,double size,bool bold){
  return new TextBlock{Text=text,FontSize=size,FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal,Foreground=Brush("#18383B"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,10)};
 }
 static Button Action(string title,Action action,bool primary){
  var button=new Button{Content=title,Padding=new Thickness(18,10,18,10),HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,0,0,10),Background=primary?Brush("#00796F"):Brushes.White,Foreground=primary?Brushes.White:Brush("#18383B"),BorderBrush=Brush("#DEE8E6")};
  button.Click+=(sender,e)=>action();return button;
 }
 /// <summary>
 /// Turning on needs Ready, but turning off is always allowed. Example: the service is
 /// NotConfigured and the saved setting is on. The checkbox stays usable and Save is disabled.
 /// After the parent unticks, the checkbox becomes disabled and Save becomes enabled.
 /// </summary>
 void ApplyAvailability(){
  if(closed)return;bool ready=availability==VisionServiceAvailability.Ready;
  serviceStatus.Text=ready?
   "平台已接通。实际使用仍需管理员为此家长账号开通有效额度。":
   availability==VisionServiceAvailability.NotConfigured?
    "平台尚未接通，暂时不能开启。已有开启设置仍可关闭，本地学习限制不受影响。":
    "服务状态待确认，请先点击“检查服务状态”。确认接通前暂不能开启，已有开启设置仍可关闭。";
  enabled.IsEnabled=parentReady&&!busy&&(ready||enabled.IsChecked==true);
  checkButton.IsEnabled=!busy;saveButton.IsEnabled=parentReady&&!busy&&(enabled.IsChecked!=true||ready);
  browser.IsEnabled=busy?false:ready;foreach(var check in choices.Values)check.IsEnabled=busy?false:ready;
 }
 /// <summary>
 /// Safe to call more than once. Only the first call cancels the token.
 /// </summary>
 public void Deactivate(){if(closed)return;closed=true;cancellation.Cancel();}
 public async Task CheckServiceAsync(){
  if(busy||closed)return;busy=true;ApplyAvailability();feedback.Text="正在检查服务状态…";
  try{availability=await checker(cancellation.Token);if(!closed)feedback.Text=availability==VisionServiceAvailability.Unknown?"暂时无法确认服务状态，请稍后重试。":"检查完成。未上传画面，未查询或消耗账号额度。";}
  catch{availability=VisionServiceAvailability.Unknown;if(!closed)feedback.Text="暂时无法确认服务状态，请稍后重试。";}
  finally{busy=false;ApplyAvailability();}
 }
 public async Task SaveAsync(){
  // These checks repeat the button-state rules in code, because SaveAsync is public and can run
  // without a click.
  if(busy||closed)return;if(!parentReady){feedback.Text="请先完成家长注册并设置密码。";return;}
  if(enabled.IsChecked==true&&availability!=VisionServiceAvailability.Ready){feedback.Text="平台状态尚未确认，暂时不能保存开启设置；可以关闭此功能。";return;}
  // All shown app Ids go in VisibleAppIds, and only the ticked ones go in SelectedAppIds.
  var change=new VisionSettingsChange{Enabled=enabled.IsChecked==true,Browser=browser.IsChecked==true,VisibleAppIds=choices.Keys.ToList(),
   SelectedAppIds=choices.Where(c=>c.Value.IsChecked==true).Select(c=>c.Key).ToList()};
  // Turning on needs at least one source, either the browser or one app.
  if(change.Enabled&&!change.Browser&&change.SelectedAppIds.Count==0){feedback.Text="请至少选择一种学习画面。";return;}
  busy=true;ApplyAvailability();feedback.Text="正在保存…";
  // The save counts as done only if the snapshot exists, is parent-registered, has a Config, and
  // its CloudVisionEnabled matches the request. Otherwise the response Error is shown, or a
  // fallback message when there is no response at all.
  try{var response=await saver(change);if(closed)return;feedback.Text=response==null||!response.Ok||response.Snapshot==null||!response.Snapshot.ParentRegistered||response.Snapshot.Config==null||response.Snapshot.Config.CloudVisionEnabled!=change.Enabled?(response!=null?response.Error??"设置未保存，请重新验证后重试。":"后台未确认保存，请稍后重试。"):(change.Enabled?"已保存。实际抽检仍需有效账号额度，结果供家长核对。":"已关闭 AI 画面识别。");}
  catch(Exception e){if(!closed)feedback.Text="设置未保存："+e.Message;} finally{busy=false;ApplyAvailability();}
 }
}}
namespace StudyGuard {
/// <summary>
/// What the vision panel asks to save: the switch, the browser source, the app ids it showed and
/// those of them ticked (ids it did not show are left as they are).
/// </summary>
public sealed class VisionSettingsChange{
 public bool Enabled;public bool Browser;public System.Collections.Generic.List<string> VisibleAppIds;public System.Collections.Generic.List<string> SelectedAppIds;
}}
