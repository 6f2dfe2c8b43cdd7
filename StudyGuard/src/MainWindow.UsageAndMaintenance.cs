/*
 * Lets the settings window page through usage records fetched from the background process, save
 * lesson settings, run the classroom readiness check and launch the repair, update and uninstall
 * programs. Usage queries use the shared token, page and offset fields, cache their result under
 * CurrentUsageKey for 15 seconds, and redraw only while the usage page is showing. Settings saves
 * edit a cloned config, and they count as saved only if stateRevision advances. Repair and
 * uninstall start executables found in the application's base directory.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;

namespace StudyGuard
{
    public sealed partial class MainWindow : Window
    {
        async Task RefreshUsageAsync(bool force)
        {   
            // Skips the query in preview, while another load is running, when the usage page is
            // not showing or safety records are shown, or when there is no token.
            if(preview || usageLoading || page!="使用记录"||showSafetyRecords || string.IsNullOrEmpty(token))return;
            // Unless forced, the same key loaded less than 15 seconds ago is not fetched again.
            string key=CurrentUsageKey(); if(!force && usageLoadedKey==key && DateTime.UtcNow<nextUsageRefresh)return;
            // The token is captured so that a reply arriving after the token or the view has
            // changed is dropped below.
            string requestToken=token; usageLoading=true;
            try{
                var response=await SendAsync(new GuardRequest{Command="usageQuery",Token=requestToken,Value=recordDate.HasValue?recordDate.Value.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture):"",Minutes=usageKind,Offset=usageOffset,Limit=UsagePageSize});
                if(requestToken!=token || key!=CurrentUsageKey())return;
                usageLoadedKey=key; nextUsageRefresh=DateTime.UtcNow.AddSeconds(15);
                // If an offset lies past the end, it is moved to the last page's start. With a
                // page size of 20, Total 45 and offset 60, it becomes (44/20)*20 = 40. Clearing
                // usageLoadedKey keeps the next refresh from being skipped.
                if(response!=null && response.Ok && response.Usage!=null){usageData=response.Usage;usageError=response.Usage.Error;if(string.IsNullOrEmpty(usageError) && usageData.Total>0 && usageOffset>=usageData.Total){usageOffset=((usageData.Total-1)/UsagePageSize)*UsagePageSize;usageLoadedKey=null;} if(string.IsNullOrEmpty(usageError) && usageData.Total==0 && usageOffset!=0){usageOffset=0;usageLoadedKey=null;}}
                else{usageData=new UsagePage{Records=new List<UsageRecord>()};usageError=response==null?"后台连接暂时不可用，请稍后点击刷新。":response.Error??"后台未返回使用记录，请稍后点击刷新。";if(response!=null && !response.Ok)Accept(response);}
            } finally{usageLoading=false;if(page=="使用记录" && !showSafetyRecords && !InteractingWithPage())DrawPage();}
        }

        async Task SaveSimpleSettings(SimpleSettingsDraft draft, SimpleSettingsEdit edit,string message)
        {
            // ActiveSaves counts overlapping saves. The body is re-enabled and the count lowered
            // in finally, even if saving throws.
            draft.ActiveSaves++; edit.Body.IsEnabled=false;
            try{
                await AsParent(async()=>
                {
                    GuardConfig config=CloneConfig(); edit.Apply(config);
                    // The edit is marked saved only when stateRevision moved past the baseline
                    // during SaveConfig. Otherwise the draft and feedback stay as they were.
                    int baseline=stateRevision; await SaveConfig(config,message);
                    if(stateRevision>baseline){edit.Saved();edit.Refresh();edit.Feedback.Text="已保存";}
                });
            }finally{edit.Body.IsEnabled=true;draft.ActiveSaves--;}
        }

        async void OpenUpdateWindowOnUiThread()
        {
            await OpenUpdateWindow();
        }

        private sealed partial class SimpleLearningSettings
        {
            public void RefreshSimpleLearningFromSnapshot()
            {
                // Stays true only while controls are reset from the snapshot, and is cleared in
                // finally.
                refreshLearning=true;
                try
                {
                    // Only values the user has not edited are overwritten from the snapshot.
                    if(!afterDirty)
                    {
                        // Maps "study" to index 0 and "locked" to 2. Every other mode maps to 1.
                        savedAfter=window.snapshot.Config.AfterClassMode=="study"?0:window.snapshot.Config.AfterClassMode=="locked"?2:1;
                        after.SelectedIndex=savedAfter;
                    }
                    if(!autoDirty)
                    {
                        savedAuto=window.snapshot.Config.AutoClassOnStartup;
                        auto.IsChecked=savedAuto;
                    }
                    if(!durationDirty)
                    {
                        // -1 encodes a permanent class on startup. Otherwise the saved value is
                        // ClassMinutes.
                        savedDuration=window.snapshot.Config.PermanentClassOnStartup?ClassDuration.Permanent:window.snapshot.Config.ClassMinutes;
                        // The selected index is read before the source is cleared. Items are
                        // removed from the source before being added to duration, so no item sits
                        // in two collections.
                        var source=ClassDurationChoice.Create(savedDuration,240); int selected=source.SelectedIndex; var items=source.Items.Cast<object>().ToArray(); source.Items.Clear();
                        duration.Items.Clear(); foreach(var item in items)duration.Items.Add(item); duration.SelectedIndex=selected;
                    }
                } finally{refreshLearning=false;}
            }
            public async void Save()
            {
                await window.SaveSimpleSettings(draft,learningEdit,"学习安排已保存；自动启动设置在下次后台启动时生效。");
            }
        }

        async void ShowClassroomCheck()
        {
            if(preview){Notice("预览不扫描本机软件，也不访问学习网站。",false);return;}
            // Inspect runs on a pool thread against a cloned config. The dialog opens after the
            // await resumes.
            await AsParent(async()=>{GuardConfig config=CloneConfig();List<ClassroomCheck> checks=await Task.Run(()=>ClassroomChecks.Inspect(config));new ClassroomCheckWindow(this,checks).ShowDialog();});
        }

        async void StartSimpleRepair()
        {
            await OpenSimpleRepair();
        }

        async Task OpenSimpleRepair()
        {
            if(preview){Notice("预览不启动修复或卸载程序。",false);return;}
            // The repair tool is expected beside the running program.
            string path=System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"StudyGuard.Setup.exe");
            if(!File.Exists(path))
            {
                Notice("修复工具缺失，请重新下载完整安装包并选择“修复”。",true);
                return;
            }
            try{Process.Start(new ProcessStartInfo(path,"--repair"){UseShellExecute=true});}
            catch(Exception ex){Notice("无法打开修复工具："+ex.Message,true);}
            // Awaits an already completed task, so the method finishes without yielding.
            await Task.FromResult(0);
        }

        async Task OpenSimpleUninstall()
        {
            if(preview){Notice("预览不启动修复或卸载程序。",false);return;}
            await AsParent(async()=>
            {
                string uninstall=System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"StudyGuard.Setup.exe");
                if(!File.Exists(uninstall)){Notice("卸载程序缺失，请重新下载完整安装包并选择“修复”。",true);return;}
                // Cancel is the default button. Any answer other than OK leaves without
                // uninstalling.
                if(System.Windows.MessageBox.Show("确定卸载 StudyGuard？需要输入启动密码，卸载程序会自行通过 Windows 授权弹窗。","StudyGuard 卸载",MessageBoxButton.OKCancel,MessageBoxImage.Warning,MessageBoxResult.Cancel)!=MessageBoxResult.OK)return;
                // After a successful launch, this process exits at once.
                try{Process.Start(new ProcessStartInfo(uninstall,"--uninstall"){UseShellExecute=true});Environment.Exit(0);}
                catch(Exception ex){Notice("无法打开卸载程序："+ex.Message,true);}   
            });
        }

        /// <summary>
        /// Forcing the refresh bypasses the 15-second cache.
        /// </summary>
        async void RefreshUsage()=>await RefreshUsageAsync(true);
    }
}
