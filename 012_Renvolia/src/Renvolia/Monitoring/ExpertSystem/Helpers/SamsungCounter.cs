/*
 * Describes one Samsung device counter: the job type, media size, unit, duplex and color modes
 * that classify it, the OID its value is read from, and the value read. Derived flags group these
 * modes into copy, print, fax, scan and large-format categories.
 */
using System.Diagnostics;
using Renvolia.Networking.Snmp;
using Renvolia.Monitoring.Samsung.Snmp;

namespace Renvolia.Monitoring.ExpertSystem.Helpers
{
	[DebuggerDisplay("{ReqId} : Value={Value}")]
	public sealed class SamsungCounter
	{
		public int Index { get; set; }
		public ScmHrDevCountJobTypeTC JobTypeMode { get; set; }
		public ScmHrDevCountMediaSizeTC MediaSizeMode { get; set; }
		public ScmHrDevCountUnitTC CountUnitMode { get; set; }
		public ScmHrDevCountDuplexTC DuplexMode { get; set; }
		public ScmHrDevCountColorTC ColorMode { get; set; }
		public Oid ValueAddress { get; set; }
		/// <summary>
		/// Joins the index and all five modes, so two entries differing in any of them get distinct
		/// identifiers.
		/// </summary>
		public string ReqId => $"{Index}-{JobTypeMode}-{MediaSizeMode}-{CountUnitMode}-{DuplexMode}-{ColorMode}";

		public double Value { get; set; }

		/// <summary>
		/// Same identifier with a "-Div" suffix, giving a second key for the same counter.
		/// </summary>
		public string ReqIdDiv => $"{Index}-{JobTypeMode}-{MediaSizeMode}-{CountUnitMode}-{DuplexMode}-{ColorMode}-Div";

		public bool IsDuplex => DuplexMode == ScmHrDevCountDuplexTC.duplex;

		/// <summary>
		/// A full-color or single-color mode is not counted as color for fax-out or scan jobs.
		/// </summary>
		public bool IsColor => (ColorMode == ScmHrDevCountColorTC.fullColor || ColorMode == ScmHrDevCountColorTC.singleColor) && !IsFax && !IsScan;

		public bool IsCopy => JobTypeMode == ScmHrDevCountJobTypeTC.copy;

		public bool IsPrint => JobTypeMode == ScmHrDevCountJobTypeTC.print || JobTypeMode == ScmHrDevCountJobTypeTC.report;

		/// <summary>
		/// Includes incoming fax but not outgoing fax.
		/// </summary>
		public bool IsPrinted => IsPrint || IsCopy || JobTypeMode == ScmHrDevCountJobTypeTC.faxIn;

		public bool IsFax => JobTypeMode == ScmHrDevCountJobTypeTC.faxOut;

		public bool IsScan => JobTypeMode == ScmHrDevCountJobTypeTC.scan;

		public bool IsDigitalSend => JobTypeMode == ScmHrDevCountJobTypeTC.digitalSend;

		public bool IsLocalStorage => JobTypeMode == ScmHrDevCountJobTypeTC.localStorage;

		/// <summary>
		/// True for A3, over-A3, large and ledger media sizes.
		/// </summary>
		public bool IsLargeFormat => MediaSizeMode == ScmHrDevCountMediaSizeTC.a3 || MediaSizeMode == ScmHrDevCountMediaSizeTC.a3Over || MediaSizeMode == ScmHrDevCountMediaSizeTC.large || MediaSizeMode == ScmHrDevCountMediaSizeTC.ledger;

		public override string ToString()
		{
			return ReqId + ": Value=" + Value;
		}
	}

}
