/*
 * Holds one decoded CPCA packet as filled by ReadCpcaPacket: its header words, its raw payload and
 * any attributes parsed from it.
 */
using System;
using System.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Canon.CPCA.Parse
{

	[DebuggerDisplay("Flags={Flags}, Op={Operation}, Attrs={Attributes!=null?Attributes.Length:0}, Length={Length}, BN#={BlockNumber}")]
	public sealed class CpcaPacket
	{
		public CpcaPacketFlags Flags;
		public CpcaOperationId Operation;
		public CpcaAttribute[] Attributes;
		public ushort Length;
		public byte[] Data;
		public ushort BlockNumber;
		public ushort StatusCodeOrChannel;
	}

}
