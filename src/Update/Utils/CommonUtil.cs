/*
 * Ends running processes tied to a path: every process not named Installer or SnapDevelop has its
 * command line and working directory read through GetProcessInfoUtils, and its whole tree is
 * killed when either contains the path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TorroRia.Sdk.Shared.Utils;
using System.Security.Claims;
using System.Reflection;

namespace TorroRia.Update.Utils
{
    public class CommonUtil
    {
        public static void KillProductProcess(string path)
        {
            LogUtil.WriteLog(typeof(CommonUtil), MethodBase.GetCurrentMethod().Name, "Start executing process detection");
            IEnumerable<Process> processes = Process.GetProcesses().Where(p => !p.ProcessName.Equals("Installer") && !p.ProcessName.Equals("SnapDevelop"));
            string cwd = "";
            string cmdLine = "";
            try
            {
                foreach (Process p in processes)
                {
                    cmdLine = GetProcessInfoUtils.GetCommandLine(p);
                    cwd = GetProcessInfoUtils.GetCurrentDirectory(p);

                    // Matching is a case-sensitive substring test, so C:\App also matches
                    // C:\AppData, and an empty path matches every remaining process.
                    if (cmdLine.Contains(path) || cwd.Contains(path))
                    {
                        p.Kill(entireProcessTree: true);
                        LogUtil.WriteLog(typeof(CommonUtil), MethodBase.GetCurrentMethod().Name, $"ProcessName:[ {p.ProcessName} ]; CommandLine:[ {cmdLine} ]; WorkDir:[ {cwd} ]");
                    }
                }

            }
            catch (Exception ex) 
            {
                // The catch wraps the whole loop, so one failure stops checking of all later
                // processes.
                LogUtil.WriteLog(typeof(CommonUtil), MethodBase.GetCurrentMethod().Name, $"An exception occurred while executing in method, detail:{ex}");
            }
        }
    }
}
