/*
 * Stand-in for WinSparkle's native library (WinSparkle.dll / WinSparkle64.dll), which cannot load
 * on this system. It is not an updater: it exports only the four functions that WinSparkle.cs
 * calls, and each prints to stderr what it was asked. It makes no network call.
 * Built as libWinSparkle64.so and libWinSparkle.so beside the program.
 */
#include <stdio.h>

static char appcast_url[1024] = "";

void win_sparkle_set_appcast_url(const char *url)
{
    snprintf(appcast_url, sizeof(appcast_url), "%s", url ? url : "");
    fprintf(stderr, "winsparkle: appcast url set to %s\n", appcast_url);
}

void win_sparkle_init(void)
{
    fprintf(stderr, "winsparkle: init with appcast %s\n", appcast_url);
}

void win_sparkle_check_update_with_ui(void)
{
    fprintf(stderr, "winsparkle: check for updates with UI at %s\n", appcast_url);
}

void win_sparkle_cleanup(void)
{
    fprintf(stderr, "winsparkle: cleanup\n");
}
