namespace Renvolia.Web.Hosting.Authentication.Sspi
{
	using System;
	using System.Collections.Concurrent;
	using System.Globalization;
	using System.Net;
	using System.Security.Principal;
	using System.Text;
	using Renvolia.Collections;
	using Renvolia.Collections.Caching;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Security.Cryptography;
	using Renvolia.Tools;

	/// <summary>
	/// Digest over the WDigest module; unlike the base class, its tokens travel as raw header text
	/// rather than base64.
	/// </summary>
	public class DigestSecurityPackage : SecurityPackage
	{
		public const string ProtocolId = "Digest";

		public const string ModuleName = "WDigest";

		public const int MaxTokenSize = 2888;

		/// <summary>
		/// Requests replay and sequence detection plus HTTP mode from the accept call.
		/// </summary>
		public DigestSecurityPackage()
			: base(ProtocolId, ModuleName, Sspi.AcceptContextFlags.ReplayDetect | Sspi.AcceptContextFlags.SequenceDetect | Sspi.AcceptContextFlags.Http)
		{ }

		protected override int TokenSize => MaxTokenSize;

		/// <summary>
		/// Copies the header text as ASCII into a buffer of the same length; empty input gives an
		/// empty array without calling the writer.
		/// </summary>
		protected override byte[] DecodeBlob(string value)
		{
			byte[] buf = new byte[value.Length];
			if (value.Length > 0)
			{
				int p = 0;
				HttpHeadersBuilder.WriteAsciiUnsafe(value, buf, buf.Length, ref p);
			}
			return buf;
		}

		/// <summary>
		/// Inverse of DecodeBlob: output token bytes back to header text.
		/// </summary>
		protected override string EncodeBlob(byte[] buffer, int offset, int count)
		{
			return HttpParser.GetHeaderString(buffer, offset, count);
		}

		/// <summary>
		/// Nonce is 40 bytes: an 8-byte timestamp in Unix ticks, then the 32-byte SHA-256 of
		/// "ticks:uri:DigestSecret", hex-encoded to 80 characters. Changing DigestSecret changes
		/// every nonce issued afterwards.
		/// </summary>
		public static string GetChallenge(IDspWebContext context, SspiAuthenticationOptions options)
		{
			var now = options.Clock.GetCurrentInstant();
			// This is the whole request URI, not only the host, so the nonce and opaque are bound
			// to the exact resource requested.
			var host = context.Request.Uri;

			// Invariant culture keeps the tick count formatted the same whatever the thread
			// culture.
			var data = String.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}", now.ToUnixTimeTicks(), host, options.DigestSecret);
			var nonce = new byte[8 + 32];
			BitFlobuler.WriteInt64(nonce, 0 * 8, now.ToUnixTimeTicks());
			using (var sha256 = Renvolia.Security.Cryptography.HashAlgorithmHelper.CreateSha256())
			{
				byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(data));
				// SHA-256 yields exactly 32 bytes, filling bytes 8 to 39.
				Array.Copy(hash, 0, nonce, 8, hash.Length);
			}

