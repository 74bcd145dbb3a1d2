namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>Mode d'utilisation du pin code clavier</summary>
	public sealed class AuthKeyboardCodePin
	{
		/// <summary>Ne contrôle pas le pin code clavier</summary>
		public static readonly AuthKeyboardCodePin Empty = new AuthKeyboardCodePin(string.Empty);

		/// <summary>Utilise le mode de validation du pin code "virtuel"</summary>
		public static readonly AuthKeyboardCodePin Virtual = new AuthKeyboardCodePin("VIRTUAL");

		/// <summary>Utilise le mode de validation du pin code sur le panneau</summary>
		public static readonly AuthKeyboardCodePin Panel = new AuthKeyboardCodePin("PANEL");

		/// <summary>Constructeur</summary>
		private AuthKeyboardCodePin(string value)
		{
			this.Value = value;
		}

		/// <summary>Valeur de l'attribut</summary>
		public string Value { get; private set; }

		/// <summary>Conversion implicite en string</summary>
		public static implicit operator string(AuthKeyboardCodePin codepin)
		{
			// Callers can hand a null mode to string-typed APIs without a separate null check.
			return codepin?.Value ?? Empty.Value;
		}
	}

}
