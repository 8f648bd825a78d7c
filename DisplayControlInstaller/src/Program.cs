/*
 * Installs or removes a logon-screen display control component, with the action chosen by the
 * first command-line argument. An argument of the form -install:<version>, or a bare -install,
 * first registers a credential provider's registry keys. It then copies the provider DLL and
 * runtime DLLs from the working directory into System32 and writes a product key with version and
 * install details. Finally it stops, reinstalls and restarts the service executable that sits
 * beside this program, using the managed installer. -uninstall stops and unregisters that service,
 * deletes the provider and product keys and removes the provider DLL. Most helpers catch their own
 * exceptions and only print or return a status, and Main ignores the returned values.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Reflection;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Configuration.Install;
using System.ServiceProcess;

namespace DisplayControlInstaller
{
    class Program
    {
        /// <summary>
        /// Parent folder of the shared documents folder, recomputed on every read because it is an
        /// expression-bodied property.
        /// </summary>
        static string _appPath => new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments)).Parent.FullName;
        static readonly string _targetAppName = "T100DisplayControl";
        static readonly string _targetAppNameWithExt = _targetAppName + ".exe";
        /// <summary>
        /// Version written to the registry when -install is given without one.
        /// </summary>
        static readonly string _installerVersion = "1.0.4";
        /// <summary>
        /// Class ID of the credential provider; ToString yields hyphenated hex without braces, so
        /// every caller wraps it in braces to form the registry key names.
        /// </summary>
        private static readonly Guid _displayControlGuid = new Guid("C84F37A0-768A-4A8F-98F5-7343F9EAB755");
        /// <summary>
        /// Static initializers run in textual order, so this must stay above _pattern, which embeds
        /// it as the capture group name.
        /// </summary>
        static string _version = "VERSION";
        /// <summary>
        /// Matches -install: followed by everything up to the first comma; it is not anchored, so
        /// "-install:2.1.0,x" yields VERSION = "2.1.0".
        /// </summary>
        static string _pattern = $"-install:(?<{_version}>[^,]+)";

        /// <summary>
        /// Base name used for the provider registration values and for the DLL deleted on
        /// uninstall; copy_credentialProviderData picks that DLL up through its logonprovider.dll
        /// suffix.
        /// </summary>
        private const string _displayControlModuleName = "DisplayControlLogonProvider";
        /// <summary>
        /// HKLM key holding the product details that write_installer_reg fills and
        /// delete_installer_reg removes.
        /// </summary>
        private const string registry_path = @"SOFTWARE\BRIVERIA\BRIVERIA T100HAN DisplayControl";
        private const string _logonDisplayControlName = "LogonDisplayControl.exe";

        static void Main(string[] args)
        {
            if (args == null || args.Length == 0) { Console.WriteLine("No Arguement"); return; }
            string arg0_lower = args[0].ToLower();


            // The test runs on the lowercased argument, so -INSTALL:... is accepted; a bare
            // -install has no colon and falls through to the next branch.
            if (Regex.IsMatch(arg0_lower, _pattern))
            {
                Console.WriteLine("Enter version install");
                write_provider_reg();
                copy_credentialProviderData();
                // The version is read from the original argument with IgnoreCase, so the captured
                // text keeps its original case.
                Match match = Regex.Match(args[0], _pattern, RegexOptions.IgnoreCase);
                string productVersion = match.Groups[_version].Value;

                write_installer_reg(productVersion);

                // The service is stopped before it is re-registered so its executable is not held
                // open during installation. Every failure to stop is swallowed, including a missing
                // service on a first install.
                StopService("BRIVERIAScreenAdjustService", 10000);
                try
                {
                    string[] scrArgs = new String[1];
                    // The service executable is looked up beside this program's own assembly,
                    // whereas the provider DLLs are copied from the current working directory.
                    scrArgs[0] = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\BRIVERIAScreenAdjustService.exe";
                    // If installation throws, the error is printed and the service is still
                    // started below.
                    ManagedInstallerClass.InstallHelper(scrArgs);
                }
                catch (Exception ex) { Console.WriteLine(ex.Message); }

                StartService("BRIVERIAScreenAdjustService", 10000);

                System.Threading.Thread.Sleep(3000);
            }
            else if (arg0_lower == "-install")
            {
                Console.WriteLine("enter install without version");

                string productVersion = _installerVersion;
                write_provider_reg();
                copy_credentialProviderData();
                write_installer_reg(productVersion);

                StopService("BRIVERIAScreenAdjustService", 10000);
                try
                {
                    string[] scrArgs = new String[1];
                    scrArgs[0] = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\BRIVERIAScreenAdjustService.exe";
                    ManagedInstallerClass.InstallHelper(scrArgs);
                }
                catch (Exception ex) { Console.WriteLine(ex.Message); }

                StartService("BRIVERIAScreenAdjustService", 10000); 
            }
            else if (args[0].ToLower() == "-uninstall")
            {
                StopService("BRIVERIAScreenAdjustService", 10000);
                try
                {
                    
                    string[] scrArgs = new String[2];
                    // /u makes InstallHelper run the assembly's installers in uninstall mode
                    // instead of install mode.
                    scrArgs[0] = "/u";
                    scrArgs[1] = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\BRIVERIAScreenAdjustService.exe";
                    ManagedInstallerClass.InstallHelper(scrArgs);
                }
                catch (Exception ex) { Console.WriteLine(ex.Message); }
                delete_provider_reg();
                delete_installer_reg();

                delete_provider_reg();
                delete_installer_reg();

                System.Threading.Thread.Sleep(2000);
            }
        }
        /// <summary>
        /// Copies the provider DLL and three Visual C++ runtime DLLs from the working directory
        /// into System32, matching file names by lowercased suffix. An existing target is deleted
        /// first because File.Copy without overwrite throws when the destination exists. A failure
        /// on one file is printed and the loop moves on to the next.
        /// </summary>
        public static void copy_credentialProviderData()
        {
            System.String currentPath = System.Environment.CurrentDirectory;
            Console.WriteLine(string.Format("CurrentDir : {0}", currentPath));
            String[] filelist = Directory.GetFiles(currentPath);
            foreach (String srcFilePath in filelist)
            {
                string _fileName = Path.GetFileName(srcFilePath).ToLower();
                if (_fileName.EndsWith("msvcp120.dll") || _fileName.EndsWith("msvcr120.dll") || _fileName.EndsWith("vccorlib120.dll") || _fileName.EndsWith("logonprovider.dll"))
                {
                    string destFilePath = Path.Combine(@"C:\Windows\System32", Path.GetFileName(srcFilePath));
                    try
                    {
                        if ((File.Exists(destFilePath)))
                        {
                            File.Delete(destFilePath);
                        }
                        File.Copy(srcFilePath, destFilePath);
                        Console.WriteLine("copy {0} to {1}", srcFilePath, destFilePath);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("copy {0} error : {1}", srcFilePath, ex.Message);
                        // catch files that login screen is using
                    }
                }
            }
            return;

        }
        /// <summary>
        /// Creates or opens the product key under HKLM and overwrites its name, install paths,
        /// version, install time and logon helper values. Unlike the other registry helpers, this
        /// one does not catch exceptions, so a failure here propagates to Main.
        /// </summary>
        public static bool write_installer_reg(string productVersion)
        {
            bool bresult = false;
            RegistryKey myKey = Registry.LocalMachine;
            RegistryKey Key = myKey.OpenSubKey(registry_path, true);
            if (Key == null) Key = myKey.CreateSubKey(registry_path);
            Key.SetValue("DisplayName", @"BRIVERIA T100HAN DisplayControl");
            if (Environment.Is64BitOperatingSystem)
            {
                Key.SetValue("InstallPath", @"C:\Program Files\BRIVERIA\BRIVERIA T100HAN DisplayControl");
            }
            else
            {
                Key.SetValue("InstallPath", @"C:\Program Files\BRIVERIA\BRIVERIA T100HAN DisplayControl");
            }
            if (Environment.Is64BitOperatingSystem)
            {
                Key.SetValue("UninstallPath", @"C:\Program Files (x86)\ASUS\BRIVERIA T100HAN DisplayControl");
            }
            else
            {
                Key.SetValue("UninstallPath", @"C:\Program Files\BRIVERIA\BRIVERIA T100HAN DisplayControl");
            }
            Key.SetValue("DisplayVersion", productVersion);
            {
                // Version packs major, minor and patch into one DWORD as major*16^6 + minor*16^4 +
                // patch; "1.0.4" gives 16777216 + 0 + 4 = 16777220 (0x01000004).
                string[] verSegs = productVersion.Split('.');
                // With any segment count other than three, no Version value is written at all.
                if (verSegs.Length == 3)
                {
                    Int64 verValue = 0;
                    int verSegValue = -1;
                    // These TryParse calls only validate the segments, and the values are parsed
                    // again below; if any segment is not an integer, verValue stays 0 and 0 is
                    // written.
                    if (
                        int.TryParse(verSegs[0], out verSegValue)
                        && int.TryParse(verSegs[1], out verSegValue)
                        && int.TryParse(verSegs[2], out verSegValue)
                        )
                    {
                        verValue = (Int64)(Math.Pow(16, 6) * int.Parse(verSegs[0]) +
                                            Math.Pow(16, 4) * int.Parse(verSegs[1]) +
                                            int.Parse(verSegs[2]));
                    }

                    Key.SetValue("Version", verValue, RegistryValueKind.DWord);
                }
            }
            String CaptionName = @"BRIVERIA T100HAN DisplayControl";
            Key.SetValue("CaptionName", CaptionName);
            Key.SetValue("ReleaseTime", "HH:MM:SS MM/DD/YYYY");
            // Local time in 24-hour HH:mm:ss followed by month/day/year.
            String InstalledTime = DateTime.Now.ToString("HH:mm:ss MM/dd/yyyy");
            Key.SetValue("InstalledTime", InstalledTime);
            Key.SetValue("Path", string.Empty);
            Key.SetValue("Description", CaptionName);
            Key.SetValue("IconResourceId", 0, RegistryValueKind.DWord);
            Key.SetValue("TrayIconResourceId", 0, RegistryValueKind.DWord);
            Key.SetValue("UninstallReboot", 0, RegistryValueKind.DWord);
            Key.SetValue("LogonHelper", _logonDisplayControlName);
            Key.Close();



            return bresult;
        }

        /// <summary>
        /// Removes the product key, then the provider DLL from System32. DeleteSubKey throws when
        /// the key is missing or has subkeys; that exception is swallowed so the DLL deletion still
        /// runs.
        /// </summary>
        public static bool delete_installer_reg()
        {
            bool bResult = false;
            RegistryKey myKey = Registry.LocalMachine;
            try
            {

                myKey.DeleteSubKey(registry_path);
                myKey.Close();
            }
            catch { }
            string destFilePath = Path.Combine(@"C:\Windows\System32", String.Format("{0}.dll", _displayControlModuleName));
            try
            {
                if (File.Exists(destFilePath))
                {
                    File.Delete(destFilePath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Delete {0} error : {1}", destFilePath, ex.Message);
                // catch files that login screen is using
            }
            return bResult;
        }

        /// <summary>
        /// Registers the provider in three places: its GUID under the Credential Providers key, its
        /// CLSID key under HKCR, and InprocServer32 naming the DLL with Apartment threading. Each
        /// write runs only if the previous one succeeded, and true means all four writes succeeded.
        /// </summary>
        public static bool write_provider_reg()
        {
            bool result = false;
            string providerKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers\" + "{" + _displayControlGuid.ToString() + "}";
            if (set_registry_value(Registry.LocalMachine, providerKeyPath, "", _displayControlModuleName))
            {
                string clsidKeyPath = @"CLSID\" + "{" + _displayControlGuid.ToString() + "}";
                if (set_registry_value(Registry.ClassesRoot, clsidKeyPath, "", _displayControlModuleName))
                {
                    string inprocServerKeyPath = @"CLSID\" + "{" + _displayControlGuid.ToString() + "}\\InprocServer32";
                    // An empty value name sets the key's default value.
                    if (set_registry_value(Registry.ClassesRoot, inprocServerKeyPath, "", _displayControlModuleName + ".dll") && set_registry_value(Registry.ClassesRoot, inprocServerKeyPath, @"ThreadingModel", @"Apartment"))
                    {
                        result = true;
                    }
                }
            }
            return result;
        }

        public static bool delete_provider_reg()
        {
            bool bResult = false;
            try
            {
                // delete_reg already catches its own exceptions and reports them as false.
                bResult = delete_reg(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers", "{" + _displayControlGuid.ToString() + "}");

            }
            catch { }

            return bResult;
        }



        /// <summary>
        /// Deletes keyName and its whole subtree beneath rootKey\subkeyRelativePath. A missing
        /// parent counts as success, while a missing keyName makes DeleteSubKeyTree throw, which is
        /// printed and returns false.
        /// </summary>
        public static bool delete_reg(Microsoft.Win32.RegistryKey rootKey, string subkeyRelativePath, string keyName)
        {
            bool result = true;
            try
            {
                RegistryKey key;
                // The read-only open only tests whether the parent exists before it is reopened
                // writable.
                key = rootKey.OpenSubKey(subkeyRelativePath);
                if (key != null)
                {
                    key.Close();
                    key = rootKey.OpenSubKey(subkeyRelativePath, true); // open subkey with writing rights
                    using (key) key.DeleteSubKeyTree(keyName);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Opens the subkey writable or creates it, then sets one string value. Any exception, such
        /// as lacking write access, yields false instead of propagating.
        /// </summary>
        public static bool set_registry_value(RegistryKey rootKey, string subkeyRelativePath, string scalarValueKey, string value)
        {
            bool bresult = true;
            try
            {
                RegistryKey key;
                key = rootKey.OpenSubKey(subkeyRelativePath, true);
                if (key == null)
                {
                    key = rootKey.CreateSubKey(subkeyRelativePath);
                }

                using (key) key.SetValue(scalarValueKey, value);
            }
            catch (Exception)
            {
                bresult = false;
            }
            return bresult;
        }

        //啟動服務
        public static void StartService(string serviceName, int timeoutMilliseconds)
        {
            // Starts the service and waits up to the timeout for Running. Every exception is
            // swallowed, including a missing service, one already running, or a timeout, so the
            // caller cannot tell whether it started.
            using (ServiceController service = new ServiceController(serviceName))
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch
            {
            }
        }

        //停止服務
        public static void StopService(string serviceName, int timeoutMilliseconds)
        {
            // Waits up to timeoutMilliseconds for Stopped; the 10000 passed from Main allows ten
            // seconds.
            try
            {
                using (ServiceController service = new ServiceController(serviceName))
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
            }
            catch
            {
            }

        }

    }
}
