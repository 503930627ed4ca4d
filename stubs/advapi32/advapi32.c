/*
 * Stand-in for advapi32.dll with the SecureStoreCSP provider over the virtual card
 * (stubs/card/card.h). Built by stubs/native.targets into libadvapi32.dll.so. Only the CryptoAPI
 * calls DalneVo's AdvApi declares. Failures return FALSE with the code in errno, where .NET reads
 * the last error on Linux.
 */
#include <errno.h>
#include <stdint.h>
#include "../card/card.h"

typedef int BOOL;
typedef uint32_t DWORD;

#define CRYPT_FIRST 1
#define PP_ENUMCONTAINERS 2
#define PP_SMARTCARD_READER 43
#define PP_CARD_NUMBER 0x10000021
#define PP_ENROLLMENT 0x10000005
#define KP_CERTIFICATE 26
#define KP_ENROLLMENT 0x10000020
#define KP_ENROLLMENT_CCS 0x10000000

#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define NTE_BAD_UID 0x80090001
#define NTE_BAD_KEY 0x80090003
#define NTE_BAD_DATA 0x80090005
#define NTE_BAD_TYPE 0x8009000A
#define NTE_NO_KEY 0x8009000D
#define NTE_NOT_FOUND 0x80090011
#define NTE_BAD_KEYSET 0x80090016
#define NTE_KEYSET_NOT_DEF 0x80090019
#define SCARD_E_UNKNOWN_READER 0x80100009

typedef struct { char container[512]; int enumIndex; } Prov;
typedef struct { char container[512]; DWORD spec; } Key;

static BOOL fail(DWORD code) { errno = (int)code; return 0; }

/* Copies data for a caller's buffer: a null buffer only learns the size. */
static BOOL put(unsigned char *out, DWORD *len, const void *data, size_t n)
{
    if (out && *len < n) { *len = (DWORD)n; return fail(ERROR_MORE_DATA); }
    if (out) memcpy(out, data, n);
    *len = (DWORD)n;
    return 1;
}

BOOL CryptAcquireContextA(uintptr_t *phProv, const char *container, const char *provider, DWORD type, DWORD flags)
{
    const char *name;
    (void)type; (void)flags;
    if (!card_present() || !provider || strcmp(provider, "SecureStoreCSP") != 0) return fail(NTE_KEYSET_NOT_DEF);
    if (!card_in_reader(container, &name)) return fail(SCARD_E_UNKNOWN_READER);
    if (*name && !card_has(name, "")) return fail(NTE_BAD_KEYSET);
    Prov *p = calloc(1, sizeof *p);
    snprintf(p->container, sizeof p->container, "%s", name);
    *phProv = (uintptr_t)p;
    return 1;
}

BOOL CryptReleaseContext(uintptr_t hProv, DWORD flags)
{
    (void)flags;
    if (!hProv) return fail(NTE_BAD_UID);
    free((Prov *)hProv);
    return 1;
}

BOOL CryptGetProvParam(uintptr_t hProv, DWORD param, unsigned char *data, DWORD *len, DWORD flags)
{
    Prov *p = (Prov *)hProv;
    char text[512];
    if (!p) return fail(NTE_BAD_UID);
    if (param == PP_SMARTCARD_READER || param == PP_CARD_NUMBER) {
        card_text(param == PP_CARD_NUMBER ? "number" : "reader", text, sizeof text);
        return put(data, len, text, strlen(text) + 1);
    }
    if (param != PP_ENUMCONTAINERS) return fail(NTE_BAD_TYPE);
    /* The enumeration moves on only when a name is read into a buffer. */
    if (flags & CRYPT_FIRST) p->enumIndex = 0;
    int count;
    char **names = card_containers(&count);
    if (p->enumIndex >= count) { card_free_list(names, count); return fail(ERROR_NO_MORE_ITEMS); }
    BOOL ok = put(data, len, names[p->enumIndex], strlen(names[p->enumIndex]) + 1);
    if (ok && data) p->enumIndex++;
    card_free_list(names, count);
    return ok;
}

