using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace StudyGuard
{
    // 为家长选择提供扫描得到的 Windows 应用条目。条目只能通过安装信息、
    // 开始菜单快捷方式、App Paths 等程序自身产生的链接得到，没有 WMI/磁盘/
    // 进程枚举。
    public sealed class InstalledApplication
    {
        public string Name { get; set; }
        public string Publisher { get; set; }
        public string ExePath { get; set; }
        public string Origin { get; set; }
        public string Location { get; set; }
        public string Display { get { return Name; } }
    }

    public sealed class ApplicationScan
    {
        public List<InstalledApplication> Applications = new List<InstalledApplication>();
        public int UnreadableSources;
    }

    public static class ApplicationCatalog
    {
        /// <summary>
        /// The scan gathers Start menu shortcuts first, then the Uninstall and App Paths keys of
        /// both hives in the 64-bit and 32-bit views; duplicates that arise from overlapping views
        /// are merged at the end by Deduplicate.
        /// </summary>
        public static ApplicationScan Scan()
        {
            var result = new ApplicationScan();
            ReadStartMenu(result);
            var hives = new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser };
            var views = new[] { RegistryView.Registry64, RegistryView.Registry32 };
            foreach (var hive in hives)
            {
                foreach (var view in views)
                {
                    try
                    {
                        // A failure opening one hive or view counts once in UnreadableSources and
                        // the loop moves on, so the scan never aborts on a missing or locked view.
                        using (var root = RegistryKey.OpenBaseKey(hive, view))
                        {
                            using (var uninstall = root.OpenSubKey(
                                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                            {
                                if (uninstall != null)
                                {
                                    // The 2500 cap bounds the work on a machine with a very large
                                    // Uninstall key; the subkeys beyond it are silently not read.
                                    foreach (var name in uninstall.GetSubKeyNames().Take(2500))
                                    {
                                        try
                                        {
                                            using (var key = uninstall.OpenSubKey(name))
                                            {
                                                // SystemComponent equal to "1" and a non-empty
                                                // ParentKeyName mark child updates or hidden parts
                                                // of another product, so those entries are skipped
                                                // before any path is parsed.
                                                if (key == null ||
                                                    Convert.ToString(key.GetValue("SystemComponent")) == "1" ||
                                                    !string.IsNullOrEmpty(Convert.ToString(key.GetValue("ParentKeyName"))))
                                                    continue;
                                                var display = Clean(Convert.ToString(key.GetValue("DisplayName")), 160);
                                                if (string.IsNullOrWhiteSpace(display)) continue;
                                                AddCandidate(result, display,
                                                    Convert.ToString(key.GetValue("DisplayIcon")),
                                                    Convert.ToString(key.GetValue("Publisher")), "已安装程序登记");
                                            }
                                        }
                                        catch { result.UnreadableSources++; }
                                    }
                                }
                            }
                            using (var paths = root.OpenSubKey(
                                @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths"))
                            {
                                if (paths != null)
                                {
                                    // App Paths subkeys are named after the executable, so the
                                    // file name without extension becomes the display name, and
                                    // the key's default value holds the path.
                                    foreach (var name in paths.GetSubKeyNames().Take(1500))
                                    {
                                        try
                                        {
                                            using (var key = paths.OpenSubKey(name))
                                            {
                                                if (key != null)
                                                    AddCandidate(result,
                                                        Path.GetFileNameWithoutExtension(name),
                                                        Convert.ToString(key.GetValue(null)), "",
                                                        "Windows 应用路径登记");
                                            }
                                        }
                                        catch { result.UnreadableSources++; }
                                    }
                                }
                            }
                        }
                    }
                    catch { result.UnreadableSources++; }
                }
            }
            // 组件/启动器登记通常先被 Scan 排除。只有主应用由该程序自身登记时，
            // 才用登记目录中固定的、有意义的主入口补齐；不试打开组件、驱动或旧版本。
            foreach (var item in result.Applications.ToArray())
                if (IsWpsPath(item.ExePath))
                    foreach (var executable in new[] { "wps.exe", "et.exe", "wpp.exe" })
                        AddCandidate(result,
                            Path.GetFileNameWithoutExtension(executable),
                            Path.Combine(Path.GetDirectoryName(item.ExePath), executable),
                            item.Publisher, "办公软件主程序");
            // Every candidate was already filtered in AddCandidate, yet VisibleApplications
            // filters again and merges entries that share one executable path.
            result.Applications = VisibleApplications(result.Applications);
            return result;
        }

        /// <summary>
        /// A candidate is added only when its raw path parses to a fixed-drive .exe that exists and
        /// it passes IsOrdinaryApplication; anything else is dropped without counting as
        /// unreadable.
        /// </summary>
        private static void AddCandidate(ApplicationScan result, string name, string rawPath,
            string publisher, string origin)
        {
            var path = ParseExecutable(rawPath);
            if (path == null || !IsLocalExecutable(path)) return;
            var item = new InstalledApplication
            {
                Name = Clean(name, 160), Publisher = Clean(publisher, 160),
                ExePath = path, Location = Path.GetDirectoryName(path), Origin = origin
            };
            if (IsOrdinaryApplication(item)) result.Applications.Add(item);
        }

        // 开始菜单是程序安装登记的快捷入口。这里只读取 .lnk 的目标与参数，不执行；
        // 扫描限制目录数量，并拒绝目录交接点。真正添加某个条目时仍用同一套校验。
        private static void ReadStartMenu(ApplicationScan result)
        {
            // The COM object is released in finally even when enumeration throws, so the shell
            // instance is not left alive after the scan.
            object shell = null;
            try
            {
                var type = Type.GetTypeFromProgID("WScript.Shell");
                if (type == null) return;
                shell = Activator.CreateInstance(type);
                var roots = new[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)
                };
                // Programs and CommonPrograms can resolve to the same folder, and Distinct keeps
                // that folder from being walked twice.
                foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
                    foreach (var shortcut in StartMenuLinks(root, result))
                    {
                        object link = null;
                        try
                        {
                            link = type.InvokeMember("CreateShortcut",
                                System.Reflection.BindingFlags.InvokeMethod, null, shell,
                                new object[] { shortcut });
                            var target = Convert.ToString(link.GetType().InvokeMember("TargetPath",
                                System.Reflection.BindingFlags.GetProperty, null, link, null));
                            var args = Convert.ToString(link.GetType().InvokeMember("Arguments",
                                System.Reflection.BindingFlags.GetProperty, null, link, null));
                            // 带参数的快捷方式通常是功能入口，不作为可放行的主应用条目。真正主程序的
                            // 起停由该应用自己决定；这里只呈现可以无歧义指向程序本身的入口。
                            if (!string.IsNullOrWhiteSpace(args)) continue;
                            AddCandidate(result, Path.GetFileNameWithoutExtension(shortcut),
                                target, "", "开始菜单应用");
                        }
                        catch { result.UnreadableSources++; }
                        finally
                        {
                            // Each shortcut object is released as soon as it has been read, rather
                            // than piling up until the shell itself is released.
                            if (link != null && Marshal.IsComObject(link)) Marshal.FinalReleaseComObject(link);
                        }
                    }
            }
            catch { result.UnreadableSources++; }
            finally
            {
                if (shell != null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
            }
        }

        /// <summary>
        /// A breadth-first walk bounded three ways: at most 300 folders visited, at most 2000 links
        /// collected, and no descent below depth 5 counted from the root at depth 0.
        /// </summary>
        private static IEnumerable<string> StartMenuLinks(string root, ApplicationScan result)
        {
            var found = new List<string>();
            if (string.IsNullOrEmpty(root) || !IsLocalPath(root) || !Directory.Exists(root))
                return found;
            var queue = new Queue<KeyValuePair<string, int>>();
            queue.Enqueue(new KeyValuePair<string, int>(root, 0));
            int visited = 0;
            // visited is incremented on every check, so exactly 300 dequeues are allowed even when
            // some of those folders throw.
            while (queue.Count > 0 && visited++ < 300)
            {
                var current = queue.Dequeue();
                try
                {
                    // A folder that is itself a reparse point is skipped along with its whole
                    // subtree, since its children are never enqueued.
                    if ((File.GetAttributes(current.Key) & FileAttributes.ReparsePoint) != 0) continue;
                    found.AddRange(Directory.EnumerateFiles(current.Key, "*.lnk",
                        SearchOption.TopDirectoryOnly)
                        .Where(p => (File.GetAttributes(p) & FileAttributes.ReparsePoint) == 0)
                        .Take(Math.Max(0, 2000 - found.Count)));
                    if (found.Count >= 2000) break;
                    // At depth 5 the folder's own links are still read, but its subfolders are not
                    // queued.
                    if (current.Value >= 5) continue;
                    foreach (var folder in Directory.EnumerateDirectories(current.Key, "*")
                        .Take(300))
                        queue.Enqueue(new KeyValuePair<string, int>(folder, current.Value + 1));
                }
                catch { result.UnreadableSources++; }
            }
            return found;
        }

        // 仅接受本机固定盘、常规文件、最终 .exe。UNC/mapped 路径或其父目录交接点
        // 都拒绝，避免由列表把枚举和执行引向不透明的位置。
        public static bool IsLocalExecutable(string path)
        {
            path = ParseExecutable(path);
            if (path == null) return false;
            return IsLocalPath(path) && File.Exists(path);
        }

        /// <summary>
        /// Only drive-letter paths on a Fixed drive qualify; UNC paths fail the regex, and
        /// removable or network drives fail the drive-type check.
        /// </summary>
        private static bool IsLocalPath(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !Regex.IsMatch(path, @"^[A-Za-z]:\\")) return false;
                path = Path.GetFullPath(path);
                var drive = new DriveInfo(Path.GetPathRoot(path));
                if (drive.DriveType != DriveType.Fixed) return false;
                // 链上每一级都不能是 reparse point（目录或文件交接点），否则用户选择的
                // 入口也可能指向其他位置。
                var trail = new Stack<string>();
                // The stack collects the path and every ancestor up to the root, so the loop that
                // follows checks from the drive root down; any missing element throws and ends in
                // false.
                for (var p = path; !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
                    trail.Push(p);
                foreach (var p in trail)
                    if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) return false;
                return true;
            }
            catch { return false; }
        }

        private static readonly Regex ComponentName = new Regex(
            @"(?:插件|运行库|运行时|语言包|更新助手|更新服务|卸载|安装程序|驱动程序|支持组件|兼容性包)|(?:^|[\s_.\-])(plugins?|updaters?|updates?|uninstall\w*|redistributable|runtime|drivers?|sdk|crashreporter|crashpad|maintenance|helper|agent)(?:$|[\s_.\-\d])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly HashSet<string> InfrastructureExecutables = new HashSet<string>(new[] {
            "easiagent", "easiupdate", "easiupdate3", "wermgr", "werfault", "rundll32",
            "dllhost", "msiexec", "cmd", "powershell", "pwsh", "regedit", "control",
            "explorer", "wscript", "cscript", "mshta", "taskmgr", "conhost",
            "msedgewebview2", "sihost", "searchhost", "shellexperiencehost",
            "applicationframehost" }, StringComparer.OrdinalIgnoreCase);
        private static readonly Regex BuiltInPackage = new Regex(
            @"\\(?:Microsoft\.(?:GetHelp|Getstarted|WindowsFeedbackHub|Xbox\w*|GamingApp|" +
            @"WindowsCalculator|WindowsCamera|WindowsAlarms|WindowsMaps|WindowsSoundRecorder|" +
            @"WindowsNotepad|WindowsTerminal\w*|WindowsStore|MicrosoftEdge\w*|MicrosoftStickyNotes|" +
            @"MicrosoftSolitaireCollection|Paint|MSPaint|ScreenSketch|Zune\w*|YourPhone|People|" +
            @"Bing\w*|Todos|Windows\.Photos|MixedReality\.Portal|Microsoft3DViewer)|" +
            @"MicrosoftWindows\.(?:Client\w*|CrossDevice)|" +
            @"MicrosoftCorporationII\.QuickAssist)(?:_|\\)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Rejects components, infrastructure tools, anything under the Windows folder or built-in
        /// packages, runtime and SDK titles, and this program's own executables; both the name and
        /// the exe name are tested.
        /// </summary>
        public static bool IsOrdinaryApplication(InstalledApplication app)
        {
            if (app == null || string.IsNullOrWhiteSpace(app.Name)) return false;
            var path = ParseExecutable(app.ExePath);
            if (path == null) return false;
            var name = Clean(app.Name, 160);
            var exe = Path.GetFileNameWithoutExtension(path);
            if (ComponentName.IsMatch(name) || ComponentName.IsMatch(exe) ||
                InfrastructureExecutables.Contains(exe)) return false;
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows)
                .TrimEnd('\\');
            // The trailing backslash is added so that a sibling folder such as C:\WindowsApps is
            // not mistaken for a path under C:\Windows.
            if (!string.IsNullOrEmpty(windows) &&
                path.StartsWith(windows + "\\", StringComparison.OrdinalIgnoreCase))
                return false;
            if (Regex.IsMatch(path, @"\\(?:Windows|SystemApps|Windows Kits)\\", RegexOptions.IgnoreCase) ||
                BuiltInPackage.IsMatch(path)) return false;
            // 驱动/SDK/语言包/更新器不是给孩子放行的“应用”。它们常位于 Kits/设备
            // 相关目录，故按登记标题过滤，而不是用会误杀普通应用的宽泛路径词。
            if (Regex.IsMatch(name, @"^(?:Microsoft\s+)?(?:\.NET|ASP\.NET|Visual C\+\+|Windows\s+(?:SDK|Software Development Kit|Driver|Update|PC Health))",
                RegexOptions.IgnoreCase))
                return false;
            if (exe.StartsWith("StudyGuard", StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        private static bool IsWpsPath(string path)
        {
            return Regex.IsMatch(path ?? "", @"\\(?:Kingsoft|WPS(?:\s*Office)?|WPSOffice)\\",
                RegexOptions.IgnoreCase);
        }

        // 只在可靠识别为 WPS 主程序，或注册名称本身只是程序名/常见主程序名时规范化。
        // 其他第三方安装登记保留原名，避免把用户确认的登记内容改成另一个软件。
        public static string FriendlyName(InstalledApplication app)
        {
            if (app == null) return "";
            var path = app.ExePath ?? "";
            var exe = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
            if (IsWpsPath(path))
            {
                if (exe == "wps") return "WPS 文字";
                if (exe == "et") return "WPS 表格";
                if (exe == "wpp") return "WPS 演示";
            }
            var name = Clean(app.Name, 160);
            // The built-in friendly names apply only when the registered name is exactly the bare
            // exe name; for example, "chrome" becomes "Google Chrome", while "Chrome Beta" stays
            // unchanged.
            if (!string.Equals(name, exe, StringComparison.OrdinalIgnoreCase)) return name;
            switch (exe)
            {
                case "chrome": return "Google Chrome";
                case "msedge": return "Microsoft Edge";
                case "firefox": return "Firefox";
                case "code": return "Visual Studio Code";
                case "devcpp": return "Dev-C++";
                case "wemeetapp": return "腾讯会议";
                case "wechat": case "weixin": return "微信";
                case "winword": return "Microsoft Word";
                case "excel": return "Microsoft Excel";
                case "powerpnt": return "Microsoft PowerPoint";
                default: return name;
            }
        }

        public static List<InstalledApplication> VisibleApplications(
            IEnumerable<InstalledApplication> items)
        {
            return Deduplicate((items ?? Enumerable.Empty<InstalledApplication>())
                .Where(IsOrdinaryApplication));
        }

        /// <summary>
        /// Entries are grouped by exe path, or by name and publisher when the path is empty. A
        /// Start menu entry wins over an Uninstall entry, which wins over any other origin, and the
        /// shorter name breaks ties.
        /// </summary>
        public static List<InstalledApplication> Deduplicate(
            IEnumerable<InstalledApplication> items)
        {
            return (items ?? Enumerable.Empty<InstalledApplication>())
                .Where(a => a != null && !string.IsNullOrWhiteSpace(a.Name))
                .GroupBy(a => string.IsNullOrEmpty(a.ExePath) ? "name:" + a.Name + "|" + a.Publisher
                    : "exe:" + a.ExePath, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(a => a.Origin == "开始菜单应用" ? 3 :
                    a.Origin == "已安装程序登记" ? 2 : 1).ThenBy(a => a.Name.Length).First())
                .Select(a => new InstalledApplication
                {
                    Name = FriendlyName(a), Publisher = a.Publisher, ExePath = a.ExePath,
                    Origin = a.Origin, Location = a.Location
                })
                .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Accepts a quoted or unquoted path with an optional trailing icon index. For example,
        /// "\"C:\\A\\b.exe\",0" gives C:\A\b.exe. Returns null for anything that is not an absolute
        /// .exe, or whose file name marks an installer or updater.
        /// </summary>
        public static string ParseExecutable(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 4096 ||
                value.Any(char.IsControl)) return null;
            var s = Environment.ExpandEnvironmentVariables(value.Trim());
            string candidate;
            if (s.StartsWith("\"", StringComparison.Ordinal))
            {
                var close = s.IndexOf('"', 1);
                // After the closing quote, only an icon index such as ",-3" may follow;
                // command-line arguments make the whole value invalid.
                if (close < 0 || !Regex.IsMatch(s.Substring(close + 1), @"^\s*(,\s*-?\d+)?\s*$")) return null;
                candidate = s.Substring(1, close - 1);
            }
            else candidate = Regex.Replace(s, @",\s*-?\d+\s*$", "").Trim();
            if (candidate.Length < 4 || !Regex.IsMatch(candidate, @"^[A-Za-z]:\\") ||
                !candidate.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                candidate.IndexOf('"') >= 0 || candidate.Substring(2).IndexOf(':') >= 0) return null;
            try
            {
                candidate = Path.GetFullPath(candidate);
                var exeName = Path.GetFileNameWithoutExtension(candidate).ToLowerInvariant();
                if (exeName.StartsWith("unins") || exeName.StartsWith("uninstall") ||
                    exeName == "setup" || exeName == "install" || exeName == "update" ||
                    exeName == "updater" || exeName == "maintenancetool") return null;
                return candidate;
            }
            catch { return null; }
        }

        /// <summary>
        /// Control characters are removed before trimming and truncating, so a value cut at cap
        /// never contains them; null becomes the empty string.
        /// </summary>
        private static string Clean(string value, int cap)
        {
            if (value == null) return "";
            value = new string(value.Where(c => !char.IsControl(c)).ToArray()).Trim();
            return value.Length <= cap ? value : value.Substring(0, cap);
        }
    }
}
