/* Stand-in for the Win32 functions WinRansomProtect calls through P/Invoke (gdi32, kernel32, shell32, user32, ntdll), for Mono on Linux. */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct
{
    uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

/* libgdiplus, the GDI+ that Mono's System.Drawing uses: Region.FromHrgn takes its GpRegion*. */
int GdipCreatePath(int fillMode, void **path);
int GdipAddPathArcI(void *path, int x, int y, int width, int height, float startAngle, float sweepAngle);
int GdipClosePathFigure(void *path);
int GdipCreateRegionPath(void *path, void **region);
int GdipDeletePath(void *path);

/* Writes one formatted text to <state folder>/<name> (fopen mode), creating the folder when missing. */
static int record(const char *name, const char *mode, const char *format, ...)
{
    char path[4096];
    const char *dir = getenv("WRP_STUB_STATE");
    if (dir && *dir)
        snprintf(path, sizeof path, "%s/", dir);
    else
        snprintf(path, sizeof path, "%s/.wrp-stubs/", getenv("HOME") ? getenv("HOME") : ".");
    for (char *p = path + 1; *p; p++)
    {
        if (*p == '/')
        {
            *p = 0;
            mkdir(path, 0755);
            *p = '/';
        }
    }
    strncat(path, name, sizeof path - strlen(path) - 1);
    FILE *f = fopen(path, mode);
    if (!f)
        return 0;
    va_list args;
    va_start(args, format);
    vfprintf(f, format, args);
    va_end(args);
    return fclose(f) == 0;
}

/* gdi32: rectangle (x1,y1)-(x2,y2) with corners rounded by a cx-by-cy ellipse; NULL on failure. */
void *CreateRoundRectRgn(int x1, int y1, int x2, int y2, int cx, int cy)
{
    void *path = NULL, *region = NULL;
    if (GdipCreatePath(0, &path) != 0)
        return NULL;
    GdipAddPathArcI(path, x1, y1, cx, cy, 180, 90);
    GdipAddPathArcI(path, x2 - cx, y1, cx, cy, 270, 90);
    GdipAddPathArcI(path, x2 - cx, y2 - cy, cx, cy, 0, 90);
    GdipAddPathArcI(path, x1, y2 - cy, cx, cy, 90, 90);
    GdipClosePathFigure(path);
    if (GdipCreateRegionPath(path, &region) != 0)
        region = NULL;
    GdipDeletePath(path);
    return region;
}

/* kernel32: appends the requested local time to localtime.log; never sets the clock. */
int SetLocalTime(const SYSTEMTIME *t)
{
    return record("localtime.log", "a", "%04u-%02u-%02u %02u:%02u:%02u.%03u\n",
        t->wYear, t->wMonth, t->wDay, t->wHour, t->wMinute, t->wSecond, t->wMilliseconds);
}

/* kernel32: the pseudo-handle of the current process. */
void *GetCurrentProcess(void)
{
    return (void *)-1;
}

/* ntdll: only ProcessBreakOnTermination (29) of the current process; writes the flag to critical-<pid>. */
int NtSetInformationProcess(void *process, int infoClass, const int *value, int length)
{
    char name[32];
    if (process != (void *)-1 || infoClass != 29 || length != 4)
        return (int)0xC000000D; /* STATUS_INVALID_PARAMETER */
    snprintf(name, sizeof name, "critical-%d", (int)getpid());
    return record(name, "w", "%d\n", *value) ? 0 : (int)0xC0000022; /* STATUS_ACCESS_DENIED */
}

/* shell32: appends the event and flags to shchangenotify.log. */
void SHChangeNotify(unsigned eventId, unsigned flags, void *item1, void *item2)
{
    record("shchangenotify.log", "a", "0x%08X 0x%04X\n", eventId, flags);
}

/* user32: no window of any class exists here. */
void *FindWindow(const char *className, const char *windowName)
{
    return NULL;
}

/* user32: no window handles exist here, so no message is handled. */
intptr_t SendMessage(void *window, unsigned message, intptr_t wParam, intptr_t lParam)
{
    return 0;
}
