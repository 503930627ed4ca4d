/*
 * Unsigned status codes, held as uint constants.
 */
namespace DalneVo.Minidriver
{
    public class DortelorMinidriverStatuses
    {
        public const uint NO_ERROR = 0x0;
        /// <summary>
        /// The high bit is set, so this needs uint.
        /// </summary>
        public const uint SCARD_E_INSUFFICIENT_BUFFER = 0x80100008;
        public const uint ISSUER_CERT_NOT_FOUND = 0x490;
    }


}
