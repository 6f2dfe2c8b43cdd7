/*
 * Gates parent-only actions behind sign-in and keeps the window's snapshot in step with the
 * background service. ParentAction runs inside AsParent, which signs in through AuthenticateAsync,
 * confirms the session with a checkParent request, and only then runs the work. Every request goes
 * through SendAsync, which tracks connection health and parent activity. RefreshAsync polls status
 * but gives way to parent work: parentBusy blocks it, and stateRevision makes it discard a reply
 * that arrives after a parent command changed state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace StudyGuard;

public sealed partial class MainWindow : Window
{
 private async Task ParentAction(string command,int minutes,string message)
 {
  await AsParent(async()=>
  {
   if(command=="startClass"||command=="startStudy")
   {
    Notice("正在检查学习工具…",false);
    var config=CloneConfig();
    // The checks run off the UI thread on a copy of the config; only error-level results block the
    // start.
    List<ClassroomCheck> checks=await Task.Run(()=>ClassroomChecks.Inspect(config));
    if(checks.Any(c=>c.Level=="error"))
    {
     new ClassroomCheckWindow(this,checks).ShowDialog();
     Notice("请先处理课前检查中的错误，再开始学习管控。",true);
     return;
    }
   }
   // A minutes value of -1 is sent as 0 minutes, and only startClass also marks it Permanent.
   var resp=await SendAsync(new GuardRequest{Command=command,Token=token,Minutes=minutes==ClassDuration.Permanent?0:minutes,Permanent=command=="startClass"&&minutes==ClassDuration.Permanent});
   if(Accept(resp))
   {
    // Bumping the revision makes any status poll already in flight drop its reply instead of
    // redrawing over this result.
    stateRevision++;
    DrawPage();
    Notice(message,false);
   }
  });
 }
 private async Task AsParent(Func<Task> work)
 {
  if(preview){PreviewNotice();return;}
  // Repeated clicks are ignored while a dialog or request is pending; the flag also pauses
  // RefreshAsync, and finally clears it even on failure.
  if(parentBusy)return;
  parentBusy=true;
  try
  {
   if(!await AuthenticateAsync())return;
   // A cached token is re-checked with the service before every action.
   var check=await SendAsync(new GuardRequest{Command="checkParent",Token=token});
   if(!Accept(check))return;
   await work();
  }
  catch(Exception ex){Notice("操作未完成："+ex.Message,true);}
  finally{parentBusy=false;}
 }
 private async Task<bool> AuthenticateAsync()
 {
  if(preview){PreviewNotice();return false;}
  ExpireParentSession();
  if(!string.IsNullOrEmpty(token))return true;
  if(!connectionOk)
  {
   var probe=await SendAsync(new GuardRequest{Command="status"});
   if(!Accept(probe))
   {
    Notice("后台未连接。请先启动完整程序或检查安装服务。",true);
    return false;
   }
  }
  if(!snapshot.ParentRegistered)
  {
   var registration=new ParentGateWindow(client.Send){Owner=this};
   if(registration.ShowDialog()!=true)return false;
   UseParentAuthorization(registration.Authorization);
   return true;
  }
  bool initialize=!snapshot.Initialized;
  var dialog=new PasswordDialog(this,initialize?"设置家长密码":"家长验证",initialize,false);
  if(dialog.ShowDialog()!=true)return false;
  var response=await SendAsync(new GuardRequest{Command=initialize?"initialize":"login",Password=dialog.Password});
  if(!Accept(response))return false;
  if(!response.Snapshot.ParentRegistered)
  {
   Notice("请先完成家长短信注册。",true);
   return false;
  }
  token=response.Token??"";
  // If initialize returns no token, one login with the same password is tried to obtain it.
  if(initialize && string.IsNullOrEmpty(token))
  {
   var recovery=await SendAsync(new GuardRequest{Command="login",Password=dialog.Password});
   if(!Accept(recovery))return false;
   token=recovery.Token??"";
  }
  lastParentUseUtc=DateTime.UtcNow;
  UpdateHeader();
  if(string.IsNullOrEmpty(token))
  {
   Notice("后台没有返回家长会话，请重新验证。",true);
   return false;
  }
  Notice(initialize?"家长密码已设置。请先配置学习应用，并检查课堂功能。":"家长验证成功，管理会话将在闲置后过期。",false);
  DrawPage();
  return true;
 }
 private async Task RefreshAsync(bool redraw)
 {
  if(preview){if(redraw)DrawPage();return;}
  if(requesting||parentBusy)return;
  requesting=true;
  try
  {
   ExpireParentSession();
   if(string.IsNullOrEmpty(token))return;
   int revision=stateRevision;
   var resp=await SendAsync(new GuardRequest{Command="status",Token=token});
   // A parent action that started or finished during the wait makes this reply stale.
   if(parentBusy||revision!=stateRevision)return;
   string before=snapshot.Mode;
   bool changed=Accept(resp);
   if(redraw || ((page=="首页" || (changed && page=="使用记录"))
    && (!InteractingWithPage() || before!=snapshot.Mode)))DrawPage();
  }
  finally{requesting=false;}
 }
 private async Task<GuardResponse> SendAsync(GuardRequest request)
 {
  // Preview has no client and sends nothing; callers treat the null like a failed request.
  if(preview){PreviewNotice();return null;}
  try
  {
   var response=await Task.Run(()=>client.Send(request));
   if(request.Command=="status")connectionOk=response!=null&&response.Ok&&response.Snapshot!=null;
   // Successful token-bearing commands refresh lastParentUseUtc, but status and usageQuery polls
   // do not.
   if(response!=null&&response.Ok&&request.Command!="status"&&request.Command!="usageQuery"&&!string.IsNullOrEmpty(request.Token))
    lastParentUseUtc=DateTime.UtcNow;
   return response;
  }
  catch(Exception ex)
  {
   connectionOk=false;
   UpdateHeader();
   Notice("无法连接后台："+ex.Message,true);
   // Failures return null rather than throwing, so callers must handle a null response.
   return null;
  }
 }
}
