using System;
using System.Windows.Forms;
using System.Security.Principal;

namespace AgentSettings
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [System.STAThread]
        static void Main()
        {
            bool doesNotExist;
            // The out flag is true only when this call created the named mutex, so a second launch
            // gets false.
            System.Threading.Mutex mutex = new System.Threading.Mutex(true, "AgentSettingsMutex", out doesNotExist);
            // A later instance skips the form and returns at once.
            if (doesNotExist)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new AgentInstaller.DotnetAgentConfigForm());
            }
            // Keeps the mutex reachable until the form closes, so it is not collected while this
            // instance runs.
            GC.KeepAlive(mutex);
        }
    }
}
