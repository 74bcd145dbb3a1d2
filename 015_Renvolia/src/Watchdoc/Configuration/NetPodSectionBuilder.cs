using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>Builder which configures the NetPOD of an SpoolMonitor instance</summary>
	public class NetPodSectionBuilder<TBuilder> : NetPodSectionBuilder
		where TBuilder : NetPodSectionBuilder<TBuilder>
	{
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
		}

		/// <summary>Activer la compatibilité pour le module Watchdoc Entreprise Server</summary>
		public TBuilder WithWesProfile(string profile, string? boxid = null, string? tracesPath = null)
		{
			// BoxId keeps its previous value when boxid is null. The traces path is always
			// replaced, even by null.
			this.Enabled = true;
			this.Profile = profile;
			if (boxid != null) this.BoxId = boxid;
			this.WesTracesPath = tracesPath;
			// Casting to TBuilder lets chained calls keep the derived type.
			return (TBuilder) this;
		}

		/// <summary>Disable la compatibilité avec Watchdoc Entreprise Server, si elle était en place au départ</summary>
		public TBuilder Disabled()
		{
			this.Enabled = false;
			return (TBuilder) this; 
		}
	}

}
