using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Threading.Tasks;
using WelreRel.DotNetAgent.Util;
using Xunit;

namespace WelreRel.DotNetAgent.Tests
{
    public class InstallerTests
    {
        /// <summary>
        /// Runs a custom action as the setup package does; a message box (which waits for a click)
        /// ends the test as a time-out instead of blocking the run.
        /// </summary>
        private static void Run(Action<AgentInstaller.Installer, IDictionary> action, params string[] parameters)
        {
            AgentInstaller.Installer installer = new AgentInstaller.Installer { Context = new InstallContext(null, parameters) };
            Task task = Task.Run(() => action(installer, new Hashtable()));
            Assert.True(task.Wait(30000), "the custom action did not finish (a message box is open)");
        }

        /// <summary>
        /// Puts the regsvr32 stand-in on PATH, for this process and the ones it starts, with a new
        /// file to record its calls in.
        /// </summary>
        internal static string RecordRegsvr32()
        {
            string stub = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "regsvr32"));
            string record = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("PATH", stub + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("REGSVR32_LOG", record);
            return record;
        }

        [Fact]
        public void CommitRegistersTheProfilerUnderTheTargetDir()
        {
            string record = RecordRegsvr32();
            string target = Path.Combine(Path.GetTempPath(), "agent target");

            Run((installer, state) => { installer.Install(state); installer.Commit(state); }, "TARGETDIR=" + target + "\\");

            Assert.Equal("-s \"" + target + "/DotNetAgent\\ClrProfilerAgent.dll\"", File.ReadAllText(record).Trim());
            Assert.True(Directory.Exists(AgentUtility.GetAppPath()));
        }

        [Fact]
        public void UninstallRemovesServiceConfAndTheAppFolder()
        {
            string serviceConf = Path.Combine(AgentUtility.GetConfigDirPath(), "service.conf");
            File.WriteAllText(serviceConf, "x=1");
            string appPath = AgentUtility.GetAppPath();

            Run((installer, state) => installer.Uninstall(state));

            Assert.False(File.Exists(serviceConf));
            Assert.False(Directory.Exists(appPath));
        }
    }
}
