/*
 * Loads the agent configuration from a file and reloads it whenever the file's last-write time
 * moves past the one last seen. The constructor reads the current config from the path and builds
 * the previous config from it. Each RefreshConfiguration call that sees a newer write time first
 * moves the current values into the previous config and then rereads the file, so callers can
 * compare the two. If the log level changed, the new level is applied to the logger straight away.
 * IsConfigurationModified reports only the latest refresh, and LastModifiedTime gives the last
 * seen write time as milliseconds since 1970.
 */
using System;
using System.IO;
using WelreRel.DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.Util.Config;

namespace WelreRel.DotNetAgent.AgentService
{
    public class ConfigurationManager : IConfigurationHandler, IConfigurationListener
    {
        private DotNetAgentConfig agentConfig;
        /// <summary>
        /// Epoch used by LastModifiedTime to turn the write time into milliseconds.
        /// </summary>
        private readonly DateTime baseTime = new DateTime (1970, 1, 1, 0, 0, 0);
        /// <summary>
        /// Starts at creation time, so a file last written before the manager existed is not
        /// reloaded by the first refresh; only later edits count.
        /// </summary>
        private DateTime lastWriteTime = DateTime.UtcNow;
        private string configFilePath = string.Empty;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="configFilePath">DotNetAgentConfig.xml</param>
        public ConfigurationManager(string configFilePath)
        {
            if (string.IsNullOrEmpty (configFilePath))
            {
                // Only logs; construction continues with the empty path.
                AgentLogger.Instance.Log.CriticalErrorFormat ("Configuration file is empty.", configFilePath);
            }

            if (File.Exists (configFilePath))
            {
                AgentLogger.Instance.Log.InfoFormat ("Configuration manager created.. {0}", configFilePath);
            }

            this.configFilePath = configFilePath;
            IsConfigurationModified = false;
            agentConfig = new DotNetAgentConfig (configFilePath);
            // PrevConfig starts from the loaded config and is brought up to date again before
            // every reload.
            PrevConfig = new DotNetAgentConfig (agentConfig);
        }

        /// <summary>
        /// Configuration file
        /// </summary>
        public string ConfigurationFile
        {
            get { return configFilePath; }
        }

        /// <summary>
        /// Current agent configuration
        /// </summary>
        public IAgentConfig CurrentConfig
        {
            get { return agentConfig; }
        }


        /// <summary>
        /// Previous agent configuration.
        /// </summary>
        public IAgentConfig PrevConfig
        {
            get;
            private set;
        }

        /// <summary>
        /// If anything modified in configuration then return True.
        /// </summary>
        public bool IsConfigurationModified
        {
            get;
            private set;
        }

        /// <summary>
        /// Boolean value to send configuration updates.
        /// </summary>
        public bool CanSendConfig
        {
            get;
            set;
        }

        /// <summary>
        /// Refresh configuration. If Configuration file is modified then update the config object.
        /// </summary>
        public bool RefreshConfiguration()
        {
            // Returns false only when the file is missing; otherwise true, whether or not anything
            // changed.
            if (!File.Exists (configFilePath))
            {
                AgentLogger.Instance.Log.CriticalErrorFormat ("Configuration file does not exist..! {0}", configFilePath);
                return false;
            }

            var currentLastWriteTime = File.GetLastWriteTimeUtc (configFilePath);
            var currentLastWriteTimeUtc = File.GetLastWriteTimeUtc (configFilePath);
            AgentLogger.Instance.Log.DebugFormat ("currentLastWriteTime: {0}. currentLastWriteTimeUtc {1}",
                                                 currentLastWriteTime.ToString (), currentLastWriteTimeUtc.ToString ());

            // Cleared on every call, so the flag describes this refresh only.
            IsConfigurationModified = false;
            // Strictly newer only: if the manager was created at 10:00:00 and the file is written
            // at 10:00:05, this call reloads, and a later call that sees the same 10:00:05 does
            // not.
            if (currentLastWriteTime > lastWriteTime)
            {
                AgentLogger.Instance.Log.Info ("Config file modified..!");
                lastWriteTime = currentLastWriteTime;

                IsConfigurationModified = true;

                AgentLogger.Instance.Log.DebugFormat ("LastModifiedTime: {0}", LastModifiedTime.ToString ());

                // Must run before the reread; otherwise both configs would hold the new values and
                // the log-level check below could never see a change.
                PrevConfig.UpdateConfiguration (agentConfig);
                agentConfig.UpdateConfiguration (configFilePath);

                AgentLogger.Instance.Log.DebugFormat ("config changed: {0}", agentConfig.PrintConfig ());

                if (PrevConfig.LogLevel != agentConfig.LogLevel)
                {
                    try
                    {
                        AgentLogger.Instance.UpdateLogLevel (AgentLogger.GetLogLevel (agentConfig.LogLevel));

                        AgentLogger.Instance.Log.Debug ("Log level modified...");
                    }
                    catch (Exception ex)
                    {
                        // On failure the logger goes back to the old level, while agentConfig
                        // keeps the new value.
                        AgentLogger.Instance.UpdateLogLevel (AgentLogger.GetLogLevel (PrevConfig.LogLevel));
                        AgentLogger.Instance.Log.ErrorFormat ("Exception while changing log level. Message - {0}.", ex.Message);
                        AgentLogger.Instance.Log.ErrorFormat ("st: {0}", ex.StackTrace);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Last modified time in milliseconds.
        /// </summary>
        public long LastModifiedTime
        {
            get
            {
                // A write time of 1970-01-01 00:00:01 gives 1000; the cast drops any fraction of a
                // millisecond.
                return (long) ((lastWriteTime - baseTime).TotalMilliseconds);
            }
        }
    }
}
