using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DalneVo.WinSmartCard
{
    /// <summary>
    /// Provides unmanaged wrappers for various WinSCard API functions.
    /// </summary>
    public sealed class WinSCard : IDisposable
    {
        private IntPtr _hContext;
        private bool _disposedValue;

        /// <summary>
        /// The time interval to wait when checking a card insertion. (for SCardGetStatusChange)
        /// </summary>
        public TimeSpan WaitForCardCheckTimeoutInterval { get; set; } = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Initializes a new WinSCard instance.
        /// </summary>
        public WinSCard()
        {
            // No context yet: EstablishContext must run before the listing, status or dialog
            // calls.
            _hContext = IntPtr.Zero;
        }

        /// <summary>
        /// Returns an instance whose context is already established, so callers can list readers at
        /// once; on failure the exception propagates and no instance is returned.
        /// </summary>
        public static WinSCard Create(SCARD_SCOPE scope = SCARD_SCOPE.User)
        {
            var r = new WinSCard();
            r.EstablishContext(scope);
            return r;
        }

        /// <summary>
        /// Establishes the resource manager context within which database operations are performed. (for SCardEstablishContext)
        /// </summary>
        public void EstablishContext() => EstablishContext(SCARD_SCOPE.User);

        /// <summary>
        /// Establishes the resource manager context within which database operations are performed. (for SCardEstablishContext)
        /// </summary>
        /// <param name="dwScope">The scope of the resource manager context.</param>
        public void EstablishContext(SCARD_SCOPE dwScope)
        {
            ThrowIfDisposed();
            var r = WinSCardPInvoke.SCardEstablishContext((uint)dwScope, IntPtr.Zero, IntPtr.Zero, out _hContext);
            if (r != (int)CardErrorCode.SCARD_S_SUCCESS)
            {
                throw new WinSCardException(nameof(EstablishContext), r);
            }
        }

        /// <summary>
        /// Releases the resource manager context created by a previous successful call to SCardEstablishContext. (for SCardReleaseContext)
        /// </summary>
        public void ReleaseContext()
        {
            if (_hContext == IntPtr.Zero) return;
            var r = WinSCardPInvoke.SCardReleaseContext(_hContext);
            // The handle is cleared before the result is checked, so a failed release is not
            // retried by a later call or by Dispose.
            _hContext = IntPtr.Zero;
            if (r != (int)CardErrorCode.SCARD_S_SUCCESS)
            {
                throw new WinSCardException(nameof(ReleaseContext), r);
            }
        }

        /// <summary>
        /// Lists a smart card reader. (for SCardListReaders)
        /// </summary>
        /// <returns>A string array of connected smart card readers. If an error occurs, this method returns null.</returns>
        public string[] ListReaders()
        {
            var cchReaders = 0;
            // The first call passes no buffer and only fills cchReaders with the required length
            // in characters.
            var r = WinSCardPInvoke.SCardListReaders(_hContext, null, null, ref cchReaders);
            if (r != (int)CardErrorCode.SCARD_S_SUCCESS)
            {
                throw new WinSCardException(nameof(ListReaders), r);
            }

            var readers = new byte[cchReaders];
            r = WinSCardPInvoke.SCardListReaders(_hContext, null, readers, ref cchReaders);
            // The result is a list of names, each ending in a null, followed by one more null; a
            // length of 2 or less holds no name.
            if (r != (int)CardErrorCode.SCARD_S_SUCCESS || cchReaders <= 2)
                return null;

            // Split readers by null character.
            var readerNames = Encoding.ASCII.GetString(readers);
            // Dropping the last two nulls leaves no empty trailing entry, e.g. "A\0B\0\0" (length
            // 6) becomes "A\0B", which splits into "A" and "B".
            return readerNames.Substring(0, cchReaders - 2).Split(Convert.ToChar(0));
        }

        /// <summary>
        /// Lists a card that is inserted into the requested reader. (for SCardListCards)
        /// </summary>
        /// <returns>A string array of card interface names (GUID) for this card. If an error occurs, this method returns null.</returns>
        public string[] ListCards(byte[] cardAtr)
        {
            var cchCards = 0;
            // Sizing call, as in ListReaders; the same two-call and split rules apply.
            var r = WinSCardPInvoke.SCardListCards(_hContext, cardAtr, IntPtr.Zero, 0, null, ref cchCards);
            if (r != (int)CardErrorCode.SCARD_S_SUCCESS)
            {
                throw new WinSCardException(nameof(ListCards), r);
            }

            var cards = new byte[cchCards];
            r = WinSCardPInvoke.SCardListCards(_hContext, cardAtr, IntPtr.Zero, 0, cards, ref cchCards);
            if (r != (int)CardErrorCode.SCARD_S_SUCCESS || cchCards <= 2)
                return null;

            // Split cards by null character.
            var cardNames = Encoding.ASCII.GetString(cards);
            return cardNames.Substring(0, cchCards - 2).Split(Convert.ToChar(0));
        }


        /// <summary>
        /// Checks if a card is present on the requested reader. Also returns its ATR if possible. (for SCardGetStatusChange)
        /// </summary>
        /// <param name="cardAtr">The retreived card ATR.</param>
        /// <returns>true if the card is present, otherwise false.</returns>
        public bool GetCardPresentState(string readerName, out byte[] cardAtr)
        {
            var readerStates = new[] {
                new SCARD_READERSTATE()
                {
                    m_szReader = readerName,
                    m_dwEventState = SCARD_CARD_STATE.UNAWARE,
                    m_dwCurrentState = SCARD_CARD_STATE.UNAWARE
                }
            };

            var r = WinSCardPInvoke.SCardGetStatusChange(_hContext, 100, readerStates, 1);
            if (r != (int)CardErrorCode.SCARD_S_SUCCESS)
            {
                throw new WinSCardException(nameof(GetCardPresentState), r);
            }

            cardAtr = readerStates[0].m_rgbAtr;
            return (readerStates[0].m_dwEventState & SCARD_CARD_STATE.PRESENT) == SCARD_CARD_STATE.PRESENT;
        }

        public string SelectCardReaderUsingDialog()
        {
            var openCard = new OpenCardName_exw
            {
                hSCardContext = _hContext,
                hwndOwner = IntPtr.Zero,
                dwFlags = 4,
                lpstrTitle = null,
                lpstrSearchDesc = null,
                hIcon = IntPtr.Zero,
                pOpenCardSearchCriteria = IntPtr.Zero,
                lpfnConnect = IntPtr.Zero,
                pvUserData = IntPtr.Zero,
                dwShareMode = 0,
                dwPreferredProtocols = 0,
                lpstrRdr = Marshal.AllocHGlobal(512),
                nMaxRdr = 256,
                lpstrCard = Marshal.AllocHGlobal(512),
                nMaxCard = 256,
                dwActiveProtocol = 0,
                hCardHandle = IntPtr.Zero
            };
            var openCardLength = Marshal.SizeOf(typeof(OpenCardName_exw));
            // The size is set only after the struct is fully built, since it measures the
            // marshalled layout.
            openCard.dwStructSize = (uint)openCardLength;

            var openCardPtr = Marshal.AllocHGlobal(openCardLength);
            Marshal.StructureToPtr(openCard, openCardPtr, false);

            var result = WinSCardPInvoke.SCardUIDlgSelectCardW(openCardPtr);
            string retVal = null;
            // The dialog writes into the buffer that lpstrRdr points to, so the managed copy still
            // reads the selected reader name.
            if (result == (int)CardErrorCode.SCARD_S_SUCCESS) retVal = Marshal.PtrToStringUni(openCard.lpstrRdr);

            Marshal.FreeHGlobal(openCard.lpstrRdr);
            Marshal.FreeHGlobal(openCard.lpstrCard);
            Marshal.FreeHGlobal(openCardPtr);
            return retVal;
        }

        private void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                // Release happens only when a context was established, and it happens once.
                if (_hContext != IntPtr.Zero)
                {
                    ReleaseContext();
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        private void ThrowIfDisposed()
        {
            if (_disposedValue) throw new ObjectDisposedException(nameof(WinSCard));
        }

        internal static bool IsCardAvailable(SCARD_CARD_STATE state)
        {
            // A card counts as available only when present and held neither shared nor exclusively
            // by another connection.
            return state.HasFlag(SCARD_CARD_STATE.PRESENT) && 
                   !state.HasFlag(SCARD_CARD_STATE.INUSE) && 
                   !state.HasFlag(SCARD_CARD_STATE.EXCLUSIVE);
        }

        private sealed class StatusPoller
        {
            public WinSCard Owner;
            public bool timeouted;

            public StatusPoller()
            {
            }

            internal void OnTimeout(object state)
            {
                timeouted = true;
            }

            internal SCARD_CARD_STATE WaitForStateChange(SCARD_READERSTATE[] readerState)
            {
                WinSCardPInvoke.SCardGetStatusChange(Owner._hContext, (uint)Owner.WaitForCardCheckTimeoutInterval.TotalMilliseconds, readerState, 1);
                // The reported state becomes the new current state, so the next call waits for a
                // change from it rather than returning at once.
                readerState[0].m_dwCurrentState = readerState[0].m_dwEventState;
                return readerState[0].m_dwCurrentState;
            }
        }
    }
}
