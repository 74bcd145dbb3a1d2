/*
 * Identifies a device by a non-empty id bound to one server instance, with value equality for use
 * as a key.
 */
using System;
using System.Diagnostics;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Printing.Ipp.Server
{
	[DebuggerDisplay("Id={" + nameof(Id) + "}")]
	public class IppDevice : IEquatable<IppDevice>
	{
		public IIppServer Server { get; }

		public string Id { get; }

		public IppDevice(IIppServer server, string id)
		{
			Contract.NotNull(server);
			Contract.NotNullOrEmpty(id);

			this.Server = server;
			this.Id = id;
		}

		public override string ToString()
		{
			return "IppDevice[" + this.Id + "]";
		}

		public override int GetHashCode()
		{
			return this.Id.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as IppDevice);
		}

		public bool Equals(IppDevice other)
		{
			// Same id on a different server object is not equal; hashing only the id stays
			// consistent with this.
			return other != null && other.Id == this.Id && object.ReferenceEquals(other.Server, this.Server);
		}
	}
}
