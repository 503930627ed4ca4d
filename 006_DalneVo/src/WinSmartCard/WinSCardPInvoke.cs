using System;
using System.Runtime.InteropServices;

namespace DalneVo.WinSmartCard
{
    /// <summary>
    /// winscard.dll and scarddlg.dll as WinSCard calls them; strings of the list and status calls
    /// are ANSI, the select-card dialog is the wide form.
    /// </summary>
    internal static class WinSCardPInvoke
    {
        private const string WinSCardDll = "winscard.dll";
        private const string SCardDlgDll = "scarddlg.dll";

        /// <summary>
        /// These calls return their result code directly, so no SetLastError is set; compare the
        /// results with CardErrorCode.
        /// </summary>
        [DllImport(WinSCardDll)]
        internal static extern int SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport(WinSCardDll)]
        internal static extern int SCardReleaseContext(IntPtr hContext);

        /// <summary>
        /// mszReaders is a multi-string: NUL-ended ANSI names followed by one more NUL. pcchReaders
        /// counts characters including every NUL. A null buffer asks only for the length.
        /// </summary>
        [DllImport(WinSCardDll, EntryPoint = "SCardListReadersA")]
        internal static extern int SCardListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref int pcchReaders);

        [DllImport(WinSCardDll, EntryPoint = "SCardListCardsA")]
        internal static extern int SCardListCards(IntPtr hContext, byte[] pbAtr, IntPtr rgquidInterfaces, int cguidInterfaceCount, byte[] mszCards, ref int pcchCards);

        /// <summary>
        /// [In, Out] copies the event state and ATR back into the array; cReaders must not exceed
        /// its length.
        /// </summary>
        [DllImport(WinSCardDll, EntryPoint = "SCardGetStatusChangeA", CharSet = CharSet.Ansi)]
        internal static extern int SCardGetStatusChange(IntPtr hContext, uint dwTimeout, [In, Out] SCARD_READERSTATE[] rgReaderStates, int cReaders);

        /// <summary>
        /// dwStructSize in the OpenCardName_exw must be set to its marshalled size before the call.
        /// </summary>
        [DllImport(SCardDlgDll, CharSet = CharSet.Unicode)]
        internal static extern int SCardUIDlgSelectCardW(IntPtr pOpenCardName);
    }

    public enum SCARD_SCOPE : uint
    {
        User = 0,
        Terminal = 1,
        System = 2
    }

    /// <summary>
    /// Event states combine bits, for example PRESENT | INUSE = 0x120.
    /// </summary>
    [Flags]
    public enum SCARD_CARD_STATE : uint
    {
        UNAWARE = 0x0,
        IGNORE = 0x1,
        CHANGED = 0x2,
        UNKNOWN = 0x4,
        UNAVAILABLE = 0x8,
        EMPTY = 0x10,
        PRESENT = 0x20,
        ATRMATCH = 0x40,
        EXCLUSIVE = 0x80,
        INUSE = 0x100,
        MUTE = 0x200,
        UNPOWERED = 0x400
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct SCARD_READERSTATE
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string m_szReader;
        public IntPtr m_pvUserData;
        public SCARD_CARD_STATE m_dwCurrentState;
        public SCARD_CARD_STATE m_dwEventState;
        public uint m_cbAtr;
        /// <summary>
        /// The native struct has a fixed 36-byte ATR buffer; m_cbAtr says how many of those bytes
        /// are valid.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        public byte[] m_rgbAtr;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct OpenCardName_exw
    {
        public uint dwStructSize;
        public IntPtr hSCardContext;
        public IntPtr hwndOwner;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpstrTitle;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpstrSearchDesc;
        public IntPtr hIcon;
        public IntPtr pOpenCardSearchCriteria;
        public IntPtr lpfnConnect;
        public IntPtr pvUserData;
        public uint dwShareMode;
        public uint dwPreferredProtocols;
        /// <summary>
        /// The reader and card buffers are IntPtr because the dialog writes into them; the caller
        /// sizes them as nMaxRdr and nMaxCard wide characters.
        /// </summary>
        public IntPtr lpstrRdr;
        public uint nMaxRdr;
        public IntPtr lpstrCard;
        public uint nMaxCard;
        public uint dwActiveProtocol;
        public IntPtr hCardHandle;
    }

    /// <summary>
    /// Smart-card result codes.
    /// </summary>
    public enum CardErrorCode
    {
        /// <summary>
        /// The codes are above int.MaxValue, so unchecked casts store them as negative ints.
        /// </summary>
        SCARD_S_SUCCESS = 0,
        SCARD_E_CANCELLED = unchecked((int)0x80100002),
        SCARD_E_INVALID_HANDLE = unchecked((int)0x80100003),
        SCARD_E_INVALID_PARAMETER = unchecked((int)0x80100004),
        SCARD_E_INSUFFICIENT_BUFFER = unchecked((int)0x80100008),
        SCARD_E_UNKNOWN_READER = unchecked((int)0x80100009),
        SCARD_E_TIMEOUT = unchecked((int)0x8010000A),
        SCARD_E_NO_SMARTCARD = unchecked((int)0x8010000C),
        SCARD_E_UNKNOWN_CARD = unchecked((int)0x8010000D),
        SCARD_E_NO_READERS_AVAILABLE = unchecked((int)0x8010002E),
        SCARD_W_CANCELLED_BY_USER = unchecked((int)0x8010006E)
    }

    /// <summary>
    /// A WinSCard call that did not succeed, with its result code.
    /// </summary>
    [Serializable]
    public class WinSCardException : Exception
    {
        /// <summary>
        /// For example, method "SCardListReaders" with 0x8010002E gives "SCardListReaders failed
        /// with SCARD_E_NO_READERS_AVAILABLE (0x8010002E)". Codes missing from CardErrorCode print
        /// as their decimal value.
        /// </summary>
        public WinSCardException(string method, int errorCode)
            : base($"{method} failed with {(CardErrorCode)errorCode} (0x{errorCode:X8})")
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }
}
