/*
 * Composes the authentication part of the XML configuration. An outer builder holds the default
 * authority and lease settings plus up to five optional plug-in section builders, and its
 * AppendXml writes the shared fields first, then has each assigned section append its own element
 * inside the same parent. Sections are attached either whole through the With methods or built in
 * place through the Configure methods, which reuse a section already assigned. Every builder here
 * reports its TypeName as both item type and item key, so each one is a single keyed item.
 */
using System;
using Renvolia.Serialization.Xml;
using Renvolia.Diagnostics.Contracts;

#nullable enable

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class AuthenticationBuilder : IConfigurationBuilder
	{

		public const string TypeName = "authentication";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public string DefaultAuthority { get; set; } = "NTLMAUTH";

		/// <summary>
		/// The defaults give a user lease of 10 with unit "m" and an admin lease of 2 with unit
		/// "h". Each number is written together with its unit string, so changing one without the
		/// other changes the meaning of the output.
		/// </summary>
		public int LeaseTime { get; set; } = 10;

		public string LeaseTimeUnit { get; set; } = "m";

		public int AdminLeaseTime { get; set; } = 2;

		public string AdminLeaseTimeUnit { get; set; } = "h";

		public AuthenticationLdapConfigSectionBuilder? Ldap { get; set; }

		public AuthenticationAliasConfigSectionBuilder? Alias { get; set; }

		public AuthenticationSqlGenConfigSectionBuilder? SqlGen { get; set; }

		public AuthenticationCardAuthConfigSectionBuilder? CardAuth { get; set; }

		public AuthenticationSqlProxyAuthConfigSectionBuilder? SqlProxyAuth { get; set; }

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.WriteComment("Authentification plugins");
			// The element written here is "authentification", which differs from TypeName.
			// Renaming TypeName therefore changes the item type and key but not the XML element.
			builder.BeginElement("authentification");
			builder.WriteField("default-authority", this.DefaultAuthority);
			// The unit goes in as the value for the "unit" attribute and the number as the field
			// content, so the defaults yield a lease-time field with unit "m" and value 10.
			builder.WriteFieldWithAttribute("lease-time", "unit", this.LeaseTimeUnit, this.LeaseTime);
			builder.WriteFieldWithAttribute("lease-admin-time", "unit", this.AdminLeaseTimeUnit, this.AdminLeaseTime);
			// Sections are appended in this fixed order, whatever order they were set in, and a
			// null section contributes nothing. An empty builder therefore yields only the
			// authority and the two lease fields.
			this.Ldap?.AppendXml(builder);
			this.Alias?.AppendXml(builder);
			this.SqlGen?.AppendXml(builder);
			this.CardAuth?.AppendXml(builder);
			this.SqlProxyAuth?.AppendXml(builder);
			builder.EndElement("authentification");
		}

		/// <summary>
		/// Replaces any section already assigned, which drops earlier edits to it. The argument is
		/// checked with Contract.NotNull before being stored, and the builder is returned for
		/// chaining.
		/// </summary>
		public AuthenticationBuilder WithLdap(AuthenticationLdapConfigSectionBuilder ldap)
		{
			Contract.NotNull(ldap);
			this.Ldap = ldap;
			return this;
		}

		/// <summary>
		/// The callback edits the current section, or a new default one when none is set, so
		/// repeated calls accumulate onto the same object. The section is stored only after the
		/// callback returns: if the callback throws, a freshly created section is not kept, but
		/// edits already made to an existing section remain.
		/// </summary>
		public AuthenticationBuilder ConfigureLdap(Action<AuthenticationLdapConfigSectionBuilder> configure)
		{
			var ldap = this.Ldap ?? new AuthenticationLdapConfigSectionBuilder();
			configure(ldap);
			this.Ldap = ldap;
			return this;
		}

		public AuthenticationBuilder WithAlias(AuthenticationAliasConfigSectionBuilder @alias)
		{
			Contract.NotNull(@alias);
			this.Alias = @alias;
			return this;
		}

		public AuthenticationBuilder ConfigureAlias(Action<AuthenticationAliasConfigSectionBuilder> configure)
		{
			var ldap = this.Alias ?? new AuthenticationAliasConfigSectionBuilder();
			configure(ldap);
			this.Alias = ldap;
			return this;
		}

		public AuthenticationBuilder WithSqlGen(AuthenticationSqlGenConfigSectionBuilder sqlgen)
		{
			Contract.NotNull(sqlgen);
			this.SqlGen = sqlgen;
			return this;
		}

		public AuthenticationBuilder ConfigureSqlGen(Action<AuthenticationSqlGenConfigSectionBuilder> configure)
		{
			var sqlgen = this.SqlGen ?? new AuthenticationSqlGenConfigSectionBuilder();
			configure(sqlgen);
			this.SqlGen = sqlgen;
			return this;
		}

		public AuthenticationBuilder WithCardAuth(AuthenticationCardAuthConfigSectionBuilder cardauth)
		{
			Contract.NotNull(cardauth);
			this.CardAuth = cardauth;
			return this;
		}

		public AuthenticationBuilder ConfigureCardAuth(Action<AuthenticationCardAuthConfigSectionBuilder> configure)
		{
			var cardauth = this.CardAuth ?? new AuthenticationCardAuthConfigSectionBuilder();
			configure(cardauth);
			this.CardAuth = cardauth;
			return this;
		}

		public AuthenticationBuilder WithSqlProxyAuth(AuthenticationSqlProxyAuthConfigSectionBuilder sqlproxy)
		{
			Contract.NotNull(sqlproxy);
			this.SqlProxyAuth = sqlproxy;
			return this;
		}

		public AuthenticationBuilder ConfigureSqlProxyAuth(Action<AuthenticationSqlProxyAuthConfigSectionBuilder> configure)
		{
			var sqlproxy = this.SqlProxyAuth ?? new AuthenticationSqlProxyAuthConfigSectionBuilder();
			configure(sqlproxy);
			this.SqlProxyAuth = sqlproxy;
			return this;
		}

	}

	/// <summary>
	/// Writes five boolean LDAP flags inside a ldap-config element. Only logon-failure auditing is
	/// on by default; every debug flag and success auditing start off.
	/// </summary>
	public sealed class AuthenticationLdapConfigSectionBuilder : IConfigurationBuilder
	{

		public const string TypeName = "ldap-config";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public bool DebugGroups { get; set; }

		public bool DebugUsers { get; set; }

		public bool DebugSearch { get; set; }

		public bool AuditLogonFailures { get; set; } = true;

		public bool AuditLogonSuccess { get; set; }

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement(TypeName);
			builder.WriteField("ldap-debug-groups", this.DebugGroups);
			builder.WriteField("ldap-debug-users", this.DebugUsers);
			builder.WriteField("ldap-debug-search", this.DebugSearch);
			builder.WriteField("ldap-audit-logon-failures", this.AuditLogonFailures);
			builder.WriteField("ldap-audit-logon-success", this.AuditLogonSuccess);
			builder.EndElement(TypeName);
		}
	}

	/// <summary>
	/// Has the same element-with-flags shape as the LDAP section, limited to the two audit flags,
	/// with failure auditing on by default.
	/// </summary>
	public sealed class AuthenticationAliasConfigSectionBuilder : IConfigurationBuilder
	{

		public const string TypeName = "alias-config";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public bool AuditLogonFailures { get; set; } = true;

		public bool AuditLogonSuccess { get; set; }

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement(TypeName);
			builder.WriteField("alias-audit-logon-failures", this.AuditLogonFailures);
			builder.WriteField("alias-audit-logon-success", this.AuditLogonSuccess);
			builder.EndElement(TypeName);
		}
	}

	public sealed class AuthenticationSqlGenConfigSectionBuilder : IConfigurationBuilder
	{

		public const string TypeName = "sqlgen-config";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public bool DebugGroups { get; set; }

		public bool DebugUsers { get; set; }

		public bool DebugSql { get; set; }

		public void AppendXml(CrystalXmlBuilder builder)
		{
			// DebugSql is written before the groups and users flags, so the XML order does not
			// follow the order in which the properties are declared.
			builder.BeginElement(TypeName);
			builder.WriteField("sqlgen-debug-sql", this.DebugSql);
			builder.WriteField("sqlgen-debug-groups", this.DebugGroups);
			builder.WriteField("sqlgen-debug-users", this.DebugUsers);
			builder.EndElement(TypeName);
		}
	}

	/// <summary>
	/// Carries a single debug flag. The sql-proxy section below has the same shape under its own
	/// element and field names.
	/// </summary>
	public sealed class AuthenticationCardAuthConfigSectionBuilder : IConfigurationBuilder
	{

		public const string TypeName = "cardauth-config";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public bool DebugSql { get; set; }

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement(TypeName);
			builder.WriteField("cardauth-debug-sql", this.DebugSql);
			builder.EndElement(TypeName);
		}
	}

	public sealed class AuthenticationSqlProxyAuthConfigSectionBuilder : IConfigurationBuilder
	{

		public const string TypeName = "sqlproxyauth-config";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public bool DebugSql { get; set; }

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement(TypeName);
			builder.WriteField("sqlproxyauth-debug-sql", this.DebugSql);
			builder.EndElement(TypeName);
		}
	}

}
