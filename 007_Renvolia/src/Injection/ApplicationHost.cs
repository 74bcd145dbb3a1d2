namespace Renvolia.Injection
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Serialization;
	using Renvolia.Tools;

	/// <summary>Represents the startup process of the application</summary>
	/// <remarks>This class is responsible for initializing all the service modules are called in the correct order, and that all of their services are configured in the correct context.</remarks>
	public class ApplicationHost
	{

		/// <summary>List of services that existed before the start of the host (environment provided by the parent host)</summary>
		private ServiceCollection Extras { get; }

		/// <summary>Root scope of the host (only valid after <see cref="StartAsync(CancellationToken)"/> has been called)</summary>
		private ServiceProvider Provider { get; set; }

		/// <summary>Root scope of the host (only valid after <see cref="StartAsync(CancellationToken)"/> has been called)</summary>
		public IServiceProvider Services
		{
			get
			{
				// Provider is set only between a successful StartAsync and StopAsync.
				var provider = this.Provider;
				if (provider == null)
				{
					Debugger.NotifyOfCrossThreadDependency();
					throw Diagnostics.Contracts.ThrowHelper.InvalidOperationException("Application must be started first");
				}

				return provider;
			}
		}

		/// <summary>List of layers of modules in initialization order</summary>
		private List<ModuleContext[]> Layers { get; set; }

		/// <summary>Map of all available modules</summary>
		// Maps a module name to its context
		private Dictionary<string, ModuleContext> Modules { get; } = new Dictionary<string, ModuleContext>(StringComparer.Ordinal);

		/// <summary>Optionnal callback that will be invoked just before the start of the Host</summary>
		public Action<ApplicationHost> OnStarting { get; set; } = _ => { };

		/// <summary>Optionnal callback that will be invoked just after the end of the Host startup</summary>
		public Action<ApplicationHost> OnStarted { get; set; } = _ => { };

		/// <summary>Optionnal callback that will be invoked just before the stop of the Host</summary>
		public Action<ApplicationHost> OnStopping { get; set; } = _ => { };

		/// <summary>Optionnal callback that will be invoked just after the end of the Host shutdown</summary>
		public Action<ApplicationHost> OnStopped { get; set; } = _ => { };

		/// <summary>Initializes a new <see cref="ApplicationHost">service host</see></summary>
		/// <param name="modules">Sequence of modules definitions</param>
		/// <param name="extras">Optional collection of currently in-process or pre-initialized services</param>
		public ApplicationHost(IEnumerable<IServiceModule> modules, ServiceCollection extras = null)
		{
			Diagnostics.Contracts.Contract.NotNull(modules, nameof(modules));

			// create the contexts
			foreach (var module in modules)
			{
				// Names are compared ordinally; a duplicate name makes Add throw, which fails the
				// constructor.
				this.Modules.Add(module.Name, new ModuleContext(module));
			}

			this.Extras = extras ?? new ServiceCollection();

			// Runs at construction, so missing imports or dependency cycles throw from the
			// constructor.
			Build();
		}

		/// <summary>Checks if a module with the specifieid name exists</summary>
		/// <param name="moduleName">Name of the module</param>
		/// <returns>Return <c>true</c> if the module exists, or <c>false</c> if it does not</returns>
		public bool HasModule(string moduleName)
		{
			return this.Modules.ContainsKey(moduleName);
		}

		/// <summary>Return the module with a specific name</summary>
		/// <param name="moduleName">Name of the required module</param>
		/// <param name="required">If <see langword="true"/>, throw if the module does not exist</param>
		/// <returns>Module with the specified name, or <see langword="null"/></returns>
		/// <exception cref="System.Collections.Generic.KeyNotFoundException">Thrown if <paramref name="required"/> is true and the module does not exist.</exception>
		public IServiceModule GetModule(string moduleName, bool required = false)
		{
			if (!this.Modules.TryGetValue(moduleName, out var ctx))
			{
				if (required)
				{
					throw FailModuleNotFound(moduleName);
				}
				return null;
			}

			return ctx.Module;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static Exception FailModuleNotFound(string moduleName)
		{
			return new KeyNotFoundException("The module '" + moduleName + "' is not defined in the current application.");
		}

		/// <summary>Gets the module with the specified name, or <see langword="null"/>.</summary>
		/// <param name="moduleName"></param>
		public IServiceModule this[string moduleName] => GetModule(moduleName);

		/// <summary>Builds the list of modules and initializes them in the correct initialization order</summary>
		/// <exception cref="System.InvalidOperationException">If there are missing imports, or circular references</exception>
		internal void Build()
		{
			// Must run first: ComputeOrdering reads the Children sets filled here.
			ResolveImports();
			ComputeOrdering();
			foreach(var ctx in Modules.Values)
			{
				ctx.State = ServiceModuleState.Created;
			}
		}

		/// <summary>
		/// Start the Host
		/// Must be called after Build(), will throw InvalidOperationException if otherwise.
		/// </summary>
		/// <param name="ct">Optional cancellation</param>
		public Task<IServiceProvider> StartAsync(CancellationToken ct)
		{
			return StartAsync(true, ct);
		}

		/// <summary>
		/// Start the Host
		/// Must be called after Build(), will throw InvalidOperationException if otherwise.
		/// </summary>
		/// <param name="allowParallelStart">Defines if module can be starting in parallel</param>
		/// <param name="ct">Optional cancellation</param>
		public async Task<IServiceProvider> StartAsync(bool allowParallelStart, CancellationToken ct)
		{
			if (this.Layers == null)
			{
				throw new InvalidOperationException("This application has not be initialized properly");
			}

			// we need to create a new collection
			var services = new ServiceCollection(this.Extras);

			ServiceProvider env = null;
			var providers = new List<ServiceProvider>();

			try
			{
				// call OnStarting
				this.OnStarting?.Invoke(this);

				env = new ServiceProvider(services);
				providers.Add(env);
				// Layers run most-imported first. Example: A imports B and B imports C gives the
				// heights A=1, B=2, C=3 and the layers [C], [B], [A]. Every module in a layer is
				// configured against env as it stood before that layer, so modules in one layer
				// never see each other's exports.
				foreach (var layer in this.Layers)
				{
					foreach (var ctx in layer)
					{
						// Any configure failure marks the module Failed and aborts the whole
						// startup; later layers are never configured.
						try
						{
							// add a local instance of the module in its exports
							ctx.Exports.AddSingleton(typeof(IServiceModule), ctx.Module, ctx.Module.Name);

							// collect exports
							ctx.Module.Configure(env, ctx.Exports, ct);

							// now configured !
							ctx.State = ServiceModuleState.Configured;
						}
						catch (Exception)
						{
							ctx.State = ServiceModuleState.Failed;
							throw;
						}

						// append all of its exports to the list of available services for the next layers (there cannot be any duplication in the names
						services.AddRange(ctx.Exports);
					}

					// create a provider for this layer
					env = new ServiceProvider(services);
					providers.Add(env);

					// Modules in one layer never import each other, since an import is always at
					// least one height higher, so they may start concurrently; WhenAll waits for
					// all of them before rethrowing.
					if (allowParallelStart)
					{
						// start everyone
						var pendings = new List<Task>(layer.Length);
						foreach (var ctx in layer)
						{
							// invoke IServiceModule.StartAsync
							pendings.Add(StartModuleAsync(env, ctx, ct));
						}

						// wait for everyone to finish (will throw if anyone threw)
						await Task.WhenAll(pendings);
					}
					else
					{
						// starts serially
						foreach (var ctx in layer)
						{
							// invoke IServiceModule.StartAsync
							await StartModuleAsync(env, ctx, ct);
						}
					}
				}
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				// Provider stays unset on failure and StopAsync refuses to run, so the modules already
				// started are stopped, and the providers released, here.
				foreach (var layer in Enumerable.Reverse(this.Layers))
				{
					foreach (var ctx in layer)
					{
						if (ctx.State != ServiceModuleState.Started) continue;
						ctx.State = ServiceModuleState.Stopping;
						try
						{
							await ctx.Module.StopAsync(env, CancellationToken.None);
							ctx.State = ServiceModuleState.Stopped;
						}
						catch (Exception)
						{
							ctx.State = ServiceModuleState.Failed;
						}
					}
				}
				foreach (var p in providers)
				{
					p.Dispose();
				}
				throw;
			}

			// done
			this.Provider = env;

			// Provider is assigned first so OnStarted handlers can read Services.
			this.OnStarted?.Invoke(this);
			return env;
		}

		#region Private Helpers

		private async Task StartModuleAsync(ServiceProvider env, ModuleContext ctx, CancellationToken ct)
		{
			ctx.State = ServiceModuleState.Starting;

			try
			{
				// Task.Run keeps synchronous work inside a module's StartAsync off the caller, so
				// parallel starts actually overlap.
				await Task.Run(() => ctx.Module.StartAsync(env, ct), ct);
				ctx.State = ServiceModuleState.Started;
			}
			catch (Exception)
			{
				ctx.State = ServiceModuleState.Failed;
				throw;
			}
		}

		#endregion

		/// <summary>Stop the Host</summary>
		/// <param name="ct">Optional cancellation</param>
		/// <returns></returns>
		public async Task StopAsync(CancellationToken ct)
		{
			var provider = this.Provider;
			if (provider == null)
			{
				throw new InvalidOperationException("Application was not started");
			}

			try
			{
				this.OnStopping?.Invoke(this);

				// Layers are stopped in reverse start order, and each layer is stopped
				// concurrently. Failures are only recorded as Failed, so later layers still get
				// stopped.
				foreach (var layer in Enumerable.Reverse(this.Layers))
				{
					// Cancellation skips the remaining layers, but the finally block still
					// disposes the provider.
					if (ct.IsCancellationRequested)
					{
						break;
					}

					await Task.WhenAll(layer.Select(async ctx =>
					{
						ctx.State = ServiceModuleState.Stopping;
						try
						{
							await Task.Run(() => ctx.Module.StopAsync(provider, ct), ct);
							ctx.State = ServiceModuleState.Stopped;
						}
						catch (Exception)
						{
							ctx.State = ServiceModuleState.Failed;
						}
					}));
				}
			}
			finally
			{
				// OnStopped runs before disposal, while the provider is still usable; the provider
				// is released even if stopping was cut short.
				this.OnStopped?.Invoke(this);
				this.Provider = null;
				provider.Dispose();
			}
		}

		public async Task RunAsync(CancellationToken ct)
		{
			// Start...
			await StartAsync(ct);

			// wait for shutdown...
			var tcs = new TaskCompletionSource<object>();
			// Waits until ct is cancelled; the stop uses None so the same token cannot cut
			// shutdown short.
			ct.Register(() => { tcs.TrySetResult(null); });
			await tcs.Task;

			// stop!
			await StopAsync(CancellationToken.None);
		}

		/// <summary>
		/// Resolve all imports/exports relationships between modules
		/// and checks for errors
		/// </summary>
		/// <remarks>This method can throw if there are unknown dependencies</remarks>
		private void ResolveImports()
		{
			// for each context, link the imports to the given contexts
			foreach (var ctx in this.Modules.Values)
			{
				// Every import must name a defined module; otherwise Build throws before any
				// ordering is done.
				foreach (string importName in ctx.Module.Imports)
				{
					if (!this.Modules.TryGetValue(importName, out var import))
					{
						throw new InvalidOperationException("Could not resolve module '" + importName + "' imported by module '" + ctx.Module.Name + "'! Either this module is not defined, or it has a different name.");
					}

					// Both sets compare by module name, so repeated imports of one module count
					// once.
					ctx.Imports.Add(import);
					import.Children.Add(ctx);
				}
			}
		}

		/// <summary>Process the import/export relationships in order to determine the initialization order, and detect cycles</summary>
		/// <exception cref="System.InvalidOperationException">If there are too many direct and indirect dependencies.</exception>
		private void ComputeOrdering()
		{
			foreach (var ctx in this.Modules.Values)
			{
				// start from the leaves (which have level 0)
				ctx.Height = 0;
			}

			// repeteadly update until convergence to a union find
			int updates;
			// A cycle keeps heights rising forever, so the pass count is capped at 50. A chain
			// long enough to need more passes is rejected the same way.
			int count = 0;
			do
			{
				updates = 0;
				foreach (var ctx in this.Modules.Values)
				{
					int height = 0;
					foreach (var child in ctx.Children)
					{
						height = Math.Max(height, child.Height);
					}
					// Height is one more than the highest importer, so a module nobody imports has
					// height 1.
					height++;

					if (ctx.Height != height)
					{
						ctx.Height = height;
						++updates;
					}
				}

				count++;
				if (count > 50)
				{
					throw new InvalidOperationException("Analysis of dependencies between modules is too complex: either the dependency chain is too long, or there are cycles in the dependency graph.");
				}
			}
			while (updates > 0);

			// we can now split the modules from outermost layer (PAL, Native libs, etc...) down to the innermost layers
			this.Layers = this.Modules.Values.GroupBy(x => x.Height).OrderByDescending(x => x.Key).Select(x => x.ToArray()).ToList();

			// Dependencies come first, so each import's MergedImports is already complete when
			// read. Example: A imports B and B imports C gives C {}, B {B's import C}, A {B, C}.
			foreach (var layer in this.Layers)
			{
				foreach (var ctx in layer)
				{
					foreach (var import in ctx.Imports)
					{
						ctx.MergedImports.Add(import.Module.Name);
						foreach (var x in import.MergedImports)
						{
							ctx.MergedImports.Add(x);
						}
					}
				}
			}
		}

		/// <summary>Dumps the list of modules and their dependencys in a log</summary>
		public void Dump(TextWriter output)
		{
			output.WriteLine("Modules:");
			foreach (var ctx in this.Modules.Values.OrderByDescending(x => x.Height).ThenBy(x => x.Module.Name))
			{
				output.WriteLine($"- '{ctx.Module.Name}' [{ctx.Module.GetType().FullName} in {ctx.Module.GetType().Assembly.FullName}] @ {ctx.Height} : {ctx.State}");
				output.WriteLine("  - Direct Imports   : " + (ctx.Imports.Count > 0 ? string.Join(", ", ctx.Imports.Select(x => "'" + x.Module.Name + "'")) : "<nobody>"));
				output.WriteLine("  - Resolved Imports : " + (ctx.MergedImports.Count > 0 ? string.Join(", ", ctx.MergedImports.Select(x => "'" + x + "'")) : "<nobody>"));
				output.WriteLine("  - Imported By      : " + (ctx.Children.Count > 0 ? string.Join(", ", ctx.Children.Select(x => "'" + x.Module.Name + "'")) : "<nobody>"));
				// Relies on Configured and all later states comparing greater than the earlier
				// ones.
				if (ctx.State >= ServiceModuleState.Configured)
				{
					output.WriteLine("  - Exported Services: " + string.Join(", ", ctx.Exports.Select(x => TypeHelper.GetFriendlyName(x.ServiceType) + (x.Name == null ? "" : "!\"" + x.Name + "\""))));
				}
			}
			output.WriteLine("Extras:");
			foreach (var x in this.Extras)
			{
				output.WriteLine($"- {TypeHelper.GetFriendlyName(x.ServiceType)}{(x.Name != null ? "!" + x.Name : "")} ({x.Lifetime})");
			}

			output.WriteLine($"Initialization order: {this.Layers.Count} layers");
			for (int i = 0; i < this.Layers.Count; i++)
			{
				// Index 0 is the first layer configured and started.
				output.WriteLine($"- @{i}: {string.Join(", ", this.Layers[i].Select(x => "'" + x.Module.Name + "'"))}");
			}
		}
	}

}
