/*
 * Sets up and tears down a local agent host: a WCF service on a named pipe, plus a COM profiler
 * DLL registered through regsvr and a machine-wide profiling switch. StartAgent turns on
 * COR_ENABLE_PROFILING, registers the profiler, restarts IIS, then opens the host and passes it
 * the config file found through the ConfigFile setter. CloseAgent runs these steps in reverse: it
 * clears the variable, restarts IIS, unregisters the DLL and closes the host. The two paths share
 * installFilePath, regsvrPath, the host and one DotNetAgentService object, which a second
 * StartAgent reuses. Starting, stopping and faulting raise events or log entries.
 */
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceModel;
using WelreRel.DotNetAgent.AgentService;
using System.IO;
using WelreRel.DotNetAgent.Util;
using System.Xml;
using WelreRel.DotNetAgent.BasicTypes.Services;

namespace WelreRel.DotNetAgent.WindowsService
{
    public class HostManager
    {
        #region events

        /// <summary>
        /// Raised first in StartAgent, before any machine-wide change is made.
        /// </summary>
        public event EventHandler<EventArgs> HostStarting;

        /// <summary>
        /// Raised only after the host has opened without an exception.
        /// </summary>
        public event EventHandler<EventArgs> HostStarted;

        /// <summary>
        /// Raised first in CloseAgent, before the profiling variable is cleared.
        /// </summary>
        public event EventHandler<EventArgs> HostStopping;

        /// <summary>
        /// Not raised if any step of CloseAgent throws.
        /// </summary>
        public event EventHandler<EventArgs> HostStopped;

        #endregion

        #region private members

        private ServiceHost host;

        /// <summary>
        /// Joined with an install folder both to register the profiler (env-var folder) and to
        /// unregister it (ConfigFile folder).
        /// </summary>
        private string profilerDllRelativePath = @"DotNetAgent\ClrProfilerAgent.dll";

        /// <summary>
        /// Set here from the process bitness, then set again in RegisterProfiler; CloseAgent uses
        /// whichever value was assigned last.
        /// </summary>
        private string regsvrPath = AgentUtility.REGSVRPATH_X64;

        private string configFile;

        /// <summary>
        /// Stays empty until ConfigFile is set; CloseAgent then builds the profiler path relative
        /// to the current directory.
        /// </summary>
        private string installFilePath = string.Empty;

        /// <summary>
        /// Created once and kept across host restarts, so state inside the service object survives
        /// a second StartAgent.
        /// </summary>
        private DotNetAgentService serviceInstance;

        #endregion

        #region Constructor

        public HostManager()
        {
            if (!ProcessUtility.Is64BitProcess)
            {
                regsvrPath = AgentUtility.REGSVRPATH_X86;
            }
        }
        #endregion

        #region properties

        /// <summary>
        /// Set to true only by StartAgent after a clean start; CloseAgent does not reset it.
        /// </summary>
        public bool HasHostStarted
        {
            get;
            set;
        }

        /// <summary>
        /// Holds host.State as read after Open, and is changed to Faulted by host_Faulted; closing
        /// the host does not update it.
        /// </summary>
        public CommunicationState HostState
        {
            get;
            set;
        }

        public string ConfigFile
        {
            set
            {
                installFilePath = Path.GetDirectoryName(value);//installFilePath is used to unregister the profiler when the agent is closed

                // For example, value C:\Agent\svc.exe gives installFilePath C:\Agent and confFile
                // C:\Agent\DotNetAgent\apminsight.conf.
                string confFile = installFilePath + @"\DotNetAgent\apminsight.conf";

                // If the file is missing, configFile keeps its previous value, which may be null.
                if (File.Exists(confFile))
                {
                    configFile = confFile;
                }
            }
        }

        #endregion

        #region public methods

        public void StartAgent()
        {
            try
            {
                if (HostStarting != null)
                {
                    HostStarting(this, new EventArgs());
                }

                // The variable is set machine-wide before the profiler is registered and IIS is
                // restarted, so IIS processes that start after the reset see both.
                Environment.SetEnvironmentVariable("COR_ENABLE_PROFILING", "1", EnvironmentVariableTarget.Machine);

                RegisterProfiler();

                ResetIIS();
                
                StartHost();

                Logging.AgentLogger.Instance.Log.InfoFormat("Agent host started at {0}", DateTime.Now);

                HasHostStarted = true;

                if (HostStarted != null)
                {
                    HostStarted(this, new EventArgs());
                }

                // Read after Open, so this normally records the state right after a successful
                // open.
                HostState = host.State;
            }
            catch (Exception ex)
            {
                // The failure is logged and passed on, so the service does not run without a host.
                // HasHostStarted stays false and HostStarted is not raised.
                Logging.AgentLogger.Instance.Log.CriticalErrorFormat("Host has thrown an exception when starting the agent {0}. Inner exception {1}", ex.Message, ex.InnerException != null ? ex.InnerException.Message : "null");
                Logging.AgentLogger.Instance.Log.CriticalErrorFormat("st: {0}", ex.StackTrace.ToString());
                throw;
            }
        }

