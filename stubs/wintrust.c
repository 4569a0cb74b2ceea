/*
 * Stand-in for wintrust.dll, the Windows catalog admin API (CryptCATAdmin*), so that Mono on Linux
 * can run CatalogFileUtil. Not the real library: the catalog database is the folder
 * $SystemRoot/System32/CatRoot/{subsystem GUID}/, AddCatalog copies the catalog file there under
 * its base name and RemoveCatalog deletes it. Strings arrive as UTF-16 with backslashes, as on
 * Windows. Built to libwintrust.so beside PreloadAddins.exe, which Mono loads for "wintrust.dll".
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct
{
    uint32_t data1;
    uint16_t data2;
    uint16_t data3;
    uint8_t data4[8];
} Guid;

typedef struct
{
    char folder[4096];
} CatAdmin;

/* UTF-16 to UTF-8, with backslashes made slashes. */
static void to_path(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in && n + 5 < size; in++)
    {
        uint32_t c = *in == '\\' ? '/' : *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80)
            out[n++] = (char)c;
        else if (c < 0x800)
        {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[n++] = (char)(0xF0 | (c >> 18));
            out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

/* Creates the folder and its parents; true when it exists afterwards. */
static int make_folders(char *path)
{
    for (char *p = path + 1; *p; p++)
    {
        if (*p != '/')
            continue;
        *p = 0;
        mkdir(path, 0755);
        *p = '/';
    }
    return mkdir(path, 0755) == 0 || errno == EEXIST;
}

int CryptCATAdminAcquireContext(void **handle, const Guid *subsystem, uint32_t flags)
{
    const char *root = getenv("SystemRoot");
    *handle = NULL;
    if (root == NULL || *root == 0 || subsystem == NULL)
        return 0;

    CatAdmin *admin = calloc(1, sizeof *admin);
    snprintf(admin->folder, sizeof admin->folder,
             "%s/System32/CatRoot/{%08X-%04X-%04X-%02X%02X-%02X%02X%02X%02X%02X%02X}", root,
             subsystem->data1, subsystem->data2, subsystem->data3, subsystem->data4[0], subsystem->data4[1],
             subsystem->data4[2], subsystem->data4[3], subsystem->data4[4], subsystem->data4[5],
             subsystem->data4[6], subsystem->data4[7]);
    if (!make_folders(admin->folder))
    {
        free(admin);
        return 0;
    }
    *handle = admin;
    return 1;
}

int CryptCATAdminReleaseContext(void *handle, uint32_t flags)
{
    free(handle);
    return handle != NULL;
}

/* Returns the catalog's stored path as its info handle, or NULL when the file cannot be copied. */
void *CryptCATAdminAddCatalog(void *handle, const uint16_t *file, const uint16_t *base, uint32_t flags)
{
    char source[4096], name[1024], target[8192], buffer[65536];
    if (handle == NULL || file == NULL || base == NULL)
        return NULL;
    to_path(file, source, sizeof source);
    to_path(base, name, sizeof name);
    snprintf(target, sizeof target, "%s/%s", ((CatAdmin *)handle)->folder, name);

    FILE *in = fopen(source, "rb");
    if (in == NULL)
        return NULL;
    FILE *out = fopen(target, "wb");
    size_t read = 0;
    int ok = out != NULL;
    while (ok && (read = fread(buffer, 1, sizeof buffer, in)) > 0)
        ok = fwrite(buffer, 1, read, out) == read;
    ok = !ferror(in) && ok;
    fclose(in);
    if (out != NULL && fclose(out) != 0)
        ok = 0;
    if (!ok)
    {
        unlink(target);
        return NULL;
    }
    return strdup(target);
}

int CryptCATAdminReleaseCatalogContext(void *handle, void *info, uint32_t flags)
{
    free(info);
    return handle != NULL && info != NULL;
}

int CryptCATAdminRemoveCatalog(void *handle, const uint16_t *file, uint32_t flags)
{
    char name[1024], target[8192];
    if (handle == NULL || file == NULL)
        return 0;
    to_path(file, name, sizeof name);
    snprintf(target, sizeof target, "%s/%s", ((CatAdmin *)handle)->folder, name);
    return unlink(target) == 0;
}
