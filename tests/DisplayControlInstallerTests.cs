/*
 * Runs DisplayControlInstaller.exe in a Sandbox and checks what it leaves in Mono's file-backed
 * registry and in the mapped System32 folder. -install registers the credential provider's COM
 * class, copies the provider and its runtime DLLs and records the product version as text and as a
 * packed number; -uninstall takes these away; an argument that matches no option changes nothing.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class DisplayControlInstallerTests
    {
        private const string Exe = "DisplayControlInstaller.exe";
        /// <summary>
        /// KeyFolder lowercases every key, so the mixed case here does not have to match how the
        /// program spells it.
        /// </summary>
        private const string ProductKey = @"software\BRIVERIA\BRIVERIA T100HAN DisplayControl";
        /// <summary>
        /// Ends in the same class id as ClassKey, so the provider entry and its COM class refer to
        /// one registration.
        /// </summary>
        private const string ProviderKey = @"software\microsoft\windows\currentversion\authentication\credential providers\{c84f37a0-768a-4a8f-98f5-7343f9eab755}";
        private const string ClassKey = @"clsid\{c84f37a0-768a-4a8f-98f5-7343f9eab755}";

        [Fact]
        public void InstallWithVersionWritesTheKeysAndCopiesTheProviderFiles()
        {
            using (var box = new Sandbox())
            {
                // The folder is made under the sandbox so the program's copy into
                // C:\Windows\System32 lands where Directory.GetFiles below can list it.
                string system32 = box.WindowsPath(@"C:\Windows\System32");
                // The files go into box.Dir, the program's working folder, which is where it
                // copies from; other.dll and msvcp120.dll.bak are there to show that only the four
                // DLLs in the expected list are copied.
                foreach (string name in new[] { "DisplayControlLogonProvider.dll", "x_MSVCP120.DLL", "msvcr120.dll", "vccorlib120.dll", "other.dll", "msvcp120.dll.bak" })
                    File.WriteAllText(Path.Combine(box.Dir, name), name);

                box.Run(Exe, "-install:1.2.3");

                Assert.Equal("DisplayControlLogonProvider", box.RegistryValue("LocalMachine", ProviderKey, ""));
                Assert.Equal("DisplayControlLogonProvider", box.RegistryValue("ClassesRoot", ClassKey, ""));
                Assert.Equal("DisplayControlLogonProvider.dll", box.RegistryValue("ClassesRoot", ClassKey + @"\InprocServer32", ""));
                Assert.Equal("Apartment", box.RegistryValue("ClassesRoot", ClassKey + @"\InprocServer32", "ThreadingModel"));
                // Sorted without regard to case because each copy keeps the case of its source
                // name.
                Assert.Equal(new[] { "DisplayControlLogonProvider.dll", "msvcr120.dll", "vccorlib120.dll", "x_MSVCP120.DLL" },
                    Directory.GetFiles(system32).Select(Path.GetFileName).OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase));
                Assert.Equal("1.2.3", box.RegistryValue("LocalMachine", ProductKey, "DisplayVersion"));
                // Major in the top byte, minor in the next and the third number in the low bits:
                // 1.2.3 packs to 0x01020003, stored as its decimal text.
                Assert.Equal(0x01020003.ToString(), box.RegistryValue("LocalMachine", ProductKey, "Version"));
                Assert.Equal("LogonDisplayControl.exe", box.RegistryValue("LocalMachine", ProductKey, "LogonHelper"));
            }
        }

        [Fact]
        public void InstallWithoutVersionRecordsTheInstallersVersion()
        {
            using (var box = new Sandbox())
            {
                // Only the folder is made; with no DLLs present, this test checks just the
                // recorded version.
                box.WindowsPath(@"C:\Windows\System32");
                box.Run(Exe, "-install");
                // With no version given the installer records its own, 1.0.4, which packs to
                // 0x01000004.
                Assert.Equal("1.0.4", box.RegistryValue("LocalMachine", ProductKey, "DisplayVersion"));
                Assert.Equal(0x01000004.ToString(), box.RegistryValue("LocalMachine", ProductKey, "Version"));
            }
        }

        /// <summary>
        /// A two-part version writes no Version value at all (null), while three parts with a part
        /// that is not a number store 0; DisplayVersion keeps the text either way.
        /// </summary>
        [Theory]
        [InlineData("-install:1.2", null)]
        [InlineData("-install:1.x.3", "0")]
        public void VersionThatIsNotThreeWholeNumbers(string argument, string version)
        {
            using (var box = new Sandbox())
            {
                box.Run(Exe, argument);
                // Substring(9) drops "-install:", so the text after the colon must be stored
                // exactly as given.
                Assert.Equal(argument.Substring(9), box.RegistryValue("LocalMachine", ProductKey, "DisplayVersion"));
                Assert.Equal(version, box.RegistryValue("LocalMachine", ProductKey, "Version"));
            }
        }

        [Fact]
        public void UninstallRemovesTheKeysAndTheProvider()
        {
            using (var box = new Sandbox())
            {
                string system32 = box.WindowsPath(@"C:\Windows\System32");
                File.WriteAllText(Path.Combine(box.Dir, "DisplayControlLogonProvider.dll"), "");
                box.Run(Exe, "-install");
                Assert.True(File.Exists(Path.Combine(system32, "DisplayControlLogonProvider.dll")));

                box.Run(Exe, "-uninstall");

                Assert.False(box.KeyExists("LocalMachine", ProviderKey));
                Assert.False(box.KeyExists("LocalMachine", ProductKey));
                // The DLL that -install copied into System32 is deleted again.
                Assert.False(File.Exists(Path.Combine(system32, "DisplayControlLogonProvider.dll")));
            }
        }

        /// <summary>
        /// "-install:" with nothing after the colon matches neither option, unlike "-install"; the
        /// empty argument prints the program's own message.
        /// </summary>
        [Theory]
        [InlineData("", "No Arguement")]
        [InlineData("-install:", "")]
        public void AnArgumentThatMatchesNothingDoesNothing(string argument, string output)
        {
            using (var box = new Sandbox())
            {
                Assert.Equal(output, box.Run(Exe, argument).Trim());
                // The test takes a missing LocalMachine hive folder to mean that no key was
                // written.
                Assert.False(Directory.Exists(Path.Combine(box.Dir, "reg", "LocalMachine")));
            }
        }
    }
}
