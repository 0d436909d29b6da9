/*
 * Stand-in for the Windows API functions that evdaRio's NativeMethods calls in kernel32.dll and
 * msi.dll, doing the work on Linux (mono sends both DLLs here through the dllmap that install.sh
 * writes):
 *  - GetPrivateProfileStringW reads INI files as Windows does;
 *  - CreateFileW, ReadFile, WriteFile, CloseHandle, DeleteFileW, GetFileAttributesW,
 *    SetFileInformationByHandle and RtlZeroMemory, as far as WAltDataStreamManager uses them: an
 *    alternate data stream "file:stream" is, on Linux, the file of that name beside the file;
 *  - MsiEnumProductsExW, MsiGetProductInfoW and MsiEnumRelatedProductsW over the register of
 *    installed Windows Installer products that the msiexec stand-in keeps in MSI_REGISTER: one INI
 *    file per product, section [Product], keys ProductCode, UpgradeCode, InstalledProductName,
 *    VersionString, Publisher and InstallLocation.
 * Strings are UTF-16 (WCHAR); paths may use '\' for '/'.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

#define MSI_REGISTER "/var/lib/msi-standin"

typedef uint16_t WCHAR;
typedef uint32_t DWORD;
typedef int BOOL;
typedef void *HANDLE;

#define ERROR_SUCCESS 0u
#define ERROR_MORE_DATA 234u
#define ERROR_NO_MORE_ITEMS 259u
#define ERROR_UNKNOWN_PRODUCT 1605u
#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)

/* ---- UTF-16 <-> UTF-8 ---- */

static char *utf8(const WCHAR *w)
{
    if (!w)
        return NULL;
    size_t n = 0;
    while (w[n])
        n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return s;
}

/* Converts s to UTF-16 into out (room for cap units, no NUL added); returns the units s needs. */
static size_t utf16(const char *s, WCHAR *out, size_t cap)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80)
            c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (n < cap) out[n] = 0xD800 + ((c - 0x10000) >> 10);
            n++;
            c = 0xDC00 + ((c - 0x10000) & 0x3FF);
        }
        if (n < cap) out[n] = c;
        n++;
    }
    return n;
}

static char *path_of(const WCHAR *w)
{
    char *p = utf8(w);
    for (char *c = p; c && *c; c++)
        if (*c == '\\') *c = '/';
    return p;
}

/* ---- INI files ---- */

static char *read_text(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    rewind(f);
    char *s = malloc(n + 1);
    n = fread(s, 1, n, f);
    s[n] = 0;
    fclose(f);
    if (n >= 3 && !memcmp(s, "\xEF\xBB\xBF", 3))
        memmove(s, s + 3, n - 2);
    return s;
}

static char *trim(char *s)
{
    while (*s == ' ' || *s == '\t') s++;
    char *e = s + strlen(s);
    while (e > s && (e[-1] == ' ' || e[-1] == '\t' || e[-1] == '\r')) *--e = 0;
    return s;
}

/*
 * Collects into items (at most max) the section names (section NULL), the key names of a section
 * (key NULL) or the first value of section/key; names compare case-insensitively and lines that
 * start with ';' are comments. Returns the count; text holds the strings and must be freed.
 */
static int ini_query(const char *path, const char *section, const char *key, char **items, int max, char **text)
{
    int n = 0, in = 0;
    *text = read_text(path);
    if (!*text)
        return 0;
    for (char *line = strtok(*text, "\n"); line && n < max; line = strtok(NULL, "\n")) {
        line = trim(line);
        if (!*line || *line == ';')
            continue;
        if (*line == '[') {
            char *end = strchr(line, ']');
            if (!end)
                continue;
            *end = 0;
            line = trim(line + 1);
            in = section && !strcasecmp(line, section);
            if (!section) {
                int seen = 0;
                for (int i = 0; i < n; i++)
                    seen |= !strcasecmp(items[i], line);
                if (!seen) items[n++] = line;
            }
            continue;
        }
        char *eq = strchr(line, '=');
        if (!in || !eq)
            continue;
        *eq = 0;
        char *name = trim(line);
        if (!key)
            items[n++] = name;
        else if (!strcasecmp(name, key)) {
            items[n++] = trim(eq + 1);
            break;
        }
    }
    return n;
}

