/* Stand-in for shlwapi.dll's SHCreateMemStream on Linux: copies the bytes and returns a COM
   IStream over the copy. Read, Seek and Stat work; the other IStream slots return E_NOTIMPL. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define STG_E_INVALIDFUNCTION ((HRESULT)0x80030001)

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint32_t low, high; } FILETIME;
typedef struct {
    void *pwcsName; uint32_t type; uint64_t cbSize; FILETIME mtime, ctime, atime;
    uint32_t grfMode, grfLocksSupported; GUID clsid; uint32_t grfStateBits, reserved;
} STATSTG;

typedef struct MemStream { void **vtbl; int32_t refs; uint8_t *data; uint64_t size, pos; } MemStream;

static const GUID IID_IUnknown = {0x00000000, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_ISequentialStream = {0x0C733A30, 0x2A1C, 0x11CE, {0xAD, 0xE5, 0x00, 0xAA, 0x00, 0x44, 0x77, 0x3D}};
static const GUID IID_IStream = {0x0000000C, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};

static uint32_t AddRef(MemStream *s) { return (uint32_t)__sync_add_and_fetch(&s->refs, 1); }

static uint32_t Release(MemStream *s)
{
    int32_t refs = __sync_sub_and_fetch(&s->refs, 1);
    if (refs == 0) { free(s->data); free(s); }
    return (uint32_t)refs;
}

static HRESULT QueryInterface(MemStream *s, const GUID *iid, void **out)
{
    if (out == NULL) return E_POINTER;
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, &IID_ISequentialStream, sizeof(GUID))
        && memcmp(iid, &IID_IStream, sizeof(GUID))) { *out = NULL; return E_NOINTERFACE; }
    AddRef(s);
    *out = s;
    return S_OK;
}

static HRESULT Read(MemStream *s, void *buffer, uint32_t count, uint32_t *read)
{
    uint64_t left = s->size - s->pos, n = count < left ? count : left;
    memcpy(buffer, s->data + s->pos, n);
    s->pos += n;
    if (read) *read = (uint32_t)n;
    return n == count ? S_OK : S_FALSE;
}

static HRESULT Seek(MemStream *s, int64_t move, uint32_t origin, uint64_t *position)
{
    int64_t base = origin == 0 ? 0 : origin == 1 ? (int64_t)s->pos : origin == 2 ? (int64_t)s->size : -1;
    if (base < 0 || base + move < 0) return STG_E_INVALIDFUNCTION;
    s->pos = (uint64_t)(base + move);
    if (position) *position = s->pos;
    return S_OK;
}

static HRESULT Stat(MemStream *s, STATSTG *stat, uint32_t flags)
{
    (void)flags;
    memset(stat, 0, sizeof *stat);
    stat->type = 2; /* STGTY_STREAM */
    stat->cbSize = s->size;
    return S_OK;
}

static HRESULT NotImplemented(void) { return E_NOTIMPL; }

/* IUnknown, ISequentialStream (Read, Write), then IStream's Seek, SetSize, CopyTo, Commit, Revert,
   LockRegion, UnlockRegion, Stat, Clone. */
static void *Vtbl[] = {
    (void *)QueryInterface, (void *)AddRef, (void *)Release, (void *)Read, (void *)NotImplemented,
    (void *)Seek, (void *)NotImplemented, (void *)NotImplemented, (void *)NotImplemented,
    (void *)NotImplemented, (void *)NotImplemented, (void *)NotImplemented, (void *)Stat,
    (void *)NotImplemented
};

void *SHCreateMemStream(const uint8_t *init, uint32_t size)
{
    MemStream *s = calloc(1, sizeof *s);
    if (s == NULL || (s->data = calloc(1, size ? size : 1)) == NULL) { free(s); return NULL; }
    if (init) memcpy(s->data, init, size);
    s->vtbl = Vtbl;
    s->refs = 1;
    s->size = size;
    return s;
}
