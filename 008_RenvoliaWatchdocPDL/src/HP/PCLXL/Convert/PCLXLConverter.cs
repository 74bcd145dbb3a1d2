using System;
using Renvolia.Watchdoc.PDL.HP.PCLXL.Parse;

namespace Renvolia.Watchdoc.PDL.HP.PCLXL.Convert
{
	/// <summary>PCLXL Command Converter</summary>
	internal abstract class PCLXLConverter
	{
		/// <summary>Listed a table of command to convert</summary>
		/// <remarks>If null, all commands are sended it</remarks>
		public virtual PCLXLOperator[] Commands { get { return null; } }

		/// <summary>Convert a command</summary>
		/// <param name="command">Command operator</param>
		/// <param name="stack">Actual value stack</param>
		/// <param name="position">Position of the command in the stream</param>
		/// <param name="output">Output stream</param>
		/// <returns>True if command must be skipped</returns>
		public virtual bool Convert(PCLXLOperator command, PCLXLStack stack, long position, PCLXLCompositer output)
		{
			// Each base hook does nothing and returns true, so a subclass overrides only the hooks
			// it needs.
			return true;
		}

		/// <summary>
		/// Start and End run at document boundaries and by default accept the document.
		/// </summary>
		public virtual bool Start(JobDocument document)
		{
			return true;
		}

		public virtual bool End(JobDocument document)
		{
			return true;
		}
	}
}
