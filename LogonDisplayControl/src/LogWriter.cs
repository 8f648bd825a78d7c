/*
 * Process-wide logger whose settings and open file live in the static fields of GlobalVariable.
 * LogWriter<T> fills in the caller's method, file and line and passes them to LOG_INFO or
 * LOG_ERROR. Those hand the message to gInnerLogFunc when LogWriterCommonModuleInit has set it,
 * and otherwise to the native writers, which go to the console or the shared log file according to
 * gMode. LOG_INIT takes effect once per process, storing module name, mode and flag and opening
 * the file; until then LogToFile drops messages. gFlag is a StackControllableFlag bit mask
 * choosing which prefixes a file line carries, with 0 meaning all of them.
 */
using System;
using System.Linq;
using System.Threading;
using System.IO;


namespace LogonDisplayControl
{
    static class GlobalVariable
    {
        /// <summary>
        /// Parameters are line number, source file, error code, function name and message; when
        /// set, LOG_INFO and LOG_ERROR send every message here instead of to the native writers.
        /// </summary>
        public static Action<int, string, int, string, string> gInnerLogFunc = null;
        public static int gMode = LogMode.MODE_DEFAULT;
        /// <summary>
        /// True once LOG_INIT has run, whether or not the file opened.
        /// </summary>
        public static bool gInit = false;
        /// <summary>
        /// Bit mask of StackControllableFlag values; 0 selects every prefix in LogToFile.
        /// </summary>
        public static int gFlag = 0;
        /// <summary>
        /// Guards gLogStream and gLogWriter between LogToFile and LogUnInitNative.
        /// </summary>
        public static object gLogLock = new object();
        public static FileStream gLogStream = null;
        public static StreamWriter gLogWriter = null;
        /// <summary>
        /// Appears in console lines, in the file-line prefixes and in the log file name.
        /// </summary>
        public static string gModuleName = string.Empty;
        /// <summary>
        /// When non-empty before CreateLogFile it replaces the default folder; afterwards it holds
        /// the chosen folder with a trailing backslash.
        /// </summary>
        public static string gLogDir = string.Empty;
        public static string gLogFilePath = string.Empty;
    }

    public class LogMode
    {
        public const int MODE_FILE = 0;
        /// <summary>
        /// Any mode other than MODE_CONSOLE, including this default, sends the native writers'
        /// output to the file.
        /// </summary>
        public const int MODE_DEFAULT = MODE_FILE;
        public const int MODE_CONSOLE = 1;
    }

    public partial class LowLevelLogInterface
    {
        internal static void LogInfoNative(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string pModuleName, 
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string pMessage, 
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string pSourceFile, 
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string pFun, 
            int nLine)
        {
            // Null source or function names become empty strings, so the formatting further down
            // never receives null.
            if (pSourceFile == null) pSourceFile = string.Empty;
            if (pFun == null) pFun = string.Empty;

            if (GlobalVariable.gMode == LogMode.MODE_CONSOLE)
            {
                LogToConsole(pModuleName, pMessage, pSourceFile, pFun, nLine);
            }
            else
            {
                LogToFile(pModuleName, pMessage, pSourceFile, pFun, nLine);
            }
        }

        internal static void LogErrorNative(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string pModuleName,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string pMessage,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string pSourceFile,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string pFun,
            int nLine,
            int errorCode)
        {
            if (pSourceFile == null) pSourceFile = string.Empty;
            if (pFun == null) pFun = string.Empty;
        
            // The code is appended as text: message "open failed" with code 5 becomes "open failed
            // errorCode = 5"; the output is otherwise the same as an info line.
            pMessage += string.Format(" errorCode = {0}", errorCode);

            if (GlobalVariable.gMode == LogMode.MODE_CONSOLE)
            {
                LogToConsole(pModuleName, pMessage, pSourceFile, pFun, nLine);
            }
            else
            {
                LogToFile(pModuleName, pMessage, pSourceFile, pFun, nLine);
            }
        }

        /// <summary>
        /// Returns 0 when the file opened, or the HResult of the exception CreateLogFile caught.
        /// The file is opened in console mode too, although console-mode messages do not use it.
        /// </summary>
        static int LogInitNative(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string pModuleName,
            int nMode,
            int nFlag)
        {
            GlobalVariable.gModuleName = pModuleName;
            GlobalVariable.gMode = nMode;
            GlobalVariable.gFlag = nFlag;

            return CreateLogFile();
        }

