/*
 * Contract for checking an incoming message's signature; it returns no value.
 */
using System.Security.Cryptography;
using Renvolia.Serialization.Json;

namespace Renvolia.Messaging.Queues
{
	public interface IMessageSignatureVerifier
	{
		void VerifySignature(IMessage incoming);
	}

}
