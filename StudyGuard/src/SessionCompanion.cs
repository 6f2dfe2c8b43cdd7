/*
 * The watcher's work in the user's session (StudyGuard.Watch.exe, started with --watch, one per
 * session and install mode). Every two seconds it reads the guard's status: while the mode is
 * "locked" it keeps one lock screen up, and once a status shows another mode it lets that screen
 * close. While DesktopSafety.CanUseCamera holds it keeps the presence check open, and closes it
 * after. Once a poll it looks at the foreground program, and DesktopSafety.Look decides what comes
 * of it: usage records sent as the learning browser sends them, a refused external browser page
 * closed and reported, or an AI check of a chosen app's window. It registers Ctrl+Alt+P, which
 * starts the parent program in the same install mode. Dispose ends all of it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Threading;

namespace StudyGuard
{
    public sealed class SessionCompanion : IDisposable
    {
        private readonly GuardClient client;
        private readonly bool installed;
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        private readonly ParentHotkey hotkey;
        private PresenceWindow presence;
        private bool polling, disposed;
        private readonly UsageSiteTracker usage = new UsageSiteTracker();
        /// <summary>
        /// As in LearningWindow: the first AI check comes no sooner than 180 seconds after start,
        /// and each attempt, sent or skipped, moves the next one 180 seconds on.
        /// </summary>
        private DateTime nextVision = DateTime.UtcNow.AddSeconds(180);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out int processId);
        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr window, out NativeRect rect);
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr window);
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect { public int Left, Top, Right, Bottom; }

        public SessionCompanion(GuardClient client, bool installed)
        {
            this.client = client;
            this.installed = installed;
            hotkey = new ParentHotkey(OpenParent);
            timer.Tick += async (s, e) => await Poll();
            timer.Start();
        }

        private void OpenParent()
        {
            try { DesktopProgram.StartOwn("StudyGuard.exe", installed ? "--installed" : "--portable", false); }
            catch { }
        }

        /// <summary>
        /// A failed status reply changes nothing: the lock screen and the presence check stay as
        /// they are until the guard answers again.
        /// </summary>
        private async Task Poll()
        {
            if (polling || disposed) return;
            polling = true;
            try
            {
                GuardResponse response = await Task.Run(() => client.Send(new GuardRequest { Command = "status" }));
                if (disposed || !response.Ok || response.Snapshot == null) return;
                GuardSnapshot state = response.Snapshot;
                if (state.Mode == "locked")
                {
                    if (!Application.Current.Windows.OfType<LockWindow>().Any()) DesktopActions.LockOverlay(client);
                }
                else CloseLocks();
                bool camera = DesktopSafety.CanUseCamera(state, DateTime.UtcNow);
                if (camera && presence == null)
                {
                    var window = new PresenceWindow(client);
                    window.Closed += (s, e) => { if (presence == window) presence = null; };
                    presence = window;
                    window.Show();
                }
                else if (!camera && presence != null) presence.Close();
                await Task.Run(() => { if (state.UsageRecording) usage.Flush(record => client.Send(new GuardRequest { Command = "usageReport", Usage = record }).Ok, DateTime.UtcNow); else usage.Reset(); });
                IntPtr foreground = CloudVisionCapture.GetForegroundWindow();
                string visionApp = await Task.Run(() => Look(state, foreground));
                if (visionApp != null && !disposed && DateTime.UtcNow >= nextVision && !IsIconic(foreground) && CloudVisionCapture.NormalDesktop() && CloudVisionCapture.GetForegroundWindow() == foreground) await Capture(foreground, visionApp);
            }
            catch { }
            finally { polling = false; }
        }

        /// <summary>
        /// Reads the foreground program's path and, for a browser, its address bar, and carries out
        /// DesktopSafety.Look's answer. Returns the app rule Id due for an AI check, or null. A
        /// program this process may not read (elevated, exited) is passed over.
        /// </summary>
        private string Look(GuardSnapshot state, IntPtr window)
        {
            int processId;
            GetWindowThreadProcessId(window, out processId);
            if (window == IntPtr.Zero || processId == 0) return null;
            using (Process process = Process.GetProcessById(processId))
            {
                DateTime now = DateTime.UtcNow;
                string path = process.MainModule.FileName, browser = DesktopSafety.Browser(path), url = browser == null ? null : AddressBar(window);
                ExternalBrowserSample sample = string.IsNullOrWhiteSpace(url) ? null : new ExternalBrowserSample { Browser = browser, Url = url.Contains("://") ? url.Trim() : "https://" + url.Trim(), Window = window, ProcessId = processId };
                DesktopLook look = DesktopSafety.Look(state, path, sample, now);
                if (look.RecordSite) usage.Completed(sample.Url, true, sample.Browser, now);
                if (look.RecordApp) usage.AppOpened(processId + "-" + process.StartTime.ToUniversalTime().Ticks, path, now);
                if (look.Close)
                {
                    // WM_CLOSE, then the same report as LearningWindow.Blocked sends.
                    PostMessage(sample.Window, 0x0010, IntPtr.Zero, IntPtr.Zero);
                    Uri parsed;
                    client.Send(new GuardRequest { Command = "report", Event = new GuardEvent { Kind = "blocked_site", Target = Uri.TryCreate(sample.Url, UriKind.Absolute, out parsed) ? parsed.Host : sample.Url, Detail = "外部浏览器：用户打开未获允许的页面，窗口已关闭", Outcome = "已拦截" } });
                }
                return look.VisionAppId;
            }
        }

        /// <summary>
        /// The value of the browser window's first edit field, its address bar; null while the
        /// student is typing in it, so a half-typed address is not taken for a page.
        /// </summary>
        private static string AddressBar(IntPtr window)
        {
            AutomationElement bar = AutomationElement.FromHandle(window).FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit));
            object pattern;
            return bar != null && !bar.Current.HasKeyboardFocus && bar.TryGetCurrentPattern(ValuePattern.Pattern, out pattern) ? ((ValuePattern)pattern).Current.Value : null;
        }

        /// <summary>
        /// Copies the window from the screen, compresses it as LearningWindow does and sends it as
        /// visionAnalyze for the app rule; the image bytes are cleared on every path.
        /// </summary>
        private async Task Capture(IntPtr window, string appId)
        {
            nextVision = DateTime.UtcNow.AddSeconds(180);
            NativeRect rect;
            if (!GetWindowRect(window, out rect) || rect.Right <= rect.Left || rect.Bottom <= rect.Top) return;
            byte[] jpeg = null;
            try
            {
                using (var bitmap = new System.Drawing.Bitmap(rect.Right - rect.Left, rect.Bottom - rect.Top))
                using (var picture = new MemoryStream())
                {
                    using (var graphics = System.Drawing.Graphics.FromImage(bitmap)) graphics.CopyFromScreen(rect.Left, rect.Top, 0, 0, bitmap.Size);
                    bitmap.Save(picture, System.Drawing.Imaging.ImageFormat.Png);
                    picture.Position = 0; jpeg = CloudVisionCapture.Compress(picture);
                }
                if (jpeg == null) return;
                var capture = new VisionCapture { AppId = appId, Image = Convert.ToBase64String(jpeg) };
                try { await Task.Run(() => client.Send(new GuardRequest { Command = "visionAnalyze", Value = JsonCodec.Serialize(capture) })); }
                finally { capture.Image = null; }
            }
            finally { if (jpeg != null) Array.Clear(jpeg, 0, jpeg.Length); }
        }

        private static void CloseLocks()
        {
            foreach (LockWindow window in Application.Current.Windows.OfType<LockWindow>().ToList())
            {
                window.AllowClose = true;
                window.Close();
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            timer.Stop();
            hotkey.Dispose();
            if (presence != null) presence.Close();
            CloseLocks();
        }
    }
}
