using System;

namespace Renvolia.Web.Mvc
{

	/// <summary>Attribute that maps an MVC method to one or more incoming routes</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class MvcActionAttribute : Attribute
	{

		/// <summary>
		/// These fields are nullable so that "never set" differs from a set value. Merge copies
		/// only set values, a distinction the public getters cannot show.
		/// </summary>
		private HttpVerbs? m_acceptedVerbs = null;
		private MvcRouteOptions? m_routeOptions = null;

		// Implicit routing attribute
		/// <summary>Annotate a method implementing a route using the implicit naming convention</summary>
		public MvcActionAttribute()
		{
		}

		/// <summary>Annotate a method that implements style a PURE route</summary>
		/// <param name="template">Absolute route (starting with '/') pattern that this method will handle, or NULL if the route if implicit.</param>
		/// <seealso cref="RouteOptions">Options that modify the route path activation</seealso>
		/// <remarks>This property will be IGNORED if RouteOptions has been set to anything other then Pure path!</remarks>
		public MvcActionAttribute(string template)
		{
			// Verbs stay unset here, so AcceptedVerbs reports every verb until it is assigned or
			// merged.
			this.ParseTemplate(template);
		}

		/// <summary>Annotate a method that will handle a set of HTTP verbs</summary>
		/// <param name="acceptedVerbs">Set of HTTP verbs that will be handled by this method.</param>
		public MvcActionAttribute(HttpVerbs acceptedVerbs)
		{
			// Passing verbs marks them as set. Every Http*Attribute subclass goes through this
			// constructor or the next one, so their verbs always count as set and Merge copies
			// them over the verbs of the target attribute.
			m_acceptedVerbs = acceptedVerbs;
		}

		/// <summary>Annotate a method that will handle a set of HTTP verbs and a specific route format</summary>
		/// <param name="acceptedVerbs">Set of HTTP verbs that will be handled by this method.</param>
		/// <param name="template">Absolute route (starting with '/') pattern that this method will handle, or NULL if the route if implicit.</param>
		public MvcActionAttribute(HttpVerbs acceptedVerbs, string template)
		{
			m_acceptedVerbs = acceptedVerbs;
			this.ParseTemplate(template);
		}

		/// <summary>Parse the <paramref name="template"/> parameter and set the <see cref="Template"/> property accordingly</summary>
		/// <param name="template">Route path template given in parameter</param>
		private void ParseTemplate(string template)
		{
			// The template is stored as given. Null means an implicit route and is skipped by
			// Merge, while an empty string is not null and is copied.
			this.Template = template;
		}

		#region Properties...

		/// <summary>Pattern of the absolute or relative path that this method can handle</summary>
		public string Template { get; set; }

		/// <summary>Set of allowed extensions (if implementing a relative <see cref="Template"/>) only</summary>
		public string[] Extensions { get; set; }

		/// <summary>Set of HTTP verbs that are accepted by this method (default is ANY verb allowed)</summary>
		public HttpVerbs AcceptedVerbs
		{
			// ~0 turns on every flag bit, so an attribute with no verbs set accepts any verb,
			// including flag combinations such as GET | POST used by HttpGetOrPostAttribute.
			get { return m_acceptedVerbs != null ? m_acceptedVerbs.Value : (HttpVerbs)~0; }
			// Any assignment marks the verbs as set, even one equal to the all-verbs value the
			// getter reports when unset.
			set { m_acceptedVerbs = value; }
		}

		/// <summary>Options used to handle this method or action</summary>
		public MvcRouteOptions RouteOptions
		{
			// When unset, this returns the enum's zero value. Merge can still tell that apart from
			// an explicitly set zero.
			get { return m_routeOptions.GetValueOrDefault(); }
			set { m_routeOptions = value; }
		}

		#endregion

		/// <summary>Merge the information of another attribute, to base off the values of this one</summary>
		/// <param name="item">Another attribute, that will be merged with this one</param>
		/// <remarks>Only values that have been changed in <paramref name="item"/> will be copied to this instance</remarks>
		public virtual void Merge(MvcActionAttribute item)
		{
			// Only values set on item overwrite this instance. A null value in item never clears
			// one here, and Extensions is not merged at all. item must not be null.
			if (item.m_acceptedVerbs != null)
				m_acceptedVerbs = item.m_acceptedVerbs;
			if (item.Template != null)
				this.Template = item.Template;
			if (item.m_routeOptions != null)
				m_routeOptions = item.m_routeOptions;
		}
	}

	/// <summary>Attribute to use for HTTP endpoints that should only respond to GET requests</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class HttpGetAttribute : MvcActionAttribute
	{

		// Implicit routing attribute
		/// <summary>Annotate a method implementing a route using the implicit naming convention</summary>
		public HttpGetAttribute() : base(HttpVerbs.GET)
		{ }

		/// <summary>Annotate a method that implements style a PURE route</summary>
		/// <param name="template">Absolute route (starting with '/') pattern that this method will handle, or NULL if the route if implicit.</param>
		/// <seealso cref="RouteOptions">Options that modify the route path activation</seealso>
		/// <remarks>This property will be IGNORED if RouteOptions has been set to anything other then Pure path!</remarks>
		public HttpGetAttribute(string template)
			: base(HttpVerbs.GET, template)
		{ }

	}

