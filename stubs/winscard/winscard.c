/*
 * Stand-in for winscard.dll (the reader: a plain stand-in), built by stubs/native.targets as
 * libwinscard.dll.so, in the forms DalneVo's WinSCardPInvoke declares. The card's reader
 * (stubs/card/card.h) is the only reader, and there is none without a card.
 */
#include <stdint.h>
#include "../card/card.h"

typedef uint32_t DWORD;
typedef int32_t LONG;

#define SCARD_S_SUCCESS 0
#define SCARD_E_INVALID_HANDLE ((LONG)0x80100003)
#define SCARD_E_INSUFFICIENT_BUFFER ((LONG)0x80100008)
#define SCARD_E_UNKNOWN_READER ((LONG)0x80100009)
#define SCARD_E_INVALID_VALUE ((LONG)0x80100011)
#define SCARD_E_NO_READERS_AVAILABLE ((LONG)0x8010002E)
#define SCARD_STATE_CHANGED 0x2
#define SCARD_STATE_PRESENT 0x20

typedef struct {
    const char *szReader;
    void *pvUserData;
    DWORD dwCurrentState, dwEventState, cbAtr;
    unsigned char rgbAtr[36];
} SCARD_READERSTATEA;

static const DWORD context_mark = 0x5C4D;

/* A multi-string (names ending in zero, then one more zero) for a caller's buffer. */
static LONG put_multi(char *out, DWORD *cch, const char *name)
{
    DWORD n = (DWORD)(name[0] ? strlen(name) + 2 : 1);
    if (out && *cch < n) { *cch = n; return SCARD_E_INSUFFICIENT_BUFFER; }
    if (out) { memcpy(out, name, n - 1); out[n - 1] = 0; }
    *cch = n;
    return SCARD_S_SUCCESS;
}

LONG SCardEstablishContext(DWORD scope, const void *reserved1, const void *reserved2, uintptr_t *context)
{
    (void)reserved1; (void)reserved2;
    if (scope > 2) return SCARD_E_INVALID_VALUE;
    DWORD *c = malloc(sizeof *c);
    *c = context_mark;
    *context = (uintptr_t)c;
    return SCARD_S_SUCCESS;
}

LONG SCardReleaseContext(uintptr_t context)
{
    if (!context || *(DWORD *)context != context_mark) return SCARD_E_INVALID_HANDLE;
    *(DWORD *)context = 0;
    free((DWORD *)context);
    return SCARD_S_SUCCESS;
}

LONG SCardListReadersA(uintptr_t context, const char *groups, char *readers, DWORD *cch)
{
    char reader[512];
    (void)groups;
    if (!context) return SCARD_E_INVALID_HANDLE;
    if (!card_present()) return SCARD_E_NO_READERS_AVAILABLE;
    card_text("reader", reader, sizeof reader);
    return put_multi(readers, cch, reader);
}

/* The card name for an ATR that starts with the card's; an empty list for any other. */
LONG SCardListCardsA(uintptr_t context, const unsigned char *atr, const void *interfaces, DWORD interfaceCount, char *cards, DWORD *cch)
{
    unsigned char cardAtr[36];
    (void)interfaces; (void)interfaceCount;
    if (!context) return SCARD_E_INVALID_HANDLE;
    size_t n = card_present() ? card_atr(cardAtr, sizeof cardAtr) : 0;
    int match = n > 0 && (!atr || memcmp(atr, cardAtr, n) == 0);
    return put_multi(cards, cch, match ? CARD_NAME : "");
}

LONG SCardGetStatusChangeA(uintptr_t context, DWORD timeout, SCARD_READERSTATEA *states, DWORD count)
{
    char reader[512];
    (void)timeout;
    if (!context) return SCARD_E_INVALID_HANDLE;
    card_text("reader", reader, sizeof reader);
    for (DWORD i = 0; i < count; i++) {
        if (!card_present() || !states[i].szReader || strcmp(states[i].szReader, reader) != 0) return SCARD_E_UNKNOWN_READER;
        states[i].dwEventState = SCARD_STATE_PRESENT | (states[i].dwCurrentState != SCARD_STATE_PRESENT ? SCARD_STATE_CHANGED : 0);
        states[i].cbAtr = (DWORD)card_atr(states[i].rgbAtr, sizeof states[i].rgbAtr);
    }
    return SCARD_S_SUCCESS;
}
