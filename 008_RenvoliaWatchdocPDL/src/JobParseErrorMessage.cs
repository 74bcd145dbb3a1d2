/*
 * Immutable value describing one parse message: severity, code, parser, file path and byte
 * position. ToString renders it as one line that starts with "Error: " or "Warning: ".
 */
namespace Renvolia.Watchdoc.PDL
{
	public struct JobParseErrorMessage
	{
		/// <summary>
		/// Initial last message of JobParseError, with code None and position -1.
		/// </summary>
		public static readonly JobParseErrorMessage Empty = new JobParseErrorMessage(false, JobParseErrorCode.None, null, null, -1, null);

		public readonly JobParseErrorCode Code;
		public readonly bool IsFatal;
		public readonly string Parser;
		public readonly string Path;
		public readonly long Position;
		public readonly string Message;

		public JobParseErrorMessage(bool fatal, JobParseErrorCode code, string message, string path, long position, string parser)
		{
			this.IsFatal = fatal;
			this.Code = code;
			this.Parser = parser;
			this.Path = path;
			this.Position = position;
			this.Message = message;
		}

		public override string ToString()
		{
			return (this.IsFatal ? "Error: " : "Warning: ")
				+ this.Parser + "." + this.Code + ": '" + this.Message + "' at 0x" + this.Position.ToString("X")
				+ (this.Path != null ? " in " + this.Path : string.Empty);
		}
	}
}
