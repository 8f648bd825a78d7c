/*
 * Switches the displays into clone mode through the native CUIWrapper library, choosing the
 * primary panel's dimensions from its current orientation. setCloneByCUI opens a handle with
 * Initialize and reads the system display configuration into an unmanaged buffer owned by
 * BufferForSystemConfigData. It converts that buffer to IGFX_SYSTEM_CONFIG_DATA and calls
 * SetCloneByHandle, then releases the handle and buffer in a finally block. A static lock
 * serializes callers, and a static flag marks the three-second pause after a successful switch.
 * The handle-free imports take the same display arguments without a handle.
 */
using System;
using System.Runtime.InteropServices;

namespace LogonDisplayControl
{
    public class CUIWrapperCode
    {
        /// <summary>
        /// Directory of the loaded assembly file, resolved once when the class is first used.
        /// </summary>
        private static string _exeFolderPath = new System.IO.FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).DirectoryName;
        public static string ExeFolderPath
        {
            get { return _exeFolderPath; }
        }

        /// <summary>
        /// Static initializers run in textual order, so this must stay below _exeFolderPath; placed
        /// above it, Path.Combine would receive null and the type initializer would throw.
        /// _curWrapperDllPath is a const and is available at any position.
        /// </summary>
        static readonly string _curWrapperDllFullPath = System.IO.Path.Combine(_exeFolderPath, _curWrapperDllPath);

        /// <summary>
        /// Orientation codes compared against dwOrientation in the configuration that is read back,
        /// and passed as the orientation arguments of SetCloneByHandle.
        /// </summary>
        private const int T100_ORIENTATON_PORTAIT = 256;
        private const int T100_ORIENTATON_LANDSCAPE_FLIPPED = 257;
        private const int T100_ORIENTATON_PORTAIT_FLIPPED = 258;
        private const int T100_ORIENTATON_LANDSCAPE = 259;

        // DLL file path
        private const string _curWrapperDllPath = @"CUIWrapper.dll";

        // DLL Import

        [DllImport("CUIWrapper.dll")]
        public static extern IntPtr Initialize();

        /// <summary>
        /// Releases a handle from Initialize; setCloneByCUI calls it once after each non-zero
        /// Initialize result and then clears its own copy.
        /// </summary>
        [DllImport("CUIWrapper.dll")]
        public static extern bool Close(IntPtr handle);

        /// <summary>
        /// The ByHandle imports take the handle Initialize returned; DllImport finds CUIWrapper.dll
        /// by name through the normal DLL search, which includes the application directory.
        /// </summary>
        [DllImport("CUIWrapper.dll")]
        public static extern bool SetPrimaryScreenRotateByHandle(IntPtr handle, int primaryWidth, int primaryHeight, int dwOrientation);

        /// <summary>
        /// setCloneByCUI passes a block of Marshal.SizeOf(IGFX_SYSTEM_CONFIG_DATA) bytes here and
        /// reads it back as that structure when the call returns true.
        /// </summary>
        [DllImport("CUIWrapper.dll")]
        public static extern bool GetSystemDisplayConfigByHandle(IntPtr handle, IntPtr configData);

        [DllImport("CUIWrapper.dll")]
        public static extern bool SetCloneByHandle(IntPtr handle, int primaryWidth, int primaryHeight, int dwPrimaryOrientation, int dwSecondaryOrientation);

        [DllImport("CUIWrapper.dll")]
        public static extern bool SetExtendByHandle(IntPtr handle, int primaryWidth, int primaryHeight, int secondWidth, int secondHeight, int dwPrimaryOrientation, int dwSecondaryOrientation);


        [DllImport("CUIWrapper.dll")]
        public static extern bool SetPrimaryScreenRotate(int primaryWidth, int primaryHeight, int dwOrientation);


        [DllImport("CUIWrapper.dll")]
        public static extern bool GetSystemDisplayConfig(IntPtr configData);

