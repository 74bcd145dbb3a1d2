/*
 * Declares the reporting contract: a builder exposes one report plus its orientation and cost, and
 * the report computes views or custom results from a request Guid and renders CSV output.
 */
using System;
using System.Threading.Tasks;

namespace Renvolia.Watchdoc.Reporting
{
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;


	public interface IReportBuilder
	{
		IReport Report { get; }
		bool IsLandscape();
		int Cost();
	}

	public interface IReport
	{
		JsonObject Params { get; }
		Task<JsonObject> ComputeView(Guid guidRequest, int nbResult);
		Task<JsonObject> ComputeCustom(Guid guidRequest, int nbResult);
		/// <summary>
		/// Takes the Guid of a calculation and a culture, and returns a Guid of its own.
		/// </summary>
		Task<Guid> RenderReportToCsv(Guid guidCalculate, string culture);
	}


	public enum TypeReport
	{
		Fleet = 0,
		Invoice = 1,
		CountersState = 2,
		SuppliesLevel = 3,
		SuppliesInventory = 4,
		Counters = 5,
		InvoicePartner = 6,
        Graphs = 7,
	}

	public enum ReportNameType
	{
		Request = 0,
		Result = 1,
		Export = 2
	}

	public enum ReportParam
	{
		IdReport = 0,
		InstantDemand = 1,
		MimeTypeApplication = 2,
		MimeTypeExtension = 3,
		Culture = 4,

		/// <summary>
		/// Placed at 100, apart from the run 0 to 4 above.
		/// </summary>
		Status = 100
	}

	public enum ReportStatus
	{
		Pending = 0,
		Done = 1,
		Error = 2
	}
}
