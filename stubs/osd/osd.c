/*
 * Stand-in for FrameLabOsd.dll, FrameLab's own on-screen counter (a renderer that draws over the
 * game and reads its frame times). Written from the callers (OsdOverlay in
 * FrameLab.UI/OsdOverlay.cs): it draws nothing and measures nothing. It keeps the text,
 * corner, visibility and game it is given, reports no frame readings (-1 for the game, 0 for the
 * output), and its preview writes the scene unchanged to the output file. Strings are UTF-8,
 * exports cdecl, booleans one byte.
 *
 * Tests: gcc -shared -fPIC -o FrameLabOsd.dll osd.c   Windows: cl /LD osd.c /Fe:FrameLabOsd.dll
 */
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#define CALL __cdecl
#else
#define EXPORT __attribute__((visibility("default")))
#define CALL
#endif

static bool started, visible;
static char text[1024], corner[32];
static uint32_t game;

static void keep(char *to, size_t size, const char *from)
{
    snprintf(to, size, "%s", from ? from : "");
}

EXPORT bool CALL OsdStart(void)
{
    started = true;
    return true;
}

EXPORT void CALL OsdStop(void)
{
    started = visible = false;
}

EXPORT void CALL OsdSetVisible(bool show)
{
    visible = show;
}

EXPORT void CALL OsdSetText(const char *value)
{
    keep(text, sizeof text, value);
}

EXPORT void CALL OsdSetCorner(const char *value)
{
    keep(corner, sizeof corner, value);
}

EXPORT void CALL OsdSetGame(uint32_t pid)
{
    game = pid;
}

EXPORT double CALL OsdGameFps(uint32_t pid)
{
    (void)pid;
    return -1;
}

EXPORT double CALL OsdGameLow(uint32_t pid)
{
    (void)pid;
    return -1;
}

EXPORT double CALL OsdOutputFps(void)
{
    return 0;
}

/* Writes the scene to the output unchanged: true when it was read and written whole. */
EXPORT bool CALL OsdPreview(const char *scene, const char *output, const char *where, bool compact)
{
    (void)where;
    (void)compact;
    FILE *in = fopen(scene, "rb");
    if (!in)
        return false;
    FILE *out = fopen(output, "wb");
    bool ok = out != NULL;
    char buffer[65536];
    size_t n;
    while (ok && (n = fread(buffer, 1, sizeof buffer, in)) > 0)
        ok = fwrite(buffer, 1, n, out) == n;
    ok = ok && !ferror(in);
    fclose(in);
    if (out && fclose(out) != 0)
        ok = false;
    return ok;
}
