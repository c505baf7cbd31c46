/*
 * Stand-in for the CAD host's native mstudioData.dll (the host is not rebuilt): it tells which
 * product the host runs as. The stand-in host sets the key with SetMainAppKey; until then there is
 * none and GetMainAppKey gives NULL.
 */
#include <stddef.h>
#include <uchar.h>

#define KEY_CAPACITY 256

static char16_t main_app_key[KEY_CAPACITY];
static int has_main_app_key = 0;

const char16_t *GetMainAppKey(void)
{
    return has_main_app_key ? main_app_key : NULL;
}

void SetMainAppKey(const char16_t *key)
{
    size_t i = 0;
    has_main_app_key = key != NULL;
    if (key == NULL)
        return;
    for (; key[i] != 0 && i < KEY_CAPACITY - 1; i++)
        main_app_key[i] = key[i];
    main_app_key[i] = 0;
}
