/* Stand-in for the display device, shared by the user32, kernel32 and CUIWrapper stand-ins.
 * Its state is the text file named by the environment variable STUB_DISPLAY, one key=value a
 * line: slate (1 slate, 0 laptop), topology (internal, clone, extend, external), orientation
 * (0 to 3), width, height, session, and clone, which SetCloneByHandle writes. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

struct display
{
    int slate, orientation, width, height;
    unsigned int session;
    char topology[32];
    char clone[64];
};

/* Returns 0 when the file can't be read. */
static inline int display_read(struct display *d)
{
    const char *path = getenv("STUB_DISPLAY");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[128];
    memset(d, 0, sizeof *d);
    if (!f)
        return 0;
    while (fgets(line, sizeof line, f))
    {
        char *value = strchr(line, '=');
        if (!value)
            continue;
        *value++ = 0;
        value[strcspn(value, "\r\n")] = 0;
        if (!strcmp(line, "slate")) d->slate = atoi(value);
        else if (!strcmp(line, "orientation")) d->orientation = atoi(value);
        else if (!strcmp(line, "width")) d->width = atoi(value);
        else if (!strcmp(line, "height")) d->height = atoi(value);
        else if (!strcmp(line, "session")) d->session = (unsigned int)strtoul(value, NULL, 10);
        else if (!strcmp(line, "topology")) snprintf(d->topology, sizeof d->topology, "%s", value);
        else if (!strcmp(line, "clone")) snprintf(d->clone, sizeof d->clone, "%s", value);
    }
    fclose(f);
    return 1;
}

static inline int display_write(const struct display *d)
{
    FILE *f = fopen(getenv("STUB_DISPLAY"), "w");
    if (!f)
        return 0;
    fprintf(f, "slate=%d\ntopology=%s\norientation=%d\nwidth=%d\nheight=%d\nsession=%u\n",
            d->slate, d->topology, d->orientation, d->width, d->height, d->session);
    if (d->clone[0])
        fprintf(f, "clone=%s\n", d->clone);
    return fclose(f) == 0;
}
