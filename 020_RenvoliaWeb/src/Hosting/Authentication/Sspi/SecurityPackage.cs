namespace Renvolia.Web.Hosting.Authentication.Sspi
{
	using System;

	public abstract partial class SecurityPackage
	{

		/// <summary>Pass a token of the client to AcceptSecurityContext</summary>
		/// <returns>The header value that answers it (prefix and token), or null when another leg is not needed: the handshake is completed, or it failed and <see cref="Error"/> says why.</returns>
		private unsafe string? ProcessMessage(byte[] incomingBytes)
		{
			using (var buffer = UseTokenBuffer())
			{
				fixed (byte* pIn = incomingBytes)
				fixed (byte* pOut = buffer.Bytes)
				fixed (Sspi.SecurityHandle* pContext = &m_securityContext)
				{
					var input = new Sspi.SecBuffer(incomingBytes.Length, Sspi.BufferType.Token, (IntPtr) pIn);
					var output = new Sspi.SecBuffer(buffer.Count, Sspi.BufferType.Token, (IntPtr) pOut);
					var inputDesc = new Sspi.SecBufferDesc((IntPtr) (&input));
					var outputDesc = new Sspi.SecBufferDesc((IntPtr) (&output));

					// the first leg has no context yet; the next ones go on with the context of the first
					var res = Sspi.UnsafeNativeMethods.AcceptSecurityContext(ref m_credentialsHandle.m_handle, m_securityContextAcquired ? pContext : null, ref inputDesc, m_contextFlags, Sspi.Endianness.Native, pContext, ref outputDesc, ref m_securityContextAttributes, out _);
					if (res == Sspi.SecurityStatus.CompleteNeeded || res == Sspi.SecurityStatus.CompAndContinue)
					{
						m_securityContextAcquired = true;
						var completed = Sspi.UnsafeNativeMethods.CompleteAuthToken(ref m_securityContext, ref outputDesc);
						res = completed != Sspi.SecurityStatus.OK ? completed : res == Sspi.SecurityStatus.CompleteNeeded ? Sspi.SecurityStatus.OK : Sspi.SecurityStatus.ContinueNeeded;
					}

					if (res != Sspi.SecurityStatus.OK && res != Sspi.SecurityStatus.ContinueNeeded)
					{
						this.Failed(Sspi.MapException(res)!);
						return null;
					}
					m_securityContextAcquired = true;
					this.IsCompleted = res == Sspi.SecurityStatus.OK;
					return !this.IsCompleted && output.Count > 0 ? m_headerPrefix + EncodeBlob(buffer.Bytes, 0, output.Count) : null;
				}
			}
		}

	}

}
