/* Stand-in for Windows' shell32.dll (a host these machines lack), loaded by Mono as libshell32.so.
 * SHGetFileInfoW finds no icon (there is no icon theme to ask; callers allow none).
 * SHFileOperationW FO_DELETE with FOF_ALLOWUNDO moves each path into the freedesktop trash
 * ($XDG_DATA_HOME/Trash, else ~/.local/share/Trash: files/ plus an info/*.trashinfo to restore
 * from) and fails, with the errno of the failed move, at the first path that cannot be moved.
 * ShellExecuteExW with the verb "properties" (a Properties sheet) writes the path to stderr. */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t wchar16;

typedef struct {
    void *hwnd;
    uint32_t wFunc;
    const wchar16 *pFrom;
    const wchar16 *pTo;
    uint16_t fFlags;
    int32_t fAnyOperationsAborted;
    void *hNameMappings;
    const wchar16 *lpszProgressTitle;
} SHFILEOPSTRUCTW;

typedef struct {
    uint32_t cbSize;
    uint32_t fMask;
    void *hwnd;
    const wchar16 *lpVerb;
    const wchar16 *lpFile;
    const wchar16 *lpParameters;
    const wchar16 *lpDirectory;
    int32_t nShow;
    void *hInstApp;
    void *lpIDList;
    const wchar16 *lpClass;
    void *hkeyClass;
    uint32_t dwHotKey;
    void *hIcon;
    void *hProcess;
} SHELLEXECUTEINFOW;

#define FO_DELETE 3
#define FOF_ALLOWUNDO 0x40
#define SEE_MASK_INVOKEIDLIST 0x0C
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_NO_ASSOCIATION 1155

/* UTF-16 (one NUL-terminated name) to a malloc'd UTF-8 string; *end is set past the NUL. */
static char *utf8(const wchar16 *s, const wchar16 **end)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    if (end) *end = s + n + 1;
    return out;
}

uintptr_t SHGetFileInfoW(const wchar16 *path, uint32_t attributes, void *info, uint32_t size, uint32_t flags)
{
    (void)path; (void)attributes; (void)flags;
    if (info) memset(info, 0, size);
    return 0;
}

static void mkdirs(char *dir)
{
    for (char *p = dir + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(dir, 0700); *p = '/'; }
    mkdir(dir, 0700);
}

/* Moves one path into the trash; 0 or an errno. */
static int trash_one(const char *trash, const char *path)
{
    char full[4096], base[1024], name[1100], info[4096 + 1200], dest[4096 + 1200];
    if (path[0] == '/') snprintf(full, sizeof full, "%s", path);
    else { char cwd[2048]; if (!getcwd(cwd, sizeof cwd)) return errno; snprintf(full, sizeof full, "%s/%s", cwd, path); }
    size_t len = strlen(full);
    while (len > 1 && full[len - 1] == '/') full[--len] = 0;
    const char *slash = strrchr(full, '/');
    snprintf(base, sizeof base, "%s", slash ? slash + 1 : full);
    struct stat st;
    if (lstat(full, &st) != 0) return errno;

    /* The .trashinfo is created exclusively first: it reserves the name in files/. */
    int fd = -1;
    for (int n = 1; fd < 0 && n < 10000; n++) {
        if (n == 1) snprintf(name, sizeof name, "%s", base);
        else snprintf(name, sizeof name, "%s.%d", base, n);
        snprintf(info, sizeof info, "%s/info/%s.trashinfo", trash, name);
        snprintf(dest, sizeof dest, "%s/files/%s", trash, name);
        if (lstat(dest, &st) == 0) continue;
        fd = open(info, O_WRONLY | O_CREAT | O_EXCL, 0600);
        if (fd < 0 && errno != EEXIST) return errno;
    }
    if (fd < 0) return EEXIST;
    FILE *f = fdopen(fd, "w");
    fputs("[Trash Info]\nPath=", f);
    for (const unsigned char *p = (const unsigned char *)full; *p; p++) {
        if ((*p >= 'a' && *p <= 'z') || (*p >= 'A' && *p <= 'Z') || (*p >= '0' && *p <= '9') || strchr("/-_.~", *p)) fputc(*p, f);
        else fprintf(f, "%%%02X", *p);
    }
    char when[32];
    time_t now = time(NULL);
    strftime(when, sizeof when, "%Y-%m-%dT%H:%M:%S", localtime(&now));
    fprintf(f, "\nDeletionDate=%s\n", when);
    fclose(f);

    if (rename(full, dest) != 0) {
        int err = errno;
        unlink(info);
        return err;
    }
    return 0;
}

int SHFileOperationW(SHFILEOPSTRUCTW *op)
{
    if (op->wFunc != FO_DELETE || !(op->fFlags & FOF_ALLOWUNDO)) return EINVAL;
    char trash[4096];
    const char *xdg = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    if (xdg && *xdg) snprintf(trash, sizeof trash, "%s/Trash", xdg);
    else snprintf(trash, sizeof trash, "%s/.local/share/Trash", home ? home : "");
    char sub[4200];
    snprintf(sub, sizeof sub, "%s/files", trash); mkdirs(sub);
    snprintf(sub, sizeof sub, "%s/info", trash); mkdirs(sub);

    for (const wchar16 *p = op->pFrom; p && *p;) {
        char *path = utf8(p, &p);
        int err = trash_one(trash, path);
        free(path);
        if (err) return err;
    }
    return 0;
}

int32_t ShellExecuteExW(SHELLEXECUTEINFOW *info)
{
    char *verb = info->lpVerb ? utf8(info->lpVerb, NULL) : strdup("");
    char *file = info->lpFile ? utf8(info->lpFile, NULL) : strdup("");
    int err = 0;
    struct stat st;
    if (strcmp(verb, "properties") != 0 || !(info->fMask & SEE_MASK_INVOKEIDLIST)) err = ERROR_NO_ASSOCIATION;
    else if (lstat(file, &st) != 0) err = ERROR_FILE_NOT_FOUND;
    else fprintf(stderr, "shell32: Properties of %s\n", file);
    free(verb);
    free(file);
    errno = err;    /* Mono reads errno for SetLastError */
    return err == 0;
}
