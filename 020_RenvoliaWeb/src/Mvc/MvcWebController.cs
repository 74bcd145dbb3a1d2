/*
 * Base controller for actions that render views. It owns a view data dictionary and a lazily
 * created model cache, exposes culture and language pack values stored on the controller context,
 * and builds full or partial view results from the application's view provider, that view data and
 * the response status.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Renvolia.Web.Hosting;
using Renvolia.Web.Templating;
using Renvolia.Web.Mvc.Views;

namespace Renvolia.Web.Mvc
{
	public abstract class MvcWebController : MvcController
	{
		private readonly ViewDataDictionary m_viewData = new ViewDataDictionary();
		private ViewModelCache m_modelCache = null;

		protected override DspResult OnBeforeAction(object[] args)
		{
			// Whenever debug mode is not Disabled, a "debugStatus" query parameter overrides it
			// for this request before the base hook runs.
			if (this.ControllerContext.DebugMode != DspDebugMode.Disabled)
			{ // quick hack for supporting live debugging url parameters in local builds
				if (this.Request.QueryString.Get("debugStatus") != null) this.ControllerContext.ForceDebugMode(this.Request.QueryString.AsBoolean("debugStatus"));
			}
			return base.OnBeforeAction(args);
		}

		protected ViewDataDictionary ViewData
		{
			get { return m_viewData; }
		}

		/// <summary>
		/// The second Obsolete argument makes any use of ViewBag a compile error.
		/// </summary>
		[Obsolete("Use ViewData instead", true)]
		protected dynamic ViewBag
		{
			get { throw new NotSupportedException(); }
		}

		protected ViewModelCache ModelCache
		{
			get { return m_modelCache ?? (m_modelCache = new ViewModelCache()); }
		}

		/// <summary>Analyses the browser headers and selects the correct language</summary>
		/// <param name="supportedLanguages">List of supported languages, to which the client's favorite languages will be matched to.</param>
		public string DetectCultureFromRequest(string[] supportedLanguages)
		{
			// Matches the client's Accept-Language header against the supported list.
			return MimeType.FindBestAccept(this.Request.AcceptLanguage, supportedLanguages);
		}

		#region Culture...

		protected string Culture
		{
			get { return this.ControllerContext.Culture; }
			set { this.ControllerContext.Culture = value; }
		}

		protected string LangPack
		{
			get { return this.ControllerContext.LangPack; }
			set { this.ControllerContext.LangPack = value; }
		}

		#endregion

		#region Views...

		protected MvcViewResult View()
		{
			return View(null, null, null, null);
		}

		protected MvcViewResult View(string name)
		{
			return View(name, null, null, null);
		}

		protected MvcViewResult View(object model)
		{
			return View(null, model, null, null);
		}

		/// <summary>
		/// The status code and description are read from Response now, so set them before calling
		/// View; changes made afterwards are not seen by this result.
		/// </summary>
		protected MvcViewResult View(string name, object model, string contentType = null, Encoding encoding = null)
		{
			var response = this.Response;
			return new MvcViewResult(
				this.ControllerContext.Application.ViewProvider,
				this.ControllerContext,
				name,
				model,
				m_viewData,
				contentType,
				encoding,
				response.StatusCode,
				response.StatusDescription
			);
		}

		#endregion

		#region Partial Views...

		protected MvcPartialViewResult PartialView()
		{
			return PartialView(null, null, null, null);
		}

		protected MvcPartialViewResult PartialView(string name)
		{
			return PartialView(name, null, null, null);
		}

		protected MvcPartialViewResult PartialView(object model)
		{
			return PartialView(null, model, null, null);
		}

		/// <summary>
		/// Same as View, but produces a partial view result and captures the status at this call.
		/// </summary>
		protected MvcPartialViewResult PartialView(string name, object model, string contentType = null, Encoding encoding = null)
		{
			var context = this.ControllerContext;
			var response = this.Response;
			return new MvcPartialViewResult(
				context.Application.ViewProvider,
				context,
				name,
				model,
				m_viewData,
				contentType,
				encoding,
				response.StatusCode,
				response.StatusDescription
			);
		}

		#endregion

	}
}
