/* Stand-in for Windows' user32: the display calls that the programs make, on the display of
 * display.h. */
#include <strings.h>
#include "display.h"

#define SM_CONVERTIBLESLATEMODE 0x2003
#define ENUM_CURRENT_SETTINGS (-1)
#define DISP_CHANGE_SUCCESSFUL 0
#define DISP_CHANGE_FAILED (-1)
#define DISP_CHANGE_BADMODE (-2)
#define QDC_DATABASE_CURRENT 0x4
#define ERROR_GEN_FAILURE 31
#define ERROR_INVALID_PARAMETER 87

/* DEVMODEA, laid out as WinApi.DEVMODE. */
typedef struct
{
    char dmDeviceName[32];
    unsigned short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    unsigned int dmFields;
    int dmPositionX, dmPositionY;
    unsigned int dmDisplayOrientation, dmDisplayFixedOutput;
    short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    char dmFormName[32];
    unsigned short dmLogPixels;
    unsigned int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    unsigned int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2;
    unsigned int dmPanningWidth, dmPanningHeight;
} DEVMODEA;

/* 0 in slate mode, 1 in laptop mode. */
int GetSystemMetrics(int index)
{
    struct display d;
    if (index != SM_CONVERTIBLESLATEMODE)
        return 0;
    display_read(&d);
    return d.slate ? 0 : 1;
}

int EnumDisplaySettings(const char *deviceName, int modeNum, DEVMODEA *mode)
{
    struct display d;
    (void)deviceName;
    if (modeNum != ENUM_CURRENT_SETTINGS || !display_read(&d))
        return 0;
    mode->dmSize = sizeof *mode;
    mode->dmDisplayOrientation = (unsigned int)d.orientation;
    mode->dmPelsWidth = (unsigned int)d.width;
    mode->dmPelsHeight = (unsigned int)d.height;
    return 1;
}

/* A new orientation of the other kind (landscape 0/2, portrait 1/3) needs width and height
 * swapped; one of the same kind keeps them. */
int ChangeDisplaySettings(const DEVMODEA *mode, int flags)
{
    struct display d;
    int swapped;
    (void)flags;
    if (!display_read(&d))
        return DISP_CHANGE_FAILED;
    swapped = (int)(mode->dmDisplayOrientation % 2) != d.orientation % 2;
    if (mode->dmDisplayOrientation > 3
        || mode->dmPelsWidth != (unsigned int)(swapped ? d.height : d.width)
        || mode->dmPelsHeight != (unsigned int)(swapped ? d.width : d.height))
        return DISP_CHANGE_BADMODE;
    d.orientation = (int)mode->dmDisplayOrientation;
    d.width = (int)mode->dmPelsWidth;
    d.height = (int)mode->dmPelsHeight;
    return display_write(&d) ? DISP_CHANGE_SUCCESSFUL : DISP_CHANGE_FAILED;
}

int GetDisplayConfigBufferSizes(unsigned int flags, unsigned int *numPaths, unsigned int *numModes)
{
    struct display d;
    if (!(flags & QDC_DATABASE_CURRENT) || !display_read(&d))
        return ERROR_INVALID_PARAMETER;
    *numPaths = (!strcmp(d.topology, "clone") || !strcmp(d.topology, "extend")) ? 2 : 1;
    *numModes = *numPaths * 2;
    return 0;
}

/* Answers the topology; the paths and modes are left as they are. */
int QueryDisplayConfig(unsigned int flags, unsigned int *numPaths, void *paths,
                       unsigned int *numModes, void *modes, unsigned int *topologyId)
{
    static const char *names[] = { "internal", "clone", "extend", "external" };
    struct display d;
    int i;
    (void)numPaths; (void)paths; (void)numModes; (void)modes;
    if (!(flags & QDC_DATABASE_CURRENT) || !display_read(&d))
        return ERROR_INVALID_PARAMETER;
    for (i = 0; i < 4; i++)
    {
        if (!strcmp(d.topology, names[i]))
        {
            *topologyId = 1u << i;
            return 0;
        }
    }
    return ERROR_GEN_FAILURE;
}

/* One id a name, from 0xC000 on, as Windows gives them. */
int RegisterWindowMessage(const char *name)
{
    static char names[64][256];
    static int count;
    int i;
    for (i = 0; i < count; i++)
    {
        if (!strcasecmp(names[i], name))
            return 0xC000 + i;
    }
    if (count == 64)
        return 0;
    snprintf(names[count], sizeof names[count], "%s", name);
    return 0xC000 + count++;
}
