using System;
using System.Runtime.InteropServices;

namespace DalneVo.Minidriver
{
    /// <summary>
    /// The minidriver CARD_DATA structure in its published field order, up to the four property
    /// functions of version 6.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CardData
    {
        /// <summary>
        /// Sequential layout makes field order the native order. Adding, removing or moving any
        /// field shifts every later offset. The IntPtr fields make the size differ between 32- and
        /// 64-bit processes.
        /// </summary>
        public uint dwVersion;
        public IntPtr pbAtr;
        /// <summary>
        /// The byte count of the ATR that pbAtr points to.
        /// </summary>
        public uint cbAtr;
        public IntPtr pwszCardName;
        public IntPtr pfnCspAlloc;
        public IntPtr pfnCspReAlloc;
        public IntPtr pfnCspFree;
        public IntPtr pfnCspCacheAddFile;
        public IntPtr pfnCspCacheLookupFile;
        public IntPtr pfnCspCacheDeleteFile;
        public IntPtr pvCacheContext;
        public IntPtr pfnCspPadData;
        public IntPtr hSCardCtx;
        public IntPtr hScard;
        public IntPtr pvVendorSpecific;
        public IntPtr pfnCardDeleteContext;
        public IntPtr pfnCardQueryCapabilities;
        public IntPtr pfnCardDeleteContainer;
        public IntPtr pfnCardCreateContainer;
        public IntPtr pfnCardGetContainerInfo;
        public IntPtr pfnCardAuthenticatePin;
        public IntPtr pfnCardGetChallenge;
        public IntPtr pfnCardAuthenticateChallenge;
        public IntPtr pfnCardUnblockPin;
        public IntPtr pfnCardChangeAuthenticator;
        public IntPtr pfnCardDeauthenticate;
        public IntPtr pfnCardCreateDirectory;
        public IntPtr pfnCardDeleteDirectory;
        /// <summary>
        /// The two unused slots must stay; without them every function pointer from
        /// pfnCardCreateFile on would be read at the wrong offset.
        /// </summary>
        public IntPtr pvUnused3;
        public IntPtr pvUnused4;
        public IntPtr pfnCardCreateFile;
        public IntPtr pfnCardReadFile;
        public IntPtr pfnCardWriteFile;
        public IntPtr pfnCardDeleteFile;
        public IntPtr pfnCardEnumFiles;
        public IntPtr pfnCardGetFileInfo;
        public IntPtr pfnCardQueryFreeSpace;
        public IntPtr pfnCardQueryKeySizes;
        public IntPtr pfnCardSignData;
        public IntPtr pfnCardRSADecrypt;
        public IntPtr pfnCardConstructDHAgreement;
        public IntPtr pfnCardDeriveKey;
        public IntPtr pfnCardDestroyDHAgreement;
        public IntPtr pfnCspGetDHAgreement;
        public IntPtr pfnCardGetChallengeEx;
        public IntPtr pfnCardAuthenticateEx;
        public IntPtr pfnCardChangeAuthenticatorEx;
        public IntPtr pfnCardDeauthenticateEx;
        public IntPtr pfnCardGetContainerProperty;
        public IntPtr pfnCardSetContainerProperty;
        public IntPtr pfnCardGetProperty;
        public IntPtr pfnCardSetProperty;
    }
}
