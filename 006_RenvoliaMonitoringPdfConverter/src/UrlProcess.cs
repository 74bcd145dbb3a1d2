namespace Renvolia.Monitoring.PdfConverter
{
	using System;
	using System.Collections.Generic;
	using Renvolia.Serialization;

	/// <summary>Représentation de l'objet à passé au générateur de PDF</summary>
	public sealed class UrlProcess
	{
		/// <summary>
		/// This is the key under which the orientation is stored in Parameters.
		/// </summary>
		public const string IS_LANDSCAPE_PARAM = "IsLandscape";

		public string? Id { get; set; }

		/// <summary>Contenu du père</summary>
		public string? Content { get; set; }

		/// <summary>Contenu du header</summary>
		public string? Header { get; set; }

		/// <summary>Contenu du footer.</summary>
		/// <remarks>
		/// Le footer est buggé sur la version 0.12.3.2. Plus il y a de div/tr/td dans le fotter et plus le footer remonte laissant un blob blanc inexploitable tout en bas.
		/// <br/>Attention à ce problème avant de réactiver le footer pour un autre rapport.
		/// </remarks>
		[Obsolete("Le footer est buggé sur la version 0.12.3.2. Plus il y a de div/tr/td dans le fotter et plus le footer remonte laissant un blob blanc inexploitable tout en bas")]
		public string? Footer { get; set; }

		private Dictionary<string, object?> Parameters { get; } = new Dictionary<string, object?>();

		public bool IsLandscape
		{
			// A missing key reads as false. The stored value is unboxed to bool, so only bool
			// values may be put under this key.
			get => this.Parameters.ContainsKey(IS_LANDSCAPE_PARAM) && (bool) this.Parameters[IS_LANDSCAPE_PARAM]!;
			set => this.Parameters[IS_LANDSCAPE_PARAM] = value;
		}

	}

}
