/*
 * Checks the unmanaged string buffers. UTF-8 and wide buffers hold the text plus a zero terminator
 * and read back unchanged, and the wide byte length depends on the platform. Null input, and empty
 * UTF-8 input, give a zero pointer, while empty wide text gets a buffer that holds only the
 * terminator.
 */
using System.Runtime.InteropServices;
using System.Text;
using DORTELOR.NET.Interop;
using Xunit;

namespace Security.Tests;

public class InteropTests
{
    [Fact]
    public void Utf8StringGivesAZeroTerminatedBufferThatReadsBack()
    {
        using var s = new UTF8String("héllo wörld");
        var bytes = new byte[s.UnmanagedLength];
        Marshal.Copy(s, bytes, 0, bytes.Length);
        // "héllo wörld" has 11 characters, but é and ö take two bytes each, so the expected buffer
        // is 13 + 1 = 14 bytes.
        Assert.Equal(Encoding.UTF8.GetBytes("héllo wörld").Append((byte)0), bytes);
        Assert.Equal("héllo wörld", UTF8String.PtrToString(s));
    }

    [Fact]
    public void Utf8StringGivesNoBufferForNullOrEmptyAndReadsZeroAsNull()
    {
        Assert.Equal(0, (nint)new UTF8String(null));
        Assert.Equal(0, (nint)new UTF8String(""));
        Assert.Null(UTF8String.PtrToString(0));
    }

    [Fact]
    public void WideStringGivesAZeroTerminatedBufferThatReadsBack()
    {
        using var s = new WideString("žluťoučký");
        var charSize = OperatingSystem.IsWindows() ? 2 : 4;
        // "žluťoučký" is 9 characters, so the buffer is 10 × 2 = 20 bytes on Windows and 10 × 4 =
        // 40 elsewhere.
        Assert.Equal((9 + 1) * charSize, s.UnmanagedLength);
        // The last two bytes are zero under either character size, so this read works on both
        // platforms.
        Assert.Equal(0, Marshal.ReadInt16(s, s.UnmanagedLength - 2));
        Assert.Equal("žluťoučký", WideString.PtrToString(s));
    }

    [Fact]
    public void WideStringGivesATerminatorOnlyBufferForEmptyAndNoneForNull()
    {
        using var empty = new WideString("");
        Assert.NotEqual(0, (nint)empty);
        Assert.Equal("", WideString.PtrToString(empty));
        Assert.Equal(0, (nint)new WideString(null));
        Assert.Null(WideString.PtrToString(0));
    }
}
