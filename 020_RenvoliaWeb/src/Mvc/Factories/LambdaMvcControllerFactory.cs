/*
 * Two factories that build controllers by calling a delegate given at construction; the second
 * also passes the same stored settings value on every call. Each passes typeof(TController) to the
 * base constructor, so the controller name and virtual path come from that type's attribute or
 * name unless they are given. CreateController calls the delegate once per request and throws
 * InvalidOperationException, naming the controller type, when it returns null, so callers never
 * receive a null controller.
 */
namespace Renvolia.Web.Mvc.Factories
{
	using System;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;

	/// <summary>Factory that creates the controllers with a custom generator</summary>
	public class LambdaMvcControllerFactory<TController> : MvcControllerFactoryBase
		where TController : MvcController
	{
		private readonly Func<MvcControllerContext, TController> m_generator;

		public LambdaMvcControllerFactory(Func<MvcControllerContext, TController> generator, string controllerName = null, string virtualPath = null)
			: base(typeof(TController), controllerName, virtualPath)
		{
			// The delegate is checked here, once, because CreateController calls it without any
			// check.
			Contract.NotNull(generator, nameof(generator));

			m_generator = generator;
		}

		public override MvcController CreateController(MvcControllerContext context)
		{
			var controller = m_generator(context);
			// A null from the delegate is turned into an exception at once instead of being handed
			// to the code that runs the action.
			if (controller == null)
			{
				throw ThrowHelper.InvalidOperationException("The custom controller factory for type {0} returned a null instance", TypeHelper.GetFriendlyName(typeof(TController)));
			}
			return controller;
		}

	}

	/// <summary>Factory that creates the controllers with a custom generator and settings</summary>
	public class LambdaMvcControllerFactory<TController, TSettings> : MvcControllerFactoryBase
		where TController : MvcController
	{
		private readonly Func<MvcControllerContext, TSettings, TController> m_generator;
		private readonly TSettings m_settings;

		public LambdaMvcControllerFactory(Func<MvcControllerContext, TSettings, TController> generator, TSettings settings, string controllerName = null, string virtualPath = null)
			: base(typeof(TController), controllerName, virtualPath)
		{
			Contract.NotNull(generator, nameof(generator));

			m_generator = generator;
			// Settings are not checked: a null value is stored and passed unchanged to every call
			// of the delegate.
			m_settings = settings;
		}

		public override MvcController CreateController(MvcControllerContext context)
		{
			var controller = m_generator(context, m_settings);
			if (controller == null)
			{
				throw ThrowHelper.InvalidOperationException("The custom controller factory for type {0} returned a null instance", TypeHelper.GetFriendlyName(typeof(TController)));
			}
			return controller;
		}

	}

}
