/*
 * Represents a single standalone server reached over HTTP(S), holding no domain data. The
 * constructor creates the proxy, and LoadInfos fetches and caches the server descriptor that Id,
 * Guid and Name read. Before that call succeeds those three return null. Fields that only a local
 * server would have return null, false or an empty set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Servers.Proxies;

namespace Renvolia.Watchdoc.Servers
{
	[DebuggerDisplay("SINGLE, Uri={m_uri}")]
	public sealed class RemoteSingleView : ISingleServerView
	{

		private readonly Uri m_uri;
		private ISingleServerProxy m_proxy;
		/// <summary>
		/// Filled only by LoadInfos; it stays null until a fetch succeeds.
		/// </summary>
		private ServerDescriptor m_serverInfo;

		public ServerDescriptor GetCachedServerDescriptor()
		{
			return m_serverInfo;
		}

		public RemoteSingleView(Uri uri)
		{
			Contract.NotNull(uri, nameof(uri));

			m_uri = uri;
			m_proxy = new WatchdocSingleHttpProxy(this); // must be set before calling LoadInfos()
		}

		#region IServerView

		public string Id
		{
			[DebuggerStepThrough]
			get { return m_serverInfo?.Id; }
		}

		public string Guid
		{
			[DebuggerStepThrough]
			get { return m_serverInfo?.Guid; }
		}

		public string Name
		{
			// Falls back to Id, which is null too until LoadInfos has run.
			[DebuggerStepThrough]
			get { return m_serverInfo?.Name ?? Id; }
		}

		public Uri Uri
		{
			[DebuggerStepThrough]
			get { return m_uri; }
		}

		string IServerView.Version
		{
			[DebuggerStepThrough]
			get { return null; } // info n/a
		}

		string IServerView.Dns
		{
			[DebuggerStepThrough]
			get { return null; } // reverse DNS info n/a
		}

		string IServerView.DnsAlias
		{
			[DebuggerStepThrough]
			get { return null; } // DNS alias n/a
		}

		string IServerView.PublicAddress
		{
			[DebuggerStepThrough]
			get { return null; } // n/a for remote servers
		}

		string IServerView.GeoSite
		{
			[DebuggerStepThrough]
			get { return null; } // n/a for remote servers
		}

		HashSet<string> IServerView.Tags
		{
			// A new empty set on every read, so any edits by callers are lost.
			[DebuggerStepThrough]
			get { return new HashSet<string>(); } // n/a for remote servers
		}

		
		bool IServerView.IsAuthoritative
		{
			[DebuggerStepThrough]
			get { return false; }
		}
		
		bool IServerView.IsLocal
		{
			[DebuggerStepThrough]
			get { return false; }
		}

		public WatchdocServerType Type
		{
			[DebuggerStepThrough]
			get { return WatchdocServerType.Single; }
		}

		#endregion

		public ISingleServerProxy Proxy
		{
			get { return m_proxy; }
		}

		internal void LoadInfos()
		{
			if (m_proxy == null)
			{ // we need to rebuild our proxy

				m_serverInfo = null;
				// Lower-cased so that "HTTP" or "HTTPS" also match; any other scheme throws
				// NotSupportedException.
				switch (m_uri.Scheme.ToLowerInvariant())
				{
					case "http":
					case "https":
					{
						m_proxy = new WatchdocSingleHttpProxy(this);
						break;
					}
					default:
					{
						throw new NotSupportedException($"Doesn't know how to talk '{m_uri.Scheme}' with server at {m_uri}");
					}
				}
			}

			try
			{
				// grab the server info
				var si = m_proxy.GetServerDescriptor();
				// Replaces the earlier descriptor only when the fetch returned; on failure the old
				// value stays.
				m_serverInfo = si;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// Non-fatal errors are rethrown as InvalidOperationException naming the URI and
				// the inner type; fatal errors are not caught.
				throw new InvalidOperationException($"Failed to obtain server information from {m_uri} : [{e.GetType().Name}] {e.Message}", e);
			}
		}

	}

}
