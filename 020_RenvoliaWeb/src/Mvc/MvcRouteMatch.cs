namespace Renvolia.Web.Mvc
{

	/// <summary>Outcome of matching a request against a route</summary>
	public enum MvcRouteMatch
	{
		/// <summary>The request goes to this route</summary>
		Accepted = 0,
		ExactRouteMatch = Accepted,
		EmptyContext,
		EmptyUri,
		BadHttpVerb,
		StaticUriNoMatch,
		ParameterizedUriNoMatch,
		FileExtensionNoMatch,
		NotASoapRequest,
		SoapServiceUriNoMatch,
		SoapActionNoMatch,
		SoapRequestNoMatch,
		SoapInvalidBody,
	}

}
