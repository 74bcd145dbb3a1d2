/*
 * Adapts a delegate to ISpoolSenderProvider, so a sender factory can be supplied as a lambda
 * taking timeout, config and cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Watchdoc.Printing;

namespace Renvolia.Spooling.SpoolSenders
{

	public sealed class AnonymousSpoolSenderProvider : ISpoolSenderProvider
	{

		public Func<TimeSpan, SpoolingQueueConfig, CancellationToken, Task<SpoolSender>> Generator { get; }

		public AnonymousSpoolSenderProvider(Func<TimeSpan, SpoolingQueueConfig, CancellationToken, Task<SpoolSender>> generator)
		{
			this.Generator = generator;
		}

		/// <summary>
		/// The protocol argument is dropped; the delegate alone decides what kind of sender is
		/// returned.
		/// </summary>
		public Task<SpoolSender> CreateSender(SendSpoolProtocol protocol, TimeSpan sendTimeout, SpoolingQueueConfig config, CancellationToken ct)
			=> this.Generator(sendTimeout, config, ct);

		/// <summary>
		/// Same as the constructor, but typed as the interface.
		/// </summary>
		public static ISpoolSenderProvider Create(Func<TimeSpan, SpoolingQueueConfig, CancellationToken, Task<SpoolSender>> generator)
		{
			return new AnonymousSpoolSenderProvider(generator);
		}

	}
}
