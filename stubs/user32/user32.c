/* Stand-in for Windows' user32.dll: the two calls FunTargetManager imports to hide and show the taskbar.
   There is no taskbar here, so FindWindow finds none; ShowWindow prints what it is asked for. */
#include <stdio.h>

void *FindWindow(const char *className, const char *windowName)
{
    (void)className;
    (void)windowName;
    return NULL;
}

int ShowWindow(void *window, int command)
{
    printf("user32: ShowWindow(%p, %s)\n", window, command == 0 ? "SW_HIDE" : "SW_SHOW");
    fflush(stdout);
    return 1;
}
