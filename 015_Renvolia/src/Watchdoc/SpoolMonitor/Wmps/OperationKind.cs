using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	/// <summary>
	/// Operation type ids, grouped by feature; each one is an OP_ id of Const.
	/// </summary>
	public static class OperationKind
	{
		public static class Ipp
		{
			public const int Scanning = Const.OP_SCAN_NETWORK;
		}

		public static class Update
		{
			public const int Propagate = Const.OP_PROPAGATE_UPDATE;
			public const int Apply = Const.OP_APPLY_UPDATE;
		}
	}
}
