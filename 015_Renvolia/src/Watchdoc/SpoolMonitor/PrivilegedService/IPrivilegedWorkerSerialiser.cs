/*
 * Disposable async store of privileged worker tickets: read all tickets or one by Guid, create or
 * update one, delete one, or clear all.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Renvolia.Watchdoc.SpoolMonitor.PrivilegedService
{
	using System.Threading;

	public interface IPrivilegedWorkerSerialiser : IDisposable
	{
		/// <summary>
		/// Every method's token defaults to default, which can never be cancelled.
		/// </summary>
		Task Init(CancellationToken ct = default);
		Task<List<PrivilegedWorkerTicket>> GetAllTickets(CancellationToken ct = default);
		Task<PrivilegedWorkerTicket> GetTicket(Guid id, CancellationToken ct = default);
		Task CreateOrUpdateTicket(PrivilegedWorkerTicket ticket, CancellationToken ct = default);
		Task DeleteTicket(PrivilegedWorkerTicket ticket, CancellationToken ct = default);
		Task ClearAll(CancellationToken ct = default);
	}
}
