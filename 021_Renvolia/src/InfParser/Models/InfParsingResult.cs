using System.Collections.Generic;

namespace Renvolia.InfParser.Models
{
	/// <summary>What a driver INF file declares: its version, and each model name with the platforms (models section decorations) that install it</summary>
	public sealed class InfParsingResult
	{
		/// <summary>Version part of the DriverVer entry of the [Version] section, or null</summary>
		public string Version { get; set; }

		/// <summary>Model name, and the decorations (NTamd64, NTx86, ...) of the models sections that list it; an undecorated section adds an empty string</summary>
		public Dictionary<string, List<string>> DriverNames { get; set; } = new Dictionary<string, List<string>>();
	}
}
