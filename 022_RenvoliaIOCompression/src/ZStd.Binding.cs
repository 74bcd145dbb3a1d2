namespace Renvolia.IO.Compression
{
	using System;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Runtime.CompilerServices;
    using global::Renvolia.Diagnostics.Contracts;
	using global::Renvolia.Runtime;

	public static partial class ZStd
	{
		// ZSTD library, pur C (v1.3.0)
		// see https://github.com/facebook/zstd

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct CompressionParameters
		{

			/// <summary>
			/// Field order and sizes must match the native ZSTD_compressionParameters, because this
			/// struct is returned by value from ZSTD_getCParams. Every field, Strategy included, is
			/// 4 bytes, so Pack = 1 adds no padding.
			/// </summary>
			public uint WindowLog;      // largest match distance : larger == more compression, more memory needed during decompression
			public uint ChainLog;       // fully searched segment : larger == more compression, slower, more memory (useless for fast)
			public uint HashLog;        // dispatch table : larger == faster, more memory
			public uint SearchLog;      // nb of searches : larger == more compression, slower
			public uint SearchLength;   // match length searched : larger == faster decompression, sometimes less compression
			public uint TargetLength;   // acceptable match size for optimal parser (only) : larger == more compression, slower

			public Strategy Strategy;

		}

		/// <summary>
		/// Same layout rule: three 4-byte flags in native order, embedded by value inside
		/// Parameters.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FrameParameters
		{

			public uint ContentSizeFlag;
			public uint ChecksumFlag;
			public uint NoDictIdFlag;

		}

		/// <summary>
		/// Must mirror the native ZSTD_inBuffer: pointer, size, position. All three are
		/// pointer-sized, so Pack = 1 adds no padding on 32 or 64 bit. Pos is advanced by the
		/// native side as input is consumed.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public unsafe struct InBuffer
		{
			/// <summary>The start of the input buffer.</summary>
			public byte* Src;
			/// <summary>The size of the input buffer.</summary>
			public nuint Size;
			/// <summary>The position to start reading from.</summary>
			public nuint Pos;
		}

		/// <summary>
		/// Must mirror the native ZSTD_outBuffer. Pos marks how many bytes have been written into
		/// Dst.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public unsafe struct OutBuffer
		{
			/// <summary>The start of the output buffer.</summary>
			public byte* Dst;
			/// <summary>The size of the output buffer.</summary>
			public nuint Size;
			/// <summary>The position to start writing from.</summary>
			public nuint Pos;
		}

		/// <summary>
		/// Compression parameters first, then frame parameters, matching ZSTD_parameters as
		/// returned by ZSTD_getParams and passed by value to ZSTD_compress_advanced.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct Parameters
		{
			public CompressionParameters Compresion;
			public FrameParameters Frame;
		}

		/// <summary>
		/// Values start at 1 and are consecutive. They track the native strategy numbering only
		/// while no member is inserted or reordered.
		/// </summary>
		public enum Strategy
		{
			Fast = 1,     // ZSTD_fast
			DFast,        // ZSTD_dfast
			Greedy,        // ZSTD_greedy
			Lazy,         // ZSTD_lazy
			Lazy2,        // ZSTD_lazy2
			BtLazy2,      // ZSTD_btlazy2
			BtOpt,        // ZSTD_btopt
			BtUltra,       // ZSTD_btultra
			BtUltra2       // ZSTD_btultra2 
		}

		public static string NativeLibPath = "%lib%";

		#region Native Bindings...

		/// <summary>Binding for native ZStd library</summary>
		internal static unsafe class NativeLib
		{
			#region Constants

			public const string DLL_ZSTD_X86 = "zstdlib_x86.dll";
			public const string DLL_ZSTD_X64 = "zstdlib_x64.dll";

			/// <summary>
			/// 128 &lt;&lt; 10 = 131072 bytes, the largest uncompressed input a single raw block
			/// may hold.
			/// </summary>
			public const uint ZSTD_BLOCKSIZE_MAX = 128 << 10;           // 128 kB
			public const uint MAGIC_NUMBER_CURRENT = 4247762216;		// v0.8+ format ("28 b5 2f fd" in little-endian order on disk)
			public const uint MAGIC_SKIPPABLE_START = 407710288;	    // 0x184D2A50..0x184D2A5F
			public const uint MAGIC_NUMBER_V7 = 4247762215;
			public const uint MAGIC_NUMBER_V6 = 4247762214;
			public const uint MAGIC_NUMBER_V5 = 4247762213;
			public const uint MAGIC_NUMBER_V4 = 4247762212;
			public const uint MAGIC_NUMBER_V3 = 4247762211;
			public const uint MAGIC_NUMBER_V2 = 4247762210;
			public const uint MAGIC_NUMBER_V1 = 4247762206;

			public const uint MAGIC_MASK = 4294967040;   // ffff_ff00
			public const uint MAGIC_PREFIX = 4247762176; // 28b5_2f00

			/// <summary>
			/// Worst-case outputs up to 65536 bytes are built in stackalloc memory by ZStd, so
			/// raising this raises stack use per call.
			/// </summary>
			public const int MAX_STACK_SIZE = 1024 * 64; // 64 KiB
			/// <summary>
			/// A level of 0 is replaced by this value in Compress and TryCompress before it reaches
			/// the native library.
			/// </summary>
			public const int DEFAULT_COMPRESSION_LEVEL = 1;

			// Note: check Zstd_errors.h for enum ErrorCode

			internal enum ErrorCode : long
			{
				/// <summary>
				/// Native functions return errors as the negation of these values cast to size_t,
				/// and GetErrorCode reverses that.
				/// </summary>
				NoError = 0,
				Generic = 1,
				PrefixUnknown = 10,
				VersionUnsupported = 12,
				FrameParameterUnsupported = 14,
				FrameParameterWindowTooLarge = 16,
				CorruptionDetected = 20,
				ChecksumWrong = 22,
				DictionaryCorrupted = 30,
				DictionaryWrong = 32,
				DictionaryCreationFailed = 34,
				ParameterUnsupported = 40,
				ParameterOutOfBound = 42,
				TableLogTooLarge = 44,
				MaxSymbolValueTooLarge = 46,
				MaxSymbolValueTooSmall = 48,
				StageWrong = 60,
				InitMissing = 62,
				MemoryAllocation = 64,
				WorkSpaceTooSmall = 66,
				DestinationSizeTooSmall = 70,
				SourceSizeWrong = 72,
				FrameIndexTooLarge = 100,
				SeekableIo = 102,
				MaxCode = 120
			}

			#endregion

			#region Native Delegates...

			/// <summary>
			/// Delegate type names double as export names, because each stub is bound with
			/// nameof(Delegates.X); renaming a delegate changes the symbol looked up.
			/// </summary>
			internal static class Delegates
			{

				// unsigned ZSTD_versionNumber(void);
				public delegate uint ZSTD_versionNumber();

				// size_t ZSTD_compress(void* dst, size_t maxDstSize, const void* src, size_t srcSize, int compressionLevel);
				public delegate nuint ZSTD_compress(
					byte* dst,
					nuint maxDstSize,
					byte* src,
					nuint srcSize,
					int compressionLevel
				);

				// size_t ZSTD_decompress(void* dst, size_t maxOriginalSize, const void* src, size_t compressedSize);
				public delegate nuint ZSTD_decompress(
					byte* dst,
					nuint maxOriginalSize,
					byte* src,
					nuint compressedSize
				);

				// zstd4h.c: ZSTDLIB_API size_t ZSTD_getDecompressedSize(const void* src, size_t srcSize);
				public delegate nuint ZSTD_getDecompressedSize(
					byte* src,
					nuint srcSize
				);

				// int ZSTD_maxCLevel(void);
				public delegate int ZSTD_maxCLevel();

				// size_t ZSTD_compressBound(size_t srcSize);
				public delegate nuint ZSTD_compressBound(nuint srcSize);

				// bool ZSTD_isError(size_t code);
				public delegate bool ZSTD_isError(nuint code);

				// const char* ZSTD_getErrorName(size_t code); /*!< provides readable string from an error code */
				public delegate byte* ZSTD_getErrorName(nuint code);

				// ZSTD_CCtx* ZSTD_createCCtx(void);
				// pointer to a anonymous non-managed structure
				public delegate IntPtr ZSTD_createCCtx();

				// size_t ZSTD_freeCCtx(ZSTD_CCtx* cctx);
				public delegate nuint ZSTD_freeCCtx(
					IntPtr cctx
				);

				// size_t ZSTD_compressCCtx(ZSTD_CCtx* cctx,
				//	void* dst, size_t maxDstSize,
				//	const void* src, size_t srcSize,
				//	int compressionLevel);
				public delegate nuint ZSTD_compressCCtx(
					IntPtr cctx,
					byte* dst,
					nuint maxDstSize,
					byte* src,
					nuint srcSize
				);

				// ZSTDLIB_API ZSTD_DCtx* ZSTD_createDCtx(void);
				public delegate IntPtr ZSTD_createDCtx();

				// ZSTDLIB_API size_t ZSTD_freeDCtx(ZSTD_DCtx* dctx);
				public delegate nuint ZSTD_freeDCtx(
					IntPtr dctx
				);

				// ZSTDLIB_API size_t ZSTD_decompressDCtx(ZSTD_DCtx* dctx, void* dst, size_t dstCapacity, const void* src, size_t srcSize);
				public delegate nuint ZSTD_decompressDCtx(
					IntPtr dctx,
					byte* dst,
					nuint dstCapacity,
					byte* src,
					nuint srcSize
				);

				// ZSTDLIB_API size_t ZSTD_compress_usingDict(ZSTD_CCtx* ctx, void* dst, size_t dstCapacity, const void* src, size_t srcSize, const void* dict, size_t dictSize, int compressionLevel);
				public delegate nuint ZSTD_compress_usingDict(
					IntPtr cctx,
					byte* dst,
					nuint maxDstSize,
					byte* src,
					nuint srcSize,
					byte* dict,
					nuint dictSize,
					int compressionLevel
				);

				// ZSTDLIB_API size_t ZSTD_decompress_usingDict(ZSTD_DCtx* dctx, void* dst, size_t dstCapacity, const void* src, size_t srcSize, const void* dict, size_t dictSize);
				public delegate nuint ZSTD_decompress_usingDict(
					IntPtr dctx,
					byte* dst,
					nuint maxDstSize,
					byte* src,
					nuint srcSize,
					byte* dict,
					nuint dictSize
				);

				// ZSTDLIB_API ZSTD_CStream* ZSTD_createCStream(void);
				public delegate IntPtr ZSTD_createCStream();

				// ZSTDLIB_API size_t      ZSTD_freeCStream(ZSTD_CStream* zcs);
				public delegate nuint ZSTD_freeCStream(
					IntPtr zcs
				);

				// ZSTDLIB_API size_t ZSTD_initCStream(ZSTD_CStream* zcs, int compressionLevel);
				public delegate nuint ZSTD_initCStream(
					IntPtr zcs,
					int compressionLevel
				);

				// ZSTDLIB_API size_t ZSTD_compressStream(ZSTD_CStream* zcs, ZSTD_outBuffer* output, ZSTD_inBuffer* input);
				public delegate nuint ZSTD_compressStream(
					IntPtr zcs,
					IntPtr output,
					IntPtr input
				);

				// ZSTDLIB_API size_t ZSTD_flushStream(ZSTD_CStream* zcs, ZSTD_outBuffer* output);
				public delegate nuint ZSTD_flushStream(
					IntPtr zcs,
					IntPtr output
				);

				// ZSTDLIB_API size_t ZSTD_endStream(ZSTD_CStream* zcs, ZSTD_outBuffer* output);
				public delegate nuint ZSTD_endStream(
					IntPtr zcs,
					IntPtr output
				);

				// ZSTDLIB_API size_t ZSTD_CStreamInSize(void);    /**< recommended size for input buffer */
				public delegate nuint ZSTD_CStreamInSize();

				// ZSTDLIB_API size_t ZSTD_CStreamOutSize(void);   /**< recommended size for output buffer. Guarantee to successfully flush at least one complete compressed block in all circumstances. */
				public delegate nuint ZSTD_CStreamOutSize();

				// ZSTDLIB_API ZSTD_DStream* ZSTD_createDStream(void);
				public delegate IntPtr ZSTD_createDStream();

				// ZSTDLIB_API size_t ZSTD_freeDStream(ZSTD_DStream* zcs);
				public delegate nuint ZSTD_freeDStream(
					IntPtr zcs
				);

				// ZSTDLIB_API size_t ZSTD_initDStream(ZSTD_DStream* zds);
				public delegate nuint ZSTD_initDStream(
					IntPtr zcs,
					int compressionLevel
				);

				// ZSTDLIB_API size_t ZSTD_decompressStream(ZSTD_DStream* zds, ZSTD_outBuffer* output, ZSTD_inBuffer* input);
				public delegate nuint ZSTD_decompressStream(
					IntPtr zcs,
					IntPtr output,
					IntPtr input
				);

				// ZSTDLIB_API size_t ZSTD_DStreamInSize(void);    /* recommended size for input buffer */
				public delegate nuint ZSTD_DStreamInSize();

				// ZSTDLIB_API size_t ZSTD_DStreamOutSize(void);    /* recommended size for output buffer. Guarantee to successfully flush at least one complete block in all circumstances. */
				public delegate nuint ZSTD_DStreamOutSize();

				// ZSTD_parameters ZSTD_getParams(int compressionLevel, unsigned long long srcSizeHint, size_t dictSize);
				public delegate Parameters ZSTD_getParams(
					int compressionLevel,
					ulong srcSizeHint,
					nuint dictSize
				);

				// ZSTD_compressionParameters ZSTD_getCParams(int compressionLevel, unsigned long long srcSizeHint, size_t dictSize);
				public delegate CompressionParameters ZSTD_getCParams(
					int compressionLevel,
					ulong srcSizeHint,
					nuint dictSize
				);

				//ZSTDLIB_API size_t ZSTD_compress_advanced(ZSTD_CCtx* ctx,
				//									   void* dst, size_t dstCapacity,
				//										const void* src, size_t srcSize,
				//										const void* dict, size_t dictSize,
				//										ZSTD_parameters params);
				public delegate nuint ZSTD_compress_advanced(
					IntPtr cctx,
					byte* dst,
					nuint maxDstSize,
					byte* src,
					nuint srcSize,
					byte* dict,
					nuint dictSize,
					Parameters parameters
				);

				// ZSTD_DEPRECATED("This API will be removed in the future. Please create and use a ZSTD_CCtx instead.") ZSTDLIB_API size_t ZSTD_compressBegin(ZSTD_CCtx* ctx, int compressionLevel);
				public delegate nuint ZSTD_compressBegin(
					IntPtr cctx,
					int compressionLevel
				);

				// ZSTDLIB_API size_t ZSTD_compressContinue(ZSTD_CCtx* cctx, void* dst, size_t maxDstSize, const void* src, size_t srcSize);
				public delegate nuint ZSTD_compressContinue(
					IntPtr cctx,
					byte* dst,
					nuint maxDstSize,
					byte* src,
					nuint srcSize
				);

				// ZSTDLIB_API size_t ZSTD_compressEnd(ZSTD_CCtx* cctx, void* dst, size_t maxDstSize);
				public delegate nuint ZSTD_compressEnd(
					IntPtr cctx,
					byte* dst,
					nuint maxDstSize
				);

				// ZSTD_DEPRECATED("This API will be removed in the future. Please create and use a ZSTD_DCtx instead.") ZSTDLIB_API size_t ZSTD_decompressBegin(ZSTD_DCtx* dctx);
				public delegate nuint ZSTD_decompressBegin(
					IntPtr cctx
				);

				// ZSTDLIB_API size_t ZSTD_nextSrcSizeToDecompress(ZSTD_DCtx* dctx);
				public delegate nuint ZSTD_nextSrcSizeToDecompress(
					IntPtr dctx
				);

				// ZSTDLIB_API size_t ZSTD_decompressContinue(ZSTD_DCtx* dctx, void* dst, size_t maxDstSize, const void* src, size_t srcSize);
				public delegate nuint ZSTD_decompressContinue(
					IntPtr dctx,
					byte* dst,
					nuint maxDstSize,
					byte* src,
					nuint srcSize
				);

				// ZSTDLIB_API size_t ZSTD_compressBlock(ZSTD_CCtx* cctx, void* dst, size_t maxDstSize, const void* src, size_t srcSize);
				public delegate nuint ZSTD_compressBlock(IntPtr cctx, byte* dst, nuint dstCapacity, byte* src, nuint srcSize);

				// ZSTDLIB_API size_t ZSTD_decompressBlock(ZSTD_DCtx* dctx, void* dst, size_t maxDstSize, const void* src, size_t srcSize);
				public delegate nuint ZSTD_decompressBlock(IntPtr dctx, byte* dst, nuint dstCapacity, byte* src, nuint srcSize);

				// ZSTD_DEPRECATED("use ZSTD_getFrameParams") ZSTDLIB_API size_t ZSTD_getFrameParams(ZSTD_frameParams* fparamsPtr, const void* src, size_t srcSize);
				public delegate nuint ZSTD_getFrameParams(IntPtr prms, byte* src, nuint srcSize);

				// ZSTDLIB_API void ZSTD_validateParams(ZSTD_parameters* parameters);
				public delegate void ZSTD_ValidateParams(Parameters* parameters);

				// ZBUFF V06
				[Obsolete]
				public delegate IntPtr ZBUFF_createCCtx();
				[Obsolete]
				public delegate nuint ZBUFF_freeCCtx(IntPtr cctx);
				[Obsolete]
				public delegate nuint ZBUFF_compressInit(IntPtr cctx, int compressionLevel);
				[Obsolete]
				public unsafe delegate nuint ZBUFF_compressInitDictionary(IntPtr cctx, byte* dict, nuint dictSize, int compressionLevel);
				[Obsolete]
				public unsafe delegate nuint ZBUFF_compressContinue(IntPtr cctx, byte* dst, nuint* dstCapacityPtr, byte* src, nuint* srcSizePtr);
				[Obsolete]
				public unsafe delegate nuint ZBUFF_compressFlush(IntPtr cctx, byte* dst, nuint* dstCapacityPtr);
				[Obsolete]
				public unsafe delegate nuint ZBUFF_compressEnd(IntPtr cctx, byte* dst, nuint* dstCapacityPtr);
				[Obsolete]
				public delegate IntPtr ZBUFF_createDCtx();
				[Obsolete]
				public delegate nuint ZBUFF_freeDCtx(IntPtr dctx);
				[Obsolete]
				public delegate nuint ZBUFF_decompressInit(IntPtr dctx);
				[Obsolete]
				public unsafe delegate nuint ZBUFF_decompressInitDictionary(IntPtr dctx, byte* dict, nuint dictSize);
				[Obsolete]
				public unsafe delegate nuint ZBUFF_decompressContinue(IntPtr dctx, byte* dst, nuint* dstCapacityPtr, byte* src, nuint* srcSizePtr);
			}

			/// <summary>
			/// One field per native export, filled by the NativeLib static constructor. All fields
			/// are null after a failed load, so callers go through EnsureLibraryIsLoaded first.
			/// </summary>
			internal static class Stubs
			{
				public static Delegates.ZSTD_versionNumber ZSTD_versionNumber;
				public static Delegates.ZSTD_compress ZSTD_compress;
				public static Delegates.ZSTD_decompress ZSTD_decompress;
				public static Delegates.ZSTD_getDecompressedSize ZSTD_getDecompressedSize;
				public static Delegates.ZSTD_maxCLevel ZSTD_maxCLevel;
				public static Delegates.ZSTD_compressBound ZSTD_compressBound;
				public static Delegates.ZSTD_isError ZSTD_isError;
				public static Delegates.ZSTD_getErrorName ZSTD_getErrorName;
				public static Delegates.ZSTD_createCCtx ZSTD_createCCtx;
				public static Delegates.ZSTD_freeCCtx ZSTD_freeCCtx;
				public static Delegates.ZSTD_compressCCtx ZSTD_compressCCtx;
				public static Delegates.ZSTD_createDCtx ZSTD_createDCtx;
				public static Delegates.ZSTD_freeDCtx ZSTD_freeDCtx;
				public static Delegates.ZSTD_decompressDCtx ZSTD_decompressDCtx;
				public static Delegates.ZSTD_compress_usingDict ZSTD_compress_usingDict;
				public static Delegates.ZSTD_decompress_usingDict ZSTD_decompress_usingDict;
				public static Delegates.ZSTD_createCStream ZSTD_createCStream;
				public static Delegates.ZSTD_freeCStream ZSTD_freeCStream;
				public static Delegates.ZSTD_initCStream ZSTD_initCStream;
				public static Delegates.ZSTD_compressStream ZSTD_compressStream;
				public static Delegates.ZSTD_flushStream ZSTD_flushStream;
				public static Delegates.ZSTD_endStream ZSTD_endStream;
				public static Delegates.ZSTD_CStreamInSize ZSTD_CStreamInSize;
				public static Delegates.ZSTD_CStreamOutSize ZSTD_CStreamOutSize;
				public static Delegates.ZSTD_createDStream ZSTD_createDStream;
				public static Delegates.ZSTD_freeDStream ZSTD_freeDStream;
				public static Delegates.ZSTD_initDStream ZSTD_initDStream;
				public static Delegates.ZSTD_decompressStream ZSTD_decompressStream;
				public static Delegates.ZSTD_DStreamInSize ZSTD_DStreamInSize;
				public static Delegates.ZSTD_DStreamOutSize ZSTD_DStreamOutSize;
				public static Delegates.ZSTD_getParams ZSTD_getParams;
				public static Delegates.ZSTD_getCParams ZSTD_getCParams;
				public static Delegates.ZSTD_compress_advanced ZSTD_compress_advanced;
				public static Delegates.ZSTD_compressBegin ZSTD_compressBegin;
				public static Delegates.ZSTD_compressContinue ZSTD_compressContinue;
				public static Delegates.ZSTD_compressEnd ZSTD_compressEnd;
				public static Delegates.ZSTD_decompressBegin ZSTD_decompressBegin;
				public static Delegates.ZSTD_nextSrcSizeToDecompress ZSTD_nextSrcSizeToDecompress;
				public static Delegates.ZSTD_decompressContinue ZSTD_decompressContinue;
				public static Delegates.ZSTD_compressBlock ZSTD_compressBlock;
				public static Delegates.ZSTD_decompressBlock ZSTD_decompressBlock;
				[Obsolete]
				public static Delegates.ZBUFF_createCCtx ZBUFF_createCCtx;
				[Obsolete]
				public static Delegates.ZBUFF_freeCCtx ZBUFF_freeCCtx;
				[Obsolete]
				public static Delegates.ZBUFF_compressInit ZBUFF_compressInit;
				[Obsolete]
				public static Delegates.ZBUFF_compressInitDictionary ZBUFF_compressInitDictionary;
				[Obsolete]
				public static Delegates.ZBUFF_compressContinue ZBUFF_compressContinue;
				[Obsolete]
				public static Delegates.ZBUFF_compressFlush ZBUFF_compressFlush;
				[Obsolete]
				public static Delegates.ZBUFF_compressEnd ZBUFF_compressEnd;
				[Obsolete]
				public static Delegates.ZBUFF_createDCtx ZBUFF_createDCtx;
				[Obsolete]
				public static Delegates.ZBUFF_freeDCtx ZBUFF_freeDCtx;
				[Obsolete]
				public static Delegates.ZBUFF_decompressInit ZBUFF_decompressInit;
				[Obsolete]
				public static Delegates.ZBUFF_decompressInitDictionary ZBUFF_decompressInitDictionary;
				[Obsolete]
				public static Delegates.ZBUFF_decompressContinue ZBUFF_decompressContinue;

				/// <summary>
				/// Resets every stub so a failed load leaves no partially bound entry points. A
				/// stub added above needs a matching line here.
				/// </summary>
				internal static void Clear()
				{
					ZSTD_versionNumber = null;
					ZSTD_compress = null;
					ZSTD_decompress = null;
					ZSTD_getDecompressedSize = null;
					ZSTD_maxCLevel = null;
					ZSTD_compressBound = null;
					ZSTD_isError = null;
					ZSTD_getErrorName = null;
					ZSTD_createCCtx = null;
					ZSTD_freeCCtx = null;
					ZSTD_compressCCtx = null;
					ZSTD_createDCtx = null;
					ZSTD_freeDCtx = null;
					ZSTD_decompressDCtx = null;
					ZSTD_compress_usingDict = null;
					ZSTD_decompress_usingDict = null;
					ZSTD_createCStream = null;
					ZSTD_freeCStream = null;
					ZSTD_initCStream = null;
					ZSTD_compressStream = null;
					ZSTD_flushStream = null;
					ZSTD_endStream = null;
					ZSTD_CStreamInSize = null;
					ZSTD_CStreamOutSize = null;
					ZSTD_createDStream = null;
					ZSTD_freeDStream = null;
					ZSTD_initDStream = null;
					ZSTD_decompressStream = null;
					ZSTD_DStreamInSize = null;
					ZSTD_DStreamOutSize = null;
					ZSTD_getParams = null;
					ZSTD_getCParams = null;
					ZSTD_compress_advanced = null;
					ZSTD_compressBegin = null;
					ZSTD_compressContinue = null;
					ZSTD_compressEnd = null;
					ZSTD_decompressBegin = null;
					ZSTD_nextSrcSizeToDecompress = null;
					ZSTD_decompressContinue = null;
					ZSTD_compressBlock = null;
					ZSTD_decompressBlock = null;
					ZBUFF_createCCtx = null;
					ZBUFF_freeCCtx = null;
					ZBUFF_compressInit = null;
					ZBUFF_compressInitDictionary = null;
					ZBUFF_compressContinue = null;
					ZBUFF_compressFlush = null;
					ZBUFF_compressEnd = null;
					ZBUFF_createDCtx = null;
					ZBUFF_freeDCtx = null;
					ZBUFF_decompressInit = null;
					ZBUFF_decompressInitDictionary = null;
					ZBUFF_decompressContinue = null;
				}
			}

			#endregion

			#region Lib Loading...

			/// <summary>
			/// Set only by the static constructor; together these two fields define IsLoaded.
			/// </summary>
			private static readonly UnmanagedLibrary? s_lib;
			private static readonly Exception? s_error;

			static NativeLib()
			{
				// Any exception during loading or binding is caught and stored, so the type always
				// initialises and the failure surfaces later through EnsureLibraryIsLoaded.
				UnmanagedLibrary? lib = null;

				try
				{
					// try to load libzstd
					lib = UnmanagedLibrary.LoadLibrary(
						Path.Combine(ZStd.NativeLibPath, DLL_ZSTD_X86),
						Path.Combine(ZStd.NativeLibPath, DLL_ZSTD_X64)
					);

					// Every export listed here is bound during load, the obsolete ZBUFF ones
					// included; an exception from any Bind abandons the whole load.
					lib.Bind(ref Stubs.ZSTD_versionNumber, nameof(Delegates.ZSTD_versionNumber));
					lib.Bind(ref Stubs.ZSTD_compress, nameof(Delegates.ZSTD_compress));
					lib.Bind(ref Stubs.ZSTD_decompress, nameof(Delegates.ZSTD_decompress));
					lib.Bind(ref Stubs.ZSTD_getDecompressedSize, nameof(Delegates.ZSTD_getDecompressedSize));
					lib.Bind(ref Stubs.ZSTD_maxCLevel, nameof(Delegates.ZSTD_maxCLevel));
					lib.Bind(ref Stubs.ZSTD_compressBound, nameof(Delegates.ZSTD_compressBound));
					lib.Bind(ref Stubs.ZSTD_isError, nameof(Delegates.ZSTD_isError));
					lib.Bind(ref Stubs.ZSTD_getErrorName, nameof(Delegates.ZSTD_getErrorName));
					lib.Bind(ref Stubs.ZSTD_createCCtx, nameof(Delegates.ZSTD_createCCtx));
					lib.Bind(ref Stubs.ZSTD_freeCCtx, nameof(Delegates.ZSTD_freeCCtx));
					lib.Bind(ref Stubs.ZSTD_compressCCtx, nameof(Delegates.ZSTD_compressCCtx));
					lib.Bind(ref Stubs.ZSTD_createDCtx, nameof(Delegates.ZSTD_createDCtx));
					lib.Bind(ref Stubs.ZSTD_freeDCtx, nameof(Delegates.ZSTD_freeDCtx));
					lib.Bind(ref Stubs.ZSTD_decompressDCtx, nameof(Delegates.ZSTD_decompressDCtx));
					lib.Bind(ref Stubs.ZSTD_compress_usingDict, nameof(Delegates.ZSTD_compress_usingDict));
					lib.Bind(ref Stubs.ZSTD_decompress_usingDict, nameof(Delegates.ZSTD_decompress_usingDict));
					lib.Bind(ref Stubs.ZSTD_createCStream, nameof(Delegates.ZSTD_createCStream));
					lib.Bind(ref Stubs.ZSTD_freeCStream, nameof(Delegates.ZSTD_freeCStream));
					lib.Bind(ref Stubs.ZSTD_initCStream, nameof(Delegates.ZSTD_initCStream));
					lib.Bind(ref Stubs.ZSTD_compressStream, nameof(Delegates.ZSTD_compressStream));
					lib.Bind(ref Stubs.ZSTD_flushStream, nameof(Delegates.ZSTD_flushStream));
					lib.Bind(ref Stubs.ZSTD_endStream, nameof(Delegates.ZSTD_endStream));
					lib.Bind(ref Stubs.ZSTD_CStreamInSize, nameof(Delegates.ZSTD_CStreamInSize));
					lib.Bind(ref Stubs.ZSTD_CStreamOutSize, nameof(Delegates.ZSTD_CStreamOutSize));
					lib.Bind(ref Stubs.ZSTD_createDStream, nameof(Delegates.ZSTD_createDStream));
					lib.Bind(ref Stubs.ZSTD_freeDStream, nameof(Delegates.ZSTD_freeDStream));
					lib.Bind(ref Stubs.ZSTD_initDStream, nameof(Delegates.ZSTD_initDStream));
					lib.Bind(ref Stubs.ZSTD_decompressStream, nameof(Delegates.ZSTD_decompressStream));
					lib.Bind(ref Stubs.ZSTD_DStreamInSize, nameof(Delegates.ZSTD_DStreamInSize));
					lib.Bind(ref Stubs.ZSTD_DStreamOutSize, nameof(Delegates.ZSTD_DStreamOutSize));
					lib.Bind(ref Stubs.ZSTD_getParams, nameof(Delegates.ZSTD_getParams));
					lib.Bind(ref Stubs.ZSTD_getCParams, nameof(Delegates.ZSTD_getCParams));
					lib.Bind(ref Stubs.ZSTD_compress_advanced, nameof(Delegates.ZSTD_compress_advanced));
					lib.Bind(ref Stubs.ZSTD_compressBegin, nameof(Delegates.ZSTD_compressBegin));
					lib.Bind(ref Stubs.ZSTD_compressContinue, nameof(Delegates.ZSTD_compressContinue));
					lib.Bind(ref Stubs.ZSTD_compressEnd, nameof(Delegates.ZSTD_compressEnd));
					lib.Bind(ref Stubs.ZSTD_decompressBegin, nameof(Delegates.ZSTD_decompressBegin));
					lib.Bind(ref Stubs.ZSTD_nextSrcSizeToDecompress, nameof(Delegates.ZSTD_nextSrcSizeToDecompress));
					lib.Bind(ref Stubs.ZSTD_decompressContinue, nameof(Delegates.ZSTD_decompressContinue));
					lib.Bind(ref Stubs.ZSTD_compressBlock, nameof(Delegates.ZSTD_compressBlock));
					lib.Bind(ref Stubs.ZSTD_decompressBlock, nameof(Delegates.ZSTD_decompressBlock));
					lib.Bind(ref Stubs.ZSTD_versionNumber, nameof(Delegates.ZSTD_versionNumber));
					lib.Bind(ref Stubs.ZSTD_isError, nameof(Delegates.ZSTD_isError));
					lib.Bind(ref Stubs.ZSTD_getErrorName, nameof(Delegates.ZSTD_getErrorName));
					lib.Bind(ref Stubs.ZSTD_maxCLevel, nameof(Delegates.ZSTD_maxCLevel));
					lib.Bind(ref Stubs.ZSTD_compressBound, nameof(Delegates.ZSTD_compressBound));
					lib.Bind(ref Stubs.ZSTD_compress, nameof(Delegates.ZSTD_compress));
					lib.Bind(ref Stubs.ZSTD_decompress, nameof(Delegates.ZSTD_decompress));
					lib.Bind(ref Stubs.ZSTD_compress_usingDict, nameof(Delegates.ZSTD_compress_usingDict));
					lib.Bind(ref Stubs.ZSTD_createCCtx, nameof(Delegates.ZSTD_createCCtx));
					lib.Bind(ref Stubs.ZSTD_freeCCtx, nameof(Delegates.ZSTD_freeCCtx));
					lib.Bind(ref Stubs.ZSTD_compressCCtx, nameof(Delegates.ZSTD_compressCCtx));
					lib.Bind(ref Stubs.ZSTD_getCParams, nameof(Delegates.ZSTD_getCParams));
					lib.Bind(ref Stubs.ZSTD_compress_advanced, nameof(Delegates.ZSTD_compress_advanced));
					lib.Bind(ref Stubs.ZSTD_compressBegin, nameof(Delegates.ZSTD_compressBegin));
					lib.Bind(ref Stubs.ZSTD_compressContinue, nameof(Delegates.ZSTD_compressContinue));
					lib.Bind(ref Stubs.ZSTD_compressEnd, nameof(Delegates.ZSTD_compressEnd));
					lib.Bind(ref Stubs.ZSTD_compressBlock, nameof(Delegates.ZSTD_compressBlock));
					lib.Bind(ref Stubs.ZSTD_createDCtx, nameof(Delegates.ZSTD_createDCtx));
					lib.Bind(ref Stubs.ZSTD_freeDCtx, nameof(Delegates.ZSTD_freeDCtx));
					lib.Bind(ref Stubs.ZSTD_nextSrcSizeToDecompress, nameof(Delegates.ZSTD_nextSrcSizeToDecompress));
					lib.Bind(ref Stubs.ZSTD_decompressBegin, nameof(Delegates.ZSTD_decompressBegin));
					lib.Bind(ref Stubs.ZSTD_decompressContinue, nameof(Delegates.ZSTD_decompressContinue));
					lib.Bind(ref Stubs.ZSTD_decompress_usingDict, nameof(Delegates.ZSTD_decompress_usingDict));
					lib.Bind(ref Stubs.ZSTD_decompressBlock, nameof(Delegates.ZSTD_decompressBlock));
					lib.Bind(ref Stubs.ZBUFF_createCCtx, nameof(Delegates.ZBUFF_createCCtx));
					lib.Bind(ref Stubs.ZBUFF_freeCCtx, nameof(Delegates.ZBUFF_freeCCtx));
					lib.Bind(ref Stubs.ZBUFF_compressInit, nameof(Delegates.ZBUFF_compressInit));
					lib.Bind(ref Stubs.ZBUFF_compressInitDictionary, nameof(Delegates.ZBUFF_compressInitDictionary));
					lib.Bind(ref Stubs.ZBUFF_compressContinue, nameof(Delegates.ZBUFF_compressContinue));
					lib.Bind(ref Stubs.ZBUFF_compressFlush, nameof(Delegates.ZBUFF_compressFlush));
					lib.Bind(ref Stubs.ZBUFF_compressEnd, nameof(Delegates.ZBUFF_compressEnd));
					lib.Bind(ref Stubs.ZBUFF_createDCtx, nameof(Delegates.ZBUFF_createDCtx));
					lib.Bind(ref Stubs.ZBUFF_freeDCtx, nameof(Delegates.ZBUFF_freeDCtx));
					lib.Bind(ref Stubs.ZBUFF_decompressInit, nameof(Delegates.ZBUFF_decompressInit));
					lib.Bind(ref Stubs.ZBUFF_decompressInitDictionary, nameof(Delegates.ZBUFF_decompressInitDictionary));
					lib.Bind(ref Stubs.ZBUFF_decompressContinue, nameof(Delegates.ZBUFF_decompressContinue));

					// Worked example: 10300 gives 10300 / 10000 = 1, (10300 / 100) % 100 = 3 and
					// 10300 % 100 = 0, so Version is 1.3.0.
					uint vn = Stubs.ZSTD_versionNumber();
					int vnMajor = (int)(vn / 10000);
					int vnMinor = (int)(vn / 100) % 100;
					int vnBuild = (int)(vn % 100);
					Version = new System.Version(vnMajor, vnMinor, vnBuild);
					MaxCompressionLevel = Stubs.ZSTD_maxCLevel();
					// The minimum is fixed at 1, so ValidateCompressionLevel rejects negative
					// levels.
					MinCompressionLevel = 1;
				}
				catch (Exception e)
				{
					// On failure the library is disposed and every stub cleared. Version stays
					// null, and both level bounds stay 0.
					if (lib != null) lib.Dispose();
					lib = null;
					Stubs.Clear();
					s_error = e;
				}
				finally
				{
					// Assigned in finally so the readonly field is set exactly once on both paths,
					// to null on failure.
					s_lib = lib;
				}
			}

			/// <summary>
			/// A failed load sets s_error and leaves s_lib null, so either test alone would already
			/// report it.
			/// </summary>
			public static bool IsLoaded => s_lib != null && s_error == null;

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal static void EnsureLibraryIsLoaded()
			{
				if (s_lib == null || s_error != null)
				{
					throw FailLibraryNotLoaded();
				}
			}

			/// <summary>
			/// Throw helpers stay out of line so the inlined checks remain small at every call
			/// site.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			private static Exception FailLibraryNotLoaded()
			{
				// The original load exception is kept as InnerException.
				return new InvalidOperationException("An error occurred while loading native Zstd library", s_error);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal static void ValidateCompressionLevel(int compressionLevel)
			{
				// 0 means the default level and is always accepted. After a failed load both
				// bounds are 0, so every nonzero level throws here, while level 0 passes and the
				// failure is reported by EnsureLibraryIsLoaded.
				if (compressionLevel != 0 && (compressionLevel < MinCompressionLevel || compressionLevel > MaxCompressionLevel))
				{
					throw FailInvalidCompressionLevel(compressionLevel);
				}
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private static Exception FailInvalidCompressionLevel(int compressionLevel)
			{
				return new InvalidOperationException($"The specified compression level '{compressionLevel}' is invalid. Accepted values are between {MinCompressionLevel} (fastest) and {MaxCompressionLevel} (highest).");
			}

			public static System.Version Version { get; } = null!;

			public static int MinCompressionLevel { get; }

			public static int MaxCompressionLevel { get; }

			#endregion

			#region Public Helpers

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal static bool IsError(nuint code)
			{
				// Native errors are size_t values near the top of the range. The sign test filters
				// ordinary sizes without a native call, and only negative-looking values are
				// confirmed with ZSTD_isError.
				return (long) code < 0 && Stubs.ZSTD_isError(code);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal static ErrorCode GetErrorCode(nuint code)
			{
				// Example: a native result equal to (nuint)(-70) negates to 70, which is
				// DestinationSizeTooSmall.
				return (ErrorCode)(-(long) code);
			}

			/// <summary>Convert a native ZSTD error into a .NET exception</summary>
			/// <param name="decompress">True if the error occured while decompressing, or false if it happened while compressing</param>
			internal static Exception MapToException(nuint code, bool decompress = false)
			{
				var sz = Stubs.ZSTD_getErrorName(code);
				// The error name is read as an ANSI C string, and a null pointer falls back to
				// "unexpected error".
				string? msg = sz != null ? Marshal.PtrToStringAnsi((IntPtr) sz) : null;
				if (decompress)
				{
					// The code prints as a negative number because it is cast to long before
					// formatting.
					return new InvalidOperationException($"ZSTD decompression failed with error {(long) code}: {msg ?? "unexpected error"}");
				}
				return new InvalidOperationException($"ZSTD compression failed with error {(long) code}: {msg ?? "unexpected error"}");
			}

			#endregion

			#region Native API...

			/// <summary>
			/// Only the upper 24 bits are compared. Any header whose low byte differs from
			/// MAGIC_NUMBER_CURRENT matches, including MAGIC_NUMBER_V1 through MAGIC_NUMBER_V7.
			/// </summary>
			public static bool IsZstdMagicNumber(uint header) => (header >> 8) == (MAGIC_NUMBER_CURRENT >> 8);

			/// <summary>
			/// Stricter than IsZstdMagicNumber: only the exact current magic number is accepted.
			/// </summary>
			public static bool CanDecodeVersion(uint header)
			{
				switch (header)
				{
					case MAGIC_NUMBER_CURRENT: return true;
					default: return false;
				}
			}

			public static int Compress(Span<byte> destination, ReadOnlySpan<byte> source, ReadOnlySpan<byte> dictionary, int compressionLevel)
			{
				EnsureLibraryIsLoaded();

				// Other levels pass through unchanged, so range checks must happen before this
				// point.
				if (compressionLevel == 0)
				{
					compressionLevel = DEFAULT_COMPRESSION_LEVEL;
				}

				// A context is created and freed on every call, so each dictionary compression
				// pays that allocation and starts from a clean state.
				var cctx = IntPtr.Zero;
				try
				{
					cctx = Stubs.ZSTD_createCCtx();
					if (cctx == IntPtr.Zero)
					{
						throw ThrowHelper.InvalidOperationException("Failed to allocate memory for the compression context");
					}

					fixed (byte* ptrOut = &MemoryMarshal.GetReference(destination), ptrIn = &MemoryMarshal.GetReference(source), ptrDict = &MemoryMarshal.GetReference(dictionary))
					{
						var res = Stubs.ZSTD_compress_usingDict(cctx, ptrOut, checked((nuint) destination.Length), ptrIn, checked((nuint) source.Length), ptrDict, checked((nuint) dictionary.Length), compressionLevel);
						if (IsError(res)) throw MapToException(res);
						// The result is a byte count. The checked cast throws OverflowException if
						// it does not fit an int.
						return checked((int) (ulong) res);
					}
				}
				finally
				{
					// The context is freed on every exit path, including when compression throws.
					if (cctx != IntPtr.Zero)
					{
						Stubs.ZSTD_freeCCtx(cctx);
					}
				}
			}

			public static int Compress(Span<byte> destination, ReadOnlySpan<byte> source, int compressionLevel)
			{
				EnsureLibraryIsLoaded();

				if (compressionLevel == 0)
				{
					compressionLevel = DEFAULT_COMPRESSION_LEVEL;
				}

				fixed (byte* ptrOut = &MemoryMarshal.GetReference(destination), ptrIn = &MemoryMarshal.GetReference(source))
				{
					// One-shot compression needs no context. Every native error throws, lack of
					// destination space included.
					var res = Stubs.ZSTD_compress(ptrOut, checked((nuint) destination.Length), ptrIn, checked((nuint) source.Length), compressionLevel);
					if (IsError(res)) throw MapToException(res);
					return checked((int) (ulong) res);
				}
			}

			public static int Decompress(Span<byte> destination, ReadOnlySpan<byte> source)
			{
				EnsureLibraryIsLoaded();

				fixed (byte* ptrOut = &MemoryMarshal.GetReference(destination), ptrIn = &MemoryMarshal.GetReference(source))
				{
					var res = Stubs.ZSTD_decompress(ptrOut, checked((nuint) destination.Length), ptrIn, checked((nuint) source.Length));
					// Passing true only changes the wording of the message.
					if (IsError(res)) throw MapToException(res, true);
					return checked((int) (ulong) res);
				}
			}

			public static int Decompress(Span<byte> destination, ReadOnlySpan<byte> source, ReadOnlySpan<byte> dictionary)
			{
				EnsureLibraryIsLoaded();

				var dctx = IntPtr.Zero;
				try
				{
					dctx = Stubs.ZSTD_createDCtx();

					fixed (byte* ptrOut = &MemoryMarshal.GetReference(destination), ptrIn = &MemoryMarshal.GetReference(source), ptrDict = &MemoryMarshal.GetReference(dictionary))
					{
						var res = Stubs.ZSTD_decompress_usingDict(dctx, ptrOut, checked((nuint) destination.Length), ptrIn, checked((nuint) source.Length), ptrDict, checked((nuint) dictionary.Length));
						if (IsError(res)) throw MapToException(res, true);
						return checked((int) (ulong) res);
					}
				}
				finally
				{
					// The context is freed on every exit path, including when decompression
					// throws.
					if (dctx != IntPtr.Zero)
					{
						Stubs.ZSTD_freeDCtx(dctx);
					}
				}

			}

			public static int GetDecompressedSize(ReadOnlySpan<byte> source)
			{
				EnsureLibraryIsLoaded();
				fixed (byte* ptrSource = &MemoryMarshal.GetReference(source))
				{
					var res = Stubs.ZSTD_getDecompressedSize(ptrSource, checked((nuint)source.Length));
					if (IsError(res)) throw MapToException(res, true);
					return checked((int) (ulong) res);
				}
			}

			public static long CompressBound(long srcSize)
			{
				EnsureLibraryIsLoaded();
				// A negative srcSize throws OverflowException from the checked ulong cast.
				return (long)Stubs.ZSTD_compressBound((nuint) checked((ulong) srcSize));
			}

			// ZSTDLIB_API ZSTD_CCtx* ZSTD_createCCtx(void);
			public static void CreateCompressionContext(out IntPtr cctx)
			{
				// The empty try with the work in finally keeps a thread abort from landing between
				// the native allocation and the store into cctx, so a caller's finally can still
				// free the handle.
				try { }
				finally
				{
					cctx = Stubs.ZSTD_createCCtx();
					if (cctx == IntPtr.Zero)
					{
						throw new InvalidOperationException("Could not create compression context");
					}
				}
			}

			// ZSTDLIB_API size_t ZSTD_freeCCtx(ZSTD_CCtx* cctx);
			public static void FreeCompressionContext(ref IntPtr cctx)
			{
				// The library must be loaded to free a context, so this check runs before the
				// handle is touched.
				EnsureLibraryIsLoaded();

				try { }
				finally
				{
					if (cctx != IntPtr.Zero)
					{
						var res = Stubs.ZSTD_freeCCtx(cctx);
						if (IsError(res)) throw MapToException(res);
						// Reset only after a successful free, so a second call is a no-op.
						cctx = IntPtr.Zero;
					}
				}
			}

			// ZSTDLIB_API ZSTD_parameters ZSTD_getParams(int compressionLevel, unsigned long long srcSizeHint, size_t dictSize);
			public static void GetParams(out Parameters prms, int compressionLevel, long srcSizeHint, long dictSize)
			{
				EnsureLibraryIsLoaded();
				// A negative srcSizeHint or dictSize throws OverflowException from the checked
				// casts.
				prms = checked(Stubs.ZSTD_getParams(compressionLevel, checked((ulong) srcSizeHint), checked((nuint)dictSize)));
			}

			// ZSTDLIB_API ZSTD_compressionParameters ZSTD_getCParams(int compressionLevel, unsigned long long srcSizeHint, size_t dictSize);
			public static void GetCompressionParams(out CompressionParameters prms, int compressionLevel, long srcSizeHint, long dictSize)
			{
				EnsureLibraryIsLoaded();
				prms = checked(Stubs.ZSTD_getCParams(compressionLevel, checked((ulong) srcSizeHint), checked((nuint)dictSize)));
			}

			public static void CompressBegin(IntPtr cctx, int compressionLevel)
			{
				// Must run on a context before its first block; errors throw.
				var res = Stubs.ZSTD_compressBegin(cctx, compressionLevel);
				if (IsError(res)) throw MapToException(res);
			}

			public static int CompressContinue(IntPtr cctx, Span<byte> destination, ReadOnlySpan<byte> source)
			{
				fixed (byte* ptrOut = &MemoryMarshal.GetReference(destination), ptrIn = &MemoryMarshal.GetReference(source))
				{
					var res = Stubs.ZSTD_compressContinue(cctx, ptrOut, checked((nuint) destination.Length), ptrIn, checked((nuint) source.Length));
					if (IsError(res)) throw MapToException(res);
					return checked((int) (ulong) res);
				}
			}

			public static int CompressEnd(IntPtr cctx, Span<byte> destination)
			{
				fixed (byte* pDst = &MemoryMarshal.GetReference(destination))
				{
					// Finishes the frame in destination, and the result is the number of bytes
					// written there.
					var res = Stubs.ZSTD_compressEnd(cctx, pDst, checked((nuint)destination.Length));
					if (IsError(res)) throw MapToException(res);
					return checked((int) (ulong) res);
				}
			}

			// ZSTD_DCtx* ZSTD_createDCtx(void);
			public static void CreateDecompressionContext(out IntPtr dctx)
			{
				// Same empty-try pattern as CreateCompressionContext: the handle is stored before
				// an abort can interrupt.
				try { }
				finally
				{
					dctx = Stubs.ZSTD_createDCtx();
					if (dctx == IntPtr.Zero)
					{
						throw new InvalidOperationException("Could not create decompression context");
					}
				}
			}

			// ZSTDLIB_API size_t ZSTD_freeDCtx(ZSTD_DCtx* dctx);
			public static void FreeDecompressionContext(ref IntPtr dctx)
			{
				EnsureLibraryIsLoaded();

				try { }
				finally
				{
					if (dctx != IntPtr.Zero)
					{
						var res = Stubs.ZSTD_freeDCtx(dctx);
						if (IsError(res)) throw MapToException(res, true);
						// Reset only after a successful free, so a second call is a no-op.
						dctx = IntPtr.Zero;
					}
				}
			}

			// ZSTD_DEPRECATED("This API will be removed in the future. Please create and use a ZSTD_DCtx instead.") ZSTDLIB_API size_t ZSTD_decompressBegin(ZSTD_DCtx* dctx);
			public static void DecompressBegin(IntPtr dctx)
			{
				var res = Stubs.ZSTD_decompressBegin(dctx);
				if (IsError(res)) throw MapToException(res, true);
			}

			public static bool TryCompress(Span<byte> destination, ReadOnlySpan<byte> source, out int olen, int compressionLevel)
			{
				EnsureLibraryIsLoaded();

				if (compressionLevel == 0)
				{
					compressionLevel = DEFAULT_COMPRESSION_LEVEL;
				}

				fixed (byte* ptrOut = &MemoryMarshal.GetReference(destination), ptrIn = &MemoryMarshal.GetReference(source))
				{
					var res = Stubs.ZSTD_compress(ptrOut, checked((nuint)destination.Length), ptrIn, checked((nuint)source.Length), compressionLevel);
					if (IsError(res))
					{
						var ec = GetErrorCode(res);
						// Only lack of destination space maps to false with olen = 0; any other
						// native error still throws.
						if (ec != ErrorCode.DestinationSizeTooSmall)
						{
							throw MapToException(res);
						}
						olen = 0;
						return false;
					}

					olen = checked((int) (ulong) res);
					return true;
				}
			}

			public static bool TryDecompress(Span<byte> destination, ReadOnlySpan<byte> source, out int olen)
			{
				EnsureLibraryIsLoaded();

				fixed (byte* ptrOut = &MemoryMarshal.GetReference(destination), ptrIn = &MemoryMarshal.GetReference(source))
				{
					var res = Stubs.ZSTD_decompress(ptrOut, checked((nuint)destination.Length), ptrIn, checked((nuint)source.Length));
					if (IsError(res))
					{
						var ec = GetErrorCode(res);
						// SourceSizeWrong and a destination that is too small map to false. Every
						// other native error throws.
						if (ec != ErrorCode.SourceSizeWrong && ec != ErrorCode.DestinationSizeTooSmall)
						{
							throw MapToException(res, true);
						}
						olen = 0;
						return false;
					}

					olen = checked((int) (ulong) res);
					return true;
				}
			}

			public static int CompressBlock(IntPtr cctx, Span<byte> destination, ReadOnlySpan<byte> source)
			{
				EnsureLibraryIsLoaded();

				fixed (byte* ptrOut = &MemoryMarshal.GetReference(destination), ptrIn = &MemoryMarshal.GetReference(source))
				{
					// The context must already be initialised with CompressBegin, and source must
					// not exceed ZSTD_BLOCKSIZE_MAX.
					var res = Stubs.ZSTD_compressBlock(cctx, ptrOut, checked((nuint)destination.Length), ptrIn, checked((nuint)source.Length));
					if (IsError(res)) throw MapToException(res);
					return checked((int) (ulong) res);
				}
			}

			public static int DecompressBlock(IntPtr dctx, Span<byte> destination, ReadOnlySpan<byte> source)
			{
				EnsureLibraryIsLoaded();

				fixed (byte* ptrOut = &MemoryMarshal.GetReference(destination), ptrIn = &MemoryMarshal.GetReference(source))
				{
					// dctx must have been initialised with DecompressBegin, and the result is the
					// number of decoded bytes.
					var res = Stubs.ZSTD_decompressBlock(dctx, ptrOut, checked((nuint)destination.Length), ptrIn, checked((nuint)source.Length));
					if (IsError(res)) throw MapToException(res, true);
					return checked((int) (ulong) res);
				}
			}

			// ZBUFF_v06.h
			[Obsolete("Use Streaming API instead")]
			public static void CreateBufferingCompressionContext(out IntPtr cctx)
			{
				try { }
				finally
				{
					cctx = Stubs.ZBUFF_createCCtx();
					if (cctx == IntPtr.Zero)
					{
						throw new InvalidOperationException("Could not create compression context");
					}
				}
			}

			[Obsolete("Use Streaming API instead")]
			public static void FreeBufferingCompressionContext(ref IntPtr cctx)
			{
				EnsureLibraryIsLoaded();

				try { }
				finally
				{
					if (cctx != IntPtr.Zero)
					{
						var res = Stubs.ZBUFF_freeCCtx(cctx);
						if (IsError(res)) throw MapToException(res);
						cctx = IntPtr.Zero;
					}
				}
			}

			[Obsolete("Use Streaming API instead")]
			public static void BufferingCompressInit(IntPtr cctx, int compressionLevel)
			{
				var res = Stubs.ZBUFF_compressInit(cctx, compressionLevel);
				if (IsError(res)) throw MapToException(res);
			}

			[Obsolete("Use Streaming API instead")]
			public static unsafe uint BufferingCompressContinue(IntPtr cctx, byte* dst, ref uint maxDstSize, byte* src, ref uint srcSize)
			{
				// The capacities go in through these locals, and the native call writes back the
				// counts it actually used.
				nuint dstl = maxDstSize;
				nuint srcl = srcSize;
				var res = Stubs.ZBUFF_compressContinue(cctx, dst, &dstl, src, &srcl);
				// Counts are written back before the error check, so the caller's variables
				// reflect the native call even when it throws. The uint casts are unchecked.
				maxDstSize = (uint) dstl;
				srcSize = (uint) srcl;
				if (IsError(res)) throw MapToException(res);
				return (uint) res;
			}

			[Obsolete("Use Streaming API instead")]
			public static unsafe uint BufferingCompressFlush(IntPtr cctx, byte* dst, ref uint maxDstSize)
			{
				nuint dstl = maxDstSize;
				var res = Stubs.ZBUFF_compressFlush(cctx, dst, &dstl);
				maxDstSize = (uint) dstl;
				if (IsError(res)) throw MapToException(res);
				return (uint) res;
			}

			[Obsolete("Use Streaming API instead")]
			public static unsafe uint BufferingCompressEnd(IntPtr cctx, byte* dst, ref uint maxDstSize)
			{
				nuint dstl = maxDstSize;
				var res = Stubs.ZBUFF_compressEnd(cctx, dst, &dstl);
				maxDstSize = (uint) dstl;
				if (IsError(res)) throw MapToException(res);
				return (uint) res;
			}

			[Obsolete("Use Streaming API instead")]
			public static void CreateBufferingDecompressionContext(out IntPtr dctx)
			{
				try { }
				finally
				{
					dctx = Stubs.ZBUFF_createDCtx();
					if (dctx == IntPtr.Zero)
					{
						throw new InvalidOperationException("Could not create decompression context");
					}
				}
			}

			[Obsolete("Use Streaming API instead")]
			public static void FreeBufferingDecompressionContext(ref IntPtr dctx)
			{
				EnsureLibraryIsLoaded();

				try { }
				finally
				{
					if (dctx != IntPtr.Zero)
					{
						var res = Stubs.ZBUFF_freeDCtx(dctx);
						if (IsError(res)) throw MapToException(res, true);
						dctx = IntPtr.Zero;
					}
				}
			}

			[Obsolete("Use Streaming API instead")]
			public static void BufferingDecompressInit(IntPtr dctx)
			{
				var res = Stubs.ZBUFF_decompressInit(dctx);
				if (IsError(res)) throw MapToException(res, true);
			}

			[Obsolete("Use Streaming API instead")]
			public static unsafe uint BufferingDecompressContinue(IntPtr dctx, byte* dst, ref uint maxDstSize, byte* src, ref uint srcSize)
			{
				// The capacities go in through these locals, and the native call writes back the
				// counts it actually used.
				nuint dstl = maxDstSize;
				nuint srcl = srcSize;
				var res = Stubs.ZBUFF_decompressContinue(dctx, dst, &dstl, src, &srcl);
				// Counts are written back before the error check, so the caller's variables
				// reflect the native call even when it throws.
				maxDstSize = (uint) dstl;
				srcSize = (uint) srcl;
				if (IsError(res)) throw MapToException(res, true);
				return (uint) res;
			}

			/* ********************************
			*  Block functions
			**********************************/
			/*! Block functions produce and decode raw zstd blocks, without frame metadata.
				User will have to take in charge required information to regenerate data, such as compressed and content sizes.

				A few rules to respect :
			  - Uncompressed block size must be <= 128 KB
			  - Compressing or decompressing requires a context structure
				  + Use ZSTD_createCCtx() and ZSTD_createDCtx()
			  - It is necessary to init context before starting
				  + by calling ZSTD_compressBegin(),
					  or ZSTD_compressBegin_withDictionary() for dictionary compression,
					  or ZSTD_copyCCtx()
				  + by calling ZSTD_decompressBegin()
			  - Block size is limited, it must be <= ZSTD_getBlockSizeMax()
				  + If input is larger than a block size, it's necessary to split input data into multiple blocks
				  + For inputs larger than a single block consider using the straming API instead
			  - Frame metadata is not part of a block (since it does not reproduce data). Users will have to take in account information such as compressed size, content size, checksum, and dictionary ID.
			  - When decompressing, it's possible to set parameter noForwardProgress to 1 to stop at end of block instead of end of frame.
		*/

			#endregion
		}

		#endregion

		#region Levels

		/// <summary>
		/// These properties read NativeLib without a load check. After a failed load Min and Max
		/// are 0, so every derived level is 0, which the compress helpers treat as the default.
		/// Example with a minimum of 1 and a maximum of 22: Fast = (1 + 66) / 4 = 16, Medium = 23 /
		/// 2 = 11, High = (2 + 22) / 4 = 6.
		/// </summary>
		public static class Levels
		{

			/// <summary>Predefined value to select the default compression level (equivalent to level 1)</summary>
			public static int Default => 0;

			/// <summary>Predefined value to select the fastest compression level</summary>
			public static int Fastest => NativeLib.MinCompressionLevel;

			/// <summary>Predefined value to select a fast but high compression</summary>
			/// <remarks>Corresponds to roughly 75% of the range between <see cref="Fastest"/> and <see cref="Highest"/></remarks>
			public static int Fast => (NativeLib.MinCompressionLevel + 3 * NativeLib.MaxCompressionLevel) / 4;

			/// <summary>Predefined value to select a medium speed and compression level</summary>
			/// <remarks>Corresponds to exactly 50% of the range between <see cref="Fastest"/> and <see cref="Highest"/></remarks>
			public static int Medium => (NativeLib.MinCompressionLevel + NativeLib.MaxCompressionLevel) / 2;

			/// <summary>Predefined value to select a good but very slow compression</summary>
			/// <remarks>Corresponds to roughly 25% of the range between <see cref="Fastest"/> and <see cref="Highest"/></remarks>
			public static int High => (2 * NativeLib.MinCompressionLevel + NativeLib.MaxCompressionLevel) / 4;

			/// <summary>Predefined value to select the highest possible compression level</summary>
			public static int Highest => NativeLib.MaxCompressionLevel;

			/// <summary>Lowest supported compression level</summary>
			public static int GetMinCompressionLevel()
			{
				EnsureIsLoaded();
				return NativeLib.MinCompressionLevel;
			}

			/// <summary>Highest supported compression level</summary>
			public static int GetMaxCompressionLevel()
			{
				EnsureIsLoaded();
				return NativeLib.MaxCompressionLevel;
			}

			/// <summary>Test if a compression level is valid for the current version of the library</summary>
			public static bool IsValid(int lvl)
			{
				EnsureIsLoaded();
				// 0 is mapped to DEFAULT_COMPRESSION_LEVEL first, matching
				// ValidateCompressionLevel, which also accepts 0.
				if (lvl == 0) lvl = NativeLib.DEFAULT_COMPRESSION_LEVEL;
				return (lvl >= NativeLib.MinCompressionLevel && lvl <= NativeLib.MaxCompressionLevel);
			}

			public static bool IsUltra(int lvl)
			{
				// Fixed threshold, independent of MaxCompressionLevel and of whether the library
				// is loaded.
				return lvl >= 20;
			}

		}


		#endregion

	}
}
