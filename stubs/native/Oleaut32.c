/*
 * Stand-in for the Windows running-object table functions of Oleaut32.dll (not to be had here):
 * RegisterActiveObject, RevokeActiveObject and GetActiveObject over a small table that maps a
 * class id to the IUnknown pointer registered under it.
 */
#include <stdint.h>
#include <string.h>

#define S_OK 0
#define E_OUTOFMEMORY ((int32_t)0x8007000E)
#define E_INVALIDARG ((int32_t)0x80070057)
#define MK_E_UNAVAILABLE ((int32_t)0x800401E3)
#define MAX_ACTIVE_OBJECTS 16

typedef struct { uint8_t bytes[16]; } CLSID;

typedef struct {
    int32_t (*QueryInterface)(void *self, const void *iid, void **object);
    uint32_t (*AddRef)(void *self);
    uint32_t (*Release)(void *self);
} IUnknownVtbl;

static struct {
    int used;
    CLSID clsid;
    void *unknown;
} active_objects[MAX_ACTIVE_OBJECTS];

int32_t RegisterActiveObject(void *unknown, const CLSID *clsid, uint32_t flags, uint32_t *registration)
{
    (void)flags;
    if (unknown == NULL || clsid == NULL || registration == NULL)
        return E_INVALIDARG;
    for (uint32_t i = 0; i < MAX_ACTIVE_OBJECTS; i++) {
        if (!active_objects[i].used) {
            active_objects[i].used = 1;
            active_objects[i].clsid = *clsid;
            active_objects[i].unknown = unknown;
            *registration = i + 1;
            return S_OK;
        }
    }
    return E_OUTOFMEMORY;
}

int32_t RevokeActiveObject(uint32_t registration, void *reserved)
{
    (void)reserved;
    if (registration == 0 || registration > MAX_ACTIVE_OBJECTS || !active_objects[registration - 1].used)
        return E_INVALIDARG;
    active_objects[registration - 1].used = 0;
    return S_OK;
}

/* The most recently registered object of the class wins, as in the running-object table; the
 * caller gets a reference of its own and releases it. */
int32_t GetActiveObject(const CLSID *clsid, void *reserved, void **unknown)
{
    (void)reserved;
    *unknown = NULL;
    for (int i = MAX_ACTIVE_OBJECTS - 1; i >= 0; i--) {
        if (active_objects[i].used && memcmp(&active_objects[i].clsid, clsid, sizeof(CLSID)) == 0) {
            *unknown = active_objects[i].unknown;
            (*(IUnknownVtbl **)*unknown)->AddRef(*unknown);
            return S_OK;
        }
    }
    return MK_E_UNAVAILABLE;
}
