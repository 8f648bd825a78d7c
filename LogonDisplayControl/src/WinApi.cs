/*
 * Declares the user32 display calls: DEVMODE with EnumDisplaySettings and ChangeDisplaySettings
 * read and apply a display mode such as its orientation, and Get_Display_State reads the current
 * topology through GetDisplayConfigBufferSizes and QueryDisplayConfig. The path and mode arrays
 * are plain byte buffers sized from the native structure sizes, so no managed layout of those
 * structures is needed, and their contents are discarded once the topology is known.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Values the display-configuration query answers for the active topology.
/// FORCE_UINT32 stands for a query that failed.
/// </summary>
public enum DISPLAYCONFIG_TOPOLOGY_ID : uint
{
    DISPLAYCONFIG_TOPOLOGY_INTERNAL = 0x00000001,
    DISPLAYCONFIG_TOPOLOGY_CLONE = 0x00000002,
    DISPLAYCONFIG_TOPOLOGY_EXTEND = 0x00000004,
    DISPLAYCONFIG_TOPOLOGY_EXTERNAL = 0x00000008,
    DISPLAYCONFIG_TOPOLOGY_FORCE_UINT32 = 0xFFFFFFFF
}

/// <summary>
/// The user32 display calls shared by T100HANTool and LogonDisplayControl.
/// </summary>
public static class WinApi
{
    /// <summary>
    /// dmDisplayOrientation values.
    /// </summary>
    public enum DisplayOrientation : uint
    {
        NotRotated = 0,
        /// <summary>
        /// Odd values are the quarter turns, where dmPelsWidth and dmPelsHeight are swapped against
        /// the unrotated mode, so a change between an odd and an even value also swaps the size.
        /// </summary>
        Rotated90DegreesCounterclockwise = 1,
        Rotated180DegreesCounterclockwise = 2,
        Rotated270DegreesCounterclockwise = 3
    }

    /// <summary>
    /// DEVMODEA, the display part of its unions.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DEVMODE
    {
        /// <summary>
        /// Given as modeNum to EnumDisplaySettings, it asks for the mode in use now rather than a
        /// numbered entry of the driver's mode list.
        /// </summary>
        public const int ENUM_CURRENT_SETTINGS = -1;

        /// <summary>
        /// Both 32-character names fill the fixed 32-byte name fields of DEVMODEA, so these sizes
        /// and the order of the fields must stay as they are, or every later field is read at the
        /// wrong offset.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmDeviceName;
        public ushort dmSpecVersion;
        public ushort dmDriverVersion;
        public ushort dmSize;
        public ushort dmDriverExtra;
        public uint dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public uint dmDisplayOrientation;
        public uint dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmFormName;
        public ushort dmLogPixels;
        public uint dmBitsPerPel;
        public uint dmPelsWidth;
        public uint dmPelsHeight;
        public uint dmDisplayFlags;
        public uint dmDisplayFrequency;
        public uint dmICMMethod;
        public uint dmICMIntent;
        public uint dmMediaType;
        public uint dmDitherType;
        public uint dmReserved1;
        public uint dmReserved2;
        public uint dmPanningWidth;
        public uint dmPanningHeight;
    }

    public static class User_32
    {
        private const uint QDC_DATABASE_CURRENT = 0x00000004;
        // sizeof(DISPLAYCONFIG_PATH_INFO) and sizeof(DISPLAYCONFIG_MODE_INFO)
        private const int PATH_INFO_SIZE = 72;
        private const int MODE_INFO_SIZE = 64;

        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        public static extern int EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        public static extern int ChangeDisplaySettings(ref DEVMODE devMode, int flags);

        [DllImport("user32.dll")]
        private static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);

        /// <summary>
        /// Counts are passed by ref because the call can lower them to the number of entries it
        /// filled.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int QueryDisplayConfig(uint flags, ref uint numPathArrayElements, byte[] pathArray, ref uint numModeInfoArrayElements, byte[] modeInfoArray, out DISPLAYCONFIG_TOPOLOGY_ID currentTopologyId);

        /// <summary>
        /// The topology in use now, or DISPLAYCONFIG_TOPOLOGY_FORCE_UINT32 when it can't be read.
        /// </summary>
        public static DISPLAYCONFIG_TOPOLOGY_ID Get_Display_State()
        {
            uint pathCount, modeCount;
            DISPLAYCONFIG_TOPOLOGY_ID topology;
            // Any nonzero return is a Win32 error code, and || skips the query when the size call
            // already failed. The buffers hold count times the native size: 2 paths and 4 modes
            // give 144 and 256 bytes. If the configuration changes between the two calls and the
            // query fails, the sentinel below is returned with no retry.
            if (GetDisplayConfigBufferSizes(QDC_DATABASE_CURRENT, out pathCount, out modeCount) != 0
                || QueryDisplayConfig(QDC_DATABASE_CURRENT, ref pathCount, new byte[pathCount * PATH_INFO_SIZE], ref modeCount, new byte[modeCount * MODE_INFO_SIZE], out topology) != 0)
            {
                return DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_FORCE_UINT32;
            }
            return topology;
        }
    }
}
