/*
 * Base for domain configuration templates. AppendXml first runs Validate, then writes a single
 * domain element that holds the domain-info output followed by the subclass's AppendXmlCore
 * output, so DomainInfo must be set before writing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{

	/// <summary>Base class for all objects that describe the configuration XML document for a Domain</summary>
	[DebuggerDisplay("Domain={DomainInfo.Id}")]
	public abstract class DomainBuilder : IConfigurationBuilder
	{

		public DomainInfoBuilder? DomainInfo { get; set; }

		public string ItemType => "domain";

		public string GetItemKey()
		{
			return this.DomainInfo!.Id!;
		}

		public virtual IEnumerable<string> Validate()
		{
			if (this.DomainInfo == null)
			{
				yield return "DomainInfo:missing";
			}
		}

		public bool TryValidate(out string error)
		{
			error = string.Join(";", Validate());

			// Returns true when at least one error was found: with no DomainInfo it returns true
			// and error is "DomainInfo:missing", which makes AppendXml throw.
			return error.Length != 0;
		}

		public void AppendXml(CrystalXmlBuilder builder)
		{
			if (this.TryValidate(out var error))
			{
				throw new InvalidOperationException($"The configuration template for {this.GetType().Name} is not valid: {error}");
			}

			builder.BeginElement("domain");
			this.DomainInfo!.AppendXml(builder);
			AppendXmlCore(builder);
			builder.EndElement("domain");
		}

		protected abstract void AppendXmlCore(CrystalXmlBuilder builder);

	}

}
