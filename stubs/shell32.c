/* Stand-in for shell32's SHQueryRecycleBin and SHEmptyRecycleBin, for Mono on Linux, which has no
   shell32. As on Windows, the recycle bin of a drive is the folder "$Recycle.Bin" at its root.
   Roots arrive as Festplattenwarner passes them ("/", "/mnt/x", "/mnt/x\"): a trailing backslash
   is dropped. A missing folder is an empty bin. */
#define _XOPEN_SOURCE 700
#include <dirent.h>
#include <errno.h>
#include <ftw.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>

typedef struct
{
    uint32_t cbSize;
    int64_t i64Size;
    int64_t i64NumItems;
} SHQUERYRBINFO;

#define E_FAIL ((int)0x80004005)

static int64_t total_bytes;
static int failures;

static void bin_path(const char *root, char *path, size_t size)
{
    size_t length = strlen(root);
    if (length > 0 && root[length - 1] == '\\')
        length--;
    snprintf(path, size, "%.*s%s$Recycle.Bin", (int)length, root, length > 0 && root[length - 1] == '/' ? "" : "/");
}

static int add_size(const char *path, const struct stat *info, int type, struct FTW *walk)
{
    (void)path;
    (void)walk;
    if (type == FTW_F)
        total_bytes += info->st_size;
    return 0;
}

static int remove_entry(const char *path, const struct stat *info, int type, struct FTW *walk)
{
    (void)info;
    (void)type;
    if (walk->level > 0 && remove(path) != 0)
        failures++;
    return 0;
}

int SHQueryRecycleBin(const char *root, SHQUERYRBINFO *info)
{
    char path[4096];
    DIR *dir;
    struct dirent *entry;
    bin_path(root, path, sizeof path);
    info->i64Size = 0;
    info->i64NumItems = 0;
    dir = opendir(path);
    if (dir == NULL)
        return 0;
    while ((entry = readdir(dir)) != NULL)
        if (strcmp(entry->d_name, ".") != 0 && strcmp(entry->d_name, "..") != 0)
            info->i64NumItems++;
    closedir(dir);
    total_bytes = 0;
    nftw(path, add_size, 16, FTW_PHYS);
    info->i64Size = total_bytes;
    return 0;
}

int SHEmptyRecycleBin(void *hwnd, const char *root, unsigned int flags)
{
    char path[4096];
    struct stat info;
    (void)hwnd;
    (void)flags;
    bin_path(root, path, sizeof path);
    if (stat(path, &info) != 0)
        return 0;
    failures = 0;
    if (nftw(path, remove_entry, 16, FTW_DEPTH | FTW_PHYS) != 0)
        return E_FAIL;
    return failures == 0 ? 0 : E_FAIL;
}
