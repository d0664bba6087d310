/*
 * Chooses a process to bring forward from the running product processes. GetRunningOfficeSuiteApps
 * keeps the system processes whose ProcessName is in the given list. GetAppsWithMaximizedWindow
 * keeps those for which WindowsUtils.IsIconic returns false on the main window handle.
 * GetAppToActivate prefers one of those whose name equals the default name, and otherwise falls
 * back to the first running process.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using QuareFen.Windows;

namespace Quarefen.Notifications
{
    public class AppActivationChecker
    {
        public static Process GetAppToActivate(IEnumerable<Process> runningApps, string defaultApp)
        {
            var maximizedApps = GetAppsWithMaximizedWindow(runningApps);
            Process? appToActivate = null;

            if(maximizedApps.Count > 0)
            {
                // ProcessName has no ".exe" suffix and the comparison is exact and case-sensitive,
                // so defaultApp must be a bare process name.
                appToActivate = maximizedApps.FirstOrDefault(app => app.ProcessName == defaultApp);
            }

            if(appToActivate == null)
            {
                // First throws on an empty sequence, so callers must pass at least one process.
                appToActivate = runningApps.First();
            }

            return appToActivate;
        }

        public static List<Process> GetAppsWithMaximizedWindow(IEnumerable<Process> runningApps)
        {
            var maximizedApps = new List<Process>();
            foreach (Process app in runningApps)
            {
                if (!WindowsUtils.IsIconic(app.MainWindowHandle))
                {
                    maximizedApps.Add(app);
                }
            }

            return maximizedApps;
        }

        public static IEnumerable<Process> GetRunningOfficeSuiteApps(IEnumerable<string> productApps)
        {
            var runningApps = new List<Process>();
            Process[] processes = Process.GetProcesses();

            foreach (Process process in processes)
            {
                if (productApps.Contains(process.ProcessName))
                {
                    runningApps.Add(process);
                }
            }

            return runningApps;
        }
    }

}
