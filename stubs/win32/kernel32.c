/*
 * Stand-in for kernel32.dll: the entry points AlroZo declares (file enumeration for the disk
 * scan, delete-at-restart). Windows paths become paths of this machine: the \\?\ prefix is
 * dropped, \ turns into /, and a drive letter X: maps to the folder in $ALROZO_DRIVE_X.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <fnmatch.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { uint32_t lo, hi; } FILETIME;

/* Laid out as DiskScanner's WIN32_FIND_DATAW (CharSet.Unicode: UTF-16). */
typedef struct {
    uint32_t attrs;
    FILETIME created, accessed, written;
    uint32_t sizeHigh, sizeLow, reserved0, reserved1;
    uint16_t name[260];
    uint16_t altName[14];
} FINDDATA;

typedef struct { DIR *dir; char *path; char *pattern; } FINDHANDLE;

#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define ATTR_READONLY 0x1
#define ATTR_DIRECTORY 0x10
#define ATTR_ARCHIVE 0x20
#define ATTR_REPARSE 0x400
#define MOVEFILE_DELAY_UNTIL_REBOOT 0x4

/* UTF-16 -> UTF-8, malloc'd. */
static char *utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return s;
}

/* UTF-8 -> UTF-16 into a fixed buffer, cut to fit. */
static void utf16(const char *s, uint16_t *w, size_t cap)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t o = 0;
    while (*p && o + 1 < cap) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 7) << 18 | (p[0] & 0x3F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0) { c = (c & 0xF) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6 | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) {
            if (o + 2 >= cap) break;
            c -= 0x10000;
            w[o++] = 0xD800 | c >> 10;
            w[o++] = 0xDC00 | (c & 0x3FF);
        } else w[o++] = c;
    }
    w[o] = 0;
}

/* A Windows path as a path of this machine, malloc'd; NULL when its drive is not mapped. */
static char *local_path(const uint16_t *wpath)
{
    char *s = utf8(wpath), *p = s;
    if (!strncmp(p, "\\\\?\\", 4)) p += 4;
    for (char *c = p; *c; c++) if (*c == '\\') *c = '/';
    char *r;
    if (((p[0] | 0x20) >= 'a' && (p[0] | 0x20) <= 'z') && p[1] == ':') {
        char var[] = "ALROZO_DRIVE_X";
        var[13] = p[0] & ~0x20;
        const char *root = getenv(var);
        if (!root) { free(s); return NULL; }
        const char *rest = p + 2;
        while (*rest == '/') rest++;
        r = malloc(strlen(root) + strlen(rest) + 2);
        sprintf(r, "%s/%s", root, rest);
    } else r = strdup(p);
    free(s);
    return r;
}

static FILETIME filetime(struct timespec t)
{
    uint64_t v = ((uint64_t)t.tv_sec + 11644473600ULL) * 10000000ULL + t.tv_nsec / 100;
    FILETIME f = { (uint32_t)v, (uint32_t)(v >> 32) };
    return f;
}

/* Reads entries until one matches the pattern; fills data. Returns 0 at the end. */
static int next_entry(FINDHANDLE *h, FINDDATA *data)
{
    struct dirent *e;
    while ((e = readdir(h->dir))) {
        if (fnmatch(h->pattern, e->d_name, FNM_CASEFOLD) != 0 && strcmp(h->pattern, "*.*") != 0) continue;
        char *full = malloc(strlen(h->path) + strlen(e->d_name) + 2);
        sprintf(full, "%s/%s", h->path, e->d_name);
        struct stat st, target;
        int ok = lstat(full, &st) == 0;
        memset(data, 0, sizeof *data);
        if (ok) {
            if (S_ISLNK(st.st_mode))
                data->attrs = ATTR_REPARSE | (stat(full, &target) == 0 && S_ISDIR(target.st_mode) ? ATTR_DIRECTORY : ATTR_ARCHIVE);
            else if (S_ISDIR(st.st_mode)) data->attrs = ATTR_DIRECTORY;
            else {
                data->attrs = ATTR_ARCHIVE;
                data->sizeHigh = (uint32_t)((uint64_t)st.st_size >> 32);
                data->sizeLow = (uint32_t)st.st_size;
            }
            if (!(st.st_mode & S_IWUSR)) data->attrs |= ATTR_READONLY;
            data->created = filetime(st.st_ctim);
            data->accessed = filetime(st.st_atim);
            data->written = filetime(st.st_mtim);
        } else data->attrs = ATTR_ARCHIVE;
        free(full);
        utf16(e->d_name, data->name, 260);
        return 1;
    }
    return 0;
}

void *FindFirstFileExW(const uint16_t *fileName, int infoLevel, FINDDATA *data, int searchOp, void *filter, int flags)
{
    (void)infoLevel; (void)searchOp; (void)filter; (void)flags;
    char *path = local_path(fileName);
    if (!path) return INVALID_HANDLE;
    /* The last part is the name pattern ("*"), the rest the folder. */
    char *slash = strrchr(path, '/');
    FINDHANDLE *h = calloc(1, sizeof *h);
    h->pattern = strdup(slash ? slash + 1 : path);
    if (slash) slash[slash == path ? 1 : 0] = 0; else strcpy(path, ".");
    h->path = path;
    h->dir = opendir(path);
    if (h->dir && next_entry(h, data)) return h;
    if (h->dir) closedir(h->dir);
    free(h->path); free(h->pattern); free(h);
    return INVALID_HANDLE;
}

int FindNextFileW(FINDHANDLE *h, FINDDATA *data)
{
    return h && h != INVALID_HANDLE && next_entry(h, data);
}

int FindClose(FINDHANDLE *h)
{
    if (!h || h == INVALID_HANDLE) return 0;
    closedir(h->dir);
    free(h->path); free(h->pattern); free(h);
    return 1;
}

/* Delete-at-restart (MOVEFILE_DELAY_UNTIL_REBOOT with no new name, the only use the code makes of it) is
 * recorded in a list ($ALROZO_PENDING_DELETES or ~/pending-deletes.txt). */
int MoveFileExW(const uint16_t *existing, const uint16_t *newName, uint32_t flags)
{
    if (newName || !(flags & MOVEFILE_DELAY_UNTIL_REBOOT)) return 0;
    char *from = local_path(existing);
    if (!from) return 0;
    const char *list = getenv("ALROZO_PENDING_DELETES");
    char buf[4096];
    if (!list) { snprintf(buf, sizeof buf, "%s/pending-deletes.txt", getenv("HOME") ? getenv("HOME") : "."); list = buf; }
    FILE *f = fopen(list, "a");
    int ok = 0;
    if (f) { fprintf(f, "%s\n", from); ok = fclose(f) == 0; }
    free(from);
    return ok;
}
