using System.Runtime.CompilerServices;

namespace LogonDisplayControl
{
    /// <summary>
    /// The parts of a log line, passed to LOG_INIT as its flag. A flag of 0 writes every part.
    /// </summary>
    public enum LogMask
    {
        All = StackControllableFlag.None
    }

    /// <summary>
    /// The programs' entry to LowLevelLogInterface: init or init_for_console_mode chooses where
    /// the log goes, enable starts it, close flushes and closes the file. Before enable nothing is
    /// written.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Sends the log to the file named for name in folder, which is made if missing.
        /// </summary>
        public static void init(string name, string folder)
        {
            GlobalVariable.gModuleName = name;
            GlobalVariable.gLogDir = folder;
            GlobalVariable.gMode = LogMode.MODE_FILE;
        }

        public static void init_for_console_mode()
        {
            GlobalVariable.gMode = LogMode.MODE_CONSOLE;
        }

        public static void enable(LogMask mask = LogMask.All)
        {
            LowLevelLogInterface.LOG_INIT(GlobalVariable.gModuleName, GlobalVariable.gMode, (int)mask);
        }

        public static void log_info(string message, [CallerMemberName] string method = "")
        {
            LogWriter<Logger>.log_info(message, method);
        }

        public static void close()
        {
            LowLevelLogInterface.LOG_UNINIT();
        }
    }
}
