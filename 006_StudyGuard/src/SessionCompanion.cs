/*
 * The watcher's work in the user's session (StudyGuard.Watch.exe, started with --watch, one per
 * session and install mode). Every two seconds it reads the guard's status: while the mode is
 * "locked" it keeps one lock screen up, and once a status shows another mode it lets that screen
 * close. While DesktopSafety.CanUseCamera holds it keeps the presence check open, and closes it
 * after. It registers Ctrl+Alt+P, which starts the parent program in the same install mode.
 * Dispose ends all of it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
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
            }
            catch { }
            finally { polling = false; }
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