        [DllImport("CUIWrapper.dll")]
        public static extern bool SetClone(int primaryWidth, int primaryHeight, int dwPrimaryOrientation, int dwSecondaryOrientation);

        [DllImport("CUIWrapper.dll")]
        public static extern bool SetExtend(int primaryWidth, int primaryHeight, int secondWidth, int secondHeight, int dwPrimaryOrientation, int dwSecondaryOrientation);


        /// <summary>
        /// Set only during the three-second sleep after a successful clone; a call that finds it
        /// set returns false at once without touching the display.
        /// </summary>
        private static bool _isSetCloneWait = false;
        
        /// <summary>
        /// Serializes every setCloneByCUI call, including its sleep, so at most one native handle
        /// is open through this method at a time.
        /// </summary>
        private static object _cuiLockObject = new object();

        /// <summary>
        /// Returns false when the wait flag is set, Initialize fails or throws, the configuration
        /// read fails, SetCloneByHandle fails or anything throws. Returns true after a successful
        /// clone, or when the configuration read succeeds but the orientation matches no case.
        /// </summary>
        public static bool setCloneByCUI()
        {
            lock (_cuiLockObject)
            {
                LogWriter<CUIWrapperCode>.log_info("enter", "setCloneByCUI");

                bool isSuccess = false;

                if (_isSetCloneWait == true)
                {
                    LogWriter<CUIWrapperCode>.log_info("_isSetCloneWait == true, return", "setCloneByCUI");
                    return isSuccess;
                }

                IntPtr cuiWrapperHandle = IntPtr.Zero;
                
                // An exception from Initialize, such as a DllNotFoundException, is logged and
                // leaves the handle at zero, which the next check turns into a false return.
                try
                {
                    // Initialize
                    cuiWrapperHandle = CUIWrapperCode.Initialize();
                }
                catch (Exception exception)
                {
                    LogWriter<CUIWrapperCode>.log_error(exception.ToString(), exception.HResult, "setCloneByCUI");
                }

                if (IntPtr.Zero == cuiWrapperHandle)
                {
                    LogWriter<CUIWrapperCode>.log_info("Initialize failed, return", "setCloneByCUI");
                    return isSuccess;
                }

                // The unmanaged block is allocated before the try, so the finally below frees it
                // on every path past this point.
                BufferForSystemConfigData bufferForSystemConfigData = new BufferForSystemConfigData();
                {
                    try
                    {
                        // GetSystemDisplayConfigByHandle
                        isSuccess = CUIWrapperCode.GetSystemDisplayConfigByHandle(cuiWrapperHandle, bufferForSystemConfigData.ConfigDataBuffer);

                        // 获取结构体对象
                        if (isSuccess)
                        {
                            // Copies the native bytes into a managed structure, so the buffer can
                            // be freed afterwards without affecting systemConfigData.
                            IGFX_SYSTEM_CONFIG_DATA systemConfigData = (IGFX_SYSTEM_CONFIG_DATA)Marshal.PtrToStructure(bufferForSystemConfigData.ConfigDataBuffer, typeof(IGFX_SYSTEM_CONFIG_DATA));

                            LogWriter<CUIWrapperCode>.log_info(string.Format("Current Orientation is {0}", systemConfigData.PriDispCfg.dwOrientation), "setCloneByCUI");

                            // Both landscape codes pass the resolution as reported and both
                            // portrait codes swap it; either way the primary becomes
                            // LANDSCAPE_FLIPPED and the secondary PORTAIT. Any other code leaves
                            // the displays unchanged, and the method returns the result of the
                            // configuration read.
                            switch (systemConfigData.PriDispCfg.dwOrientation)
                            {
                                case T100_ORIENTATON_LANDSCAPE_FLIPPED:
                                case T100_ORIENTATON_LANDSCAPE:

                                    uint primaryWidth = systemConfigData.PriDispCfg.Resolution.dwHzRes;
                                    uint primaryHeight = systemConfigData.PriDispCfg.Resolution.dwVtRes;

                                    isSuccess = CUIWrapperCode.SetCloneByHandle(cuiWrapperHandle, (int)primaryWidth, (int)primaryHeight, T100_ORIENTATON_LANDSCAPE_FLIPPED, T100_ORIENTATON_PORTAIT);

                                    if (isSuccess)
                                    {
                                        _isSetCloneWait = true;
                                        // Keeps the lock for three seconds, so a queued caller
                                        // starts its own read at least that long after the switch.
                                        System.Threading.Thread.Sleep(3000);
                                        _isSetCloneWait = false;
                                    }
                                    else
                                    {
                                        LogWriter<CUIWrapperCode>.log_info("SetCloneByHandle failed", "setCloneByCUI");
                                    }

                                    break;
                                case T100_ORIENTATON_PORTAIT:
                                case T100_ORIENTATON_PORTAIT_FLIPPED:
                                    // A portrait panel reporting dwHzRes 1080 and dwVtRes 1920
                                    // gives SetCloneByHandle a width of 1920 and a height of 1080,
                                    // because the vertical value is passed first.
                                    uint portraitHeight = systemConfigData.PriDispCfg.Resolution.dwVtRes;
                                    uint portraitWidth = systemConfigData.PriDispCfg.Resolution.dwHzRes;

                                    isSuccess = CUIWrapperCode.SetCloneByHandle(cuiWrapperHandle, (int)portraitHeight, (int)portraitWidth, T100_ORIENTATON_LANDSCAPE_FLIPPED, T100_ORIENTATON_PORTAIT);

                                    if (isSuccess)
                                    {
                                        _isSetCloneWait = true;
                                        System.Threading.Thread.Sleep(3000);
                                        _isSetCloneWait = false;
                                    }
                                    else
                                    {
                                        LogWriter<CUIWrapperCode>.log_info("SetCloneByHandle failed", "setCloneByCUI");
                                    }

                                    break;
                                default:
                                    break;
                            }
                        }
                        
                    }
                    catch (Exception exception)
                    {
                        LogWriter<CUIWrapperCode>.log_error(exception.ToString(), exception.HResult, "setCloneByCUI");
                    }
                    finally
                    {
                        // Closes the handle only when Initialize produced one and zeroes the local
                        // copy; the buffer is freed whether or not any native call succeeded.
                        if (IntPtr.Zero != cuiWrapperHandle)
                        {
                            CUIWrapperCode.Close(cuiWrapperHandle);
                            cuiWrapperHandle = IntPtr.Zero;
                        }

                        bufferForSystemConfigData.Dispose();
                    }

                    return isSuccess;
                       
                }
            }
        }
    }

    /// <summary>
    /// Owns an unmanaged block sized for IGFX_SYSTEM_CONFIG_DATA from construction until Dispose;
    /// ConfigDataBuffer is IntPtr.Zero after disposal.
    /// </summary>
    public class BufferForSystemConfigData
    {
        private IntPtr _configDataBuffer = IntPtr.Zero;

        public IntPtr ConfigDataBuffer
        {
            get { return _configDataBuffer; }
        }

        public BufferForSystemConfigData()
        {
            // The size comes from the structure's marshaling layout, so it matches what
            // Marshal.PtrToStructure reads back.
            int cb = Marshal.SizeOf(typeof(IGFX_SYSTEM_CONFIG_DATA));

            _configDataBuffer = Marshal.AllocHGlobal(cb);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose - can be Override
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // With disposing false nothing is freed; only the public Dispose releases the block.
            if (!disposing)
            {
                return;
            }

            // Zeroing the pointer after FreeHGlobal makes a repeated Dispose do nothing instead of
            // freeing the same block twice.
            if(IntPtr.Zero != _configDataBuffer)
            {
                Marshal.FreeHGlobal(_configDataBuffer);
                _configDataBuffer = IntPtr.Zero;
            }
        }
    }
}
