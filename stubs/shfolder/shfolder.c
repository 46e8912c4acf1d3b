/* 替身：Windows 的 shfolder.dll 中的 SHGetFolderPath。
   在 $HOME 下给出公共桌面(25)、程序菜单(23)、启动(24)文件夹，以 UTF-8 写入 path，并创建该文件夹。 */
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

int SHGetFolderPath(void *hwndOwner, int nFolder, void *hToken, int dwFlags, char *path)
{
    const char *name = nFolder == 25 ? "Desktop" : nFolder == 23 ? "Programs" : nFolder == 24 ? "Startup" : NULL;
    if (name == NULL)
        return -1;
    snprintf(path, 260, "%s/%s", getenv("HOME"), name);
    mkdir(path, 0755);
    return 0;
}
