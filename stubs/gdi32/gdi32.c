/*
 * STAND-IN for Windows' gdi32.dll, built on non-Windows machines only, so that the thumbnail
 * provider (HBitmapFactory) and examples/ThumbnailHost run here. It is not GDI: it holds
 * 32-bit DIB sections in plain memory and offers only the calls this project makes:
 * CreateDIBSection, GetObjectW and DeleteObject.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    uint32_t biSize;
    int32_t biWidth;
    int32_t biHeight;
    uint16_t biPlanes;
    uint16_t biBitCount;
    uint32_t biCompression;
    uint32_t biSizeImage;
    int32_t biXPelsPerMeter;
    int32_t biYPelsPerMeter;
    uint32_t biClrUsed;
    uint32_t biClrImportant;
} BITMAPINFOHEADER;

typedef struct {
    int32_t bmType;
    int32_t bmWidth;
    int32_t bmHeight;
    int32_t bmWidthBytes;
    uint16_t bmPlanes;
    uint16_t bmBitsPixel;
    void *bmBits;
} BITMAP;

typedef struct {
    BITMAP dsBm;
    BITMAPINFOHEADER dsBmih;
    uint32_t dsBitfields[3];
    void *dshSection;
    uint32_t dsOffset;
} DIBSECTION;

/* An HBITMAP here is a pointer to one of these; the tag tells a live section from anything else. */
#define SECTION_TAG 0x44494253u
typedef struct {
    uint32_t tag;
    DIBSECTION ds;
} Section;

/* Only uncompressed 32-bit sections, the kind HBitmapFactory asks for; anything else fails (NULL). */
void *CreateDIBSection(void *hdc, const BITMAPINFOHEADER *bmi, uint32_t usage, void **bits, void *hSection, uint32_t offset)
{
    (void)hdc; (void)usage; (void)hSection; (void)offset;
    if (bits) *bits = NULL;
    if (!bmi || bmi->biBitCount != 32 || bmi->biCompression != 0 || bmi->biWidth <= 0 || bmi->biHeight == 0) return NULL;
    int32_t height = bmi->biHeight < 0 ? -bmi->biHeight : bmi->biHeight;
    size_t stride = (size_t)bmi->biWidth * 4;
    Section *s = calloc(1, sizeof *s);
    if (!s) return NULL;
    s->ds.dsBm.bmBits = calloc((size_t)height, stride);
    if (!s->ds.dsBm.bmBits) { free(s); return NULL; }
    s->tag = SECTION_TAG;
    s->ds.dsBm.bmWidth = bmi->biWidth;
    s->ds.dsBm.bmHeight = height;
    s->ds.dsBm.bmWidthBytes = (int32_t)stride;
    s->ds.dsBm.bmPlanes = 1;
    s->ds.dsBm.bmBitsPixel = 32;
    s->ds.dsBmih = *bmi;
    s->ds.dsBmih.biSizeImage = (uint32_t)(stride * (size_t)height);
    if (bits) *bits = s->ds.dsBm.bmBits;
    return s;
}

/* Copies a BITMAP or a whole DIBSECTION, whichever the buffer holds; with no buffer, the size needed. */
int GetObjectW(void *h, int size, void *out)
{
    Section *s = h;
    if (!s || s->tag != SECTION_TAG) return 0;
    if (!out) return (int)sizeof(DIBSECTION);
    int n = size >= (int)sizeof(DIBSECTION) ? (int)sizeof(DIBSECTION) : size >= (int)sizeof(BITMAP) ? (int)sizeof(BITMAP) : 0;
    memcpy(out, &s->ds, (size_t)n);
    return n;
}

int DeleteObject(void *h)
{
    Section *s = h;
    if (!s || s->tag != SECTION_TAG) return 0;
    s->tag = 0;
    free(s->ds.dsBm.bmBits);
    free(s);
    return 1;
}
