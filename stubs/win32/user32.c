/* Stand-in for user32.dll's GetLastInputInfo, which IdleCheckSubscriber calls, for Linux builds
 * only. Linux keeps no per-session "last input" time, so this takes the one `w` uses: the latest
 * access time of the terminals and input devices (a read of a key or a mouse move touches it).
 * dwTime is in GetTickCount milliseconds (the monotonic clock, as .NET's Environment.TickCount on
 * Linux). No terminal or device readable: FALSE, as when the call fails on Windows.
 * Built by the app project into its output folder as user32.dll. */
#include <glob.h>
#include <stdint.h>
#include <sys/stat.h>
#include <time.h>

typedef struct { uint32_t cbSize; uint32_t dwTime; } LASTINPUTINFO;

static double latest_access(const char *pattern, double latest)
{
    glob_t g;
    struct stat st;
    if (glob(pattern, 0, NULL, &g) != 0) return latest;
    for (size_t i = 0; i < g.gl_pathc; i++) {
        if (stat(g.gl_pathv[i], &st) != 0) continue;
        double t = st.st_atim.tv_sec + st.st_atim.tv_nsec / 1e9;
        if (t > latest) latest = t;
    }
    globfree(&g);
    return latest;
}

int GetLastInputInfo(LASTINPUTINFO *plii)
{
    if (plii == NULL || plii->cbSize != sizeof(LASTINPUTINFO)) return 0;
    double latest = latest_access("/dev/pts/[0-9]*", 0);
    latest = latest_access("/dev/tty[0-9]*", latest);
    latest = latest_access("/dev/input/event*", latest);
    if (latest == 0) return 0;

    struct timespec real, mono;
    clock_gettime(CLOCK_REALTIME, &real);
    clock_gettime(CLOCK_MONOTONIC, &mono);
    double ago = real.tv_sec + real.tv_nsec / 1e9 - latest;
    if (ago < 0) ago = 0;
    uint64_t now_ms = (uint64_t)mono.tv_sec * 1000 + mono.tv_nsec / 1000000;
    plii->dwTime = (uint32_t)(now_ms - (uint64_t)(ago * 1000));
    return 1;
}
