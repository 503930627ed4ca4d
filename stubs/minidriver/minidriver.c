/*
 * Stand-in for the vendor minidriver DORTELORSecureStoreMinidriver.dll (a device driver: a plain
 * stand-in), built by stubs/native.targets as libDORTELORSecureStoreMinidriver.dll.so. GetCardContext
 * fills CARD_DATA with the four property functions over the virtual card (stubs/card/card.h).
 */
#include <stdint.h>
#include "../card/card.h"

typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *PVOID;

#define NO_ERROR 0
#define ERROR_NOT_FOUND 1168
#define SCARD_E_INVALID_PARAMETER 0x80100004
#define SCARD_E_INSUFFICIENT_BUFFER 0x80100008
#define SCARD_E_UNKNOWN_READER 0x80100009
#define SCARD_E_NO_SMARTCARD 0x8010000C
#define SCARD_E_WRITE_TOO_MANY 0x80100028
#define SCARD_E_FILE_NOT_FOUND 0x80100024
#define SCARD_E_UNSUPPORTED_FEATURE 0x80100022
#define SCARD_E_NO_KEY_CONTAINER 0x80100030

#define PROPERTY_PREFIX "DORTELOR SecureStore Minidriver "

/* CARD_DATA in its published field order, up to the property functions of version 6. */
typedef struct {
    DWORD dwVersion;
    unsigned char *pbAtr;
    DWORD cbAtr;
    WCHAR *pwszCardName;
    PVOID pfnCspAlloc, pfnCspReAlloc, pfnCspFree, pfnCspCacheAddFile, pfnCspCacheLookupFile,
        pfnCspCacheDeleteFile, pvCacheContext, pfnCspPadData, hSCardCtx, hScard, pvVendorSpecific,
        pfnCardDeleteContext, pfnCardQueryCapabilities, pfnCardDeleteContainer, pfnCardCreateContainer,
        pfnCardGetContainerInfo, pfnCardAuthenticatePin, pfnCardGetChallenge, pfnCardAuthenticateChallenge,
        pfnCardUnblockPin, pfnCardChangeAuthenticator, pfnCardDeauthenticate, pfnCardCreateDirectory,
        pfnCardDeleteDirectory, pvUnused3, pvUnused4, pfnCardCreateFile, pfnCardReadFile, pfnCardWriteFile,
        pfnCardDeleteFile, pfnCardEnumFiles, pfnCardGetFileInfo, pfnCardQueryFreeSpace, pfnCardQueryKeySizes,
        pfnCardSignData, pfnCardRSADecrypt, pfnCardConstructDHAgreement, pfnCardDeriveKey,
        pfnCardDestroyDHAgreement, pfnCspGetDHAgreement, pfnCardGetChallengeEx, pfnCardAuthenticateEx,
        pfnCardChangeAuthenticatorEx, pfnCardDeauthenticateEx;
    PVOID pfnCardGetContainerProperty, pfnCardSetContainerProperty, pfnCardGetProperty, pfnCardSetProperty;
} CARD_DATA;

/* A property name (UTF-16, ASCII text) compared with an ASCII one. */
static int is(const WCHAR *property, const char *name)
{
    for (; *name; property++, name++)
        if (*property != (WCHAR)*name) return 0;
    return *property == 0;
}

static DWORD put(unsigned char *out, DWORD cb, DWORD *len, const unsigned char *data, size_t n)
{
    *len = (DWORD)n;
    if (cb < n) return SCARD_E_INSUFFICIENT_BUFFER;
    memcpy(out, data, n);
    return NO_ERROR;
}

/* The container at an index of the name-ordered list; NULL past its end. */
static char *container_at(int index)
{
    int count;
    char **names = card_containers(&count), *name = index < count ? strdup(names[index]) : NULL;
    card_free_list(names, count);
    return name;
}

static DWORD CardGetProperty(CARD_DATA *cd, const WCHAR *property, unsigned char *data, DWORD cb, DWORD *len, DWORD flags)
{
    (void)cd; (void)flags;
    if (!is(property, PROPERTY_PREFIX "container index")) return SCARD_E_UNSUPPORTED_FEATURE;
    /* The buffer holds the container's UTF-16 name; its index comes back in the first byte. */
    char name[512];
    size_t n = cb / 2 < sizeof name - 1 ? cb / 2 : sizeof name - 1;
    for (size_t i = 0; i < n; i++) name[i] = (char)(data[2 * i] | data[2 * i + 1] << 8);
    name[n] = 0;
    int count;
    char **names = card_containers(&count);
    int index = -1;
    for (int i = 0; i < count && index < 0; i++)
        if (strcmp(names[i], name) == 0) index = i;
    card_free_list(names, count);
    if (index < 0) return SCARD_E_NO_KEY_CONTAINER;
    if (index > 255) return SCARD_E_WRITE_TOO_MANY;
    unsigned char b = (unsigned char)index;
    return put(data, cb, len, &b, 1);
}

