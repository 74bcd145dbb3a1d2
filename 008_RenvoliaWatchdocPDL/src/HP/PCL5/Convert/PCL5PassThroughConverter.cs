namespace Renvolia.Watchdoc.PDL.HP.PCL5.Convert
{
	using Renvolia.Watchdoc;
	using Renvolia.Watchdoc.PDL.HP.PCL5.Parse;
	using Renvolia.Watchdoc.PDL.HP.PCL5.Render;

	/// <summary>
	/// PCL5 Converter which passes all commands through unchanged
	/// </summary>
	public sealed class PCL5PassThroughConverter : IPCL5Converter
	{
		/// <summary>
		/// Start
		/// </summary>
		/// <param name="document"></param>
		public void Start(JobDocument document)
		{
			//Do Nothing
		}

		/// <summary>
		/// End
		/// </summary>
		/// <param name="document"></param>
		public void End(JobDocument document)
		{
			//Do Nothing
		}

		/// <summary>
		/// Forwards each command as received; compaction of consecutive escape sequences happens
		/// inside the compositer.
		/// </summary>
		public void ConvertPCL5(PCL5Operator command, char[] val, int count, byte[] data, long position, PCL5Compositer output)
		{
			output.WriteESC(command, val, count, data);
		}

		public void ConvertHPGL2(HPGL2Operator command, char[] buffer, int count, long position, PCL5Compositer output)
		{
			output.WriteHPGL2(command,buffer,count);
		}

		public void ConvertSpecial(char code, long position, PCL5Compositer output)
		{
			// Special characters such as form feeds go out unchanged, so page breaks are
			// preserved.
			output.WriteSpecial(code);
		}

		public void ConvertText(char[] text, int count, long position, PCL5Compositer output)
		{
			output.WriteText(text, count);
		}
	}
}
