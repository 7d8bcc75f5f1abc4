/* Stand-in for Windows' user32.dll, with only the functions that the bridge calls. The desktop it
   stands in for: the handle of the window in front is a number kept in the file that the
   environment variable USER32_FOREGROUND names; no variable or no file means no window in front. */
#include <stdio.h>
#include <stdlib.h>

void *GetForegroundWindow(void)
{
    const char *path = getenv("USER32_FOREGROUND");
    FILE *file = path ? fopen(path, "r") : NULL;
    long long handle = 0;
    if (file) {
        if (fscanf(file, "%lld", &handle) != 1)
            handle = 0;
        fclose(file);
    }
    return (void *)(size_t)handle;
}

int SetForegroundWindow(void *hWnd)
{
    const char *path = getenv("USER32_FOREGROUND");
    FILE *file = path ? fopen(path, "w") : NULL;
    if (!file)
        return 0;
    fprintf(file, "%lld\n", (long long)(size_t)hWnd);
    return fclose(file) == 0;
}

int ShowWindow(void *hWnd, int nCmdShow)
{
    return 1;
}
