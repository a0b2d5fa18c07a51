/*
 * Acts as a setup custom action. On commit it records the install folder in a machine-wide
 * environment variable chosen by process bitness, then registers the profiler DLL by running a
 * registration executable. On rollback and uninstall it clears the profiler environment variables
 * and deletes the agent's files. Commit gets the folder from the TARGETDIR parameter through
 * GetModifiedDirPath and passes it to RegisterProfiler. Failures in the overridden steps are
 * caught and shown in message boxes instead of being thrown.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.ComponentModel;
using System.Configuration.Install;
using System.Security.Permissions;
using System.Security.Principal;
using System.Collections;

using Microsoft.Win32;
using WelreRel.DotNetAgent.Util;

namespace AgentInstaller
{
    /// <summary>
    /// RunInstaller(true) makes installer tools such as InstallUtil or a setup project's custom
    /// actions create and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class Installer : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Holds the designer container; Dispose releases it.
        /// </summary>
        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        public Installer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only forwards to the base, so all of this class's setup work happens in Commit.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.Demand)]
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
         }

        [SecurityPermissionAttribute(SecurityAction.Demand)]
        public override void Commit(IDictionary savedState)
        {
            // base.Commit is inside the try, so an exception from the base step is also shown as a
            // message and not rethrown.
            try
            {
                base.Commit(savedState);

                // A non-administrator gets a message box and nothing is changed; writing
                // machine-level variables needs elevated rights.
                if (!ProcessUtility.IsUserAdministrator)
                {
                    throw new Exception("User is not an Administrator");
                }

                string modifieddir = GetModifiedDirPath();

                // An empty result means TARGETDIR was absent, and a message has already been
                // shown, so no variable is set and no DLL is registered.
                if (string.IsNullOrEmpty(modifieddir))
                {
                    return;
                }

                AgentUtility.GetAppPath();

                // IntPtr.Size is 8 in a 64-bit process, so a 64-bit installer process writes the
                // x64 variable and a 32-bit one the x86 variable.
                string envvar = (IntPtr.Size == 8) ? "APM_INSIGHT_NET_INS_PATHx64" : "APM_INSIGHT_NET_INS_PATHx86";
                Environment.SetEnvironmentVariable(envvar, modifieddir, EnvironmentVariableTarget.Machine);
                RegisterProfiler(modifieddir);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Builds the path of the settings tool under the DotNetAgent subfolder, runs it, and waits
        /// for it to exit before opening a web page in Internet Explorer. Does nothing if the tool
        /// is missing.
        /// </summary>
        private static void LaunchAgentSettings(string modifiedTargetDir)
        { 
            string strSettingsPath = modifiedTargetDir + Path.DirectorySeparatorChar + "DotNetAgent" + Path.DirectorySeparatorChar + "WelreRel.DotNetAgent.SettingsUI.exe";

            if (File.Exists(strSettingsPath))
            {
                Process p = Process.Start(strSettingsPath);
                p.WaitForExit();

                Process.Start("IExplore.exe", "http://www.vendor.example/products/dotnetagent-readme.html");
            }
        }

        /// <summary>
        /// Starts the notifier from the DotNetAgent subfolder without waiting for it. If the file
        /// is missing, it shows a message instead.
        /// </summary>
        private static void LaunchAgentHostNotifier(string modifiedTargetDir)
        {
            string strNotifierPath = modifiedTargetDir + Path.DirectorySeparatorChar + "DotNetAgent" + Path.DirectorySeparatorChar + "WelreRel.DotNetAgent.HostNotifier.exe";

            if (File.Exists(strNotifierPath))
            {
                Process.Start(strNotifierPath);
            }
            else
            {
                MessageBox.Show("Agent host path not found");
            }
        }

        /*
        Register the Profiler DLL.
        */

        private void RegisterProfiler(string modifiedTargetDir)
        {
            try
            {
                string strpath = @"DotNetAgent\ClrProfilerAgent.dll";
                string fullpath = Path.Combine(modifiedTargetDir, strpath);

                // The quotes keep a folder containing spaces, such as "C:\Program Files\Agent", as
                // one argument to the registration tool.
                fullpath = "\"" + fullpath + "\"";
                string regsvrPath = string.Empty;
                // A 64-bit OS uses the X64 constant from a 64-bit process and the X86 constant
                // from a 32-bit one. A 32-bit OS uses the X64 constant.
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
                // The arguments are " -s " followed by the quoted DLL path. The loop after it
                // spins until the process ends, so Commit continues only after registration has
                // finished.
                Process p = Process.Start(regsvrPath, " -s " + fullpath);
                
                while (!p.HasExited);
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message);
                MessageBox.Show(ex.StackTrace);
            }
         }

        private string GetModifiedDirPath()
        {
            string modifieddir = "";
            // Context.Parameters holds the installer's command-line parameters, and TARGETDIR
            // supplies the install folder.
            if (Context.Parameters.ContainsKey("TARGETDIR"))
            {
                string inputpath = Context.Parameters["TARGETDIR"];
                StringBuilder inputbuild = new StringBuilder(inputpath);
                int length = inputpath.LastIndexOf('\\');
                // Removes only the last backslash. For example, "C:\Agent\" becomes "C:\Agent", so
                // Path.Combine and the environment variable get a folder path without a trailing
                // separator.
                modifieddir = inputbuild.Remove(length, 1).ToString();
            }
            else
            {
                MessageBox.Show("TARGETDIR not available");
            }
            return modifieddir;
        }

        /// <summary>
        /// Shows every installer parameter with its value in one message box, headed by the
        /// caller's label.
        /// </summary>
        private void ShowContext(string where)
        {
            StringBuilder msg = new StringBuilder();
            StringDictionary st = this.Context.Parameters;
            msg.Append("From " + where + "\n");
            if (this.Context.Parameters.Count > 0)
            {
                foreach (string s in st.Keys)
                {
                    msg.AppendFormat("String={0} Value= {1}\n", s, st[s]);
                }
            }
            MessageBox.Show(msg.ToString());
        }

        [SecurityPermissionAttribute(SecurityAction.Demand)]
        public override void Rollback(IDictionary savedState)
        {
            try
            {
                // Deletes the whole application folder recursively if it exists.
                if (Directory.Exists(AgentUtility.GetAppPath()))
                {
                    Directory.Delete(AgentUtility.GetAppPath(), true);
                }

                // Setting a machine variable to null removes it, so profiling is no longer
                // switched on for processes started afterwards.
                Environment.SetEnvironmentVariable("COR_PROFILER", null, EnvironmentVariableTarget.Machine);
                Environment.SetEnvironmentVariable("COR_ENABLE_PROFILING", null, EnvironmentVariableTarget.Machine);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error in rollback: " + ex.Message);
            }
            // This runs after the catch, so the base rollback happens even when the cleanup above
            // fails.
            base.Rollback(savedState);
        }

        [SecurityPermissionAttribute(SecurityAction.Demand)]
        public override void Uninstall(IDictionary savedState)
        {
            try
            {
                // The variables go first, so a file that can't be deleted leaves no profiler set.
                Environment.SetEnvironmentVariable("COR_PROFILER", null, EnvironmentVariableTarget.Machine);
                Environment.SetEnvironmentVariable("COR_ENABLE_PROFILING", null, EnvironmentVariableTarget.Machine);

                string envvar = (IntPtr.Size == 8) ? "APM_INSIGHT_NET_INS_PATHx64" : "APM_INSIGHT_NET_INS_PATHx86";
                // Only the variable that matches this process's bitness is removed, the same one
                // that Commit set.
                Environment.SetEnvironmentVariable(envvar, null, EnvironmentVariableTarget.Machine);

                // Removes service.conf from the config folder before the application folder itself
                // is deleted.
                if (File.Exists(AgentUtility.GetConfigDirPath() + Path.DirectorySeparatorChar + "service.conf"))
                {
                    File.Delete(AgentUtility.GetConfigDirPath() + Path.DirectorySeparatorChar + "service.conf");
                }

                if (Directory.Exists(AgentUtility.GetAppPath()))
                {
                    Directory.Delete(AgentUtility.GetAppPath(), true);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error in uninstall: " + ex.Message);
            }

            // Like Rollback, this calls the base step even if an earlier deletion threw.
            base.Uninstall(savedState);
        }

        /// <summary>
        /// Returning true lets this component raise its events.
        /// </summary>
        protected override bool CanRaiseEvents
        {
            get { return true; }
        }

        /// <summary>
        /// Only forwards to the base, which raises the BeforeUninstall event.
        /// </summary>
        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);
        }

        /// <summary>
        /// Only forwards to the base, which raises the AfterUninstall event.
        /// </summary>
        protected override void OnAfterUninstall(IDictionary savedState)
        {
            base.OnAfterUninstall(savedState);
        }
    }
}