        /// <summary>
        /// /Starts Agent host
        /// </summary>
        private void StartHost()
        {
            // An earlier host is closed first so its pipe address is released before the new host
            // opens on the same address.
            if (host != null)
            {
                host.Close();
            }

            if (serviceInstance == null)
            {
                serviceInstance = new DotNetAgentService();
            }
            // IntPtr.Size is 8 in a 64-bit process, so 32-bit and 64-bit hosts get separate
            // addresses and can run side by side.
            host = new ServiceHost(serviceInstance, new Uri(IntPtr.Size == 8 ? "http://localhost:8000/AgentService/x64" : "http://localhost:8000/AgentService/x86"));

            // The timeouts and reader quotas are raised to their type maximums, so idle sessions
            // are not dropped and large messages are not rejected by size limits. The endpoint
            // address is an absolute net.pipe URI, so it does not resolve against the http base
            // address.
            host.AddServiceEndpoint(typeof(IDotNetAgentService), new NetNamedPipeBinding()
            { 
                ReceiveTimeout=TimeSpan.MaxValue,
                ReaderQuotas =new XmlDictionaryReaderQuotas(){ 
                MaxStringContentLength= int.MaxValue,
                MaxBytesPerRead = int.MaxValue,
                MaxDepth = int.MaxValue},
                CloseTimeout= TimeSpan.MaxValue,
                OpenTimeout= TimeSpan.MaxValue,
                MaxConnections= int.MaxValue,
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                MaxBufferPoolSize = long.MaxValue
            }, IntPtr.Size == 8 ? "net.pipe://localhost/DotNetAgentService/x64" : "net.pipe://localhost/DotNetAgentService/x86");
            
            host.Faulted += new EventHandler(host_Faulted);
            host.Closing += new EventHandler(host_Closing);
            host.UnknownMessageReceived += new EventHandler<UnknownMessageReceivedEventArgs>(host_UnknownMessageReceived);
            // Handlers are attached before Open so a failure during or after opening is logged.
            host.Open();

            // SingletonInstance is the object passed in above. configFile may still be null if
            // ConfigFile was never set or apminsight.conf was missing.
            var instance = host.SingletonInstance;

            if (instance != null)
            {
                DotNetAgentService agentService = instance as DotNetAgentService;
                // Configuration is loaded only once the host is open.
                agentService.InitializeConfiguration(configFile);
            }
        }

        void host_UnknownMessageReceived(object sender, UnknownMessageReceivedEventArgs e)
        {
            Logging.AgentLogger.Instance.Log.ErrorFormat("Unknown message received. {0}", e.Message.ToString());
        }

        void host_Closing(object sender, EventArgs e)
        {
            Logging.AgentLogger.Instance.Log.WarnFormat("Closing host. {0}", DateTime.Now);
        }

        /// <summary>
        /// resets IIS. Fix for ASP and default appdomain
        /// </summary>
        private void ResetIIS()
        {
            // This total is logged even when a step throws, because errors are caught inside and
            // not passed on.
            DateTime beforeIISReset = DateTime.Now;

            try
            {
                Logging.AgentLogger.Instance.Log.InfoFormat("Resetting IIS {0}", DateTime.Now);

                DateTime beforeStoppingIIS = DateTime.Now;

                // WaitForExit blocks until the stop finishes, so the start below never overlaps
                // it.
                Process forIIsStop = Process.Start(new ProcessStartInfo("iisreset", "-stop"));

                forIIsStop.WaitForExit();
                forIIsStop.Dispose();

                DateTime afterStopIIS = DateTime.Now;

                Logging.AgentLogger.Instance.Log.InfoFormat("Time taken to Stop IIS is {0}", (afterStopIIS - beforeStoppingIIS).TotalMilliseconds);

                DateTime beforeStartingIIS = DateTime.Now;

                Process forIISReset = Process.Start(new ProcessStartInfo("iisreset", "-start"));

                forIISReset.WaitForExit();
                forIISReset.Dispose();

                DateTime afterStartIIS = DateTime.Now;

                Logging.AgentLogger.Instance.Log.InfoFormat("Time taken to Start IIS is {0}", (afterStartIIS - beforeStartingIIS).TotalMilliseconds);

            }
            catch (Exception ex)
            {
                Logging.AgentLogger.Instance.Log.CriticalErrorFormat("Host has thrown an exception when resetting IIS {0}. Inner exception {1}", ex.Message, ex.InnerException != null ? ex.InnerException.Message : "null");
            }

            DateTime afterIISReset = DateTime.Now;

            Logging.AgentLogger.Instance.Log.InfoFormat("Time taken to Reset IIS is {0}", (afterIISReset - beforeIISReset).TotalMilliseconds);
        }


