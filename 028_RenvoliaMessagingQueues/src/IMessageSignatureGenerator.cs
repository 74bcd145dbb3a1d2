/*
 * Contract that computes a signature byte array for an outgoing message.
 */
using System.Security.Cryptography;

namespace Renvolia.Messaging.Queues
{
	public interface IMessageSignatureGenerator
	{
		byte[] ComputeSignature(IMessage outgoing);
	}

}
