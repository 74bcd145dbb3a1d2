/*
 * Holds one module's name, message and ModuleStatus as a report result.
 */
using System.Diagnostics;

namespace Renvolia.WES.Lexmark.eSF
{
	#region Usings ...

	using Renvolia.Serialization.Json;

	#endregion
	
	[DebuggerDisplay("Module={Module},Success={Success},Err={Message}")]
	public sealed class LexmarkReport
	{
		public string Module { get; set; }
		public string Message { get; set; }
		public ModuleStatus Status { get; set; }

		/// <summary>
		/// Derived on each read, so it follows any later change to Status.
		/// </summary>
		public bool Success => this.Status == ModuleStatus.Success;
	}
}
