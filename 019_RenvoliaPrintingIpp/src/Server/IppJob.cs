/*
 * Describes a print job by numeric id, spooler id, device id and owner identity, with value
 * equality over those four; the server is left out of equality.
 */
using System;

namespace Renvolia.Printing.Ipp.Server
{
	[System.Diagnostics.DebuggerDisplay("Id={" + nameof(Id) + "}, DeviceId={" + nameof(DeviceId) + "}, SpoolerId={" + nameof(SpoolerId) + "}, Owner={" + nameof(Owner) + ".Id}")]
	public sealed class IppJob : IEquatable<IppJob>
	{
		public IIppServer Server { get; }

		public int Id { get; }

		public string SpoolerId { get; }

		public string DeviceId { get; }

		public IIppIdentity Owner { get; }

		public IppJob(IIppServer server, int id, string spoolerId, string deviceId, IIppIdentity owner)
		{
			this.Server = server;
			this.Id = id;
			this.SpoolerId = spoolerId;
			this.DeviceId = deviceId;
			this.Owner = owner;
		}

		public override string ToString()
		{
			return $"IppJob[Id={this.Id}, SplId={this.SpoolerId}, Device={this.DeviceId}, Owner={this.Owner.Id}]";
		}

		public override int GetHashCode()
		{
			// Hashing only the numeric id keeps equal jobs hashing alike, since equality also
			// compares the id.
			return this.Id.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as IppJob);
		}

		public bool Equals(IppJob other)
		{
			// Owner is compared through its own Equals, so the identity's equality rules decide
			// it.
			return other != null
				&& other.Id == this.Id
				&& other.SpoolerId == this.SpoolerId
				&& other.DeviceId == this.DeviceId
				&& other.Owner.Equals(this.Owner);
		}
	}
}
