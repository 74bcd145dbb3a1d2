namespace Renvolia.Watchdoc.Configuration
{
	using System;
	using System.Collections.Generic;
	using System.Net;
	using Renvolia.Serialization.Xml;

	/// <summary>
	/// All four sections are created eagerly by the property initializers, so AppendXml on a new
	/// instance writes every section with its default values.
	/// </summary>
	public class DspBuilder : IConfigurationBuilder
	{
		public const string TypeName = "dsp";

		/// <summary>
		/// These are explicit interface members, reachable only through an IConfigurationBuilder
		/// reference. The key is the constant "dsp", so every instance reports the same key.
		/// </summary>
		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey()
		{
			return TypeName;
		}

		public HttpServerBuilder Web { get; set; } = new();

		public IppServerBuilder Ipp { get; set; } = new();

		public LdapServerBuilder Ldap { get; set; } = new();

		public TcpConvBuilder TcpConv { get; set; } = new();

		/// <summary>
		/// Turns the web section off but keeps its ports, certificate and proxy settings. Calling
		/// ConfigureWebServer later turns it back on with those values intact.
		/// </summary>
		public DspBuilder DisableWebServer()
		{
			var web = this.Web ?? new HttpServerBuilder();
			web.Enabled = false;
			this.Web = web;
			return this;
		}

		/// <summary>
		/// Enabled is set to true before the callback runs, so a callback that sets Enabled to
		/// false still wins. Passing no callback just enables the section.
		/// </summary>
		public DspBuilder ConfigureWebServer(Action<HttpServerBuilder>? configure = null)
		{
			var web = this.Web ?? new HttpServerBuilder();
			web.Enabled = true;
			configure?.Invoke(web);
			this.Web = web;
			return this;
		}

		public DspBuilder DisableIppServer()
		{
			this.Ipp.Enabled = false;
			return this;
		}

		/// <summary>
		/// Only the Enabled flag changes; the other IPP settings keep their values.
		/// WithIppServer(false) has the same effect as DisableIppServer.
		/// </summary>
		public DspBuilder WithIppServer(bool enabled = true)
		{
			this.Ipp.Enabled = enabled;
			return this;
		}

		/// <summary>
		/// Sets ReverseProxy and appends "*" to the trusted proxy list. Each call appends another
		/// entry, so two calls leave two "*" items.
		/// </summary>
		public DspBuilder WithReverseProxyTrustEveryone()
		{
			this.Web.ReverseProxy = true;
			this.Web.TrustedProxies.Add("*");
			return this;
		}

		/// <summary>
		/// Appends to the existing list rather than replacing it. Proxies added by earlier calls
		/// stay, so it is not a way to reset the list.
		/// </summary>
		public DspBuilder WithReverseProxy(List<string> trustedProxies)
		{
			this.Web.ReverseProxy = true;
			this.Web.TrustedProxies.AddRange(trustedProxies);
			return this;
		}

		public DspBuilder ConfigureIppServer(Action<IppServerBuilder>? configure = null)
		{
			var ipp = this.Ipp ?? new IppServerBuilder();
			ipp.Enabled = true;
			configure?.Invoke(ipp);
			this.Ipp = ipp;
			return this;
		}

		public DspBuilder DisableLdapServer()
		{
			this.Ldap.Enabled = false;
			return this;
		}

		public DspBuilder WithLdapServer(bool enabled = true)
		{
			this.Ldap.Enabled = enabled;
			return this;
		}

		public DspBuilder ConfigureLdapServer(Action<LdapServerBuilder>? configure = null)
		{
			var ldap = this.Ldap ?? new LdapServerBuilder();
			ldap.Enabled = true;
			configure?.Invoke(ldap);
			this.Ldap = ldap;
			return this;
		}

		public DspBuilder DisableTcpConvServer()
		{
			this.TcpConv.Enabled = false;
			return this;
		}

		public DspBuilder WithTcpConvServer(bool enabled = true)
		{
			this.TcpConv.Enabled = enabled;
			return this;
		}

		public DspBuilder ConfigureTcpConvServer(Action<TcpConvBuilder>? configure = null)
		{
			var tcp = this.TcpConv ?? new TcpConvBuilder();
			tcp.Enabled = true;
			configure?.Invoke(tcp);
			this.TcpConv = tcp;
			return this;
		}

		/// <summary>
		/// A 'DSP Server' comment is written before the opening element.
		/// </summary>
		public void AppendXml(CrystalXmlBuilder builder)
		{
			// Sections are written inside 'dsp' in the order web, ipp, ldap, tcpconv. A null section is
			// left out.
			builder.WriteComment("DSP Server");
			builder.BeginElement(TypeName);
			this.Web?.AppendXml(builder);
			this.Ipp?.AppendXml(builder);
			this.Ldap?.AppendXml(builder);
			this.TcpConv?.AppendXml(builder);
			builder.EndElement(TypeName);
		}
	}

	/// <summary>
	/// Unlike the other section builders, Enabled defaults to true here.
	/// </summary>
	public sealed class HttpServerBuilder : IConfigurationBuilder
	{
		public const string TypeName = "http-server";

		public const int DefaultWebSecurePort = 5753;
		public const int DefaultWebInsecurePort = 5754;
		public const string DefaultCertificateId = "http-server";

		public string ItemType => TypeName;

		public string GetItemKey()
		{
			return TypeName;
		}

		public bool Enabled { get; set; } = true;

		public int WebSecurePort { get; set; } = DefaultWebSecurePort;

		public int WebInsecurePort { get; set; } = DefaultWebInsecurePort;

		public bool EnableWebLog { get; set; } = true;

		public string WebLogPath { get; set; } = "%logs%/DSP/";

		/// <summary>
		/// When this is null, AppendXml writes no 'server-bind-address' field at all.
		/// </summary>
		public IPAddress? WebBindAddress { get; set; }

		/// <summary>
		/// Written as 'ssl-only'. The plain port is still written whatever this value is.
		/// </summary>
		public bool DisableInsecureAccess { get; set; }

		public bool EnableWebPacketDump { get; set; }

		public bool AllowKeepAlive { get; set; } = true;

		public string CertificateId { get; set; } = DefaultCertificateId;

		public List<string> CertificateAltNames { get; set; } = new();

		public bool SecurityUseSystem { get; set; } = false;

		public bool SecurityAllowSsl3 { get; set; } = false;

		public bool SecurityAllowTls10 { get; set; } = true;

		public bool SecurityAllowTls11 { get; set; } = true;

		public bool SecurityAllowTls12 { get; set; } = true;

		public bool SecurityAllowTls13 { get; set; } = false;

		public bool ReverseProxy { get; set; }

		public List<string> TrustedProxies { get; set; } = new();

		/// <summary>
		/// The web element always carries the same fixed values for optimize-lan,
		/// optimize-mass-clients and allow-auto-compression; none of these can be changed through
		/// properties.
		/// </summary>
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement("web");
			builder.WriteField("server-enabled", this.Enabled);
			if (this.WebBindAddress != null)
			{
				builder.WriteField("server-bind-address", this.WebBindAddress.ToString());
			}
			builder.WriteField("server-port", this.WebSecurePort);
			builder.WriteField("ssl-only", this.DisableInsecureAccess);
			builder.WriteField("plain-port", this.WebInsecurePort);
			builder.WriteField("log-enabled", this.EnableWebLog);
			builder.WriteField("log-path", this.WebLogPath);
			builder.WriteField("packet-dump-enabled", this.EnableWebPacketDump);
			builder.WriteField("optimize-lan", true);
			builder.WriteField("optimize-mass-clients", false);
			builder.WriteField("allow-keep-alive", this.AllowKeepAlive);
			builder.WriteField("allow-auto-compression", true);
			builder.WriteField("ssl-certificate", this.CertificateId);
			// Alternative names are joined with ';', so ["a", "b"] becomes "a;b". An empty or null
			// list passes null as the value.
			builder.WriteField("ssl-certificate-alt-names", this.CertificateAltNames?.Count > 0 ? string.Join(";", this.CertificateAltNames) : null);

			builder.BeginElement("ssl-protocols");
			builder.WriteField("use-system", this.SecurityUseSystem);
			// When use-system is true, only that flag appears inside 'ssl-protocols' and the five
			// per-protocol flags are left out.
			if (!this.SecurityUseSystem)
			{
				builder.WriteField("ssl3", this.SecurityAllowSsl3);
				builder.WriteField("tls10", this.SecurityAllowTls10);
				builder.WriteField("tls11", this.SecurityAllowTls11);
				builder.WriteField("tls12", this.SecurityAllowTls12);
				builder.WriteField("tls13", this.SecurityAllowTls13);
			}
			builder.EndElement("ssl-protocols");

			builder.WriteField("reverse-proxy", this.ReverseProxy);
			// The 'reverse-proxy' flag is always written, but 'trusted-proxies' appears only when
			// the list has at least one entry, with one 'trusted-proxy' field per entry in list
			// order.
			if (this.TrustedProxies.Count > 0)
			{
				builder.BeginElement("trusted-proxies");
				foreach (var proxy in this.TrustedProxies)
				{
					builder.WriteField("trusted-proxy", proxy);
				}
				builder.EndElement("trusted-proxies");
			}

			builder.EndElement("web");
		}

	}

	public class LdapServerBuilder : IConfigurationBuilder
	{
		public const string TypeName = "ldap-server";

		public string ItemType => TypeName;

		public string GetItemKey()
		{
			return TypeName;
		}

		public bool Enabled { get; set; }

		/// <summary>
		/// Enabled defaults to false, so this port only matters once the LDAP section is enabled.
		/// </summary>
		public int Port { get; set; } = 5389;

		public string CardSearchAttribute { get; set; } = "eBMUserCard";

		public string PinSearchAttribute { get; set; } = "eBMUserPin";

		public bool DumpPacket { get; set; }

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement("ldap");
			builder.WriteField("server-enabled", this.Enabled);
			builder.WriteField("server-port", this.Port);
			builder.WriteField("card-search-attribute", this.CardSearchAttribute);
			builder.WriteField("pin-search-attribute", this.PinSearchAttribute);
			builder.WriteField("dump-packet-enabled", this.DumpPacket);
			builder.EndElement("ldap");
		}

	}

	public class TcpConvBuilder : IConfigurationBuilder
	{
		public const string TypeName = "tcp-conv";

		public string ItemType => TypeName;

		public string GetItemKey()
		{
			return TypeName;
		}

		public bool Enabled { get; set; }

		public int Port { get; set; } = 5752;

		/// <summary>
		/// The three nullable settings go through WriteFieldMaybe instead of WriteField. Null means
		/// the value was never set by the caller.
		/// </summary>
		public int? DefaultTimeoutSec { get; set; }

		public int? MaxConnections { get; set; }

		public int? ReceiveBufferSize { get; set; }

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement("tcpconv");
			builder.WriteField("server-enabled", this.Enabled);
			builder.WriteField("server-port", this.Port);
			builder.WriteFieldMaybe("timeout", this.DefaultTimeoutSec);
			builder.WriteFieldMaybe("max-connections", this.MaxConnections);
			builder.WriteFieldMaybe("receive-buffer-size", this.ReceiveBufferSize);
			builder.EndElement("tcpconv");
		}
	}

	public class IppServerBuilder : IConfigurationBuilder
	{
		public const string TypeName = "ipp-server";

		public string ItemType => TypeName;

		public string GetItemKey()
		{
			return TypeName;
		}

		public bool Enabled { get; set; }

		public bool EnablePacketDump { get; set; }

		public string LogPath { get; set; } = "%logs%/IPP/";

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement("ipp");
			builder.WriteField("server-enabled", this.Enabled);
			builder.WriteField("packet-dump-enabled", this.EnablePacketDump);
			builder.WriteField("log-path", this.LogPath);
			builder.EndElement("ipp");
		}
	}

}
