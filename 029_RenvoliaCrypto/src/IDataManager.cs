namespace Renvolia.Crypto
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.HAL.FileAccess;
	using NodaTime;

	/// <summary>
	/// Files are addressed by a string id, and Init is called once before any other member. Most
	/// operations come as sync and async pairs. Reads take a long offset but an int count, so one
	/// read returns at most int.MaxValue bytes. Every Stream returned belongs to the caller and
	/// must be disposed. Write streams also need ClearData, even when nothing was written.
	/// </summary>
	public interface IDataManager
	{
		/// <summary>
		/// Total size (in bytes) occupied by this data store
		/// </summary>
		long TotalSize { get; }

		/// <summary>
		/// Used once to init the data manager.
		/// </summary>
		void Init();

		/// <summary>
		/// Creates a file and returns its unique identifier. The file is copied from a byte input stream.
		/// </summary>
		/// <param name="stream"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		Task<string> CreateAsync(Stream stream, CancellationToken ct);

		/// <summary>
		/// Creates a file from an input stream and returns the created fileDescriptor or null if an error occured
		/// </summary>
		/// <param name="stream"></param>
		/// <param name="id"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		Task<FileDescriptor?> CreateFromStreamAsync(Stream stream, string id, CancellationToken ct);

		/// <summary>
		/// Synchronously creates a file from an input stream and returns the created fileDescriptor or null if an error occured
		/// </summary>
		/// <param name="stream"></param>
		/// <param name="id"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		FileDescriptor? CreateFromStream(Stream stream, string id, CancellationToken ct);

		/// <summary>
		/// Creates a file from a given system path and returns the created fileDescriptor or null if an error occured
		/// </summary>
		/// <param name="filePath"></param>
		/// <param name="id"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		Task<FileDescriptor?> CreateFromFileAsync(string filePath, string id, CancellationToken ct);

		/// <summary>
		/// Synchronously creates a file from a given system path and returns the created fileDescriptor or null if an error occured
		/// </summary>
		/// <param name="filePath"></param>
		/// <param name="id"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		FileDescriptor? CreateFromFile(string filePath, string id, CancellationToken ct);

		/// <summary>
		/// Retrieves a data chunk out of the file identified by the given identifier (id), starting from a given offset and
		/// returning a given amount of bytes (a size of 'count' expectes)
		/// </summary>
		/// <param name="id"></param>
		/// <param name="offset"></param>
		/// <param name="count"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		Task<Slice> ReadAsync(string id, long offset, int count, CancellationToken ct);

		/// <summary>
		/// Open a non writing editable file for the given identifier.
		/// </summary>
		/// <param name="id"></param>
		/// <param name="existingEdits">Serializable container for the edits made on the file.</param>
		/// <returns></returns>
		NoWriteEditableFile GetEditableFile(string id, SerializableNWE existingEdits = null);

		/// <summary>
		/// Synchronously retrieves a data chunk out of the file identified by the given identifier (id), starting from a given offset and
		/// returning a given amount of bytes (a size of 'count' expectes)
		/// </summary>
		/// <param name="id"></param>
		/// <param name="offset"></param>
		/// <param name="count"></param>
		/// <returns></returns>
		Slice Read(string id, long offset, int count);

		/// <summary>
		/// Returns a Stream to read a stored file from a given identifier.
		/// - WARNING - This stream should be disposed when explicitly not needed.
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		Stream GetReadStream(string id);

		/// <summary>
		/// Returns asynchronously a Stream to read a stored file from a given identifier.
		/// - WARNING - This stream should be disposed when explicitly not needed.
		/// </summary>
		/// <param name="id"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		Task<Stream> GetReadStreamAsync(string id, CancellationToken ct);

		/// <summary>
		/// Returns a Stream to read/write a stored file from a given identifier.
		/// /!\ WARNING /!\
		/// Before closing the stream, event if you don't write anything.
		/// You should but you MUST.
		///  Stream.Dispose(); //frees the resources hold by the datamanager
		///  Stream.ClearData(); //clean the written datas depending on your configuration.
		/// - WARNING - This stream should be disposed when explicitly not needed.
		/// </summary>
		/// <param name="id"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		Task<Stream> GetWriteStreamAsync(string id, CancellationToken ct);

		/// <summary>
		/// Appends data from a given input Stream to an already existing file.
		/// </summary>
		/// <param name="id"></param>
		/// <param name="stream"></param>
		/// <param name="ct"></param>
		/// <returns>a tuple - success and the new file size</returns>
		Task<(bool success, long fileSize)> AppendAsync(string id, Stream stream, CancellationToken ct);

		/// <summary>
		/// Deletes a file from the data store
		/// </summary>
		/// <param name="id"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		Task<bool> DeleteAsync(string id, CancellationToken ct);

		/// <summary>
		/// Synchronously deletes a file from the data store
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		bool Delete(string id);

		/// <summary>
		/// There's a risk that a file is too big to be stored (regarding the selected store - SSD, FS, CAS - is capacity to deal with file Size<br />
		/// Returns true if the store can handle the size for the file.
		/// </summary>
		/// <param name="fileSize"></param>
		/// <returns></returns>
		bool CanStoreFile(long fileSize);

		/// <summary>
		/// Returns basic informations about a file as a FileDescriptor.
		/// - Important: some implementations don't keep any metadata about the file.
		/// The file pretty much exists and can be accessed only through the Read or GetStream method. Each file descriptor is pretty much the same in such case.
		/// In this case, you should take care about storing this information/metadata in your live environment.
		/// </summary>
		/// <param name="id"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		Task<FileDescriptor?> GetFileDescriptorAsync(string id, CancellationToken ct);

		/// <summary>
		/// Deletes all files inside the given data store which the creation time is oldest than a given date.
		/// </summary>
		/// <param name="date"></param>
		List<string> DeleteFilesOlderThan(Instant date);
	}

}
