/*
 * Describes one device counter by its index and five classification modes plus its value. It
 * derives string keys and yes/no tests for job type, color, duplex and media size from those
 * modes.
 */
using Renvolia.Networking.Snmp;

namespace Renvolia.Monitoring.Samsung.Snmp
{
	using System.Diagnostics;

	[DebuggerDisplay("{ReqId} : Value={Value}")]
	public class SamsungCounter
	{
		public int Index { get; set; }
		public ScmHrDevCountJobTypeTC JobTypeMode { get; set; }
		public ScmHrDevCountMediaSizeTC MediaSizeMode { get; set; }
		public ScmHrDevCountUnitTC CountUnitMode { get; set; }
		public ScmHrDevCountDuplexTC DuplexMode { get; set; }
		public ScmHrDevCountColorTC ColorMode { get; set; }

		/// <summary>
		/// Joins the index and the five modes with hyphens, using each enum's ToString name, so two
		/// counters share a key only when all six parts match; DebuggerDisplay shows this key.
		/// </summary>
		public string ReqId
		{
			get
			{
				return Index + "-" + JobTypeMode + "-" + MediaSizeMode + "-" + CountUnitMode + "-" + DuplexMode + "-" + ColorMode;
			}
		}

		public int Value { get; set; }

		/// <summary>
		/// Differs from ReqId of the same counter only by the trailing "-Div" suffix.
		/// </summary>
		public string ReqIdDiv
		{
			get
			{
				return Index + "-" + JobTypeMode + "-" + MediaSizeMode + "-" + CountUnitMode + "-" + DuplexMode + "-" + ColorMode + "-Div";
			}
		}

		public bool IsDuplex
		{
			get
			{
				return DuplexMode == ScmHrDevCountDuplexTC.duplex;
			}
		}

		public bool IsColor
		{
			get
			{
				// Full or single color counts as color only when the job is neither outgoing fax
				// nor scan, so those two job types report false even in a color mode.
				return (ColorMode == ScmHrDevCountColorTC.fullColor || ColorMode == ScmHrDevCountColorTC.singleColor) && !IsFax && !IsScan;
			}
		}

		public bool IsCopy
		{
			get
			{
				return JobTypeMode == ScmHrDevCountJobTypeTC.copy;
			}
		}

		public bool IsPrint
		{
			get
			{
				return JobTypeMode == ScmHrDevCountJobTypeTC.print;
			}
		}

		public bool IsPrinted
		{
			get
			{
				// Print, copy and incoming fax count as printed; outgoing fax, scan, digital send
				// and local storage do not.
				return IsPrint || IsCopy || JobTypeMode == ScmHrDevCountJobTypeTC.faxIn;
			}
		}

		public bool IsFax
		{
			get
			{
				return JobTypeMode == ScmHrDevCountJobTypeTC.faxOut;
			}
		}

		public bool IsScan
		{
			get
			{
				return JobTypeMode == ScmHrDevCountJobTypeTC.scan;
			}
		}

		public bool IsDigitalSend
		{
			get
			{
				return JobTypeMode == ScmHrDevCountJobTypeTC.digitalSend;
			}
		}

		public bool IsLocalStorage {
			get
			{
				return JobTypeMode == ScmHrDevCountJobTypeTC.localStorage;
			}
		}

		public bool IsLargeFormat
		{
			get
			{
				// A3, over-A3, large and ledger count as large format; any other media size gives
				// false.
				return MediaSizeMode == ScmHrDevCountMediaSizeTC.a3 ||
					MediaSizeMode == ScmHrDevCountMediaSizeTC.a3Over ||
					MediaSizeMode == ScmHrDevCountMediaSizeTC.large ||
					MediaSizeMode == ScmHrDevCountMediaSizeTC.ledger;
			}
		}
	}
}
