/* Stand-in for the graphics driver's CUIWrapper.dll: reads and switches the display of
 * display.h. Initialize fails when the display can't be read. */
#include "display.h"

/* IGFX_SYSTEM_CONFIG_DATA as LogonDisplayControl lays it out. */
typedef struct
{
    unsigned int dwHzRes, dwVtRes, dwOrientation;
} IGFX_SYSTEM_CONFIG_DATA;

/* CUIWrapperCode's T100_ORIENTATON_* codes for orientations 0 to 3. */
static const unsigned int orientation_codes[4] = { 259, 256, 257, 258 };
static int handle;

void *Initialize(void)
{
    struct display d;
    return display_read(&d) ? &handle : NULL;
}

int Close(void *h)
{
    return h == &handle;
}

/* An orientation outside 0 to 3 is passed on as it is. */
int GetSystemDisplayConfigByHandle(void *h, IGFX_SYSTEM_CONFIG_DATA *data)
{
    struct display d;
    if (h != &handle || !display_read(&d))
        return 0;
    data->dwHzRes = (unsigned int)d.width;
    data->dwVtRes = (unsigned int)d.height;
    data->dwOrientation = d.orientation >= 0 && d.orientation < 4 ? orientation_codes[d.orientation] : (unsigned int)d.orientation;
    return 1;
}

int SetCloneByHandle(void *h, int width, int height, int primaryOrientation, int secondaryOrientation)
{
    struct display d;
    if (h != &handle || !display_read(&d))
        return 0;
    snprintf(d.topology, sizeof d.topology, "clone");
    snprintf(d.clone, sizeof d.clone, "%d,%d,%d,%d", width, height, primaryOrientation, secondaryOrientation);
    return display_write(&d);
}
