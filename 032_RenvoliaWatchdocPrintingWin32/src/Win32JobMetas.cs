using Renvolia.Watchdoc.Printing.Win32.API;
using System.Xml.Serialization;

namespace Renvolia.Watchdoc.Printing.Win32
{
	/// <summary>
	/// Stored XML uses the name "Win32Job"; changing it stops existing job data from deserializing.
	/// </summary>
	[XmlType(TypeName = "Win32Job")]
	[XmlInclude(typeof(JOB_INFO_2))]
	[XmlInclude(typeof(DEVMODE))]
	public struct Win32JobMetas
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Win32JobMetas"/> struct.
		/// </summary>
		/// <param name="ji2">The Job info/metas.</param>
		/// <param name="devmode">The devmode structure.</param>
		/// <param name="privdata">The peripheral device's private data.</param>
		public Win32JobMetas(JOB_INFO_2 ji2,
							 DEVMODE devmode, byte[] privdata)
		{
			JOB_INFO_2 = ji2;
			DEVMODE = devmode;
			// Keeps the caller's array itself, not a copy.
			PRIVDATA = privdata;
		}

        public JOB_INFO_2 JOB_INFO_2;

		public DEVMODE DEVMODE;

        public byte[] PRIVDATA;
	}
}