        static void LogUnInitNative()
        {
            // Flushes and closes the file. Messages logged after this are dropped, as before
            // the file opened.
            lock (GlobalVariable.gLogLock)
            {
                if (GlobalVariable.gLogWriter != null) GlobalVariable.gLogWriter.Flush();
                if (GlobalVariable.gLogStream != null) GlobalVariable.gLogStream.Close();
                GlobalVariable.gLogWriter = null;
                GlobalVariable.gLogStream = null;
            }
        }

        /// <summary>
        /// When gInnerLogFunc is set, the module name is not passed on and the error code is 0,
        /// which InnerLogFunc treats as info.
        /// </summary>
        public static void LOG_INFO(
            string strModuleName,
            string strMessage,
            string strSourceFile,
            string strFun,
            int nLine)
        {
            if (GlobalVariable.gInnerLogFunc != null)
            {
                GlobalVariable.gInnerLogFunc(nLine, strSourceFile, 0, strFun, strMessage);
                return;
            }

            LogInfoNative(strModuleName, strMessage, strSourceFile, strFun, nLine);
        }

        public static void LOG_ERROR(
            string strModuleName,
            string strMessage,
            string strSourceFile,
            string strFun,
            int nLine,
            int errorCode)
        {
            if (GlobalVariable.gInnerLogFunc != null)
            {
                GlobalVariable.gInnerLogFunc(nLine, strSourceFile, errorCode, strFun, strMessage);
                return;
            }

            LogErrorNative(strModuleName, strMessage, strSourceFile, strFun, nLine, errorCode);
        }

        /// <summary>
        /// Only the first call takes effect: gInit is set before the file is opened, so a later
        /// call returns 0 without changing mode, flag or file, even if the first open failed.
        /// </summary>
        public static int LOG_INIT(
            string strModuleName,
            int nMode,
            int nFlag)
        {
            if(GlobalVariable.gInit)
            {
                return 0;
            }

            GlobalVariable.gInit = true;

            return LogInitNative(strModuleName, nMode, nFlag);
        }

        public static void LOG_UNINIT()
        {
            LogUnInitNative();
        }
    }

    public class LogWriter<T>
    {
        public static bool log_init(string modulefname)
        {
            // Always uses console mode. Returns true when LOG_INIT gives 0, which includes an
            // already initialized logger.
            return LowLevelLogInterface.LOG_INIT(modulefname, LogMode.MODE_CONSOLE, 0) == 0;
        }

        /// <summary>
        /// Caller attributes fill method, file and line; a caller that passes a second argument
        /// replaces the member name with its own label.
        /// </summary>
        public static void log_info(string strMessage, [System.Runtime.CompilerServices.CallerMemberName]string strMethod = "", [System.Runtime.CompilerServices.CallerFilePath] string strFile = "", [System.Runtime.CompilerServices.CallerLineNumber] int nLineNumber = 0)
        {
            string strModuleName = GlobalVariable.gModuleName;

            LowLevelLogInterface.LOG_INFO(strModuleName, strMessage, strFile, strMethod, nLineNumber);
        }

        /// <summary>
        /// After errorCode the optional parameters run method, line, file, unlike log_info, so any
        /// positional arguments must follow that order.
        /// </summary>
        public static void log_error(string strMessage,
            int errorCode,
            [System.Runtime.CompilerServices.CallerMemberName]string strMethod = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int nLineNumber = 0,
            [System.Runtime.CompilerServices.CallerFilePath] string strFile = ""
            )
        {
            string strModuleName = GlobalVariable.gModuleName;
            LowLevelLogInterface.LOG_ERROR(strModuleName, strMessage, strFile, strMethod, nLineNumber, errorCode);
        }
    }

    public class LogWriterCommonModuleInit
    {
        /// <summary>
        /// gInnerLogFunc is set before LOG_INIT, so from here on every LOG_INFO and LOG_ERROR goes
        /// through InnerLogFunc. Console mode is passed, and the result of LOG_INIT is discarded.
        /// </summary>
        public static void log_init(string moduleName, int flag)
        {
            GlobalVariable.gInnerLogFunc = InnerLogFunc;
            LowLevelLogInterface.LOG_INIT(moduleName, LogMode.MODE_CONSOLE, flag);
        }

        private static void InnerLogFunc(int lineNumber, string modulefile, int errorCode, string funcName, string message)
        {
            // An error code of 0 is logged as info, and any other value as an error. The native
            // writers are called directly, since LOG_INFO and LOG_ERROR would hand the message
            // back here.
            if (errorCode == 0)
            {
                LowLevelLogInterface.LogInfoNative(GlobalVariable.gModuleName, message, modulefile, funcName, lineNumber);
            }
            else
            {
                LowLevelLogInterface.LogErrorNative(GlobalVariable.gModuleName, message, modulefile, funcName, lineNumber, errorCode);
            }
        }
    }

