/* Stand-in for crypt32.dll's CryptProtectData/CryptUnprotectData and kernel32.dll's LocalFree, for
 * Linux under Mono. Built as libcrypt32.so beside the exe; LocalFree is reached through the dllmap in
 * app.config. It does NOT encrypt: the data is copied as it is, so the accounts file is only as safe
 * as the user's home folder. Windows' own DPAPI is used on Windows. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t cbData; uint8_t *pbData; } DATA_BLOB;

static int copy_blob(const DATA_BLOB *in, DATA_BLOB *out)
{
    out->cbData = in->cbData;
    out->pbData = malloc(in->cbData ? in->cbData : 1);
    if (!out->pbData) return 0;
    memcpy(out->pbData, in->pbData, in->cbData);
    return 1;
}

int CryptProtectData(const DATA_BLOB *in, const uint16_t *description, void *entropy, void *reserved,
                     void *prompt, int flags, DATA_BLOB *out)
{
    return copy_blob(in, out);
}

int CryptUnprotectData(const DATA_BLOB *in, uint16_t **description, void *entropy, void *reserved,
                       void *prompt, int flags, DATA_BLOB *out)
{
    return copy_blob(in, out);
}

void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}
