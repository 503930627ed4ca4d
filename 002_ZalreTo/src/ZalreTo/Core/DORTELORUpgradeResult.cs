namespace ZalreTo.Core;

/// <summary>
/// Values must match the native result codes exactly. OK is 0 and errors start at 8001. ERR_UNKOWN
/// (-1) and ERR_UNKNOWN (8022) are different values.
/// </summary>
public enum DORTELORUpgradeResult
{
	ERR_UNKOWN = -1,

	OK = 0,                // === ERR_NO_ERROR - ok

	/// <summary>
	/// RunExternalInstallerUsingIM treats this the same as OK and does not log it as a failure.
	/// </summary>
	TERMINATE_APP = 7999, // specific result for BK - is threated as ok from BK point of view

	ERR_CRYPT_CONTEXT = 8001,    // unable to acquire context
	ERR_CRYPTOAPI = 8002,        // Error during CryptoAPI call
	ERR_PRIVATE_KEY = 8003,      // private key is not installed
	ERR_HASH_CREATE = 8004,      // error during hash object creation
	ERR_HASH_DATA = 8005,        // error during hash computing
	ERR_HASH_SIGN = 8006,        // error during signature create
	ERR_OUT_OF_MEM = 8007,       // out of memory
	ERR_HASH_COPY = 8008,        // unable to copy hash value
	ERR_LOG = 8009,              // unable to write log
	ERR_BAD_LOG_LEVEL = 8010,    // bad log level
	ERR_BAD_HASH_LENGTH = 8011,  // bad hash length
	ERR_BAD_HASH = 8012,         // bad hash
	ERR_FILE_OPEN = 8013,        // cannot open file
	ERR_FILE_READ = 8014,        // cannot read from file
	ERR_HASH_GET = 8015,         // cannot get hash from computer
	ERR_XML_WRITER = 8016,       // error during XML document creation
	ERR_BAD_ANSWER = 8017,       // bad answer from server (cannot be parsed or is empty)
	ERR_REPO_UPDATE = 8018,      // repository update failed
	ERR_UTF8 = 8019,             // invalid utf8 character
	ERR_ERROR_ANSWER = 8020,     // server responded in invalid way
	ERR_CONNECTION = 8021,       // connection failed
	ERR_UNKNOWN = 8022,          // unknown error
	ERR_BAD_PARAM = 8023,        // bad param
	ERR_TOO_LONG_PATH = 8024,    // too long path
	ERR_PATH_NO_EXISTS = 8025,   // path type does not match
	ERR_FILELIST = 8026,         // filelist is not valid
	ERR_SYSTEM_PATH = 8027,      // cannot get windows path
	/// <summary>
	/// This is the code ZalreToErrorCodes.DortelorUpgradeLoadConfig refers to.
	/// </summary>
	ERR_NO_CONFIG = 8028,        // config not found (msg)
	ERR_DOWNLOAD_PATH = 8029,    // download path does not exists or is empty string
	ERR_COPY_DLL = 8030,         // unable to copy dll
	ERR_BAD_CONFIG = 8031,       // bad config
	ERR_BACKUP_FAILED = 8032,	// pokud nelze zalohovat
	ERR_RUN_UPDATE_PROCCESS_FAILED = 8033,
}
