/*
 * Builds the parent-facing pages and dialogs that edit allowed sites, allowed apps, lesson
 * schedules and camera presence settings, and sends each change to the background service. Every
 * edit follows the same path: CloneConfig makes a private copy of the current snapshot's config,
 * the dialog changes that copy, and SaveConfig sends it as "saveConfig". Accept then checks the
 * reply, tracks connectionOk, replaces the snapshot and may end the parent session. Parent-only
 * commands go through AsParent, which uses AuthenticateAsync to get a token and checks it with the
 * service before each action; five minutes without parent activity end the session.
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
		var textStack=new StackPanel{VerticalAlignment=VerticalAlignment.Center,Width=145}; textStack.Children.Add(Text(title,12,Ink,FontWeights.SemiBold,new Thickness(0,0,0,4))); textStack.Children.Add(Text(note,9,Muted,FontWeights.Normal,new Thickness(0)));
		// The click is wrapped in a delegate, so the supplied action runs with no sender or event
		// arguments.
		rowPanel.Children.Add(badge); rowPanel.Children.Add(textStack); border.Child=rowPanel; btn.Content=border; btn.Click+=delegate{action();}; Grid.SetRow(btn,row); Grid.SetColumn(btn,col); grid.Children.Add(btn);
	}

	// Shared editors and operational views follow.
	void OpenSite(SiteRule rule) { if(preview){PreviewNotice();return;} if(rule==null){Navigate("允许使用");Notice("请先由家长添加并启用这个学习网站。",true);return;} if(!PolicyRules.IsNotExpired(rule.ExpiresUtc)){Notice("这个网站的临时放行已经到期，请家长重新设置。",true);return;} if(!connectionOk){Notice("后台未连接，暂时无法打开受控学习窗口。",true);return;} if(snapshot.Mode=="locked"){Notice("当前处于管控锁定，请家长验证后解锁。",true);return;} try{var window=new LearningWindow(client,"https://"+rule.Host);window.Show();}catch(Exception ex){Notice("学习窗口未能打开："+ex.Message,true);} }

	/// <summary>
	/// Uses the same guards as OpenSite, except that the connection is checked before expiry. The
	/// launch itself is delegated to DesktopActions.LaunchApp with the service client.
	/// </summary>
	void OpenApp(AppRule rule) { if(preview){PreviewNotice();return;} if(rule==null){Navigate("允许使用");Notice("请先由家长关联本机应用的 exe 文件，并选择对应用途。",true);return;} if(!connectionOk){Notice("后台未连接，暂时无法确认应用放行状态。",true);return;} if(!PolicyRules.IsNotExpired(rule.ExpiresUtc)){Notice("这个应用的临时放行已经到期，请家长重新设置。",true);return;} if(snapshot.Mode=="locked"){Notice("当前处于管控锁定，请家长验证后解锁。",true);return;} try{DesktopActions.LaunchApp(rule,client);}catch(Exception ex){Notice("应用未能打开："+ex.Message,true);} }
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
	void DrawPresence(){var p=PageStack();p.Children.Add(Info("摄像头由家长选择开启","默认关闭。不录制、不上传画面、不采集麦克风。腾讯会议需要摄像头时，课堂使用优先。"));var card=Card(24);card.Margin=new Thickness(0,16,0,0);var stack=new StackPanel();stack.Children.Add(SectionHeading("在座提醒","持续未检测到在座时提醒，并记录时间"));stack.Children.Add(StateRow("当前配置",snapshot.Config.CameraEnabled?"已开启":"未开启",snapshot.Config.CameraEnabled?Blue:Muted));stack.Children.Add(Text("摄像头只能辅助判断是否在座，不能判断是否认真学习，也不用于确认身份。实际检测状态请打开检测窗口查看。",12,Muted,FontWeights.Normal,new Thickness(0,18,0,16)));var enabled=new CheckBox{Content="开启本机在座检测",IsChecked=snapshot.Config.CameraEnabled,FontSize=13,Margin=new Thickness(0,0,0,16)};stack.Children.Add(enabled);stack.Children.Add(Text("连续未检测到在座后提醒（分钟）",11,Muted,FontWeights.Normal,new Thickness(0,0,0,8)));var minutes=Input(Math.Max(1,snapshot.Config.AbsenceSeconds/60).ToString());minutes.Width=160;minutes.HorizontalAlignment=HorizontalAlignment.Left;stack.Children.Add(minutes);var actions=new WrapPanel{Margin=new Thickness(0,22,0,0)};actions.Children.Add(ActionButton("保存在座设置",async delegate{Busy((Button)actions.Children[0],true);try{var config=CloneConfig();config.CameraEnabled=enabled.IsChecked==true;config.AbsenceSeconds=Math.Max(1,Convert.ToInt32(minutes.Text.Trim())*60);await SaveConfig(config,"在座检测设置已保存。");Notice("在座检测设置已保存。",false);}catch(Exception ex){Notice(ex.Message,true);}finally{Busy((Button)actions.Children[0],false);}},true));actions.Children.Add(ActionButton("打开检测窗口",async delegate{await OpenPresenceAsync();},false));stack.Children.Add(actions);stack.Children.Add(Text("光线不足、遮挡或摄像头占用会单独记录为“无法检测”，不会据此认定离席。关闭后将释放本应用使用的摄像头。",11,Muted,FontWeights.Normal,new Thickness(0,20,0,0)));card.Child=stack;p.Children.Add(card);}
	/// <summary>
	/// Static guide page. The guide window opens without blocking and is owned by this window.
	/// </summary>
	void DrawHelp(){var p=PageStack();var banner=Card(26);banner.Background=Brush("#EEF3FF");var bannerStack=new StackPanel();bannerStack.Children.Add(Badge("家长上手指南 · 离线可读",Blue,"#FFFFFF"));bannerStack.Children.Add(Text("从安装到第一节安心课堂",24,Ink,FontWeights.Bold,new Thickness(0,18,0,10)));bannerStack.Children.Add(Text("按步骤完成家长密码、学习白名单、课前检查和上课安排。遇到登录、误拦截或后台问题，也可以在指南中查找处理方法。",13,Muted,FontWeights.Normal,new Thickness(0,0,0,20)));bannerStack.Children.Add(ActionButton("打开使用指南",delegate{var window=new HelpWindow{Owner=this};window.Show();},true));banner.Child=bannerStack;p.Children.Add(banner);var steps=Card(22);steps.Margin=new Thickness(0,18,0,0);var stack=new StackPanel();stack.Children.Add(SectionHeading("首次使用的 5 个步骤","先完成课堂准备，再启动管控"));stack.Children.Add(Text("1. 下载并双击 EXE，点击安装，无需设置密码。\n2. 首次打开先填写家长手机号并验证短信；注册成功后设置家长密码，即可使用。APP 家长账号与网站账号分开。\n3. 添加腾讯会议、Dev-C++ 和做题网站，核对应用用途。\n4. 做一次课前检查，并实际试用会议音视频、网站登录与编程。\n5. 选择课堂时长和课后安排，保存其它软件文档后开始上课。",13,Ink,FontWeights.Normal,new Thickness(0,18,0,0)));steps.Child=stack;p.Children.Add(steps);p.Children.Add(Info("最常用的操作","Ctrl＋Alt＋P 打开家长验证；双击托盘图标打开学习入口。收起家长面板不会结束管控。需要停止时，在首页选择“结束学习”或“解锁电脑”。"));}

	/// <summary>
	/// Opens the update window modally and refreshes the header afterwards. Any failure to create
	/// or show it becomes a notice instead of an exception.
	/// </summary>
	async Task OpenUpdateWindow()
	{
		try
		{
			var window=new UpdateWindow(client);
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
	/// Deep-copies the config through a JSON round trip, so dialogs can change the copy freely and
	/// snapshot changes only when the service's reply arrives. Null lists are replaced, so callers
	/// can Add or RemoveAll without null checks.
	/// </summary>
	GuardConfig CloneConfig() { var config=JsonCodec.Deserialize<GuardConfig>(JsonCodec.Serialize(snapshot.Config)); if(config.Sites==null)config.Sites=new List<SiteRule>(); if(config.Apps==null)config.Apps=new List<AppRule>(); if(config.Schedules==null)config.Schedules=new List<ScheduleRule>(); return config; }
	void AfterConfigSaved(string message) { if(page!="设置"&&page!="监控事项")DrawPage();Notice(message,false); }

	/// <summary>
	/// A rejection whose text mentions 后台 together with a connection, timeout, communication or
	/// empty-reply word marks the connection lost. A rejection mentioning a session, token or
	/// expired verification clears the token, events and usage history, and closes the window
	/// outside preview. On success, a snapshot without Config is rejected as incomplete; otherwise
	/// it replaces snapshot after NormalizeSnapshot.
	/// </summary>
	bool Accept(GuardResponse response) { if(response==null)return false;if(!response.Ok){var reason=response.Error??"后台拒绝了操作。";if(reason.IndexOf("后台",StringComparison.OrdinalIgnoreCase)>=0&&(reason.IndexOf("连接",StringComparison.OrdinalIgnoreCase)>=0||reason.IndexOf("超时",StringComparison.OrdinalIgnoreCase)>=0||reason.IndexOf("通信",StringComparison.OrdinalIgnoreCase)>=0||reason.IndexOf("空响应",StringComparison.OrdinalIgnoreCase)>=0))connectionOk=false;if(reason.IndexOf("会话",StringComparison.OrdinalIgnoreCase)>=0||reason.IndexOf("session",StringComparison.OrdinalIgnoreCase)>=0||reason.IndexOf("token",StringComparison.OrdinalIgnoreCase)>=0||reason.IndexOf("验证已过期",StringComparison.OrdinalIgnoreCase)>=0){token="";snapshot.Events.Clear();ClearUsageHistory();if(!preview)Close();}UpdateHeader();Notice(reason,true);return false;}connectionOk=true;if(response.Snapshot!=null){if(response.Snapshot.Config==null){connectionOk=false;UpdateHeader();Notice("后台返回的设置不完整，请重新连接。",true);return false;}snapshot=NormalizeSnapshot(response.Snapshot);}UpdateHeader();return true; }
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
	void Notice(string message,bool error=false){toastText.Text=message;toastText.Foreground=Brush(error?"#975721":"#35589B");toast.Background=Brush(error?"#FFF4E9":"#EAF0FF");toast.BorderBrush=Brush(error?"#F0D9BF":"#D7E1FF");toast.Visibility=Visibility.Visible;toastTimer.Stop();toastTimer.Start();}
	/// <summary>
	/// Shared white card with a fixed 17-unit corner radius and uniform padding.
	/// </summary>
	static Border Card(double padding){return new Border{Background=Brushes.White,BorderBrush=Brush(Line),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(17),Padding=new Thickness(padding)};}
}
}
