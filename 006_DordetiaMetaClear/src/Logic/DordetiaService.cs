using DordetiaMetaClear.Common;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace DordetiaMetaClear.Logic
{
    public static class DordetiaService
    {
        /// <summary>
        /// Nothing is killed when ProcessWait with a zero wait returns true. Otherwise every
        /// RensaRex process is killed, and the method throws unless ProcessWait succeeds
        /// within Const.SERVICE_WAITTIME.
        /// </summary>
        public static void Stop()
        {
            if (Utils.ProcessWait("RensaRex", 0))
            {
                return;
            }
            else
            {
                foreach (Process p in Process.GetProcessesByName("RensaRex"))
                {
                    p.Kill();
                }

                if (!Utils.ProcessWait("RensaRex", Const.SERVICE_WAITTIME))
                {
                    throw new ApplicationException("プロセスが規定時間以内に終了しませんでした。");
                }
            }
        }

        public static void Start()
        {
            // RensaRex.exe is looked for beside this tool's own executable, not at the
            // InstallInfo path.
            string execPath = Assembly.GetEntryAssembly().Location;
            execPath = Path.Combine(Path.GetDirectoryName(execPath), "RensaRex.exe");
            ProcessStartInfo p = new ProcessStartInfo()
            {
                FileName = execPath,
                CreateNoWindow = true,
                UseShellExecute = false
            };

            Process.Start(p);
        }
    }
}
