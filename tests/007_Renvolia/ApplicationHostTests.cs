/*
 * Drives the application host through modules that log each configure, start and stop call. The
 * tests check that a module is configured and started only after the modules it imports, that a
 * module's exports reach its dependants as imports, that stopping runs in reverse order and that a
 * failure during start stops the modules already started. They also check scoped resolution
 * through a scope factory and the refusal of a missing import or a duplicate module name.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Injection;
using Xunit;

namespace Renvolia.Tests.Injection
{
	public class ApplicationHostTests
	{
		private sealed class Settings { }

		/// <summary>
		/// Test module that appends "configure", "start" or "stop" plus its name to a shared log;
		/// the optional delegate receives the imported services and the collection this module
		/// exports.
		/// </summary>
		private sealed class Module : ServiceModuleBase
		{
			private readonly List<string> m_log;
			private readonly Action<IServiceProvider, ServiceCollection> m_configure;

			public Module(string name, List<string> log, Action<IServiceProvider, ServiceCollection> configure, params string[] imports)
				: base(name, imports)
			{
				m_log = log;
				m_configure = configure;
			}

			protected override void OnConfigure(IServiceProvider imports, ServiceCollection exports, CancellationToken ct)
			{
				m_log.Add("configure " + this.Name);
				m_configure?.Invoke(imports, exports);
			}

			protected override Task OnStartAsync(IServiceProvider env, CancellationToken ct)
			{
				lock (m_log) m_log.Add("start " + this.Name);
				return Task.CompletedTask;
			}

			protected override Task OnStopAsync(IServiceProvider env, CancellationToken ct)
			{
				lock (m_log) m_log.Add("stop " + this.Name);
				return Task.CompletedTask;
			}
		}

		[Fact]
		public async Task Modules_Start_After_Their_Imports_And_See_Their_Exports()
		{
			var log = new List<string>();
			Settings seen = null;
			// "web" is listed before "config" but imports it, so the order of the list is not the
			// start order.
			var builder = new ApplicationHostBuilder
			{
				new Module("web", log, (imports, _) => seen = (Settings) imports.GetService(typeof(Settings)), "config"),
				new Module("config", log, (_, exports) => exports.AddSingleton(typeof(Settings), new Settings())),
			};
			var host = builder.BuildApplication();

			var services = await host.StartAsync(false, CancellationToken.None);
			Assert.NotNull(services);
			// Each module is configured and started before the next one is configured, which is
			// how "web" sees the Settings that "config" exported.
			Assert.Equal(new[] { "configure config", "start config", "configure web", "start web" }, log);
			Assert.NotNull(seen);

			log.Clear();
			await host.StopAsync(CancellationToken.None);
			Assert.Equal(new[] { "stop web", "stop config" }, log);
			// Once stopped, the host has no service provider to give and throws.
			Assert.Throws<InvalidOperationException>(() => host.Services);
		}

		private sealed class Session { }

		private sealed class Request
		{
			public readonly Session Session;

			public Request(Session session) => Session = session;
		}

		[Fact]
		public async Task A_Failed_Start_Stops_The_Modules_Already_Started()
		{
			var log = new List<string>();
			var host = new ApplicationHostBuilder
			{
				new Module("web", log, (_, _) => throw new InvalidOperationException("bad config"), "config"),
				new Module("config", log, null),
			}.BuildApplication();

			await Assert.ThrowsAsync<InvalidOperationException>(() => host.StartAsync(false, CancellationToken.None));
			// "config" is stopped after the failure; "web" was never started, so it is never
			// stopped.
			Assert.Equal(new[] { "configure config", "start config", "configure web", "stop config" }, log);
		}

		[Fact]
		public async Task A_Scope_Resolves_A_Scoped_Service_That_Needs_Another()
		{
			var host = new ApplicationHostBuilder
			{
				new Module("session", new List<string>(), (_, exports) =>
				{
					// Both services are scoped and Request's constructor needs a Session, so
					// within one scope the Session injected into the Request is the one the scope
					// hands out directly.
					exports.Add(ServiceDescriptor.Scoped<Session, Session>());
					exports.Add(ServiceDescriptor.Scoped<Request, Request>());
				}),
			}.BuildApplication();
			var services = await host.StartAsync(false, CancellationToken.None);

			using (var scope = ((IServiceScopeFactory) services.GetService(typeof(IServiceScopeFactory))).CreateScope())
			{
				var request = (Request) scope.ServiceProvider.GetService(typeof(Request));
				Assert.Same(scope.ServiceProvider.GetService(typeof(Session)), request.Session);
			}
			await host.StopAsync(CancellationToken.None);
		}

		[Fact]
		public void Missing_Imports_And_Duplicate_Names_Are_Refused()
		{
			var log = new List<string>();
			// A module importing an unregistered name fails when the host is built, while two
			// modules of the same name fail with an ArgumentException.
			Assert.Throws<InvalidOperationException>(() => new ApplicationHost(new[] { new Module("web", log, null, "config") }));
			Assert.Throws<ArgumentException>(() => new ApplicationHost(new[] { new Module("web", log, null), new Module("web", log, null) }));
			Assert.Null(new ApplicationHost(new[] { new Module("web", log, null) }).GetModule("config"));
		}
	}
}