    partial class LowLevelLogInterface
    {
        static void LogCallerInfoString(ref string machinesinfo, ref string threadsinfo, ref string filesinfo, int line, [System.Runtime.CompilerServices.CallerMemberName]string method = "")
        {
            machinesinfo = Environment.MachineName + "_" + GlobalVariable.gModuleName;

            // Reads th_<process id>_<managed thread id>_<culture LCID>.
            threadsinfo = String.Format("th_{0}_{1}_{2}", System.Diagnostics.Process.GetCurrentProcess().Id, Thread.CurrentThread.ManagedThreadId, System.Globalization.CultureInfo.CurrentCulture.LCID);

            string strFile = string.Empty;
            if (method != string.Empty) strFile += String.Format("{0} {1}:{2}", method, System.IO.Path.GetFileName(GlobalVariable.gModuleName), line);
            else strFile += String.Format("{0}:{1}", GlobalVariable.gModuleName, line);
            filesinfo += strFile;
        }

        /// <summary>
        /// Writes a blank line, then "[INFO]module[process id] [thread id] :message". The file,
        /// method and line arguments are not printed, and error messages also show [INFO].
        /// </summary>
        static void LogToConsole(string strModuleName, string strMessage, string strFile, string strMethod, int nLine)
        {
            string strFmt = "\n[INFO]{0}[{1}] [{2}] :{3}";

            Console.WriteLine(string.Format(strFmt, strModuleName, System.Diagnostics.Process.GetCurrentProcess().Id,
                Thread.CurrentThread.ManagedThreadId, strMessage));
        }

        static void LogToFile(string strModuleName, string strMessage, string strFile, string strMethod, int nLine)
        {
            // With a non-zero flag that has neither file bit set, and an inner log function
            // installed, the message is dropped before any formatting.
            if(GlobalVariable.gFlag != 0 && ((GlobalVariable.gFlag & StackControllableFlag.PrintFileName) <= 0
                && (GlobalVariable.gFlag & StackControllableFlag.PrintFilePath) <= 0))
            {
                if(GlobalVariable.gInnerLogFunc != null)
                {
                    return;
                }
            }

            string machinesinfo = "";
            string threadsinfo = "";
            string filesinfo = "";
            LogCallerInfoString(ref machinesinfo, ref threadsinfo, ref filesinfo, nLine, strMethod);

            lock(GlobalVariable.gLogLock)
            {
                // A null stream means LOG_INIT has not opened the file, the open failed, or
                // LOG_UNINIT closed it; the message is dropped.
                if(GlobalVariable.gLogStream == null) return;

                // Unlock must use the same offset and length as Lock, so the length is captured
                // once before writing. While another process holds the range, Lock throws a lock
                // violation, so this waits for that writer to unlock.
                long lockedLength = GlobalVariable.gLogStream.Length;
                while (true)
                {
                    try { GlobalVariable.gLogStream.Lock(0, lockedLength); break; }
                    catch (IOException e) when (e.HResult == unchecked((int)0x80070021)) { Thread.Sleep(10); }
                }
                {
                    // A new StreamWriter wraps the shared stream for each message and is flushed
                    // before Unlock, so the text reaches the file while the range is still locked.
                    GlobalVariable.gLogWriter = new StreamWriter(GlobalVariable.gLogStream);
                    string strLine = string.Empty;

                    // Each prefix is added when gFlag is 0 or its bit is set; with gFlag 9 (Level
                    // and Time), a line reads "[INFO][yyyy/MM/dd HH:mm:ss.fff]: message" followed
                    // by a newline.
                    if(GlobalVariable.gFlag == 0 || (GlobalVariable.gFlag & StackControllableFlag.Machine) > 0)
                    {
                        strLine += String.Format("[{0}]", machinesinfo);
                    }

                    if(GlobalVariable.gFlag == 0 || (GlobalVariable.gFlag & StackControllableFlag.Thread) > 0)
                    {
                        strLine += String.Format("[{0}]", threadsinfo);
                    }

                    if (GlobalVariable.gFlag == 0
                        || ((GlobalVariable.gFlag & StackControllableFlag.PrintFileName) > 0)
                        || ((GlobalVariable.gFlag & StackControllableFlag.PrintFilePath) > 0))
                    {
                        strLine += "[" + filesinfo + "]";
                    }

                    if(GlobalVariable.gFlag == 0 || (GlobalVariable.gFlag & StackControllableFlag.Level) > 0)
                    {
                        strLine += "[INFO]";
                    }
                    
                    if(GlobalVariable.gFlag == 0 || (GlobalVariable.gFlag & StackControllableFlag.Time) > 0)
                    {
                        strLine += DateTime.Now.ToString("[yyyy/MM/dd HH:mm:ss.fff]: ");
                    }
                    // Lines end with a bare LF, not CR LF.
                    strLine += string.Format("{0}{1}", strMessage, StackControllableFlag.LF);

                    GlobalVariable.gLogWriter.Write(strLine);
                    GlobalVariable.gLogWriter.Flush();
                }

                if(GlobalVariable.gLogStream != null)
                    GlobalVariable.gLogStream.Unlock(0, lockedLength);
            }
        }
    }

