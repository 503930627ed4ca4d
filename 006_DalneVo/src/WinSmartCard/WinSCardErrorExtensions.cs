/*
 * Turns a nonzero WinSCard status code into a WinSCardException naming the calling member, which
 * the compiler fills in when methodName is omitted.
 */
namespace DalneVo.WinSmartCard
{
    static class WinSCardErrorExtensions
    {
        public static void ThrowIfFailed(this int errorCode, [System.Runtime.CompilerServices.CallerMemberName] string methodName = null)
        {
            if (errorCode != 0)
            {
                throw new WinSCardException(methodName, errorCode);
            }
        }
    }
}
