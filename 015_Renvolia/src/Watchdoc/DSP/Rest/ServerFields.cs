using System;

namespace Renvolia.Watchdoc.DSP.Rest
{
	public partial class PrintApiController10
	{
		/// <summary>Sections of a server that a map query returns</summary>
		[Flags]
		public enum ServerFields
		{
			None = 0,
			Metadata = 1,
			Endpoints = 2,
			All = Metadata | Endpoints,
		}
	}
}