        public void CloseAgent()
        {
            try
            {
                if (HostStopping != null)
                {
                    HostStopping(this, new EventArgs());
                }

                // Passing null removes the machine-level variable, so new processes no longer load
                // the profiler.
                Environment.SetEnvironmentVariable("COR_ENABLE_PROFILING", null, EnvironmentVariableTarget.Machine);
                
                // IIS is restarted after the variable is removed and before the DLL is
                // unregistered, so restarted worker processes start without the profiler loaded.
                ResetIIS();
                
                string agentPath = installFilePath;
                
                string profilerDLLPath = Path.Combine(agentPath, profilerDllRelativePath);

                profilerDLLPath = "\"" + profilerDLLPath + "\"";

                // -u unregisters and -s runs regsvr silently with no dialog; the quotes keep a
                // path containing spaces as one argument.
                Process regsvr = Process.Start(regsvrPath, "-u -s " + profilerDLLPath);
                
                // Spins on HasExited until regsvr ends, so the host is closed only after
                // unregistration completes.
                do
                {
                } while (!regsvr.HasExited);
                regsvr.Dispose();
                   
                if (host != null)
                {
                    host.Close();
                    host = null;
                }

                Logging.AgentLogger.Instance.Log.InfoFormat("Agent host stopped at {0}", DateTime.Now);
                
                if (HostStopped != null)
                {
                    HostStopped(this, new EventArgs());
                }
            }
            catch (Exception ex)
            {
                // Unlike StartAgent, the exception is logged and swallowed, so the caller is not
                // told that a later step such as host.Close was skipped.
                Logging.AgentLogger.Instance.Log.CriticalErrorFormat("Host has thrown an exception when closing the host {0}. Inner exception {1}. Exception Type {2}", ex.Message, ex.InnerException != null ? ex.InnerException.Message : "null", ex.GetType().ToString());
            }
        }

        /// <summary>
        /// Registers the Profiler in the registry.
        /// </summary>
        private void RegisterProfiler()
        {
            try
            {
                // Registering the profiler...
                string insPath = Environment.GetEnvironmentVariable(IntPtr.Size == 8 ? "APM_INSIGHT_NET_INS_PATHx64" : "APM_INSIGHT_NET_INS_PATHx86", EnvironmentVariableTarget.Machine);

                string profilerDLLPath = Path.Combine(insPath, profilerDllRelativePath);
                profilerDLLPath = "\"" + profilerDLLPath + "\"";

                if (ProcessUtility.Is64BitOperatingSystem)
                {
                    if (ProcessUtility.Is64BitProcess)
                    {
                        regsvrPath = AgentUtility.REGSVRPATH_X64;
                    }
                    else
                    {
                        regsvrPath = AgentUtility.REGSVRPATH_X86;
                    }
                }
                else
                {
                    regsvrPath = AgentUtility.REGSVRPATH_X64;
                }

                // Without -u, regsvr registers the DLL; -s keeps it silent. Any failure here is
                // only logged, so StartAgent goes on to reset IIS and open the host.
                Process regsvr = Process.Start(regsvrPath, " -s " + profilerDLLPath);

                do
                {
                } while (!regsvr.HasExited);
                regsvr.Dispose();
            }
            catch (Exception ex)
            {
                Logging.AgentLogger.Instance.Log.CriticalErrorFormat("Host has thrown an exception when registering the profiler {0}. Inner exception {1}", ex.Message, ex.InnerException != null ? ex.InnerException.Message : "null");
            }
        }

        /// <summary>
        /// Runs the settings editor from the install folder and blocks until the user closes it; if
        /// the executable is missing, nothing happens.
        /// </summary>
        public void EditConfig()
        {
            string insPath = Environment.GetEnvironmentVariable(IntPtr.Size == 8 ? "APM_INSIGHT_NET_INS_PATHx64" : "APM_INSIGHT_NET_INS_PATHx86", EnvironmentVariableTarget.Machine);

            string configEditor = insPath + @"\DotNetAgent\WelreRel.DotNetAgent.SettingsUI.exe";

            if (File.Exists(configEditor))
            {
                Process editor = Process.Start(configEditor);

                editor.WaitForExit();
                editor.Dispose();
            }
        }
        #endregion

        #region private methods

        void host_Faulted(object sender, EventArgs e)
        {
            // HostState is overwritten here so callers that check it see the fault; the host is
            // not restarted.
            HostState = CommunicationState.Faulted;

            Logging.AgentLogger.Instance.Log.CriticalErrorFormat("Host failed. Host is in faulted state {0}", DateTime.Now);
        }
        #endregion
    }
}
