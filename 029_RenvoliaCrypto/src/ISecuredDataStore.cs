namespace Renvolia.Crypto
{
	using System.Collections.Generic;
	using System.IO;
	using System.Threading;
	using System.Threading.Tasks;
	using NodaTime;

	/// <summary>
	/// Files are addressed by string identifier. Each Stream returned here belongs to the caller,
	/// who must dispose it.
	/// </summary>
	public interface ISecuredDataStore
	{
		Stream GetCreateStream(string identifier);

		Stream GetAppendStream(string identifier);

		Stream GetReadStream(string identifier);

		void Create(string filePath, string identifier);

		Stream GetReadWriteStream(string identifier);

		Task<bool> DeleteAsync(string identifier, CancellationToken ct);

		bool Delete(string identifier);

		bool Exists(string identifier);

		List<string> GetIdentifiers();

		/// <summary>
		/// There's a risk that a file is too big to be stored (regarding the selected store - SSD, FS, CAS - is capacity to deal with file Size<br />
		/// Returns true if the store can handle the size for the file.
		/// </summary>
		/// <param name="fileSize"></param>
		/// <returns></returns>
		bool CanStoreFile(long fileSize);

		bool IsOnSameVolume(string filePath);

		string GetFilePath(string identifier);

		long GetFileSize(string identifier);

		/// <summary>
		/// Deletes all files inside the given data store which the creation time is oldest than a given date.
		/// </summary>
		/// <param name="date"></param>
		List<string> DeleteFilesOlderThan(Instant date);
	}
}
