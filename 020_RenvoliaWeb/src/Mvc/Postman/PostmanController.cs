/*
 * Builds a Postman collection that describes the MVC actions registered in the application's
 * dispatcher and returns it as camel-cased JSON from GET ~/postman. Each action other than this
 * controller's own yields one request per accepted verb, and all requests share a collection id
 * generated for that call.
 */
using System;
using System.Linq;
using Renvolia.Serialization.Json;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;

namespace Renvolia.Web.Mvc.Postman
{

	/// <summary>MVC Controller handling generation of postman collection documenting the application's api</summary>
	public sealed class PostmanController : ApiController
	{

		/// <summary>
		/// Camel casing changes property names such as DataMode into dataMode in the JSON output.
		/// </summary>
		protected override CrystalJsonSettings JsonSettings => CrystalJsonSettings.Json.CamelCased();

		[HttpGet("~/postman")]
		public DspJsonResult Get()
		{
			var collectionId = Guid.NewGuid();
			var actions = this.ControllerContext.Application.Dispatcher.Actions;

			var collection = new PostmanCollection
			{
				Id = collectionId,
				Name = this.ControllerContext.Application.Id,
				Timestamp = DateTime.Now.Ticks,
				Requests = actions
					.OfType<MvcActionHandler>()
					.Where((action) => action.ControllerType != typeof(PostmanController))
					.SelectMany((action) =>
					{
						// AcceptedVerbs is turned into text and split on commas, so "GET, POST"
						// yields two requests, each verb trimmed and upper-cased. Braces in the
						// route are doubled, so "~/users/{id}" becomes "~/users/{{id}}" (Postman's
						// variable syntax) before the path is expanded to a full URL.
						return action.AcceptedVerbs.ToString().Split(',').Select((verb) => new PostmanRequest
						{
							CollectionId = collectionId,
							Id = Guid.NewGuid(),
							Name = action.FullName,
							Description = action.RoutePath,
							Url = Server.GetInternalUrl(this.HttpContext.ExpandVirtualPath(action.RoutePath.Replace("{", "{{").Replace("}", "}}"))),
							Method = verb.Trim().ToUpperInvariant(),
							Headers = "",
							Data = new string[0],
							DataMode = "params",
							Timestamp = 0,
							Responses = new string[0],
							Version = 2
						});
					}).ToList()
			};

			return Json(collection);
		}

	}

}
