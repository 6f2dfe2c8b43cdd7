/*
 * Decides whether the guard is ready, whether the camera may be used, how loud speech may be, and
 * what the watcher does with the foreground program, all from a GuardSnapshot.
 */
using System;
using System.Linq;
using StudyGuard.Core;
namespace StudyGuard {
public static class DesktopSafety {
 public static bool IsReady(GuardSnapshot state,DateTime now){
  return state!=null&&state.Initialized&&state.ParentRegistered&&!state.Maintenance
   &&state.Config!=null&&HealthRules.IsFresh(state.Health,now)&&state.Health.Status!="degraded";
 }
 /// <summary>
 /// The camera needs a ready guard, "class" mode, and CameraEnabled set in config.
 /// </summary>
 public static bool CanUseCamera(GuardSnapshot state,DateTime now){return IsReady(state,now)&&state.Mode=="class"&&state.Config.CameraEnabled;}
 /// <summary>
 /// The volume is kept between 0 and 85. For example, 120 becomes 85 and -5 becomes 0.
 /// </summary>
 public static int SpeechVolume(int configured){return Math.Min(85,Math.Max(0,configured));}
 /// <summary>
 /// "chrome" for chrome.exe, "edge" for msedge.exe, "other" for another browser, else null. The
 /// name is cut on both separators, as CloudVisionCapture does.
 /// </summary>
 public static string Browser(string path){string name=(path??"").Trim();name=name.Substring(name.LastIndexOfAny(new[]{'\\','/'})+1).ToLowerInvariant();
  return name=="chrome.exe"?"chrome":name=="msedge.exe"?"edge":name.EndsWith(".exe",StringComparison.Ordinal)&&CloudVisionCapture.BrowserNames.Contains(name.Substring(0,name.Length-4))?"other":null;}
 /// <summary>
 /// What the watcher does with one look at the foreground program (path; browser is set when it is
 /// a browser whose address was read). While usage is recorded: the site, or once per run another
 /// normal application. While the external browser switch is on in a learning mode: a page the
 /// lesson policy refuses closes the window and is reported instead of recorded. While a check is
 /// due: the enabled, unexpired app rule of this path that the parent chose for the AI check.
 /// </summary>
 public static DesktopLook Look(GuardSnapshot state,string path,ExternalBrowserSample browser,DateTime now){
  var look=new DesktopLook();if(state==null||state.Config==null||string.IsNullOrEmpty(path))return look;
  look.Close=browser!=null&&state.Config.ExternalBrowserControl&&PolicyRules.IsLearningMode(state.Mode)&&!LessonPolicy.PageAllowed(browser.Url,state.Config);
  look.RecordSite=state.UsageRecording&&browser!=null&&!look.Close;
  look.RecordApp=state.UsageRecording&&Browser(path)==null&&UsageStore.IsNormalApplication(path);
  if(VisionRules.Ready(state,now)&&!CloudVisionCapture.ExcludedProcess(path))look.VisionAppId=state.Config.Apps.Where(a=>a!=null&&a.Enabled&&PolicyRules.IsNotExpired(a.ExpiresUtc)&&string.Equals(a.Path,path,StringComparison.OrdinalIgnoreCase)&&state.Config.CloudVisionAppIds.Contains(a.Id)).Select(a=>a.Id).FirstOrDefault();
  return look;
 }
}
/// <summary>
/// DesktopSafety.Look's answer: VisionAppId is null when no AI check is due.
/// </summary>
public sealed class DesktopLook{
 public bool RecordSite;public bool RecordApp;public bool Close;public string VisionAppId;
}
public sealed class ExternalBrowserSample{
 public string Browser;public string Url;public IntPtr Window;public int ProcessId;
}}
