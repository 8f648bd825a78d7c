/*
 * Runs the installer DLL's custom action through SetupExample as Windows Installer would, from a
 * folder holding the DLL beside DisplayControlInstaller.exe, and checks that commit records the
 * release version and uninstall removes the product key.
 */
using System.IO;
using Xunit;

namespace Tests
{
    public class SetupCustomActionTests
    {
        [Fact]
        public void CommitInstallsWithTheReleaseVersionAndUninstallRemovesIt()
        {
            using (var box = new Sandbox())
            {
                string installed = box.WindowsPath("installed");
                // Both files are copied into one folder, as an install would place them.
                foreach (string file in new[] { "T100HANDisplayControlInstaller.dll", "DisplayControlInstaller.exe" })
                    File.Copy(Path.Combine(Sandbox.BinDir, file), Path.Combine(installed, file));
                string dll = Path.Combine(installed, "T100HANDisplayControlInstaller.dll");
                const string productKey = @"software\BRIVERIA\BRIVERIA T100HAN DisplayControl";

                box.Run("SetupExample.exe", "\"" + dll + "\" install");
                // 1.0.12 differs from the 1.0.4 the exe records when given no version, so this
                // value must come from the custom action.
                Assert.Equal("1.0.12", box.RegistryValue("LocalMachine", productKey, "DisplayVersion"));

                box.Run("SetupExample.exe", "\"" + dll + "\" uninstall");
                Assert.False(box.KeyExists("LocalMachine", productKey));
            }
        }
    }
}
