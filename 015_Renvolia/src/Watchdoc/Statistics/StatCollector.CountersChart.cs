/*
 * Builds the data model for one counter chart of a server or of the queues. It checks the table
 * name and turns the view and the two date strings into a slot range at the view's precision
 * level. It maps the chart type to a '|'-separated list of counter fields and a display style,
 * then reads a slot-by-field matrix through GraphGetStatusCounters. For most snapshot counters it
 * carries the last known value forward over gaps. For "spark" styles it rescales, interpolates and
 * colours the first series by type; for other styles it only adjusts the scale. Everything is
 * returned in a CountersGraphModel.
 */
using System.Collections.Generic;
using System.Drawing;
using Renvolia.Charting;
using Renvolia.Charting.Renderers;
using Renvolia.Diagnostics;
using Renvolia.Monitoring.Reporting;
using Renvolia.Serialization;

using static Renvolia.Watchdoc.Statistics.ReportManager;

namespace Renvolia.Watchdoc.Statistics
{
	using System;
	using Renvolia.Watchdoc.Logging;

	public partial class StatCollector
	{

		/// <summary>
		/// Runs in a fixed order: table, view, time window, fields, data fetch, gap filling, then
		/// per-style shaping. Unknown tables, deprecated tables or unknown types throw
		/// ArgumentException before any data is read. renderedWidth is the pixel width used to
		/// interpolate spark series, and null disables interpolation.
		/// </summary>
		internal CountersGraphModel DataGraphCounters(string table, string type, string filter_server, string filter_queue, string filter_queuegroup, string view, string style, string date_from, string date_to, int? renderedWidth = default)
		{
			// An empty name is rejected the same way as null, so an empty table name gives
			// ArgumentNullException rather than the "Invalid table name" ArgumentException.
			if (String.IsNullOrEmpty(table))
			{
				throw new ArgumentNullException(nameof(table));
			}

			// xSize is 0 when no width is given, and every "xSize > 0" check below then skips
			// MaybeInterpolate.
			int xSize = renderedWidth ?? 0;

			string host = null;
			// Only the switch key is lower-cased. The model name at the end still uses the
			// caller's spelling of table.
			var normalizedTable = table.ToLowerInvariant();
			switch (normalizedTable)
			{
				case "server":
					host = Tables.ServerCounters;
					if (string.IsNullOrEmpty(filter_server))
					{
						// With the server table and no server filter, the chart shows the counters
						// of the server the code is running on.
						filter_server = Context.ServerId;
					}
					break;
				case "supply":
					throw new ArgumentException("The table 'supply' is deprecated! Please use the 'queues' table", nameof(table));
				case "status":
					throw new ArgumentException("The table 'status' is deprecated! Please use the 'queues' table", nameof(table));
				// This case compares against the constant's value, and the key here is
				// lower-cased, so the constant must be lower-case to match.
				case StatCollector.TABLE_QUEUES:
					host = Tables.QueuesCounters;
					break;
				default:
					throw new ArgumentException("Invalid table name '" + table + "'", nameof(table));
			}

			// Server counters have no queue dimension, so a queue filter is dropped for them. A
			// queue-group filter is still passed on.
			if (host == Tables.ServerCounters && !String.IsNullOrEmpty(filter_queue))
			{
				filter_queue = null;
			}

			// A missing view means a day view. Whatever the view is, it must be accepted by
			// GetLevelsForViewPeriod.
			if (String.IsNullOrEmpty(view))
			{
				view = "day";
			}
			else
			{
				view = view.ToLowerInvariant();
			}

			DateTime now = DateTime.Now;

			// définit la période de data à retourner
			var dateTo = StringConverters.ParseDateTime(date_to, now);
			// The view gives the slot precision level, the default span of the window, an offset
			// removed from the end date, and a flag that moves the end to the next midnight.
			var (dLevel, dPeriod, dOffset, dMidnight) = GetLevelsForViewPeriod(view);
			dateTo -= dOffset; // à cause du Timeslot.Next(), tous les slots ont un timestamp qui termine en heure ronde
			if (dMidnight) // jour ou datetime passé de la date to à 00:00:00 
			{ 
				// The end date becomes 00:00 of the following day, so the whole current day is
				// covered.
				dateTo = dateTo.Date.AddDays(1);
			}
			// date_from is parsed against the adjusted end. When it is absent, the window is one
			// default period long, ending at dateTo.
			var dateFrom = StringConverters.ParseDateTime(date_from, dateTo.Subtract(dPeriod));
			// The names are crossed: timeFrom holds dateTo's slot and is passed as the range end,
			// while timeTo, advanced one slot past dateFrom, is passed as the range start and also
			// drives the gap-filling walk.
			var timeFrom = new Timeslot(dateTo, dLevel);
			var timeTo = new Timeslot(dateFrom, dLevel);
			timeTo = timeTo.Next;

			// fields must be set by every accepted type, because it is split without a null check.
			// color stays null unless a case or a later threshold sets it. displayStyle stays
			// Height for types that do not set it, such as the ink, tray, bin and cover types.
			string fields = null;
			string color = null;
			ValueDisplayStyle displayStyle = ValueDisplayStyle.Height;
			// When set, each distinct value in the series gets its own pen in the spark branch, so
			// a change of MAC or IP address shows as a change of colour.
			bool doPens = false; // système de Pen aléatoire pour obtenir une couleur par IP/MAC/...
			string[] fieldList;
			long[,] data_array;

			// The type is compared case-sensitively, unlike the table and the view.
			switch (type)
			{ // champs de données à retourner
				case "srvdocs":
					fields = "dltSRVDOCSSPOOLED|dltSRVDOCSPRINTED|dltSRVDOCSDELETED|cntSRVQUEUEDJOBS";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "srvpages":
					fields = "dltSRVPAGESSPOOLED|dltSRVPAGESPRINTED|dltSRVPAGESDELETED";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "srvjobs":
					fields = "dltSRVDOCSSPOOLED|dltSRVDOCSPRINTED|dltSRVDOCSDELETED";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "srvqjobs":
					fields = "cntSRVQUEUEDJOBS";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "srvspljobs":
					fields = "dltSRVDOCSSPOOLED";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "srvprnjobs":
					fields = "dltSRVDOCSPRINTED";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "srvdeljobs":
					fields = "dltSRVDOCSDELETED";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "srvpgspl":
					fields = "dltSRVPAGESSPOOLED";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "srvload":
					fields = "cntSRVLOADAVERAGE";
					displayStyle = ValueDisplayStyle.Percent;
					break;
				case "srvwdload":
					fields = "cntSRVWDLOADAVERAGE";
					displayStyle = ValueDisplayStyle.Percent;
					break;
				case "srvsplload":
					fields = "cntSRVSPLLOADAVERAGE";
					displayStyle = ValueDisplayStyle.Percent;
					break;
				case "srvsqlload":
					fields = "cntSRVSQLLOADAVERAGE";
					displayStyle = ValueDisplayStyle.Percent;
					break;
				case "srvldapload":
					fields = "cntSRVLDAPLOADAVERAGE";
					displayStyle = ValueDisplayStyle.Percent;
					break;
				case "srvmem":
					fields = "cntSRVFREEMEMORY|cntSRVMEMORY";
					displayStyle = ValueDisplayStyle.Bytes;
					break;
				case "srvmemfree":
					fields = "cntSRVFREEMEMORY";
					displayStyle = ValueDisplayStyle.Bytes;
					break;
				case "srvmemwd":
					fields = "cntSRVMEMORY";
					displayStyle = ValueDisplayStyle.Bytes;
					break;
				case "srvdisk":
					fields = "cntSRVSPOOLDISKFREE";
					displayStyle = ValueDisplayStyle.Bytes;
					break;
				case "srvsql":
					fields = "dltSRVSQLQUERIES";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "srvuptime":
					fields = "cntSRVUPTIME";
					displayStyle = ValueDisplayStyle.Duration;
					break;
				case "srvprintapi":
					fields = "cntPRINTAPICALLS";
					displayStyle = ValueDisplayStyle.Bar;
					break;

				case "cntpages":
					fields = "cntSHEETSTOTAL|cntSHEETSPRINT|cntSHEETSCOPY|cntSHEETSFAX|cntSHEETSSCAN";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "cntqjobs":
					fields = "cntJOBSQUEUED";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "cntqpages":
					fields = "cntPAGESQUEUED";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "cntstorage":
					fields = "cntSTORAGEFREE";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "cnttotal":
				case "cntdeltatotal":
					fields = "cntSHEETSTOTAL";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "cntsession":
				case "cntdeltasession":
					fields = "cntSHEETSSESSION";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "cntblack":
				case "cntdeltablack":
					fields = "cntSHEETSBLACK";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "cntcolor":
				case "cntdeltacolor":
					fields = "cntSHEETSCOLOR";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "cntcolorlow":
				case "cntdeltacolorlow":
					fields = "cntSHEETSCOLORLOW";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "cntcolormed":
				case "cntdeltacolormed":
					fields = "cntSHEETSCOLORMEDIUM";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "cntcolorhid":
				case "cntdeltacolorhid":
					fields = "cntSHEETSCOLORHIGH";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "cntduplex":
				case "cntdeltaduplex":
					fields = "cntSHEETSDUPLEX";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "cntsmall":
				case "cntdeltasmall":
					fields = "cntSHEETSA4";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "cntlarge":
				case "cntdeltalarge":
					fields = "cntSHEETSA3";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "cntprint":
				case "cntdeltaprint":
					fields = "cntSHEETSPRINT";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "cntcopy":
				case "cntdeltacopy":
					fields = "cntSHEETSCOPY";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "cntscan":
				case "cntdeltascan":
					fields = "cntSHEETSSCAN";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "cntfax":
				case "cntdeltafax":
					fields = "cntSHEETSFAX";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "cntblackprint":
				case "cntdeltablackprint":
					fields = "cntSHEETSBLACKPRINT";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "cntcolorprint":
				case "cntdeltacolorprint":
					fields = "cntSHEETSCOLORPRINT";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "cntblackcopy":
				case "cntdeltablackcopy":
					fields = "cntSHEETSBLACKCOPY";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "cntcolorcopy":
				case "cntdeltacolorcopy":
					fields = "cntSHEETSCOLORCOPY";
					displayStyle = ValueDisplayStyle.Bar;
					break;

				case "dltstatus":
					// The status types are per-state deltas. Each single-state type below also
					// sets a fixed chart colour.
					fields = "dltSTATUSUNREACHABLE|dltSTATUSERROR|dltSTATUSOFFLINE|dltSTATUSPAUSED|dltSTATUSPOWERSAVE|dltSTATUSREADY|dltSTATUSWARMINGUP|dltSTATUSPROCESSING";
					displayStyle = ValueDisplayStyle.Bar;
					break;

				case "statusunreachable":
					fields = "dltSTATUSUNREACHABLE";
					displayStyle = ValueDisplayStyle.Bar;
					color = "black";
					break;
				case "statusoffline":
					fields = "dltSTATUSOFFLINE";
					displayStyle = ValueDisplayStyle.Bar;
					color = "pale_red";
					break;
				case "statuspaused":
					fields = "dltSTATUSPAUSED";
					displayStyle = ValueDisplayStyle.Bar;
					color = "gray";
					break;
				case "statuserror":
					fields = "dltSTATUSERROR";
					displayStyle = ValueDisplayStyle.Bar;
					color = "red";
					break;
				case "statuspowersave":
					fields = "dltSTATUSPOWERSAVE";
					displayStyle = ValueDisplayStyle.Bar;
					color = "pale_green";
					break;
				case "statusready":
					fields = "dltSTATUSREADY";
					displayStyle = ValueDisplayStyle.Bar;
					color = "pale_orange";
					break;
				case "statuswarminup":
					fields = "dltSTATUSWARMINGUP";
					displayStyle = ValueDisplayStyle.Bar;
					color = "pale_yellow";
					break;
				case "statusprocessing":
					fields = "dltSTATUSPROCESSING";
					displayStyle = ValueDisplayStyle.Bar;
					color = "green";
					break;

				case "inktoners":
					fields = "cntINKTONERBLACK|cntINKTONERCYAN|cntINKTONERMAGENTA|cntINKTONERYELLOW";
					break;
				case "inktonerb":
					fields = "cntINKTONERBLACK";
					color = "black";
					break;
				case "inktonerc":
					fields = "cntINKTONERCYAN";
					color = "cyan";
					break;
				case "inktonerm":
					fields = "cntINKTONERMAGENTA";
					color = "magenta";
					break;
				case "inktonery":
					fields = "cntINKTONERYELLOW";
					color = "yellow";
					break;

				case "inkdrums":
					fields = "cntINKDRUMBLACK|cntINKDRUMCYAN|cntINKDRUMMAGENTA|cntINKDRUMYELLOW";
					break;
				case "inkdrumb":
					fields = "cntINKDRUMBLACK";
					color = "black";
					break;
				case "inkdrumc":
					fields = "cntINKDRUMCYAN";
					color = "cyan";
					break;
				case "inkdrumm":
					fields = "cntINKDRUMMAGENTA";
					color = "magenta";
					break;
				case "inkdrumy":
					fields = "cntINKDRUMYELLOW";
					color = "yellow";
					break;

				case "inkfuser":
					fields = "cntINKFUSER";
					color = "gray";
					break;
				case "inktransf":
					fields = "cntINKTRANSFER";
					color = "gray";
					break;
				case "inktransfer":
					fields = "cntINKTRANSFER";
					color = "gray";
					break;
				case "inkwaste":
					fields = "cntINKWASTE";
					color = "gray";
					break;
				case "inkstaple":
					fields = "cntINKSTAPLES";
					color = "gray";
					break;

				case "tray1":
					fields = "cntINPUTTRAY1";
					color = "green";
					break;
				case "tray2":
					fields = "cntINPUTTRAY2";
					color = "green";
					break;
				case "tray3":
					fields = "cntINPUTTRAY3";
					color = "green";
					break;
				case "tray4":
					fields = "cntINPUTTRAY4";
					color = "green";
					break;
				case "traym":
					fields = "cntINPUTMANUAL";
					color = "gray";
					break;
				case "trayo":
					fields = "cntINPUTOTHER";
					color = "gray";
					break;

				case "bin1":
					fields = "cntOUTPUTBIN1";
					color = "red";
					break;
				case "bin2":
					fields = "cntOUTPUTBIN2";
					color = "red";
					break;
				case "bino":
					fields = "cntOUTPUTOTHER";
					color = "red";
					break;

				case "coveravg":
					fields = "cntCOVERAGEAVG";
					break;
				case "coverb":
					fields = "cntCOVERAGEBLACK";
					color = "black";
					break;
				case "coverc":
					fields = "cntCOVERAGECYAN";
					color = "cyan";
					break;
				case "coverm":
					fields = "cntCOVERAGEMAGENTA";
					color = "magenta";
					break;
				case "covery":
					fields = "cntCOVERAGEYELLOW";
					color = "yellow";
					break;

				case "ping":
					// This field name carries a "*100" suffix and is passed to
					// GraphGetStatusCounters as it is. The ping spark branch divides by 100 to
					// match.
					fields = "cntPINGTIME*100";
					color = "gray";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "pktloss":
					fields = "cntPACKETLOSS";
					color = "red";
					displayStyle = ValueDisplayStyle.Percent;
					break;
				case "uptime":
					fields = "cntUPTIME";
					color = "green";
					displayStyle = ValueDisplayStyle.Duration;
					break;

				case "inbound":
					fields = "cntNETWORKINBOUND";
					displayStyle = ValueDisplayStyle.Bytes;
					break;
				case "outbound":
					fields = "cntNETWORKOUTBOUND";
					displayStyle = ValueDisplayStyle.Bytes;
					break;
				case "inoutbound":
					fields = "cntNETWORKINBOUND|cntNETWORKOUTBOUND";
					displayStyle = ValueDisplayStyle.Bytes;
					break;

				case "qjobs":
					fields = "cntJOBSQUEUED";
					displayStyle = ValueDisplayStyle.Bar;
					break;
				case "qpages":
					fields = "cntPAGESQUEUED";
					displayStyle = ValueDisplayStyle.Bar;
					break;

				case "snmp":
					fields = "cntSNMP";
					displayStyle = ValueDisplayStyle.BoolColors;
					break;

				// These two counters hold identifiers rather than quantities. They are drawn as
				// BoolColors, and doPens enables colouring per distinct value.
				case "mac":
					fields = "cntMACADDRESS";
					displayStyle = ValueDisplayStyle.BoolColors;
					doPens = true;
					break;
				case "ipaddress":
					fields = "cntIPADDRESS";
					displayStyle = ValueDisplayStyle.BoolColors;
					doPens = true;
					break;

				default:
					throw new ArgumentException("Invalid fields specified '" + type + "'", nameof(type));
			}

			// sépare la liste des champs
			fieldList = fields.Split('|');

			// obtient les compteurs, viewType est date
			data_array = GraphGetStatusCounters(host, fieldList, filter_server, filter_queue, filter_queuegroup, timeTo, timeFrom, dLevel, false, false, doPens);
			// Rows are time slots starting at timeTo and columns follow fieldList order. The loop
			// below indexes fieldList by column, so the column count is taken to equal the number
			// of fields.
			int dim2 = data_array.GetLength(1);
			int dim1 = data_array.GetLength(0);

			// transforme les compteurs de total en compteurs différentiels
			for (int j = 0; j < dim2; j++)
			{
				// Snapshot counters ("cnt" prefix) get the last known value copied over slots with
				// no data (-1). Uptime, ping, packet loss and network counters are left as read,
				// and so are the spectro spark styles, so their gaps stay visible.
				string field = fieldList[j];

				// on ne clone pas pour les sparkline ou les counteurs d'uptime
				if (style != "spark:spectro" && style != "spark:cspectro" && field.StartsWith("cnt", StringComparison.Ordinal) && field != "cntSRVUPTIME" && field != "cntUPTIME" && !field.StartsWith("cntPINGTIME", StringComparison.Ordinal) && field != "cntPACKETLOSS" && !field.StartsWith("cntNETWORK", StringComparison.Ordinal))
				{
					// Example: a column of -1, 5, -1, -1, 8 becomes -1, 5, 5, 5, 8. tmem starts at
					// -1, so gaps before the first real value stay -1. The walk stops at the first
					// slot dated after now, so future slots keep -1.
					Timeslot tcur = timeTo;
					long tmem = -1;
					for (int i = 0; i < dim1; i++)
					{
						if (tcur.Date > now)
						{ // on ne va pas au-delà de maintenant
							break;
						}
						long data = data_array[i, j];
						if (data == -1)
						{
							data_array[i, j] = tmem;
						}
						else
						{
							tmem = data;
						}
						tcur = tcur.Add(1); // on stocke le -1 mais sans modifier la dernière valeur
					}
				}
			}

			// styleOptions is never assigned afterwards, so the model always carries null here.
			string styleOptions = null;

			// Each field column becomes one series in the collection. The spark styles below only
			// reshape graphCollection[0], the first field.
			GraphCollection graphCollection = new GraphCollection(data_array, true);

			// suivant le style on est pas les mêmes données
			switch (style)
			{
				case "spark":
				case "spark:bars":
				case "spark:line":
				case "spark:center":
				case "spark:cbars":
				case "spark:spectro":
				case "spark:cspectro":
					// Several shaping calls return a series that replaces srv, so the result is
					// written back to graphCollection[0] at the end of this case.
					var srv = graphCollection[0];
					if (doPens)
					{ // couleurs viewType
						// The dictionary is created once and handed to the callback, so pens
						// persist across points. Negative values (no data) get the default result
						// and are not coloured.
						srv.ApplyColoring(new Dictionary<long, Pen>(), (dict, i, v) =>
							{
								if (v < 0) return default;
								var value = (long)v;
								if (!dict.TryGetValue(value, out var pen))
								{
									// The first distinct value gets white, then red, dark green
									// and dark blue repeat. Example: values 10, 20, 30, 40, 50
									// give white, red, dark green, dark blue, red, and a value
									// seen again reuses its pen.
									pen = dict.Count == 0 ? GraphHelper.GetPen(GraphColor.White) : ((dict.Count - 1) % 3) switch
									{
										0 => GraphHelper.GetPen(GraphColor.Red),
										1 => GraphHelper.GetPen(GraphColor.DarkGreen),
										_ => GraphHelper.GetPen(GraphColor.DarkBlue),
									};
									dict[value] = pen;
								}
								return (pen, null);
							});
					}
					else if (type.StartsWith("ink", StringComparison.Ordinal) || type.StartsWith("tray", StringComparison.Ordinal) || type.StartsWith("bin", StringComparison.Ordinal) || type.StartsWith("cover", StringComparison.Ordinal))
					{ // pourcentage viewType
						if (xSize > 0)
						{ // interpolation des données nécessaires
							srv = srv.MaybeInterpolate(xSize);
						}
						// These types are levels or percentages, so the scale is pinned to 0–100
						// and is not derived from the data.
						srv.YMax = 100;
						srv.YMin = 0;
					}
					else if (type.StartsWith("srv", StringComparison.Ordinal))
					{
						if (type == "srvmem" || type == "srvmemfree")
						{ // mémoire
							if (xSize > 0)
							{ // interpolation des données nécessaires
								// Min mode keeps the lowest free-memory value in each pixel, so a
								// short memory drop is not averaged away.
								srv = srv.MaybeInterpolate(xSize, GraphDataInterpolationMode.Min);
							}
							// Bytes are converted to MiB. The gradient then runs from black at 0
							// MiB free to lime at 1024 MiB free.
							srv = srv.Multiply(1d / (1024d * 1024d)).ApplyColorGradient(new[] { Color.Black, Color.Red, Color.Orange, Color.Yellow, Color.Lime }, new double[] { 0, 64, 256, 512, 1024 });
							srv.YMin = 0;
							// The scale covers at least the machine's total memory in MiB, so a
							// nearly full machine reads against its real capacity.
							srv.YMax = Math.Max(HardwareInfo.GetTotalMemory() / (1024L * 1024L), srv.ComputeYMax());
						}
						else if (type == "srvmemwd")
						{ // mémoire dispo Watchdoc
							if (xSize > 0)
							{ // interpolation des données nécessaires
								srv = srv.MaybeInterpolate(xSize, GraphDataInterpolationMode.Average);
							}
							// The gradient order is reversed compared with free memory: more MiB
							// used moves from lime toward black, with the darkest colour at 4096
							// MiB.
							srv = srv.Multiply(1d / (1024d * 1024d)).ApplyColorGradient(new[] { Color.Lime, Color.Yellow, Color.Orange, Color.Red, Color.Black }, new double[] { 0, 500, 1024, 2048, 4096 });
							srv.YMin = 0;
							srv.YMax = Math.Max(1024, srv.ComputeYMax());
						}
						else if (type.EndsWith("load", StringComparison.Ordinal))
						{ // charge CPU
							if (xSize > 0)
							{ // interpolation des données nécessaires
								srv = srv.MaybeInterpolate(xSize);
							}
							// Dividing by 100 brings the values onto the 0–100 gradient and scale.
							// The non-spark branch reads the same counters on a 0–10000 scale.
							srv = srv.Multiply(1d / 100d).ApplyColorGradient(new[] { Color.LimeGreen, Color.Gold, Color.Orange, Color.Red, Color.Black }, new double[] { 0, 25, 50, 75, 100 });
							srv.YMin = 0;
							srv.YMax = 100;
						}
						else if (type == "srvsql")
						{ // secondes d'exécution de requètes Sql
							if (xSize > 0)
							{ // interpolation des données nécessaires
								srv = srv.MaybeInterpolate(xSize, GraphDataInterpolationMode.Average);
							}
							// Thresholds are scaled by the seconds one slot covers at the
							// precision level. Example at Store level (300): the gradient stops
							// fall at 0, 30, 300 and 1500 seconds, and after that at 300 times
							// each of the two imported constants and at 30000.
							int normalSecsPerPixel = 0;
							switch (dLevel)
							{
								case PrecisionLevel.Crunch:
									normalSecsPerPixel = 3600;
									break;
								case PrecisionLevel.Store:
									normalSecsPerPixel = 300;
									break;
								default:
									normalSecsPerPixel = 86400;
									break;
							}
							srv.ApplyColorGradient(new[] { Color.Gray, Color.LimeGreen, Color.Lime, Color.Gold, Color.Orange, Color.OrangeRed, Color.Red }, new double[] { 0, 0.1 * normalSecsPerPixel, normalSecsPerPixel, 5 * normalSecsPerPixel, LevelsDefaultBatchThreshold * normalSecsPerPixel, FIELD_docKEY_MAX * normalSecsPerPixel, 100 * normalSecsPerPixel });
							// The chart colour turns red above 100 slots' worth of query seconds,
							// and orange above LevelsDefaultBatchThreshold slots' worth.
							color = srv.YMax > 100 * normalSecsPerPixel ? "red" :
								srv.YMax > LevelsDefaultBatchThreshold * normalSecsPerPixel ? "orange" :
								null;
							srv.YMin = 0;
						}
						else if (type == "srvdisk")
						{ // espace disque
							if (xSize > 0)
							{ // interpolation des données nécessaires
								srv = srv.MaybeInterpolate(xSize, GraphDataInterpolationMode.Min);
							}
							// These thresholds are tested on byte values, before the MiB
							// conversion below: under 100 MiB gives red, and under 1 GiB gives
							// orange.
							color = srv.YMax < 100 * 1024 * 1024 ? "red" :
								srv.YMax < 1024 * 1024 * 1024 ? "orange" :
								null;
							srv.YMin = 0;
							// Once converted to MiB, the gradient runs from black at 0 to lime at
							// 128 GiB (131072 MiB).
							srv = srv.Multiply(1.0d / (1024 * 1024)).ApplyColorGradient(new[] { Color.Black, Color.Red, Color.Orange, Color.Gold, Color.Yellow, Color.Lime }, new double[] { 0, 128, 512, 1024, 10240, 1024 * 128 });
							srv.YMin = 0;
							// The scale is rounded up to a multiple of 64 GiB in MiB. Example: a
							// maximum of 100000 MiB gives ceil(1.53) = 2, so YMax is 131072.
							srv.YMax = Math.Ceiling(srv.ComputeYMax() / 65536) * 64 * 1024;
						}
						else if (type == "srvuptime")
						{ // durée de fonctionnement
							if (xSize > 0)
							{ // interpolation des données nécessaires
								srv = srv.MaybeInterpolate(xSize, GraphDataInterpolationMode.Average);
							}
							// Stops are in seconds: 0, 1 h, 4 h, 8 h, 48 h, 10 days and 100 days.
							// A recent restart shows red, and a long uptime shows green then gray.
							srv.ApplyColorGradient(new[] { Color.Red, Color.OrangeRed, Color.Orange, Color.Gold, Color.Lime, Color.LimeGreen, Color.Gray }, new double[] { 0, 60 * 60, 4 * 60 * 60, 8 * 60 * 60, 48 * 60 * 60, 10 * 24 * 60 * 60, 100 * 24 * 60 * 60 });
						}
						else if (type == "srvqjobs" || type == "srvspljobs" || type == "srvprnjobs" || type == "srvdeljobs")
						{ // docs queued
							if (xSize > 0)
							{ // interpolation des données nécessaires
								srv = srv.MaybeInterpolate(xSize, GraphDataInterpolationMode.Average);
							}
							// Gradient stops 0 to 3 on the log10 scale stand for 1, 10, 100 and
							// 1000 jobs.
							srv.NormalizeYLog10().ApplyColorGradient(new[] { Color.Gray, Color.Lime, Color.Orange, Color.Red }, new double[] { 0, 1, 2, 3 });
							color = srv.YMax >= 1000 ? "red" :
								srv.YMax >= 100 ? "orange" :
								null;
							srv.YMin = 0;
							// A floor of 16 keeps small counts from filling the whole chart
							// height.
							if (srv.YMax < 16)
							{ // echele minimum
								srv.YMax = 16;
							}
						}
						else if (type == "srvpgspl")
						{ // pages spoolées
							if (xSize > 0)
							{ // interpolation des données nécessaires
								srv = srv.MaybeInterpolate(xSize, GraphDataInterpolationMode.Average);
							}
							srv.NormalizeYLog10().ApplyColorGradient(new[] { Color.Gray, Color.Lime, Color.Orange, Color.Red }, new double[] { 0, 1, 2, 3 });
							color = srv.YMax >= 1000 ? "red" :
								srv.YMax >= 100 ? "orange" :
								null;
							srv.YMin = 0;
							if (srv.YMax < 16)
							{ // echele minimum
								srv.YMax = 16;
							}
						}
						else if (type == "srvprintapi")
						{ // Appels via l'API Windows
							if (xSize > 0)
							{ // interpolation des données nécessaires
								srv = srv.MaybeInterpolate(xSize, GraphDataInterpolationMode.Average);
							}
							srv.NormalizeYLog10().ApplyColorGradient(new[] { Color.Gray, Color.Lime, Color.Orange, Color.Red }, new double[] { 0, 1, 2, 3 });
							color = srv.YMax >= 1000 ? "red" :
								srv.YMax >= 100 ? "orange" :
								null;
							srv.YMin = 0;
							if (srv.YMax < 16)
							{ // echele minimum
								srv.YMax = 16;
							}
						}
					}
					else if (type.StartsWith("cnt", StringComparison.Ordinal))
					{
						if (type == "cnttotal" || type.StartsWith("cntdelta", System.StringComparison.Ordinal))
						{ // compteur différenciel ou en valeur de total
							bool first = true;
							double last = 0;
							// Cumulative totals become per-slot differences, and the first valid
							// slot gives 0. Example: -1, 100, 105, -1, 112 becomes -1, 0, 5, -1,
							// 7, because last only moves on valid values. Outside the spectro
							// styles, the gap filling above has already copied totals over inner
							// gaps, which then give 0 here.
							for (int i = 0; i < srv.Count; i++)
							{
								double val = srv[i];
								if (val < 0)
								{ // on a pas de datas, il faut afficher un bloc
									srv[i] = -1;
								}
								else
								{
									if (first) { last = val; first = false; }
									srv[i] = val - last; // on fait ainsi même pour les compteurs de total, car c'est trop difficile aussi de trouver la valeur de total pour le premier
									last = val;
								}
							}

							if (xSize > 0)
							{ // interpolation des données nécessaires
								srv = srv.MaybeInterpolate(xSize, GraphDataInterpolationMode.Average);
							}

							Color[] colors = { Color.Gray, Color.LimeGreen, Color.Lime, Color.Gold, Color.Orange, Color.Red, Color.Black };
							double[] levels = new double[] { 0, 1, 2, 3, 4, 5, 6 };

							// Seven log10 stops, 0 to 6, cover differences from 1 up to a million
							// sheets per slot.
							srv.NormalizeYLog10().ApplyColorGradient(colors, levels);
							// Bounds are rounded out to whole decades, and YMax is at least one
							// decade.
							srv.YMin = Math.Floor(srv.ComputeYMinPositives());
							srv.YMax = Math.Max(Math.Ceiling(srv.ComputeYMax()), 1);
						}
						else if (type == "cntqjobs")
						{ // docs queued
							if (xSize > 0)
							{ // interpolation des données nécessaires
								srv = srv.MaybeInterpolate(xSize, GraphDataInterpolationMode.Average);
							}
							srv.NormalizeYLog10().ApplyColorGradient(new[] { Color.Gray, Color.Lime, Color.Orange, Color.Red }, new double[] { 0, 1, 2, 3 });
							color = srv.YMax >= 1000 ? "red" :
								srv.YMax >= 100 ? "orange" :
								null;
							srv.YMin = 0;
							srv.YMax = Math.Max(Math.Ceiling(srv.ComputeYMax()), 1);
						}
					}
					else if (type == "uptime")
					{ // durée de fonctionnement
						if (xSize > 0)
						{ // interpolation des données nécessaires
							srv = srv.MaybeInterpolate(xSize, GraphDataInterpolationMode.Average);
						}
						srv.ApplyColorGradient(new[] { Color.Red, Color.OrangeRed, Color.Orange, Color.Gold, Color.Lime, Color.LimeGreen, Color.Gray }, new double[] { 0, 60 * 60, 4 * 60 * 60, 8 * 60 * 60, 48 * 60 * 60, 10 * 24 * 60 * 60, 100 * 24 * 60 * 60 });
					}
					else if (type == "ping")
					{ // ping time
						if (xSize > 0)
						{ // interpolation des données nécessaires
							srv = srv.MaybeInterpolate(xSize, GraphDataInterpolationMode.Average);
						}

						// The "*100" field is scaled back here. After the shifted log, gradient
						// stops 0 to 5 run from lime green to black.
						srv = srv.Multiply(1d / 100d).NormalizeYLog10Shifted().ApplyColorGradient(new[] { Color.LimeGreen, Color.Green, Color.Gold, Color.Orange, Color.Red, Color.Black }, new double[] { 0, 1, 2, 3, 4, 5 });
						// A point whose value is exactly 0 after the transforms is drawn with the
						// black pen. Every other point keeps its gradient colour.
						srv.ApplyColoring(Pens.Black, (p, i, v) =>
						{
							if (v != 0) return default;
							return (p, null); // point à 0 = point dessiné en black
						});
						// YMin is floored to a half step and is never below 0.75. Example: a
						// positive minimum of 1.3 gives floor(2.6)/2 = 1.0.
						srv.YMin = Math.Max(Math.Floor(srv.ComputeYMinPositives() * 2) / 2, 0.75);
						// A floor of 2 keeps a steady low ping from being stretched over the full
						// height.
						srv.YMax = Math.Max(srv.ComputeYMaxPositives(), 2);
					}
					else if (type == "pktloss")
					{ // pourcentage de perte de paquets ICMP
						if (xSize > 0)
						{ // interpolation des données nécessaires
							srv = srv.MaybeInterpolate(xSize, GraphDataInterpolationMode.Average);
						}

						// Here the gradient stops are raw loss percentages, because
						// ApplyColorGradient runs before the log transform. This is the reverse of
						// the ping order.
						srv = srv.ApplyColorGradient(new[] { Color.LimeGreen, Color.GreenYellow, Color.Yellow, Color.Orange, Color.Red, Color.Black }, new[] { 1, 2.5, 5, 25, 50, 90 /* 99: monte très rapidement */ }).NormalizeYLog10Shifted();
						srv.YMin = 0;
						// YMax is rounded up to a half step, with a minimum of 0.5. Example: 1.3
						// gives ceil(2.6)/2 = 1.5.
						srv.YMax = Math.Max(Math.Ceiling(srv.ComputeYMax() * 2) / 2, 0.5);
					}
					else if ((type == "outbound" || type == "inbound"))
					{ // bits/octets viewType
						if (xSize > 0)
						{ // interpolation des données nécessaires
							srv = srv.MaybeInterpolate(xSize, GraphDataInterpolationMode.Average);
						}

						// Bytes are converted to KiB before the shifted log10.
						srv = srv.Multiply(1d / 1024d).NormalizeYLog10Shifted().ApplyColorGradient(new[] { Color.Lime, Color.Green, Color.Gold, Color.Orange, Color.Red, Color.Black }, new double[] { 0, 3, 4, 5, 6, 7 /* 1Mo/s: seuil passe à noir */ });
						srv.YMin = Math.Floor(srv.ComputeYMinPositives());
						// The scale always reaches at least 7, the top gradient stop.
						srv.YMax = Math.Max(Math.Ceiling(srv.ComputeYMax()), 7);
					}
					else if (type == "snmp")
					{ // container objet SNMP
						if (xSize > 0)
						{ // interpolation des données nécessaires
							srv = srv.MaybeInterpolate(xSize);
						}
						// Every bar is forced to height 1, so the series reads as a colour band:
						// red for no value (0 or below), green for 1 or more, orange in between.
						for (int i = 0; i < srv.Count; i++)
						{
							double val = srv[i];
							srv.Values[i].DrawColor = val <= 0 ? Pens.Red : val >= 1 ? Pens.LimeGreen : Pens.Orange;
							srv.Values[i].Y = 1; //2010-09-12 force des 1 et le YMax = 1
						}
						srv.YMin = 0;
						srv.YMax = 1;
					}
					else
					{ // par défaut, amplitude min et max
						if (xSize > 0)
						{ // interpolation des données nécessaires
							srv = srv.MaybeInterpolate(xSize);
						}
						// A YMin of -1 is taken to mean no-data slots set the bound, so both
						// bounds are recomputed from positive values only.
						if (srv.YMin == -1)
						{
							srv.YMin = srv.ComputeYMinPositives();
							srv.YMax = srv.ComputeYMaxPositives();
						}
					}

					// These final clamps apply to every spark type. No negative lower bound is
					// kept, and a zero YMax is raised to 1 so the scale is never empty.
					if (srv.YMin < 0)
					{
						srv.YMin = 0;
					}
					if (srv.YMax == 0)
					{
						srv.YMax = 1;
					}

					graphCollection[0] = srv;
					break;

				default:
					// Méthodes standard de gestion des couleurs

					if (type == "srvmem")
					{
						// Only the lower bound is pinned. Slots still at -1 are left as they are.
						foreach (var gx in graphCollection.Values)
						{ // null sera affiché si les compteurs sont à -1
							gx.YMin = 0;
						}
					}
					else if (type.StartsWith("srv", StringComparison.Ordinal) && type.EndsWith("load", StringComparison.Ordinal))
					{ // charges processeur
						var srvload = graphCollection[0];
						// Load here is in hundredths of a percent: above 8500 (85 %) the chart is
						// red, and above 7500 (75 %) it is orange. The scale is at least 10000,
						// which is 100 %.
						color = srvload.YMax > 100 * 85 ? "red" :
							srvload.YMax > 100 * 75 ? "orange" :
							null;
						if (srvload.YMax < 10000)
						{ // échelle minimum
							srvload.YMax = 10000;
						}
						srvload.YMin = 0;
					}
					else if (type.StartsWith("ink", StringComparison.Ordinal) || type.StartsWith("tray", StringComparison.Ordinal) || type.StartsWith("bin", StringComparison.Ordinal) || type.StartsWith("cover", StringComparison.Ordinal))
					{ // pourcentage par défaut
						// Only the first series is pinned to 0–100. For "inktoners" and
						// "inkdrums", the other colour series keep their own bounds.
						graphCollection[0].YMax = 100;
						graphCollection[0].YMin = 0;
					}
					else if (type == "cnttotal" || type.StartsWith("cntdelta", System.StringComparison.Ordinal))
					{ // compteur différenciel ou en valeur de total
						// Unlike the spark branch, this branch does not convert to differences. It
						// only fits the scale to the positive values, so gaps at -1 do not pull
						// YMin down.
						graphCollection[0].YMin = graphCollection[0].ComputeYMinPositives();
						graphCollection[0].YMax = graphCollection[0].ComputeYMaxPositives();
					}
					break;
			}

			// The name joins table, type and view, with the table in the caller's spelling and the
			// view lower-cased or defaulted. color may have been set by the type switch or by a
			// threshold above.
			return new CountersGraphModel
			{
				Name = "Counters:" + table + ":" + type + ":" + view,
				Color = color,
				DisplayStyle = displayStyle,
				GraphCollection = graphCollection,
				Style = style,
				StyleOptions = styleOptions,
				View = view
			};
		}

	}

}
