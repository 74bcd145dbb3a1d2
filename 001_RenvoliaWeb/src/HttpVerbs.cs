namespace Renvolia.Web
{
	using System;

	/// <summary>Set of HTTP methods accepted by an action (same bits as <see cref="HttpVerb"/>)</summary>
	[Flags]
	public enum HttpVerbs
	{
		None = 0,
		GET = HttpVerb.GET,
		HEAD = HttpVerb.HEAD,
		POST = HttpVerb.POST,
		PUT = HttpVerb.PUT,
		DELETE = HttpVerb.DELETE,
		PATCH = HttpVerb.PATCH,
		OPTIONS = HttpVerb.OPTIONS,
		PROPFIND = HttpVerb.PROPFIND,
		PROPPATCH = HttpVerb.PROPPATCH,
		MKCOL = HttpVerb.MKCOL,
		COPY = HttpVerb.COPY,
		MOVE = HttpVerb.MOVE,
		All = GET | HEAD | POST | PUT | DELETE | PATCH | OPTIONS | PROPFIND | PROPPATCH | MKCOL | COPY | MOVE,
	}

}
