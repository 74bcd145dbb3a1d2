namespace Renvolia.Web.Hosting.Profiling
{
	using System;
	using System.IO;
	using System.Linq;
	using Renvolia.Diagnostics.Contracts;
	using JetBrains.Annotations;

	/// <summary>Storage for profiling sessions, that writes them to disk</summary>
	/// <remarks>Use the <see cref="ProfilerGuiManager"/> to read the resulting sessions</remarks>
	[UsedImplicitly]
	public class DiskProfilingStore : IProfilingDataStore
	{

		/// <summary>Directory where profiling data is being stored</summary>
		public string Path { get; }

		/// <summary>Create a new profiling store on disk</summary>
		/// <param name="path">Directory where profiling data is being stored</param>
		public DiskProfilingStore(string path)
		{
			Contract.NotNull(path, nameof(path));
			// The directory is neither checked nor created here. Store fails through
			// File.WriteAllText if it does not exist.
			this.Path = path;
		}

		internal string ComputePath(string id)
		{
			// The id is used directly as the file name: "abc" gives "{Path}\abc.json".
			return System.IO.Path.Combine(this.Path, id + ".json");
		}

		/// <inheritdoc />
		public void Store(string id, ProfilingReport data)
		{
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(data, nameof(data));

			// writes the session to disk
			string path = this.ComputePath(id);
			var json = ProfilerStorage.ToJson(data, false);
			// Overwrites any report already stored under the same id.
			File.WriteAllText(path, json);
		}

		/// <inheritdoc />
		public ProfilingReport Retrieve(string id)
		{
			Contract.NotNull(id, nameof(id));

			var fi = new FileInfo(this.ComputePath(id));
			// An unknown id gives null rather than an exception.
			if (!fi.Exists)
			{
				return null;
			}
			return ProfilerStorage.FromJson(File.ReadAllText(fi.FullName));
		}

		/// <inheritdoc />
		public IQueryable<ProfilingReport> Reports
		{
			// Reports on disk cannot be listed or queried.
			get { throw new NotSupportedException(); }
		}

	}

}
