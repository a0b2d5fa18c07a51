/*
 * Runs the agent host as a Windows service. The constructor points a HostManager at the entry
 * assembly's path and subscribes to its four lifecycle events, whose handlers only write log
 * entries. OnStart sets machine-wide CLR profiling variables, copies a bundled apminsight.conf to
 * the path from AgentUtility.GetConfigPath when one exists, and then starts the agent. OnStop
 * clears those variables, deletes the apminsight.net.info file under the app path and closes the
 * agent, while the remaining overrides simply defer to ServiceBase.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.Util;
using System.IO;
using WelreRel.DotNetAgent.BasicTypes.Config;
using System.Reflection;

namespace WelreRel.DotNetAgent.WindowsService
{
    public class AgentWindowsService : ServiceBase
    {
        private IContainer components = null;
        private HostManager hostManager;
        private string serviceLocation = String.Empty;

        public AgentWindowsService()
        {
            // InitializeComponent has to run first because it sets ServiceName to "Service1",
            // which the next line then overwrites with the agent's service name.
            InitializeComponent();
            this.ServiceName = AgentUtility.AgentServiceName;
            CanStop = true;
            CanShutdown = true;            
            // This is the executable's full path, not a directory: it is handed to
            // HostManager.ConfigFile and later used in OnStart to find the bundled configuration.
            serviceLocation = Assembly.GetEntryAssembly().Location;
            hostManager = new HostManager();
            hostManager.ConfigFile = serviceLocation;
            hostManager.HostStarting += new EventHandler<EventArgs>(hostManager_HostStarting);
            hostManager.HostStarted += new EventHandler<EventArgs>(hostManager_HostStarted);
            hostManager.HostStopping += new EventHandler<EventArgs>(hostManager_HostStopping);
            hostManager.HostStopped += new EventHandler<EventArgs>(hostManager_HostStopped);
        }

        protected override void OnContinue()
        {
            base.OnContinue();
        }

        protected override void OnShutdown()
        {
            // Only logs the shutdown before deferring to ServiceBase; the variable and file
            // cleanup in OnStop is not called from here.
            AgentLogger.Instance.Log.Info("System is shutting down..!");
            base.OnShutdown();
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            base.OnSessionChange(changeDescription);
        }


        void hostManager_HostStopping(object sender, EventArgs e)
        {
            AgentLogger.Instance.Log.Info("Host stopping");
        }

        void hostManager_HostStopped(object sender, EventArgs e)
        {
            AgentLogger.Instance.Log.Info("Host stopped");
        }

        void hostManager_HostStarting(object sender, EventArgs e)
        {            
            AgentLogger.Instance.Log.DebugFormat("Service path : {0}", serviceLocation);
            AgentLogger.Instance.Log.Info("Host is starting");
            // Only the starting and started events also go to the service's EventLog; the stopping
            // and stopped events are written to the agent log alone.
            EventLog.WriteEntry("Host is starting", EventLogEntryType.Information);
        }

        void hostManager_HostStarted(object sender, EventArgs e)
        {
            AgentLogger.Instance.Log.Info("Host started");
            EventLog.WriteEntry("Host started", EventLogEntryType.Information);
        }

        protected override void OnStart(string[] args)
        {
            try
            {

                // Machine-target variables are stored system-wide, so they affect processes
                // started later rather than this service's own process. Writing them needs
                // administrative rights, and a failure ends up in the catch below.
                Environment.SetEnvironmentVariable("COR_PROFILER", "{989D151B-3F31-482E-926F-2E95D274BD36}", EnvironmentVariableTarget.Machine);
                Environment.SetEnvironmentVariable("COR_ENABLE_PROFILING", "1", EnvironmentVariableTarget.Machine);
                // Built by plain concatenation, so a service at C:\svc\agent.exe gives
                // C:\svc\DotNetAgent\apminsight.conf. If that file is absent, whatever
                // configuration is already at confLoc is kept.
                string confLocation = Path.GetDirectoryName(serviceLocation) + "\\DotNetAgent\\apminsight.conf";
                string confLoc = AgentUtility.GetConfigPath();
                // copy the configuration file location just before starting the agent host.

                if (File.Exists(confLocation))
                {
                    // Overwrite is true, so any earlier file at the target is replaced on every
                    // start.
                    File.Copy(confLocation, confLoc, true);
                }

                AgentLogger.Instance.Log.Info("Starting host..");
                hostManager.StartAgent();
            }
            catch (Exception ex)
            {
                // A start failure is logged and passed on, so the service does not report running,
                // and the profiler variables set above are removed again.
                EventLog.WriteEntry("Exception while starting service: Message: " + ex.Message + "st: " + ex.StackTrace, EventLogEntryType.Error);
                Environment.SetEnvironmentVariable("COR_PROFILER", null, EnvironmentVariableTarget.Machine);
                Environment.SetEnvironmentVariable("COR_ENABLE_PROFILING", null, EnvironmentVariableTarget.Machine);
                throw;
            }
        }

       

        protected override void OnStop()
        {
            AgentLogger.Instance.Log.Info("Stopping host..");

            // Passing null removes the machine variables, so processes started after the stop are
            // no longer profiled, while processes already running keep the environment they
            // started with.
            Environment.SetEnvironmentVariable("COR_PROFILER", null, EnvironmentVariableTarget.Machine);
            Environment.SetEnvironmentVariable("COR_ENABLE_PROFILING", null, EnvironmentVariableTarget.Machine);


            // The info file is deleted before CloseAgent is called, and nothing happens if the
            // file is not there.
            string infoPath = AgentUtility.GetAppPath() + "\\apminsight.net.info";

            if (File.Exists(infoPath))
            {
                File.Delete(infoPath);
            }
            hostManager.CloseAgent();
        }

        #region Component Designer generated code

        protected override void Dispose(bool disposing)
        {
            // The designer container is released only on an explicit Dispose, not from a
            // finalizer, and only if InitializeComponent created it.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        #endregion
    }
}
