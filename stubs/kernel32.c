/* Stand-in for Windows' kernel32: the console session of the display of display.h. Mono maps
 * kernel32 to the process's own symbols, so this is loaded with LD_PRELOAD. */
#include "display.h"

/* 0xFFFFFFFF, as Windows answers with no session attached, when the file can't be read. */
unsigned int WTSGetActiveConsoleSessionId(void)
{
    struct display d;
    return display_read(&d) ? d.session : 0xFFFFFFFFu;
}
