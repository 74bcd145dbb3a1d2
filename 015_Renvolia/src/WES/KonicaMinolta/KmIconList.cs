namespace Renvolia.WES.KonicaMinolta
{
	using System.Collections.Generic;
	using Renvolia.WES.KonicaMinolta.OpenAPI;

	/// <summary>Icons uploaded with an application: its logo, and the common icons that it shows</summary>
	public sealed class KmIconList
	{
		/// <summary>An icon of the list, with the type, name and number that it is uploaded under</summary>
		public sealed class Entry
		{
			public KmIcon Icon { get; set; }
			public KmIconType Type { get; set; }
			public string Name { get; set; }
			public int Number { get; set; }
		}

		public List<Entry> Icons { get; } = new List<Entry>();

		public int Count => this.Icons.Count;

		public void AddApplicationLogo(KmIcon icon)
		{
			this.Icons.Add(new Entry { Icon = icon, Type = KmIconType.ApplicationLogo });
		}

		public void AddCommonIcon(KmIcon icon, string name, int number)
		{
			this.Icons.Add(new Entry { Icon = icon, Type = KmIconType.CommonIcon, Name = name, Number = number });
		}
	}
}
