/*
 * Carries the rendering settings that the graph image methods hand to the GraphHelper renderers:
 * canvas width and height, background and culture, plus working hours and weekend days for the
 * pages graph. The constructors set only these values, so Style and IsDemo stay at their defaults
 * unless they are assigned afterwards.
 */
namespace Renvolia.Monitoring.Reporting
{
	using Renvolia.Data;

	/// <summary>Contient les paramètres utilisés pour le rendu d'un graphique</summary>
	public sealed class GraphContext
	{

		public string Background { get; set; }

		public int Width { get; set; }

		public int Height { get; set; }

		public string Style { get; set; }

		public string Culture { get; set; }

		public bool IsDemo { get; set; }

		public string WorkingHours { get; set; }

		public WeekEndDays WeekendDays { get; set; }

		public GraphContext(int width, int height, string background, string culture)
		{
			this.Width = width;
			this.Height = height;
			this.Background = background;
			this.Culture = culture;
		}

		public GraphContext(int width, int height, string background, string culture, string workingHours, WeekEndDays weekendDays)
		{
			this.Width = width;
			this.Height = height;
			this.Background = background;
			this.Culture = culture;
			this.WorkingHours = workingHours;
			this.WeekendDays = weekendDays;
		}

	}
}
