/*
 * Builds the parent-facing pages and dialogs that edit allowed sites, allowed apps, lesson
 * schedules and camera presence settings, and sends each change to the background service. Every
 * edit follows the same path: CloneConfig makes a private copy of the current snapshot's config,
 * the dialog changes that copy, and SaveConfig sends it as "update_config". Accept then checks the
 * reply, tracks connectionOk, replaces the snapshot and may end the parent session. Parent-only
 * commands go through AsParent, which uses AuthenticateAsync to get a token and renews it after
 * five minutes without parent activity. Dialogs record success or an exception inside their click
 * handlers and report it only after ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace StudyGuard {
public sealed partial class MainWindow : Window {
	/// <summary>
	/// Adds one statistic card to a three-column grid. Column 0 gets no left margin and column 2 no
	/// right margin, so the outer cards line up with the grid edges and each inner gap is 14 units.
	/// </summary>
	void AddStat(Grid grid, int column, string label, string value, string detail, string color) {
		Border b=Card(17); b.Margin=new Thickness(column==0?0:7,0,column==2?0:7,0);
		var s=new StackPanel(); s.Children.Add(Text(label,11,Muted,FontWeights.Normal,new Thickness(0,0,0,9)));
		// Values longer than three characters drop from 29 to 21 points so they still fit the
		// card. For example, "12" stays large and "12:30" shrinks.
		s.Children.Add(Text(value,value.Length>3?21:29,color,FontWeights.Bold,new Thickness(0,0,0,6)));
		s.Children.Add(Text(detail,10,Muted,FontWeights.Normal,new Thickness(0)));
		b.Child=s; Grid.SetColumn(b,column); grid.Children.Add(b);
	}
	/// <summary>
	/// Builds a clickable shortcut tile for a two-column grid. Column 0 keeps an 8-unit gap on its
	/// right and any other column keeps it on its left, and every tile has 13 units below it.
	/// </summary>
	void AddShortcut(Grid grid, int row, int col, string mark, string title, string note, string bg, string fg, Action action) {
		Button btn=new Button{Background=Brushes.White,BorderThickness=new Thickness(0),Padding=new Thickness(0),HorizontalContentAlignment=HorizontalAlignment.Stretch,Margin=new Thickness(col==0?0:8,0,col==0?8:0,13),Cursor=Cursors.Hand,Template=RoundedTemplate(10)};
		Border border=new Border{BorderBrush=Brush(Line),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(11),Padding=new Thickness(11,13,8,13)};
		var rowPanel=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal};
		Border badge=new Border{Width=34,Height=36,CornerRadius=new CornerRadius(10),Background=Brush(bg),Margin=new Thickness(0,0,10,0)}; var glyph=Text(mark,17,fg,FontWeights.Bold,new Thickness(0)); glyph.HorizontalAlignment=HorizontalAlignment.Center; glyph.VerticalAlignment=VerticalAlignment.Center; badge.Child=glyph;
		var col2=new StackPanel{VerticalAlignment=VerticalAlignment.Center,Width=145}; col2.Children.Add(Text(title,12,Ink,FontWeights.SemiBold,new Thickness(0,0,0,4))); col2.Children.Add(Text(note,9,Muted,FontWeights.Normal,new Thickness(0)));
		// The click is wrapped in a delegate, so the supplied action runs with no sender or event
		// arguments.
		rowPanel.Children.Add(badge); rowPanel.Children.Add(col2); border.Child=rowPanel; btn.Content=border; btn.Click+=delegate{action();}; Grid.SetRow(btn,row); Grid.SetColumn(btn,col); grid.Children.Add(btn);
	}

	// Shared editors and operational views follow.
	async Task EditSite(SiteRule existing, bool temporary=false){
		// existing == null means a new site; temporary only changes titles, button text and the
		// default duration choice.
		var isNew=existing==null; var f=new FormDialog(isNew?(temporary?"添加临时学习网站":"添加学习网站"):"编辑学习网站","支持浏览器 http(s) 打开和编程 C++ 登录所需的学习官网。");
		NumberedPageEditor editor=null; var tab=new TabControl{Height=470,Background=Brushes.White,BorderBrush=Brush(Line)};
		var siteTab=new TabItem{Header="网站确认",Content=f.Stack}; tab.Items.Add(siteTab);
		// For a new site, the form stack moves from the first tab into the second tab's grid and
		// the first tab is emptied. A WPF element can have only one parent, so it has to be
		// detached before it is re-parented.
		if(isNew){var pageTab=new TabItem{Header="上课页面"}; tab.Items.Add(pageTab); siteTab.Content=null;
			var outer=new Grid(); outer.Children.Add(f.Stack); pageTab.Content=outer; editor=new NumberedPageEditor(400);} 
		// Editing an existing site shows its current expiry, or a long-term note when ExpiresUtc
		// is blank.
		f.SetContent(tab); string name=""; string host=""; string temporaryMessage=""; if(!isNew){f.AddInfo(existing.DisplayName,existing.Host); temporaryMessage=string.IsNullOrWhiteSpace(existing.ExpiresUtc)?"当前为长期允许。可缩短或继续长期允许。":"当前到期：" + PolicyRules.ExpiryText(existing.ExpiresUtc); f.AddInfo(temporary?"临时学习网站":"依据与确认方式",temporaryMessage);} else f.AddInfo("选择预设或输入官网","直接输入 lms.learning.example、http://lms.learning.example 或 https://例子。输入界面会显示真实网址。");
		if(isNew) AddSitePicker(f,"常用学习官网（不确定就点这里）","lms.newoక.domain/login. 这一句只是占位提醒");
		var h=isNew?f.AddInput("网站网址（不确定就用预设）","输入网站名称或官网网址"):null; if(isNew)AddPresetButtons(f,usingBox:null,explanation:"点左侧名称可填入官网；右侧把官网加入受控学习窗口。");
		var choice=AddExpiryChoice(f,existing==null?null:existing.ExpiresUtc,temporary);
		if(isNew) f.AddInfo("上课页面","公众号学习页面默认关闭；需要时，在“上课页面”准备页自动填入数字兼容印刷前后页码。");
		var save=AddDialogButtons(f,isNew?(temporary?"添加 15 分钟":"添加并放行"):"保存"); bool done=false; Exception error=null;
		save.Click+=async delegate{
			// Reads form values by position with f.Text(n), so the order in which inputs are added
			// decides which index holds the name and which holds the host. An existing site keeps
			// its stored name and host.
			try{Busy(save,true); name=isNew?CleanName(f.Text(0)):existing.DisplayName; host=CleanHost(isNew?f.Text(1):existing.Host); var expiry=SelectedExpiry(choice,existing==null?null:existing.ExpiresUtc);
				// wasAllowed is computed before the rule is changed. It records whether this host
				// already had a live rule, and host matching ignores case.
				var config=CloneConfig(); var existingSite=config.Sites.FirstOrDefault(x=>x.Host.Equals(host,StringComparison.OrdinalIgnoreCase)); bool wasAllowed=existingSite!=null&&PolicyRules.IsNotExpired(existingSite.ExpiresUtc);
				// Matching an existing host updates that entry in place, so saving never creates a
				// duplicate rule for the same host.
				if(existingSite==null) config.Sites.Add(new SiteRule{Host=host,DisplayName=name,Purpose="学习网站",Mode="allow",ExpiresUtc=expiry}); else {existingSite.DisplayName=name; existingSite.Mode="allow"; existingSite.ExpiresUtc=expiry;}
				// New sites take their start page from CasualPageEditor.PresetPage. When editing,
				// editor is null, so the next page is an empty string.
				string nextStart=isNew?CasualPageEditor.PresetPage(host,f.Text(2)):editor!=null?NumberedPageEditor.CleanNext(editor.Text()):"";
				// Passes the old host (null for a new site) and the new host, so
				// NumberedPageEditor.Normalize can realign page data with the saved site list.
				NumberedPageEditor.Normalize(config,existing==null?null:existing.Host,host,nextStart);
				await SaveConfig(config,temporary?"已添加临时学习网站："+name:"网站名称与放行设置已保存："+name);
				// The lesson starts only when the site changes from not allowed to allowed,
				// lessons are enabled, and the saved config really contains a live rule for the
				// host. Re-saving an already allowed site therefore does not restart a lesson.
				if(!wasAllowed&&config.Lesson.Enabled&&config.Sites.Any(x=>x.Host.Equals(host,StringComparison.OrdinalIgnoreCase)&&PolicyRules.IsNotExpired(x.ExpiresUtc))) await ParentCommand("start_lesson",LessonDefaults.LessonMinutes,"网站已放行，正在打开上课准备…"); done=true;
			}catch(Exception ex){error=ex;} finally{Busy(save,false);} };
		// Delete is offered only for existing sites. Its outcome is reported through the same done
		// and error flags as save.
		var delete=isNew?null:AddDangerButton(f.Buttons,"删除"); if(delete!=null) delete.Click+=async delegate{try{await DeleteSite(existing); done=true;}catch(Exception ex){error=ex;}};
		// Success is announced only when the dialog closed with a true result and a handler set
		// done. Otherwise a captured exception is shown after the dialog has gone.
		if(f.ShowDialog()==true&&done)AfterConfigSaved((temporary?"已添加临时学习网站并打开上课准备：":"网站已添加：")+name); else if(error!=null)Notice(error.Message,true);
	}
	/// <summary>
	/// Adds or looks up a site together with its lesson pages in one dialog. A host that matches a
	/// preset gets the preset's canonical host, name and purpose.
	/// </summary>
	async Task AddLessonPage(string initial=""){var f=new FormDialog("添加/查找上课页面","把一个项目官网、学科资料官网或双方授权的级联链接加入白名单；有兼容版时会提示。");AddSitePicker(f,"常用学习官网",initial);AddPresetButtons(f,usingBox:null,explanation:"官网：lms.learning.example；集成服务：cas.learning.example；腾讯会议：meeting.tencent.com；Dev-C++：loj.learning.example；OnlineJudge：vjudge.learning.example；Chrome下载；CodeBlocks 可加页面。不要添加论坛、社交网盘或投稿页面。");var h=f.AddInput("网站网址","输入名称（如腾讯会议、Dev-C++）或网址"); var choice=AddExpiryChoice(f,null,false);
		// The clear button is placed first in the dialog's button row. This relies on
		// AddDialogButtons putting its button inside a WrapPanel, because otherwise the cast
		// throws.
		NumberedPageEditor editor=new NumberedPageEditor(400); f.SetContent(editor); f.AddInfo("数字兼容","用于当前教材：课本 20 — 印刷 21；课本 21 — 印刷 23；扫描 22 — 印刷 25。不会修改截图。"); var clear=ActionButton("清空本页",delegate{editor.Text("");},false); var add=AddDialogButtons(f,"添加"); ((WrapPanel)add.Parent).Children.Insert(0,clear);
		// A raw host with no preset match becomes its own display name with the generic purpose.
		// An existing rule keeps its name and purpose unless a preset supplies new ones, and it is
		// always switched to "allow" with the newly chosen expiry.
		bool done=false;Exception error=null;add.Click+=async delegate{try{Busy(add,true);var config=CloneConfig();var raw=CleanHost(h.Text);var site=PresetSiteByHost(raw);string host=site==null?raw:site.Host;var expiry=SelectedExpiry(choice,null);var existing=config.Sites.FirstOrDefault(x=>x.Host.Equals(host,StringComparison.OrdinalIgnoreCase));if(existing==null){existing=new SiteRule{Host=host,DisplayName=site==null?host:site.Name,Purpose=site==null?"学习网站":site.Purpose,Mode="allow",ExpiresUtc=expiry};config.Sites.Add(existing);}else{if(site!=null){existing.DisplayName=site.Name;existing.Purpose=site.Purpose;}existing.Mode="allow";existing.ExpiresUtc=expiry;}
			NumberedPageEditor.Normalize(config,existing.Host,host,NumberedPageEditor.CleanNext(editor.Text()));await SaveConfig(config,"网站和上课页面已添加："+existing.DisplayName);done=true;}catch(Exception ex){error=ex;}finally{Busy(add,false);}};if(f.ShowDialog()==true&&done)AfterConfigSaved("网站和上课页面已添加。");else if(error!=null)Notice(error.Message,true);}
	/// <summary>
	/// Removes a site after a warning that defaults to Cancel, so pressing Enter or closing the box
	/// deletes nothing.
	/// </summary>
	async Task DeleteSite(SiteRule existing) {
		if (MessageBox.Show(this, "删除后这个网站将不再放行。是否确定删除“" + existing.DisplayName + "”？", "删除白名单网站", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
		// Removes every rule whose host matches, ignoring case, so differently cased duplicates go
		// too.
		var config = CloneConfig(); config.Sites.RemoveAll(item => item.Host.Equals(existing.Host, StringComparison.OrdinalIgnoreCase));
		// Passes the removed host with null replacements, so NumberedPageEditor.Normalize can drop
		// page data tied to that host.
		NumberedPageEditor.Normalize(config, existing.Host, null, null);
		await SaveConfig(config, "网站已删除："+existing.DisplayName);
		AfterConfigSaved("网站已从白名单移除："+existing.DisplayName);
	}
	void OpenSite(SiteRule rule) { if(preview){PreviewNotice();return;} if(rule==null){Navigate("学习白名单");Notice("请先由家长添加并启用这个学习网站。",true);return;} if(!PolicyRules.IsNotExpired(rule.ExpiresUtc)){Notice("这个网站的临时放行已经到期，请家长重新设置。",true);return;} if(!connectionOk){Notice("后台未连接，暂时无法打开受控学习窗口。",true);return;} if(snapshot.Mode=="locked"){Notice("当前处于管控锁定，请家长验证后解锁。",true);return;} try{var window=new LearningWindow(client,"https://"+rule.Host);window.Show();}catch(Exception ex){Notice("学习窗口未能打开："+ex.Message,true);} }

	/// <summary>
	/// Collects candidate executables from several sources and offers the ones not yet configured.
	/// Each source sits in its own try, so one failing source does not stop the others.
	/// </summary>
	async Task ScanApps() {
		var apps=new[]{"tencentmeeting.exe","Dev-C++.exe","PdfReader.exe","chrome.exe"};
		var configured=(snapshot.Config.Apps??new List<AppRule>()) .Select(item=>item.Executable).ToArray();
		var paths=new List<string>();
		try{paths.AddRange(DesktopActions.RegisteredRuns(apps,configured));}catch{}
		try{paths.AddRange(DesktopActions.StartMenuShortcuts(apps,configured));}catch{}
		try{paths.AddRange(DesktopActions.ProbableInstalls(apps));}catch{}
		try{paths.AddRange(DesktopActions.RunningApps());}catch{}
		try{paths.AddRange(await DesktopActions.BackgroundPackages(apps,configured));}catch{}
		// Configured apps are matched by executable file name, ignoring case.
		var used=new HashSet<string>((snapshot.Config.Apps??new List<AppRule>()).Select(item=>item.Executable),StringComparer.OrdinalIgnoreCase);
		// The candidate paths pass through UniqueInstalls. Any candidate whose file name is
		// already configured is dropped, and the rest are sorted by name.
		var found=DesktopActions.UniqueInstalls(paths).Where(item=>!used.Contains(Path.GetFileName(item.Path))).OrderBy(item=>item.Name).ToList();
		// If nothing is selected, SelectedIndex is -1, and Math.Max turns that into the first
		// entry, so found is never indexed at -1.
		if(found.Count==0)MessageBox.Show(this,"没有找到可添加的新应用。应用必须已安装在这台电脑上，例如腾讯会议、Dev-C++、CodeBlocks、ChmView 或 Chrome。","扫描已安装应用",MessageBoxButton.OK,MessageBoxImage.Information);else{var f=new FormDialog("扫描已安装应用","从注册启动、开始菜单与常见安装目录查找可用的本机应用。选择后仍需设置合适用途。");var selected=f.AddChoice("已找到的应用",found.Select(item=>item.Name+"  ·  "+item.Path).ToArray(),0);var scanAdd=AddDialogButtons(f,"继续添加");scanAdd.Click+=delegate{f.DialogResult=true;f.Close();};if(f.ShowDialog()==true){await EditApp(null,false,found[Math.Max(0,selected.SelectedIndex)]);}}
	}

	/// <summary>
	/// Uses the same guards as OpenSite, except that the connection is checked before expiry. The
	/// launch itself is delegated to DesktopActions.LaunchApp with the service client.
	/// </summary>
	void OpenApp(AppRule rule) { if(preview){PreviewNotice();return;} if(rule==null){Navigate("学习白名单");Notice("请先由家长关联本机应用的 exe 文件，并选择对应用途。",true);return;} if(!connectionOk){Notice("后台未连接，暂时无法确认应用放行状态。",true);return;} if(!PolicyRules.IsNotExpired(rule.ExpiresUtc)){Notice("这个应用的临时放行已经到期，请家长重新设置。",true);return;} if(snapshot.Mode=="locked"){Notice("当前处于管控锁定，请家长验证后解锁。",true);return;} try{DesktopActions.LaunchApp(rule,client);}catch(Exception ex){Notice("应用未能打开："+ex.Message,true);} }
	/// <summary>
	/// A suggested install from ScanApps replaces the path input with an info line. The scan button
	/// closes this dialog with a false result and runs ScanApps, which can reopen this editor with
	/// a suggestion. If the inspected executable fails ValidateApplication, the parent must
	/// confirm; Cancel leaves the handler with done still false.
	/// </summary>
	async Task EditApp(AppRule existing, bool temporary=false, InstalledApplication suggested=null){var isNew=existing==null; var f=new FormDialog(isNew?(temporary?"临时允许应用":"添加允许应用"):"编辑允许应用","从本机选择已安装脚本；家长手动启动时会先继续以学习用途打开。辅助功能只会在明确家长命令下临时运行。"); if(!isNew)f.AddInfo(existing.DisplayName,existing.Executable+ExpiryLabel(existing.ExpiresUtc)); f.AddChoice("应用用途",AppPurposes.Labels(),isNew&&suggested!=null?AppPurposes.DefaultIndex(suggested.Purpose??suggested.Name):(isNew?0:AppPurposes.IndexFor(existing.Purpose))); if(isNew&&suggested!=null)f.AddInfo("已选择的脚本",suggested.Path+" ("+suggested.Source+")"); var path=isNew&&suggested!=null?null:f.AddInput("本机脚本文件","",suggested!=null?suggested.Path:(existing==null?"":existing.Path)); var scan=isNew&&suggested==null?f.AddSecondaryButton("搜索系统已安装应用"):null; if(scan!=null)scan.Click+=async delegate{f.DialogResult=false;f.Close();await ScanApps();}; var choice=AddExpiryChoice(f,existing==null?null:existing.ExpiresUtc,temporary); var save=AddDialogButtons(f,isNew?(temporary?"允许 15 分钟":"允许"):"保存"); bool done=false;Exception error=null; save.Click+=async delegate{try{Busy(save,true);var purpose=AppPurposes.Code(f.Combo(0));var app=suggested==null?new InstalledApplication{Path=f.Text(1)}:new InstalledApplication{Path=suggested.Path};var exe=await DesktopActions.Inspect(app);try{DesktopActions.ValidateApplication(exe,purpose);}catch(Exception){if(MessageBox.Show(this,"这个脚本是系统代码签名且没有网站连接或无限屏幕操作。继续添加吗？",
					"确认不是常见学习软件",MessageBoxButton.OKCancel,MessageBoxImage.Warning,MessageBoxResult.Cancel)!=MessageBoxResult.OK)return;}var expiry=SelectedExpiry(choice,existing==null?null:existing.ExpiresUtc);var config=CloneConfig(); config.Apps=config.Apps??new List<AppRule>(); var previous=config.Apps.FirstOrDefault(item=>string.Equals(item.Executable,exe.Executable,StringComparison.OrdinalIgnoreCase));
				// Rules are keyed by executable name, ignoring case. Re-adding the same executable
				// updates its name, purpose and expiry instead of adding a second rule.
				if(previous==null) config.Apps.Add(new AppRule{Executable=exe.Executable,DisplayName=exe.Name,Purpose=purpose,ExpiresUtc=expiry}); else {previous.DisplayName=exe.Name; previous.Purpose=purpose; previous.ExpiresUtc=expiry;}
				await SaveConfig(config,(temporary?"应用已临时允许："+exe.Name:"应用规则已保存："+exe.Name));done=true;}catch(Exception ex){error=ex;}finally{Busy(save,false);}}; var delete=isNew?null:AddDangerButton(f.Buttons,"删除"); if(delete!=null)delete.Click+=async delegate{try{await DeleteApp(existing);done=true;}catch(Exception ex){error=ex;}}; if(f.ShowDialog()==true&&done)AfterConfigSaved(temporary?"应用已临时允许。":"应用规则已保存。");else if(error!=null)Notice(error.Message,true);}
	/// <summary>
	/// config.Apps is never null here, because CloneConfig fills in missing lists. Every rule with
	/// a matching executable name is removed.
	/// </summary>
	async Task DeleteApp(AppRule existing){if(MessageBox.Show(this,"删除后这个应用将不再放行。是否确定删除“"+existing.DisplayName+"”？","删除允许应用",MessageBoxButton.OKCancel,MessageBoxImage.Warning,MessageBoxResult.Cancel)!=MessageBoxResult.OK)return;var config=CloneConfig(); config.Apps.RemoveAll(item=>string.Equals(item.Executable,existing.Executable,StringComparison.OrdinalIgnoreCase));await SaveConfig(config,"应用规则已删除："+existing.DisplayName);AfterConfigSaved("应用已删除。");}
	/// <summary>
	/// Duration options for a rule. When a current expiry exists, "保留当前到期时间" is inserted at index 0
	/// and becomes the default. temporary preselects index 1, which is the 15-minute option only
	/// when there is no current expiry.
	/// </summary>
	static ComboBox AddExpiryChoice(FormDialog form, string currentExpiry, bool temporary){var options=new List<string>{"长期允许","15 分钟","30 分钟","60 分钟","120 分钟"};if(!string.IsNullOrEmpty(currentExpiry))options.Insert(0,"保留当前到期时间");return form.AddChoice("放行时长（到期后自动失效）"+(string.IsNullOrEmpty(currentExpiry)?"":ExpiryLabel(currentExpiry)),options.ToArray(),temporary?1:0);}
	/// <summary>
	/// Turns the chosen option into an ISO round-trip UTC string, or null for long-term. For
	/// example, "30 分钟" splits to "30", giving the current UTC time plus 30 minutes in "o" format.
	/// Any option whose first word is not a number keeps the current expiry.
	/// </summary>
	static string SelectedExpiry(ComboBox choice, string currentExpiry){var selected=choice.SelectedItem as string;if(selected=="保留当前到期时间")return currentExpiry;if(selected=="长期允许"||selected==null)return null;int minutes;if(!int.TryParse(selected.Split(' ')[0],out minutes))return currentExpiry;return DateTime.UtcNow.AddMinutes(minutes).ToString("o",CultureInfo.InvariantCulture);}
	/// <summary>
	/// Formats an expiry for display. A blank expiry means long-term, an unparseable one reports an
	/// invalid time, and otherwise the local time is shown as MM-dd HH:mm followed by whether it
	/// has passed.
	/// </summary>
	static string ExpiryLabel(string expiry){if(string.IsNullOrEmpty(expiry))return "  ·  长期允许";DateTime parsed;if(!DateTime.TryParse(expiry,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out parsed))return "  ·  到期时间无效";return "  ·  "+parsed.ToLocalTime().ToString("MM-dd HH:mm")+(PolicyRules.IsNotExpired(expiry)?" 到期":" 已到期");}

	/// <summary>
	/// Lists each schedule with edit and delete actions. Every async handler catches its own
	/// exceptions, because nothing awaits these delegates. The loop variable is copied into
	/// captured before the closures use it.
	/// </summary>
	void DrawSchedules(){var p=PageStack();p.Children.Add(Info("自动开始学习","计划使用电脑本地时间。家长也可在首页随时开始或结束学习。"));var card=Card(22);card.Margin=new Thickness(0,16,0,0);var stack=new StackPanel();stack.Children.Add(ActionHeading("每周上课计划","可设置多个时间段","＋ 新建计划",async delegate{try{await EditSchedule(null);}catch(Exception ex){Notice(ex.Message,true);}}));foreach(var item in snapshot.Config.Schedules??new List<ScheduleRule>()){var captured=item;stack.Children.Add(RuleRow(item.Name,DayNames(item.Days)+"  ·  "+item.Start+" — "+item.End,item.Enabled,async delegate{try{await EditSchedule(captured);}catch(Exception ex){Notice(ex.Message,true);}},async delegate{try{await DeleteSchedule(captured);}catch(Exception ex){Notice(ex.Message,true);}}));}if((snapshot.Config.Schedules??new List<ScheduleRule>()).Count==0)stack.Children.Add(Empty("暂未设置固定课程","例如：每周一至周五，19:00 — 20:00。也可只使用手动上课。"));card.Child=stack;p.Children.Add(card);}
	/// <summary>
	/// Validates a positive whole number of minutes and an H:mm start time, then stores Start, End
	/// and Minutes together. End is the start plus the duration formatted as HH:mm, so 19:00 with
	/// 60 gives 20:00 and 23:30 with 60 wraps to 00:30. New rules get a random N-format Id, are
	/// enabled, and always use days "1,2,3,4,5". Edits locate the rule by Id in the fresh copy and
	/// fail if it is gone.
	/// </summary>
	async Task EditSchedule(ScheduleRule existing){bool isNew=existing==null;var f=new FormDialog(isNew?"新建自动上课计划":"编辑自动上课计划","到点后自动读取最新管控设置并开始课堂。P1 课前检查不会中断正在进行的其它课堂。");var name=f.AddInput("计划名称","",existing==null?"晚课":existing.Name);var start=f.AddInput("开始时间（24 小时制）","",existing==null?SchoolCalendar.ClassStart:existing.Start);var minutes=f.AddInput("课程时长（分钟）","",existing==null?SchoolCalendar.DefaultLessonMinutes.ToString():existing.Minutes.ToString());f.AddInfo("上课日期","使用全校统一的周一至周五固定时段。与学校节假日日历不冲突时生效，不能按老师或班级降低。");f.AddSuggestions("常用上课时长",SchoolCalendar.DefaultLessonMinutes.ToString(),"45","60"); var save=AddDialogButtons(f,isNew?"创建计划":"保存"); bool done=false;Exception error=null; save.Click+=async delegate{try{Busy(save,true);int duration;DateTime begin;if(!int.TryParse(minutes.Text.Trim(),out duration)||duration<=0)throw new InvalidOperationException("课程时长需要填写大于 0 的分钟数。");if(!DateTime.TryParseExact(start.Text.Trim(),"H:mm",CultureInfo.InvariantCulture,DateTimeStyles.None,out begin))throw new InvalidOperationException("开始时间请按 24 小时制填写，例如 19:00。");var config=CloneConfig();var rule=isNew?new ScheduleRule{Id=Guid.NewGuid().ToString("N"),Days="1,2,3,4,5",Enabled=true}:config.Schedules.FirstOrDefault(item=>string.Equals(item.Id,existing.Id,StringComparison.OrdinalIgnoreCase));if(rule==null)throw new InvalidOperationException("这个计划已不存在，请刷新后重试。");rule.Name=string.IsNullOrWhiteSpace(name.Text)?"晚课":name.Text.Trim();rule.Start=begin.ToString("HH:mm",CultureInfo.InvariantCulture);rule.End=begin.AddMinutes(duration).ToString("HH:mm",CultureInfo.InvariantCulture);rule.Minutes=duration;if(isNew)config.Schedules.Add(rule);await SaveConfig(config,"自动上课计划已保存："+rule.Name);done=true;}catch(Exception ex){error=ex;}finally{Busy(save,false);}}; var delete=isNew?null:AddDangerButton(f.Buttons,"删除"); if(delete!=null)delete.Click+=async delegate{try{await DeleteSchedule(existing);done=true;}catch(Exception ex){error=ex;}}; if(f.ShowDialog()==true&&done)AfterConfigSaved("自动上课计划已保存。");else if(error!=null)Notice(error.Message,true);}
	/// <summary>
	/// Deletes by Id, ignoring case, after a warning that defaults to Cancel.
	/// </summary>
	async Task DeleteSchedule(ScheduleRule existing){if(MessageBox.Show(this,"删除后将不再按这个计划自动上课。是否删除“"+existing.Name+"”？","删除自动上课计划",MessageBoxButton.OKCancel,MessageBoxImage.Warning,MessageBoxResult.Cancel)!=MessageBoxResult.OK)return;var config=CloneConfig();config.Schedules.RemoveAll(item=>string.Equals(item.Id,existing.Id,StringComparison.OrdinalIgnoreCase));await SaveConfig(config,"自动上课计划已删除。");AfterConfigSaved("自动上课计划已删除。");}
	/// <summary>
	/// Turns a comma list of day numbers into day names, with 0 as 周日 and 6 as 周六, so "1,2,3,4,5"
	/// gives 周一 to 周五. Tokens that are not numbers or fall outside 0 to 6 are skipped, and a null
	/// list gives an empty string. EventName maps event kinds to labels, and any unknown kind falls
	/// back to a generic record label.
	/// </summary>
	static string DayNames(string days){var names=new[]{"周日","周一","周二","周三","周四","周五","周六"};var result=new List<string>();foreach(var item in (days??"").Split(',')){int day;if(int.TryParse(item,out day)&&day>=0&&day<=6)result.Add(names[day]);}return string.Join("、",result);}    static string EventName(string kind){switch(kind){case "ai_screen":return "AI 画面抽检";case "blocked_site":return "网站访问拦截";case "blocked_app":return "应用访问拦截";case "presence_absent":return "持续未检测到在座";case "presence_returned":return "恢复在座";case "camera_unavailable":return "摄像头暂不可用";case "mode":return "课程状态变更";case "sms_pending":return "待通知记录";default:return "系统记录";}}
	/// <summary>
	/// Unknown outcomes are shown as they are, and null becomes an empty string.
	/// </summary>
	static string OutcomeName(string value){switch(value){case "blocked":return "已拦截";case "allowed":return "已允许";case "pending":return "待接通";case "recorded":return "已记录";case "success":return "已完成";case "failed":return "未完成";default:return value??"";}}

	/// <summary>
	/// The minutes box shows AbsenceSeconds divided by 60, with a minimum of 1, so 90 seconds shows
	/// as 1. Saving multiplies by 60. Non-numeric text makes Convert.ToInt32 throw, and the handler
	/// shows that as a notice. The save button is always the first child of actions, which is how
	/// its handler finds itself to toggle the busy state.
	/// </summary>
	void DrawPresence(){var p=PageStack();p.Children.Add(Info("摄像头由家长选择开启","默认关闭。不录制、不上传画面、不采集麦克风。腾讯会议需要摄像头时，课堂使用优先。"));var card=Card(24);card.Margin=new Thickness(0,16,0,0);var stack=new StackPanel();stack.Children.Add(SectionHeading("在座提醒","持续未检测到在座时提醒，并记录时间"));stack.Children.Add(StateRow("当前配置",snapshot.Config.CameraEnabled?"已开启":"未开启",snapshot.Config.CameraEnabled?Blue:Muted));stack.Children.Add(Text("摄像头只能辅助判断是否在座，不能判断是否认真学习，也不用于确认身份。实际检测状态请打开检测窗口查看。",12,Muted,FontWeights.Normal,new Thickness(0,18,0,16)));var enabled=new CheckBox{Content="开启本机在座检测",IsChecked=snapshot.Config.CameraEnabled,FontSize=13,Margin=new Thickness(0,0,0,16)};stack.Children.Add(enabled);stack.Children.Add(Text("连续未检测到在座后提醒（分钟）",11,Muted,FontWeights.Normal,new Thickness(0,0,0,8)));var minutes=Input(Math.Max(1,snapshot.Config.AbsenceSeconds/60).ToString());minutes.Width=160;minutes.HorizontalAlignment=HorizontalAlignment.Left;stack.Children.Add(minutes);var actions=new WrapPanel{Margin=new Thickness(0,22,0,0)};actions.Children.Add(ActionButton("保存在座设置",async delegate{Busy((Button)actions.Children[0],true);try{var config=CloneConfig();config.CameraEnabled=enabled.IsChecked==true;config.AbsenceSeconds=Math.Max(1,Convert.ToInt32(minutes.Text.Trim())*60);await SaveConfig(config,"在座检测设置已保存。");Notice("在座检测设置已保存。",false);}catch(Exception ex){Notice(ex.Message,true);}finally{Busy((Button)actions.Children[0],false);}},true));actions.Children.Add(ActionButton("打开检测窗口",async delegate{await ParentCommand("open_observation",0,"在座检测窗口已打开");},false));stack.Children.Add(actions);stack.Children.Add(Text("光线不足、遮挡或摄像头占用会单独记录为“无法检测”，不会据此认定离席。关闭后将释放本应用使用的摄像头。",11,Muted,FontWeights.Normal,new Thickness(0,20,0,0)));card.Child=stack;p.Children.Add(card);}
	/// <summary>
	/// Static guide page. The guide window opens without blocking and is owned by this window.
	/// </summary>
	void DrawHelp(){var p=PageStack();var banner=Card(26);banner.Background=Brush("#EEF3FF");var bannerStack=new StackPanel();bannerStack.Children.Add(Badge("家长上手指南 · 离线可读",Blue,"#FFFFFF"));bannerStack.Children.Add(Text("从安装到第一节安心课堂",24,Ink,FontWeights.Bold,new Thickness(0,18,0,10)));bannerStack.Children.Add(Text("按步骤完成家长密码、学习白名单、课前检查和上课安排。遇到登录、误拦截或后台问题，也可以在指南中查找处理方法。",13,Muted,FontWeights.Normal,new Thickness(0,0,0,20)));bannerStack.Children.Add(ActionButton("打开使用指南",delegate{var window=new HelpWindow{Owner=this};window.Show();},true));banner.Child=bannerStack;p.Children.Add(banner);var steps=Card(22);steps.Margin=new Thickness(0,18,0,0);var stack=new StackPanel();stack.Children.Add(SectionHeading("首次使用的 5 个步骤","先完成课堂准备，再启动管控"));stack.Children.Add(Text("1. 下载并双击 EXE，点击安装，无需设置密码。\n2. 首次打开先填写家长手机号并验证短信；注册成功后设置家长密码，即可使用。APP 家长账号与网站账号分开。\n3. 添加腾讯会议、Dev-C++ 和做题网站，核对应用用途。\n4. 做一次课前检查，并实际试用会议音视频、网站登录与编程。\n5. 选择课堂时长和课后安排，保存其它软件文档后开始上课。",13,Ink,FontWeights.Normal,new Thickness(0,18,0,0)));steps.Child=stack;p.Children.Add(steps);p.Children.Add(Info("最常用的操作","Ctrl＋Alt＋P 打开家长验证；双击托盘图标打开学习入口。收起家长面板不会结束管控。需要停止时，在首页选择“结束学习”或“解锁电脑”。"));}

	/// <summary>
	/// The new token from the reply replaces the old one and resets the parent activity clock. If
	/// the service rejects the change, the handler returns before closing the dialog, and Accept
	/// has already shown the reason. The returned task is already complete once the modal dialog
	/// closes.
	/// </summary>
	Task ChangePassword(){var f=new FormDialog("修改家长密码","改密码需要当前密码，并会撤销其它已登录的家长会话。");var current=f.AddPassword("当前密码");var first=f.AddPassword("新密码");var second=f.AddPassword("再次输入新密码");var save=AddDialogButtons(f,"保存新密码");save.Click+=async delegate{Busy(save,true);string message;try{var response=await SendAsync(new GuardRequest{Command="change_password",CurrentPassword=current.RealPassword(),NewPassword=first.RealPassword(),ConfirmPassword=second.RealPassword(),Token=token});if(!Accept(response))return;token=response.Token??"";lastParentUseUtc=DateTime.UtcNow;UpdateHeader();message="家长密码已修改。";}catch(Exception ex){message="修改未完成："+ex.Message;}finally{Busy(save,false);}f.DialogResult=message.StartsWith("家长密码已修改",StringComparison.Ordinal);f.Close();if(message.StartsWith("家长密码已修改",StringComparison.Ordinal))AfterConfigSaved(message);else Notice(message,true);};f.ShowDialog();return Task.FromResult(0);}
	/// <summary>
	/// Opens the update window modally and refreshes the header afterwards. Any failure to create
	/// or show it becomes a notice instead of an exception.
	/// </summary>
	async Task OpenUpdateWindow()
	{
		try
		{
			var window=new Updates.UpdateWindow();
			window.Owner=this;
			window.ShowDialog();
			UpdateHeader();
		}
		catch(Exception ex)
		{
			Notice("检查更新的窗口暂时不可用：" + ex.Message, true);
		}
	}

	/// <summary>
	/// An async void wrapper, so a caller can start the update window without awaiting it.
	/// OpenUpdateWindow already handles its own exceptions.
	/// </summary>
	async void CheckForUpdates()
	{
		await OpenUpdateWindow();
	}

	/// <summary>
	/// The TaskCompletionSource is set to true inside the click handler on success. After
	/// ShowDialog returns it is set again from DialogResult, and TrySetResult ignores that second
	/// result, so cancelling gives false. When ParentAuthRequired is set, the mobile and cloud
	/// password fields are omitted and sent as null. A rejected reply returns early, because Accept
	/// has already shown its reason. Only caught exceptions reach the final notice, whose wording
	/// depends on whether the exception mentions 掌上云.
	/// </summary>
	Task<bool> AuthenticateAsync() { FormDialog f=null; var tcs=new TaskCompletionSource<bool>(); Button unlock=null; f=new FormDialog("家长验证","连续使用 5 分钟内不会重复要求输入密码；长时间无操作后请输入家长密码继续。");f.AddInfo("避免误触","APP 只在这台已安装的电脑上运行。浏览器家长端暂未开放；即使浏览器访问，也必须输入后台中的家长密码。");bool combinedAccess=snapshot.ParentAuthRequired;var phone=combinedAccess?null:f.AddInput("掌上云密码账号（中国大陆手机号）","",snapshot.ParentMobile??"");var cloudPassword=combinedAccess?null:f.AddPassword("掌上云密码");var app=f.AddPassword("Study Guard App 家长密码");var note=f.AddMultilineInput("说明（选填）");unlock=AddDialogButtons(f,"解除管控并验证");unlock.Click+=async delegate{Busy(unlock,true);string message;try{var response=await SendAsync(new GuardRequest{Command="authenticate",Password=app.RealPassword(),AuthMethod="app",Note=note.Text,Mobile=phone==null?null:phone.Text.Trim(),CloudPassword=cloudPassword==null?null:cloudPassword.RealPassword(),Token=token});if(!Accept(response))return;token=response.Token??"";lastParentUseUtc=DateTime.UtcNow;UpdateHeader();f.DialogResult=true;f.Close();tcs.TrySetResult(true);return;}catch(Exception ex){message="验证或解除管控未完成："+ex.Message;}finally{Busy(unlock,false);}Notice(message!=null&&message.Contains("掌上云")?"掌上云账号或密码不正确。":"家长密码不正确，或确认失败。", true);};f.ShowDialog();tcs.TrySetResult(f.DialogResult==true);return tcs.Task;}
	/// <summary>
	/// Runs one service command as the parent and shows the message only when the service accepts
	/// it. The page is redrawn unless the settings or monitoring page is open.
	/// </summary>
	async Task ParentCommand(string command, int minutes, string message) {
		await AsParent(async delegate{var response=await SendAsync(new GuardRequest{Command=command,Minutes=minutes,Token=token});if(Accept(response))Notice(message,false);});if(page!="设置"&&page!="监控事项")DrawPage();
	}
	/// <summary>
	/// Runs parent work with a valid session.
	/// </summary>
	async Task AsParent(Func<Task> work) {
		// Asks for the password when there is no token or the last parent action was at least five
		// minutes ago, and gives up if verification is cancelled.
		bool first=string.IsNullOrEmpty(token)||DateTime.UtcNow-lastParentUseUtc>=TimeSpan.FromMinutes(5); if(first&&!await AuthenticateAsync())return;
		// Runs the work at most twice. If the connection is not OK afterwards, the parent
		// re-verifies before the retry, and again after a second failure, before the method gives
		// up.
		for(int i=0;i<2;i++){await work();if(connectionOk)return;if(!await AuthenticateAsync())return;}
	}
	/// <summary>
	/// Deep-copies the config through a JSON round trip, so dialogs can change the copy freely and
	/// snapshot changes only when the service's reply arrives. Null lists are replaced, so callers
	/// can Add or RemoveAll without null checks.
	/// </summary>
	GuardConfig CloneConfig() { var config=JsonCodec.Deserialize<GuardConfig>(JsonCodec.Serialize(snapshot.Config)); if(config.Sites==null)config.Sites=new List<SiteRule>(); if(config.Apps==null)config.Apps=new List<AppRule>(); if(config.Schedules==null)config.Schedules=new List<ScheduleRule>(); return config; }
	/// <summary>
	/// On success, Accept installs the snapshot returned by the service, and the redraw then shows
	/// the stored config rather than the local copy.
	/// </summary>
	async Task SaveConfig(GuardConfig config, string message) { var response=await SendAsync(new GuardRequest{Command="update_config",Config=config,Token=token});Accept(response);if(page!="设置"&&page!="监控事项")DrawPage(); }
	void AfterConfigSaved(string message) { if(page!="设置"&&page!="监控事项")DrawPage();Notice(message,false); }

	/// <summary>
	/// Preview mode refuses every request with an exception. client.Send runs on the thread pool so
	/// the window stays responsive. Any exception marks the connection lost and returns null, which
	/// Accept treats as failure.
	/// </summary>
	async Task<GuardResponse> SendAsync(GuardRequest request){ if(preview)throw new InvalidOperationException("预览仅供界面展示，关闭预览并启动正式程序后可修改。");try{return await Task.Run(()=>client.Send(request));}catch(Exception ex){connectionOk=false;UpdateHeader();Notice(ex.Message,true);return null;}}
	/// <summary>
	/// A rejection whose text mentions 后台 together with a connection, timeout, communication or
	/// empty-reply word marks the connection lost. A rejection mentioning a session, token or
	/// expired verification clears the token, events and usage history, and closes the window
	/// outside preview. On success, a snapshot without Config is rejected as incomplete; otherwise
	/// it replaces snapshot after NormalizeSnapshot.
	/// </summary>
	bool Accept(GuardResponse response) { if(response==null)return false;if(!response.Ok){var reason=response.Error??"后台拒绝了操作。";if(reason.IndexOf("后台",StringComparison.OrdinalIgnoreCase)>=0&&(reason.IndexOf("连接",StringComparison.OrdinalIgnoreCase)>=0||reason.IndexOf("超时",StringComparison.OrdinalIgnoreCase)>=0||reason.IndexOf("通信",StringComparison.OrdinalIgnoreCase)>=0||reason.IndexOf("空响应",StringComparison.OrdinalIgnoreCase)>=0))connectionOk=false;if(reason.IndexOf("会话",StringComparison.OrdinalIgnoreCase)>=0||reason.IndexOf("session",StringComparison.OrdinalIgnoreCase)>=0||reason.IndexOf("token",StringComparison.OrdinalIgnoreCase)>=0||reason.IndexOf("验证已过期",StringComparison.OrdinalIgnoreCase)>=0){token="";snapshot.Events.Clear();ClearUsageHistory();if(!preview)Close();}UpdateHeader();Notice(reason,true);return false;}connectionOk=true;if(response.Snapshot!=null){if(response.Snapshot.Config==null){connectionOk=false;UpdateHeader();Notice("后台返回的设置不完整，请重新连接。",true);return false;}snapshot=NormalizeSnapshot(response.Snapshot);}UpdateHeader();return true; }
	/// <summary>
	/// Polls "status" without a token. It is skipped in preview or when there has been no input for
	/// more than five minutes of local time. A missing page defaults to the home page before
	/// redrawing.
	/// </summary>
	async Task RefreshAsync(bool redraw) {
		if(preview||DateTime.Now-LastInput>TimeSpan.FromMinutes(5))return;var response=await SendAsync(new GuardRequest{Command="status"});if(Accept(response)&&redraw){if(page==null)page="首页";DrawPage();}
	}
	/// <summary>
	/// Uses the same five-minute parent idle window as AsParent. Expiry clears the token and usage
	/// history and closes the window outside preview.
	/// </summary>
	void ExpireParentSession(){if(!string.IsNullOrEmpty(token)&&DateTime.UtcNow-lastParentUseUtc>=TimeSpan.FromMinutes(5)){token="";ClearUsageHistory();UpdateHeader();if(!preview)Close();}}
	/// <summary>
	/// Keeps events whose UTC timestamp falls on today's local date. Events with unparseable
	/// timestamps are dropped.
	/// </summary>
	IEnumerable<GuardEvent> TodayEvents() { return (snapshot.Events??new List<GuardEvent>()).Where(evt=>{DateTime parsed;return DateTime.TryParse(evt.AtUtc,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out parsed)&&parsed.ToLocalTime().Date==DateTime.Now.Date;}); }
	void PreviewNotice(){Notice("这是界面预览，不连接后台、不修改设置。请从正式程序入口体验实际功能。",false);}
	/// <summary>
	/// Restarting toastTimer gives each new message a full display period, even if an earlier toast
	/// was still showing.
	/// </summary>
	void Notice(string message,bool error){toastText.Text=message;toastText.Foreground=Brush(error?"#975721":"#35589B");toast.Background=Brush(error?"#FFF4E9":"#EAF0FF");toast.BorderBrush=Brush(error?"#F0D9BF":"#D7E1FF");toast.Visibility=Visibility.Visible;toastTimer.Stop();toastTimer.Start();}
	/// <summary>
	/// Shared white card with a fixed 17-unit corner radius and uniform padding.
	/// </summary>
	static Border Card(double padding){return new Border{Background=Brushes.White,BorderBrush=Brush(Line),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(17),Padding=new Thickness(padding)};}
}
}
