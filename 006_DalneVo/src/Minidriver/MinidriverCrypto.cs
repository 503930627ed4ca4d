/*
 * Implements smart-card crypto operations for one card reader in two ways. The Windows CNG smart
 * card key storage provider (NCrypt) is used to read the card number, key containers and
 * certificates. A native minidriver's CardData function table is used to read and write container
 * and card properties such as certificate requests, certificates, default key type and key-origin
 * proofs. The reader is kept in ReaderName, and several methods fill it through ChooseReader when
 * it is blank. Minidriver methods share one sequence: allocate CardData, get a card context from
 * the native wrapper matching the process bitness, bind CardData's function pointers as delegates,
 * map the container name to an index, call the property function, then destroy the context and
 * free the buffer in finally. The Async methods run the synchronous ones on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using DalneVo.Exceptions;
using DalneVo.Utils;
using DalneVo.WinSmartCard;
using PInvoke;
using static PInvoke.NCrypt;

namespace DalneVo.Minidriver
{
	/// <summary>
	/// ReaderName is the only mutable state, and methods that call ChooseReader may set it.
	/// Concurrent calls on one instance, including the Async wrappers, can therefore share or
	/// overwrite the chosen reader.
	/// </summary>
	public class MinidriverCrypto : ISCardCrypto
	{
		/// <summary>
		/// Win32 "element not found" status. ImportCert compares the driver's return value against
		/// it to decide whether the issuer certificate must be imported first, and
		/// ImportCertificateWithPrivateKey uses it to decide when to delete the key it just
		/// imported.
		/// </summary>
		private const uint ERROR_NOT_FOUND = 1168;
		/// <summary>
		/// Smart card status returned when a caller's buffer is too small. ExportRequest and
		/// GetCardInfoQSCD retry with a larger buffer when they receive it.
		/// </summary>
		private const uint SCARD_E_INSUFFICIENT_BUFFER = 0x80100008;

		#region CapiRedirectorMethods

		/// <summary>
		/// A null or blank reader name is resolved lazily. Only the methods that call ChooseReader
		/// resolve it; the other minidriver methods pass ReaderName to the native context call as
		/// it is.
		/// </summary>
		public MinidriverCrypto(string readerName = null)
		{
			ReaderName = readerName;
		}

		public string ReaderName
		{
			get;
			set;
		}

		/// <summary>
		/// The NCrypt provider name is opened for every CNG-based query. The same provider is used
		/// through CngProvider.MicrosoftSmartCardKeyStorageProvider in FindContainerAndImportCert.
		/// </summary>
		public string ProviderName => "Microsoft Smart Card Key Storage Provider";

		/// <summary>
		/// Scopes the provider to ReaderName through the SmartCardReader property before reading
		/// the card GUID. Without that scope the provider would choose its own card.
		/// </summary>
		public string GetCardNumber()
		{
			try
			{
				if (string.IsNullOrWhiteSpace(ReaderName))
					ChooseReader();

				using (var provider = NCryptOpenStorageProvider(ProviderName))
				{
					if (!string.IsNullOrWhiteSpace(ReaderName))
						NCryptSetProperty(provider, "SmartCardReader", ReaderName);
					// Read silently, so no UI is shown. For example, bytes 0x0A, 0xFF give "0A-FF"
					// from BitConverter and "0AFF" after the dashes are removed.
					byte[] data = NCryptGetProperty(provider, "SmartCardGuid", NCryptGetPropertyFlags.NCRYPT_SILENT_FLAG);
					// The card number is the binary card GUID written as hex digits.
					return BitConverter.ToString(data).Replace("-", "");
				}
			}
			catch (SecurityStatusException se)
			{
				// Every failure leaves this method as a Win32Exception. NCrypt failures carry the
				// native status; any other exception carries its HResult.
				throw new Win32Exception((int)se.NativeErrorCode);
			}
			catch (Exception e)
			{
				throw new Win32Exception(e.HResult);
			}
		}

		/// <summary>
		/// Maps each provider name reported by NCrypt to its position in the enumeration. A failed
		/// enumeration status yields an empty dictionary instead of an exception.
		/// </summary>
		public IDictionary<string, int> GetAllProviders()
		{
			IntPtr pEnumProvider = IntPtr.Zero;
			try
			{
				var res = NCryptEnumStorageProviders(out var pcProvider, out pEnumProvider);
				var providers = new Dictionary<string, int>();
				if (res != SECURITY_STATUS.ERROR_SUCCESS)
					return providers;

				// The provider names come back as a contiguous native array. Entry i starts i
				// times the marshalled struct size past the base pointer; with a size of s, entry
				// 2 starts 2*s bytes in.
				for (int i = 0; i < pcProvider; ++i)
				{
					var providerName = Marshal.PtrToStructure<NCryptProviderName>(pEnumProvider + (i * Marshal.SizeOf(typeof(NCryptProviderName))));
					// Dictionary.Add throws ArgumentException on a repeated name. That exception
					// reaches the caller unchanged through the rethrowing catch below.
					providers.Add(providerName.Name, i);
				}
				return providers;
			}
			catch (SecurityStatusException se)
			{
				throw new Win32Exception((int)se.NativeErrorCode);
			}
			catch (Exception)
			{
				throw;
			}
			finally
			{
				// The provider array is owned by NCrypt and is freed here on every path once it
				// has been allocated.
				if (pEnumProvider != IntPtr.Zero)
					NCryptFreeBuffer(pEnumProvider);
			}
		}

		/// <summary>
		/// Lists container names on the selected card. Reader scoping here goes through the scope
		/// string from GetFullReaderName, not the SmartCardReader property. Returns null rather
		/// than an empty list when no named container is found, so callers must check for null.
		/// </summary>
		public IList<string> GetKeyContainers()
		{
			IntPtr ptrKeyContainer = IntPtr.Zero;
			IntPtr pEnumState = IntPtr.Zero;
			var containers = new List<string>();
			try
			{
				if (string.IsNullOrWhiteSpace(ReaderName))
					ChooseReader();

				using (var provider = NCryptOpenStorageProvider(ProviderName))
				{
					SECURITY_STATUS status;
					// NCryptEnumKeys keeps its position in pEnumState and returns a non-success
					// status once no keys remain, which ends the loop. That end status is not
					// treated as an error.
					while ((status = NCryptEnumKeys(provider, GetFullReaderName(), out ptrKeyContainer, ref pEnumState)) == SECURITY_STATUS.ERROR_SUCCESS)
					{
						var container = Marshal.PtrToStructure<NCryptKeyName>(ptrKeyContainer);
						NCryptFreeBuffer(ptrKeyContainer);
						// Zeroing the pointer after freeing it keeps the finally block from
						// freeing the same key-name buffer a second time.
						ptrKeyContainer = IntPtr.Zero;
						if (!string.IsNullOrWhiteSpace(container.Name))
							containers.Add(container.Name);
					};
				}
				return containers.Count > 0 ? containers : null;
			}
			catch (SecurityStatusException se)
			{
				throw new Win32Exception((int)se.NativeErrorCode);
			}
			catch (Exception e)
			{
				throw new Win32Exception(e.HResult);
			}
			finally
			{
				// Both enumeration buffers are owned by NCrypt; each key name is freed once read, and
				// what is left is freed here.
				if (ptrKeyContainer != IntPtr.Zero)
					NCryptFreeBuffer(ptrKeyContainer);
				if (pEnumState != IntPtr.Zero)
					NCryptFreeBuffer(pEnumState);
			}
		}

		/// <summary>
		/// Returns the card's user certificate store, or null when that store is empty.
		/// </summary>
		public X509Certificate2Collection GetCertificates()
		{
			return GetCertificatesByGroup("SmartCardUserCertStore");
		}

		/// <summary>
		/// Returns the card's root certificate store, or null when that store is empty.
		/// </summary>
		public X509Certificate2Collection GetCardRootCertificates()
		{
			return GetCertificatesByGroup("SmartcardRootCertStore");
		}

		/// <summary>
		/// Collects the certificate stored with the container's exchange key and with its signature
		/// key. That gives at most two entries, and null when neither key has one.
		/// </summary>
		public IList<X509Certificate2> GetKeyContainersCertificates(string containerName)
		{
			if (string.IsNullOrEmpty(containerName) || string.IsNullOrWhiteSpace(containerName))
				throw new ArgumentNullException("containerName is null, empty or whitespace");

			var certificates = new List<X509Certificate2>();
			try
			{
				if (string.IsNullOrWhiteSpace(ReaderName))
					ChooseReader();

				using (var provider = NCryptOpenStorageProvider(ProviderName))
				{
					if (!string.IsNullOrWhiteSpace(ReaderName))
						NCryptSetProperty(provider, "SmartCardReader", ReaderName);

					// A failure to open either key spec is swallowed, so a container holding only
					// one of the two keys still yields that key's certificate.
					try
					{
						using (var key = NCryptOpenKey(provider, containerName, LegacyKeySpec.AT_KEYEXCHANGE))
						{
							byte[] certData = NCryptGetProperty(key, "SmartCardKeyCertificate");
							if (certData != null)
								certificates.Add(new X509Certificate2(certData));
						}
					}
					catch (SecurityStatusException)
					{
					}

					try
					{
						using (var key = NCryptOpenKey(provider, containerName, LegacyKeySpec.AT_SIGNATURE))
						{
							byte[] certData = NCryptGetProperty(key, "SmartCardKeyCertificate");
							if (certData != null)
								certificates.Add(new X509Certificate2(certData));
						}
					}
					catch (SecurityStatusException)
					{
					}
				}
			}
			catch (SecurityStatusException se)
			{
				throw new Win32Exception((int)se.NativeErrorCode);
			}
			catch (Exception e)
			{
				throw new Win32Exception(e.HResult);
			}
			return certificates.Count > 0 ? certificates : null;
		}

		#endregion CapiRedirectorMethods

		#region MinidriverMethods

		/// <summary>
		/// Writes the request text, encoded as UTF-8, into the container's certificate-request
		/// property through the minidriver. Returns true on success; a driver error throws a
		/// Win32Exception with the driver's code. ReaderName is used as it stands here, without
		/// ChooseReader.
		/// </summary>
		public bool ImportRequest(string request, string containerName, KeySpec keySpec)
		{
			if (string.IsNullOrEmpty(request) || string.IsNullOrWhiteSpace(request))
				throw new ArgumentNullException("request is null, empty or whitespace");

			if (string.IsNullOrEmpty(containerName) || string.IsNullOrWhiteSpace(containerName))
				throw new ArgumentNullException("containerName is null, empty or whitespace");

			uint ret = 0;
			// The native context call fills this unmanaged buffer with a CardData structure,
			// including the function pointers used below. The buffer must stay allocated until the
			// context is destroyed in finally.
			IntPtr pCardData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CardData)));
			var getCtxPerformed = false;
			try
			{
				// The minidriver wrapper is chosen by process bitness, because a process can only
				// load native code of its own architecture. The flag is set only after a
				// successful call, so a failed context is never destroyed.
				if (Environment.Is64BitProcess)
				{
					ret = DortelorSsMinidriverx64.DORTELORSecureStoreMinidriver_GetCardContext(ReaderName, pCardData);
					if (ret != (uint)Win32ErrorCode.ERROR_SUCCESS)
						throw new Win32Exception((int)ret);
					getCtxPerformed = true;
				}
				else
				{
					ret = DortelorSsMinidriverx86.DORTELORSecureStoreMinidriver_GetCardContext(ReaderName, pCardData);
					if (ret != (uint)Win32ErrorCode.ERROR_SUCCESS)
						throw new Win32Exception((int)ret);
					getCtxPerformed = true;
				}

				if (pCardData == IntPtr.Zero) return false;

				// Copies the function table out of native memory. Each pointer is then bound to a
				// delegate whose declared signature must match the native function, because
				// GetDelegateForFunctionPointer does not check it.
				var data = Marshal.PtrToStructure<CardData>(pCardData);
				var pfnCardGetProperty = Marshal.GetDelegateForFunctionPointer<pfnCardGetProperty>(data.pfnCardGetProperty);

				uint cbData = 0;
				var containerNameBuffer = Encoding.Unicode.GetBytes(containerName);
				// The container name is sent as UTF-16 in the data buffer for the container-index
				// property. After the call, the first byte of that same buffer is read as the
				// container index.
				ret = pfnCardGetProperty(pCardData, DortelorMinidriverPropertyidentifiers.CP_CONTAINER_INDEX, containerNameBuffer, (uint)containerNameBuffer.Length, out cbData, 0);
				if (ret != (uint)Win32ErrorCode.ERROR_SUCCESS)
					throw new Win32Exception((int)ret);
				byte bContainerIndex = containerNameBuffer[0];

				var requestBytes = Encoding.UTF8.GetBytes(request);
				var fn = Marshal.GetDelegateForFunctionPointer<pfnCardSetContainerProperty>(data.pfnCardSetContainerProperty);
				ret = fn(pCardData, bContainerIndex, DortelorMinidriverPropertyidentifiers.CCP_CERT_REQUEST, requestBytes, (uint)requestBytes.Length, 0);

				if (ret != (uint)Win32ErrorCode.ERROR_SUCCESS)
					throw new Win32Exception((int)ret);

				return true;
			}
			catch (SecurityStatusException se)
			{
				if (se is Win32Exception)
					throw;
				throw new Win32Exception((int)se.NativeErrorCode);
			}
			catch (Exception e)
			{
				// Win32Exceptions keep their driver code. Any other exception is replaced by a
				// DalneVoException that carries only the original message.
				if (e is Win32Exception)
					throw;
				throw new DalneVoException(e.Message);
			}
			finally
			{
				// The context is destroyed before the CardData buffer is freed, because destroying
				// it uses that buffer.
				if (getCtxPerformed)
				{
					if (Environment.Is64BitProcess)
						DortelorSsMinidriverx64.DORTELORSecureStoreMinidriver_DestoryContext(pCardData);
					else
						DortelorSsMinidriverx86.DORTELORSecureStoreMinidriver_DestoryContext(pCardData);
				}
				if (pCardData != IntPtr.Zero)
					Marshal.FreeHGlobal(pCardData);
			}
		}

		/// <summary>
		/// Reads the container's certificate-request property back and returns exactly the number
		/// of bytes the driver reports.
		/// </summary>
		public byte[] ExportRequest(string containerName, KeySpec keySpec)
		{
			if (string.IsNullOrEmpty(containerName) || string.IsNullOrWhiteSpace(containerName))
				throw new ArgumentNullException("containerName is null, empty or whitespace");

			uint ret = 0;
			IntPtr pCardData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CardData)));
			var getCtxPerformed = false;
			try
			{
				if (Environment.Is64BitProcess)
				{
					ret = DortelorSsMinidriverx64.DORTELORSecureStoreMinidriver_GetCardContext(ReaderName, pCardData);
					if (ret != (uint)Win32ErrorCode.ERROR_SUCCESS)
						throw new Win32Exception((int)ret);
					getCtxPerformed = true;
				}
				else
				{
					ret = DortelorSsMinidriverx86.DORTELORSecureStoreMinidriver_GetCardContext(ReaderName, pCardData);
					if (ret != (uint)Win32ErrorCode.ERROR_SUCCESS)
						throw new Win32Exception((int)ret);
					getCtxPerformed = true;
				}

				if (pCardData == IntPtr.Zero) return null;

				var data = Marshal.PtrToStructure<CardData>(pCardData);
				var pfnCardGetProperty = Marshal.GetDelegateForFunctionPointer<pfnCardGetProperty>(data.pfnCardGetProperty);

				uint cbData = 0;
				var containerNameBuffer = Encoding.Unicode.GetBytes(containerName);
				ret = pfnCardGetProperty(pCardData, DortelorMinidriverPropertyidentifiers.CP_CONTAINER_INDEX, containerNameBuffer, (uint)containerNameBuffer.Length, out cbData, 0);
				if (ret != (uint)Win32ErrorCode.ERROR_SUCCESS)
					throw new Win32Exception((int)ret);
				byte bContainerIndex = containerNameBuffer[0];

				// The first attempt uses a 10 KiB buffer.
				var requestBytes = new byte[10 * 1024];
				var fn = Marshal.GetDelegateForFunctionPointer<pfnCardGetContainerProperty>(data.pfnCardGetContainerProperty);
				ret = fn(pCardData, bContainerIndex, DortelorMinidriverPropertyidentifiers.CCP_CERT_REQUEST, requestBytes, (uint)requestBytes.Length, out cbData, 0);

				// When 10 KiB is too small, the driver has reported the needed length in cbData.
				// The buffer is resized to exactly that length and the read is retried once.
				if (ret == SCARD_E_INSUFFICIENT_BUFFER)
				{
					requestBytes = new byte[cbData];
					ret = fn(pCardData, bContainerIndex, DortelorMinidriverPropertyidentifiers.CCP_CERT_REQUEST, requestBytes, (uint)requestBytes.Length, out cbData, 0);
				}
				if (ret != (uint)Win32ErrorCode.ERROR_SUCCESS)
					throw new Win32Exception((int)ret);

				// Trims the buffer to the reported length. For example, a 700-byte request read
				// into the 10 KiB buffer returns 700 bytes.
				return requestBytes.Take((int)cbData).ToArray();
			}
			catch (SecurityStatusException se)
			{
				if (se is Win32Exception)
					throw;
				throw new Win32Exception((int)se.NativeErrorCode);
			}
			catch (Exception e)
			{
				if (e is Win32Exception)
					throw;
				throw new DalneVoException(e.Message);
			}
			finally
			{
				if (getCtxPerformed)
				{
					if (Environment.Is64BitProcess)
						DortelorSsMinidriverx64.DORTELORSecureStoreMinidriver_DestoryContext(pCardData);
					else
						DortelorSsMinidriverx86.DORTELORSecureStoreMinidriver_DestoryContext(pCardData);
				}
				if (pCardData != IntPtr.Zero)
					Marshal.FreeHGlobal(pCardData);
			}
		}

		/// <summary>
		/// Writes a DER certificate into the container's certificate property. On success it
		/// returns 0. When the driver reports not-found and issuer data is given, it imports that
		/// issuer as a root certificate and retries once, throwing if the retry fails. Any other
		/// driver code is returned as an int rather than thrown, so callers must check the result.
		/// </summary>
		public int ImportCert(string containerName, byte[] certDer, KeySpec keySpec, byte[] issuerIcf = null)
		{
			if (string.IsNullOrEmpty(containerName) || string.IsNullOrWhiteSpace(containerName))
				throw new ArgumentNullException("containerName is null, empty or whitespace");

			if (certDer == null || certDer.Length == 0)
				throw new ArgumentNullException("certDer is null");

			try
			{
				if (string.IsNullOrWhiteSpace(ReaderName))
					ChooseReader();

				// The inner try/finally destroys the context and frees the buffer before the outer
				// catches translate the error, so cleanup runs whether the method returns or
				// throws.
				IntPtr pCardData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CardData)));
				bool getCtxPerformed = false;
				try
				{
					uint ret = 0;
					if (Environment.Is64BitProcess)
						ret = DortelorSsMinidriverx64.DORTELORSecureStoreMinidriver_GetCardContext(ReaderName, pCardData);
					else
						ret = DortelorSsMinidriverx86.DORTELORSecureStoreMinidriver_GetCardContext(ReaderName, pCardData);
					if (ret != (uint)Win32ErrorCode.ERROR_SUCCESS)
						throw new Win32Exception((int)ret);
					getCtxPerformed = true;
					var data = Marshal.PtrToStructure<CardData>(pCardData);
					var pfnCardGetProperty = Marshal.GetDelegateForFunctionPointer<pfnCardGetProperty>(data.pfnCardGetProperty);

					var containerNameBuffer = Encoding.Unicode.GetBytes(containerName);
					uint cbData = 0;
					ret = pfnCardGetProperty(pCardData, DortelorMinidriverPropertyidentifiers.CP_CONTAINER_INDEX, containerNameBuffer, (uint)containerNameBuffer.Length, out cbData, 0);
					if (ret != (uint)Win32ErrorCode.ERROR_SUCCESS)
						throw new Win32Exception((int)ret);
					byte bContainerIndex = containerNameBuffer[0];

					var fn = Marshal.GetDelegateForFunctionPointer<pfnCardSetContainerProperty>(data.pfnCardSetContainerProperty);
					// keySpec is passed as the flags argument of the container-property call.
					ret = fn(pCardData, bContainerIndex, "SmartCardKeyCertificate", certDer, (uint)certDer.Length, (uint)keySpec);
					if (ret == (uint)Win32ErrorCode.ERROR_SUCCESS)
						return (int)ret; //Cert import successfull
					else if (ERROR_NOT_FOUND == ret && issuerIcf != null)
					{ //Try to import the issuer cert and retry importing the cert
						var issuerCert = Marshal.GetDelegateForFunctionPointer<pfnCardSetProperty>(data.pfnCardSetProperty);
						// Loads the issuer data as a root certificate on the card with flags 0. If
						// that step fails, its code is thrown and the certificate is not retried.
						ret = issuerCert(pCardData, DortelorMinidriverPropertyidentifiers.CP_IMPORT_ROOT_CERT_DORTELOR, issuerIcf, (uint)issuerIcf.Length, 0x00000000);
						if (ret != (uint)Win32ErrorCode.ERROR_SUCCESS)
							throw new Win32Exception((int)ret);

						ret = fn(pCardData, bContainerIndex, "SmartCardKeyCertificate", certDer, (uint)certDer.Length, (uint)keySpec);
						if (ret == (uint)Win32ErrorCode.ERROR_SUCCESS)
							return (int)ret; //Cert import successfull
						throw new Win32Exception((int)ret);
					}
					else
						return (int)ret; // cert import unsuccessfull - we have a problem
				}
				finally
				{
					if (getCtxPerformed)
					{
						if (Environment.Is64BitProcess)
							DortelorSsMinidriverx64.DORTELORSecureStoreMinidriver_DestoryContext(pCardData);
						else
							DortelorSsMinidriverx86.DORTELORSecureStoreMinidriver_DestoryContext(pCardData);
					}
					Marshal.FreeHGlobal(pCardData);
				}
			}
			catch (SecurityStatusException se)
			{
				throw new Win32Exception((int)se.NativeErrorCode);
			}
			catch (Exception e)
			{
				// A Win32Exception thrown above keeps the driver's error code; other exceptions
				// are wrapped by their HResult.
				if (e is Win32Exception)
					throw;
				throw new Win32Exception(e.HResult);
			}
		}

		/// <summary>
		/// Reads the container's key-origin proof. Returns the raw bytes, or, when encoded is true,
		/// the output of the KeyProofParser encoder that matches the card version parsed from the
		/// proof. An unrecognised version throws UnsupportedCardVersionException, which the catch
		/// below turns into a Win32Exception by HResult.
		/// </summary>
		public byte[] GetCardInfoQSCD(bool encoded, string containerName, KeySpec keySpec)
		{
			if (string.IsNullOrWhiteSpace(containerName) || string.IsNullOrEmpty(containerName))
				throw new ArgumentNullException("containerName is null, empty or whitespace");

			uint ret = 0;
			IntPtr pCardData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CardData)));
			var getCtxPerformed = false;

			try
			{
				if (Environment.Is64BitProcess)
				{
					ret = DortelorSsMinidriverx64.DORTELORSecureStoreMinidriver_GetCardContext(ReaderName, pCardData);
					if (ret != (uint)Win32ErrorCode.ERROR_SUCCESS)
						throw new Win32Exception((int)ret);
				}
				else
				{
					ret = DortelorSsMinidriverx86.DORTELORSecureStoreMinidriver_GetCardContext(ReaderName, pCardData);
					if (ret != (uint)Win32ErrorCode.ERROR_SUCCESS)
						throw new Win32Exception((int)ret);
				}
				getCtxPerformed = true;

				var data = Marshal.PtrToStructure<CardData>(pCardData);
				var pfnCardGetProperty = Marshal.GetDelegateForFunctionPointer<pfnCardGetProperty>(data.pfnCardGetProperty);

				uint cbData = 0;
				var containerNameBuffer = Encoding.Unicode.GetBytes(containerName);
				ret = pfnCardGetProperty(pCardData, DortelorMinidriverPropertyidentifiers.CP_CONTAINER_INDEX, containerNameBuffer, (uint)containerNameBuffer.Length, out cbData, 0);

				if (ret != (uint)Win32ErrorCode.ERROR_SUCCESS)
					throw new Win32Exception((int)ret);

				byte bContainerIndex = containerNameBuffer[0];
				// The proof is first read into 1 KiB. On an insufficient-buffer status it is read
				// again into a fixed 5 KiB buffer, and the reported cbData is not used to size
				// that second buffer.
				byte[] pdData = new byte[1024];
				cbData = 0;

				var fn = Marshal.GetDelegateForFunctionPointer<pfnCardGetContainerProperty>(data.pfnCardGetContainerProperty);
				ret = fn(pCardData, bContainerIndex, DortelorMinidriverPropertyidentifiers.CCP_KEY_ORIGIN_PROOF, pdData, (uint)pdData.Length, out cbData, 0);
				if (ret == SCARD_E_INSUFFICIENT_BUFFER)
				{
					pdData = new byte[5 * 1024];
					ret = fn(pCardData, bContainerIndex, DortelorMinidriverPropertyidentifiers.CCP_KEY_ORIGIN_PROOF, pdData, (uint)pdData.Length, out cbData, 0);
					if (ret != (uint)Win32ErrorCode.ERROR_SUCCESS)
						throw new Win32Exception((int)ret);
				}
				else
				if (ret != (uint)Win32ErrorCode.ERROR_SUCCESS)
					throw new Win32Exception((int)ret);

				// ArrayHelper checks the whole buffer, not only the reported length. An
				// InvalidDataException raised here leaves the method as a Win32Exception with its
				// HResult.
				if (ArrayHelper.ArrayIsEmpty(pdData))
					throw new System.IO.InvalidDataException("Key proof is empty array");

				// Keeps only the cbData bytes the driver wrote. For example, a 300-byte proof read
				// into the 1 KiB buffer yields 300 bytes.
				var pdOut = pdData.Take((int)cbData).ToArray();
				if (encoded)
				{
					var cardVer = KeyProofParser.GetCardVersion(pdOut);
					if (cardVer == CardVersion.St35 || cardVer == CardVersion.St37)
						return KeyProofParser.EncodeStarcos35or37Proof(pdOut, cardVer);
					else if (cardVer == CardVersion.St30)
						return KeyProofParser.EncodeStarcos30Proof(pdOut);
					else
						throw new UnsupportedCardVersionException("Unsupported version of card");
				}
				return pdOut;
			}
			catch (SecurityStatusException se)
			{
				throw new Win32Exception((int)se.NativeErrorCode);
			}
			catch (Exception e)
			{
				if (e is Win32Exception)
					throw;
				throw new Win32Exception(e.HResult);
			}
			finally
			{
				if (getCtxPerformed)
				{
					if (Environment.Is64BitProcess)
						DortelorSsMinidriverx64.DORTELORSecureStoreMinidriver_DestoryContext(pCardData);
					else
						DortelorSsMinidriverx86.DORTELORSecureStoreMinidriver_DestoryContext(pCardData);
				}
				if (pCardData != IntPtr.Zero)
					Marshal.FreeHGlobal(pCardData);
			}
		}

		/// <summary>
		/// Finds the card container whose public key matches the certificate, then imports the
		/// certificate there. Returns false when there are no containers, when no key matches, or
		/// when the key algorithm is neither RSA nor EC.
		/// </summary>
		public bool FindContainerAndImportCert(byte[] certDer, byte[] issuerIcf = null)
		{
			if (certDer == null)
				throw new ArgumentNullException("certDer", "certDer cannot be null");

			if (string.IsNullOrEmpty(ReaderName) || string.IsNullOrWhiteSpace(ReaderName))
				ChooseReader();

			var containers = GetKeyContainers();
			// The certificate is parsed before the container check. Bytes that do not form a valid
			// certificate therefore throw here even when the card has no containers.
			var x509 = new X509Certificate2(certDer);
			if (containers == null)
				return false;

			string containerName = null;

			// The public key algorithm OID selects the matching path: rsaEncryption for RSA,
			// id-ecPublicKey for elliptic-curve keys.
			var algOid = x509.PublicKey.Oid.Value;

			if (algOid == "1.2.840.113549.1.1.1") //RSA
			{
				using (var rsa = x509.GetRSAPublicKey())
				{
					var params1 = rsa.ExportParameters(false);
					foreach (var container in containers)
					{
						// Opens each container by name through the smart card KSP and skips keys
						// of another algorithm. For RSA, a key matches when both its modulus and
						// its public exponent equal the certificate's byte for byte, and the first
						// match wins.
						using (var cngKey = CngKey.Open(container, CngProvider.MicrosoftSmartCardKeyStorageProvider))
						{
							if (cngKey == null) continue;
							if (cngKey.Algorithm != CngAlgorithm.Rsa) continue;

							using (var rsaKey = new RSACng(cngKey))
							{
								var params2 = rsaKey.ExportParameters(false);
								if (params1.Modulus.SequenceEqual(params2.Modulus) && params1.Exponent.SequenceEqual(params2.Exponent))
								{
									containerName = container;
									break;
								}
							}
						}
					}
				}
			}
			else if (algOid == "1.2.840.10045.2.1") // ECC 
			{
				var params1 = x509.GetECDsaPublicKey().ExportParameters(false);
				foreach (var container in containers)
				{
					using (var cngKey = CngKey.Open(container, CngProvider.MicrosoftSmartCardKeyStorageProvider))
					{
						if (cngKey == null) continue;
						// EC containers are accepted whether they are grouped as ECDSA or ECDH,
						// and both are read through ECDsaCng to export the public point.
						if (cngKey.AlgorithmGroup != CngAlgorithmGroup.ECDsa &&
							cngKey.AlgorithmGroup != CngAlgorithmGroup.ECDiffieHellman
							) continue;

						using (var ecc = new ECDsaCng(cngKey))
						{
							var params2 = ecc.ExportParameters(false);
							if (CompareEccKeysParams(params1, params2))
							{
								containerName = container;
								break;
							}
						}
					}
				}
			}

			if (!string.IsNullOrWhiteSpace(containerName))
			{
				try
				{
					// The signature key spec is tried first, and any failure there is swallowed.
					// The exchange key spec is tried second, and its failure is rethrown to the
					// caller.
					int res = ImportCert(containerName, x509.RawData, KeySpec.AT_SIGNATURE, issuerIcf);
					if (res != (int)Win32ErrorCode.ERROR_SUCCESS)
						throw new Win32Exception(res);
					return true;
				}
				catch (Exception) { }

				try
				{
					int res = ImportCert(containerName, x509.RawData, KeySpec.AT_KEYEXCHANGE, issuerIcf);
					if (res != (int)Win32ErrorCode.ERROR_SUCCESS)
						throw new Win32Exception(res);

					return true;
				}
				catch (Exception)
				{
					throw;
				}
			}
			return false;
		}

		/// <summary>
		/// Gathers every container's certificates into one collection. Unlike GetCertificates, it
		/// returns an empty collection, never null, when nothing is found.
		/// </summary>
		public X509Certificate2Collection GetCertificatesWithoutPrivateKey()
		{
			X509Certificate2Collection certs = new X509Certificate2Collection();
			var arContainerNames = GetKeyContainers();
			if (arContainerNames == null)
				return certs;
			foreach (var containerName in arContainerNames)
			{
				IList<X509Certificate2> arcert = GetKeyContainersCertificates(containerName);
				if (arcert != null && arcert.Count > 0)
					certs.AddRange(arcert.ToArray());
			}
			return certs;
		}

		/// <summary>
		/// Sets the card-wide default signature key type as a single-byte property through the
		/// minidriver. With no catch block, a context or driver failure reaches the caller as the
		/// Win32Exception thrown here or as the original exception.
		/// </summary>
		public bool SetDefaultSignatureKeyType(DefaultSignatureKeyType defaultSignatureKeyType)
		{
			if (string.IsNullOrEmpty(ReaderName) || string.IsNullOrWhiteSpace(ReaderName))
				ChooseReader();

			IntPtr pCardData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CardData)));
			var getCtxPerformed = false;
			try
			{
				uint ret;
				if (Environment.Is64BitProcess)
					ret = DortelorSsMinidriverx64.DORTELORSecureStoreMinidriver_GetCardContext(ReaderName, pCardData);
				else
					ret = DortelorSsMinidriverx86.DORTELORSecureStoreMinidriver_GetCardContext(ReaderName, pCardData);
				if (ret != (uint)Win32ErrorCode.ERROR_SUCCESS)
					throw new Win32Exception((int)ret);
				getCtxPerformed = true;

				var data = Marshal.PtrToStructure<CardData>(pCardData);
				var setCardProperty = Marshal.GetDelegateForFunctionPointer<pfnCardSetProperty>(data.pfnCardSetProperty);

				// Only the low byte of the enum value is sent, so any value above 255 is
				// truncated.
				var defaultSignatureKeyTypeProp = new byte[] { (byte)defaultSignatureKeyType };
				var res = setCardProperty(pCardData, DortelorMinidriverPropertyidentifiers.CP_DEFAULT_SIGNATURE_KEY_TYPE, defaultSignatureKeyTypeProp, (uint)defaultSignatureKeyTypeProp.Length, 0x00000000);
				if (res != (uint)Win32ErrorCode.ERROR_SUCCESS)
					throw new Win32Exception((int)res);

				return true;
			}
			finally
			{
				if (getCtxPerformed)
				{
					if (Environment.Is64BitProcess)
						DortelorSsMinidriverx64.DORTELORSecureStoreMinidriver_DestoryContext(pCardData);
					else
						DortelorSsMinidriverx86.DORTELORSecureStoreMinidriver_DestoryContext(pCardData);
				}

				if (pCardData != IntPtr.Zero)
					Marshal.FreeHGlobal(pCardData);
			}
		}

		/// <summary>
		/// Imports the private key through SharedCrypto, then the certificate into the key
		/// container it reports. Returns the ImportCert code, which is 0 on success.
		/// </summary>
		public int ImportCertificateWithPrivateKey(X509Certificate2 certWithPrivKey)
		{
			if (string.IsNullOrWhiteSpace(ReaderName))
				ChooseReader();
			if (string.IsNullOrWhiteSpace(ReaderName))
				throw new DalneVoException("No SmartCardReaderSelected");

			string keyName;
			if (!SharedCrypto.ImportPrivKey(certWithPrivKey, ProviderName, ReaderName, out keyName))
				throw new DalneVoException("Certificate priv key import failed!!!");

			// No issuer data is passed here. A not-found result from the driver therefore comes
			// back as a return code, not through the issuer-import retry.
			var retVal = ImportCert(keyName, certWithPrivKey.RawData, KeySpec.NONE);
			// On not-found the key pair just imported is deleted, so the card is not left holding
			// a key without its certificate. Any other non-zero code keeps the key.
			if (retVal == (int)ERROR_NOT_FOUND)
				SharedCrypto.DeleteKeyPair(ProviderName, ReaderName, keyName);
			return retVal;
		}

		#endregion

		#region interface implementation

		/// <summary>
		/// Each Async wrapper runs its synchronous method on a thread pool thread. Exceptions
		/// surface when the task is awaited, and any ChooseReader dialog is shown from that pool
		/// thread.
		/// </summary>
		public Task<byte[]> ExportRequestAsync(string containerName, KeySpec keySpec)
		{
			return Task.Run(() => ExportRequest(containerName, keySpec));
		}

		public Task<IDictionary<string, int>> GetAllProvidersAsync()
		{
			return Task.Run(() => GetAllProviders());
		}

		public Task<byte[]> GetCardInfoQSCDAsync(bool encoded, string containerName, KeySpec keySpec)
		{
			return Task.Run(() => GetCardInfoQSCD(encoded, containerName, keySpec));
		}

		public Task<string> GetCardNumberAsync()
		{
			return Task.Run(() => GetCardNumber());
		}

		public Task<X509Certificate2Collection> GetCertificatesAsync()
		{
			return Task.Run(() => GetCertificates());
		}

		public Task<IList<string>> GetKeyContainersAsync()
		{
			return Task.Run(() => GetKeyContainers());
		}

		public Task<IList<X509Certificate2>> GetKeyContainersCertificatesAsync(string containerName)
		{
			return Task.Run(() => GetKeyContainersCertificates(containerName));
		}

		public Task<int> ImportCertAsync(string containerName, byte[] certDer, KeySpec keySpec, byte[] issuerIcf = null)
		{
			return Task.Run(() => ImportCert(containerName, certDer, keySpec, issuerIcf));
		}

		public Task<bool> ImportRequestAsync(string request, string containerName, KeySpec keySpec)
		{
			return Task.Run(() => ImportRequest(request, containerName, keySpec));
		}

		public Task<bool> FindContainerAndImportCertAsync(byte[] certDer, byte[] issuerIcf = null)
		{
			return Task.Run(() => FindContainerAndImportCert(certDer, issuerIcf));
		}

		public Task<X509Certificate2Collection> GetCertificatesWithoutPrivateKeyAsync()
		{
			return Task.Run(() => GetCertificatesWithoutPrivateKey());
		}

		public Task<int> ImportCertificateWithPrivateKeyAsync(X509Certificate2 certWithPrivKey)
		{
			return Task.Run(() => ImportCertificateWithPrivateKey(certWithPrivKey));
		}

		public Task<X509Certificate2Collection> GetCardRootCertificatesAsync()
		{
			return Task.Run(() => GetCardRootCertificates());
		}

		#endregion

		#region internal methods

		/// <summary>
		/// Reports whether any of the listed minidriver libraries exists in the Windows system
		/// directory. It checks file presence only and does not load anything.
		/// </summary>
		internal static bool IsMinidriver()
		{
			var minidriverLibraries = new List<string>
			{
				"DORTELORSecureStoreMinidriver.dll",
				"DORTELORSecureStoreMinidriver_64.dll",
				"DORTELORSecureStoreMinidriverd.dll",
				"DORTELORSecureStoreMinidriverd_64.dll"
			};
			var systemDirectory = Environment.SystemDirectory;
			foreach (var library in minidriverLibraries)
			{
				if (File.Exists(systemDirectory + @"\" + library))
					return true;
			}
			return false;
		}

		#endregion internal methods

		#region private methods

		/// <summary>
		/// Turns a bare reader name into the NCrypt scope form. For example, "Reader 0" becomes
		/// "\\.\Reader 0\". A name that already contains the prefix, or a null or empty one, is
		/// returned unchanged.
		/// </summary>
		private string GetFullReaderName()
		{
			if (
				!string.IsNullOrEmpty(ReaderName) &&
				!ReaderName.Contains(@"\\.\")
				)
				return @"\\.\" + ReaderName + @"\";
			return ReaderName;
		}

		/// <summary>
		/// Prefixes a container name with the reader scope. For example, reader "Reader 0" and
		/// container "c1" give "\\.\Reader 0\c1". Names that already contain the prefix pass
		/// through unchanged.
		/// </summary>
		private string GetFullContainerName(string containerName)
		{
			if (
				!string.IsNullOrEmpty(containerName) &&
				!containerName.Contains(@"\\.\")
				)
				return GetFullReaderName() + containerName;
			return containerName;
		}

		/// <summary>
		/// Sets ReaderName from the smart card subsystem. A single listed reader is taken directly;
		/// zero readers, several readers, or a null list lead to the selection dialog.
		/// </summary>
		private void ChooseReader()
		{
			var ws = new WinSCard();
			try
			{
				ws.EstablishContext();
				var readers = ws.ListReaders();
				if (readers != null && readers.Length == 1)
					ReaderName = readers[0];
				else
					ReaderName = ws.SelectCardReaderUsingDialog();
			}
			finally
			{
				// Releases the context even when listing or the dialog throws.
				ws.ReleaseContext();
			}
		}

		/// <summary>
		/// Two EC keys match when the X and Y coordinates of their public point are byte-for-byte
		/// equal. The curve field of the parameters is not compared.
		/// </summary>
		private bool CompareEccKeysParams(ECParameters pubKeyParams_cert, ECParameters pubKeyParams_container)
		{
			if (!pubKeyParams_cert.Q.X.SequenceEqual(pubKeyParams_container.Q.X))
				return false;

			if (!pubKeyParams_cert.Q.Y.SequenceEqual(pubKeyParams_container.Q.Y))
				return false;

			return true;
		}

		/// <summary>
		/// Reads a card property whose value is a native certificate store handle and opens that
		/// store to read its certificates. Returns null when the store holds none.
		/// </summary>
		private X509Certificate2Collection GetCertificatesByGroup(string keyStorageProperty)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(ReaderName))
					ChooseReader();

				var retVal = new X509Certificate2Collection();

				using (var provider = NCryptOpenStorageProvider(ProviderName))
				{
					if (!string.IsNullOrWhiteSpace(ReaderName))
						NCryptSetProperty(provider, "SmartCardReader", ReaderName);

					var data = NCryptGetProperty(provider, keyStorageProperty);
					IntPtr hValue = IntPtr.Zero;
					// The property bytes hold a pointer-sized handle, so 8 bytes are read in a
					// 64-bit process and 4 bytes in a 32-bit one.
					if (IntPtr.Size == 8)
						hValue = new IntPtr((long)BitConverter.ToUInt64(data, 0));
					else
						hValue = new IntPtr((long)BitConverter.ToUInt32(data, 0));
					using (var st = new X509Store(hValue))
					{
						// The collection is taken before the store is disposed, so the returned
						// certificates do not depend on the store staying open.
						retVal = st.Certificates;
					}
				}
				return retVal.Count > 0 ? retVal : null;
			}
			catch (SecurityStatusException se)
			{
				throw new Win32Exception((int)se.NativeErrorCode);
			}
			catch (Exception e)
			{
				throw new Win32Exception(e.HResult);
			}
		}

		#endregion private methods

		#region Callbacks
		/// <summary>
		/// Delegates for the minidriver's CardData function pointers use stdcall and pass property
		/// names as UTF-16 strings. pfnCardGetContainerProperty and pfnCardGetProperty return the
		/// written length through their out parameter.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		private delegate UInt32 pfnCardGetContainerProperty(IntPtr cardData, byte bContainerIndex, [MarshalAs(UnmanagedType.LPWStr)]string wszProperty, byte[] pbData, uint cbData, out UInt32 pdwDataLen, UInt32 dwFlags);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		private delegate UInt32 pfnCardGetProperty(IntPtr pCardData, [MarshalAs(UnmanagedType.LPWStr)]string wszProperty, byte[] pbData, uint cbData, out UInt32 pdwDataLen, UInt32 dwFlags);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		private delegate uint pfnCardSetContainerProperty(IntPtr cardData, byte bContainerIndex, [MarshalAs(UnmanagedType.LPWStr)]string wszProperty, byte[] pbData, uint cbData, uint dwFlags);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		private delegate uint pfnCardSetProperty(IntPtr cardData, [MarshalAs(UnmanagedType.LPWStr)]string wszProperty, byte[] pbdata, uint cbDataLen, uint dwFlags);

		#endregion Callbacks
	}
}