static DWORD CardSetProperty(CARD_DATA *cd, const WCHAR *property, const unsigned char *data, DWORD cb, DWORD flags)
{
    (void)cd; (void)flags;
    const char *file = is(property, PROPERTY_PREFIX "import root cert DORTELOR format") ? "issuer.icf"
                     : is(property, PROPERTY_PREFIX "default signature key type") ? "default-signature-key-type" : NULL;
    if (!file) return SCARD_E_UNSUPPORTED_FEATURE;
    return card_write(NULL, file, data, cb) ? NO_ERROR : SCARD_E_INVALID_PARAMETER;
}

static DWORD CardGetContainerProperty(CARD_DATA *cd, unsigned char index, const WCHAR *property, unsigned char *data, DWORD cb, DWORD *len, DWORD flags)
{
    (void)cd; (void)flags;
    const char *file = is(property, PROPERTY_PREFIX "cert request") ? "0.req"
                     : is(property, PROPERTY_PREFIX "Key origin proof") ? "0.proof" : NULL;
    if (!file) return SCARD_E_UNSUPPORTED_FEATURE;
    char *container = container_at(index);
    if (!container) return SCARD_E_NO_KEY_CONTAINER;
    size_t n;
    unsigned char *value = card_read(container, file, &n);
    free(container);
    if (!value) return SCARD_E_FILE_NOT_FOUND;
    DWORD res = put(data, cb, len, value, n);
    free(value);
    return res;
}

static DWORD CardSetContainerProperty(CARD_DATA *cd, unsigned char index, const WCHAR *property, const unsigned char *data, DWORD cb, DWORD flags)
{
    (void)cd;
    char file[32];
    int certificate = is(property, "SmartCardKeyCertificate");
    if (certificate) snprintf(file, sizeof file, "%u.cer", flags); /* flags: the key spec */
    else if (is(property, PROPERTY_PREFIX "cert request")) snprintf(file, sizeof file, "0.req");
    else return SCARD_E_UNSUPPORTED_FEATURE;
    char *container = container_at(index);
    if (!container) return SCARD_E_NO_KEY_CONTAINER;
    DWORD res = NO_ERROR;
    /* Without a request in the container the card needs the issuer ICF to take a certificate. */
    if (certificate && !card_has_any(container, "req") && !card_has(NULL, "issuer.icf")) res = ERROR_NOT_FOUND;
    else if (!card_write(container, file, data, cb)) res = SCARD_E_INVALID_PARAMETER;
    free(container);
    return res;
}

DWORD DORTELORSecureStoreMinidriver_GetCardContext(const char *reader, CARD_DATA *cd)
{
    char cardReader[512];
    if (!card_present()) return SCARD_E_NO_SMARTCARD;
    card_text("reader", cardReader, sizeof cardReader);
    if (reader && strcmp(reader, cardReader) != 0) return SCARD_E_UNKNOWN_READER;
    memset(cd, 0, sizeof *cd);
    cd->dwVersion = 7;
    cd->pbAtr = malloc(36);
    cd->cbAtr = (DWORD)card_atr(cd->pbAtr, 36);
    cd->pwszCardName = calloc(sizeof CARD_NAME, sizeof(WCHAR));
    for (size_t i = 0; i < sizeof CARD_NAME; i++) cd->pwszCardName[i] = (WCHAR)CARD_NAME[i];
    cd->pfnCardGetContainerProperty = (PVOID)CardGetContainerProperty;
    cd->pfnCardSetContainerProperty = (PVOID)CardSetContainerProperty;
    cd->pfnCardGetProperty = (PVOID)CardGetProperty;
    cd->pfnCardSetProperty = (PVOID)CardSetProperty;
    return NO_ERROR;
}

void DORTELORSecureStoreMinidriver_DestoryContext(CARD_DATA *cd)
{
    free(cd->pbAtr);
    free(cd->pwszCardName);
    cd->pbAtr = NULL;
    cd->pwszCardName = NULL;
}
