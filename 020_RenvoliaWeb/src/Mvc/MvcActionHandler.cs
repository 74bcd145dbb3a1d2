using Renvolia.Serialization;

namespace Renvolia.Web.Mvc
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq.Expressions;
	using System.Reflection;
	using System.Threading.Tasks;
	using System.Web.Routing;
	using System.Web.UI;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Reactive.Disposables;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc.Security;

	[DebuggerDisplay("Action={" + nameof(FullName) + "}, Url={" + nameof(RoutePath) + "}, Verbs={" + nameof(AcceptedVerbs) + "}")]
	public class MvcActionHandler : IMvcAction
	{

		internal MvcActionHandler([NotNull] Type typeOfController, [NotNull] IMvcControllerFactory controllerFactory, [NotNull] MethodInfo methodInfo, HttpVerbs acceptedVerbs, string? routeTemplate, string[] routeExtensions = null, MvcRouteOptions routeOptions = MvcRouteOptions.Default)
		{
			Contract.NotNull(typeOfController);
			Contract.NotNull(controllerFactory);
			Contract.NotNull(methodInfo);

			this.ControllerType = typeOfController;
			this.ControllerFactory = controllerFactory;
			this.MethodInfo = methodInfo;
			this.Name = methodInfo.Name;
			this.Controller = controllerFactory.ControllerName ?? ControllerType.Name;
			this.FullName = this.Controller + "." + this.Name;
			this.AcceptedVerbs = acceptedVerbs;

			if (string.IsNullOrEmpty(routeTemplate))
			{
				// Order of precedence is the explicit template, then the factory's URL for this
				// action, then the bare method name.
				routeTemplate = controllerFactory.GetActionUrl(this.Name);
				if (string.IsNullOrEmpty(routeTemplate))
				{
					// use the name of the method itself!
					routeTemplate = this.Name;
				}
			}

			// A leading '~' marks a template that is already app-relative, so it is kept as is;
			// anything else is placed under the controller's virtual path, or under the root when
			// there is none.
			if (routeTemplate[0] != '~')
			{
				string? virtualPath = controllerFactory.VirtualPath;
				if (!string.IsNullOrEmpty(virtualPath))
				{ // /<path on disk>/{Controller}/{Action}/{id}
					routeTemplate = UrlUtility.Combine(virtualPath, routeTemplate);
				}
				else
				{ // /{Controller}/{Action}/{id}
					// With no virtual path, a template "Edit" becomes "~/Edit".
					routeTemplate = "~" + UrlUtility.EnsureInitialSlash(routeTemplate);
				}
			}

			this.RoutePath = routeTemplate;

			var methodParams = this.MethodInfo.GetParameters();
			this.MethodParams = methodParams;

			// si l'UrlTemplate est précisée, ce sont les informations explicites qui prévalent
			// sinon, ce sont les propriété par défaut de la méthode qui doivent être utilisée (information déclarées via des attributs sur la méthode ou ses paramètres)
			this.Route = RouteDefinition.Parse(FullName, routeTemplate, routeExtensions, routeOptions, methodParams);

			// The invoker is compiled on first use only, so actions that are never called cost no
			// expression compilation.
			this.InvokerLazy = new Lazy<IMvcActionInvoker>(GetMethodInvoker);
		}

		/// <summary>
		/// With null argTypes the match is by name only, so overloaded methods end up in the
		/// ambiguity branch; both failures surface as ArgumentException.
		/// </summary>
		internal static MethodInfo FindMethodByName(Type controllerType, string methodName, Type[]? argTypes = null)
		{
			try
			{
				var method = argTypes == null ? controllerType.GetMethod(methodName) : controllerType.GetMethod(methodName, argTypes);
				if (method == null)
				{
					throw new ArgumentException("Method " + methodName + (argTypes != null ? " with " + argTypes.Length.ToString() + " arguments" : string.Empty) + " does not exist in " + controllerType.GetFriendlyName(), nameof(methodName));
				}
				return method;
			}
			catch (AmbiguousMatchException)
			{
				throw new ArgumentException("Ambigous method " + methodName + (argTypes != null ? " with " + argTypes.Length.ToString() + " arguments" : string.Empty) + " does not exist in " + controllerType.GetFriendlyName(), nameof(methodName));
			}
		}

		public string FullName { get; }

		public string Controller { get; }

		public string Name { get; }

		public string RoutePath { get; }

		public MvcSecurityMode SecurityMode { get; internal set; }

		public HttpVerbs AcceptedVerbs { get; }

		public MethodInfo MethodInfo { get; }

		private ParameterInfo[] MethodParams { get; }

		public Type ControllerType { get; }

		public IMvcControllerFactory ControllerFactory { get; }

		public RouteDefinition Route { get; }

		private Lazy<IMvcActionInvoker> InvokerLazy { get; }

		protected IMvcActionInvoker Invoker => this.InvokerLazy.Value;

		#region IMvcAction...

		private IMvcActionInvoker GetMethodInvoker()
		{
			var returnType = this.MethodInfo.ReturnType;

			// Task and Task<T> go to the async invokers; void and plain values go to the blocking
			// ones.
			if (typeof(Task).IsAssignableFrom(returnType))
			{
				// la méthode retourne une Task (sans valeur)...
				if (returnType == typeof(Task))
				{ // La method retourne Task
					return BindInvoker(nameof(CompileMethodInvoker), returnType, typeof(VoidTaskActionInvoker), null);
				}

				// si c'est un Task<T>, on extrait le T
				var taskType = returnType.GetGenericArguments()[0];
				// la méthode retourne une Task<T>
				return BindInvoker(nameof(CompileMethodInvoker), returnType, typeof(TaskActionInvoker<>), taskType);
			}
			else
			{
				if (returnType == typeof(void))
				{ // Retourne void
					return BindInvoker(nameof(CompileVoidMethodInvoker), null, typeof(VoidBlockingActionInvoker), null);
				}
				else
				{
					// méthode non-async qui retourne une val
					return BindInvoker(nameof(CompileMethodInvoker), returnType, typeof(BlockingActionInvoker<>), returnType);
				}
			}
		}

		/// <summary>
		/// Looks up the private compile method by name, closes it over the return type, calls it to
		/// get the delegate, and passes that delegate to the invoker's constructor. For
		/// Task&lt;string&gt;, this builds CompileMethodInvoker&lt;Task&lt;string&gt;&gt; wrapped
		/// in TaskActionInvoker&lt;string&gt;.
		/// </summary>
		private IMvcActionInvoker BindInvoker(string binderName, Type returnType, Type actionInvokerType, Type concreteType)
		{
			var invokerMethod = typeof(MvcActionHandler)
				.GetMethod(binderName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
			if (returnType != null)
			{
				invokerMethod = invokerMethod.MakeGenericMethod(returnType);
			}

			var invoker = invokerMethod.Invoke(this, null);

			if (concreteType != null)
			{
				actionInvokerType = actionInvokerType.MakeGenericType(concreteType);
			}
			return Activator.CreateInstance(actionInvokerType, invoker) as IMvcActionInvoker;
		}

		private IEnumerable<Expression>? MakeArgumentsBinder(ParameterExpression prmArgs)
		{
			// Le lien entre les paramètres de la méthode, les paramètres déclarés sur la route et les arguments passés en input se fait en 3 étapes:
			// - chaque paramètre de la méthode a un nom, une position (index dans le tableau "args"), un type, et un type de liaison ("fromBody", "fromQuery", ...).
			// - chaque route peut y ajouter des attributs "fromQuery(xxx)", "fromValue(xxx)` avec un nom, un index, un "source", et un type
			// - l'appel éventuel peut contenir un bloc de param

			var methodParams = this.MethodParams;
			// Null tells the compile methods to use the Call overload with no arguments.
			if (methodParams.Length == 0) return default;

			var result = new List<Expression>();
			foreach (var p in methodParams)
			{
				var prm = this.Route.GetDefinition(p.Name);

				// Parameters the route does not declare are never read from args; they get their
				// declared default or the type's default.
				if (prm == null)
				{ // ce paramètre n'a pas été mappé dans la route
					if (!p.HasDefaultValue || p.DefaultValue == null)
						result.Add(Expression.Default(p.ParameterType));
					else
						result.Add(Expression.Constant(p.DefaultValue, p.ParameterType));
				}
				else
				{ // bind from source
					// The slot in args comes from the route definition's index, not from the
					// parameter's position in the method.
					var value = Expression.ArrayIndex(prmArgs, Expression.Constant(prm.Index)); // args[<prm.Index>]
					var target = prm.Type;
					// For reference types, "as" yields null on a type mismatch instead of
					// throwing. Value types must be unboxed with a cast, which throws when the
					// slot is null or holds another type.
					if (target.IsClass)
					{ // on ne veut pas de déclencher de NRE en cas d'erreur !
						result.Add(Expression.TypeAs(value, target)); // args[<prm.Index>] as <prm.Type>
					}
					else
					{ // c'est forcément un plus gros bordel (cast objet, unbox, etc...)
						result.Add(Expression.Convert(value, target)); // (<prm.Type>)args[<prm.Index>]
					}
				}
			}
			return result;
		}

		private Func<MvcController, object?[], T> CompileMethodInvoker<T>()
		{
			var prmTarget = Expression.Parameter(typeof(MvcController), "target");
			var prmArgs = Expression.Parameter(typeof(object[]), "args");

			// paramètres pour la méthode
			var args = MakeArgumentsBinder(prmArgs);

			// The lambda name shows up in stack traces as Controller.<Mvc>_Method.
			return Expression.Lambda<Func<MvcController, object?[], T>>(
				args != null
					? Expression.Call(Expression.TypeAs(prmTarget, this.ControllerType), this.MethodInfo, args)
					: Expression.Call(Expression.TypeAs(prmTarget, this.ControllerType), this.MethodInfo)
				,
				this.ControllerType.GetFriendlyName() + ".<Mvc>_" + this.Name, // Controller.<Mvc>_Method
				true, // méthode en cache
				new ParameterExpression[] { prmTarget, prmArgs }
			).Compile();
		}

		private Action<MvcController, object?[]> CompileVoidMethodInvoker()
		{
			//Note: InvokeMethod ne fonctionne pas avec les méthodes async !
			// Ce Helper fait la même chose mais via un Expr.Lambda précompilé
			var prmTarget = Expression.Parameter(typeof(MvcController), "target");
			var prmArgs = Expression.Parameter(typeof(object[]), "args");

			// paramètres pour la méthode
			var args = MakeArgumentsBinder(prmArgs);

			return Expression.Lambda<Action<MvcController, object?[]>>(
				args != null
					? Expression.Call(Expression.TypeAs(prmTarget, this.ControllerType), this.MethodInfo, args)
					: Expression.Call(Expression.TypeAs(prmTarget, this.ControllerType), this.MethodInfo)
				,
				this.ControllerType.GetFriendlyName() + ".<Mvc>_" + this.Name, // Controller.<Mvc>_Method
				true, // méthode en cache
				new ParameterExpression[] { prmTarget, prmArgs }
			).Compile();
		}

		#endregion

		public MvcRouteMatch IsMatch(MvcControllerContext context, bool ignoreVerb)
		{
			Contract.NotNull(context);

			// Premier filtre, c'est sur la verb
			var verb = context.Verb;
			if (verb == HttpVerb.Invalid)
			{
				return MvcRouteMatch.BadHttpVerb;
			}
			// A value of All accepts any verb. ignoreVerb lets a caller match on the path alone.
			if (!ignoreVerb && this.AcceptedVerbs != HttpVerbs.All && (this.AcceptedVerbs & (HttpVerbs) verb) == 0)
			{
				return MvcRouteMatch.BadHttpVerb;
			}

			return InternalMatch(context);
		}

		/// <summary>Test si la route actuelle est compatible avec l'URI passée en argument</summary>
		/// <param name="context"></param>
		/// <returns></returns>
		protected virtual MvcRouteMatch InternalMatch(MvcControllerContext context)
		{
			return this.Route.IsMatch(context.VirtualUri);
		}

		/// <summary>Execute the current action</summary>
		/// <param name="context">Context of the controller to run</param>
		/// <returns>Result of the execution</returns>
		public virtual async Task<DspResult> ExecuteAsync(MvcControllerContext context)
		{
			Contract.NotNull(context);

			var ct = context.Cancellation;
			ct.ThrowIfCancellationRequested();

			// quelle est l'action demandée ?
			var verb = context.Verb;
			if (verb == HttpVerb.Invalid)
			{ // Ne devrait pas arriver ?
				throw new InvalidOperationException("Invalid HTTP verb received");
			}

			if (verb == HttpVerb.None)
			{ // Ne devrait pas arriver ?
				throw new InvalidOperationException("No HTTP verb specified");
			}

			// cette action supporte ce type d'action HTTP ?
			var v = (HttpVerbs) verb;
			// OPTIONS passes this check even when it is not accepted, so the controller can answer
			// it further down.
			if ((this.AcceptedVerbs & v) != v && verb != HttpVerb.OPTIONS)
			{
				return DspResult.MethodNotAllowed;
			}

			#region Créer le Controler associé...

			var reusable = this.ControllerFactory.IsReusable;
			// The key depends only on the controller name (or its type when unnamed), so every action of a reusable
			// controller on the same connection shares one instance.
			var key = !reusable ? null : "MVC:Controller:" + (this.ControllerFactory.ControllerName ?? this.ControllerType.FullName);

			// Doit-on créer une nouvelle instance pour cette requête :
			// - si le controller n'est pas "partageable", OUI
			// - la première fois, OUI
			// - les fois suivantes NON
			MvcController? controller = null;

			// A reusable controller is cached on the connection; on later requests it is taken
			// from there instead of being created again.
			if (key != null && context.HttpContext.Connection.TryGetItem<Disposable<MvcController>>(key, out var disposable))
			{
				controller = disposable.Value;
			}

			if (controller == null)
			{
				// On (re)crée une instance
				var instance = this.ControllerFactory.CreateController(context);
				// A null from the factory is reported as the factory being disposed.
				if (instance == null) throw new ObjectDisposedException(this.FullName);

				controller = instance;
				if (key != null)
				{
					// Si ce controller peut être partagé entre plusieurs appels, alors on peut le mettre
					// dans le cache...
					var d = new Disposable<MvcController>(controller, _ => this.CleanupController(_));
					context.HttpContext.Connection.AttachItem(key, d);
				}
			}

			#endregion

			// The context must be configured and handed to the controller before the route
			// arguments are bound.
			try
			{
				// Mettre similaire au MvcContext de l'action (contient par exemple l'action en cours)
				context.ConfigureAction(this, this.ControllerFactory, controller, this.Invoker);

				// Donner HttpContext au controller (si besoin)
				controller.PrepareContext(context);

				// Bind les "fromQuery", "fromValue" sur les paramètres qui ont du déclarés dessus
				this.Route.BindArguments(context);

				// For an OPTIONS request on an action that does not declare OPTIONS, the prepared
				// controller builds the answer; a null answer falls back to 405.
				if (verb == HttpVerb.OPTIONS && (this.AcceptedVerbs & HttpVerbs.OPTIONS) == 0)
				{ // OPTIONS returns 200 OK by default instead of 405
					var opts = controller.OnOptionsRequest();
					// ^ controller has been prepared and should be able to return "Allow" verbs using context.
					return opts ?? DspResult.MethodNotAllowed;
				}

				#region Executer l'action proprement dite...

				var result = await controller.ExecuteAsync().ConfigureAwait(false);

				#endregion

				return result;
			}
			finally
			{
				// The context is always released, even when the action throws. Only non-shared
				// controllers are destroyed here; shared ones stay cached.
				controller.ReleaseContext();

				// Si le controleur n'est pas partageable, on peut nuker l'instance en question
				if (key == null)
				{
					CleanupController(controller);
				}
			}

		}

		/// <summary>
		/// ReleaseController runs even if Cleanup throws.
		/// </summary>
		private void CleanupController(MvcController? controller)
		{
			try
			{
				controller!.Cleanup();
			}
			finally
			{ // le controller est à nous et n'est plus réutilisable
				this.ControllerFactory.ReleaseController(controller);
			}
		}

	}

}
