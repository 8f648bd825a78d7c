using System.Runtime.InteropServices;

namespace LogonDisplayControl
{
    /// <summary>
    /// What GetSystemDisplayConfigByHandle reports of the primary display.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct IGFX_SYSTEM_CONFIG_DATA
    {
        public IGFX_DISPLAY_CONFIG_DATA PriDispCfg;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct IGFX_DISPLAY_CONFIG_DATA
    {
        public IGFX_DISPLAY_RESOLUTION Resolution;
        /// <summary>
        /// One of CUIWrapperCode's T100_ORIENTATON_* codes.
        /// </summary>
        public uint dwOrientation;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct IGFX_DISPLAY_RESOLUTION
    {
        public uint dwHzRes;
        public uint dwVtRes;
    }
}
