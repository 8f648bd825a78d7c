/*
 * Drives LogonDisplayControl through the display file of a Sandbox, either as a running Mono
 * process or by creating its private form type by reflection and calling the form's handlers
 * directly. Tests set the slate, topology and orientation lines and read back orientation, width,
 * height, clone and topology after a turn or a clone. Each test starts from Sandbox.Laptop unless
 * it passes its own Panel, and the Logger and CUIWrapperCode tests call those classes in this
 * process.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using LogonDisplayControl;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class LogonDisplayControlTests
    {
        private const string Exe = "LogonDisplayControl.exe";
        /// <summary>
        /// The form is nested inside Program and not public, so it is looked up by name in the
        /// assembly of CUIWrapperCode; renaming either class breaks every test that uses FormType.
        /// </summary>
        private static readonly Type FormType = typeof(CUIWrapperCode).Assembly.GetType("LogonDisplayControl.Program+LogonDisplayControlForm");

        [Fact]
        public void StartTurnsTheInternalPanelInLaptopMode()
        {
            using (var box = new Sandbox())
            {
                box.Start(Exe);
                // The turn happens some time after start, so the file is polled; AssertPanel(1)
                // then also requires the swapped 800x1280 size.
                Sandbox.WaitFor(() => box.Display("orientation") == "1", "the turn");
                box.AssertPanel(1);
            }
        }

        /// <summary>
        /// AdjustScreen, which start, resume and display changes run. A failed query counts the
        /// monitors through WMI, which counts 0 under Mono.
        /// </summary>
        [Theory]
        [InlineData(0, "internal", 0, 1)]
        [InlineData(0, "internal", 3, 1)]
        [InlineData(0, "extend", 0, 1)]
        [InlineData(0, "external", 1, 0)]
        [InlineData(0, "unknown", 0, 1)]
        [InlineData(1, "external", 1, 0)]
        [InlineData(1, "internal", 0, 0)]
        public void AdjustScreenTurnsByModeAndTopology(int slate, string topology, int from, int to)
        {
            // The rows say: slate 0 turns to 1 in internal, extend or an unrecognized topology
            // whatever the start orientation, and to 0 in external; slate 1 turns to 0 in both
            // external and internal.
            using (var box = new Sandbox(Sandbox.Panel(slate, topology, from)))
            using (var form = (Form)Activator.CreateInstance(FormType))
            {
                // These turns are asserted right after the call, so they must be finished when it
                // returns; the clone case below is polled instead.
                Sandbox.Call(form, "AdjustScreen");
                box.AssertPanel(to);
            }
        }

        [Fact]
        public void AdjustScreenClonesThroughTheDriverInCloneTopology()
        {
            using (var box = new Sandbox(Sandbox.Panel(0, "clone", 0)))
            using (var form = (Form)Activator.CreateInstance(FormType))
            {
                Sandbox.Call(form, "AdjustScreen");
                Sandbox.WaitFor(() => box.Display("clone") != null, "the clone switch");
                // The clone values are the same four that setCloneByCUI writes for the extend
                // topology.
                Assert.Equal("1280,800,257,256", box.Display("clone"));
            }
        }

        [Fact]
        public void EventsTurnThePanel()
        {
            using (var box = new Sandbox())
            using (var form = (Form)Activator.CreateInstance(FormType))
            {
                // Reading Handle creates the window, which the WndProc message below needs.
                Assert.NotEqual(IntPtr.Zero, form.Handle);
                // Setting the private status field puts the form in slate mode directly.
                Sandbox.SetField(form, "_currentDeviceStatus", "SlateMode");
                // 0x001A is WM_SETTINGCHANGE; in slate mode the form answers it by turning the
                // panel to 1.
                Sandbox.Call(form, "WndProc", Message.Create(form.Handle, 0x001A, IntPtr.Zero, IntPtr.Zero));
                box.AssertPanel(1);

                // The file is reset to the unturned laptop panel before each event, so each
                // following check proves that this event turned it again.
                File.WriteAllText(box.DisplayFile, Sandbox.Laptop);
                // After resume the turn comes later, so it is polled, while the display-settings
                // change below is asserted at once.
                Sandbox.Call(form, "SystemEvents_PowerModeChanged", null, new PowerModeChangedEventArgs(PowerModes.Resume));
                Sandbox.WaitFor(() => box.Display("orientation") == "1", "the turn after resume");

                File.WriteAllText(box.DisplayFile, Sandbox.Laptop);
                Sandbox.Call(form, "SystemEvents_DisplaySettingsChanged", null, EventArgs.Empty);
                box.AssertPanel(1);
            }
        }

        [Fact]
        public void SessionUnlockEndsTheProgram()
        {
            using (new Sandbox())
            {
                var form = (Form)Activator.CreateInstance(FormType);
                // Application.Run needs its own STA thread with a message loop; the thread ends
                // only when that loop returns.
                var thread = new Thread(() => Application.Run(form));
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                Sandbox.WaitFor(() => form.IsHandleCreated, "the form");
                // Invoke runs each handler on the form's own thread.
                Action<SessionSwitchReason> sessionSwitch = reason => form.Invoke((Action)(() =>
                    Sandbox.Call(form, "SystemEvents_SessionSwitch", null, new SessionSwitchEventArgs(reason))));

                sessionSwitch(SessionSwitchReason.SessionLock);
                // A lock leaves the loop running, so Join times out after one second.
                Assert.False(thread.Join(1000));
                sessionSwitch(SessionSwitchReason.SessionUnlock);
                // Unlock ends the message loop, so the thread must exit within ten seconds.
                Assert.True(thread.Join(10000));
            }
        }

        [Fact]
        public void ForceLogEnabledLogsToTheDebugFolder()
        {
            using (var box = new Sandbox())
            {
                // Written into Mono's registry file before start, so the value is there when the
                // program reads it.
                box.SetRegistryDword("LocalMachine", @"SOFTWARE\BRIVERIA\BRIVERIA T100HAN DisplayControl", "ForceLogEnabled", 1);
                box.WindowsPath(@"C:\Users\Public\T100HANDEBUG");
                box.Start(Exe);
                // "Session ID : 7" matches the session=7 line every Panel writes, and its arrival
                // shows the log is being written.
                Sandbox.WaitFor(() => box.ReadFiles("C:/Users/Public/T100HANDEBUG").Contains("Session ID : 7"), "the log");
                Assert.Contains("HANGDEBUG_LOGONDEBUG_", box.ReadFiles("C:/Users/Public/T100HANDEBUG"));
            }
        }

        [Theory]
        [InlineData("console")]
        [InlineData("file")]
        public void LogModeSettingChoosesTheLog(string mode)
        {
            using (var box = new Sandbox())
            {
                // ReadFiles puts each file's name before its text, so only a file log brings the
                // LOGONDISPLAYCONTROL_ file name into the result.
                Assert.Equal(mode == "file", box.StartWithLogMode(Exe, mode, "Session ID : 7").Contains("LOGONDISPLAYCONTROL_"));
                // In console mode LOG_INIT still opens its file, under ./logfiles/CommonModule.
                Assert.Equal(mode == "console", Directory.Exists(Path.Combine(box.Dir, "logfiles", "CommonModule")));
            }
        }

        /// <summary>
        /// The only test that starts the Logger of this process, or redirects it; MONO_IOMAP=all
        /// maps the backslash LogWriter puts between the folder and the file.
        /// </summary>
        [Fact]
        public void LoggerWritesToTheFileNamedForItInAFolderItMakesUntilClosed()
        {
            using (var box = new Sandbox())
            {
                // The logs folder does not exist yet, so the file appearing shows that the folder
                // is made.
                Logger.init("LOGGER_TEST", Path.Combine(box.Dir, "logs"));
                // Written before enable, so it must not reach the file.
                Logger.log_info("before enable");
                Logger.enable();
                Logger.log_info("enabled");
                // Initializing again under another name must keep writing to the same LOGGER_TEST
                // file, as the redirected line shows.
                LogWriterCommonModuleInit.log_init("REDIRECT", 0);
                Logger.log_info("redirected");
                typeof(Logger).Assembly.GetType("LogonDisplayControl.GlobalVariable").GetField("gInnerLogFunc").SetValue(null, null);
                Logger.close();
                Logger.log_info("after close");
                // Matches any file name that ends in LOGGER_TEST.LOG, whatever LogWriter puts
                // before it.
                string log = box.ReadFiles("logs", "*LOGGER_TEST.LOG");
                Assert.Contains("enabled", log);
                Assert.Contains("redirected", log);
                Assert.DoesNotContain("before enable", log);
                Assert.DoesNotContain("after close", log);
            }
        }

        /// <summary>
        /// Landscape clones with the reported width and height, portrait with them swapped.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void SetCloneByCUIClonesLandscapeFlippedOverPortrait(int orientation)
        {
            // Orientation 0 reports 1280x800 and 1 reports 800x1280, yet both must give the same
            // clone values, so the portrait size is swapped back before cloning.
            using (var box = new Sandbox(Sandbox.Panel(0, "extend", orientation)))
            {
                Assert.True(CUIWrapperCode.setCloneByCUI());
                Assert.Equal("clone", box.Display("topology"));
                Assert.Equal("1280,800,257,256", box.Display("clone"));
            }
        }

        [Fact]
        public void SetCloneByCUISwitchesNothingForAnotherCodeOrAFailedInitialize()
        {
            // With orientation 7, another code, the topology stays extend while the call still
            // answers true.
            using (var box = new Sandbox(Sandbox.Panel(0, "extend", 7)))
            {
                Assert.True(CUIWrapperCode.setCloneByCUI());
                Assert.Equal("extend", box.Display("topology"));

                // A display file that does not exist makes initialization fail, so the call
                // answers false; the next Sandbox sets STUB_DISPLAY again.
                Environment.SetEnvironmentVariable("STUB_DISPLAY", Path.Combine(box.Dir, "missing.txt"));
                Assert.False(CUIWrapperCode.setCloneByCUI());
            }
        }
    }
}
