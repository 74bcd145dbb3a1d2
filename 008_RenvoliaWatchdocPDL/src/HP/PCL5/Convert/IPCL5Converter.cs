namespace Renvolia.Watchdoc.PDL.HP.PCL5.Convert
{
	using Renvolia.Watchdoc.PDL.HP.PCL5.Parse;

	/// <summary>
	/// Receives the commands, texts and special codes of a PCL5 stream and writes what it keeps to
	/// the output compositer
	/// </summary>
	public interface IPCL5Converter
	{
		void Start(JobDocument document);
		void End(JobDocument document);
		void ConvertPCL5(PCL5Operator command, char[] val, int count, byte[] data, long position, PCL5Compositer output);
		void ConvertHPGL2(HPGL2Operator command, char[] buffer, int count, long position, PCL5Compositer output);
		void ConvertText(char[] text, int count, long position, PCL5Compositer output);
		void ConvertSpecial(char code, long position, PCL5Compositer output);
	}
}
