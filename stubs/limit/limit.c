/*
 * Stand-in for FrameLabLimit.exe, FrameLab's frame-limit helper, which sets a game's frame limit
 * through the graphics driver (a device these machines lack). Written from the callers
 * (DriverLimitHost in FrameLab.UI/DriverLimitHost.cs, App's --check-engine and the Setup):
 * the "driver" here is a file of its own, driver.txt beside the helper, with one "fps exe" line
 * for each limited game. What the helper changes it saves first in driver_restore.txt in the
 * settings folder, and gives back and deletes that file on release or on a restore run, as the
 * real helper does. Status lines are UTF-8: "ok <text>" or "fail <text>".
 *
 *   FrameLabLimit                          what it found; exits 0
 *   FrameLabLimit <folder> --restore       gives back what a restore file in <folder> holds
 *   FrameLabLimit <folder> <exe> <fps>     sets the limit, answers one line and holds the limit
 *                                          until its standard input closes, then gives it back
 *
 * Tests: gcc -o FrameLabLimit.exe limit.c   Windows: cl /utf-8 limit.c /Fe:FrameLabLimit.exe
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { MAX_GAMES = 256, NAME = 260, PATH = 1024 };

static struct { int fps; char exe[NAME]; } games[MAX_GAMES];
static int count;
static char driver[PATH];

/* Reads "fps exe" lines of a file into games; returns how many were read. */
static int read_lines(const char *path)
{
    char line[NAME + 32];
    FILE *f = fopen(path, "r");
    count = 0;
    if (!f)
        return 0;
    while (count < MAX_GAMES && fgets(line, sizeof line, f))
        if (sscanf(line, "%d %259[^\r\n]", &games[count].fps, games[count].exe) == 2)
            count++;
    fclose(f);
    return count;
}

static int driver_limit(const char *exe)
{
    for (int i = 0; i < count; i++)
        if (strcmp(games[i].exe, exe) == 0)
            return games[i].fps;
    return 0;
}

/* Sets one game's limit in the driver file (0 removes it); 0 on failure. */
static int set_driver_limit(const char *exe, int fps)
{
    read_lines(driver);
    FILE *f = fopen(driver, "w");
    if (!f)
        return 0;
    for (int i = 0; i < count; i++)
        if (strcmp(games[i].exe, exe) != 0)
            fprintf(f, "%d %s\n", games[i].fps, games[i].exe);
    if (fps > 0)
        fprintf(f, "%d %s\n", fps, exe);
    return fclose(f) == 0;
}

/* Gives back what a restore file holds and deletes it; the text goes to message. */
static int restore(const char *file, char *message, size_t size)
{
    int saved = read_lines(file), ok = 1, used = 0;
    struct { int fps; char exe[NAME]; } back[MAX_GAMES];
    memcpy(back, games, sizeof back);
    for (int i = 0; i < saved; i++)
    {
        ok &= set_driver_limit(back[i].exe, back[i].fps);
        if (back[i].fps > 0)
            used += snprintf(message + used, size - used, "%s %s — %d к/с", i ? "," : "", back[i].exe, back[i].fps);
        else
            used += snprintf(message + used, size - used, "%s %s — без ограничения", i ? "," : "", back[i].exe);
        if ((size_t)used >= size)
            used = (int)size - 1;
    }
    if (ok)
        remove(file);
    return saved;
}

int main(int argc, char **argv)
{
    const char *slash = strrchr(argv[0], '/'), *back = strrchr(argv[0], '\\');
    if (back > slash)
        slash = back;
    snprintf(driver, sizeof driver, "%.*sdriver.txt", slash ? (int)(slash - argv[0] + 1) : 0, argv[0]);

    if (argc < 2)
    {
        printf("Помощник ограничения (заглушка): драйвер — файл %s, ограничено игр: %d\n", driver, read_lines(driver));
        return 0;
    }

    char file[PATH], nvidia[PATH], message[2048] = "";
    snprintf(file, sizeof file, "%s/driver_restore.txt", argv[1]);
    snprintf(nvidia, sizeof nvidia, "%s/nvidia_restore.txt", argv[1]);
    if (argc == 3 && strcmp(argv[2], "--restore") == 0)
    {
        int given = restore(file, message, sizeof message);
        given += restore(nvidia, message + strlen(message), sizeof message - strlen(message));
        printf(given ? "ok Возвращено после сбоя:%s\n" : "ok Возвращать нечего%s\n", message);
        return 0;
    }

    int fps = argc == 4 ? atoi(argv[3]) : 0;
    if (fps <= 0)
    {
        printf("fail Помощник ограничения: нужны папка настроек, exe игры и лимит\n");
        return 2;
    }
    const char *exe = argv[2];
    restore(file, message, sizeof message);   /* left over by a crash: the first old value wins */
    read_lines(driver);
    int old = driver_limit(exe);
    FILE *saved = fopen(file, "w");
    if (!saved || fprintf(saved, "%d %s\n", old, exe) < 0 || fclose(saved) != 0)
    {
        printf("fail Не удалось сохранить %s: ограничение не задано\n", file);
        return 1;
    }
    if (!set_driver_limit(exe, fps))
    {
        remove(file);
        printf("fail Драйвер не принял ограничение %d к/с для %s\n", fps, exe);
        return 1;
    }
    printf("ok Ограничение %d к/с для %s задано\n", fps, exe);
    fflush(stdout);

    char line[256];
    while (fgets(line, sizeof line, stdin))
        ;   /* the limit is held until FrameLab closes the helper's standard input */
    message[0] = '\0';
    restore(file, message, sizeof message);
    printf("ok Возвращено:%s\n", message);
    return 0;
}
