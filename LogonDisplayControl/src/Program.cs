/*
 * Runs a hidden Windows Forms window that keeps the screen orientation matched to the device
 * posture and the display topology. Main turns on logging from a registry flag or an app setting,
 * logs the active console session, and uses a named mutex so that only the first instance runs the
 * message loop. The never-shown form reads laptop or slate mode at startup and on
 * WM_SETTINGCHANGE. AdjustScreen then reads the topology and calls SetRotate or a clone helper,
 * and it runs again on resume and on display-setting changes. A console connect or session unlock
 * closes the form, which ends Application.Run and lets Main close the log.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Reflection;
using static WinApi.DEVMODE;

namespace LogonDisplayControl
{
    static class Program
    {
        /// <summary>
        /// Used as the mutex name, as the form's Name and as the folder name that ShowLog writes
        /// into.
        /// </summary>
        public static readonly string AppName = "LogonDisplayControl";
        /// <summary>
        /// Subkey under HKEY_LOCAL_MACHINE that holds the ForceLogEnabled value read by
        /// is_write_log.
        /// </summary>
        const string registry_path = "SOFTWARE\\BRIVERIA\\BRIVERIA T100HAN DisplayControl";

        #region DLL_Import
        /// <summary>
        /// Returns the id of the session attached to the physical console; here it is only written
        /// to the log.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint WTSGetActiveConsoleSessionId();
        #endregion

        /// <summary>
        /// Returns true only when ForceLogEnabled is a DWORD equal to 1. The registry view follows
        /// the OS bitness, so a 32-bit process on 64-bit Windows reads the 64-bit view rather than
        /// the redirected one.
        /// </summary>
        private static bool is_write_log()
        {
            bool result = false;

            Microsoft.Win32.RegistryKey registryKey = null;
            if (System.Environment.Is64BitOperatingSystem)
            {
                registryKey = (Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64));
            } else
            {
                registryKey = (Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32));
            }


            // The key is opened read-only, as only one value is read. If it cannot be opened, or
            // ForceLogEnabled is missing or not a DWORD, forced logging stays off.
            Microsoft.Win32.RegistryKey key = registryKey.OpenSubKey(registry_path);

            if (key == null)
            {
                return false;
            }

            // Sentinel value: a missing value (null unboxing throws) or a non-int value (invalid
            // cast throws) is caught and leaves it here, which is not 1.
            int value = int.MinValue;
            try
            {
                value = (int)key.GetValue("ForceLogEnabled");
            }
            catch
            {
                // nothing to-do
            }

            if (value == 1)
            {
                result = true;
            }

            return result;
        }

        [STAThread]
        static void Main()
        {
            // Forced logging takes precedence; when it is on, the STRING_LOG_MODE setting is never
            // read.
            bool forceLogEnabled = is_write_log();

            if (forceLogEnabled)
            {
                string folder = @"C:\Users\Public\T100HANDEBUG";
                // The per-second timestamp in the name gives each run its own log file in the
                // fixed public debug folder.
                Logger.init($@"HANGDEBUG_LOGONDEBUG_{System.DateTime.Now.ToString("yyyyMMdd_HH_mm_ss")}", folder);
                Logger.enable();
            }
            else
            {
                // If reading the setting throws, the mode stays empty and falls to the default
                // case, so no logging is enabled. ToLower makes the match case-insensitive, so
                // "File" selects file mode.
                string debugLogMode = string.Empty;
                try
                {
                    debugLogMode = Properties.Settings.Default.STRING_LOG_MODE.ToLower();
                }
                catch { }
                switch (debugLogMode)
                {
                    case "console":
                        Logger.init_for_console_mode();
                        Logger.enable();
                        break;
                    case "file":
                        // 写到exe目录
                        string default_folder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                        // The log file is placed in the directory of the executing assembly.
                        Logger.init($"LOGONDISPLAYCONTROL_{System.DateTime.Now.ToString("yyyyMMdd_HH_mm_ss")}", default_folder);
                        Logger.enable();
                        break;
                    default:
                        break;
                }
            }
            // The session id is only logged and plays no part in any later decision.
            var sessionId = 0u;
            sessionId = WTSGetActiveConsoleSessionId();
            Logger.log_info($"Session ID : {sessionId}");


            bool createdNew = true;
            // A named mutex without a "Global\" prefix lives in the per-session namespace, so this
            // allows one instance per session. createdNew is false when another process in the
            // session already holds it.
            using (Mutex mutex = new Mutex(true, AppName, out createdNew))
            {
                if (createdNew)
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // Blocks until the form closes, which the SessionSwitch handler triggers;
                    // control then returns to the final log lines below.
                    Application.Run(new LogonDisplayControlForm());
                }
                else
                {
                    // Environment.Exit does not return, so the logger is closed first. Exit code
                    // 99 marks a duplicate start.
                    Logger.log_info($"Has been created , quit");
                    Logger.close();
                    Environment.Exit(99);
                }
            }

            // Reached only after the message loop has ended.
            Logger.log_info("Go to end");
            Logger.close();
        }

        /// <summary>
        /// Invisible window whose handle receives WM_SETTINGCHANGE and whose lifetime spans the
        /// SystemEvents subscriptions that trigger screen adjustment.
        /// </summary>
        public class LogonDisplayControlForm : Form
        {
            private const string _laptopModeKeyword = "LaptopMode";
            #region field

            /// <summary>
            /// GetSystemMetrics index that reads 0 while the device is in slate mode and nonzero
            /// otherwise.
            /// </summary>
            private const int SM_CONVERTIBLESLATEMODE = 0x2003;
            private const int WM_SETTINGCHANGE = 0x001A;

            /// <summary>
            /// Holds either "LaptopMode" or "SlateMode", the only two strings
            /// GetCONVERTIBLESLATEMODEStatus returns.
            /// </summary>
            private string _currentDeviceStatus = _laptopModeKeyword;

            private bool _getUserAutoRotateSetting = false;

            private bool _autoRotate = true;

            /// <summary>
            /// Flags filled in by GetAutoRotationState. AR_ENABLED is zero, so it cannot be tested
            /// with a mask, only by equality with the whole value.
            /// </summary>
            public enum tagAR_STATE : uint   ///DWORD
            {
                AR_ENABLED = 0x0000,
                AR_DISABLED = 0x0001,
                AR_SUPPRESSED = 0x0002,
                AR_REMOTESESSION = 0x0004,
                AR_MULTIMON = 0x0008,
                AR_NOSENSOR = 0x0010,
                AR_NOT_SUPPORTED = 0x0020,
                AR_DOCKED = 0x0040,
                AR_LAPTOP = 0x0080
            }
            [DllImport("user32.dll")]
            public static extern bool GetAutoRotationState(ref tagAR_STATE input);

            [DllImport("user32.dll", EntryPoint = "#2507")]
            public static extern bool SetAutoRotation(bool enable);

            private tagAR_STATE _autoRotateState;

            private int _cloneWidth = -1;
            private int _cloneHeight = -1;

            /// <summary>
            /// Static, so only the first form created in the process performs the one-time setup in
            /// SetVisibleCore.
            /// </summary>
            private static LogonDisplayControlForm mInstance;

            [DllImport("user32", CharSet = CharSet.Auto)]
            internal static extern int GetSystemMetrics(int n);
            #endregion

            #region Property
            public string CurrentDeviceStatus
            {
                get { return _currentDeviceStatus; }
                // Only a change of posture acts. A change to laptop mode rotates to orientation 1
                // when just the internal display is active, or when the topology reads
                // FORCE_UINT32 and at most one monitor is found. A change to slate mode only
                // records the new value. Unlike AdjustScreen, this path leaves clone, extend and
                // external topologies alone.
                set
                {
                    // WM_SETTINGCHANGE arrives for many unrelated settings, so an unchanged
                    // posture returns here without doing anything.
                    if (_currentDeviceStatus == value) { return; }

                    LogWriter<LogonDisplayControlForm>.log_info($"CurrentDeviceStatus from {_currentDeviceStatus} to {value}", System.Reflection.MethodInfo.GetCurrentMethod().Name);

                    _currentDeviceStatus = value;
                    if (_currentDeviceStatus == _laptopModeKeyword)
                    {
                        DISPLAYCONFIG_TOPOLOGY_ID displayStatus = WinApi.User_32.Get_Display_State();
                        LogWriter<LogonDisplayControlForm>.log_info($"displayStatus : {displayStatus}", "AdjustScreen");
                        if (displayStatus == DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_INTERNAL)
                        {
                            LogWriter<LogonDisplayControlForm>.log_info("SetRotate(1)", "AdjustScreen");
                            SetRotate(1);
                        }
                        else if (displayStatus == DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_FORCE_UINT32)
                        {
                            // A count of 0, which GetMonitorCountByWMISearch also returns when its
                            // query fails, still passes the check below and rotates.
                            int monitorCount = LogonDisplayControlForm.GetMonitorCountByWMISearch();
                            LogWriter<LogonDisplayControlForm>.log_info($"GetMonitorCountByWMISearch count:" + monitorCount, "AdjustScreen");

                            if (monitorCount <= 1)
                            {
                                // 適配E3100
                                LogWriter<LogonDisplayControlForm>.log_info("SetRotate(1)", "AdjustScreen");
                                SetRotate(1);
                            }
                        }
                    }
                }
            }

            public tagAR_STATE AutoRotateState
            {
                get { return _autoRotateState; }
                set 
                {
                    if (_autoRotateState == value) { return; }
                    LogWriter<LogonDisplayControlForm>.log_info($"AutoRotateState from {_autoRotateState} to {value}", System.Reflection.MethodInfo.GetCurrentMethod().Name);

                    _autoRotateState = value;
                }
            }
            #endregion

            #region Static_Method

            /// <summary>
            /// Runs a separate message loop for a new form on a background STA thread. Being a
            /// background thread, it does not keep the process alive.
            /// </summary>
            public static void Start()
            {
                Thread t = new Thread(runForm);
                t.SetApartmentState(ApartmentState.STA);
                t.IsBackground = true;
                t.Start();
            }

            /// <summary>
            /// Throws if no form has reached SetVisibleCore yet. Invoke marshals endForm onto the
            /// thread that owns the window handle.
            /// </summary>
            public static void Stop()
            {
                if (mInstance == null)
                    throw new InvalidOperationException("Notifier not started");
                mInstance.Invoke(new MethodInvoker(mInstance.endForm));
            }

            private static void runForm()
            {
                Application.Run(new LogonDisplayControlForm());
            }
            #endregion

            public LogonDisplayControlForm()
            {
                Name = AppName;
            }
            private void endForm()
            {
                Close();
                Application.Exit();
            }
            /// <summary>
            /// Forces value to false before calling the base method, so Application.Run(form) never
            /// shows the window while the form still gets a handle and a message loop.
            /// </summary>
            protected override void SetVisibleCore(bool value)
            {
                LogWriter<LogonDisplayControlForm>.log_info("enter", System.Reflection.MethodInfo.GetCurrentMethod().Name);

                if (mInstance == null)
                {
                    // The window is never shown, so the handle is created explicitly; WndProc
                    // receives no WM_SETTINGCHANGE until a handle exists.
                    this.CreateHandle();
                    // Writes the field rather than the property, so the setter's rotation logic is
                    // skipped and AdjustScreen alone decides the first adjustment.
                    _currentDeviceStatus = GetCONVERTIBLESLATEMODEStatus();
                    
                    AdjustScreen();

                    // SystemEvents are static and hold references to this form until OnClosed
                    // removes them.
                    SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
                    SystemEvents.DisplaySettingsChanged += this.SystemEvents_DisplaySettingsChanged;
                    SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;

                }

                mInstance = this;

                value = false;
                LogWriter<LogonDisplayControlForm>.log_info("quit", System.Reflection.MethodInfo.GetCurrentMethod().Name);
                base.SetVisibleCore(value);
            }


            /// <summary>
            /// Only Resume acts. AdjustScreen runs on a background thread because it sleeps 500 ms
            /// and calls display APIs. A failure to start that thread is ignored, and every other
            /// power mode is ignored too.
            /// </summary>
            private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
            {
                LogWriter<LogonDisplayControlForm>.log_info($"enter with Mode : {e.Mode}");
                switch (e.Mode)
                {
                    case PowerModes.Resume:
                        Thread thread = new Thread(AdjustScreen)
                        {
                            IsBackground = true
                        };
                        try
                        {
                            thread.Start();
                            return;
                        }
                        catch
                        {
                            return;
                        }
                    default:
                        return;
                }
            }

            /// <summary>
            /// ConsoleConnect and SessionUnlock close the form, which ends the Application.Run in
            /// Main and so the process. Other reasons, such as lock or logoff, leave it running.
            /// </summary>
            private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
            {
                LogWriter<LogonDisplayControlForm>.log_info($"enter Reason : {e.Reason}");
                switch (e.Reason)
                {
                    case SessionSwitchReason.ConsoleConnect:
                    case SessionSwitchReason.SessionUnlock:
                        Close();
                        break;
                    default:
                        break;
                }
                LogWriter<LogonDisplayControlForm>.log_info("quit", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            }



            /// <summary>
            /// Records whether the user has left auto-rotation enabled and marks the setting as
            /// read; the result of GetAutoRotateStates is discarded.
            /// </summary>
            private void GetUserAutoRotateSetting()
            {
                LogWriter<LogonDisplayControlForm>.log_info("enter", System.Reflection.MethodInfo.GetCurrentMethod().Name);

                bool enableAutoRotate = false;

                GetAutoRotateStates(out enableAutoRotate);

                _autoRotate = enableAutoRotate;

                _getUserAutoRotateSetting = true;

                LogWriter<LogonDisplayControlForm>.log_info("quit", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            }

            /// <summary>
            /// The return value is true only when the call succeeds and none of NOSENSOR, LAPTOP or
            /// DOCKED is set. enableAutoRotate is true when the call succeeds and AR_DISABLED is
            /// clear. Example: states 0x81 (LAPTOP|DISABLED) gives false and false, while states 0
            /// gives true and true. A failed call gives false and false.
            /// </summary>
            private bool GetAutoRotateStates(out bool enableAutoRotate)
            {
                bool res = false;
                enableAutoRotate = false;
                tagAR_STATE states = tagAR_STATE.AR_NOSENSOR;
                var result = GetAutoRotationState(ref states);
                LogWriter<LogonDisplayControlForm>.log_info($"GetAutoRotationState, result:{result}  want:{states}");

                if (result)
                {
                    if ((states & tagAR_STATE.AR_NOSENSOR) == tagAR_STATE.AR_NOSENSOR)
                    {
                        res = false;
                    }
                    else if ((states & tagAR_STATE.AR_LAPTOP) == tagAR_STATE.AR_LAPTOP)
                    {
                        res = false;
                    }
                    else if ((states & tagAR_STATE.AR_DOCKED) == tagAR_STATE.AR_DOCKED)
                    {
                        res = false;
                    }
                    else
                    {
                        res = true;
                    }
                    if ((states & tagAR_STATE.AR_DISABLED) == tagAR_STATE.AR_DISABLED)
                    {
                        enableAutoRotate = false;
                    }
                    else
                    {
                        enableAutoRotate = true;
                    }
                }

                return res;
            }
            /// <summary>
            /// Exceptions are swallowed so nothing escapes from the SystemEvents callback.
            /// </summary>
            private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
            {
                LogWriter<LogonDisplayControlForm>.log_info("enter", System.Reflection.MethodInfo.GetCurrentMethod().Name);
                try
                {

                    AdjustScreen();
                }
                catch
                {
                }

                LogWriter<LogonDisplayControlForm>.log_info("quit", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            }

            /// <summary>
            /// In laptop mode, orientation follows the topology. INTERNAL or EXTEND sets 1,
            /// EXTERNAL sets 0, CLONE starts the clone helper, and FORCE_UINT32 sets 1 only when at
            /// most one monitor is found. In slate mode, only EXTERNAL is acted on, setting 0.
            /// Errors go to both ShowLog and the Logger.
            /// </summary>
            private void AdjustScreen()
            {
                LogWriter<LogonDisplayControlForm>.log_info("enter", System.Reflection.MethodInfo.GetCurrentMethod().Name);

                // Waits half a second before reading posture and topology, and this blocks
                // whichever thread called.
                System.Threading.Thread.Sleep(500);

                string step = "";
                try
                {
                    // Refreshes the field directly instead of through the property, so the setter
                    // does not rotate a second time.
                    _currentDeviceStatus = GetCONVERTIBLESLATEMODEStatus();
                    if (_currentDeviceStatus == _laptopModeKeyword)
                    {
                        DISPLAYCONFIG_TOPOLOGY_ID displayStatus = WinApi.User_32.Get_Display_State();
                        LogWriter<LogonDisplayControlForm>.log_info($"displayStatus : {displayStatus}");


                        if (displayStatus == DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_INTERNAL)
                        {
                            int result = SetRotate(1);
                            LogWriter<LogonDisplayControlForm>.log_info($"SetRotate pc-only with result : {result}");
                        }
                        else if (displayStatus == DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_FORCE_UINT32)
                        {
                            int monitorCount = LogonDisplayControlForm.GetMonitorCountByWMISearch();
                            LogWriter<LogonDisplayControlForm>.log_info($"GetMonitorCountByWMISearch count:" + monitorCount);

                            if (monitorCount <= 1)
                            {
                                int result = SetRotate(1);
                                LogWriter<LogonDisplayControlForm>.log_info($"SetRotate unknown_display_mode with result :{result}");
                            }
                        }
                        else if (displayStatus == DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_CLONE) { 
                            // The clone helper runs on its own background thread so AdjustScreen
                            // returns without waiting for it. Its failure is only logged, and its
                            // exceptions are swallowed.
                            new System.Threading.Thread(() => {
                                try
                                {
                                    {
                                        LogWriter<LogonDisplayControlForm>.log_info($"begin setCloneByCUI");
                                        if (!CUIWrapperCode.setCloneByCUI())
                                        {
                                            LogWriter<LogonDisplayControlForm>.log_info($"SetCloneByCUI failed");
                                        }
                                        LogWriter<LogonDisplayControlForm>.log_info($"end setCloneByCUI");
                                    }
                                }
                                catch {}
                            })
                            {
                                IsBackground = true
                            }.Start();
                        }
                        else if (displayStatus == DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_EXTEND) {
                            SetRotate(1);
                        }
                        else if (displayStatus == DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_EXTERNAL) {
                            SetRotate(0);
                        }
                    }
                    else
                    {
                        // In slate mode, only an external-only topology changes the orientation.
                        DISPLAYCONFIG_TOPOLOGY_ID displayStatus = WinApi.User_32.Get_Display_State();
                        LogWriter<LogonDisplayControlForm>.log_info($"displayStatus of tablet : {displayStatus}");

                        if (displayStatus == DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_EXTERNAL)
                        {
                            // HDMI only 绘制到内屏
                            SetRotate(0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ShowLog("AdjustScreen get error:" + ex.Message + " step:" + step, "_adjustLog", false);
                    LogWriter<LogonDisplayControlForm>.log_error(ex.ToString(), ex.HResult);
                }
                LogWriter<LogonDisplayControlForm>.log_info("quit", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            }

            /// <summary>
            /// Counts Win32_PnPEntity entries served by the monitor driver whose Status is "OK".
            /// Any exception, such as WMI failing or a null Status, is swallowed and returns the
            /// count reached so far, 0 if it fails early.
            /// </summary>
            private static int GetMonitorCountByWMISearch()
            {
                int count = 0;
                try
                {
                    using (ManagementObjectSearcher monitorList = new ManagementObjectSearcher("select DeviceID , Status from Win32_PnPEntity where service=\"monitor\""))
                    using (ManagementObjectCollection monitors = monitorList.Get())
                    foreach (ManagementObject managementObject in monitors)
                    {
                        if (managementObject["Status"].ToString() == "OK")
                        {
                            count++;
                        }
                    }
                }
                catch
                {
                }
                return count;
            }


            /// <summary>
            /// rotate is a DEVMODE orientation value from 0 to 3. Returns the ChangeDisplaySettings
            /// result, where 0 means success, or -105 when the current mode cannot be read or is
            /// already at rotate. With flags 0 the change applies at once without
            /// CDS_UPDATEREGISTRY.
            /// </summary>
            private static int SetRotate(uint rotate)
            {
                int result = -1;
                // first try to get current setting
                WinApi.DEVMODE dm = new WinApi.DEVMODE();
                // A null device name refers to the current display device of the calling thread.
                if (WinApi.User_32.EnumDisplaySettings(null, WinApi.DEVMODE.ENUM_CURRENT_SETTINGS, ref dm) != 0 && dm.dmDisplayOrientation != rotate)
                {
                    // Exchange height & width, if a rotation change
                    if ( ( (rotate == 0 || rotate == 2) && (dm.dmDisplayOrientation == 1 || dm.dmDisplayOrientation == 3)) ||
                        ( (rotate == 1 || rotate == 3) && (dm.dmDisplayOrientation == 0 || dm.dmDisplayOrientation == 2))  )
                    { 
                        uint tmpSize = dm.dmPelsHeight;
                        dm.dmPelsHeight = dm.dmPelsWidth;
                        dm.dmPelsWidth = tmpSize;
                    }
                    dm.dmDisplayOrientation = rotate;

                    result = -2;
                    // Try to set new settings
                    result = WinApi.User_32.ChangeDisplaySettings(ref dm, 0);
                }
                else
                {
                    result = -105;
                }

                return result;
            }

            /// <summary>
            /// A metric of 0 maps to "SlateMode" and any other value to "LaptopMode".
            /// </summary>
            private string GetCONVERTIBLESLATEMODEStatus()
            {
                bool isTablet = LogonDisplayControlForm.GetSystemMetrics(LogonDisplayControlForm.SM_CONVERTIBLESLATEMODE) == 0;
                if (isTablet) {
                    return "SlateMode";
                }
                return _laptopModeKeyword;
            }

            /// <summary>
            /// On WM_SETTINGCHANGE, lParam may point to the name of the changed setting, which is
            /// only logged; the property setter then re-reads the posture. base.WndProc runs for
            /// every message, this one included.
            /// </summary>
            protected override void WndProc(ref Message m)
            {
                switch (m.Msg)
                {
                    case WM_SETTINGCHANGE:
                        String lParamString = "Unknown";
                        try {
                            lParamString = Marshal.PtrToStringAuto(m.LParam);
                        }catch { }
                        LogWriter<LogonDisplayControlForm>.log_info($"Enter WM_SETTINGCHANGE Event with changePart : {lParamString}");
                        try
                        {
                            CurrentDeviceStatus = GetCONVERTIBLESLATEMODEStatus();
                        }
                        catch { }
                        break;
                }
                base.WndProc(ref m);
            }

            /// <summary>
            /// Detaches the static SystemEvents handlers; otherwise they would keep firing on a
            /// closed form and keep it alive.
            /// </summary>
            protected override void OnClosed(EventArgs e)
            {
                LogWriter<LogonDisplayControlForm>.log_info("enter", System.Reflection.MethodInfo.GetCurrentMethod().Name);

                SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
                SystemEvents.DisplaySettingsChanged -= this.SystemEvents_DisplaySettingsChanged;
                SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
                LogWriter<LogonDisplayControlForm>.log_info("quit", System.Reflection.MethodInfo.GetCurrentMethod().Name);
                base.OnClosed(e);
            }

            #region ShowLog
            /// <summary>
            /// Appends a timestamped line to ServiceLog plus sessionID plus ".txt" in a public
            /// folder named after AppName. A missing file, or one over 4,000,000 bytes, is
            /// recreated empty first; for example, a 4,000,001-byte file starts over. All I/O
            /// errors are swallowed.
            /// </summary>
            public static void ShowLog(string message, string sessionID, bool create)
            {
                string path = $"C:\\Users\\Public\\{AppName}";
                try
                {
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    create = false;
                    FileInfo oldInfo = new FileInfo(path + "\\ServiceLog" + sessionID + ".txt");
                    if (!oldInfo.Exists || oldInfo.Length > 4000000L)
                    {
                        create = true;
                    }

                    FileStream fileStream = new FileStream(path + "\\ServiceLog" + sessionID + ".txt", create ? FileMode.Create : FileMode.Append, FileAccess.Write);
                    StreamWriter streamWriter = new StreamWriter(fileStream);
                    streamWriter.BaseStream.Seek(0L, SeekOrigin.End);
                    streamWriter.WriteLine(message + "    " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\n");
                    streamWriter.Flush();
                    streamWriter.Close();
                }
                catch
                {
                }
            }
            #endregion
        }
    }
}
