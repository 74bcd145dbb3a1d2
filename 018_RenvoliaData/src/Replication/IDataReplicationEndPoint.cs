/*
 * The side shared by both ends of a replication link. It connects and disconnects, reports whether
 * it can act as source or target or move data, and reads and updates metadata by id.
 */
namespace Renvolia.Data.Replication
{
	using System;

	public interface IDataReplicationEndPoint : IDisposable
	{
		void Connect();

		void Disconnect();

		bool IsConnected { get; }

		bool CanBeSource { get; }

		bool CanBeTarget { get; }

		bool CanMoveData { get; }

		bool CanSynchronizeDimension(string dimension);

		DateTime GetTimeDimensionMax(DataReplicationContext context);

		bool CanMetadata { get; }

		string ReadMetadata(string id);

		string UpdateMetadata(string id, string value);

		void RunCustomStatement(DataReplicationContext context, string query);
	}
}