	/// <summary>Attribute to use for HTTP endpoints that should only respond to POST requests</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class HttpPostAttribute : MvcActionAttribute
	{

		// Implicit routing attribute
		/// <summary>Annotate a method implementing a route using the implicit naming convention</summary>
		public HttpPostAttribute() : base(HttpVerbs.POST)
		{ }

		/// <summary>Annotate a method that implements style a PURE route</summary>
		/// <param name="template">Absolute route (starting with '/') pattern that this method will handle, or NULL if the route if implicit.</param>
		/// <seealso cref="RouteOptions">Options that modify the route path activation</seealso>
		/// <remarks>This property will be IGNORED if RouteOptions has been set to anything other then Pure path!</remarks>
		public HttpPostAttribute(string template)
			: base(HttpVerbs.POST, template)
		{ }

	}

	/// <summary>Attribute to use for HTTP endpoints that should only respond to GET or POST requests</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class HttpGetOrPostAttribute : MvcActionAttribute
	{

		// Implicit routing attribute
		/// <summary>Annotate a method implementing a route using the implicit naming convention</summary>
		public HttpGetOrPostAttribute()
			: base(HttpVerbs.GET | HttpVerbs.POST)
		{ }

		/// <summary>Annotate a method that implements style a PURE route</summary>
		/// <param name="template">Absolute route (starting with '/') pattern that this method will handle, or NULL if the route if implicit.</param>
		/// <seealso cref="RouteOptions">Options that modify the route path activation</seealso>
		/// <remarks>This property will be IGNORED if RouteOptions has been set to anything other then Pure path!</remarks>
		public HttpGetOrPostAttribute(string template)
			: base(HttpVerbs.GET | HttpVerbs.POST, template)
		{ }

	}

	/// <summary>Attribute to use for HTTP endpoints that should only respond to PUT requests</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class HttpPutAttribute : MvcActionAttribute
	{

		// Implicit routing attribute
		/// <summary>Annotate a method implementing a route using the implicit naming convention</summary>
		public HttpPutAttribute() : base(HttpVerbs.PUT)
		{ }

		/// <summary>Annotate a method that implements style a PURE route</summary>
		/// <param name="template">Absolute route (starting with '/') pattern that this method will handle, or NULL if the route if implicit.</param>
		/// <seealso cref="RouteOptions">Options that modify the route path activation</seealso>
		/// <remarks>This property will be IGNORED if RouteOptions has been set to anything other then Pure path!</remarks>
		public HttpPutAttribute(string template)
			: base(HttpVerbs.PUT, template)
		{ }

	}

	/// <summary>Attribute to use for HTTP endpoints that should only respond to PATCH requests</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class HttpPatchAttribute : MvcActionAttribute
	{
		// Implicit routing attribute
		/// <summary>Annotate a method implementing a route using the implicit naming convention</summary>
		public HttpPatchAttribute()
			: base(HttpVerbs.PATCH)
		{ }

		/// <summary>Annotate a method that implements style a PURE route</summary>
		/// <param name="template">Absolute route (starting with '/') pattern that this method will handle, or NULL if the route if implicit.</param>
		/// <seealso cref="RouteOptions">Options that modify the route path activation</seealso>
		/// <remarks>This property will be IGNORED if RouteOptions has been set to anything other then Pure path!</remarks>
		public HttpPatchAttribute(string template)
			: base(HttpVerbs.PATCH, template)
		{ }

	}

	/// <summary>Attribute to use for HTTP endpoints that should only respond to DELETE requests</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class HttpDeleteAttribute : MvcActionAttribute
	{

		// Implicit routing attribute
		/// <summary>Annotate a method implementing a route using the implicit naming convention</summary>
		public HttpDeleteAttribute()
			: base(HttpVerbs.DELETE)
		{ }

		/// <summary>Annotate a method that implements style a PURE route</summary>
		/// <param name="template">Absolute route (starting with '/') pattern that this method will handle, or NULL if the route if implicit.</param>
		/// <seealso cref="RouteOptions">Options that modify the route path activation</seealso>
		/// <remarks>This property will be IGNORED if RouteOptions has been set to anything other then Pure path!</remarks>
		public HttpDeleteAttribute(string template)
			: base(HttpVerbs.DELETE, template)
		{ }

	}


	/// <summary>Attribute to use for HTTP endpoints that should only respond to OPTIONS requests</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class HttpOptionsAttribute : MvcActionAttribute
	{

		// Implicit routing attribute
		/// <summary>Annotate a method implementing a route using the implicit naming convention</summary>
		public HttpOptionsAttribute()
			: base(HttpVerbs.OPTIONS)
		{ }

		/// <summary>Annotate a method that implements style a PURE route</summary>
		/// <param name="template">Absolute route (starting with '/') pattern that this method will handle, or NULL if the route if implicit.</param>
		/// <seealso cref="RouteOptions">Options that modify the route path activation</seealso>
		/// <remarks>This property will be IGNORED if RouteOptions has been set to anything other then Pure path!</remarks>
		public HttpOptionsAttribute(string template)
			: base(HttpVerbs.OPTIONS, template)
		{ }

	}


}
