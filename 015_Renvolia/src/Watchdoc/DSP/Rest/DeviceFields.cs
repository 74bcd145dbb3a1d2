using System;

namespace Renvolia.Watchdoc.DSP.Rest
{
	public partial class PrintApiController10
	{
		/// <summary>Sections of a device that a map or devices query returns</summary>
		[Flags]
		public enum DeviceFields
		{
			None = 0,
			Metadata = 1,
			Servers = 2,
			Capabilities = 4,
			Platform = 8,
			Ranking = 16,
			Redirections = 32,
			Status = 64,
			All = Metadata | Servers | Capabilities | Platform | Ranking | Redirections | Status,
		}
	}
}