    partial class LowLevelLogInterface
    {
        /// <summary>
        /// Builds a relative path ending in a timestamp; CreateLogFile uses only its directory
        /// part.
        /// </summary>
        static string FormatDateTime(DateTime DT)
        {
            return DT.ToString("'./logfiles/CommonModule/'yyyyMMdd-hh-mm-ss-fff");
        }

        static int CreateLogFile()
        {
            try
            {
                // By default, GetFullPath resolves against the current working directory and
                // GetDirectoryName drops the timestamp name, leaving <working
                // directory>\logfiles\CommonModule.
                string strLogHeadDir = FormatDateTime(DateTime.Now);

                // The folder that Logger.init names takes the place of ./logfiles/CommonModule.
                string tmpLogDir = GlobalVariable.gLogDir != string.Empty ? GlobalVariable.gLogDir : System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(strLogHeadDir));

                if(!System.IO.Directory.Exists(tmpLogDir))
                    System.IO.Directory.CreateDirectory(tmpLogDir);

                GlobalVariable.gLogDir = tmpLogDir + "\\";
                // There is one file per machine and module, e.g. PC01_Display.LOG. It is opened in
                // Append mode so earlier content is kept, and shared for ReadWrite so other
                // processes can open it, with a 128-byte buffer.
                GlobalVariable.gLogFilePath = tmpLogDir + "\\" + Environment.MachineName + "_" + GlobalVariable.gModuleName + ".LOG";

                GlobalVariable.gLogStream = new FileStream(GlobalVariable.gLogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 128);

            }
            catch (System.Exception exception)
            {
                // On failure, a stream opened here is closed and the exception's HResult is
                // returned instead of 0.
                if(GlobalVariable.gLogStream != null)
                {
                    GlobalVariable.gLogStream.Close();
                }

                return exception.HResult;
            }

            return 0;
        }
    }

    /// <summary>
    /// Holds newline strings and bit-flag values for gFlag; LogToFile reads Level, Machine, Thread,
    /// Time, PrintFilePath, PrintFileName and LF.
    /// </summary>
    public class StackControllableFlag
    {
        public const string Cr = "\r";
        public const string Lf = "\n";
        public const string Tab = "\t";
        public const string Bs = "\b";
        public const string Ff = "\f";

        public const string CrLf = "\r\n";
        public const string VbCrLf = Cr+Lf;
        public const string LF = "\n";
        public const string VbLf = "\n";

        /// <summary>
        /// Each flag is a distinct power of two, so values combine with | and are tested with
        /// &amp;.
        /// </summary>
        public const int None = 0;
        public const int Level = 1;
        public const int Machine = 2;
        public const int Thread = 4;
        public const int Time = 8;
        public const int PrintFilePath = 16;

        public const int PrintFileName = 32;	
        public const int Screenout = 64;
        public const int Filestream = 128;
        public const int Profile = 256;
        
        public const int SplitDate = 512;
        public const int SplitHour = 1024;
        public const int SplitMin = 2048;
        public const string LookupSplitDate = "./logfiles/WWAN/yyyyMMdd";
        public const string LookupSplitHour = @"yyyyMMdd-hh";
        public const string LookupSplitMin = @"yyyyMMdd-hh-mm";
        
        public const int RemoveInvalidChar = 4096;
        public const string LookupRemoveInvalidChar = "!<@#$%^&*\'\"";
        
        public const int MacInfo = 8192;
	
        /// <summary>
        /// ExportDefault is 2|4|1|8|16 = 31; ExportDefaultSplit adds Screenout (64) for 95.
        /// </summary>
        public const int ExportDefault = Machine | Thread | Level | Time | PrintFilePath;
        public const int ExportDefaultSplit = Machine | Thread | Level | Time | PrintFilePath | Screenout;
    }
}
