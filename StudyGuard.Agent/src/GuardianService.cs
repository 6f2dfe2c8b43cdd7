/*
 * Runs a background guard, either as a Windows service or as one portable instance per session,
 * that repeatedly ticks a policy engine, closes interactive processes the current mode and app
 * rules do not permit, and answers JSON requests over a named pipe. GuardHost owns one GuardEngine
 * and one ProcessGuard. Its main loop, four pipe threads and an optional notification thread share
 * the engine. The main loop and pipe threads take the engine only under one lock, and pipe
 * responses carry the health record the main loop last published. ProcessGuard judges each process
 * by Windows-path rules, hash-verified app rules, tracked compiler descendants and meeting-app
 * ancestry, caching hashes by process id and creation time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using StudyGuard;

namespace StudyGuard {
public class AgentProgram {
 public static int Main(string[] args) {
  // A "--service" argument anywhere in the list selects the service path; without it the agent
  // runs in portable mode.
  bool service=Array.IndexOf(args,"--service")>=0;
  if(service) { ServiceBase.Run(new GuardianService()); return 0; }
  bool created;
  // The named mutex in the Local namespace limits portable mode to one agent per session; a second
  // instance sees created false and exits with 0.
  using(new Mutex(true,"Local\\StudyGuard.Portable.Agent",out created)) {
   if(!created) return 0;
   // Any exception that escapes Run is written to agent-error.txt beside the executable, and the
   // process returns 1.
   try { new GuardHost(false).Run(); return 0; }
   catch(Exception ex){ File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"agent-error.txt"),ex.ToString()); return 1; }
  }
 }
}

/// <summary>
/// OnStart runs the host on a background thread so the start callback returns promptly; stop and
/// shutdown only raise the host's stopping flag.
/// </summary>
public class GuardianService:ServiceBase {
 GuardHost host;
 public GuardianService(){ServiceName="StudyGuard";CanStop=true;CanShutdown=true;}
 protected override void OnStart(string[] args){
  host=new GuardHost(true); var thread=new Thread(host.Run){IsBackground=true}; thread.Start();
 }
 protected override void OnStop(){ if(host!=null) host.Stop(); }
 protected override void OnShutdown(){ OnStop(); }
}

public class GuardHost {
 readonly bool service; readonly string pipeName; readonly bool enforceProcesses;
 /// <summary>
 /// The gate lock guards the main loop's and the pipe threads' calls into the engine.
 /// </summary>
 readonly GuardEngine engine; readonly ProcessGuard guard; readonly object gate=new object();
 /// <summary>
 /// Health is replaced as a whole object on each pass and read by pipe threads without taking the
 /// lock.
 /// </summary>
 volatile bool stopping; volatile GuardHealth health = new GuardHealth();
 /// <summary>
 /// Derives the data directory and pipe name from the mode and always enforces; the four-argument
 /// form allows a test host that never closes processes.
 /// </summary>
 public GuardHost(bool service):this(service,GuardPaths.DataDirectory(service),GuardPaths.PipeName(service),true){}
 public GuardHost(bool service,string dataDirectory,string pipeName,bool enforceProcesses){
  this.service=service;this.pipeName=pipeName;this.enforceProcesses=enforceProcesses;
  engine=new GuardEngine(dataDirectory,service);guard=new ProcessGuard(engine,service);
 }
 /// <summary>
 /// Only sets a flag that the loops check between iterations; a pipe thread blocked waiting for a
 /// client stays blocked, but as a background thread it does not keep the process alive.
 /// </summary>
 public void Stop(){ stopping=true; }
 public void Run() {
  // Four server threads each create their own pipe instance, well under the limit of 8 passed when
  // each instance is created.
  for(int i=0;i<4;i++){var t=new Thread(PipeLoop){IsBackground=true};t.Start();}
  if(enforceProcesses){var n=new Thread(NotifyLoop){IsBackground=true};n.Start();}
  DateTime nextCompanion=DateTime.MinValue;
  var watch=new CompanionWatch();
  bool started=false;
  while(!stopping){
   // The startup policy is applied once, on the first pass, and only when enforcing; Tick and
   // GetSnapshot run under the same lock so the snapshot reflects that tick.
   try{ GuardSnapshot state; lock(gate){ if(enforceProcesses&&!started){engine.ApplyStartupPolicy(DateTime.UtcNow);} started=true; engine.Tick(DateTime.UtcNow); state=engine.GetSnapshot(); }
    string[] required=new[]{"StudyGuard.exe","StudyGuard.Watch.exe","StudyGuard.Setup.exe","StudyGuard.Core.dll"};
    // A missing component throws before Enforce runs, so that pass closes nothing; the catch below
    // marks health degraded and records the error.
    if(enforceProcesses) foreach(string file in required) if(!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,file))) throw new IOException("缺少管理组件 "+file+"，已暂停新的管控操作。请从完整安装包修复。");
    int failed=0;
    // Enforcement needs an initialized, parent-registered, non-maintenance, non-idle state;
    // otherwise Reset drops the compiler family and hash caches.
    if(enforceProcesses && state.Initialized && state.ParentRegistered && !state.Maintenance && state.Mode!="idle") failed=guard.Enforce(state);
    else guard.Reset();
    // The companion check runs only in service mode outside maintenance, and at most about once
    // every 3 seconds, because nextCompanion holds the time of the last check.
    if(enforceProcesses&&service&&!state.Maintenance&&DateTime.UtcNow-nextCompanion>TimeSpan.FromSeconds(3)){
     nextCompanion=DateTime.UtcNow;
     // An event is recorded only when the watch reports, from the active session and the launch
     // result, that the companion had to be restarted.
     if(watch.Observe(SessionLauncher.ActiveSession(),SessionLauncher.EnsureCompanion())) lock(gate){engine.Record(new GuardEvent{Kind="system",Target="守护界面",Detail="学习守护的托盘与界面进程被结束，后台已自动重新启动。",Outcome="已自动重启"});}
    }
    int unverified=guard.UnverifiedProcesses;
    // Status precedence is test, maintenance, degraded, limited, active, then ready; for example,
    // with failed 0 and unverified 2 the status is "limited" and the message gives the count 2.
    health=new GuardHealth{Status=!enforceProcesses?"test":state.Maintenance?"maintenance":failed>0?"degraded":unverified>0?"limited":(state.Initialized&&state.Mode!="idle")?"active":"ready",LastCheckUtc=DateTime.UtcNow.ToString("o"),FailedBlocks=failed,Message=!enforceProcesses?"隔离测试后台，未执行实际拦截":failed>0?"有 "+failed+" 个未获允许的程序关闭失败，请家长检查权限。":unverified>0?"有 "+unverified+" 个交互进程因权限限制无法核实身份，可能包含受保护的系统组件。已继续执行可核实的白名单限制；当前保护范围不完整，请家长检查。":"最近一次后台检查完成；不能保证阻止管理员绕过。"};
   }catch(Exception ex){health=new GuardHealth{Status="degraded",LastCheckUtc=DateTime.UtcNow.ToString("o"),Message=ex.Message};try{lock(gate){engine.Record(new GuardEvent{Kind="system",Target="后台检查",Detail=ex.Message,Outcome="检查失败，请家长处理"});}}catch{}}
   // Checks repeat roughly every 700 ms plus the time the pass took.
   Thread.Sleep(700);
  }
 }
 /// <summary>
 /// Handles one pending notification at a time: it waits 5 seconds when none is due and 1.5 seconds
 /// after each send, and a failed send is completed with the pending-confirmation result.
 /// </summary>
 void NotifyLoop(){
  while(!stopping){ PendingNotification item=null; try{item=engine.TakeNotification(DateTime.UtcNow);}catch{}
   if(item==null){Thread.Sleep(5000);continue;}
   string result; try{result=engine.SendNotification(item);}catch{result="结果待确认";}
   try{engine.CompleteNotification(item.Id,result,DateTime.UtcNow);}catch{}
   Thread.Sleep(1500);
  }
 }
 /// <summary>
 /// Each iteration serves exactly one request line on a fresh pipe instance and then disposes it;
 /// any error pauses 150 ms before the next instance.
 /// </summary>
 void PipeLoop() {
  while(!stopping) {
   try {
     var security=new PipeSecurity();
     // Inherited rules are dropped, so only the three rules added below apply.
     security.SetAccessRuleProtection(true,false);
     security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),PipeAccessRights.FullControl,AccessControlType.Allow));
     security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null),PipeAccessRights.FullControl,AccessControlType.Allow));
     // In service mode any authenticated user may read and write; in portable mode only the
     // agent's own user has access.
     security.AddAccessRule(new PipeAccessRule(service?new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid,null):WindowsIdentity.GetCurrent().User,service?PipeAccessRights.ReadWrite:PipeAccessRights.FullControl,AccessControlType.Allow));
     using(var pipe=NamedPipeServerStreamAcl.Create(pipeName,PipeDirection.InOut,8,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,65536,65536,security)) {
      pipe.WaitForConnection();
      // After 6 seconds the timer disposes the pipe, so a stalled read or write throws into the
      // outer catch and the thread moves on to a new instance.
      using(var timeout=new Timer(_=>{try{pipe.Dispose();}catch{}},null,6000,Timeout.Infinite)){
      // A request is one UTF-8 line of at most 262144 bytes.
      string json=ReadBoundedLine(pipe,262144);bool admin=false;bool remote=false;
      // Impersonates the client to read its administrator and network-logon membership; if
      // impersonation fails the client is treated as remote.
      try{pipe.RunAsClient(()=>{using(var id=WindowsIdentity.GetCurrent()){var role=new WindowsPrincipal(id);admin=role.IsInRole(WindowsBuiltInRole.Administrator);remote=role.IsInRole(new SecurityIdentifier(WellKnownSidType.NetworkSid,null));}});}catch{remote=true;}
      // Remote clients get no reply, and the using blocks dispose the pipe.
      if(remote) continue;
      GuardResponse response;
      // When enforcing, the report, visionAnalyze and usageReport commands are answered only for a
      // client that NativeProcess accepts as a reporter from the agent's directory; a null request
      // goes on to the engine.
      try{var request=JsonCodec.Deserialize<GuardRequest>(json);if(enforceProcesses&&request!=null&&(request.Command=="report"||request.Command=="visionAnalyze"||request.Command=="usageReport")&&!NativeProcess.IsTrustedReporter(pipe,AppDomain.CurrentDomain.BaseDirectory)){response=new GuardResponse{Ok=false,Error="事件上报来源无法验证。"};}else{
      lock(gate) response=engine.Handle(request,admin);}if(response.Snapshot!=null)response.Snapshot.Health=health;}
      catch(Exception){response=new GuardResponse{Ok=false,Error="请求格式无效。"};}
      // The reply is one newline-terminated JSON line, matching the request framing.
      byte[] bytes=Encoding.UTF8.GetBytes(JsonCodec.Serialize(response)+"\n");
      pipe.Write(bytes,0,bytes.Length);pipe.Flush();
      }
     }
   } catch(Exception){ if(!stopping) Thread.Sleep(150); }
  }
 }
 /// <summary>
 /// Reads one byte at a time and returns the text before the first newline; end of stream throws,
 /// and max bytes without a newline also throws, so with max 3 "ab\n" yields "ab" while "abc"
 /// fails.
 /// </summary>
 static string ReadBoundedLine(Stream stream,int max) {
  using(var buffer=new MemoryStream()){
   for(int i=0;i<max;i++){ int value=stream.ReadByte(); if(value<0) throw new IOException("连接结束"); if(value=='\n') return Encoding.UTF8.GetString(buffer.ToArray()); buffer.WriteByte((byte)value); }
   throw new InvalidDataException("请求过长");
  }
 }
}

public class ProcessGuard {
 /// <summary>
 /// A name in this set is exempt only when IsTrustedSystemPath also finds it in one of the expected
 /// locations under the Windows directory.
 /// </summary>
 static readonly System.Collections.Generic.HashSet<string> essential=new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase){"explorer.exe","winlogon.exe","csrss.exe","dwm.exe","fontdrvhost.exe","conhost.exe","ctfmon.exe","sihost.exe","taskhostw.exe","runtimebroker.exe","dllhost.exe","applicationframehost.exe","startmenuexperiencehost.exe","shellexperiencehost.exe","searchhost.exe","searchapp.exe","searchui.exe","textinputhost.exe","securityhealthsystray.exe","securityhealthhost.exe","audiodg.exe","useroobebroker.exe","svchost.exe","consent.exe","logonui.exe","lockapp.exe","smartscreen.exe","rdpclip.exe","systemsettings.exe","systemsettingsbroker.exe","chsime.exe","chtime.exe"};
 readonly GuardEngine engine; readonly bool service; public int UnverifiedProcesses{get;private set;}
 /// <summary>
 /// Maps process ids of compilers and their descendants to creation times, so a reused pid with a
 /// different creation time is not treated as a member.
 /// </summary>
 readonly System.Collections.Generic.Dictionary<int,long> compilerFamily=new System.Collections.Generic.Dictionary<int,long>();
 /// <summary>
 /// Last alert time per executable path, limiting blocked-app events to one per path every 20
 /// seconds.
 /// </summary>
 readonly System.Collections.Generic.Dictionary<string,DateTime> alerts=new System.Collections.Generic.Dictionary<string,DateTime>(StringComparer.OrdinalIgnoreCase);
 readonly string home=Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\')+"\\";
 readonly string windows=Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\')+"\\";
 readonly System.Collections.Generic.Dictionary<int,HashStamp> hashes=new System.Collections.Generic.Dictionary<int,HashStamp>();
 class HashStamp{public long Created;public string Path;public string Hash;}
 /// <summary>
 /// Mode plus each active compiler rule's path and hash; a change in this text clears the compiler
 /// family.
 /// </summary>
 string compilerPolicy="";
 public ProcessGuard(GuardEngine engine,bool service){this.engine=engine;this.service=service;}
 public void Reset(){compilerFamily.Clear();hashes.Clear();compilerPolicy="";UnverifiedProcesses=0;}
 public int Enforce(GuardSnapshot state) {
  // Returns how many kills failed, and recounts processes whose identity could not be read.
  UnverifiedProcesses=0;
  if(state==null||!state.ParentRegistered) return 0;
  int failed=0;
  // A portable agent only inspects processes in its own session; the service inspects every
  // interactive session.
  int sessionId=Process.GetCurrentProcess().SessionId;Process[] processes=Process.GetProcesses();var seen=new System.Collections.Generic.HashSet<int>();
  try{
   string policy=state.Mode+"|"+string.Join("|",state.Config.Apps.FindAll(a=>a.Enabled&&PolicyRules.IsNotExpired(a.ExpiresUtc)&&a.Kind=="compiler").ConvertAll(a=>a.Path+":"+a.Sha256));
   if(policy!=compilerPolicy){compilerFamily.Clear();compilerPolicy=policy;}
   // In learning modes, running processes whose image and hash match an active compiler rule are
   // added to the family before the main pass, so their children can pass the ancestry check.
   if(PolicyRules.IsLearningMode(state.Mode)) foreach(var candidate in processes) try{
    if(candidate.SessionId==0||(!service&&candidate.SessionId!=sessionId)) continue;
    string image=NativeProcess.GetPath(candidate.Id);
    foreach(var rule in state.Config.Apps) if(rule.Enabled&&PolicyRules.IsNotExpired(rule.ExpiresUtc)&&rule.Kind=="compiler"&&string.Equals(image,rule.Path,StringComparison.OrdinalIgnoreCase)&&VerifyHash(candidate.Id,image,rule.Sha256)) compilerFamily[candidate.Id]=NativeProcess.GetCreated(candidate.Id);
   }catch{}
   foreach(var process in processes) {
    try {
    seen.Add(process.Id);
    // Skips pids 0 through 4 and anything in session 0.
    if(process.Id<=4||process.SessionId==0||(!service&&process.SessionId!=sessionId)) continue;
    string path=NativeProcess.GetPath(process.Id);
    // A process whose path cannot be read is counted as unverified and left running.
    if(string.IsNullOrEmpty(path)){UnverifiedProcesses++;continue;}
    string name=Path.GetFileName(path);
    // An elevated process named StudyGuard*.exe is skipped wherever it runs from.
    if(NativeProcess.IsElevated(process.Id)&&name.StartsWith("StudyGuard",StringComparison.OrdinalIgnoreCase)&&name.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))continue;
    // The agent's own components are exempt only when they run from its own directory.
    if(string.Equals(Path.GetDirectoryName(path).TrimEnd('\\')+"\\",home,StringComparison.OrdinalIgnoreCase)){
      if(name.Equals("StudyGuard.exe",StringComparison.OrdinalIgnoreCase)||name.Equals("StudyGuard.Watch.exe",StringComparison.OrdinalIgnoreCase)||name.Equals("StudyGuard.Setup.exe",StringComparison.OrdinalIgnoreCase)||name.Equals("StudyGuard.Updater.exe",StringComparison.OrdinalIgnoreCase)||name.Equals("StudyGuard.Agent.exe",StringComparison.OrdinalIgnoreCase)) continue;
     }
     if(IsTrustedSystemPath(path,windows)) continue;
     if(name.Equals("msedgewebview2.exe",StringComparison.OrdinalIgnoreCase) && NativeProcess.HasAncestor(process.Id,home,new[]{"StudyGuard.exe","StudyGuard.Watch.exe"},12)) continue;
     // Outside learning modes nothing reaches this check, so every process not exempted above is
     // closed.
     if(PolicyRules.IsLearningMode(state.Mode) && !MonitorRules.BlocksApp(path,state.Config) && Allowed(process,path,state.Config)) continue;
     string action;
     // InvalidOperationException means the process is gone, so it is neither counted nor reported;
     // any other kill error counts as a failure.
     try{process.Kill();action="已关闭";}catch(InvalidOperationException){continue;}catch(Exception ex){failed++;action="关闭失败："+ex.GetType().Name;}
     DateTime lastAlert;if(!alerts.TryGetValue(path,out lastAlert)||DateTime.UtcNow-lastAlert>TimeSpan.FromSeconds(20)){alerts[path]=DateTime.UtcNow;engine.Record(new GuardEvent{Kind="blocked_app",Target=name,Detail=path,Outcome=action});}
    }catch(InvalidOperationException){ continue; }catch(System.ComponentModel.Win32Exception){UnverifiedProcesses++;}
   }
   // Drops cache entries for pids not seen in this pass.
   foreach(int pid in new System.Collections.Generic.List<int>(compilerFamily.Keys))if(!seen.Contains(pid))compilerFamily.Remove(pid);foreach(int pid in new System.Collections.Generic.List<int>(hashes.Keys))if(!seen.Contains(pid))hashes.Remove(pid);
   return failed;
  }finally{ foreach(var p in processes) p.Dispose(); }
 }
 /// <summary>
 /// A process is allowed by an exact, hash-verified rule match, by descending from a compiler
 /// family member, or by belonging to a meeting app.
 /// </summary>
 bool Allowed(Process process,string path,GuardConfig config) {
  if(config==null||config.Apps==null)return false;
  foreach(var rule in config.Apps) {
   if(rule.Enabled&&PolicyRules.IsNotExpired(rule.ExpiresUtc)&&!string.IsNullOrEmpty(rule.Path)&&IsApprovedImage(path,rule,(p,hash)=>VerifyHash(process.Id,p,hash))){ if(rule.Kind=="compiler") compilerFamily[process.Id]=NativeProcess.GetCreated(process.Id); return true; }
  }
  // Walks up to 16 ancestors starting from the process itself and stops at pid 4 or a self-parent;
  // a member with a matching creation time makes this process a member too, so grandchildren of a
  // compiler also pass.
  for(int pid=process.Id,depth=0;depth<16&&pid>4;depth++){long created;if(compilerFamily.TryGetValue(pid,out created)&&created==NativeProcess.GetCreated(pid)){compilerFamily[process.Id]=NativeProcess.GetCreated(process.Id);return true;}int parent=NativeProcess.GetParent(pid);
   if(parent==pid)break;pid=parent;}
  foreach(var rule in config.Apps) {
   if(!rule.Enabled||!PolicyRules.IsNotExpired(rule.ExpiresUtc)||rule.Kind!="meeting"||string.IsNullOrEmpty(rule.Path))continue;
   string directory=Path.GetDirectoryName(rule.Path).TrimEnd('\\')+"\\";
   // A process under a meeting rule's directory passes if it descends from that rule's executable
   // and the rule's file hash matches.
   if(path.StartsWith(directory,StringComparison.OrdinalIgnoreCase)&&NativeProcess.HasAncestor(process.Id,directory,new[]{Path.GetFileName(rule.Path)},12)&&VerifyHash(process.Id,rule.Path,rule.Sha256))return true;
   // A WebView2 process from any location passes if it descends from the meeting executable.
   if(Path.GetFileName(path).Equals("msedgewebview2.exe",StringComparison.OrdinalIgnoreCase)&&NativeProcess.HasAncestor(process.Id,directory,new[]{Path.GetFileName(rule.Path)},12)&&VerifyHash(process.Id,rule.Path,rule.Sha256))return true;
  }
  return false;
 }
 /// <summary>
 /// The hash is cached by pid and reused only when the creation time is nonzero and unchanged and
 /// the path is the same; otherwise the file is hashed again, and any error yields false.
 /// </summary>
 bool VerifyHash(int pid,string path,string expected){
  if(string.IsNullOrEmpty(expected))return false;
  try{long created=NativeProcess.GetCreated(pid);HashStamp stamp;
   if(created==0||!hashes.TryGetValue(pid,out stamp)||stamp.Created!=created||!string.Equals(stamp.Path,path,StringComparison.OrdinalIgnoreCase)){using(var stream=File.OpenRead(path))using(var sha=System.Security.Cryptography.SHA256.Create())stamp=new HashStamp{Created=created,Path=path,Hash=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","")};hashes[pid]=stamp;}
   return string.Equals(expected,stamp.Hash,StringComparison.OrdinalIgnoreCase);
  }catch{return false;}
 }
 /// <summary>
 /// Requires an active rule with both a path and a hash, an exact case-insensitive path match, and
 /// a passing verify callback.
 /// </summary>
 public static bool IsApprovedImage(string path,AppRule rule,Func<string,string,bool> verify){return rule!=null&&rule.Enabled&&PolicyRules.IsNotExpired(rule.ExpiresUtc)&&!string.IsNullOrEmpty(rule.Path)&&!string.IsNullOrEmpty(rule.Sha256)&&string.Equals(path,rule.Path,StringComparison.OrdinalIgnoreCase)&&verify!=null&&verify(path,rule.Sha256);}
 /// <summary>
 /// For example, C:\Windows\System32\svchost.exe gives relative "System32\svchost.exe" and parent
 /// "System32", so it is trusted, while C:\Windows\Temp\svchost.exe matches no case and is not.
 /// </summary>
 public static bool IsTrustedSystemPath(string path,string windowsDirectory){
  try{string root=Path.GetFullPath(windowsDirectory).TrimEnd('\\')+"\\";string full=Path.GetFullPath(path);string name=Path.GetFileName(full);
   if(!essential.Contains(name)||!full.StartsWith(root,StringComparison.OrdinalIgnoreCase))return false;
   string relative=full.Substring(root.Length);if(relative.Equals("explorer.exe",StringComparison.OrdinalIgnoreCase))return true;
   string parent=Path.GetDirectoryName(relative);if(string.Equals(parent,"System32",StringComparison.OrdinalIgnoreCase)||string.Equals(parent,"SysWOW64",StringComparison.OrdinalIgnoreCase))return true;
   if(relative.Equals("ImmersiveControlPanel\\SystemSettings.exe",StringComparison.OrdinalIgnoreCase))return true;
   if(relative.Equals("System32\\InputMethod\\CHS\\ChsIME.exe",StringComparison.OrdinalIgnoreCase)||relative.Equals("System32\\InputMethod\\CHT\\ChtIME.exe",StringComparison.OrdinalIgnoreCase))return true;
   if(name.Equals("SecurityHealthHost.exe",StringComparison.OrdinalIgnoreCase)&&System.Text.RegularExpressions.Regex.IsMatch(relative,@"\ASystem32\\SecurityHealth\\[0-9.]+-[0-9]+\\SecurityHealthHost\.exe\z",System.Text.RegularExpressions.RegexOptions.IgnoreCase))return true;
   string[] nativePackages=new[]{"Microsoft.Windows.StartMenuExperienceHost_cw5n1h2txyewy","Microsoft.Windows.ShellExperienceHost_cw5n1h2txyewy","Microsoft.Windows.Search_cw5n1h2txyewy","Microsoft.Windows.Cortana_cw5n1h2txyewy","Microsoft.LockApp_cw5n1h2txyewy","MicrosoftWindows.Client.CBS_cw5n1h2txyewy","MicrosoftWindows.Client.Core_cw5n1h2txyewy"};
   foreach(string package in nativePackages)if(relative.StartsWith("SystemApps\\"+package+"\\",StringComparison.OrdinalIgnoreCase))return true;
   return false;
  }catch{return false;}
 }
}
}