DWORD GetPrivateProfileStringW(const WCHAR *app, const WCHAR *key, const WCHAR *def, WCHAR *ret, DWORD size, const WCHAR *file)
{
    char *path = path_of(file), *section = utf8(app), *name = utf8(key), *text, *items[1024];
    int n = ini_query(path, section, name, items, app && key ? 1 : 1024, &text);
    DWORD pos = 0;
    if (size == 0) {
    } else if (app && key) {
        char *d = def ? utf8(def) : NULL;
        const char *v = n ? items[0] : d ? d : "";
        pos = utf16(v, ret, size - 1);
        if (pos > size - 1) pos = size - 1;
        ret[pos] = 0;
        free(d);
    } else if (size < 2) {
        ret[0] = 0;
    } else {
        /* each name NUL-terminated, then a second NUL; what does not fit is cut, ending in two NULs */
        for (int i = 0; i < n; i++) {
            size_t len = utf16(items[i], ret + pos, size - 2 - pos);
            if (pos + len + 1 > size - 1) {
                pos = size - 2;
                ret[pos + 1] = 0;
                break;
            }
            pos += len;
            ret[pos++] = 0;
        }
        ret[pos] = 0;
    }
    free(path); free(section); free(name); free(text);
    return pos;
}

/* ---- files, as WAltDataStreamManager uses them ---- */

#define FD(h) ((int)(intptr_t)(h) - 1)

HANDLE CreateFileW(const WCHAR *name, DWORD access, DWORD share, void *security, DWORD disposition, DWORD flags, HANDLE tmpl)
{
    static const int creation[] = { 0, O_CREAT | O_EXCL, O_CREAT | O_TRUNC, 0, O_CREAT, O_TRUNC };
    int mode = (access & 0x80000000u) && (access & 0x40000000u) ? O_RDWR : (access & 0x40000000u) ? O_WRONLY : O_RDONLY;
    char *path = path_of(name);
    int fd = open(path, mode | (disposition < 6 ? creation[disposition] : 0), 0644);
    free(path);
    return fd < 0 ? INVALID_HANDLE_VALUE : (HANDLE)(intptr_t)(fd + 1);
}

BOOL ReadFile(HANDLE h, void *buffer, DWORD count, DWORD *read_count, void *overlapped)
{
    ssize_t n = read(FD(h), buffer, count);
    *read_count = n < 0 ? 0 : (DWORD)n;
    return n >= 0;
}

BOOL WriteFile(HANDLE h, const void *buffer, DWORD count, DWORD *written, void *overlapped)
{
    ssize_t n = write(FD(h), buffer, count);
    *written = n < 0 ? 0 : (DWORD)n;
    return n == (ssize_t)count;
}

BOOL CloseHandle(HANDLE h)
{
    return h != INVALID_HANDLE_VALUE && close(FD(h)) == 0;
}

BOOL DeleteFileW(const WCHAR *name)
{
    char *path = path_of(name);
    int r = unlink(path);
    free(path);
    return r == 0;
}

DWORD GetFileAttributesW(const WCHAR *name)
{
    struct stat st;
    char *path = path_of(name);
    int r = stat(path, &st);
    free(path);
    if (r != 0)
        return 0xFFFFFFFFu;
    return S_ISDIR(st.st_mode) ? 0x10u : 0x80u;
}

typedef struct { int64_t CreationTime, LastAccessTime, LastWriteTime, ChangeTime; DWORD FileAttributes; } FILE_BASIC_INFO;