/* The issuer ICF; the caller passes its length in dwFlags. */
BOOL CryptSetProvParam(uintptr_t hProv, DWORD param, const unsigned char *data, DWORD flags)
{
    if (!hProv) return fail(NTE_BAD_UID);
    if (param != PP_ENROLLMENT) return fail(NTE_BAD_TYPE);
    return card_write(NULL, "issuer.icf", data, flags) ? 1 : fail(NTE_BAD_DATA);
}

BOOL CryptGetUserKey(uintptr_t hProv, DWORD spec, uintptr_t *phKey)
{
    Prov *p = (Prov *)hProv;
    char file[32];
    if (!p) return fail(NTE_BAD_UID);
    snprintf(file, sizeof file, "%u.key", spec);
    if (!*p->container || !card_has(p->container, file)) return fail(NTE_NO_KEY);
    Key *k = calloc(1, sizeof *k);
    snprintf(k->container, sizeof k->container, "%s", p->container);
    k->spec = spec;
    *phKey = (uintptr_t)k;
    return 1;
}

BOOL CryptDestroyKey(uintptr_t hKey)
{
    if (!hKey) return fail(NTE_BAD_KEY);
    free((Key *)hKey);
    return 1;
}

static const char *kind_of(DWORD param)
{
    return param == KP_CERTIFICATE ? "cer" : param == KP_ENROLLMENT ? "req" : param == KP_ENROLLMENT_CCS ? "proof" : NULL;
}

BOOL CryptGetKeyParam(uintptr_t hKey, DWORD param, unsigned char *data, DWORD *len, DWORD flags)
{
    Key *k = (Key *)hKey;
    const char *kind = kind_of(param);
    char file[32];
    size_t n;
    (void)flags;
    if (!k) return fail(NTE_BAD_KEY);
    if (!kind) return fail(NTE_BAD_TYPE);
    snprintf(file, sizeof file, "%u.%s", k->spec, kind);
    unsigned char *value = card_read(k->container, file, &n);
    if (!value && param == KP_ENROLLMENT_CCS) value = card_read(k->container, "0.proof", &n);
    if (!value) return fail(NTE_NOT_FOUND);
    BOOL ok = put(data, len, value, n);
    free(value);
    return ok;
}

/* The size of a DER value from its header, or 0 when it is not DER. */
static size_t der_size(const unsigned char *d)
{
    if (d[0] != 0x30) return 0;
    if (d[1] < 0x80) return 2 + d[1];
    size_t n = d[1] & 0x7F, v = 0;
    if (n == 0 || n > 4) return 0;
    for (size_t i = 0; i < n; i++) v = v << 8 | d[2 + i];
    return 2 + n + v;
}

BOOL CryptSetKeyParam(uintptr_t hKey, DWORD param, const unsigned char *data, DWORD flags)
{
    Key *k = (Key *)hKey;
    char file[32];
    size_t n;
    (void)flags;
    if (!k) return fail(NTE_BAD_KEY);
    if (param == KP_CERTIFICATE) {
        snprintf(file, sizeof file, "%u.req", k->spec);
        /* Without the key's request the card needs the issuer ICF to take the certificate. */
        if (!card_has(k->container, file) && !card_has(NULL, "issuer.icf")) return fail(NTE_NOT_FOUND);
        if (!(n = der_size(data))) return fail(NTE_BAD_DATA);
        snprintf(file, sizeof file, "%u.cer", k->spec);
    } else if (param == KP_ENROLLMENT) {
        /* One byte, the request length as a 4-byte integer, then the request. */
        n = 5 + (size_t)(data[1] | data[2] << 8 | data[3] << 16 | (uint32_t)data[4] << 24);
        snprintf(file, sizeof file, "%u.req", k->spec);
    } else {
        return fail(NTE_BAD_TYPE);
    }
    return card_write(k->container, file, data, n) ? 1 : fail(NTE_BAD_DATA);
}

BOOL CryptEnumProvidersA(DWORD index, DWORD *reserved, DWORD flags, DWORD *type, char *name, DWORD *cb)
{
    (void)reserved; (void)flags;
    if (!card_present() || index > 0) return fail(ERROR_NO_MORE_ITEMS);
    *type = 1;
    return put((unsigned char *)name, cb, "SecureStoreCSP", sizeof "SecureStoreCSP");
}
