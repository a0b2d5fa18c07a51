// Stand-in for the setup package (the Windows installer that runs the custom actions), which can't
// be had here. Mono's installutil neither gives the installers a Context nor passes /KEY=value
// arguments on, so this runs the [RunInstaller(true)] installers of an assembly the way the setup
// package does: with an InstallContext holding the arguments, Install then Commit (Rollback when
// Install throws), or Uninstall with /u.
//
// Usage: SetupRunner.exe [/u] [/KEY=value ...] <installer assembly>
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

namespace SetupRunner
{
    public class Program
    {
        public static int Main(string[] args)
        {
            bool uninstall = args.Contains("/u");
            // Mono's InstallContext keeps the leading '/' in the key, which .NET strips.
            string[] parameters = args.Where(a => a.StartsWith("/") && a != "/u").Select(a => a.Substring(1)).ToArray();
            Assembly assembly = Assembly.LoadFrom(args.Last());
            foreach (Type type in assembly.GetTypes().Where(IsRunInstaller))
            {
                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Context = new InstallContext(null, parameters);
                IDictionary state = new Hashtable();
                if (uninstall)
                {
                    installer.Uninstall(state);
                    Console.WriteLine("{0}: Uninstall done", type.FullName);
                    continue;
                }
                try
                {
                    installer.Install(state);
                }
                catch (Exception e)
                {
                    Console.WriteLine("{0}: Install failed, rolling back: {1}", type.FullName, e.Message);
                    installer.Rollback(state);
                    return 1;
                }
                installer.Commit(state);
                Console.WriteLine("{0}: Install and Commit done", type.FullName);
            }
            return 0;
        }

        private static bool IsRunInstaller(Type type)
        {
            RunInstallerAttribute attribute = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
            return typeof(Installer).IsAssignableFrom(type) && attribute != null && attribute.RunInstaller;
        }
    }
}
