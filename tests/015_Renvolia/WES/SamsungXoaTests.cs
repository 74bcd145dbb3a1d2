using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Authentication;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.HAL;
using Renvolia.WES;
using Renvolia.WES.Samsung.XOA;
using Xunit;

namespace Renvolia.Tests.WES.Samsung
{
	/// <summary>The job logs that a Samsung XOA device sends to be accounted on its queue</summary>
	public class SamsungXoaTests
	{
		private static JsonObject CopyLog(string subType) => new JsonObject
		{
			["Id"] = 41, ["LoginId"] = "jdoe", ["Copies"] = 1, ["JobSubType"] = subType, ["JobName"] = "copy",
			["MonoSmallImpression"] = 3, ["ColorSmallImpression"] = 2, ["MonoSmallSheet"] = 2, ["ColorSmallSheet"] = 1,
			["JobSheets"] = JsonArray.FromValues(new[] { new JsonObject { ["IsDuplex"] = true, ["UniversalSizeX"] = 2100, ["UniversalSizeY"] = 2970 } }),
		};

		[Fact]
		public async Task Copy_Log_Is_Accounted_With_Its_Pages_And_An_Unknown_Kind_Is_Reported()
		{
			var errors = new List<(WesDeviceSessionHandler.AccountingErrorType, string)>();
			Task<Token> NoLogin(string user, CancellationToken ct) => Task.FromResult<Token>(null);

			var entry = await SamsungSessionHandler.ParseAccountingLog(CopyLog("LOG_SUBTYPE_JOB_COPY_NORMAL"), false, NoLogin, (token, code) => new HALLogEntry(), (type, job, user, kind, reason) => errors.Add((type, kind)), CancellationToken.None);

			Assert.Equal("copy", entry.Type);
			Assert.Equal("jdoe", entry.User);
			Assert.False(entry.LoginTrusted);
			Assert.Equal((5, 2, 3), (entry.LogicalPages, entry.ColorPages, entry.Pages));
			Assert.True(entry.IsColor && entry.IsDuplex && entry.IsPrinted);
			Assert.Empty(errors);

			Assert.Null(await SamsungSessionHandler.ParseAccountingLog(CopyLog("LOG_SUBTYPE_JOB_UNKNOWN"), false, NoLogin, (token, code) => new HALLogEntry(), (type, job, user, kind, reason) => errors.Add((type, kind)), CancellationToken.None));
			Assert.Equal((WesDeviceSessionHandler.AccountingErrorType.JobType, "LOG_SUBTYPE_JOB_UNKNOWN"), Assert.Single(errors));
		}
	}
}
