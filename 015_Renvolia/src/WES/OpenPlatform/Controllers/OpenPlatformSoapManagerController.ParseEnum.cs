/*
 * Reads an enum value from a request parameter without throwing, and falls back to a default
 * supplied by the caller.
 */
namespace Renvolia.WES.OpenPlatform.Controllers
{
	using System;
	using Renvolia.Spooling;
	using Renvolia.WES.OpenPlatform.SoapManagement;
	using Renvolia.Web.Mvc;
	using Renvolia.Web;
	using Renvolia.Serialization.Xml;
	using Renvolia.Data;
	using Renvolia.Web.Hosting;
	using Renvolia.Authentication;
	using Renvolia.WES.Models;
	using Renvolia.Globalization;
	using Renvolia.Logging;
	using Renvolia.Serialization.Json;

	public partial class OpenPlatformSoapManagerController : MvcController
	{
		/// <summary>
		/// A missing or empty parameter, or text that does not parse, gives defaultValue, and
		/// matching ignores case. Enum.TryParse also accepts numeric text, so "5" yields the value
		/// 5 even when no member has that value.
		/// </summary>
		private System.Nullable<TEnum> ParseEnum<TEnum>(string paramName, System.Nullable<TEnum> defaultValue)
			where TEnum : struct
		{
			var paramValue = Request.Params.AsString(paramName, null);
			return string.IsNullOrEmpty(paramValue)
				? defaultValue
				: Enum.TryParse<TEnum>(paramValue, true, out var val)
					? val
					: defaultValue;
		}
	}
}