			var opaque = Encoding.UTF8.GetBytes("ThingsAndStuff:" + host);
			// Realm and domain are both the fixed "RENVOLIA"; qop offers both auth and auth-int.
			return String.Format("Digest realm=\"{0}\", nonce=\"{1}\", opaque=\"{2}\", qop=\"auth,auth-int\", domain=\"{3}\"", "RENVOLIA", ToHex(nonce), ToHex(opaque), "RENVOLIA");
		}

		private static readonly char[] s_hexChars = "0123456789abcdef".ToCharArray();
		/// <summary>
		/// Lowercase hex, high nibble first, two characters per byte: 0x3F gives "3f". An empty
		/// array gives an empty string.
		/// </summary>
		private static string ToHex(byte[] buffer)
		{
			var chars = new char[buffer.Length * 2];
			var dic = s_hexChars;
			int p = 0;
			foreach (var b in buffer)
			{
				chars[p] = dic[b >> 4];
				chars[p + 1] = dic[b & 15];
				p += 2;
			}
			return new string(chars, 0, chars.Length);
		}

	}

	/// <summary>Negotiate Security Provider using Windows SSPI wrapper library</summary>
	public class NegotiateSecurityPackage : SecurityPackage
	{
		public const string ProtocolId = "Negotiate";

		public const string ModuleName = "Negotiate";

		/// <summary>
		/// 48256 bytes fits the 64 KiB pool in BufferPools; the 2888-byte NTLM and Digest sizes fit
		/// the 4 KiB one.
		/// </summary>
		public const int MaxTokenSize = 48256;

		/// <summary>
		/// Negotiate and NTLM ask for replay detection and confidentiality, without the HTTP flag
		/// Digest uses.
		/// </summary>
		public NegotiateSecurityPackage()
			: base(ProtocolId, ModuleName, Sspi.AcceptContextFlags.ReplayDetect | Sspi.AcceptContextFlags.Confidentiality)
		{ }

		protected override int TokenSize => MaxTokenSize;
	}

	/// <summary>NTLM Security Provider using Windows SSPI wrapper library</summary>
	public class NtlmSecurityPackage : SecurityPackage
	{
		/// <summary>The NTLM protocol ID ('NTLM')</summary>
		public const string ProtocolId = "NTLM";

		/// <summary>Name of the NTLM Security Package ('NTLM')</summary>
		public const string ModuleName = "NTLM";

		public const int MaxTokenSize = 2888;

		public NtlmSecurityPackage()
			: base(ProtocolId, ModuleName, Sspi.AcceptContextFlags.ReplayDetect | Sspi.AcceptContextFlags.Confidentiality)
		{ }

		protected override int TokenSize => MaxTokenSize;
	}

	/// <summary>Base class for processing the HTTP Authorization header using the Win32 SSPI api</summary>
	public abstract partial class SecurityPackage : IDisposable
	{
		private readonly string m_headerPrefix;
		private readonly Sspi.AcceptContextFlags m_contextFlags;

		private readonly Sspi.SafeFreeCredentials m_credentialsHandle;

		private bool m_securityContextAcquired;
		private Sspi.SecurityHandle m_securityContext;
		private Sspi.AcceptContextFlags m_securityContextAttributes;

		/// <summary>
		/// Shared pools of 4 KiB (4096) and 64 KiB (65536) buffers. The third argument is min(cores
		/// × 16, 64): 2 cores give 32, 4 or more give 64.
		/// </summary>
		private static readonly BufferPoolCollection BufferPools = new BufferPoolCollection(new[]
		{
			new BufferPool(4 << 10, Environment.ProcessorCount, Math.Min(Environment.ProcessorCount * 16, 64), BufferPoolCleanup.Periodic, false),
			new BufferPool(64 << 10, Environment.ProcessorCount, Math.Min(Environment.ProcessorCount * 16, 64), BufferPoolCleanup.Periodic, false)
		});

		protected SecurityPackage(string protocol, string moduleName, Sspi.AcceptContextFlags contextFlags)
		{
			Contract.NotNullOrEmpty(protocol, nameof(protocol));
			Contract.NotNullOrEmpty(moduleName, nameof(moduleName));

			this.Id = protocol;
			this.Name = moduleName;
			// The protocol plus one space, e.g. "NTLM ".
			m_headerPrefix = protocol + " ";
			m_contextFlags = contextFlags;

			// Throws InvalidOperationException when the module cannot supply credentials, so
			// construction fails instead of yielding an unusable package.
			Sspi.AcquireCredentials(moduleName, out m_credentialsHandle);
		}

		/// <summary>Identifier for the protocol ('Negotiate','NTLM')</summary>
		public string Id { get; }

		/// <summary>Name of the module name ('Negotiate','NTLM','Kerberos',or 'CredSSP')</summary>
		public string Name { get; }

		/// <summary>True is the authentication handshake completed succesfully</summary>
		public bool IsCompleted { get; private set; }

		/// <summary>For successful authentications, the Windows Identity linked to the client</summary>
		public System.Security.Principal.WindowsIdentity? Identity { get; set; }

		/// <summary>For successful autheticadions, the Authentication Ticket validated by the server</summary>
		public AuthenticationTicket? Ticket { get; set; }

		/// <summary>For failed authentications, the exception reported</summary>
		public Exception? Error { get; private set; }

		// should not be called too often because of the risk of starving other connections from the buffer
		protected ByteBuffer UseTokenBuffer()
		{
			return BufferPools.TakeBuffer(this.TokenSize);
		}

		protected abstract int TokenSize { get; }

		/// <summary>
		/// Call this when providing a new Authentication[Negotiate|NTLM]:token request header.
		/// Provide the header value to get back your token response, if one is appropriate.
		/// </summary>
		/// <param name="incomingBlob">The value passed in the Authorization header after its prefix; e.g., if the header was Authentication[Negotiate|NTLM]:token; value here would be "token".</param>
		/// <returns>The security blob to acknowledge the incoming one. If empty, that means that the handshake is completed.</returns>
		public string? GetOutgoingDigestBlob(string? incomingBlob)
		{
			// Only FormatException from decoding becomes 400 Bad Request; anything else from
			// DecodeBlob or ProcessMessage propagates unchanged.
			byte[] incomingBytes;
			try
			{
				incomingBytes = DecodeBlob(incomingBlob);
			}
			catch (FormatException ex)
			{
				throw new DspRequestAbortException(HttpStatusCode.BadRequest, "Invalid authorization token", ex);
			}
			return this.ProcessMessage(incomingBytes);
		}

		protected virtual byte[] DecodeBlob(string? value)
		{
			return Convert.FromBase64String(value);
		}

		protected virtual string? EncodeBlob(byte[] buffer, int offset, int count)
		{
			return Convert.ToBase64String(buffer, offset, count);
		}

		/// <summary>Returns a Windows Identity by using the security context of the currently authenticated user.</summary>
		/// <remarks>You can call this method only if the <see cref="IsCompleted"/> property is true.</remarks>
		public WindowsIdentity GetWindowsIdentity()
		{
			if (!this.IsCompleted) throw new InvalidOperationException("Cannot be called until the handshake has been completed");

			IntPtr token = IntPtr.Zero;
			try
			{
				var res = Sspi.UnsafeNativeMethods.QuerySecurityContextToken(ref m_securityContext, ref token);
				if (res != Sspi.SecurityStatus.OK)
				{
					// Never null here, because res is not OK.
					throw Sspi.MapException(res);
				}
				return new WindowsIdentity(token);
			}
			finally
			{
				if (token != IntPtr.Zero)
				{
					Sspi.UnsafeNativeMethods.CloseHandle(token);
				}
			}
		}

		/// <summary>Implementation of the IDispose pattern</summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>Implementation of the IDispose pattern</summary>
		protected virtual void Dispose(bool disposing)
		{
			// Managed state is cleared only when disposing; native handles are released on both
			// paths.
			if (disposing)
			{ // get rid of managed objects here
				this.IsCompleted = false;
				if (this.Identity != null)
				{
					this.Identity.Dispose();
					this.Identity = null;
				}
				this.Ticket = null;
				this.Error = null;
			}

			// Clearing the flag keeps a second Dispose from deleting the context twice.
			if (m_securityContextAcquired)
			{ // get rid of unmanaged objects here
				Sspi.UnsafeNativeMethods.DeleteSecurityContext(ref m_securityContext);
				m_securityContextAcquired = false;
			}

			// The IsClosed check makes repeated Dispose a no-op for the credentials.
			if (!m_credentialsHandle.IsClosed)
			{
				m_credentialsHandle.Close();
			}
		}

		/// <summary>Mark this package as validated by the Digest provider</summary>
		public void Validate(AuthenticationTicket ticket)
		{
			// Keeps Identity as it is; only the error and the ticket change.
			this.Error = null;
			this.Ticket = ticket;
		}

		/// <summary>Mark this package as rejected by the Digest provider</summary>
		public void Reject()
		{
			this.Error = null;
			// Identity is disposed, not just dropped, since it wraps a native token.
			if (this.Identity != null) this.Identity.Dispose();
			this.Identity = null;
			this.Ticket = null;
		}

		/// <summary>Mark this package as failing authentication by the Digest provider</summary>
		public void Failed(Exception e)
		{
			this.Error = e;
			this.Identity = null;
			this.Ticket = null;
		}
	}

}
