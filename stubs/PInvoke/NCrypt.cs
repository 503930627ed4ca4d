// Stand-in for PInvoke.NCrypt: these functions do not call ncrypt.dll, they stand in for the
// Smart Card Key Storage Provider with its card, on the virtual card (VirtualCard.cs).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace PInvoke
{
    public enum NCryptOpenStorageProviderFlags { None = 0 }
    public enum NCryptGetPropertyFlags { None = 0, NCRYPT_SILENT_FLAG = 0x40 }
    public enum NCryptSetPropertyFlags { None = 0 }
    public enum NCryptOpenKeyFlags { None = 0 }
    public enum NCryptCreatePersistedKeyFlags { None = 0 }
    public enum NCryptFinalizeKeyFlags { None = 0 }
    public enum NCryptDeleteKeyFlags { None = 0 }
    public enum LegacyKeySpec : uint { None = 0, AT_KEYEXCHANGE = 1, AT_SIGNATURE = 2 }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NCryptProviderName
    {
        public string Name;
        public string Comment;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NCryptKeyName
    {
        public string Name;
        public string AlgId;
        public LegacyKeySpec LegacyKeySpec;
        public uint Flags;
    }

    public class SafeProviderHandle : SafeHandle
    {
        internal SafeProviderHandle() : base(IntPtr.Zero, true) => SetHandle((IntPtr)1);
        internal string Reader;
        public override bool IsInvalid => handle == IntPtr.Zero;
        protected override bool ReleaseHandle() => true;
    }

    public class SafeKeyHandle : SafeHandle
    {
        internal SafeKeyHandle() : base(IntPtr.Zero, true) => SetHandle((IntPtr)1);
        internal string Container;
        internal LegacyKeySpec Spec;
        internal string Algorithm;
        internal byte[] PendingBlob;
        internal bool Pending;
        public override bool IsInvalid => handle == IntPtr.Zero;
        protected override bool ReleaseHandle() => true;
    }

    public static class NCrypt
    {
        public const string MS_SMART_CARD_KEY_STORAGE_PROVIDER = "Microsoft Smart Card Key Storage Provider";

        /// <summary>
        /// What frees the strings the marshaller allocated inside a buffer handed out.
        /// </summary>
        private static readonly ConcurrentDictionary<IntPtr, Action> Strings = new ConcurrentDictionary<IntPtr, Action>();

        private static IntPtr Allocate<T>(params T[] items)
        {
            var size = Marshal.SizeOf<T>();
            var buffer = Marshal.AllocHGlobal(Math.Max(1, size * items.Length));
            for (var i = 0; i < items.Length; i++)
                Marshal.StructureToPtr(items[i], buffer + i * size, false);
            Strings[buffer] = () =>
            {
                for (var i = 0; i < items.Length; i++)
                    Marshal.DestroyStructure<T>(buffer + i * size);
            };
            return buffer;
        }

        private static void Check(SECURITY_STATUS status)
        {
            if (status != SECURITY_STATUS.ERROR_SUCCESS) throw new SecurityStatusException(status);
        }

        public static SafeProviderHandle NCryptOpenStorageProvider(string pszProviderName, NCryptOpenStorageProviderFlags dwFlags = NCryptOpenStorageProviderFlags.None)
        {
            if (pszProviderName != MS_SMART_CARD_KEY_STORAGE_PROVIDER || !VirtualCard.Present)
                throw new SecurityStatusException(SECURITY_STATUS.NTE_PROV_DLL_NOT_FOUND);
            return new SafeProviderHandle();
        }

        /// <summary>
        /// Lists the providers this stand-in answers for: the smart card one, while a card is there.
        /// </summary>
        public static SECURITY_STATUS NCryptEnumStorageProviders(out int pdwProviderCount, out IntPtr ppProviderList)
        {
            var names = VirtualCard.Present ? new[] { MS_SMART_CARD_KEY_STORAGE_PROVIDER } : new string[0];
            pdwProviderCount = names.Length;
            ppProviderList = Allocate(names.Select(n => new NCryptProviderName { Name = n, Comment = n }).ToArray());
            return SECURITY_STATUS.ERROR_SUCCESS;
        }

        /// <summary>
        /// Frees what the stand-in handed out, with the strings inside it.
        /// </summary>
        public static SECURITY_STATUS NCryptFreeBuffer(IntPtr pvInput)
        {
            if (Strings.TryRemove(pvInput, out var freeStrings)) freeStrings();
            Marshal.FreeHGlobal(pvInput);
            return SECURITY_STATUS.ERROR_SUCCESS;
        }

        /// <summary>
        /// Walks the containers of the card in the reader the scope names, one key a call; the
        /// state counts the keys handed out.
        /// </summary>
        public static SECURITY_STATUS NCryptEnumKeys(SafeProviderHandle hProvider, string pszScope, out IntPtr ppKeyName, ref IntPtr ppEnumState)
        {
            ppKeyName = IntPtr.Zero;
            if (!VirtualCard.InReader(pszScope, out _)) return SECURITY_STATUS.SCARD_E_UNKNOWN_READER;
            if (ppEnumState == IntPtr.Zero)
            {
                ppEnumState = Marshal.AllocHGlobal(sizeof(int));
                Marshal.WriteInt32(ppEnumState, 0);
            }
            var index = Marshal.ReadInt32(ppEnumState);
            var containers = VirtualCard.Containers;
            if (index >= containers.Length) return SECURITY_STATUS.NTE_NO_MORE_ITEMS;
            Marshal.WriteInt32(ppEnumState, index + 1);
            var spec = File.Exists(VirtualCard.KeyFile(containers[index], 2, "key")) ? LegacyKeySpec.AT_SIGNATURE : LegacyKeySpec.AT_KEYEXCHANGE;
            ppKeyName = Allocate(new NCryptKeyName { Name = containers[index], AlgId = "RSA", LegacyKeySpec = spec });
            return SECURITY_STATUS.ERROR_SUCCESS;
        }

        public static SafeKeyHandle NCryptOpenKey(SafeProviderHandle hProvider, string pszKeyName, LegacyKeySpec dwLegacyKeySpec = LegacyKeySpec.None, NCryptOpenKeyFlags dwFlags = NCryptOpenKeyFlags.None)
        {
            Check(NCryptOpenKey(hProvider, out var key, pszKeyName, dwLegacyKeySpec, dwFlags));
            return key;
        }

        /// <summary>
        /// Opens the key pair of the given spec (any pair for None) in a container of the card.
        /// </summary>
        public static SECURITY_STATUS NCryptOpenKey(SafeProviderHandle hProvider, out SafeKeyHandle phKey, string pszKeyName, LegacyKeySpec dwLegacyKeySpec, NCryptOpenKeyFlags dwFlags)
        {
            phKey = null;
            if (!VirtualCard.InReader(pszKeyName, out var container) || container == "") return SECURITY_STATUS.NTE_BAD_KEYSET;
            var specs = dwLegacyKeySpec == LegacyKeySpec.None ? new[] { LegacyKeySpec.AT_KEYEXCHANGE, LegacyKeySpec.AT_SIGNATURE } : new[] { dwLegacyKeySpec };
            var found = specs.Where(s => File.Exists(VirtualCard.KeyFile(container, (uint)s, "key"))).ToArray();
            if (found.Length == 0) return SECURITY_STATUS.NTE_BAD_KEYSET;
            phKey = new SafeKeyHandle { Container = container, Spec = found[0] };
            return SECURITY_STATUS.ERROR_SUCCESS;
        }

        /// <summary>
        /// A new key in a container that is not on the card yet; it is written when finalized. A
        /// key without a legacy spec is kept as the key-exchange pair.
        /// </summary>
        public static SECURITY_STATUS NCryptCreatePersistedKey(SafeProviderHandle hProvider, out SafeKeyHandle phKey, string pszAlgId, string pszKeyName, LegacyKeySpec dwLegacyKeySpec, NCryptCreatePersistedKeyFlags dwFlags)
        {
            phKey = null;
            if (!VirtualCard.InReader(pszKeyName, out var container) || container == "") return SECURITY_STATUS.NTE_INVALID_PARAMETER;
            if (Directory.Exists(Path.Combine(VirtualCard.Folder, container))) return SECURITY_STATUS.NTE_EXISTS;
            var spec = dwLegacyKeySpec == LegacyKeySpec.None ? LegacyKeySpec.AT_KEYEXCHANGE : dwLegacyKeySpec;
            phKey = new SafeKeyHandle { Container = container, Spec = spec, Algorithm = pszAlgId, Pending = true };
            return SECURITY_STATUS.ERROR_SUCCESS;
        }

        public static SECURITY_STATUS NCryptFinalizeKey(SafeKeyHandle hKey, NCryptFinalizeKeyFlags dwFlags)
        {
            if (!hKey.Pending) return SECURITY_STATUS.NTE_BAD_KEY;
            Directory.CreateDirectory(Path.Combine(VirtualCard.Folder, hKey.Container));
            File.WriteAllBytes(VirtualCard.KeyFile(hKey.Container, (uint)hKey.Spec, "key"), hKey.PendingBlob ?? Encoding.ASCII.GetBytes(hKey.Algorithm));
            hKey.Pending = false;
            return SECURITY_STATUS.ERROR_SUCCESS;
        }

        public static SECURITY_STATUS NCryptDeleteKey(SafeKeyHandle hKey, NCryptDeleteKeyFlags dwFlags)
        {
            var folder = Path.Combine(VirtualCard.Folder, hKey.Container);
            if (!Directory.Exists(folder)) return SECURITY_STATUS.NTE_BAD_KEYSET;
            Directory.Delete(folder, true);
            hKey.Dispose();
            return SECURITY_STATUS.ERROR_SUCCESS;
        }

        /// <summary>
        /// SmartCardReader on a provider picks the reader; it must be the card's.
        /// </summary>
        public static void NCryptSetProperty(SafeHandle hObject, string pszProperty, string pbInput, NCryptSetPropertyFlags dwFlags = NCryptSetPropertyFlags.None)
        {
            if (!(hObject is SafeProviderHandle provider) || pszProperty != "SmartCardReader")
                throw new SecurityStatusException(SECURITY_STATUS.NTE_NOT_SUPPORTED);
            if (!VirtualCard.Present) throw new SecurityStatusException(SECURITY_STATUS.SCARD_E_NO_SMARTCARD);
            if (pbInput != VirtualCard.Reader) throw new SecurityStatusException(SECURITY_STATUS.SCARD_E_UNKNOWN_READER);
            provider.Reader = pbInput;
        }

        /// <summary>
        /// A private key blob set on a key that is not finalized yet.
        /// </summary>
        public static SECURITY_STATUS NCryptSetProperty(SafeHandle hObject, string pszProperty, byte[] pbInput, int cbInput, NCryptSetPropertyFlags dwFlags)
        {
            if (!(hObject is SafeKeyHandle key) || !key.Pending) return SECURITY_STATUS.NTE_NOT_SUPPORTED;
            key.PendingBlob = pbInput.Take(cbInput).ToArray();
            return SECURITY_STATUS.ERROR_SUCCESS;
        }

        /// <summary>
        /// SmartCardGuid of a provider is the card's 16-byte GUID; SmartCardKeyCertificate of a key is
        /// the certificate stored for its spec. A certificate store handle cannot be had here.
        /// </summary>
        public static byte[] NCryptGetProperty(SafeHandle hObject, string pszProperty, NCryptGetPropertyFlags dwFlags = NCryptGetPropertyFlags.None)
        {
            if (!VirtualCard.Present) throw new SecurityStatusException(SECURITY_STATUS.SCARD_E_NO_SMARTCARD);
            if (hObject is SafeProviderHandle && pszProperty == "SmartCardGuid")
                return VirtualCard.Guid;
            if (hObject is SafeKeyHandle key && pszProperty == "SmartCardKeyCertificate")
            {
                var file = VirtualCard.KeyFile(key.Container, (uint)key.Spec, "cer");
                if (!File.Exists(file)) throw new SecurityStatusException(SECURITY_STATUS.NTE_NOT_FOUND);
                return File.ReadAllBytes(file);
            }
            throw new SecurityStatusException(SECURITY_STATUS.NTE_NOT_SUPPORTED);
        }
    }
}
