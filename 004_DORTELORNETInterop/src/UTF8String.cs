using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace DORTELOR.NET.Interop
{

    /// <summary>
    /// P/Invoke interop class for UTF-8 strings
    /// </summary>
    [DebuggerDisplay("{GetDebuggerDisplay(),nq}")]
    public sealed class UTF8String : IDisposable
    {
        private bool _disposedValue;

        /// <summary>
        /// Creates UTF-8 interop buffer.
        /// </summary>
        public unsafe UTF8String(string value)
        {
            // A null or empty string gets no buffer, so native code receives a zero pointer and
            // Value stays null in both cases.
            if (string.IsNullOrEmpty(value))
            {
                Value = null;
                IntPtr = UnmanagedLength = 0;
                return;
            }

            try
            {
                Value = value;
                // One extra byte holds the terminating zero. For example, "héllo" encodes to 6
                // bytes, so 7 are allocated.
                UnmanagedLength = Encoding.UTF8.GetByteCount(value) + 1;

                IntPtr = Marshal.AllocHGlobal(UnmanagedLength);
                ((byte*)IntPtr)[UnmanagedLength - 1] = 0;

                fixed (char* p = value)
                {
                    Encoding.UTF8.GetBytes(p, value.Length, (byte*)IntPtr, UnmanagedLength - 1);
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
        /// Create a UTF-8 interop wrapper
        /// </summary>
        public static implicit operator UTF8String(string v)
        {
            return new UTF8String(v);
        }

        /// <summary>
        /// P/Invoke interop: Pointer to UTF-8 char buffer.
        /// </summary>
        public static implicit operator nint(UTF8String v)
        {
            return v.IntPtr;
        }

        /// <summary>
        /// Compare values based on dereferenced managed values.
        /// </summary>
        public static bool operator ==(UTF8String left, UTF8String right)
        {
            // This compares only Value, ignoring disposal and length. A null reference equals a
            // wrapper of null or "", since both give a null Value.
            if (left?.Value != right?.Value)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compare values based on dereferenced managed values.
        /// </summary>
        public static bool operator !=(UTF8String left, UTF8String right)
        {
            return !(left == right);
        }

        private void Dispose(bool disposing)
        {
            // Repeated calls do nothing. Zeroing the pointer and length makes later conversions to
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
        ~UTF8String()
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
            if (!(obj is UTF8String value))
            {
                return false;
            }

            // A disposed wrapper never equals a live one, even when both hold the same text.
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
            // A null Value makes the sum null, which maps to 0. Disposing sets UnmanagedLength to
            // 0, so the hash changes then.
            return (UnmanagedLength.GetHashCode() + (Value?.GetHashCode())).GetValueOrDefault();
        }

        /// <summary>
        /// Convert from UTF-8 pointer to managed string.
        /// </summary>
        public unsafe static string PtrToString(nint ptr)
        {
            // A zero pointer maps to null, not to an empty string.
            if (ptr == 0)
            {
                return null;
            }

            var length = UnsafeUtils.__strlen(ptr);
            return Encoding.UTF8.GetString((byte*)ptr, length);
        }

        private string GetDebuggerDisplay()
        {
            return Value;
        }
    }
}
