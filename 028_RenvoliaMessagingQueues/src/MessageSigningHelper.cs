/*
 * Joins origin, id, creation ticks and queue name as "origin;id;ticks;queue", then hashes its
 * UTF-8 bytes with the named algorithm for both signer and verifier.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Renvolia.Messaging.Queues
{
	internal static class MessageSigningHelper
	{
		public static byte[] ComputeMessageHash(IMessage message, string hashName)
		{
			var s = new StringBuilder();
			s.Append(message.Origin);
			s.Append(';');
			s.Append(message.Id.ToString());
			s.Append(';');
			// The invariant culture keeps the tick digits the same whatever the machine's locale.
			s.Append(message.Created.Ticks.ToString(CultureInfo.InvariantCulture));
			s.Append(';');
			s.Append(message.QueueName);
			using (var hash = HashAlgorithm.Create(hashName))
			{
				return hash.ComputeHash(Encoding.UTF8.GetBytes(s.ToString()));
			}
		}
	}

}
