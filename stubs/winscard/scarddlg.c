/*
 * Stand-in for scarddlg.dll (the reader's select-card dialog: a plain stand-in), built by
 * stubs/native.targets as libscarddlg.dll.so. The "user" always chooses the card's reader
 * (stubs/card/card.h), and cancels when there is no card.
 */
#include <stdint.h>
#include "../card/card.h"

typedef uint32_t DWORD;
typedef int32_t LONG;
typedef uint16_t WCHAR;

#define SCARD_E_INVALID_PARAMETER ((LONG)0x80100004)
#define SCARD_W_CANCELLED_BY_USER ((LONG)0x8010006E)

typedef struct {
    DWORD dwStructSize;
    uintptr_t hSCardContext;
    void *hwndOwner;
    DWORD dwFlags;
    const WCHAR *lpstrTitle, *lpstrSearchDesc;
    void *hIcon, *pOpenCardSearchCriteria, *lpfnConnect, *pvUserData;
    DWORD dwShareMode, dwPreferredProtocols;
    WCHAR *lpstrRdr;
    DWORD nMaxRdr;
    WCHAR *lpstrCard;
    DWORD nMaxCard;
    DWORD dwActiveProtocol;
    uintptr_t hCardHandle;
} OPENCARDNAME_EXW;

/* ASCII text into a UTF-16 buffer of max characters, cut to fit. */
static void put_wide(WCHAR *out, DWORD max, const char *text)
{
    DWORD i = 0;
    if (!out || max == 0) return;
    for (; text[i] && i + 1 < max; i++) out[i] = (WCHAR)(unsigned char)text[i];
    out[i] = 0;
}

LONG SCardUIDlgSelectCardW(OPENCARDNAME_EXW *dialog)
{
    char reader[512];
    if (!dialog || dialog->dwStructSize < sizeof *dialog) return SCARD_E_INVALID_PARAMETER;
    if (!card_present()) return SCARD_W_CANCELLED_BY_USER;
    card_text("reader", reader, sizeof reader);
    put_wide(dialog->lpstrRdr, dialog->nMaxRdr, reader);
    put_wide(dialog->lpstrCard, dialog->nMaxCard, CARD_NAME);
    return 0;
}
