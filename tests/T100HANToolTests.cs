/*
 * Tests the display-rotation tool in two ways: by starting its executable inside a Sandbox, or by
 * creating the form type through reflection and calling its private handlers with Sandbox.Call.
 * Each Sandbox is built from a display description, which tests rewrite through DisplayFile or
 * SetDisplay and read back with Display and AssertPanel. Progress is checked by polling for text
 * in the files under the debug folder. Every Sandbox and form is disposed by a using block, so
 * state does not carry over between tests.
 */
extern alias T100HANTool;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class T100HANToolTests
    {
        private const string Exe = "T100HANTool.exe";
        private const string DebugFolder = "C:/Users/Public/T100HANDEBUG";
        /// <summary>
        /// The '+' is reflection syntax for a nested type; if the name does not resolve, GetType
        /// returns null and every Activator.CreateInstance call below throws.
        /// </summary>
        private static readonly Type FormType = typeof(T100HANTool::WinApi).Assembly.GetType("T100HANTool.Program+ContinuumAdjust");

        /// <summary>
        /// The "s1" argument is what puts "HANGDEBUG_CONTINUM_s1" into the log name; the caller
        /// owns the returned Sandbox and must dispose it.
        /// </summary>
        private static Sandbox StartWithSessionLog(string display)
        {
            var box = new Sandbox(display);
            box.WindowsPath(@"C:\Users\Public\T100HANDEBUG");
            box.Start(Exe, "s1");
            return box;
        }

        [Fact]
        public void StartKeepsForcingTheInternalPanelUntilTheDisplayChanges()
        {
            using (var box = StartWithSessionLog(Sandbox.Laptop))
            {
                Sandbox.WaitFor(() => box.Display("orientation") == "1", "the turn");
                box.AssertPanel(1);
                Assert.Contains("HANGDEBUG_CONTINUM_s1", box.ReadFiles(DebugFolder));

                // Resetting the display to Laptop and seeing orientation return to "1" shows that
                // the process turns the panel more than once.
                File.WriteAllText(box.DisplayFile, Sandbox.Laptop);
                Sandbox.WaitFor(() => box.Display("orientation") == "1", "the turn within the 30 passes");

                box.SetDisplay("topology", "extend");
                // Once this line is logged, the loop has stopped, so the later display write must
                // not be turned back.
                Sandbox.WaitFor(() => box.ReadFiles(DebugFolder).Contains("break because current displaymode is not internal"), "the early stop");
                File.WriteAllText(box.DisplayFile, Sandbox.Panel(0, "internal", 0));
                // The sleep gives a further turn time to happen, so the following assertion is
                // meaningful.
                Thread.Sleep(1500);
                box.AssertPanel(0);
            }
        }

        /// <summary>
        /// Logging waits while another process holds the shared log file locked.
        /// </summary>
        [Fact]
        public void SessionLogWaitsWhileAnotherProcessHoldsTheFile()
        {
            using (var box = new Sandbox())
            {
                // This builds the same name the tool logs to, for example
                // MACHINE_HANGDEBUG_CONTINUM_s1.LOG, so the test holds the tool's own file.
                string log = Path.Combine(box.WindowsPath(@"C:\Users\Public\T100HANDEBUG"), Environment.MachineName + "_HANGDEBUG_CONTINUM_s1.LOG");
                using (var file = new FileStream(log, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    // A byte is written first so there is a byte at offset 0 for Lock to cover.
                    file.WriteByte((byte)'\n');
                    file.Flush();
                    file.Lock(0, 1);
                    box.Start(Exe, "s1");
                    // The tool starts while the region is locked and stays blocked for three
                    // seconds; the log line is only awaited after Unlock.
                    Thread.Sleep(3000);
                    file.Unlock(0, 1);
                }
                Sandbox.WaitFor(() => box.ReadFiles(DebugFolder).Contains("Begin to initialize"), "the log");
            }
        }

        [Fact]
        public void StartInSlateModeTurnsNothing()
        {
            using (var box = StartWithSessionLog(Sandbox.Panel(1, "internal", 0)))
            {
                // At least two "displayStatus : " entries mean the tool has checked twice, and the
                // panel is still 0 afterwards.
                Sandbox.WaitFor(() => Regex.Matches(box.ReadFiles(DebugFolder), "displayStatus : ").Count >= 2, "two passes");
                box.AssertPanel(0);
            }
        }

        [Fact]
        public void AdjustScreenTurnsThePanelWhenTheQueryFails()
        {
            // An "unknown" topology stands for a failed query, and AdjustScreen is still expected
            // to turn the panel.
            using (var box = new Sandbox(Sandbox.Panel(0, "unknown", 0)))
            using (var form = (Form)Activator.CreateInstance(FormType))
            {
                Sandbox.Call(form, "AdjustScreen");
                box.AssertPanel(1);
            }
        }

        [Theory]
        [InlineData(0, "LaptopMode")]
        [InlineData(1, "SlateMode")]
        public void ModeIsReadFromTheSlateMetric(int slate, string mode)
        {
            using (new Sandbox(Sandbox.Panel(slate, "internal", 0)))
            using (var form = (Form)Activator.CreateInstance(FormType))
            {
                // The first Panel argument sets the slate metric: 0 gives "LaptopMode", 1 gives
                // "SlateMode".
                Assert.Equal(mode, Sandbox.Call(form, "GetCONVERTIBLESLATEMODEStatus"));
            }
        }

        [Fact]
        public void SettingChangeIntoLaptopModeTurnsThePanelAndOneThatStaysDoesNot()
        {
            using (var box = new Sandbox())
            using (var form = (Form)Activator.CreateInstance(FormType))
            {
                // 0x001A is the Win32 WM_SETTINGCHANGE message.
                Message settingChange = Message.Create(form.Handle, 0x001A, IntPtr.Zero, IntPtr.Zero);
                // Seeding the previous status as SlateMode makes the first message look like a
                // change into laptop mode.
                Sandbox.SetField(form, "_currentDeviceStatus", "SlateMode");
                Sandbox.Call(form, "WndProc", settingChange);
                Sandbox.WaitFor(() => box.Display("orientation") == "1", "the turn");

                File.WriteAllText(box.DisplayFile, Sandbox.Laptop);
                // The field is not reset here, so this second message starts from whatever status
                // the first one left.
                Sandbox.Call(form, "WndProc", settingChange);
                Thread.Sleep(1500);
                box.AssertPanel(0);
            }
        }

        [Fact]
        public void DisplayChangeAndSessionSwitchTurnThePanel()
        {
            using (var box = new Sandbox())
            using (var form = (Form)Activator.CreateInstance(FormType))
            {
                Sandbox.Call(form, "SystemEvents_DisplaySettingsChanged", null, EventArgs.Empty);
                // This is asserted without waiting, so the display-change handler must turn the
                // panel before it returns.
                box.AssertPanel(1);

                File.WriteAllText(box.DisplayFile, Sandbox.Laptop);
                Sandbox.Call(form, "SystemEvents_SessionSwitch", null, new SessionSwitchEventArgs(SessionSwitchReason.SessionLogon));
                Sandbox.WaitFor(() => box.Display("orientation") == "1", "the turn");
            }
        }

        [Theory]
        [InlineData("console")]
        [InlineData("file")]
        public void LogModeSettingChoosesTheLog(string mode)
        {
            using (var box = new Sandbox())
            {
                // The text returned is expected to contain "CONTINUM_" only in file mode, which
                // separates the two log modes.
                Assert.Equal(mode == "file", box.StartWithLogMode(Exe, mode, "Begin to initialize").Contains("CONTINUM_"));
            }
        }

        [Fact]
        public void ShowLogFileAtStartWritesTheAdjustLog()
        {
            using (var box = new Sandbox())
            {
                box.WindowsPath(@"C:\Users\Public\ContinuumAdjust");
                box.WindowsPath(@"C:\Users\Public\ContinuumAdjust\showlog.txt", true, "");
                box.WindowsPath(@"C:\Users\Public\ContinuumAdjust\ServiceLog_adjustLog.txt", true);
                // This start has no session argument, so the output is checked in the
                // ContinuumAdjust files, not in the debug folder.
                box.Start(Exe);
                Func<string> log = () => box.ReadFiles("C:/Users/Public/ContinuumAdjust", "ServiceLog_adjustLog.txt");
                Sandbox.WaitFor(() => log().Contains("displayStatus:DISPLAYCONFIG_TOPOLOGY_INTERNAL"), "the adjust log");
                Assert.Contains("_currentDeviceStatus:LaptopMode", log());
            }
        }
    }
}
