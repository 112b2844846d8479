/*
 * STAND-IN for CreateStreamOnHGlobal from Windows' ole32.dll, the one member PrintSchema calls; Mono
 * loads it as libole32.so beside the bridge and the app. It hands out a growable in-memory stream
 * behind an IStream vtable (QueryInterface, AddRef, Release, Read, Write, Seek, Stat; the other
 * members answer E_NOTIMPL). Only a stream with its own memory (hGlobal 0) is made; its memory goes
 * with its last Release.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define S_OK 0
#define E_NOTIMPL ((int32_t)0x80004001)
#define E_NOINTERFACE ((int32_t)0x80004002)
#define E_OUTOFMEMORY ((int32_t)0x8007000E)
#define E_INVALIDARG ((int32_t)0x80070057)

typedef struct Stream Stream;
typedef struct { uint64_t low, high; } Guid;

typedef struct
{
    int32_t (*QueryInterface)(Stream *, const Guid *, void **);
    uint32_t (*AddRef)(Stream *);
    uint32_t (*Release)(Stream *);
    int32_t (*Read)(Stream *, void *, uint32_t, uint32_t *);
    int32_t (*Write)(Stream *, const void *, uint32_t, uint32_t *);
    int32_t (*Seek)(Stream *, int64_t, uint32_t, uint64_t *);
    void *SetSize, *CopyTo, *Commit, *Revert, *LockRegion, *UnlockRegion;
    int32_t (*Stat)(Stream *, void *, uint32_t);
    void *Clone;
} StreamVtable;

struct Stream
{
    const StreamVtable *vtable;
    uint32_t references;
    uint8_t *data;
    uint64_t size, capacity, position;
};

/* STATSTG as Windows lays it out on 64 bits. */
typedef struct
{
    uint16_t *name;
    uint32_t type;
    uint64_t size;
    uint64_t modified, created, accessed;
    uint32_t mode, locks_supported;
    Guid clsid;
    uint32_t state_bits, reserved;
} StatStg;

/* IUnknown, ISequentialStream and IStream, as two 64-bit halves of their GUIDs. */
static const Guid Known[] = {
    { 0x0000000000000000ull, 0x46000000000000C0ull },
    { 0x11CE2A1C0C733A30ull, 0x3D774400AA00E5ADull },
    { 0x000000000000000Cull, 0x46000000000000C0ull },
};

static int32_t QueryInterface(Stream *stream, const Guid *iid, void **result)
{
    for (size_t i = 0; i < sizeof Known / sizeof Known[0]; i++)
        if (iid->low == Known[i].low && iid->high == Known[i].high)
        {
            stream->references++;
            *result = stream;
            return S_OK;
        }
    *result = NULL;
    return E_NOINTERFACE;
}

static uint32_t AddRef(Stream *stream) { return ++stream->references; }

static uint32_t Release(Stream *stream)
{
    uint32_t left = --stream->references;
    if (left == 0)
    {
        free(stream->data);
        free(stream);
    }
    return left;
}

static int32_t Read(Stream *stream, void *buffer, uint32_t count, uint32_t *read)
{
    uint64_t available = stream->position < stream->size ? stream->size - stream->position : 0;
    uint32_t taken = count < available ? count : (uint32_t)available;
    memcpy(buffer, stream->data + stream->position, taken);
    stream->position += taken;
    if (read) *read = taken;
    return S_OK;
}

static int32_t Write(Stream *stream, const void *buffer, uint32_t count, uint32_t *written)
{
    uint64_t end = stream->position + count;
    if (end > stream->capacity)
    {
        uint64_t capacity = end > stream->capacity * 2 ? end : stream->capacity * 2;
        uint8_t *data = realloc(stream->data, capacity);
        if (!data) return E_OUTOFMEMORY;
        stream->data = data;
        stream->capacity = capacity;
    }
    if (stream->position > stream->size) memset(stream->data + stream->size, 0, stream->position - stream->size);
    memcpy(stream->data + stream->position, buffer, count);
    stream->position = end;
    if (end > stream->size) stream->size = end;
    if (written) *written = count;
    return S_OK;
}

/* Origin 0 is the start, 1 the current position, 2 the end. */
static int32_t Seek(Stream *stream, int64_t move, uint32_t origin, uint64_t *position)
{
    int64_t base = origin == 0 ? 0 : origin == 1 ? (int64_t)stream->position : origin == 2 ? (int64_t)stream->size : -1;
    if (base < 0 || base + move < 0) return E_INVALIDARG;
    stream->position = (uint64_t)(base + move);
    if (position) *position = stream->position;
    return S_OK;
}

/* The name is never given, as with STATFLAG_NONAME; type 2 is STGTY_STREAM. */
static int32_t Stat(Stream *stream, void *result, uint32_t flag)
{
    StatStg *stat = result;
    memset(stat, 0, sizeof *stat);
    stat->type = 2;
    stat->size = stream->size;
    return S_OK;
}

static int32_t NotImplemented(void) { return E_NOTIMPL; }

static const StreamVtable Vtable = {
    QueryInterface, AddRef, Release, Read, Write, Seek,
    NotImplemented, NotImplemented, NotImplemented, NotImplemented, NotImplemented, NotImplemented,
    Stat, NotImplemented,
};

int32_t CreateStreamOnHGlobal(void *memory, int32_t delete_on_release, Stream **result)
{
    *result = NULL;
    if (memory) return E_INVALIDARG;
    Stream *stream = calloc(1, sizeof *stream);
    if (!stream) return E_OUTOFMEMORY;
    stream->vtable = &Vtable;
    stream->references = 1;
    *result = stream;
    return S_OK;
}
