/*
 * Collects named permission entries for device locking and writes them inside a customs element. A
 * null or empty list still yields an empty customs element.
 */
using System.Collections.Generic;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class HpOXPDDeviceLockingSectionBuilder : DeviceLockingSectionBuilder<HpOXPDDeviceLockingSectionBuilder>
	{
		public List<(bool Locked, string Name, string Value)> Permissions { get; set; }

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// With Permissions null, the lifted comparison is false, so both null and an empty
			// list take the else branch.
			if (this.Permissions?.Count > 0)
			{
				builder.BeginElement("customs");
				foreach (var item in this.Permissions)
				{
					builder.OpenElement("permission");
					builder.WriteAttribute("locked", item.Locked);
					builder.WriteAttribute("name", item.Name);
					builder.WriteAttribute("value", item.Value);
					builder.EndElement();
				}
				builder.EndElement("customs");
			}
			else
			{ // un seul permet de créer l'element sans fermeture => customs => <customs/>
				builder.OpenElement("customs");
				builder.EndElement();
			}
		}

		/// <summary>
		/// Adds one entry and creates the list on first use. Locked defaults to true, and the tuple
		/// is stored as (locked, name, value), which is not the parameter order.
		/// </summary>
		public HpOXPDDeviceLockingSectionBuilder AddPermission(string name, string value, bool locked = true)
		{
			Contract.NotNullOrEmpty(name, nameof(name));
			Contract.NotNullOrEmpty(value, nameof(value));
			(this.Permissions ??= new List<(bool, string, string)>()).Add((locked, name, value));
			return this;
		}
	}
}
