/*
 * Decides whether the guard is ready, whether the camera may be used, and how loud speech may be,
 * all from a GuardSnapshot.
 */
using System;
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
}
public sealed class ExternalBrowserSample{
 public string Browser;public string Url;public IntPtr Window;public int ProcessId;
}}
