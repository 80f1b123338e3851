/* Stand-in Susie archive plug-in ("00AM") for ustar tar files, written from the plug-in API
   so that SpiMngx has a plug-in to load here. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#pragma pack(push, 1)
typedef struct {
    char method[8];
    uint32_t position, compsize, filesize;
    int32_t timestamp;
    char path[200];
    char filename[200];
    uint32_t crc;
} fileInfo;
#pragma pack(pop)

static const char *info[] = { "00AM", "tar stand-in plug-in for SpiMngx", "*.tar", "Tar archive" };

int GetPluginInfo(int no, char *buf, int len)
{
    if (no < 0 || no >= 4 || len <= 0) return 0;
    int n = snprintf(buf, len, "%s", info[no]);
    return n < len ? n : len - 1;
}

int IsSupported(char *name, void *dw)
{
    (void)name;
    return memcmp((char *)dw + 257, "ustar", 5) == 0;
}

static long octal(const unsigned char *s, int n)
{
    long value = 0;
    int i = 0;
    while (i < n && s[i] == ' ') i++;
    for (; i < n && s[i] >= '0' && s[i] <= '7'; i++) value = value * 8 + (s[i] - '0');
    return value;
}

/* The regular files of the archive at offset, in an array ending in an empty entry; a Susie code. */
static int list(const char *name, long offset, fileInfo **out)
{
    FILE *f = fopen(name, "rb");
    if (!f) return 6;
    unsigned char h[512];
    int count = 0;
    fileInfo *files = calloc(1, sizeof *files);
    for (long pos = offset; fseek(f, pos, SEEK_SET) == 0 && fread(h, 1, 512, f) == 512 && h[0];) {
        if (memcmp(h + 257, "ustar", 5) != 0) {
            fclose(f);
            free(files);
            return count ? 3 : 2;
        }
        long size = octal(h + 124, 12);
        if (h[156] == '0' || h[156] == 0) {
            files = realloc(files, (count + 2) * sizeof *files);
            fileInfo *e = &files[count++];
            memset(e, 0, 2 * sizeof *e);
            strcpy(e->method, "tar");
            e->position = pos;
            e->compsize = e->filesize = size;
            e->timestamp = octal(h + 136, 12);
            char full[101] = { 0 };
            memcpy(full, h, 100);
            char *slash = strrchr(full, '/');
            char *base = slash ? slash + 1 : full;
            memcpy(e->path, full, base - full);
            strcpy(e->filename, base);
        }
        pos += 512 + (size + 511) / 512 * 512;
    }
    fclose(f);
    *out = files;
    return 0;
}

int GetArchiveInfo(char *buf, int32_t len, unsigned flag, void **hInfo)
{
    (void)flag;
    return list(buf, len, (fileInfo **)hInfo);
}

/* filename as in the archive, folder and name; flag 0x80 matches in any case. */
int GetFileInfo(char *buf, int32_t len, char *filename, unsigned flag, fileInfo *out)
{
    fileInfo *files;
    int code = list(buf, len, &files);
    if (code) return code;
    code = 8;
    for (fileInfo *e = files; e->method[0]; e++) {
        char full[400];
        snprintf(full, sizeof full, "%s%s", e->path, e->filename);
        if ((flag & 0x80 ? strcasecmp(full, filename) : strcmp(full, filename)) == 0) {
            *out = *e;
            code = 0;
            break;
        }
    }
    free(files);
    return code;
}

/* len is the entry's position; only extraction to memory (flag 0x100) is done. */
int GetFile(char *src, int32_t len, char *dest, unsigned flag, void *progress, int32_t lData)
{
    (void)progress, (void)lData;
    if ((flag & 0x700) != 0x100) return 2;
    FILE *f = fopen(src, "rb");
    if (!f) return 6;
    unsigned char h[512];
    char *data = NULL;
    long size = 0;
    int ok = fseek(f, len, SEEK_SET) == 0 && fread(h, 1, 512, f) == 512
        && (data = malloc((size = octal(h + 124, 12)) + 1)) && fread(data, 1, size, f) == (size_t)size;
    fclose(f);
    if (!ok) return free(data), 6;
    *(void **)dest = data;
    return 0;
}
