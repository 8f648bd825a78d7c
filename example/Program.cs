using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SetupExample
{
    /// <summary>
    /// Does the host's part for the setup custom action, as Windows Installer does:
    /// "SetupExample DLL install" runs Install and Commit, "SetupExample DLL uninstall" runs
    /// Uninstall, on the RunInstaller class of the installed DLL. Mono's Installer.Commit raises
    /// no OnCommitted, so it is raised here as .NET Framework's Commit does.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string assemblyPath = Path.GetFullPath(args[0]);
            Type type = Assembly.LoadFrom(assemblyPath).GetTypes()
                .First(t => t.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller == true);
            Installer installer = (Installer)Activator.CreateInstance(type);
            installer.Context = new InstallContext();
            installer.Context.Parameters["AssemblyPath"] = assemblyPath;
            IDictionary savedState = new Hashtable();
            if (args[1] == "install")
            {
                installer.Install(savedState);
                installer.Commit(savedState);
                typeof(Installer).GetMethod("OnCommitted", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(installer, new object[] { savedState });
            }
            else if (args[1] == "uninstall")
            {
                installer.Uninstall(savedState);
            }
        }
    }
}
