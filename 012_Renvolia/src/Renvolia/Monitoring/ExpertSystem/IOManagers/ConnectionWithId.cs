/*
 * Pairs a connection object with a Guid that is fixed at construction and survives any later
 * replacement of the connection.
 */
namespace Renvolia.Monitoring.ExpertSystem.IOManagers
{
	using System;
	using System.Diagnostics;

	[DebuggerDisplay("Id={Id}")]
	public sealed class ConnectionWithId<TConnection>
	{
		public ConnectionWithId(TConnection instance)
		{
			this.Instance = instance;
		}

		public Guid Id { get; } = Guid.NewGuid();

		public TConnection Instance { get; set; }
	}
}
