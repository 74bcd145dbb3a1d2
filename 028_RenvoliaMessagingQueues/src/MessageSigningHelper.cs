using System.Globalization;
using System.Text;

namespace Renvolia.Messaging.Queues
{
	internal static class MessageSigningHelper
	{
		/// <summary>
		/// Example: "node1;&lt;Guid in default D format&gt;;&lt;UTC ticks&gt;;orders". A null
		/// Origin appends nothing, so the string then starts with ';'. Changing field order or
		/// separators invalidates existing signatures.
		/// </summary>
		public static byte[] ComputeMessageHash(IMessage message)
		{
			var s = new StringBuilder();
			s.Append(message.Origin);
			s.Append(';');
			s.Append(message.Id.ToString());
			s.Append(';');
			s.Append(message.Created.Ticks.ToString(CultureInfo.InvariantCulture));
			s.Append(';');
			s.Append(message.QueueName);
			return Encoding.UTF8.GetBytes(s.ToString());
		}
	}

}
