/*
 * Stand-in for the Windows entry points of user32.dll and kernel32.dll that the trend editor
 * calls and Mono lacks. Mono maps the two DLL names to this library (dllmap in the program's
 * App.config). There is no Windows window system here: window messages are registered as Windows
 * does it, one id per name, but SendMessage and PostMessage deliver nothing.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* The system locale of this stand-in machine: English (United States). */
int GetSystemDefaultLCID(void)
{
    return 0x0409;
}

int MessageBeep(unsigned int type)
{
    (void)type;
    fputc('\a', stderr);
    return 1;
}

/* Registered message ids start at 0xC000, as on Windows; names are compared without case. */
#define MAX_MESSAGES 256
static char *names[MAX_MESSAGES];
static unsigned int count;

unsigned int RegisterWindowMessage(const char *name)
{
    unsigned int i;
    if (name == NULL || *name == '\0')
        return 0;
    for (i = 0; i < count; i++)
        if (strcasecmp(names[i], name) == 0)
            return 0xC000 + i;
    if (count == MAX_MESSAGES)
        return 0;
    names[count] = strdup(name);
    return 0xC000 + count++;
}

int SendMessage(int hWnd, unsigned int msg, int wParam, int lParam)
{
    (void)hWnd; (void)msg; (void)wParam; (void)lParam;
    return 0;
}

int PostMessage(int hWnd, int msg, int wParam, int lParam)
{
    (void)hWnd; (void)msg; (void)wParam; (void)lParam;
    return 0;
}