/* FileBasicInfo (class 0) only: a non-zero last access or last write time (FILETIME) is set. */
BOOL SetFileInformationByHandle(HANDLE h, int info_class, const FILE_BASIC_INFO *info, DWORD size)
{
    if (info_class != 0 || size < sizeof(FILE_BASIC_INFO))
        return 0;
    struct timespec ts[2] = { { 0, UTIME_OMIT }, { 0, UTIME_OMIT } };
    const int64_t t[2] = { info->LastAccessTime, info->LastWriteTime };
    for (int i = 0; i < 2; i++)
        if (t[i]) {
            int64_t unix100ns = t[i] - 116444736000000000LL;
            ts[i].tv_sec = unix100ns / 10000000;
            ts[i].tv_nsec = unix100ns % 10000000 * 100;
        }
    return futimens(FD(h), ts) == 0;
}

void RtlZeroMemory(void *destination, size_t length)
{
    memset(destination, 0, length);
}

/* ---- Windows Installer product register ---- */

static int register_files(struct dirent ***files)
{
    int n = scandir(MSI_REGISTER, files, NULL, alphasort);
    return n < 0 ? 0 : n;
}

/* The property of the index-th product (in file name order) whose property match has value want. */
static char *product_property(const char *match, const char *want, int index, const char *property)
{
    struct dirent **files;
    char *result = NULL;
    int n = register_files(&files);
    for (int i = 0; i < n; i++) {
        char path[4096], *text, *item;
        snprintf(path, sizeof path, "%s/%s", MSI_REGISTER, files[i]->d_name);
        int hidden = files[i]->d_name[0] == '.';
        free(files[i]);
        if (result || hidden)
            continue;
        int hit = !match || (ini_query(path, "Product", match, &item, 1, &text) && !strcasecmp(item, want));
        if (match)
            free(text);
        if (hit && index-- == 0) {
            result = strdup(ini_query(path, "Product", property, &item, 1, &text) ? item : "");
            free(text);
        }
    }
    if (n)
        free(files);
    return result;
}

static DWORD put_code(char *code, WCHAR *out)
{
    if (!code)
        return ERROR_NO_MORE_ITEMS;
    size_t n = utf16(code, out, 38);
    out[n > 38 ? 38 : n] = 0;
    free(code);
    return ERROR_SUCCESS;
}

DWORD MsiEnumProductsExW(const WCHAR *product, const WCHAR *user_sid, DWORD context, DWORD index,
                         WCHAR *product_code, int *installed_context, WCHAR *sid, DWORD *sid_length)
{
    DWORD r = put_code(product_property(NULL, NULL, index, "ProductCode"), product_code);
    if (r == ERROR_SUCCESS) {
        if (installed_context) *installed_context = 4; /* MSIINSTALLCONTEXT_MACHINE: no user sid */
        if (sid) sid[0] = 0;
        if (sid_length) *sid_length = 0;
    }
    return r;
}

DWORD MsiEnumRelatedProductsW(const WCHAR *upgrade_code, DWORD reserved, DWORD index, WCHAR *product_code)
{
    char *want = utf8(upgrade_code);
    DWORD r = put_code(product_property("UpgradeCode", want, index, "ProductCode"), product_code);
    free(want);
    return r;
}

DWORD MsiGetProductInfoW(const WCHAR *product, const WCHAR *property, WCHAR *value, DWORD *value_length)
{
    char *code = utf8(product), *name = utf8(property);
    char *v = product_property("ProductCode", code, 0, name);
    DWORD r = ERROR_UNKNOWN_PRODUCT;
    if (v) {
        DWORD len = utf16(v, NULL, 0);
        r = ERROR_SUCCESS;
        if (value && len >= *value_length)
            r = ERROR_MORE_DATA;
        else if (value)
            value[utf16(v, value, len)] = 0;
        *value_length = len;
    }
    free(code); free(name); free(v);
    return r;
}
