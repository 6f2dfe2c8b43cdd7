using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;

namespace StudyGuard
{
    /// <summary>
    /// Steps the setup and the updater share (StudyGuard.Updater links this file): the parent
    /// sign-in against the running guard service, and stopping and starting the service
    /// "StudyGuard" and the desktop processes around a change of the program files.
    /// </summary>
    internal static class GuardMaintenance
    {
        public const string ServiceName = "StudyGuard";

        // The watcher goes first, so it cannot start the app again; the agent name covers a
        // portable agent started from the install folder.
        private static readonly string[] ProcessNames = { "StudyGuard.Watch", "StudyGuard", "StudyGuard.Agent" };

        /// <summary>
        /// Signs in as the desktop program's UpdateWindow does: login gives a token, and checkParent with it returns
        /// the snapshot the caller checks.
        /// </summary>
        public static GuardSnapshot SignIn(string password)
        {
            var client = new GuardClient(true);
            var auth = client.Send(new GuardRequest { Command = "login", Password = password });
            if (!auth.Ok || string.IsNullOrEmpty(auth.Token)) throw new InvalidOperationException(auth.Error ?? "家长验证失败。");
            var current = client.Send(new GuardRequest { Command = "checkParent", Token = auth.Token });
            if (!current.Ok || current.Snapshot == null) throw new InvalidOperationException(current.Error ?? "家长验证失败。");
            return current.Snapshot;
        }

        public static bool ServiceExists()
        {
            var services = ServiceController.GetServices();
            try { return services.Any(service => string.Equals(service.ServiceName, ServiceName, StringComparison.OrdinalIgnoreCase)); }
            finally { foreach (var service in services) service.Dispose(); }
        }

        /// <summary>Stops the service (when it is installed), then the desktop processes.</summary>
        public static void StopGuard()
        {
            if (ServiceExists())
                using (var service = new ServiceController(ServiceName))
                {
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        if (service.Status != ServiceControllerStatus.StopPending) service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                }
            // A second round catches a process that another one started while the first closed.
            for (int round = 0; round < 3; round++)
            {
                bool found = false;
                foreach (var name in ProcessNames)
                    foreach (var process in Process.GetProcessesByName(name))
                        using (process)
                        {
                            found = true;
                            try { process.Kill(); process.WaitForExit(5000); }
                            catch (InvalidOperationException) { }
                        }
                if (!found) return;
            }
        }

        public static void StartService()
        {
            using (var service = new ServiceController(ServiceName))
            {
                if (service.Status == ServiceControllerStatus.Stopped) service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }
    }
}
