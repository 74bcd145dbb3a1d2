/*
 * Holds a queue message as a plain record with settable properties and converts it to and from
 * JSON. JsonSerialize writes the seven properties as one object, keyed by their property names,
 * and JsonDeserialize reads the same names back. The two methods must change together whenever a
 * property is added or renamed.
 */
using System;
using System.Diagnostics;
using Renvolia.Serialization.Json;

namespace Renvolia.Messaging.Queues
{

	[DebuggerDisplay("QueueName={QueueName}, Id={Id}, Created={Created}")]
	public sealed class Message : IMessage
	{
		public Guid Id { get; set; }
		public string QueueName { get; set; }
		public DateTime Created { get; set; }
		public DateTime? ValidUntil { get; set; }
		public object Data { get; set; }
		public string Origin { get; set; }
		public byte[] Signature { get; set; }

		#region Json Serialization...

		public static void JsonSerialize(Message message, CrystalJsonWriter writer)
		{
			// The context returned by BeginObject must be passed to EndObject to close the object.
			var ctx = writer.BeginObject();
			writer.WriteField(nameof(Id), message.Id);
			writer.WriteField(nameof(QueueName), message.QueueName);
			writer.WriteField(nameof(Created), message.Created);
			writer.WriteField(nameof(ValidUntil), message.ValidUntil);
			writer.WriteField(nameof(Data), message.Data);
			writer.WriteField(nameof(Origin), message.Origin);
			writer.WriteField(nameof(Signature), message.Signature);
			writer.EndObject(ctx);
		}

		public static Message JsonDeserialize(JsonObject value, ICrystalJsonTypeResolver resolver)
		{
			var id = value.Get<Guid>(nameof(Id));
			var qName = value.Get<string>(nameof(QueueName));
			var created = value.Get<DateTime>(nameof(Created));
			var validUntil = value.Get<DateTime?>(nameof(ValidUntil));
			// Data has no fixed type, so it is converted with ToDynamic rather than read through a
			// typed Get.
			var data = value[nameof(Data)].ToDynamic(null);
			var origin = value.Get<string>(nameof(Origin));
			var signature = value.Get<byte[]>(nameof(Signature));
			return new Message
			{
				Id = id,
				QueueName = qName,
				Created = created,
				ValidUntil = validUntil,
				Data = data,
				Origin = origin,
				Signature = signature
			};
		}

		#endregion

	}


}
