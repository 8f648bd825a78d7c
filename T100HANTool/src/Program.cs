/*
 * Runs a hidden, single-instance window that keeps the screen rotated while a convertible device
 * reports laptop mode. Main picks a logging setup from the command line or from settings, takes a
 * per-session named mutex and runs the ContinuumAdjust form. On its first call, that form's
 * SetVisibleCore keeps it invisible, reads the slate/laptop state, rotates once, hooks display and
 * session events and starts a thread that reasserts the rotation for about thirty seconds. Display
 * changes, session switches and WM_SETTINGCHANGE transitions into laptop mode all lead to
 * AdjustScreen. AdjustScreen calls SetRotate(1) only when the topology is internal, or is the
 * FORCE_UINT32 value with at most one WMI-counted monitor. DeviceRotate holds separate Win32
 * interop and helpers that list display devices, match them to WMI connection data and rotate a
 * device chosen by index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Windows.Devices.Sensors;
using Microsoft.Win32;
using Windows7.Sensors;
using System.Reflection;
using System.Runtime.InteropServices;
using T100HANTool.Properties;
using LogonDisplayControl;
using System.Threading;
using System.Diagnostics;
using System.Management;
using System.Linq;

namespace T100HANTool
{
    static class Program
    {
        /// <summary>
        /// Folder for the log that Main opens when it is started with a session argument.
        /// </summary>
        public static readonly string LogFolder = @"C:\Users\Public\T100HANDEBUG";

        /// <summary>
        /// WinForms needs a single-threaded apartment on the thread that runs the message loop.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // When true, the logging mode comes from settings; a non-empty first argument sets it
            // false so the session-named log opened just below is kept. The mutex further down is
            // taken in either case.
            bool checkMutex = true;
            if (args != null && args.Length > 0)
            {
                string session = args[0];
                if (!String.IsNullOrEmpty(session))
                {
                    Logger.init(string.Format("HANGDEBUG_CONTINUM_{0}", session), LogFolder);
                    Logger.enable(LogMask.All);
                    checkMutex = false;
                }
            }
            if (checkMutex)
            {
                string logmode = String.Empty;
                try
                {
                    // ToLower throws on a missing or null setting; the empty catch then leaves
                    // logmode empty, so the default case runs and no logger is set up.
                    logmode = Settings.Default.STRING_LOG_MODE.ToLower();
                }
                catch { }
                switch (logmode)
                {
                    case "console":
                        Logger.init_for_console_mode();
                        Logger.enable(LogMask.All);
                        break;
                    case "file":
                        {
                            string w_folder_path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                            // The log name carries the start time in yyyyMMdd_HH_mm_ss form and
                            // the file goes next to the executable, so each run gets its own file.
                            Logger.init(string.Format("CONTINUM_{0}", DateTime.Now.ToString("yyyyMMdd_HH_mm_ss")), w_folder_path);
                            Logger.enable(LogMask.All);
                        }
                        break;
                    default:
                        break;
                }
            }
            bool createdNew = true;
            // initiallyOwned is true, so the first process holds the mutex for as long as the
            // message loop runs. The name has no Global\ prefix, so the limit is one instance per
            // logon session. The using block also keeps the mutex alive until Run returns.
            using (Mutex mutex = new Mutex(true, "ContinuumAdjust", out createdNew))
            {
                if (createdNew)
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // Blocks until the hidden form's message loop ends; SetVisibleCore keeps the
                    // form from ever showing.
                    Application.Run(new ContinuumAdjust());
                }
                else
                {
                    // A second instance exits with code 99. Environment.Exit ends the process
                    // right here, so Logger.close below is not reached on this path.
                    System.Environment.Exit(99);
                }
            }
            Logger.close();
        }

        /// <summary>
        /// Invisible form that owns the rotation logic: its window handle receives WM_SETTINGCHANGE
        /// and TaskbarCreated, and its fields hold the last seen slate/laptop state and the
        /// orientation sensor.
        /// </summary>
        public class ContinuumAdjust : System.Windows.Forms.Form
        {
            #region static Call command && const value
            /// <summary>
            /// Fills a tagAR_STATE bit set; GetAutoRotateStates treats a false return as having no
            /// information.
            /// </summary>
            [DllImport("user32.dll")]
            public static extern bool GetAutoRotationState(ref tagAR_STATE input);

            /// <summary>
            /// Bound by export ordinal rather than by name.
            /// </summary>
            [DllImport("user32.dll", EntryPoint = "#2507")]
            public static extern bool SetAutoRotation(bool enable);
            
            /// <summary>
            /// Returns the same message id for the same string in every process, which is how
            /// WndProc recognises the TaskbarCreated broadcast.
            /// </summary>
            [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
            public static extern Int32 RegisterWindowMessage(string lpString);

            [DllImport("user32")]
            internal static extern int GetSystemMetrics(int n);

            private const string _laptopModeKeyword = "LaptopMode";
            /// <summary>
            /// GetSystemMetrics reports this metric as 0 while the device is in slate mode and as
            /// nonzero otherwise; GetCONVERTIBLESLATEMODEStatus turns it into a string.
            /// </summary>
            private const int SM_CONVERTIBLESLATEMODE = 0x2003;
            private const int WM_SETTINGCHANGE = 0x001A;

            /// <summary>
            /// Holds either "LaptopMode" or "SlateMode", starting as laptop until SetVisibleCore
            /// reads the real state. SetVisibleCore and AdjustScreen write the field directly, so
            /// only WndProc's changes, which go through the property, are logged.
            /// </summary>
            private string _currentDeviceStatus = _laptopModeKeyword;
            public string CurrentDeviceStatus
            {
                get
                {
                    return _currentDeviceStatus;
                }
                set
                {
                    // Equal values return early, so the log records only real transitions.
                    if(_currentDeviceStatus == value)
                    {
                        return;
                    }
                    LogWriter<ContinuumAdjust>.log_info(string.Format("CurrentDeviceStatus from {0} to {1}", _currentDeviceStatus, value), "Set_CurrentDeviceStatus");
                    _currentDeviceStatus = value;
                }
            }
            /// <summary>
            /// Set once GetUserAutoRotateSetting has copied the user's auto-rotate choice into
            /// _autoRotate.
            /// </summary>
            private bool _getUserAutoRotateSetting;
            /// <summary>
            /// Stays true until GetUserAutoRotateSetting reads otherwise; here it is read only for
            /// WndProc's log line.
            /// </summary>
            private bool _autoRotate = true;

            /// <summary>
            /// Its setter logs only on a change; GetAutoRotateStates reads the API state into a
            /// local and does not update this property.
            /// </summary>
            private tagAR_STATE _autoRotateState;
            public tagAR_STATE AutoRotateState
            {
                get
                {
                    return _autoRotateState;
                }
                set
                {
                    if (_autoRotateState == value)
                    {
                        return;
                    }
                    LogWriter<ContinuumAdjust>.log_info(string.Format("AutoRotateState from {0} to {1}", _autoRotateState, value), "Set_AutoRotateState");
                    _autoRotateState = value;
                }
            }
            #endregion

            #region singleton Instance && run in thread

            /// <summary>
            /// Evaluated once when the type is initialised, so creating or deleting showlog.txt
            /// takes effect only on the next start.
            /// </summary>
            public static bool ShowLogEnabled = File.Exists(@"C:\Users\Public\ContinuumAdjust\showlog.txt");
            /// <summary>
            /// First form that ran SetVisibleCore. A non-null value marks one-time initialisation
            /// as done and gives Stop a form to marshal onto.
            /// </summary>
            static ContinuumAdjust mInstance = null;

            /// <summary>
            /// Alternative entry that runs a ContinuumAdjust message loop on its own STA background
            /// thread, so the calling thread is not blocked and the loop dies with the process.
            /// </summary>
            public static void Start()
            {
                System.Threading.Thread thd = new System.Threading.Thread(new System.Threading.ThreadStart(ContinuumAdjust.runForm));
                thd.SetApartmentState(System.Threading.ApartmentState.STA);
                thd.IsBackground = true;
                thd.Start();
            }
            public static void Stop()
            {
                // Throws until some form has run SetVisibleCore. Invoke runs endForm on that
                // form's own UI thread, where Close must run.
                if (mInstance == null)
                    throw new InvalidOperationException("Notifier not started");
                mInstance.Invoke(new MethodInvoker(mInstance.endForm));
            }
            private static void runForm()
            {
                Application.Run(new ContinuumAdjust());
            }
            private void endForm()
            {
                // Close runs OnClosed, which unhooks SystemEvents; Application.Exit then asks
                // every message loop in the process to end.
                Close();
                Application.Exit();
            }

            /// <summary>
            /// WinRT orientation sensor, set by do_initialize_sensor or SensorEnterHandler. Its
            /// OrientationChanged handler is attached once, when the sensor is first obtained.
            /// </summary>
            Windows.Devices.Sensors.SimpleOrientationSensor _defaultSimpleOrientationSensor;

            public ContinuumAdjust()
            {
                Name = "ContinuumAdjust";
            }

            protected override void SetVisibleCore(bool value)
            {
                // Application.Run shows its form, and that request arrives here. Passing false to
                // the base keeps the window hidden while the message loop still runs.
                LogWriter<ContinuumAdjust>.log_info("enter", "SetVisibleCore");
                if (mInstance == null)
                {
                    // Runs once per process, because mInstance is set below. CreateHandle matters
                    // because a never-shown form would otherwise have no handle, and WndProc could
                    // not receive broadcast WM_SETTINGCHANGE messages.
                    LogWriter<ContinuumAdjust>.log_info("Begin to initialize", "SetVisibleCore");
                    //Create the handle, so that the form is visible to FindWindow().
                    this.CreateHandle();
                    // Seeds the stored state directly, without a log entry; AdjustScreen reads it
                    // again itself.
                    _currentDeviceStatus = GetCONVERTIBLESLATEMODEStatus();
                    //================================================the logic for monitor rotation.================================================
                    AdjustScreen();
                    // The AdjustScreen call above blocks this UI thread for its 500 ms pause and,
                    // on a -1 result, for up to 30 retries two seconds apart. The handlers hooked
                    // here are removed in OnClosed.
                    SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
                    SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
                    //================================================the initialize for monitor rotation.================================================
                    ThreadStart threadStart =
                        delegate ()
                        {
                            LogWriter<ContinuumAdjust>.log_info("enter", "SetVisibleCore_AdjustScreenThread");
                            // Nothing ever signals this event, so each WaitOne(1000) below is a
                            // plain one-second pause.
                            AutoResetEvent autoEvent = new AutoResetEvent(false);
                            int count = 0;
                            // count++ < 30 tests the value before incrementing, so the body sees
                            // count 1 through 30. That gives at most 30 passes, roughly thirty
                            // seconds of reasserting the rotation after start-up.
                            while (count++ < 30)
                            {
                                DISPLAYCONFIG_TOPOLOGY_ID displayStatus = WinApi.User_32.Get_Display_State();
                                LogWriter<ContinuumAdjust>.log_info(string.Format("displayStatus : {0}", displayStatus), "AdjustScreen");
                                string curMode = GetCONVERTIBLESLATEMODEStatus();
                                // In slate mode nothing is changed; the loop waits and checks
                                // again, still using up one of the 30 passes.
                                if (curMode != _laptopModeKeyword)
                                {
                                    autoEvent.WaitOne(1000);
                                }
                                else
                                {
                                    if (displayStatus == DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_INTERNAL)
                                    {
                                        // Runs on every laptop pass; once the screen already has
                                        // orientation 1, SetRotate returns -99 without changing
                                        // anything.
                                        int result = SetRotate(1u);
                                        LogWriter<ContinuumAdjust>.log_info(string.Format("SetRotate with result :　{0}", result), "SetVisibleCore_AdjustScreenThread");
                                    }
                                    else
                                    {
                                        // Any topology other than internal ends the thread at
                                        // once, even if passes remain.
                                        LogWriter<ContinuumAdjust>.log_info("break because current displaymode is not internal", "SetVisibleCore_AdjustScreenThread");
                                        break;
                                    }
                                    autoEvent.WaitOne(1000);
                                    // Only the 25th pass checks STRING_SHOW_TASKMGR, and only if
                                    // that pass reached this laptop/internal branch. A value of
                                    // "yes" in any case starts Task Manager on its own background
                                    // thread, and any failure is swallowed.
                                    if (count == 25)
                                    {
                                        string val = string.Empty;
                                        try
                                        {
                                            val = Settings.Default.STRING_SHOW_TASKMGR.ToLower();
                                            if (val == "yes")
                                            {
                                                System.Threading.Thread t = new Thread(new ThreadStart(() =>
                                                {
                                                    try
                                                    {
                                                        Process.Start(@"C:\Windows\System32\Taskmgr.exe");
                                                    }
                                                    catch { }
                                                }))
                                                { IsBackground = true };
                                                t.Start();
                                            }
                                        }
                                        catch { }
                                    }
                                }
                            }
                            if (autoEvent != null)
                            {
                                // Close releases the event's native handle once the loop is done.
                                autoEvent.Close();
                                autoEvent = null;
                            }
                            LogWriter<ContinuumAdjust>.log_info("quit adjustScreenAfterLogin30Thread", "SetVisibleCore_AdjustScreenThread");
                        };
                    System.Threading.Thread adjustThread = new Thread(threadStart);
                    // A background thread, so it does not keep the process alive after the message
                    // loop ends.
                    adjustThread.IsBackground = true;
                    adjustThread.Start();
                    LogWriter<ContinuumAdjust>.log_info("initialize over ...", "SetVisibleCore");
                }
                // Set on every call, so after the first call it points to whichever form last came
                // through here.
                mInstance = this;
                // Whatever the caller asked for, the form stays hidden.
                value = false;
                base.SetVisibleCore(value);
            }
            #endregion

            void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
            {
                // For every switch reason, such as lock, unlock or remote connect, AdjustScreen
                // runs on a new background thread, so its sleeps and retries do not block the
                // thread raising the event.
                LogWriter<ContinuumAdjust>.log_info(string.Format("SystemEvents_SessionSwitch ,e : {0}", e.Reason), "SystemEvents_SessionSwitch");
                System.Threading.Thread monitorThread = new System.Threading.Thread(AdjustScreen)
                { IsBackground = true };
                monitorThread.Start();
            }

            /// <summary>
            /// get the user auto rotate setting.
            /// </summary>
            void GetUserAutoRotateSetting()
            {
                // Keeps only the enable answer from GetAutoRotateStates and drops the support
                // result; if the API call fails, _autoRotate becomes false.
                LogWriter<ContinuumAdjust>.log_info("enter", "GetUserAutoRotateSetting");
                //get user set of auto rotate .
                bool enableAutoRotate = false;
                GetAutoRotateStates(out enableAutoRotate);
                _autoRotate = enableAutoRotate;
                _getUserAutoRotateSetting = true;
                LogWriter<ContinuumAdjust>.log_info("quit", "GetUserAutoRotateSetting");
            }

            bool GetAutoRotateStates(out bool enableAutoRotate)
            {
                // Returns true only when the call succeeds and none of AR_NOSENSOR, AR_LAPTOP or
                // AR_DOCKED is set; enableAutoRotate is true when the call succeeds and
                // AR_DISABLED is clear. Example: state 0x81 (AR_LAPTOP with AR_DISABLED) gives
                // false and false, and state 0x0 gives true and true. On failure both are false.
                LogWriter<ContinuumAdjust>.log_info("enter", "GetAutoRotateStates");
                bool isSupport = false;
                enableAutoRotate = false;
                // The starting value is overwritten by the call and is only examined when the call
                // succeeds.
                tagAR_STATE rotateState = tagAR_STATE.AR_NOSENSOR;
                bool success = GetAutoRotationState(ref rotateState);
                if (success)
                {
                    // AR_ENABLED is 0 and cannot be tested with a mask, so each flag is tested by
                    // its own bit. Any one of these three bits makes the result false, whatever
                    // the order of the checks.
                    if ((rotateState & tagAR_STATE.AR_NOSENSOR) == tagAR_STATE.AR_NOSENSOR)
                    {
                        isSupport = false;
                    }
                    else
                    {
                        if ((rotateState & tagAR_STATE.AR_LAPTOP) == tagAR_STATE.AR_LAPTOP)
                        {
                            isSupport = false;
                        }
                        else
                        {
                            if ((rotateState & tagAR_STATE.AR_DOCKED) == tagAR_STATE.AR_DOCKED)
                            {
                                isSupport = false;
                            }
                            else
                            {
                                isSupport = true;
                            }
                        }
                    }

                    //will not use it in the logic code.
                    if ((rotateState & tagAR_STATE.AR_DISABLED) == tagAR_STATE.AR_DISABLED)
                    {
                        enableAutoRotate = false;
                    }
                    else
                    {
                        enableAutoRotate = true;
                    }
                    LogWriter<ContinuumAdjust>.log_info(string.Format("GetAutoRotationState success with want : {0}", rotateState), "GetAutoRotateStates");
                }
                else
                {
                    LogWriter<ContinuumAdjust>.log_info("GetAutoRotationState failed", "GetAutoRotateStates");
                }
                return isSupport;
            }

            void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
            {
                // A rotation made by SetRotate changes the display settings and raises this event
                // again. That nested pass finds the orientation already set, and SetRotate returns
                // -99, which ends the cycle. Anything AdjustScreen throws is swallowed here.
                LogWriter<ContinuumAdjust>.log_info("enter with direct call AdjustScreen", "SystemEvents_DisplaySettingsChanged");
                try
                {
                    AdjustScreen();
                }
                catch { }
                LogWriter<ContinuumAdjust>.log_info("quit", "SystemEvents_DisplaySettingsChanged");
            }

            void do_initialize_sensor()
            {
                // First tries the WinRT default sensor; GetDefault throwing is treated the same as
                // it returning null.
                if (_defaultSimpleOrientationSensor == null)
                {
                    try
                    {
                        _defaultSimpleOrientationSensor = Windows.Devices.Sensors.SimpleOrientationSensor.GetDefault();
                    }
                    catch { }
                    if (_defaultSimpleOrientationSensor != null)
                    {
                        // attach a event-handler to NOTIFY when statis of the sensor changed.
                        _defaultSimpleOrientationSensor.OrientationChanged += defaultSimpleOrientationSensor_OrientationChanged;
                    }
                }
                // With no sensor available yet, waits for Windows7 SensorManager to report one
                // through SensorEnterHandler.
                if (_defaultSimpleOrientationSensor == null)
                {
                    ShowLog("SetVisibleCore, GetSimpleOrientationSensor sensor is null", "_adjustLog", false);
                    LogWriter<ContinuumAdjust>.log_info("GetSimpleOrientationSensor sensor is null", "SetVisibleCore");
                    // Removing the handler first keeps repeated calls from attaching it more than
                    // once.
                    Windows7.Sensors.SensorManager.SensorEnter -= SensorEnterHandler;
                    Windows7.Sensors.SensorManager.SensorEnter += SensorEnterHandler;
                }
            }

            void SensorEnterHandler(Windows7.Sensors.Sensor sensor, SensorState state)
            {
                // Marshals the work onto the form's UI thread with Invoke, so the sensor field is
                // only set there; the 300 ms sleep therefore also pauses that UI thread. Only the
                // Ready state does anything. The outer catch covers Invoke itself throwing, for
                // example when the window handle is gone.
                LogWriter<ContinuumAdjust>.log_info("enter with state :" + state, "SensorEnterHandler");
                Action action = delegate
                {
                    try
                    {
                        if(state == SensorState.Ready)
                        {
                            Thread.Sleep(300);
                            if (_defaultSimpleOrientationSensor == null)
                            {
                                try
                                {
                                    _defaultSimpleOrientationSensor = Windows.Devices.Sensors.SimpleOrientationSensor.GetDefault();
                                }
                                catch { }
                                // attach a event-handler to NOTIFY when statis of the sensor changed.
                                if (_defaultSimpleOrientationSensor != null)
                                {
                                    _defaultSimpleOrientationSensor.OrientationChanged += defaultSimpleOrientationSensor_OrientationChanged;
                                }
                                else
                                {
                                    ShowLog("SensorEnterHandler, defaultSimpleOrientationSensor is null", "_adjustLog", false);
                                }
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        ShowLog("SensorEnterHandler get error:" + ex.Message, "_adjustLog", false);
                        LogWriter<ContinuumAdjust>.log_error(ex.ToString(), ex.HResult, "SensorEnterHandler");
                    }
                };
                try
                {
                    this.Invoke(action, null);
                }
                catch { }
            }

            private void defaultSimpleOrientationSensor_OrientationChanged(SimpleOrientationSensor sender, SimpleOrientationSensorOrientationChangedEventArgs args)
            {
            }

            //we will call this function mostly times.
            private void AdjustScreen()
            {
                // Rotates the screen to orientation 1 when the device is in laptop mode and only
                // the internal panel is in use. It is called on the UI thread by SetVisibleCore,
                // by the DisplaySettingsChanged handler, and on background threads from
                // SessionSwitch and WndProc, so several passes can overlap and each rewrites
                // _currentDeviceStatus.
                LogWriter<ContinuumAdjust>.log_info("enter", "AdjustScreen");

                // Every call starts with a half-second pause, so the state is read 500 ms after
                // the triggering event.
                System.Threading.Thread.Sleep(500);

                string step = "";
                try
                {
                    // Written directly, bypassing the logging setter.
                    _currentDeviceStatus = GetCONVERTIBLESLATEMODEStatus();
                    ShowLog("_currentDeviceStatus:" + _currentDeviceStatus, "_adjustLog", false);
                    if (_currentDeviceStatus == _laptopModeKeyword)
                    {
                        LogWriter<ContinuumAdjust>.log_info("current device status is Laptop", "AdjustScreen");
                        DISPLAYCONFIG_TOPOLOGY_ID displayStatus = WinApi.User_32.Get_Display_State();
                        ShowLog("displayStatus:" + displayStatus, "_adjustLog", false);
                        LogWriter<ContinuumAdjust>.log_info(string.Format("displayStatus : {0}", displayStatus), "AdjustScreen");
                        // Only the internal topology, or the FORCE_UINT32 case below, leads to a
                        // rotation; every other topology leaves the screen as it is.
                        if (displayStatus == DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_INTERNAL)
                        {
                            int result = SetRotate(1u);
                            LogWriter<ContinuumAdjust>.log_info(string.Format("result : {0} first time", result), "AdjustScreen");
                            // -1 can only come from the change call itself, because every path in
                            // SetRotate overwrites its initial -1. Up to 30 more attempts follow,
                            // two seconds apart, so about 60 s at most; -99 or any other result
                            // stops them.
                            if (result == -1)
                            {
                                for (int i = 0; i < 30; i++)
                                {
                                    Thread.Sleep(2000);
                                    result = SetRotate(1u);
                                    LogWriter<ContinuumAdjust>.log_info(string.Format("[{0}]result : {1}", i, result), "AdjustScreen");
                                    if (result != -1)
                                    {
                                        break;
                                    }
                                }
                            }
                            LogWriter<ContinuumAdjust>.log_info("SetRotate(1) result:" + result, "AdjustScreen");
                        }
                        else if (displayStatus == DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_FORCE_UINT32)
                        {
                            // When Get_Display_State reports the FORCE_UINT32 value, the WMI count
                            // decides: zero or one monitor with status OK is handled like the
                            // internal case, with the same retry rule.
                            int monitorCount = GetMonitorCountByWMISearch();
                            LogWriter<ContinuumAdjust>.log_info("GetMonitorCountByWMISearch count:" + monitorCount, "AdjustScreen");
                            if (monitorCount <= 1)
                            {
                                int result = SetRotate(1u);
                                if (result == -1)
                                {
                                    for (int i = 0; i < 30; i++)
                                    {
                                        Thread.Sleep(2000);
                                        result = SetRotate(1u);
                                        if (result != -1)
                                        {
                                            break;
                                        }
                                    }
                                }
                                LogWriter<ContinuumAdjust>.log_info("SetRotate(1)-2 result:" + result, "AdjustScreen");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed, so callers on background threads never see
                    // them.
                    ShowLog("AdjustScreen get error:" + ex.Message + " step:" + step, "_adjustLog", false);
                    LogWriter<ContinuumAdjust>.log_error(ex.ToString(), ex.HResult, "AdjustScreen");
                }
                LogWriter<ContinuumAdjust>.log_info("end", "AdjustScreen");
            }

            private static int GetMonitorCountByWMISearch()
            {
                // Counts Win32_PnPEntity rows whose service is "monitor" and whose Status is "OK".
                // Any exception, including a null Status, ends the loop and returns the count
                // reached so far, which is 0 if it failed before the first row.
                int monitorCountByWMISearch = 0;
                const string sqlStr = "select DeviceID , Status from Win32_PnPEntity where service=\"monitor\"";
                try
                {
                    using (ManagementObjectSearcher management = new ManagementObjectSearcher(sqlStr))
                    using (ManagementObjectCollection monitors = management.Get())
                    foreach (ManagementObject mo in monitors)
                    {
                        if (mo["Status"].ToString() == "OK")
                        {
                            monitorCountByWMISearch++;
                        }
                    }
                }
                catch { }
                return monitorCountByWMISearch;
            }

            /// <summary>
            /// set display-device rotaion.
            /// </summary>
            /// <param name="rotate">0 Not Rotated,1 Rotated90DegreesCounterclockwise,2 Rotated180DegreesCounterclockwise,3 Rotated270DegreesCounterclockwise</param>
            private static int SetRotate(uint rotate)
            {
                // Result codes: -105 when the current mode cannot be read, -99 when the screen
                // already has the requested orientation (so repeated calls change nothing), and
                // otherwise whatever the change call returns.
                int setDisplaySettingResult = -1;
                WinApi.DEVMODE mode = new WinApi.DEVMODE();
                // A null device means the display device the calling thread runs on, so only that
                // one screen is read and changed.
                if (WinApi.User_32.EnumDisplaySettings(null, WinApi.DEVMODE.ENUM_CURRENT_SETTINGS, ref mode) != 0)
                {
                    if(mode.dmDisplayOrientation != rotate)
                    {
                        // Crossing between the 0/180 group and the 90/270 group swaps width and
                        // height. Example: 1920x1080 at orientation 0 with rotate 1 becomes
                        // 1080x1920, while going from 0 to 2 keeps 1920x1080.
                        if ((((rotate == (uint)WinApi.DisplayOrientation.NotRotated || rotate == (uint)WinApi.DisplayOrientation.Rotated180DegreesCounterclockwise) && (mode.dmDisplayOrientation == (uint)WinApi.DisplayOrientation.Rotated90DegreesCounterclockwise || mode.dmDisplayOrientation == (uint)WinApi.DisplayOrientation.Rotated270DegreesCounterclockwise))) ||
                           ((rotate == (uint)WinApi.DisplayOrientation.Rotated90DegreesCounterclockwise || rotate == (uint)WinApi.DisplayOrientation.Rotated270DegreesCounterclockwise) && (mode.dmDisplayOrientation == (uint)WinApi.DisplayOrientation.NotRotated || mode.dmDisplayOrientation == (uint)WinApi.DisplayOrientation.Rotated180DegreesCounterclockwise)))
                        {
                            //push mode.dmPelsHeight and mode.dmPelsWidth
                            uint oldPelsHeight = mode.dmPelsHeight;
                            mode.dmPelsHeight = mode.dmPelsWidth;
                            mode.dmPelsWidth = oldPelsHeight;
                        }
                        mode.dmDisplayOrientation = rotate;
                        setDisplaySettingResult = -2;
                        setDisplaySettingResult = WinApi.User_32.ChangeDisplaySettings(ref mode, 0);
                    }
                    else
                    {//avoid continue call
                        setDisplaySettingResult = -99;
                    }
                }
                else
                {
                    setDisplaySettingResult = -105;
                }
                return setDisplaySettingResult;
            }

            private string GetCONVERTIBLESLATEMODEStatus()
            {
                // The local is named for the slate case: a metric of 0 returns "SlateMode", and
                // any other value returns "LaptopMode".
                bool isTabletMode = (GetSystemMetrics(SM_CONVERTIBLESLATEMODE) == 0);
                if (isTabletMode)
                {
                    return "SlateMode";
                }
                else
                {
                    return _laptopModeKeyword;
                }
            }

            protected override void WndProc(ref Message m)
            {
                // Re-reads the slate state through the logging setter. Only a change into laptop
                // mode starts AdjustScreen on a background thread; a change into slate mode just
                // updates the state. Every message still reaches base.WndProc at the end.
                if (WM_SETTINGCHANGE == m.Msg)
                {
                    LogWriter<ContinuumAdjust>.log_info("Enter WM_SETTINGCHANGE", "WndProc");
                    try
                    {
                        string changePartName = string.Empty;
                        try
                        {
                            // lParam names the changed setting area when present. It is only
                            // logged and does not affect the decision below; a conversion failure
                            // is logged and ignored.
                            changePartName = Marshal.PtrToStringAuto(m.LParam);
                            LogWriter<ContinuumAdjust>.log_info("Get changePartName : " + changePartName, "WndProc");
                        }
                        catch (Exception ex)
                        {
                            LogWriter<ContinuumAdjust>.log_error(ex.ToString(), ex.HResult, "WndProc");
                        }

                        // The old value is saved before the setter replaces the field, so the
                        // transition can be detected.
                        string oldDeviceStatus = _currentDeviceStatus;
                        CurrentDeviceStatus = GetCONVERTIBLESLATEMODEStatus();
                        if (oldDeviceStatus != _currentDeviceStatus && _currentDeviceStatus == _laptopModeKeyword)
                        {
                            LogWriter<ContinuumAdjust>.log_info("get LaptopMode , _autoRotate:" + _autoRotate, "WndProc");
                            Thread rotateThread = new Thread(AdjustScreen)
                            { IsBackground = true };
                            rotateThread.Start();
                        }
                    }
                    catch { }
                }
                else if (m.Msg == RegisterWindowMessage("TaskbarCreated"))
                {
                    // RegisterWindowMessage runs for every other message; the TaskbarCreated
                    // broadcast is only logged.
                    LogWriter<ContinuumAdjust>.log_info("enter WM_TASKBAR_CREATED", "WndProc");
                }
                base.WndProc(ref m);
            }

            #region Enum && other-struct used in AR_STATE type
            /// <summary>
            /// Bit values returned by GetAutoRotationState; several can be set at once, and
            /// AR_ENABLED (0) means no bit is set.
            /// </summary>
            public enum tagAR_STATE : uint
            {
                AR_ENABLED = 0x0,
                AR_DISABLED = 0x1,
                AR_SUPPRESSED = 0x2,
                AR_REMOTESESSION = 0x4,
                AR_MULTIMON = 0x8,
                AR_NOSENSOR = 0x10,
                AR_NOT_SUPPORTED = 0x20,
                AR_DOCKED = 0x40,
                AR_LAPTOP = 0x80
            }

            #endregion

            #region release the system events
            protected override void OnClosed(EventArgs e)
            {
                LogWriter<ContinuumAdjust>.log_info("enter", "OnClosed");
                // SystemEvents events are static, so without this the handlers would keep the
                // closed form reachable and keep firing into it.
                SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
                SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
                LogWriter<ContinuumAdjust>.log_info("end", "OnClosed");
                base.OnClosed(e);
            }
            #endregion

            #region write local log file
            /// <summary>
            /// write local log file
            /// </summary>
            /// <param name="message"></param>
            /// <param name="sessionID"></param>
            /// <param name="create"></param>
            public static void ShowLog(string message, string sessionID, bool create)
            {
                // Writes only when showlog.txt existed at start-up. Each call appends one
                // timestamped line to ServiceLog<sessionID>.txt; the create argument passed in is
                // ignored and recomputed below.
                if (ShowLogEnabled)
                {
                    string path = @"C:\Users\Public\ContinuumAdjust";
                    try
                    {
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                        create = false;
                        FileInfo info = new FileInfo(path + "\\ServiceLog" + sessionID + ".txt");
                        // A new file starts when none exists or the old one exceeds 4,000,000
                        // bytes. A 4,000,001-byte file is truncated by FileMode.Create, while a
                        // 3,999,999-byte file is appended to after the seek below.
                        if (!info.Exists || info.Length > 4000000L)
                        {
                            create = true;
                        }
                        FileStream stream = new FileStream(path + "\\ServiceLog" + sessionID + ".txt", create ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write);
                        StreamWriter sw = new StreamWriter(stream);
                        // OpenOrCreate opens the file at position 0, so seeking to the end turns
                        // the write into an append.
                        sw.BaseStream.Seek(0, SeekOrigin.End);
                        sw.WriteLine(message + "    " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\n");
                        sw.Flush();
                        sw.Close();
                    }
                    catch
                    { }
                }
            }
            #endregion

        }

        #region rotate by winapi
        /// <summary>
        /// More rotate API by WinAPI.
        /// </summary>
        public static class DeviceRotate
        {
            /// <summary>
            /// DeviceRotate works per device index or device name rather than on the calling
            /// thread's display. This class holds one WMI monitor connection row plus registry
            /// data: DriverPath is built as HardwareID\Driver so it can be compared with
            /// DISPLAY_DEVICE.DeviceID.
            /// </summary>
            public class MonitorConnectionParams
            {
                public string Active;
                public string InstanceName;
                public string DisplayInstanceName;
                /// <summary>
                /// Raw numeric code read from WMI; APanelIsRunning looks for the value 10.
                /// </summary>
                public long VideoOutputTechnology;
                public string DriverPath;
            }

            #region // 使用API.

            #region // EnumDisplayDevices
            /// <summary>
            /// https://msdn.microsoft.com/en-us/library/windows/desktop/dd162609(v=vs.85).aspx
            /// https://msdn.microsoft.com/en-us/library/windows/desktop/dd183569(v=vs.85).aspx
            /// 一些顯示狀態的Flags.
            /// </summary>
            public enum Display_Device_Stateflags
            {
                /// <summary>
                /// Bits of DISPLAY_DEVICE.StateFlags; APanelIsRunning tests only
                /// ATTACHED_TO_DESKTOP.
                /// </summary>
                DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 0x1,
                DISPLAY_DEVICE_MIRRORING_DRIVER = 0x8,
                DISPLAY_DEVICE_MODESPRUNED = 0x8000000,
                DISPLAY_DEVICE_MULTI_DRIVER = 0x2,
                DISPLAY_DEVICE_PRIMARY_DEVICE = 0x4,
                DISPLAY_DEVICE_VGA_COMPATIBLE = 0x10
            }

            /// <summary>
            /// https://msdn.microsoft.com/en-us/library/windows/desktop/dd183569(v=vs.85).aspx
            /// </summary>
            public struct DISPLAY_DEVICE
            {
                /// <summary>
                /// Field order and fixed string sizes follow the native structure. cb must hold
                /// Marshal.SizeOf before each EnumDisplayDevices call, so the helpers set it on
                /// every new instance. With no CharSet given, strings marshal as ANSI, matching the
                /// ANSI entry points that the imports below select by default.
                /// </summary>
                [MarshalAs(UnmanagedType.U4)]
                public int cb;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]  // [32] = CCHDEVICENAME
                public string DeviceName;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
                public string DeviceString;
                [MarshalAs(UnmanagedType.U4)]
                public Display_Device_Stateflags StateFlags;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
                public string DeviceID;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
                public string DeviceKey;
            }

            /// <summary>
            /// With a null device it lists adapters by index; with an adapter's DeviceName it lists
            /// the monitors on that adapter. It returns false once the index passes the last entry.
            /// </summary>
            [DllImport("user32.dll")]
            public static extern bool EnumDisplayDevices(
                string lpDevice,
                int iDevNum,
                ref DISPLAY_DEVICE lpDisplayDevice,
                int dwFlags);
            #endregion // EnumDisplayDevices

            #region // EnumDisplaySettings, ChangeDisplaySettingsEx
            /// <summary>
            /// modeNum takes DEVMODE_SETTINGS values, and ENUM_CURRENT_SETTINGS reads the active
            /// mode; a return of zero means failure.
            /// </summary>
            [DllImport("user32.dll")]
            public static extern int EnumDisplaySettings(
                string deviceName,
                int modeNum,
                ref DEVMODE devMode);

            /// <summary>
            /// Has no device parameter, so it always acts on the default display.
            /// </summary>
            [DllImport("user32.dll")]
            public static extern int ChangeDisplaySettings(
                ref DEVMODE devMode,
                int flags);

            /// <summary>
            /// dwFlags takes DeviceFlags values; with CDS_FULLSCREEN the change is temporary and is
            /// not stored in the registry.
            /// </summary>
            [DllImport("user32.dll")]
            public static extern int ChangeDisplaySettingsEx(
                string lpszDeviceName,
                [In] ref DEVMODE lpDevMode,
                IntPtr hwnd,
                int dwFlags,
                IntPtr lParam);
            #endregion // EnumDisplaySettings, ChangeDisplaySettingsEx

            /// <summary>
            /// https://msdn.microsoft.com/en-us/library/windows/desktop/ms735414(v=vs.85).aspx
            /// </summary>
            public enum DeviceFlags
            {
                CDS_FULLSCREEN = 0x04,
                CDS_GLOBAL = 0x08,
                CDS_NORESET = 0x10000000,
                CDS_RESET = 0x40000000,
                CDS_SET_PRIMARY = 0x10,
                CDS_TEST = 0x02,
                CDS_UPDATEREGISTRY = 0x01,
                CDS_VIDEOPARAMETERS = 0x00000020
            }
            #region // 進一步處理. 設定狀態值, 轉換成實際方向值.
            /// <summary>
            /// https://msdn.microsoft.com/en-us/library/windows/desktop/ms533272(v=vs.85).aspx
            /// </summary>
            public enum DEVMODE_Flags
            {
                DM_BITSPERPEL = 0x00040000,
                DM_DISPLAYFLAGS = 0x00200000,
                DM_DISPLAYFREQUENCY = 0x00400000,
                DM_PELSHEIGHT = 0x00100000,
                DM_PELSWIDTH = 0x00080000,
                DM_POSITION = 0x00000020,
            }

            /// <summary>
            /// https://msdn.microsoft.com/en-us/library/windows/desktop/dd183569(v=vs.85).aspx
            /// </summary>
            public struct POINTL
            {
                [MarshalAs(UnmanagedType.I4)]
                public int x; //x coordinate of point
                [MarshalAs(UnmanagedType.I4)]
                public int y; //y coordinate of point
            }

            /// https://msdn.microsoft.com/en-us/library/windows/desktop/ms533272(v=vs.85).aspx
            /// <summary>
            /// https://msdn.microsoft.com/en-us/library/windows/desktop/dd183565(v=vs.85).aspx
            /// </summary>
            public struct DEVMODE
            {
                /// <summary>
                /// [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)] = 32
                /// </summary>
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
                public string dmDeviceName;
                /// <summary>
                /// A C# struct is laid out sequentially by default. These members must stay in this
                /// order and size so that Marshal.SizeOf, which NewDevMode stores in dmSize,
                /// matches the native ANSI layout. dmPosition, dmDisplayOrientation and
                /// dmDisplayFixedOutput sit where the native structure has its display union.
                /// </summary>
                [MarshalAs(UnmanagedType.U2)]
                public ushort dmSpecVersion;
                [MarshalAs(UnmanagedType.U2)]
                public ushort dmDriverVersion;

                [MarshalAs(UnmanagedType.U2)]
                public ushort dmSize;

                [MarshalAs(UnmanagedType.U2)]
                public ushort dmDriverExtra;
                /// <summary>
                /// https://msdn.microsoft.com/en-us/library/windows/desktop/ms533272(v=vs.85).aspx
                /// </summary>
                [MarshalAs(UnmanagedType.U4)]
                public DEVMODE_Flags dmFields;
                /// <summary>
                /// Position of the device (in desktop coordinates) in a multiple display configuration. This member is valid only if the DM_POSITION flag is set in the dmFields member. 
                /// </summary>
                public POINTL dmPosition;
                /// <summary>
                /// If this member is DMDFO_DEFAULT, the driver uses the values contained in the dmOrientation member to position and rotate the output on the page. 
                /// If this member is DMDFO_CENTER, the driver centers the output and ignores the values in the dmOrientation member.
                /// </summary>
                [MarshalAs(UnmanagedType.U4)]
                public uint dmDisplayOrientation;
                [MarshalAs(UnmanagedType.U4)]
                public uint dmDisplayFixedOutput;

                [MarshalAs(UnmanagedType.I2)]
                public short dmColor;
                [MarshalAs(UnmanagedType.I2)]
                public short dmDuplex;
                [MarshalAs(UnmanagedType.I2)]
                public short dmYResolution;
                [MarshalAs(UnmanagedType.I2)]
                public short dmTTOption;
                [MarshalAs(UnmanagedType.I2)]
                public short dmCollate;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
                public string dmFormName;
                [MarshalAs(UnmanagedType.U2)]
                public ushort dmLogPixels;
                [MarshalAs(UnmanagedType.U4)]
                public uint dmBitsPerPel;
                /// <summary>
                /// 當宣告中dmOrientation為 D3DMDMFO_0 or D3DMDMFO_180時 x-axis = Width. y-axis = Height.
                /// 當宣告中dmOrientation為 D3DMDMFO_90 or D3DMDMFO_270時 x-axis = Height. y-axis = Width.
                /// </summary>
                [MarshalAs(UnmanagedType.U4)]
                public uint dmPelsWidth;
                /// <summary>
                /// Both SetRotate methods swap this with dmPelsWidth when a rotation crosses
                /// between the landscape and portrait groups.
                /// </summary>
                [MarshalAs(UnmanagedType.U4)]
                public uint dmPelsHeight;
                [MarshalAs(UnmanagedType.U4)]
                public uint dmDisplayFlags;
                [MarshalAs(UnmanagedType.U4)]
                public uint dmDisplayFrequency;
                [MarshalAs(UnmanagedType.U4)]
                public uint dmICMMethod;
                [MarshalAs(UnmanagedType.U4)]
                public uint dmICMIntent;
                [MarshalAs(UnmanagedType.U4)]
                public uint dmMediaType;
                [MarshalAs(UnmanagedType.U4)]
                public uint dmDitherType;
                [MarshalAs(UnmanagedType.U4)]
                public uint dmReserved1;
                [MarshalAs(UnmanagedType.U4)]
                public uint dmReserved2;
                [MarshalAs(UnmanagedType.U4)]
                public uint dmPanningWidth;
                [MarshalAs(UnmanagedType.U4)]
                public uint dmPanningHeight;
            }
            #endregion // 進一步處理. 設定狀態值, 轉換成實際方向值.

            #endregion // 使用API.

            #region // Helper Method.

            #region // 獲取螢幕裝置清單.
            /// <summary>
            /// Returns monitors, not adapters. The outer loop walks adapters by index until
            /// EnumDisplayDevices fails; for each adapter whose current settings can be read, the
            /// inner loop collects the monitors under it, and adapters whose settings cannot be
            /// read add nothing.
            /// </summary>
            public static List<DISPLAY_DEVICE> GetDisplay_DeviceList()
            {
                DISPLAY_DEVICE mDisplayDevice = new DISPLAY_DEVICE();
                List<DISPLAY_DEVICE> mDisplayDeviceCollection = new List<DISPLAY_DEVICE>();
                // cb must hold the structure size, or the call fails.
                mDisplayDevice.cb = Marshal.SizeOf(mDisplayDevice);
                int Device_Index = 0;

                bool bMoreDevice = true;
                bool retry = true;
                // retry turns false only if adding to the list throws; both loops then stop and
                // the partial list is returned.
                while (bMoreDevice && retry != false)
                {
                    bMoreDevice = EnumDisplayDevices(null, Device_Index, ref mDisplayDevice, 0);

                    if (bMoreDevice)
                    {
                        DEVMODE mode = NewDevMode();
                        if (EnumDisplaySettings(mDisplayDevice.DeviceName, (int)DEVMODE_SETTINGS.ENUM_CURRENT_SETTINGS, ref mode) == 0)
                        {
                            // failed to get settings
                        }
                        else
                        {
                            // mDisplayDevice is reused for the monitor query, so the adapter name
                            // is saved first; after the inner loop the next outer call reuses the
                            // reset structure.
                            string lastDeviceName = mDisplayDevice.DeviceName;

                            mDisplayDevice = new DISPLAY_DEVICE();
                            mDisplayDevice.cb = Marshal.SizeOf(mDisplayDevice);
                            int DevNum = 0;
                            while (retry && EnumDisplayDevices(lastDeviceName, DevNum, ref mDisplayDevice, 0))
                            {
                                try
                                {
                                    mDisplayDeviceCollection.Add(mDisplayDevice); // 顯示執行裝置
                                    mDisplayDevice = new DISPLAY_DEVICE();
                                    mDisplayDevice.cb = Marshal.SizeOf(mDisplayDevice);
                                    DevNum++;
                                }
                                catch { retry = false; }
                            }
                        }
                    }
                    // Advances even when reading the settings failed, so one unreadable adapter
                    // does not stop the scan.
                    Device_Index++;
                }
                return mDisplayDeviceCollection;
            }
            #endregion // 獲取螢幕裝置清單.

            public static List<MonitorConnectionParams> GetMonitorConnectionParams()
            {
                // Reads WmiMonitorConnectionParams from root\wmi and, for each row, looks up the
                // monitor's registry Enum key to build DriverPath. Nothing here catches, so a
                // missing WMI property, registry key or value, or a non-numeric
                // VideoOutputTechnology throws to the caller.
                List<MonitorConnectionParams> mConnectList = new List<MonitorConnectionParams>();
                // Win32 does not have VideoOutputTechnology, so we have to call WMI
                string sqlStr = "select * from WmiMonitorConnectionParams";
                using (var searcher = new ManagementObjectSearcher(@"\root\wmi", sqlStr))
                {
                    ManagementObjectCollection screens = searcher.Get();
                    foreach (ManagementObject screen in screens)
                    {
                        foreach (PropertyData p in screen.Properties)
                        {
                            MonitorConnectionParams mConnect = new MonitorConnectionParams();
                            mConnect.Active = screen["Active"].ToString();
                            mConnect.InstanceName = screen["InstanceName"].ToString();
                            // The trimmed copy is used only for the registry path:
                            // DISPLAY\ABC1234\5&1a2b3c&0&UID4353_0 becomes
                            // DISPLAY\ABC1234\5&1a2b3c&0&UID4353, and InstanceName keeps the
                            // untrimmed name.
                            string DisplayInstanceName = mConnect.InstanceName;
                            if (mConnect.InstanceName.Contains('_')) // MS problems.. not DISPLAY\XYZ_TMS0001 but DISPLAY\XYZ_TMS
                                DisplayInstanceName = mConnect.InstanceName.Substring(0, mConnect.InstanceName.LastIndexOf('_'));
                            mConnect.DisplayInstanceName = DisplayInstanceName;
                            // Opens the 64-bit registry view explicitly, so a 32-bit process still
                            // reads the native Enum branch.
                            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                            using (RegistryKey regInfo = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + DisplayInstanceName))
                            {
                                string Driver = regInfo.GetValue("Driver").ToString();
                                // Only the first HardwareID entry is used.
                                string HardwareID = (regInfo.GetValue("HardwareID") as string[])[0];

                                mConnect.DriverPath = HardwareID + @"\" + Driver;
                            }
                            mConnect.VideoOutputTechnology = long.Parse(screen["VideoOutputTechnology"].ToString());
                            mConnectList.Add(mConnect);
                        }
                    }
                }
                return mConnectList;
            }
            /// <summary>
            /// 內部面板是否已連接到桌面.
            /// </summary>
            /// <returns></returns>
            public static bool APanelIsRunning()
            {
                // Walks the monitors from GetDisplay_DeviceList and finds the first WMI entry
                // whose DriverPath equals the monitor's DeviceID, ignoring case. It stops at the
                // first monitor whose match has VideoOutputTechnology 10 and returns that
                // monitor's ATTACHED_TO_DESKTOP bit. With no such monitor it returns false;
                // exceptions from GetMonitorConnectionParams propagate.
                bool result = false;
                var mDeviceList = GetDisplay_DeviceList();
                var mConnectList = GetMonitorConnectionParams();

                foreach (var iDevice in mDeviceList)
                {
                    MonitorConnectionParams mConnect = null;
                    foreach (var i in mConnectList)
                    {
                        if (i.DriverPath.ToLowerInvariant() == iDevice.DeviceID.ToLowerInvariant())
                        {
                            mConnect = i;
                            break;
                        }
                    }
                    if (mConnect != null && mConnect.VideoOutputTechnology == 10L)
                    {//your monitor's VideoOutputTechnology equal : 10 
                        result = ((iDevice.StateFlags & Display_Device_Stateflags.DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) == Display_Device_Stateflags.DISPLAY_DEVICE_ATTACHED_TO_DESKTOP);
                        break;
                    }
                }
                return result;
            }
            /// <summary>
            /// Set Rotate
            /// </summary>
            /// <param name="rotate">0 Not Rotated,1 Rotated90DegreesCounterclockwise,2 Rotated180DegreesCounterclockwise,3 Rotated270DegreesCounterclockwise</param>
            /// <param name="deviceIndex"></param>
            /// <returns></returns>
            public static string SetRotate(uint rotate, int deviceIndex)
            {
                // Rotates the adapter at deviceIndex and returns its name. Unlike
                // ContinuumAdjust.SetRotate, it does not skip an orientation that already matches
                // and does not keep the change result, so the returned name does not show whether
                // the rotation happened.
                DEVMODE mode = NewDevMode();
                DISPLAY_DEVICE ddDevice = new DISPLAY_DEVICE();
                // EnumDisplayDevices needs cb set to the structure size.
                ddDevice.cb = Marshal.SizeOf(ddDevice);
                // 取得裝置.
                EnumDisplayDevices(null, deviceIndex, ref ddDevice, 0);
                string DeviceName = ddDevice.DeviceName;
                if (EnumDisplaySettings(DeviceName, (int)DEVMODE_SETTINGS.ENUM_CURRENT_SETTINGS, ref mode) != 0)
                {
                    // Same swap rule as ContinuumAdjust.SetRotate: going from 2 to 3 swaps width
                    // and height, while going from 1 to 3 does not.
                    if ((((rotate == (uint)WinApi.DisplayOrientation.NotRotated || rotate == (uint)WinApi.DisplayOrientation.Rotated180DegreesCounterclockwise) && (mode.dmDisplayOrientation == (uint)WinApi.DisplayOrientation.Rotated90DegreesCounterclockwise || mode.dmDisplayOrientation == (uint)WinApi.DisplayOrientation.Rotated270DegreesCounterclockwise))) ||
                               ((rotate == (uint)WinApi.DisplayOrientation.Rotated90DegreesCounterclockwise || rotate == (uint)WinApi.DisplayOrientation.Rotated270DegreesCounterclockwise) && (mode.dmDisplayOrientation == (uint)WinApi.DisplayOrientation.NotRotated || mode.dmDisplayOrientation == (uint)WinApi.DisplayOrientation.Rotated180DegreesCounterclockwise)))
                    {
                        // 交換長寬.
                        uint oldPelsHeight = mode.dmPelsHeight;
                        mode.dmPelsHeight = mode.dmPelsWidth;
                        mode.dmPelsWidth = oldPelsHeight;
                    }
                    mode.dmDisplayOrientation = rotate;
                    // CDS_FULLSCREEN applies the mode for now without saving it to the registry.
                    ChangeDisplaySettingsEx(DeviceName, ref mode, IntPtr.Zero, (int)DeviceFlags.CDS_FULLSCREEN, IntPtr.Zero);
                }
                return DeviceName;
            }
            /// <summary>
            /// Call EnumDisplaySettings 前需先初始化 DEVMODE.
            /// </summary>
            /// <returns></returns>
            public static DEVMODE NewDevMode()
            {
                // EnumDisplaySettings needs dmSize. It is the marshaled size of this struct, so it
                // is right only while DEVMODE matches the native layout; the 31-character strings
                // give the fixed-size string fields a value.
                DEVMODE mode = new DEVMODE();
                mode.dmDeviceName = new String(new char[31]);
                mode.dmFormName = new String(new char[31]);
                mode.dmSize = (ushort)Marshal.SizeOf(mode);
                return mode;
            }

            /// <summary>
            /// https://msdn.microsoft.com/en-us/library/windows/desktop/dd183565(v=vs.85).aspx
            /// </summary>
            public enum DEVMODE_SETTINGS
            {
                /// <summary>
                /// Negative numbers that EnumDisplaySettings accepts in place of a mode index: the
                /// current mode, or the mode saved in the registry.
                /// </summary>
                ENUM_CURRENT_SETTINGS = -1,
                ENUM_REGISTRY_SETTINGS = -2
            }
            #endregion // Helper Method.
        }
        #endregion

        /// <summary>
        /// A separate copy of DeviceRotate.Display_Device_Stateflags with the same values. The two
        /// are distinct types, so DeviceRotate.DISPLAY_DEVICE.StateFlags cannot be compared with
        /// this one without a cast.
        /// </summary>
        public enum Display_Device_Stateflags
        {
            DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 0x1,
            DISPLAY_DEVICE_MIRRORING_DRIVER = 0x8,
            DISPLAY_DEVICE_MODESPRUNED = 0x8000000,
            DISPLAY_DEVICE_MULTI_DRIVER = 0x2,
            DISPLAY_DEVICE_PRIMARY_DEVICE = 0x4,
            DISPLAY_DEVICE_VGA_COMPATIBLE = 0x10
        }

    }
}
