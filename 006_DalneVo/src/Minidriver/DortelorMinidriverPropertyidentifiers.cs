/*
 * Groups fixed, human-readable string keys as internal constants. Each value is a distinct
 * literal, so callers compare or pass them by exact text. Editing a literal changes which key it
 * matches.
 */
using System.Security.Cryptography;

namespace DalneVo.Minidriver
{
    class DortelorMinidriverPropertyidentifiers
    {
        internal const string CCP_CERT_REQUEST = "DORTELOR SecureStore Minidriver cert request";
        internal const string CCP_KEY_ORIGIN_PROOF= "DORTELOR SecureStore Minidriver Key origin proof";
        internal const string CP_CONTAINER_INDEX = "DORTELOR SecureStore Minidriver container index";
        /// <summary>
        /// These two import keys differ only in their trailing format word, so they select separate
        /// entries.
        /// </summary>
        internal const string CP_IMPORT_ROOT_CERT_DORTELOR = "DORTELOR SecureStore Minidriver import root cert DORTELOR format";
        internal const string CP_IMPORT_ROOT_CERT_DER = "DORTELOR SecureStore Minidriver import root cert DER";
        internal const string CP_DEFAULT_SIGNATURE_KEY_TYPE = "DORTELOR SecureStore Minidriver default signature key type";
    }
}
