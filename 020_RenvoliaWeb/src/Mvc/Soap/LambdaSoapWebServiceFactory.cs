/*
 * Creates SOAP controllers by calling a delegate supplied by the caller instead of resolving the
 * type. One variant also passes a stored settings value to the delegate. CreateController goes
 * through CreateInstance, which turns a null result into an InvalidOperationException that names
 * the controller type. The base receives typeof(TController) with the optional name and path, so
 * naming, routing and action listing work as in the other SOAP factories.
 */
namespace Renvolia.Web.Mvc.Soap
{
	using System;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;

	/// <summary>Factory that creates SOAP web service controllers with a custom generator and settings</summary>
	public class LambdaSoapWebServiceFactory<TController, TSettings> : SoapWebServiceFactoryBase
		where TController : SoapWebService
	{
		/// <summary>
		/// Required: the constructor rejects null, so the later calls invoke it without checking.
		/// </summary>
		private readonly Func<MvcControllerContext, TSettings, TController> m_generator;
		/// <summary>
		/// Stored as given and may be null or default.
		/// </summary>
		private readonly TSettings m_settings;

		public LambdaSoapWebServiceFactory(Func<MvcControllerContext, TSettings, TController> generator, TSettings settings, string controllerName = null, string virtualPath = null)
			: base(typeof(TController), controllerName, virtualPath)
		{
			Contract.NotNull(generator, nameof(generator));

			m_generator = generator;
			m_settings = settings;
		}

		public Func<MvcControllerContext, TSettings, TController> Generator => m_generator;

		public TSettings Settings => m_settings;

		public override MvcController CreateController(MvcControllerContext context)
		{
			return CreateInstance(context);
		}

		public TController CreateInstance(MvcControllerContext context)
		{
			var controller = m_generator(context, m_settings);
			// A null controller is reported with the type's friendly name instead of being
			// returned to the MVC pipeline.
			if (controller == null)
			{
				throw ThrowHelper.InvalidOperationException("The custom WebService factory for type {0} returned a null instance", TypeHelper.GetFriendlyName(typeof(TController)));
			}
			return controller;
		}

		/// <summary>
		/// Uses the given settings in place of the stored ones. Unlike the one-argument overload,
		/// it does not check for null, so it can return null.
		/// </summary>
		public TController CreateInstance(MvcControllerContext context, TSettings customSettings)
		{
			return m_generator(context, customSettings);
		}

	}

	/// <summary>Factory that creates SOAP web service controllers with a custom generator</summary>
	public class LambdaSoapWebServiceFactory<TController> : SoapWebServiceFactoryBase
		where TController : SoapWebService
	{
		/// <summary>
		/// Required and never null after construction.
		/// </summary>
		private readonly Func<MvcControllerContext, TController> m_generator;

		public LambdaSoapWebServiceFactory(Func<MvcControllerContext, TController> generator, string controllerName = null, string virtualPath = null)
			: base(typeof(TController), controllerName, virtualPath)
		{
			Contract.NotNull(generator, nameof(generator));

			m_generator = generator;
		}

		public Func<MvcControllerContext, TController> Generator => m_generator;

		public override MvcController CreateController(MvcControllerContext context)
		{
			return CreateInstance(context);
		}

		public TController CreateInstance(MvcControllerContext context)
		{
			// The delegate receives only the context; there are no settings in this variant.
			var controller = m_generator(context);
			if (controller == null)
			{
				throw ThrowHelper.InvalidOperationException("The custom WebService factory for type {0} returned a null instance", TypeHelper.GetFriendlyName(typeof(TController)));
			}
			return controller;
		}

	}

}
