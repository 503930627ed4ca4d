using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace DORTELOR.NET.Interop
{

    /// <summary>
    /// P/Invoke interop class for w-strings
    /// </summary>
    [DebuggerDisplay("{GetDebuggerDisplay(),nq}")]
    public sealed class WideString : IDisposable
    {
        /// <summary>
        /// This is chosen once per process: 2-byte UTF-16 units on Windows, 4-byte UTF-32
        /// elsewhere.
        /// </summary>
        private static readonly Encoding _encoding = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? Encoding.Unicode : Encoding.UTF32;

        private bool _disposedValue;

        /// <summary>
        /// Creates wide-char interop buffer.
        /// </summary>
        public unsafe WideString(string value)
        {
            // Only null skips allocation. Unlike UTF8String, "" still gets a buffer holding just
            // the terminator, so native code sees a valid empty string.
            if (value == null)
            {
                Value = null;
                IntPtr = UnmanagedLength = 0;
                return;
            }

            try
            {
                Value = value;

                // An empty string contributes no bytes, so the buffer is terminator-only.
                if (value == "")
                {
                    UnmanagedLength = 0;
                }
                else
                {
                    UnmanagedLength = _encoding.GetByteCount(value);
                }
                // The terminator is a whole wide character of WideCharSize zero bytes. For
                // example, "ab" in UTF-32 is 8 bytes plus WideCharSize.
                UnmanagedLength += UnsafeUtils.WideCharSize;

                IntPtr = Marshal.AllocHGlobal(UnmanagedLength);
                // This zeroes the final WideCharSize bytes before encoding. GetBytes is limited to
                // the space in front of them, so they stay zero.
                for (int i = 0; i < UnsafeUtils.WideCharSize; i++)
                {
                    ((byte*)IntPtr)[UnmanagedLength - 1 - i] = 0;
                }

                fixed (char* p = value)
                {
                    _encoding.GetBytes(p, value.Length, (byte*)IntPtr, UnmanagedLength - UnsafeUtils.WideCharSize);
                }
            }
            catch
            {
                Marshal.FreeHGlobal(IntPtr);
                throw;
            }
        }

        /// <summary>
        /// Pointer value.
        /// </summary>
        public nint IntPtr { get; private set; }

        /// <summary>
        /// Length of unmanaged buffer.
        /// </summary>
        public int UnmanagedLength { get; private set; }

        /// <summary>
        /// Managed copy of string.
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// Output managed value.
        /// </summary>
        public override string ToString()
        {
            return Value ?? "";
        }

        /// <summary>
        /// Create a wide-char interop wrapper
        /// </summary>
        public static implicit operator WideString(string v)
        {
            return new WideString(v);
        }

        /// <summary>
        /// P/Invoke interop: Pointer to wide-char buffer.
        /// </summary>
        public static implicit operator nint(WideString v)
        {
            return v.IntPtr;
        }

        /// <summary>
        /// Compare values based on dereferenced managed values.
        /// </summary>
        public static bool operator ==(WideString left, WideString right)
        {
            // Here null and "" are different values, so a wrapper of null is not equal to a
            // wrapper of "". A null reference still equals a wrapper of null.
            if (left?.Value != right?.Value)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compare values based on dereferenced managed values.
        /// </summary>
        public static bool operator !=(WideString left, WideString right)
        {
            return !(left == right);
        }

        private void Dispose(bool disposing)
        {
            // Repeated calls do nothing. The pointer and length are zeroed so later conversions to
            // nint yield 0, while Value is kept.
            if (!_disposedValue)
            {
                if (IntPtr != 0)
                {
                    Marshal.FreeHGlobal(IntPtr);
                    IntPtr = UnmanagedLength = 0;
                }

                _disposedValue = true;
            }
        }

        /// <summary>
        /// Deallocate the unmanaged buffer in <see cref="IntPtr"/>.
        /// </summary>
        ~WideString()
        {
            Dispose(false);
        }

        /// <summary>
        /// Deallocate the unmanaged buffer in <see cref="IntPtr"/>.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Compares based on dereferenced managed values.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is WideString value))
            {
                return false;
            }

            // A disposed wrapper never equals a live one. Length is compared before the text.
            if (_disposedValue != value._disposedValue)
            {
                return false;
            }

            if (UnmanagedLength != value.UnmanagedLength)
            {
                return false;
            }

            if (!string.Equals(Value, value.Value))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Compares based on dereferenced managed values.
        /// </summary>
        public override int GetHashCode()
        {
            // A null Value hashes to 0. The hash changes on dispose because UnmanagedLength
            // becomes 0.
            return (UnmanagedLength.GetHashCode() + (Value?.GetHashCode())).GetValueOrDefault();
        }

        /// <summary>
        /// Convert from wide-character pointer to managed string.
        /// </summary>
        public unsafe static string PtrToString(nint ptr)
        {
            // A zero pointer maps to null, not to an empty string.
            if (ptr == 0)
            {
                return null;
            }

            var length = UnsafeUtils.__wcslen(ptr);
            // length counts wide characters; GetString takes their bytes, using the same platform
            // encoding as the constructor.
            return _encoding.GetString((byte*)ptr, length * UnsafeUtils.WideCharSize);
        }

        private string GetDebuggerDisplay()
        {
            return Value;
        }
    }
}
