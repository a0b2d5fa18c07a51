using System;
using System.IO;
using WelreRel.DotNetAgent.BasicTypes;

namespace WelreRel.DotNetAgent.Util
{
    /// <summary>
    /// Names and machine-wide paths shared by the service, the agents, the installer and the
    /// settings window.
    /// </summary>
    public static class AgentUtility
    {
        public const string AgentServiceName = ServiceConstants.WINDOWS_SERVICE_NAME;

        /// <summary>
        /// The Windows COM registration tool for 64- and 32-bit; where the system folder is
        /// unknown, the tool is looked up on the path.
        /// </summary>
        public static readonly string REGSVRPATH_X64 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "regsvr32.exe");
        public static readonly string REGSVRPATH_X86 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "regsvr32.exe");

        /// <summary>
        /// The folder that the service and every agent process share; created where missing.
        /// </summary>
        public static string GetAppPath()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelreRel", "DotNetAgent");
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// The configuration folder, holding apminsight.conf and service.conf; created where missing.
        /// </summary>
        public static string GetConfigDirPath()
        {
            string path = Path.Combine(GetAppPath(), "conf");
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// The agents' apminsight.conf.
        /// </summary>
        public static string GetConfigPath()
        {
            return Path.Combine(GetConfigDirPath(), BasicTypesConstants.CONFIG_FILENAME);
        }
    }
}
