/* Stand-in for shell32.dll's SHGetSpecialFolderPath, which Mono lacks: the common Start-menu
   programs folder is $HOME/Start Menu/Programs and the desktop $HOME/Desktop. */
#include <stdio.h>
#include <stdlib.h>

#define CSIDL_DESKTOP 0x0000
#define CSIDL_COMMON_PROGRAMS 0x0017
#define MAX_PATH 260

int SHGetSpecialFolderPath(void *hwndOwner, char *path, int folder, int create)
{
    const char *home = getenv("HOME");
    const char *sub = folder == CSIDL_COMMON_PROGRAMS ? "Start Menu/Programs" : folder == CSIDL_DESKTOP ? "Desktop" : NULL;
    path[0] = 0;
    if (home == NULL || sub == NULL)
        return 0;
    snprintf(path, MAX_PATH, "%s/%s", home, sub);
    return 1;
}
