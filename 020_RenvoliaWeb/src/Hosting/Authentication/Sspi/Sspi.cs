namespace Renvolia.Web.Hosting.Authentication.Sspi
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using System.Security;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>
	/// Provides a thin set of PInvoke bindings and definitions for a handful of Win32 api calls that handle SSPI authentication.
	/// The user is responsible for marshelling the arguments and secreting away the handles
	/// in the correct safe handle subclasses.
	/// </summary>
	public static class Sspi
	{
		#region -- Structures --

		/// <summary>
		/// Mirrors the native SecBuffer: size, type, then data pointer. Sequential layout and this
		/// field order must match it exactly.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct SecBuffer
		{
			public int Count;
			public BufferType Type;
			public IntPtr TokenPointer;

			public SecBuffer(int count, BufferType type)
			{
				this.Count = count;
				this.Type = type;
				this.TokenPointer = IntPtr.Zero;
			}

			public SecBuffer(int count, BufferType type, IntPtr token)
			{
				this.Count = count;
				this.Type = type;
				this.TokenPointer = token;
			}
		}

		/// <summary>
		/// Mirrors the native buffer descriptor: version, buffer count, pointer to the SecBuffer
		/// array.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct SecBufferDesc
		{
			public uint Version;  // Version number
			public uint Count;  // Number of buffers
			public IntPtr Buffers;  // Pointer to array of buffers

			public SecBufferDesc(uint count)
			{
				this.Version = 0; // SECBUFFER_VERSION;
				this.Count = count;
				this.Buffers = IntPtr.Zero;
			}

			/// <summary>
			/// Buffers must point to exactly one SecBuffer, since Count is fixed at 1.
			/// </summary>
			public SecBufferDesc(IntPtr buffer)
			{
				this.Version = 0; // SECBUFFER_VERSION;
				this.Count = 1;
				this.Buffers = buffer;
			}

			public SecBufferDesc(uint version, uint count, IntPtr buffers)
			{
				this.Version = version;
				this.Count = count;
				this.Buffers = buffers;
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct SecPkgCredentialsNames
		{
			public IntPtr sUserNames; // LPWSTR
		}

		/// <summary>
		/// Field order and widths must match the native package info exactly. Name and Comment are
		/// native string pointers.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct SecPkgInfo
		{
			public uint Capabilities;
			public ushort Version;
			public ushort RPCID;
			public uint MaxToken;
			public IntPtr Name;
			public IntPtr Comment;
		}

		/// <summary>
		/// Two pointer-sized halves of a native credential or context handle; both zero means no
		/// handle.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct SecurityHandle
		{
			public IntPtr dwLower;
			public IntPtr dwUpper;

			public bool IsEmpty => this.dwLower == IntPtr.Zero && this.dwUpper == IntPtr.Zero;

			public void Clear()
			{
				this.dwLower = IntPtr.Zero;
				this.dwUpper = IntPtr.Zero;
			}
		}

		#endregion

		#region -- Safe Handles --

		/// <summary>
		/// The SafeHandle's own pointer always stays Zero; the real handle lives in m_handle.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		public class SafeFreeCredentials : SafeHandle
		{
			internal SecurityHandle m_handle;

			protected SafeFreeCredentials()
				: base(IntPtr.Zero, true)
			{
				m_handle = default;
			}

			/// <summary>
			/// A handle that is invalid is never passed to ReleaseHandle, so FreeCredentialsHandle
			/// runs only for credentials actually acquired.
			/// </summary>
			public override bool IsInvalid => this.IsClosed || m_handle.IsEmpty;

			protected override bool ReleaseHandle()
			{
				return UnsafeNativeMethods.FreeCredentialsHandle(ref m_handle) == SecurityStatus.OK;
			}

			public static unsafe SecurityStatus AcquireCredentials(string package, CredentialUse intent, out SafeFreeCredentials credential)
			{
				credential = new SafeFreeCredentials();

				// Making the native call in a finally under a constrained region keeps a thread
				// abort from landing between acquiring the handle and storing it.
				RuntimeHelpers.PrepareConstrainedRegions();
				SecurityStatus res;
				try
				{ }
				finally
				{
					res = UnsafeNativeMethods.AcquireCredentialsHandle(null, package, intent, null, IntPtr.Zero, null, null, ref credential.m_handle, out _);
				}

				if (res != SecurityStatus.OK)
				{
					// After a failed acquire the handle is marked invalid, so releasing it never
					// calls FreeCredentialsHandle.
					credential.SetHandleAsInvalid();
				}

				return res;
			}
		}

		#endregion

		#region -- Flags --

		/// <summary>
		/// Data representation passed to the accept call; Native is 0x10.
		/// </summary>
		public enum Endianness
		{
			Network = 0x00000000,
			Native = 0x00000010,
		}

		/// <summary>
		/// Bit values go to native code unchanged, so they must not be renumbered.
		/// </summary>
		[Flags]
		public enum InitContextFlags : uint
		{
			Zero = 0x00000000,
			Delegate = 0x00000001,
			MutualAuth = 0x00000002,
			ReplayDetect = 0x00000004,
			SequenceDetect = 0x00000008,
			Confidentiality = 0x00000010,
			UseSessionKey = 0x00000020,
			PromptForCreds = 0x00000040,
			UseSuppliedCreds = 0x00000080,
			AllocateMemory = 0x00000100,
			UseDCEStyle = 0x00000200,
			Datagram = 0x00000400,
			Connection = 0x00000800,
			CallLevel = 0x00001000,
			FragmentSupplied = 0x00002000,
			ExtendedError = 0x00004000,
			Stream = 0x00008000,
			Integrity = 0x00010000,
			Identify = 0x00020000,
			NullSession = 0x00040000,
			ManualCredValidation = 0x00080000,
			Reserved1 = 0x00100000,
			FragmentToFit = 0x00200000,
			Http = 0x10000000,
		}

		/// <summary>
		/// Used both for the requested flags and for the attributes the accept call returns; values
		/// go to native code unchanged.
		/// </summary>
		[Flags]
		public enum AcceptContextFlags : uint
		{
			Zero = 0x00000000,
			Delegate = 0x00000001,
			MutualAuth = 0x00000002,
			ReplayDetect = 0x00000004,
			SequenceDetect = 0x00000008,
			Confidentiality = 0x00000010,
			UseSessionKey = 0x00000020,
			AllocateMemory = 0x00000100,
			UseDceStyle = 0x00000200,
			Datagram = 0x00000400,
			Connection = 0x00000800,
			CallLevel = 0x00001000,
			ExtendedError = 0x00008000,
			Stream = 0x00010000,
			Integrity = 0x00020000,
			Licensing = 0x00040000,
			Identify = 0x00080000,
			AllowNullSession = 0x00100000,
			AllowNonUserLogons = 0x00200000,
			AllowContextReplay = 0x00400000,
			FragmentToFit = 0x00800000,
			FragmentSupplied = 0x00002000,
			NoToken = 0x01000000,
			Http = 0x10000000,
		}

		public enum BufferType : uint
		{
			Empty = 0,
			Data = 1, // Indicates packet data buffer
			Token = 2,
			Parameters = 3,
			Missing = 4,
			Extra = 5,
			Trailer = 6,
			Header = 7,
			Padding = 9,
			Stream = 10,
			MechList = 11,
			MechListSignature = 12,
			Target = 13,
			ChannelBindings = 14,
			ChangePassResponse = 15,
			TargetHost = 16,
			Alert = 17,
		}

		/// <summary>
		/// Both is Inbound | Outbound: 1 | 2 = 3.
		/// </summary>
		public enum CredentialUse : int
		{
			/// <summary>Prepare for both incoming and outgoing messages</summary>
			Both = 0x00000003,
			/// <summary>Prepare for incoming messages.</summary>
			Inbound = 0x00000001,
			/// <summary>Prepare for outgoing messages.</summary>
			Outbound = 0x00000002
		}

		/// <summary>
		/// Positive codes are informational: 590610 is 0x00090312. Negative codes are failures:
		/// -2146893048 is 0x80090308 as a signed int.
		/// </summary>
		public enum SecurityStatus : int
		{
			/// <summary>SEC_E_OK: message completed successfully</summary>
			OK = 0,

			/// <summary>SEC_I_COMPLETE_AND_CONTINUE: The client must finish building the message and then call the CompleteAuthToken function</summary>
			CompAndContinue = 590612,

			/// <summary>SEC_I_COMPLETE_NEEDED: The client must finish building the message and then complete the authentication process by calling the CompleteAuthToken function</summary>
			CompleteNeeded = 590611,

			/// <summary>SEC_I_CONTEXT_EXPIRED: The message sender's context has expired and can no longer be used to encrypt messages.</summary>
			ContextExpired = 590615,

			/// <summary>SEC_I_CONTINUE_NEEDED: The client must send the output token to the server and wait for a return token.</summary>
			ContinueNeeded = 590610,

			/// <summary>SEC_I_CREDENTIALS_NEEDED: Logon credentials are needed for authentication.</summary>
			CredentialsNeeded = 590624,

			/// <summary>SEC_I_RENEGOTIATE: The context must be renegotiated</summary>
			Renegotiate = 590625,

			/// <summary>SEC_E_ALGORITHM_MISMATCH: The client and server cannot communicate because they do not possess a common algorithm.</summary>
			AlgorithmMismatch = -2146893007,

			/// <summary>SEC_E_BAD_BINDINGS: The client is trying to negotiate a context and the server requires user-to-user but didn't send a TGT reply.</summary>
			BadBinding = -2146892986,

			/// <summary>SEC_E_BUFFER_TOO_SMALL: The buffers supplied to a function was too small.</summary>
			BufferNotEnough = -2146893023,

			/// <summary>SEC_E_CANNOT_INSTALL: The library could not be initialized.</summary>
			CannotInstall = -2146893049,

			/// <summary>SEC_E_CANNOT_PACK: The contextbuffer was too small to pass to the remote party for safekeeping.</summary>
			CannotPack = -2146893047,

			/// <summary>SEC_E_CERT_EXPIRED: The received certificate has expired.</summary>
			CertExpired = -2146893016,

			/// <summary>SEC_E_CERT_UNKNOWN: The received certificate is not valid.</summary>
			CertUnknown = -2146893017,

			/// <summary>SEC_E_ILLEGAL_MESSAGE: The message received was unexpected or badly formatted.</summary>
			IllegalMessage = -2146893018,

			/// <summary>SEC_E_INCOMPLETE_CREDENTIALS: The credentials supplied were not complete, and could not be verified.</summary>
			IncompleteCredentials = -2146893024,

			/// <summary>SEC_E_INCOMPLETE_MESSAGE: The token supplied does not have all the bits required to successfully decode.</summary>
			IncompleteMessage = -2146893032,

			/// <summary>SEC_E_INTERNAL_ERROR: The Local Security Authority cannot be contacted</summary>
			InternalError = -2146893052,

			/// <summary>SEC_E_INVALID_HANDLE: The handle passed to the function is invalid.</summary>
			InvalidHandle = -2146893055,

			/// <summary>SEC_E_INVALID_TOKEN: The input token is malformed</summary>
			InvalidToken = -2146893048,

			/// <summary>SEC_E_LOGON_DENIED: The logon failed</summary>
			LogonDenied = -2146893044,

			/// <summary>SEC_E_MESSAGE_ALTERED: The message has been altered</summary>
			MessageAltered = -2146893041,

			/// <summary>SEC_E_NO_AUTHENTICATING_AUTHORITY: No authority could be contacted for authentication.</summary>
			NoAuthenticatingAuthority = -2146893039,

			/// <summary>SEC_E_NO_CREDENTIALS: No credentials are available in the security package</summary>
			NoCredentials = -2146893042,

			/// <summary>SEC_E_NO_IMPERSONATION: Cannot impersonate</summary>
			NoImpersonation = -2146893045,

			/// <summary>SEC_E_NOT_OWNER: The caller of the function does not have the necessary credentials</summary>
			NotOwner = -2146893050,

			/// <summary>SEC_E_OUT_OF_SEQUENCE: Indicates that the message was not received in the correct sequence.</summary>
			OutOfSequence = -2146893040,

			/// <summary>SEC_E_OUT_OF_MEMORY: Not enough memory is available to complete the request</summary>
			OutOfMemory = -2146893056,

			/// <summary>SEC_E_SECPKG_NOT_FOUND: The security package specified is not available on this system</summary>
			PackageNotFound = -2146893051,

			/// <summary>SEC_E_QOP_NOT_SUPPORTED: The quality of protection attribute is not supported by this package.</summary>
			QopNotSupported = -2146893046,

			/// <summary>SEC_E_SECURITY_QOS_FAILED: The security context could not be established due to a failure in the requested quality of service</summary>
			SecurityQosFailed = -2146893006,

			/// <summary>SEC_E_SMARTCARD_LOGON_REQUIRED: Smart card logon is required and was not used.</summary>
			SmartcardLogonRequired = -2146892994,

			/// <summary>SEC_E_TARGET_UNKNOWN: The target was not recognized.</summary>
			TargetUnknown = -2146893053,

			/// <summary>SEC_E_TIME_SKEW: Indicates that the clock on client and the server machines are skewed.</summary>
			TimeSkew = -2146893020,

			/// <summary>SEC_E_UNKNOWN_CREDENTIALS: The credentials provided were not recognized</summary>
			UnknownCredentials = -2146893043,

			/// <summary>SEC_E_UNSUPPORTED_FUNCTION: A context attribute flag that is either not valid or not supported</summary>
			Unsupported = -2146893054,

			/// <summary>SEC_E_UNSUPPORTED_PREAUTH: A ticket that uses a pre-authentication data type that is not supported by Windows</summary>
			UnsupportedPreauth = -2146892989,

			/// <summary>SEC_E_UNTRUSTED_ROOT: The certificate chain was issued by an authority that is not trusted.</summary>
			UntrustedRoot = -2146893019,

			/// <summary>SEC_E_WRONG_PRINCIPAL: The target principal name is incorrect</summary>
			WrongPrincipal = -2146893022,
		}

		#endregion

		#region -- Interop --

		/// <summary>
		/// Skips the unmanaged-code permission stack walk on every call.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		internal static class UnsafeNativeMethods
		{
			[DllImport("SECUR32.DLL", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true, EntryPoint = "QuerySecurityPackageInfoW")]
			public static extern SecurityStatus QuerySecurityPackageInfo([In] string packageName, out SecPkgInfo packageInfo);

			[DllImport("SECUR32.DLL", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true, EntryPoint = "AcquireCredentialsHandleW")]
			public static extern unsafe SecurityStatus AcquireCredentialsHandle([In] string principal, [In] string packageName, [In] CredentialUse usage, [In] void* logonID, [In] IntPtr authdata, [In] void* keyCallback, [In] void* keyArgument, ref SecurityHandle phCredential, out long timeStamp);

			/// <summary>
			/// phContext is a pointer so that null can be passed on the first call and the existing
			/// context on later ones.
			/// </summary>
			[DllImport("SECUR32.DLL", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true, EntryPoint = "AcceptSecurityContext")]
			public static extern unsafe SecurityStatus AcceptSecurityContext(ref SecurityHandle credentialHandle, void* phContext, ref SecBufferDesc pInput, [In] AcceptContextFlags contextFlags, [In] Endianness endianness, SecurityHandle* phNewContext, ref SecBufferDesc outputBuffer, [In, Out] ref AcceptContextFlags attributes, out long timeStamp);

			[DllImport("SECUR32.DLL", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true, EntryPoint = "CompleteAuthToken")]
			public static extern SecurityStatus CompleteAuthToken(ref SecurityHandle credentialHandle, ref SecBufferDesc inputBuffers);

			[DllImport("SECUR32.DLL", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true, EntryPoint = "QueryCredentialsAttributesW")]
			public static extern unsafe SecurityStatus QueryCredentialsAttributes(ref SecurityHandle phContext, uint ulAttribute, void* pBuffer);

			[DllImport("SECUR32.DLL", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true, EntryPoint = "QuerySecurityContextToken")]
			public static extern SecurityStatus QuerySecurityContextToken(ref SecurityHandle phContext, ref IntPtr phToken);

			[DllImport("SECUR32.DLL", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true, EntryPoint = "DeleteSecurityContext")]
			public static extern SecurityStatus DeleteSecurityContext(ref SecurityHandle phContext);

			[DllImport("SECUR32.DLL", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true, EntryPoint = "FreeCredentialsHandle")]
			public static extern SecurityStatus FreeCredentialsHandle(ref SecurityHandle phCredential);

			/// <summary>
			/// Returns nonzero on success, zero on failure.
			/// </summary>
			[DllImport("KERNEL32.DLL", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true, EntryPoint = "CloseHandle")]
			public static extern int CloseHandle(IntPtr phToken);
		}

		#endregion

		#region -- Methods --

		/// <summary>
		/// Attribute bits carried in the high nibble of a buffer type; ATTRMASK (0xF0000000)
		/// isolates them.
		/// </summary>
		public const uint SECBUFFER_READONLY = 0x80000000;
		public const uint SECBUFFER_READONLY_WITH_CHECKSUM = 0x10000000;
		public const uint SECBUFFER_ATTRMASK = 0xF0000000;

		/// <summary>
		/// Attribute ids for QueryCredentialsAttributes.
		/// </summary>
		public const int SECPKG_CRED_ATTR_NAMES = 1;
		public const int SECPKG_CRED_ATTR_SSI_PROVIDER = 2;

		/// <summary>
		/// Acquire a 'credential handle' for a given security module
		/// </summary>
		public static void AcquireCredentials(string moduleName, out SafeFreeCredentials handle)
		{
			Contract.NotNullOrEmpty(moduleName, nameof(moduleName));

			var res = SafeFreeCredentials.AcquireCredentials(moduleName, CredentialUse.Inbound, out handle);
			if (res != SecurityStatus.OK)
			{
				throw new InvalidOperationException(String.Format("Failed to acquire credentials for security package '{0}'", moduleName), MapException(res));
			}
		}

		public static SecPkgInfo QuerySecurityPackageInfo(string name)
		{
			var res = UnsafeNativeMethods.QuerySecurityPackageInfo(name, out var pkgInfo);
			if (res != SecurityStatus.OK)
			{
				throw MapException(res);
			}

			return pkgInfo;
		}

		public static Exception? MapException(SecurityStatus res)
		{
			// Null only for OK; every other code yields a SecurityException.
			if (res == SecurityStatus.OK) return null;
			return new System.Security.SecurityException(MapMessage(res));
		}

		public static string MapMessage(SecurityStatus res)
		{
			// Common failures get a fixed message. Other defined codes print name and hex, e.g.
			// TimeSkew gives "SSPI error TimeSkew (0x80090324) ...". Undefined codes print only
			// the hex, since their name would be just a number.
			switch (res)
			{
				case SecurityStatus.InvalidToken: return "The security token is invalid";
				case SecurityStatus.LogonDenied: return "The login failed";
				case SecurityStatus.InternalError: return "The Security Provider failed with a non-SSPI error";
				case SecurityStatus.InvalidHandle: return "The SSPI handle is invalid";
				case SecurityStatus.NoAuthenticatingAuthority: return "No authenticating authority found (domain controller unavailable)";
			}
			if (res == SecurityStatus.OK)
			{
				return "Operation completed successfully";
			}
			if (Enum.IsDefined(typeof(SecurityStatus), res))
			{
				return string.Format("SSPI error {0} (0x{0:X}) occurred while processing the authentication request", res);
			}
			else
			{
				return string.Format("SSPI error 0x{0:X} occurred while processing the authentication request", res);
			}
		}

		#endregion

	}

}
