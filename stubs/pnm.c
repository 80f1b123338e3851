/* Stand-in Susie picture plug-in ("00IN") for binary PGM (P5) and PPM (P6) with maxval 255,
   written from the plug-in API so that SpiMngx has a plug-in to load here. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#pragma pack(push, 1)
typedef struct {
    int32_t left, top, width, height;
    uint16_t x_density, y_density;
    int16_t colorDepth;
    void *hInfo;
} PictureInfo;
typedef struct {
    uint32_t biSize;
    int32_t biWidth, biHeight;
    uint16_t biPlanes, biBitCount;
    uint32_t biCompression, biSizeImage;
    int32_t biXPelsPerMeter, biYPelsPerMeter;
    uint32_t biClrUsed, biClrImportant;
} BITMAPINFOHEADER;
#pragma pack(pop)

static const char *info[] = { "00IN", "PGM/PPM stand-in plug-in for SpiMngx",
    "*.pgm", "PGM picture", "*.ppm", "PPM picture" };

int GetPluginInfo(int no, char *buf, int len)
{
    if (no < 0 || no >= 6 || len <= 0) return 0;
    int n = snprintf(buf, len, "%s", info[no]);
    return n < len ? n : len - 1;
}

int IsSupported(char *name, void *dw)
{
    const unsigned char *p = dw;
    (void)name;
    return p[0] == 'P' && (p[1] == '5' || p[1] == '6');
}

typedef struct {
    unsigned char *data;
    long size, pos;
    int width, height, channels;
    char *text; /* the comment lines, without '#', one per line */
    size_t textlen;
} Pnm;

/* The next header number, after whitespace and comment lines; -1 when there is none. */
static long number(Pnm *p)
{
    for (;;) {
        while (p->pos < p->size && isspace(p->data[p->pos])) p->pos++;
        if (p->pos >= p->size || p->data[p->pos] != '#') break;
        if (p->textlen) p->text[p->textlen++] = '\n';
        while (++p->pos < p->size && p->data[p->pos] != '\n' && p->data[p->pos] != '\r')
            p->text[p->textlen++] = p->data[p->pos];
    }
    long value = -1;
    while (p->pos < p->size && isdigit(p->data[p->pos]) && value < 1000000)
        value = (value < 0 ? 0 : value * 10) + (p->data[p->pos++] - '0');
    return value;
}

static void close_pnm(Pnm *p)
{
    free(p->data);
    free(p->text);
}

/* Reads the file from offset and its header; a Susie code. */
static int open_pnm(const char *name, long offset, Pnm *p)
{
    memset(p, 0, sizeof *p);
    FILE *f = fopen(name, "rb");
    if (!f) return 6;
    int ok = fseek(f, 0, SEEK_END) == 0 && (p->size = ftell(f) - offset) >= 0 && fseek(f, offset, SEEK_SET) == 0
        && (p->data = malloc(p->size + 1)) && fread(p->data, 1, p->size, f) == (size_t)p->size;
    fclose(f);
    if (!ok) return close_pnm(p), 6;
    if (p->size < 2 || p->data[0] != 'P' || (p->data[1] != '5' && p->data[1] != '6')) return close_pnm(p), 2;
    p->channels = p->data[1] == '5' ? 1 : 3;
    p->text = calloc(p->size + 1, 1);
    p->pos = 2;
    p->width = number(p);
    p->height = number(p);
    long maxval = number(p);
    p->pos++;
    if (p->width <= 0 || p->height <= 0 || maxval != 255
        || p->size - p->pos < (long)p->width * p->height * p->channels)
        return close_pnm(p), 3;
    return 0;
}

int GetPictureInfo(char *buf, int32_t len, unsigned flag, PictureInfo *pi)
{
    Pnm p;
    int code = open_pnm(buf, len, &p);
    (void)flag;
    if (code) return code;
    memset(pi, 0, sizeof *pi);
    pi->width = p.width;
    pi->height = p.height;
    pi->colorDepth = p.channels * 8;
    if (p.textlen) {
        pi->hInfo = p.text;
        p.text = NULL;
    }
    close_pnm(&p);
    return 0;
}

/* A bottom-up DIB: 8 bits with a grey palette for PGM, 24 bits blue-green-red for PPM. */
int GetPicture(char *buf, int32_t len, unsigned flag, void **hBInfo, void **hBm, void *progress, int32_t lData)
{
    Pnm p;
    int code = open_pnm(buf, len, &p);
    (void)flag, (void)progress, (void)lData;
    if (code) return code;
    int colors = p.channels == 1 ? 256 : 0;
    long stride = ((long)p.width * p.channels + 3) & ~3L;
    BITMAPINFOHEADER *bmih = calloc(1, sizeof *bmih + colors * 4);
    unsigned char *bits = calloc(stride * p.height, 1);
    if (!bmih || !bits) return free(bmih), free(bits), close_pnm(&p), 4;
    bmih->biSize = sizeof *bmih;
    bmih->biWidth = p.width;
    bmih->biHeight = p.height;
    bmih->biPlanes = 1;
    bmih->biBitCount = p.channels * 8;
    bmih->biSizeImage = stride * p.height;
    bmih->biClrUsed = colors;
    unsigned char *palette = (unsigned char *)(bmih + 1);
    for (int i = 0; i < colors; i++)
        palette[i * 4] = palette[i * 4 + 1] = palette[i * 4 + 2] = i;
    for (int y = 0; y < p.height; y++) {
        const unsigned char *src = p.data + p.pos + (long)y * p.width * p.channels;
        unsigned char *dst = bits + (p.height - 1 - y) * stride;
        for (int x = 0; x < p.width * p.channels; x += p.channels)
            for (int c = 0; c < p.channels; c++)
                dst[x + c] = src[x + p.channels - 1 - c];
    }
    close_pnm(&p);
    *hBInfo = bmih;
    *hBm = bits;
    return 0;
}

int GetPreview(char *buf, int32_t len, unsigned flag, void **hBInfo, void **hBm, void *progress, int32_t lData)
{
    return GetPicture(buf, len, flag, hBInfo, hBm, progress, lData);
}

int ConfigurationDlg(void *parent, int fnc)
{
    (void)parent;
    fprintf(stderr, "pnm.spi: %s dialog\n", fnc == 0 ? "about" : "settings");
    return 0;
}
