/*
 * Wraps the Win32 CryptProtectData and CryptUnprotectData calls for byte slices. Each call pins
 * the managed input and entropy arrays, builds blob structs that point into them, calls crypt32,
 * copies the native result into the caller's SliceWriter and then, in finally, unpins the arrays
 * and zeroes and frees the native buffer. Both methods forbid UI prompts and add the local-machine
 * flag for LocalMachine scope. A missing DPAPI entry point becomes NotSupportedException, and a
 * failed call becomes CryptographicException.
 */
using Renvolia.Memory;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Renvolia.Web.DataProtection
{

	[System.Security.Permissions.HostProtection(MayLeakOnAbort = true)]
	public static class ProtectedDataEx
	{
		/// <summary>
		/// Returns the number of protected bytes written to output. The entropy and scope given
		/// here must match the ones later passed to Unprotect.
		/// </summary>
		[System.Security.SecuritySafeCritical]
		internal unsafe static int Protect(ref SliceWriter output, Slice userData, Slice optionalEntropy, DataProtectionScope scope, int paddingAfter)
		{
			// Handles and the output blob start empty, so the finally block can tell what was
			// actually allocated even if an early step throws.
			GCHandle hUserData = new GCHandle();
			GCHandle hOptEntropy = new GCHandle();
			var userDataBlob = new CAPI.CRYPTOAPI_BLOB();
			// Marks the following try/finally as a constrained region so the cleanup in finally is
			// prepared ahead of time and still runs under resource pressure.
			System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				hUserData = GCHandle.Alloc(userData.Array, GCHandleType.Pinned);
				// The pointer is offset into the pinned array, so a slice starting at offset 10
				// passes the address of element 10 with cbData equal to its Count.
				var userDataStruct = new CAPI.CRYPTOAPI_BLOB
				{
					cbData = (uint)userData.Count,
					pbData = checked(hUserData.AddrOfPinnedObject() + userData.Offset),
				};

				var entropyDataStruct = new CAPI.CRYPTOAPI_BLOB();
				// An empty entropy slice leaves the blob zeroed (null pointer, zero length) and
				// skips pinning, so the call then uses no entropy.
				if (optionalEntropy.Count > 0)
				{
					hOptEntropy = GCHandle.Alloc(optionalEntropy.Array, GCHandleType.Pinned);

					entropyDataStruct.cbData = (uint)optionalEntropy.Count;
					entropyDataStruct.pbData = checked(hOptEntropy.AddrOfPinnedObject() + optionalEntropy.Offset);
				}

				uint flags = CAPI.CRYPTPROTECT_UI_FORBIDDEN;
				if (scope == DataProtectionScope.LocalMachine)
				{
					flags |= CAPI.CRYPTPROTECT_LOCAL_MACHINE;
				}

				// Actually do the encryption
				if (!CAPI.CryptProtectData(new IntPtr(&userDataStruct), String.Empty, new IntPtr(&entropyDataStruct), IntPtr.Zero, IntPtr.Zero, flags, new IntPtr(&userDataBlob)))
				{
					// Meaningful only because the import sets SetLastError; it must be read right
					// after the failed call, before other interop can overwrite it.
					int errorCode = Marshal.GetLastWin32Error();
					if (CAPI.ErrorMayBeCausedByUnloadedProfile(errorCode))
					{  // The user profile was not loaded - documented exception case
						throw new CryptographicException("Cryptography_DpApi_ProfileMayNotBeLoaded");
					}

					throw new CryptographicException(errorCode);
				}

				if (userDataBlob.pbData == IntPtr.Zero)
				{ // Crypt32 shouldn't return this, but in case it does we'll throw a specific exception for an invalid pointer.
					throw new OutOfMemoryException();
				}

				// The span reads native memory that finally frees, so the bytes must be copied
				// into output here, before the method leaves the try block.
				var span = userDataBlob.GetSpan();
				// As in the clear-text path, padding is reserved but neither written nor included
				// in the returned length.
				output.EnsureBytes(checked(span.Length + paddingAfter));
				output.WriteBytes(span);
				return span.Length;
			}
			catch (EntryPointNotFoundException) // DPAPI is not supported on other operating systems.
			{
				throw new NotSupportedException("NotSupported_PlatformRequiresNT");
			}
			finally
			{
				// Now the finally block for cleanup
				if (hUserData.IsAllocated)
				{
					hUserData.Free();
				}

				if (hOptEntropy.IsAllocated)
				{
					hOptEntropy.Free();
				}

				// Zeroing before LocalFree keeps the returned bytes from lingering in released
				// memory.
				if (userDataBlob.pbData != IntPtr.Zero)
				{
					CAPI.CAPISafe.ZeroMemory(userDataBlob.pbData, userDataBlob.cbData);
					// CryptProtectData out data is allocated using LocalAlloc, so use LocalFree to release the memory is recommended by MSDN.
					// https://msdn.microsoft.com/en-us/library/windows/desktop/aa383920(v=vs.85).aspx
					CAPI.CAPISafe.LocalFree(userDataBlob.pbData);
				}
			}
		}

		/// <summary>
		/// Returns the number of plaintext bytes written to output. It follows the same pin, call,
		/// copy and cleanup sequence as Protect, and fails with CryptographicException when the
		/// data, entropy or scope differ from those used to protect it.
		/// </summary>
		[System.Security.SecuritySafeCritical]
		internal unsafe static int Unprotect(ref SliceWriter output, Slice encryptedData, Slice optionalEntropy, DataProtectionScope scope)
		{
			GCHandle hEncryptedData = new GCHandle();
			GCHandle hOptEntropy = new GCHandle();
			var outputBlob = new CAPI.CRYPTOAPI_BLOB();
			System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				hEncryptedData = GCHandle.Alloc(encryptedData.Array, GCHandleType.Pinned);
				var encryptedMemoryBlob = new CAPI.CRYPTOAPI_BLOB
				{
					cbData = (uint)encryptedData.Count,
					pbData = checked(hEncryptedData.AddrOfPinnedObject() + encryptedData.Offset)
				};

				var entropyBlob = new CAPI.CRYPTOAPI_BLOB();
				if (optionalEntropy.Count > 0)
				{
					hOptEntropy = GCHandle.Alloc(optionalEntropy.Array, GCHandleType.Pinned);

					entropyBlob.cbData = (uint)optionalEntropy.Count;
					entropyBlob.pbData = checked(hOptEntropy.AddrOfPinnedObject() + optionalEntropy.Offset);
				}

				uint flags = CAPI.CRYPTPROTECT_UI_FORBIDDEN;
				if (scope == DataProtectionScope.LocalMachine)
				{
					flags |= CAPI.CRYPTPROTECT_LOCAL_MACHINE;
				}

				if (!CAPI.CryptUnprotectData(new IntPtr(&encryptedMemoryBlob), IntPtr.Zero, new IntPtr(&entropyBlob), IntPtr.Zero, IntPtr.Zero, flags, new IntPtr(&outputBlob)))
				{
					// Unlike Protect, every failure code, including a possible unloaded profile,
					// becomes a plain CryptographicException carrying the Win32 code.
					throw new CryptographicException(Marshal.GetLastWin32Error());
				}

				if (outputBlob.pbData == IntPtr.Zero)
				{ // Crypt32 shouldn't return this, but in case it does we'll throw a specific exception for an invalid pointer.
					throw new OutOfMemoryException();
				}

				var span = outputBlob.GetSpan();
				output.WriteBytes(span);
				return span.Length;
			}
			catch (EntryPointNotFoundException) // DPAPI is not supported on other operating systems.
			{
				throw new NotSupportedException("NotSupported_PlatformRequiresNT");
			}
			finally
			{
				if (hEncryptedData.IsAllocated)
				{
					hEncryptedData.Free();
				}

				if (hOptEntropy.IsAllocated)
				{
					hOptEntropy.Free();
				}

				if (outputBlob.pbData != IntPtr.Zero)
				{
					// This buffer holds decrypted plaintext, so it is wiped before being released.
					CAPI.CAPISafe.ZeroMemory(outputBlob.pbData, outputBlob.cbData);
					// CryptProtectData out data is allocated using LocalAlloc, so use LocalFree to release the memory is recommended by MSDN.
					// https://msdn.microsoft.com/en-us/library/windows/desktop/aa383920(v=vs.85).aspx
					CAPI.CAPISafe.LocalFree(outputBlob.pbData);
				}
			}
		}

		/// <summary>P/Invoke methods and Win32 structs/constants used by the CAPI implementation of Data Protection.</summary>
		internal static class CAPI
		{
			/// <summary>
			/// Library names shared by the DllImport declarations below.
			/// </summary>
			internal const string CRYPT32 = "crypt32.dll";
			internal const string KERNEL32 = "kernel32.dll";

			// dwFlags
			internal const uint CRYPTPROTECT_UI_FORBIDDEN = 0x00000001;
			/// <summary>
			/// Values for dwFlags that Protect and Unprotect combine with a bitwise OR.
			/// </summary>
			internal const uint CRYPTPROTECT_LOCAL_MACHINE = 0x00000004;

			[DllImport(CRYPT32, SetLastError = true, CharSet = CharSet.Unicode)]
			internal static extern bool CryptProtectData([In] IntPtr pDataIn, [In] string szDataDescr,
				[In] IntPtr pOptionalEntropy, [In] IntPtr pvReserved, [In] IntPtr pPromptStruct,
				[In] uint dwFlags, [In][Out] IntPtr pDataBlob);

			[DllImport(CRYPT32, SetLastError = true, CharSet = CharSet.Unicode)]
			internal static extern bool CryptUnprotectData([In] IntPtr pDataIn, [In] IntPtr ppszDataDescr,
				[In] IntPtr pOptionalEntropy, [In] IntPtr pvReserved, [In] IntPtr pPromptStruct,
				[In] uint dwFlags, [In][Out] IntPtr pDataBlob);

			/// <summary>
			/// The HRESULT form of Win32 error 2; both forms are accepted because either may come
			/// back.
			/// </summary>
			internal const int E_FILENOTFOUND = unchecked((int)0x80070002);
			internal const int ERROR_FILE_NOT_FOUND = 0x2;

			internal static bool ErrorMayBeCausedByUnloadedProfile(int errorCode)
			{
				return errorCode == E_FILENOTFOUND || errorCode == ERROR_FILE_NOT_FOUND;
			}

			// https://msdn.microsoft.com/en-us/library/windows/desktop/aa381414.aspx
			[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
			internal struct CRYPTOAPI_BLOB
			{
				/// <summary>
				/// Count of bytes
				/// </summary>
				internal uint cbData;
				/// <summary>
				/// Pointer to the data
				/// </summary>
				internal IntPtr pbData;

				/// <summary>
				/// The checked cast throws OverflowException if cbData exceeds int.MaxValue,
				/// instead of building a span with a negative length.
				/// </summary>
				public unsafe ReadOnlySpan<byte> GetSpan() => new ReadOnlySpan<byte>((void*) this.pbData, checked((int) this.cbData));

			}

			/// <summary>
			/// Whitelisting of functions used by DPAPI.
			/// </summary>
			[System.Security.SuppressUnmanagedCodeSecurity]
			[System.Security.SecurityCritical]
			internal static class CAPISafe
			{
				/// <summary>
				/// Native helpers the finally blocks call on the output blob; the reliability
				/// contracts let them run inside the constrained region.
				/// </summary>
				[DllImport(KERNEL32, CharSet = CharSet.Unicode, SetLastError = true), System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
				internal static extern void ZeroMemory(IntPtr handle, uint length);

				[DllImport(KERNEL32, CharSet = CharSet.Unicode, SetLastError = true), System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
				internal static extern IntPtr LocalFree(IntPtr handle);
			}
		}

	}

}
