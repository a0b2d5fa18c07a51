/*
 * Answers bitness and administrator questions from the .NET runtime and the current Windows
 * identity, read fresh on every access.
 */
using System;
using System.Security.Principal;

namespace WelreRel.DotNetAgent.Util
{
    /// <summary>
    /// Facts about the running process and its user.
    /// </summary>
    public static class ProcessUtility
    {
        public static bool Is64BitProcess
        {
            get { return Environment.Is64BitProcess; }
        }

        public static bool Is64BitOperatingSystem
        {
            get { return Environment.Is64BitOperatingSystem; }
        }

        public static bool IsUserAdministrator
        {
            get
            {
                // The identity wraps a Windows token, so it is disposed once the role check is
                // done.
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
        }
    }
}
