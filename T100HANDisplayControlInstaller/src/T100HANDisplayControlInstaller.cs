/*
 * Runs a helper executable that sits beside the installed assembly, as a custom installer step.
 * After the install is committed it passes an install argument that carries the release version,
 * and on uninstall it passes an uninstall argument. Each path waits for the helper to exit and
 * ignores any failure before handing control to the base installer.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Configuration.Install;

namespace T100HANDisplayControlInstaller
{
    [RunInstaller(true)]
    public class T100HANDisplayControlInstaller : System.Configuration.Install.Installer
    {
        private static readonly string _targetExeName = "DisplayControlInstaller.exe";
        /// <summary>
        /// Appended to the install argument, giving "-install:1.0.12".
        /// </summary>
        private static readonly string _releaseVersion = "1.0.12";

        public T100HANDisplayControlInstaller()
        {
        }

        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
        }

        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
        }

        protected override void OnCommitted(IDictionary savedState)
        {
            // The install context supplies the full assembly path, and the helper executable is
            // expected in that same directory.
            string assemblyPath = Context.Parameters["AssemblyPath"];
            string assemblyDir = Path.GetDirectoryName(assemblyPath);
            string targetExePath = Path.Combine(assemblyDir, _targetExeName);

            try
            {
                // Sets the installer process's own current directory as well as the child's
                // working directory, since the helper reads files relative to it.
                Directory.SetCurrentDirectory(assemblyDir);

                try
                {
                    Process process = new Process()
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = targetExePath,  // e.g A.exe
                            Arguments = "-install:" + _releaseVersion,
                            CreateNoWindow = true,
                            UseShellExecute = false,

                            // Make sure this value is set so because the EXE reads files from the current dir
                            WorkingDirectory = assemblyDir,

                            Verb = "runas"
                        }
                    };

                    process.Start();
                    // Blocking here means base.OnCommitted runs only after the helper has
                    // finished; its exit code is not examined.
                    process.WaitForExit();
                    process.Close();
                }
                catch (Exception)
                {
                }
            }
            catch
            {
            }

            // Reached whether or not the helper started or succeeded, because both catch blocks
            // discard exceptions.
            base.OnCommitted(savedState);
        }

        public override void Uninstall(IDictionary savedState)
        {
            // Locates the folder from this assembly's load location instead of the AssemblyPath
            // context parameter used at commit.
            string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string targetExePath = Path.Combine(assemblyDir, _targetExeName);

            try
            {
                Process process = new Process()
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = targetExePath,  // e.g A.exe
                        Arguments = "-uninstall",
                        CreateNoWindow = true,
                        UseShellExecute = false,

                        // Make sure this value is set so because the EXE reads files from the current dir
                        WorkingDirectory = assemblyDir,

                        Verb = "runas"
                    }
                };

                process.Start();
                process.WaitForExit();
                process.Close();
            }
            catch
            {
            }

            // Base uninstall proceeds even if the helper failed to run.
            base.Uninstall(savedState);
        }
    }
}
