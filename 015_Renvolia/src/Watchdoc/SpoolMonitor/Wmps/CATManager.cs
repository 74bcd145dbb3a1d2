/*
 * Verifies and builds Windows security catalog (.cat) files for driver packages through the Win32
 * catalog APIs. The async CheckCatFile overloads write the catalog bytes and unzip the driver into
 * a temp folder. They then call the path-based CheckCatFile, which reads each catalog entry's file
 * name, digest and algorithm through ListSecureCatalogFileChecksums, recomputes each file's hash
 * with GetFileHash, and rejects any extracted file the catalog does not list. CreateCat works in
 * the other direction: CreateCDF writes a catalog definition file listing a folder's files, and
 * CreateCatFileFromCdf walks that definition with the CDF API. The only shared state is the Sioux
 * sink and a byte pool for hash buffers.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Wmps 
{
	using System;
	using System.Buffers;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.IO;
	using System.Linq;
	using System.Security;
	using System.Security.Cryptography;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Microsoft.Win32.SafeHandles;
	using Renvolia.Watchdoc.SpoolMonitor.Wmps.Windows;
	using static Windows.Win32API;
	using System.Runtime.InteropServices;
	using Renvolia.IO.Compression;
    using System.IO.Compression;

	/// <summary>
	/// Static utilities for CAT operations
	/// </summary>
	public static class CATManager
	{

		/// <summary>
		/// Fixed name under the temp folder where the async CheckCatFile overloads write the
		/// catalog bytes, so two checks sharing one temp folder write to the same file.
		/// </summary>
		public const string CAT_FILE_NAME = "catFile.cat";

		/// <summary>
		/// Subfolder of the temp folder that receives the extracted archive; the path-based
		/// CheckCatFile resolves catalog file names against it.
		/// </summary>
		public const string DRIVER_FOLDER = "driverFolder";

		public const int Win32API_ERROR_INSUFFICIENT_BUFFER = 122;

		private static readonly Diagnostics.SiouxSink Sioux = new Diagnostics.SiouxSink("Driver", "CATManager");

		/// <summary>
		/// Upper bound for a hash buffer in GetFileHash; the pool keeps up to 16 arrays per size
		/// bucket, so repeated hashing reuses arrays instead of allocating new ones.
		/// </summary>
		private const int MAX_HASH_SIZE_IN_BYTES = 2048;
		private static readonly ArrayPool<byte> Pool = ArrayPool<byte>.Create(MAX_HASH_SIZE_IN_BYTES, 16);

		/// <summary>
		/// Check if a Secure Catalog (.cat) file match with a driver file (.zip)
		/// </summary>
		/// <param name="catFile">Stream or bytes of the .cat file</param>
		/// <param name="driverFile">Stream or bytes of the .zip driver </param>
		/// <returns>True if all hash match</returns>
		/// <exception cref="InvalidOperationException">Whenever an uncaught Win32 error occurs or other errors</exception>
		public static async Task<bool> CheckCatFile(byte[] catFile, byte[] driverFile, string tempPath, CancellationToken ct)
		{
			Contract.NotNull(catFile, nameof(catFile));
			Contract.NotNull(driverFile, nameof(driverFile));
			Contract.NotNullOrEmpty(tempPath, nameof(tempPath));

			if (!Directory.Exists(tempPath))
			{
				Directory.CreateDirectory(tempPath);
			}

			var catPath = Path.Combine(tempPath, CAT_FILE_NAME);
			using (var fs = File.Create(catPath))
			{
				await fs.WriteAsync(catFile, 0, catFile.Length, ct);
			}


			var driverFolder = Path.Combine(tempPath, DRIVER_FOLDER);
			using (var ms = new MemoryStream(driverFile))
			{
				// Every file that ends up under driverFolder is later treated as part of the
				// package, including anything already in that folder.
				ZipHelpers.Unzip(ms, driverFolder);
			}

			var result = CheckCatFile(catPath, driverFolder, shouldClearFiles: true);

			// Deletes the temp folder recursively with everything in it, not only the files
			// written here, so tempPath should be a folder used for this check alone.
			CleanupEverything(tempPath);

			return result;
		}

		/// <summary>
		/// Same flow as the byte-array overload, except that the archive is streamed from
		/// driverArchivePath and no Contract checks run on the inputs.
		/// </summary>
		public static async Task<bool> CheckCatFile(byte[] catFile, string driverArchivePath, string tempPath, CancellationToken ct)
		{
			if (!Directory.Exists(tempPath))
			{
				Directory.CreateDirectory(tempPath);
			}

			var catPath = Path.Combine(tempPath, CAT_FILE_NAME);
			using (var fs = File.Create(catPath))
			{
				await fs.WriteAsync(catFile, 0, catFile.Length, ct);
			}


			var driverFolder = Path.Combine(tempPath, DRIVER_FOLDER);
			using (var fs = File.OpenRead(driverArchivePath))
			{
				ZipHelpers.Unzip(fs, driverFolder);
			}

			var result = CheckCatFile(catPath, driverFolder, shouldClearFiles: true);

			CleanupEverything(tempPath);

			return result;
		}

		/// <summary>
		/// Returns true only when the catalog yields at least one entry, each entry's recomputed
		/// hash equals the catalog's, and each file under driverPath is listed; hashing failures
		/// are logged and return false, while ListSecureCatalogFileChecksums can still throw for a
		/// missing or unreadable catalog.
		/// </summary>
		public static bool CheckCatFile(string catPath, string driverPath, bool shouldClearFiles = false)
		{
			var hashList = ListSecureCatalogFileChecksums(catPath);
			// An empty list covers a catalog with no member carrying a file-name attribute, so
			// such a catalog never passes.
			if (hashList is null || hashList.Count == 0)
			{
				if (Sioux.IsWarning) Sioux.Warning("cannot check cat file, could not decode it...");
				return false;
			}

			foreach (var hash in hashList)
			{
				// Catalog names are relative paths, so an entry "x86\a.dll" maps to
				// driverPath\x86\a.dll.
				var filePath = Path.Combine(driverPath, hash.fileName);

				// A missing file is only logged here; the result is then decided by GetFileHash
				// and the catch below.
				if (!File.Exists(filePath))
				{
					if (Sioux.IsWarning) Sioux.Warning("Invalid catFile, " + hash.fileName + " does not exists in zip file");
				}

				if (!hash.hashAlgo.HasValue)
				{
					if (Sioux.IsWarning) Sioux.Warning("cannot check catFile, unable to determin hashAlgo for " + hash.fileName);
					return false;
				}

				try
				{
					var zipHash = GetFileHash(filePath, hash.hashAlgo.Value);
					// Both sides come from ToHexaString, so they share one format and a plain
					// string comparison applies.
					if (zipHash != hash.hash)
					{
						if (Sioux.IsWarning) Sioux.Warning("Invalid cat file, hashes do not mathc for " + hash.fileName);
						return false;
					}
				}
				catch (Exception e)
				{
					if (Sioux.IsError) Sioux.Error("Failed to calculate hash for " + hash.fileName + ". Error was: '" + e.Message + "'");
					return false;
				}
			}

			// every file of the archive must be one that the catalog lists
			var listedFiles = new HashSet<string>(hashList.Select(h => Path.GetFullPath(Path.Combine(driverPath, h.fileName))), StringComparer.OrdinalIgnoreCase);
			// Full paths on both sides, compared case-insensitively, let "A.DLL" in the catalog
			// match "a.dll" on disk; a single unlisted file fails the whole check.
			foreach (var file in Directory.EnumerateFiles(driverPath, "*", SearchOption.AllDirectories))
			{
				if (!listedFiles.Contains(Path.GetFullPath(file)))
				{
					// Removes driverPath and one separator so the log shows the archive-relative
					// name.
					if (Sioux.IsWarning) Sioux.Warning("Invalid catFile, " + file.Substring(driverPath.Length + 1) + " of the zip file is not listed in it");
					return false;
				}
			}

			return true;
		}


		/// <summary>
		/// Returns the hexadecimal hash of a file, computed with the given algorithm
		/// </summary>
		/// <exception cref="IOException">If an error occurs while reading the file</exception>
		/// <exception cref="SecurityException">If an error occurs during the hashing calculation with the Win32 API</exception>
		public static string GetFileHash(string fileName, HashAlgorithmName hashAlgoName)
		{
			// Both handles start null so the outer finally disposes only those acquired before any
			// throw.
			SafeFileHandle? fileHandle = null;
			SafeCatAdminHandle? safeCatAdminHandle = null;
			try
			{
				fileHandle = CreateFile(fileName, FileAccess.ReadWrite, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FileAttributes.Temporary, IntPtr.Zero);
				if (fileHandle is null || !fileHandle.IsValid())
				{
					int err = Marshal.GetLastWin32Error();
					throw new IOException($"Failed to retrieve a FileHandle for '{fileName}' [{hashAlgoName.Name ?? "-"}]", new Win32Exception(err));
				}

				if (!CryptCATAdminAcquireContext2(out safeCatAdminHandle, Guid.Empty, hashAlgoName.Name, IntPtr.Zero, 0))
				{
					int err = Marshal.GetLastWin32Error();
					throw new SecurityException($"Failed to acquire admin context for '{fileName}' [{hashAlgoName.Name ?? "-"}]", new Win32Exception(err));
				}

				// pcbHash goes in as the buffer capacity and comes back as the count of bytes
				// written, for example 32 for SHA-256, so only that prefix of the larger rented
				// array is hex-encoded.
				int pcbHash = MAX_HASH_SIZE_IN_BYTES;
				var pbHash = Pool.Rent(MAX_HASH_SIZE_IN_BYTES);
				try
				{
					unsafe
					{
						// Pinning keeps the rented array from moving while the native call writes
						// through dPtr.
						fixed (byte* dPtr = pbHash)
						{
							if (!CryptCATAdminCalcHashFromFileHandle2(safeCatAdminHandle, fileHandle, ref pcbHash, dPtr, 0))
							{
								int err = Marshal.GetLastWin32Error();
								throw new SecurityException($"Failed to Calculate hash for file '{fileName}' [{hashAlgoName.Name ?? "-"}]", new Win32Exception(err));
							}
						}
						return pbHash.AsSlice(0, pcbHash).ToHexaString();
					}
				}
				finally
				{
					// The return expression is evaluated before this finally runs, so the hex
					// string already exists when the array goes back to the pool.
					Pool.Return(pbHash);
				}
			}
			finally
			{
				fileHandle?.Dispose();
				safeCatAdminHandle?.Dispose();
			}
		}

		/// <summary>
		/// Opens the catalog and walks each member's attributes; for members with a "FilePath" or
		/// "File" attribute it records the file name, the hex digest from the member's indirect
		/// data, and the algorithm mapped from its OID. Members without either tag are skipped; a
		/// missing file throws InvalidOperationException and an unopenable catalog throws
		/// Win32Exception.
		/// </summary>
		public static unsafe List<(string fileName, string hash, HashAlgorithmName? hashAlgo)> ListSecureCatalogFileChecksums(string fileName)
		{
			if (!File.Exists(fileName))
			{
				throw new InvalidOperationException("There is no catalog file located at '" + fileName + "'");
			}

			var result = new List<(string fileName, string hash, HashAlgorithmName? hashAlgo)>();

			using (var cm = CryptCATOpen(fileName))
			{
				if (cm.IsValid())
				{
					IntPtr prevMember = IntPtr.Zero;
					// Each enumeration call takes the previous pointer and returns the next one,
					// starting from IntPtr.Zero and stopping when IntPtr.Zero comes back.
					while (IntPtr.Zero != (prevMember = CryptCATEnumerateMember(cm, prevMember)))
					{
						string fileAttribute = null;

						IntPtr prevAttribute = IntPtr.Zero;
						while (IntPtr.Zero != (prevAttribute = CryptCATEnumerateAttr(cm, prevMember, prevAttribute)))
						{
							CRYPTCATATTRIBUTE attribute = (CRYPTCATATTRIBUTE)Marshal.PtrToStructure(prevAttribute, typeof(CRYPTCATATTRIBUTE));
							string referenceTag = Marshal.PtrToStringUni(attribute.pwszReferenceTag);

							// When a member carries both tags, the one enumerated last wins.
							if (string.Equals(referenceTag, "FilePath", StringComparison.OrdinalIgnoreCase)
							 || string.Equals(referenceTag, "File", StringComparison.OrdinalIgnoreCase)) // in VirtualCAT, run .exe has File instead of FilePath like al other files
							{
								fileAttribute = Marshal.PtrToStringAuto(attribute.pbValue); ;
							}

						}

						if (!string.IsNullOrEmpty(fileAttribute))
						{
							var currentMember = (CRYPTCATMEMBER)Marshal.PtrToStructure(prevMember, typeof(CRYPTCATMEMBER));
							var digest = currentMember.pIndirectData->Digest;
							var hash = Slice.Copy(digest.pbData, digest.cbData).ToHexaString();
							var cryptOid = Marshal.PtrToStringAnsi(currentMember.pIndirectData->DigestAlgorithm.pszObjId);

							// An unrecognised OID still keeps the entry, with a default algorithm
							// name instead of being dropped.
							if (HashAlgorithmNameExtensions.TryFromOid(cryptOid, out var hashAlgo))
							{
								result.Add((fileAttribute, hash, hashAlgo));
							}
							else
							{
								result.Add((fileAttribute, hash, default(HashAlgorithmName)));
							}
						}
					}
				}
				else
				{
					throw new Win32Exception(Marshal.GetLastWin32Error());
				}
			}
			return result;
		}

		/// <summary>
		/// Writes cdfFile.cdf into tempDir and builds the catalog at catPath from it. If this call
		/// created tempDir, the whole folder is deleted afterwards; otherwise only the .cdf is
		/// removed and the folder's other contents stay.
		/// </summary>
		public static async Task CreateCat(string unzipedDriverFolder, string catPath, string tempDir)
		{
			Contract.NotNull(unzipedDriverFolder, nameof(unzipedDriverFolder));
			Contract.NotNull(catPath, nameof(catPath));
			Contract.NotNull(tempDir, nameof(tempDir));

			if (!Directory.Exists(unzipedDriverFolder))
			{
				throw new InvalidOperationException("Cannot create CAT File, driverFolder does not exists...");
			}

			bool createdTempDir = false;
			if (!Directory.Exists(tempDir))
			{
				Directory.CreateDirectory(tempDir);
				createdTempDir = true;
			}

			var cdfPath = Path.Combine(tempDir, "cdfFile.cdf");

			try
			{
				// catPath is split because the CDF header takes the output folder and the catalog
				// name separately.
				await CreateCDF(cdfPath, Path.GetDirectoryName(catPath), Path.GetFileName(catPath), unzipedDriverFolder);

				CreateCatFileFromCdf(cdfPath);
			}
			finally
			{
				if (createdTempDir)
				{
					Directory.Delete(tempDir, true);
				}
				else
				{
					File.Delete(cdfPath);
				}
			}
		}

		/// <summary>
		/// Writes a header naming the catalog, its output folder, version 2 and SHA256, then two
		/// lines for each file found anywhere under unzipedDriverFolder.
		/// </summary>
		public static async Task CreateCDF(string path, string outDir, string catFileName, string unzipedDriverFolder)
		{
			Contract.NotNull(path, nameof(path));
			Contract.NotNull(outDir, nameof(outDir));
			Contract.NotNull(catFileName, nameof(catFileName));
			Contract.NotNull(unzipedDriverFolder, nameof(unzipedDriverFolder));

			if (!Directory.Exists(unzipedDriverFolder))
			{
				throw new InvalidOperationException("Cannot create CDF File, driverFolder does not exists...");
			}

			using (var fs = File.Create(path))
			using (var writer = new StreamWriter(fs))
			{
				await writer.WriteLineAsync("[CatalogHeader]");
				await writer.WriteLineAsync("Name=" + catFileName);
				await writer.WriteLineAsync("ResultDir=" + outDir);
				await writer.WriteLineAsync("CatalogVersion=2");
				await writer.WriteLineAsync("HashAlgorithms=SHA256");
				await writer.WriteLineAsync("");                           // -> Need empty line to finish CatalogHeader block

				await writer.WriteLineAsync("[CatalogFiles]");
				foreach (var file in Directory.EnumerateFiles(unzipedDriverFolder, "*", SearchOption.AllDirectories).Reverse())
				{
					// For folder C:\d and file C:\d\x86\a.inf, fileName is "x86\a.inf", giving
					// "<HASH>x86\a.inf=C:\d\x86\a.inf" plus an attribute line storing "x86\a.inf"
					// under the FilePath tag that ListSecureCatalogFileChecksums reads back.
					var fileName = file.Substring(unzipedDriverFolder.Length + 1);

					//Important : each path is relative from the root folder, where cat file is stored
					await writer.WriteLineAsync("<HASH>" + fileName + "=" + file);
					await writer.WriteLineAsync("<HASH>" + fileName + "ATTR1=0x11010001:FilePath:" + fileName);
				}
			}
		}

		/// <summary>
		/// Opens the CDF with the Win32 parser and walks every member and each member's attributes;
		/// any parse error goes through cdfLogger, which logs and throws.
		/// </summary>
		private static unsafe void CreateCatFileFromCdf(string cdfPath)
		{

			// Logs the parse error's area, local code and offending line, then throws to stop the
			// catalog build.
			PFN_CDF_PARSE_ERROR_CALLBACK cdfLogger = (uint dwErrorArea, uint dwLocalError, string pwszLine) =>
			{
				if (Sioux.IsWarning) Sioux.Warning($"Cannot create CAT File, parse CDF Error ({cdfPath}): {dwErrorArea}, {dwLocalError}, Error at Line:{ pwszLine}");
				throw new InvalidOperationException($"Cannot create CAT File, parse CDF Error (Cdf file: {cdfPath}): Error area: {dwErrorArea}, Local Error: {dwLocalError}, Error at line: {pwszLine}");
			};
		
			// The function pointer goes to the open and member-enumeration calls, while the
			// attribute enumeration receives the delegate itself.
			var errorCallback = Marshal.GetFunctionPointerForDelegate<PFN_CDF_PARSE_ERROR_CALLBACK>(cdfLogger);

			using (var pCqfHandle = CryptCATCDFOpen(cdfPath, errorCallback))
			{
				if(pCqfHandle.IsInvalid)
				{
					var err = Marshal.GetLastWin32Error();
					var ex = new Win32Exception(err);
					if (Sioux.IsWarning) Sioux.Warning("Cannot create CAT File, error caught: " + ex.Message);
					throw ex;
				}

				// ppCatMember points at a local pointer, so each member enumeration stores the
				// current member there for the attribute walk.
				CRYPTCATMEMBER* pCatMember = null;
				var ppCatMember = &pCatMember;
				char* memberTag = null;

				do
				{
					// memberTag starts null to request the first member and comes back null after
					// the last one, ending the outer loop; pAttribute follows the same null start
					// and end.
					memberTag = CryptCATCDFEnumMembersByCDFTagEx(pCqfHandle, memberTag, errorCallback, ppCatMember, true, IntPtr.Zero);
					CRYPTCATATTRIBUTE* pAttribute = null;

					do
					{
						pAttribute = CryptCATCDFEnumAttributesWithCDFTag(pCqfHandle, memberTag, *ppCatMember, pAttribute, cdfLogger);
					}
					while (pAttribute != null);

				}
				while (memberTag != null);

			}
		}

		/// <summary>
		/// Deletes path and everything beneath it; a folder that does not exist raises
		/// DirectoryNotFoundException.
		/// </summary>
		public static void CleanupEverything(string path)
		{
			Directory.Delete(path, true);
		}

	}
}
