namespace Renvolia.Monitoring.Reporting
{
	using System;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Drawing.Drawing2D;
	using System.IO;
	using Renvolia.Configuration;
	using Renvolia.Charting;
	using Renvolia.Charting.Renderers;
	using Renvolia.Globalization.Wml;
	using Renvolia.Serialization;
	using Renvolia.Tools;
	using Renvolia.Data;

	#region Pen : ?????? ........

	/// <summary>Helper methods and standard colors used to render graphs</summary>
	public static class GraphHelper
	{

		/// <summary>GDI+ Colors supported natively in HTML colors</summary>
		/// <remarks>http://msdn.microsoft.com/library/fr/default.asp?url=/library/fr/cpref/html/frlrfsystemdrawingcolorclasstopic.asp</remarks>
		public static class PenColors
		{
			/// <summary>Black</summary>
			public static readonly Color Text = ChartHelpers.GetHtmlColor("#000000");
			/// <summary>Gray</summary>
			public static readonly Color Axis = ChartHelpers.GetHtmlColor("#707070");
			/// <summary>Gray</summary>
			public static readonly Color Grads = ChartHelpers.GetHtmlColor("#808080");

			/// <summary>Primary color</summary>
			public static readonly Color Primary = ChartHelpers.GetHtmlColor("#FFC40A");
			/// <summary>Secondary color</summary>
			public static readonly Color Secondary = ChartHelpers.GetHtmlColor("#3C496D");
			/// <summary>... : some red</summary>
			public static readonly Color Tertiary = ChartHelpers.GetHtmlColor("#EF2929");
			/// <summary>... : gray</summary>
			public static readonly Color Other = ChartHelpers.GetHtmlColor("#888888");

			public static readonly Color PaleGray = ChartHelpers.GetHtmlColor("#888888");	//"rgb(136, 136, 136)"
			public static readonly Color PaleRed = ChartHelpers.GetHtmlColor("#FF8080");	//"rgb(255, 128, 128)"
			public static readonly Color PaleGreen = ChartHelpers.GetHtmlColor("#7CAE6A");	//"rgb(124, 174, 106)"
			public static readonly Color PaleBlue = ChartHelpers.GetHtmlColor("#6A7CAE");	//"rgb(106, 124, 174)"
			public static readonly Color PaleYellow = ChartHelpers.GetHtmlColor("#F0D040");	//"rgb(240, 208, 64)"
			public static readonly Color PaleOrange = ChartHelpers.GetHtmlColor("#FFB070");	//"rgb(255, 176, 112)"
			public static readonly Color PaleViolet = ChartHelpers.GetHtmlColor("#AE6AAE");	//"rgb(174, 106, 174)"
			public static readonly Color PaleOlive = ChartHelpers.GetHtmlColor("#B5C050");	//"rgb(181, 192, 80)"

			public static readonly Color Gray = ChartHelpers.GetHtmlColor("#888A85");
			public static readonly Color Red = ChartHelpers.GetHtmlColor("#CC0000");
			public static readonly Color Green = ChartHelpers.GetHtmlColor("#73D216");
			public static readonly Color Blue = ChartHelpers.GetHtmlColor("#3465A4");
			public static readonly Color Yellow = ChartHelpers.GetHtmlColor("#EED400");
			public static readonly Color Orange = ChartHelpers.GetHtmlColor("#F59900");
			public static readonly Color Violet = ChartHelpers.GetHtmlColor("#75507B");
			public static readonly Color Olive = ChartHelpers.GetHtmlColor("#5E6907");
			public static readonly Color PureBlack = ChartHelpers.GetHtmlColor("#3B3E48");
			public static readonly Color PureCyan = ChartHelpers.GetHtmlColor("#00CCE5");
			public static readonly Color PureMagenta = ChartHelpers.GetHtmlColor("#E5009D");
			public static readonly Color PureYellow = ChartHelpers.GetHtmlColor("#E5CF00");
		}

		/// <summary>GDI+ Brushes supported natively in HTML colors</summary>
		public static class BrushColors
		{
			/// <summary>Primary Color</summary>
			public static readonly Color Primary = ChartHelpers.GetHtmlColor("#FFF890");	//"rgb(255, 248, 144)"
			/// <summary>Secondary Color</summary>
			public static readonly Color Secondary = ChartHelpers.GetHtmlColor("#B0D0F8");	//"rgb(176, 208, 248)"
			/// <summary>... : some red</summary>
			public static readonly Color Tertiary = ChartHelpers.GetHtmlColor("#FF6060");	//"rgb(255, 96, 96)"
			/// <summary>... : a clear gray</summary>
			public static readonly Color Other = ChartHelpers.GetHtmlColor("#E0E0E8");	//"rgb(224, 224, 232)"

			public static readonly Color PaleGray1 = ChartHelpers.GetHtmlColor("#E0E0E8");	//"rgb(224, 224, 232)"
			public static readonly Color PaleGray2 = ChartHelpers.GetHtmlColor("#D0D0D8");	//"rgb(208, 208, 216)"
			public static readonly Color PaleRed1 = ChartHelpers.GetHtmlColor("#FFB8B8");	//"rgb(255, 184, 184)"
			public static readonly Color PaleRed2 = ChartHelpers.GetHtmlColor("#FF6060");	//"rgb(255, 96, 96)"
			public static readonly Color PaleGreen1 = ChartHelpers.GetHtmlColor("#F6FBF5");	//"rgb(246, 251, 245)"
			public static readonly Color PaleGreen2 = ChartHelpers.GetHtmlColor("#E0F0DC");	//"rgb(224, 240, 220)"
			public static readonly Color PaleBlue1 = ChartHelpers.GetHtmlColor("#F5F6FB");	//"rgb(245, 246, 251)"
			public static readonly Color PaleBlue2 = ChartHelpers.GetHtmlColor("#D8E0F0");	//"rgb(216, 224, 240)"
			public static readonly Color PaleYellow1 = ChartHelpers.GetHtmlColor("#FFFDF4");	//"rgb(255, 253, 244)"
			public static readonly Color PaleYellow2 = ChartHelpers.GetHtmlColor("#FFFBB0");	//"rgb(255, 251, 176)"
			public static readonly Color PaleOrange1 = ChartHelpers.GetHtmlColor("#FFF8F6");	//"rgb(255, 248, 246)"
			public static readonly Color PaleOrange2 = ChartHelpers.GetHtmlColor("#FFE0A0");	//"rgb(255, 224, 160)"
			public static readonly Color PaleViolet1 = ChartHelpers.GetHtmlColor("#F1EAF6");	//"rgb(241, 234, 246)"
			public static readonly Color PaleViolet2 = ChartHelpers.GetHtmlColor("#E6C8EA");	//"rgb(230, 200, 234)"
			public static readonly Color PaleOlive1 = ChartHelpers.GetHtmlColor("#EEF1D7");	//"rgb(238, 241, 215)"
			public static readonly Color PaleOlive2 = ChartHelpers.GetHtmlColor("#D3DA96");	//"rgb(211, 218, 150)"

			public static readonly Color Gray1 = ChartHelpers.GetHtmlColor("#D3D7CF");
			public static readonly Color Gray2 = ChartHelpers.GetHtmlColor("#BABDB6");
			public static readonly Color Red1 = ChartHelpers.GetHtmlColor("#F68080");
			public static readonly Color Red2 = ChartHelpers.GetHtmlColor("#EF2929");
			public static readonly Color Green1 = ChartHelpers.GetHtmlColor("#B9EE86");
			public static readonly Color Green2 = ChartHelpers.GetHtmlColor("#8AE234");
			public static readonly Color Blue1 = ChartHelpers.GetHtmlColor("#B8D0E8");
			public static readonly Color Blue2 = ChartHelpers.GetHtmlColor("#729FCF");
			public static readonly Color Yellow1 = ChartHelpers.GetHtmlColor("#FEF5AC");
			public static readonly Color Yellow2 = ChartHelpers.GetHtmlColor("#FCE94F");
			public static readonly Color Orange1 = ChartHelpers.GetHtmlColor("#FED59A");
			public static readonly Color Orange2 = ChartHelpers.GetHtmlColor("#FCAF3E");
			public static readonly Color Violet1 = ChartHelpers.GetHtmlColor("#D2B8CF");
			public static readonly Color Violet2 = ChartHelpers.GetHtmlColor("#AD7FA8");
			public static readonly Color Olive1 = ChartHelpers.GetHtmlColor("#D3DA96");
			public static readonly Color Olive2 = ChartHelpers.GetHtmlColor("#B5C050");
			public static readonly Color PureBlack1 = ChartHelpers.GetHtmlColor("#000000");
			public static readonly Color PureBlack2 = ChartHelpers.GetHtmlColor("#444E59");
			public static readonly Color PureCyan1 = ChartHelpers.GetHtmlColor("#00EFF4");
			public static readonly Color PureCyan2 = ChartHelpers.GetHtmlColor("#41FDFF");
			public static readonly Color PureMagenta1 = ChartHelpers.GetHtmlColor("#F400BE");
			public static readonly Color PureMagenta2 = ChartHelpers.GetHtmlColor("#FF41D5");
			public static readonly Color PureYellow1 = ChartHelpers.GetHtmlColor("#F4C500");
			public static readonly Color PureYellow2 = ChartHelpers.GetHtmlColor("#FFD941");
		}

		/// <summary>Couleurs utilisées pour afficher les données journalière</summary>
		public static class DailyColors
		{
			/// <summary>
			/// Outlines use alpha 192 and fills use alpha 96, so overlapping dots stay
			/// distinguishable.
			/// </summary>
			private const int DrawAlpha = 192;
			private const int FillAlpha = 96;
			/// <summary>
			/// These indexes must match the element order in CreatePens and CreateBrushes.
			/// </summary>
			public const int IndexBlack = 0;
			public const int IndexBlue = 1;
			public const int IndexGray = 2;
			public const int IndexOrange = 3;
			public const int IndexRed = 4;
			public const int IndexViolet = 5;
			public static readonly Color DrawBlack = Color.FromArgb(DrawAlpha, Color.Black);
			public static readonly Color DrawRed = Color.FromArgb(DrawAlpha, Color.Red);
			public static readonly Color DrawOrange = Color.FromArgb(DrawAlpha, Color.Orange);
			public static readonly Color DrawGray = Color.FromArgb(DrawAlpha, Color.Gray);
			public static readonly Color DrawBlue = Color.FromArgb(DrawAlpha, Color.Blue);
			public static readonly Color DrawViolet = Color.FromArgb(DrawAlpha, Color.Violet);
			public static readonly Color FillBlack = Color.FromArgb(FillAlpha, Color.Black);
			public static readonly Color FillRed = Color.FromArgb(FillAlpha, Color.Red);
			public static readonly Color FillOrange = Color.FromArgb(FillAlpha, Color.Orange);
			public static readonly Color FillGray = Color.FromArgb(FillAlpha, Color.Gray);
			public static readonly Color FillBlue = Color.FromArgb(FillAlpha, Color.Blue);
			public static readonly Color FillViolet = Color.FromArgb(FillAlpha, Color.Violet);

			/// <summary>
			/// The caller owns the returned pens and must dispose them.
			/// </summary>
			public static Pen[] CreatePens()
			{
				return new Pen[]
				{
					new Pen(DrawBlack),
					new Pen(DrawBlue),
					new Pen(DrawGray),
					new Pen(DrawOrange),
					new Pen(DrawRed),
					new Pen(DrawViolet)
				};
			}

			/// <summary>
			/// The caller owns the returned brushes and must dispose them.
			/// </summary>
			public static Brush[] CreateBrushes()
			{
				return new Brush[]
				{
					new SolidBrush(FillBlack),
					new SolidBrush(FillBlue),
					new SolidBrush(FillGray),
					new SolidBrush(FillOrange),
					new SolidBrush(FillRed),
					new SolidBrush(FillViolet)
				};
			}
		}

		/// <summary>Return the large brush rectangle for the specified client rect</summary>
		/// <param name="x">Client X</param>
		/// <param name="y">Client Y</param>
		/// <param name="width">Client Width</param>
		/// <param name="height">Client height</param>
		/// <returns>Square rectangle centered in the client rect</returns>
		public static RectangleF GetBrushRectangle(int x, int y, int width, int height)
		{
			// The side is 0.63 × min(width, 1.1 × height), centred in the client rect. For
			// example, 200×100 gives 0.63 × 110 = 69.3, offset by 65.35 and 15.35.
			float size = (Math.Min(width, 1.1f * height) * 0.7f) * 0.9f;
			return new RectangleF(x + (width - size) / 2, y + (height - size) / 2, size, size);
		}

		#endregion

		#region GetColorFromString/GetPen/GetBrush/RevertColorPen: converstions default <=> pen/brush


		/// <summary>Return a GDI+ color from a simple name</summary>
		/// <param name="color">'sun', 'green', 'red', ....</param>
		/// <returns>Matching color, or Secondary</returns>
		public static GraphColor GetColorFromString(string color)
		{
			// Matching is exact and case-sensitive. Null or unknown names give Secondary.
			switch (color)
			{
				////////////////
				// Strong colors
				case "black": return GraphColor.Black;
				case "cyan": return GraphColor.Cyan;
				case "magenta": return GraphColor.Magenta;
				case "yellow": return GraphColor.Yellow;
				case "sun": return GraphColor.Sun;
				case "gray": return GraphColor.Gray;
				case "green": return GraphColor.Green;
				case "red": return GraphColor.Red;
				case "blue": return GraphColor.Blue;
				case "orange": return GraphColor.Orange;
				case "olive": return GraphColor.Olive;
				case "violet": return GraphColor.Violet;

				///////////////
				// Pale colors
				case "pale_gray": return GraphColor.PaleGray;
				case "pale_yellow": return GraphColor.PaleYellow;
				case "pale_green": return GraphColor.PaleGreen;
				case "pale_red": return GraphColor.PaleRed;
				case "pale_blue": return GraphColor.PaleBlue;
				case "pale_orange": return GraphColor.PaleOrange;
				case "pale_olive": return GraphColor.PaleOlive;
				case "pale_violet": return GraphColor.PaleViolet;
			}
			return GraphColor.Secondary;
		}

		/// <summary>Return a pseudo-random color from an index</summary>
		public static GraphColor GetRandomColor(int index)
		{
			// Negating lets -3 and 3 map to the same colour.
			if (index < 0) index = -index;
			// The offset is (index × 7.414319) mod 20, truncated, so the result is Sun plus 0 to
			// 19. For example, index 3 gives 22.24 mod 20 = 2.24, so Sun + 2. Only members that
			// GetPen and GetBrush handle can be drawn; any other value makes them throw
			// ArgumentException.
			return (GraphColor)(int)((int)GraphColor.Sun + (index * 7.414319) % 20);
		}

		/// <summary>Convert the color to a GDI+ pen</summary>
		/// <seealso cref="GraphHelper.RevertColorPen(Color)"/>
		public static Pen GetPen(GraphColor color)
		{
			return GetPen(color, 1.0F);
		}

		/// <summary>Convert the color to a GDI+ pen of desired width</summary>
		/// <seealso cref="GraphHelper.RevertColorPen(Color)"/>
		public static Pen GetPen(GraphColor color, float width)
		{
			switch (color)
			{
				case GraphColor.Primary: return new Pen(PenColors.Primary, width);
				case GraphColor.Secondary: return new Pen(PenColors.Secondary, width);
				case GraphColor.Tertiary: return new Pen(PenColors.Tertiary, width);
				case GraphColor.Other: return new Pen(PenColors.Other, width);
				/////////////
				case GraphColor.PaleGray: return new Pen(PenColors.PaleGray, width);
				case GraphColor.PaleRed: return new Pen(PenColors.PaleRed, width);
				case GraphColor.PaleGreen: return new Pen(PenColors.PaleGreen, width);
				case GraphColor.PaleBlue: return new Pen(PenColors.PaleBlue, width);
				case GraphColor.PaleYellow: return new Pen(PenColors.PaleYellow, width);
				case GraphColor.PaleOrange: return new Pen(PenColors.PaleOrange, width);
				case GraphColor.PaleViolet: return new Pen(PenColors.PaleViolet, width);
				case GraphColor.PaleOlive: return new Pen(PenColors.PaleOlive, width);
				/////////////
				case GraphColor.StripYellow: return new Pen(PenColors.PaleYellow, width + 0.5F) { DashStyle = DashStyle.Dash };
				case GraphColor.StripGreen: return new Pen(PenColors.PaleGreen, width + 0.5F) { DashStyle = DashStyle.Dash };
				case GraphColor.StripBlue: return new Pen(PenColors.PaleBlue, width + 0.5F) { DashStyle = DashStyle.Dash };
				case GraphColor.StripRed: return new Pen(PenColors.PaleRed, width + 0.5F) { DashStyle = DashStyle.Dash };
				/////////////
				case GraphColor.Gray: return new Pen(PenColors.Gray, width);
				case GraphColor.Red: return new Pen(PenColors.Red, width);
				case GraphColor.Green: return new Pen(PenColors.Green, width);
				case GraphColor.Blue: return new Pen(PenColors.Blue, width);
				case GraphColor.Sun: return new Pen(PenColors.Yellow, width);
				case GraphColor.Orange: return new Pen(PenColors.Orange, width);
				case GraphColor.Violet: return new Pen(PenColors.Violet, width);
				case GraphColor.Olive: return new Pen(PenColors.Olive, width);
				////
				case GraphColor.Black: return new Pen(PenColors.PureBlack, width);
				case GraphColor.Cyan: return new Pen(PenColors.PureCyan, width);
				case GraphColor.Magenta: return new Pen(PenColors.PureMagenta, width);
				case GraphColor.Yellow: return new Pen(PenColors.PureYellow, width);
				default:
					throw new ArgumentException("Unknown pen color '" + color.ToString() + "'", "color");
			}
		}

		/// <summary>Convert the color to a GDI+ solid brush, or linear shaded brush.</summary>
		/// <seealso cref="GraphHelper.RevertColorPen(Color)"/>
		public static Brush GetBrush(GraphColor color, RectangleF rect)
		{
			LinearGradientBrush br;
			float angle = 70F;
			switch (color)
			{
				// The four semantic colours are solid and ignore rect. Every other colour builds a
				// gradient over rect, so callers must pass a real rectangle for those.
				case GraphColor.Primary: return new SolidBrush(BrushColors.Primary);
				case GraphColor.Secondary: return new SolidBrush(BrushColors.Secondary);
				case GraphColor.Tertiary: return new SolidBrush(BrushColors.Tertiary);
				case GraphColor.Other: return new SolidBrush(BrushColors.Other);
				///////////
				case GraphColor.PaleGray:
					br = new LinearGradientBrush(rect, BrushColors.PaleGray1, BrushColors.PaleGray2, angle);
					break;
				case GraphColor.PaleRed:
					br = new LinearGradientBrush(rect, BrushColors.PaleRed1, BrushColors.PaleRed2, angle);
					break;
				case GraphColor.PaleGreen:
					br = new LinearGradientBrush(rect, BrushColors.PaleGreen1, BrushColors.PaleGreen2, angle);
					break;
				case GraphColor.PaleBlue:
					br = new LinearGradientBrush(rect, BrushColors.PaleBlue1, BrushColors.PaleBlue2, angle);
					break;
				case GraphColor.PaleYellow:
					br = new LinearGradientBrush(rect, BrushColors.PaleYellow1, BrushColors.PaleYellow2, angle);
					break;
				case GraphColor.PaleOrange:
					br = new LinearGradientBrush(rect, BrushColors.PaleOrange1, BrushColors.PaleOrange2, angle);
					break;
				case GraphColor.PaleViolet:
					br = new LinearGradientBrush(rect, BrushColors.PaleViolet1, BrushColors.PaleViolet2, angle);
					break;
				case GraphColor.PaleOlive:
					br = new LinearGradientBrush(rect, BrushColors.PaleOlive1, BrushColors.PaleOlive2, angle);
					break;
				case GraphColor.StripYellow:
					br = new LinearGradientBrush(rect, BrushColors.PaleYellow1, BrushColors.PaleYellow2, angle);
					break;
				case GraphColor.StripRed:
					br = new LinearGradientBrush(rect, BrushColors.PaleRed1, BrushColors.PaleRed2, angle);
					break;
				case GraphColor.StripGreen:
					br = new LinearGradientBrush(rect, BrushColors.PaleGreen1, BrushColors.PaleGreen2, angle);
					break;
				case GraphColor.StripBlue:
					br = new LinearGradientBrush(rect, BrushColors.PaleBlue1, BrushColors.PaleBlue2, angle);
					break;
				///////////
				case GraphColor.Gray:
					br = new LinearGradientBrush(rect, BrushColors.Gray1, BrushColors.Gray2, angle);
					break;
				case GraphColor.Red:
					br = new LinearGradientBrush(rect, BrushColors.Red1, BrushColors.Red2, angle);
					break;
				case GraphColor.Green:
					br = new LinearGradientBrush(rect, BrushColors.Green1, BrushColors.Green2, angle);
					break;
				case GraphColor.Blue:
					br = new LinearGradientBrush(rect, BrushColors.Blue1, BrushColors.Blue2, angle);
					break;
				case GraphColor.Sun:
					br = new LinearGradientBrush(rect, BrushColors.Yellow1, BrushColors.Yellow2, angle);
					break;
				case GraphColor.Orange:
					br = new LinearGradientBrush(rect, BrushColors.Orange1, BrushColors.Orange2, angle);
					break;
				case GraphColor.Violet:
					br = new LinearGradientBrush(rect, BrushColors.Violet1, BrushColors.Violet2, angle);
					break;
				case GraphColor.Olive:
					br = new LinearGradientBrush(rect, BrushColors.Olive1, BrushColors.Olive2, angle);
					break;
				////////////
				case GraphColor.Black:
					// The four pure colours use a vertical 90° gradient. All other gradients use
					// the shared 70° angle.
					br = new LinearGradientBrush(rect, BrushColors.PureBlack1, BrushColors.PureBlack2, 90F);
					break;
				case GraphColor.Cyan:
					br = new LinearGradientBrush(rect, BrushColors.PureCyan1, BrushColors.PureCyan2, 90F);
					break;
				case GraphColor.Magenta:
					br = new LinearGradientBrush(rect, BrushColors.PureMagenta1, BrushColors.PureMagenta2, 90F);
					break;
				case GraphColor.Yellow:
					br = new LinearGradientBrush(rect, BrushColors.PureYellow1, BrushColors.PureYellow2, 90F);
					break;

				default:
					throw new ArgumentException("Unkwnown brush color '" + color.ToString() + "'", "color");
			}
			// TileFlipX mirrors the gradient wherever the filled area extends past rect, instead
			// of restarting it with a hard edge.
			br.WrapMode = WrapMode.TileFlipX;
			return br;
		}
		
		/// <summary>Revert the pen color to its enum equivalent value.</summary>
		/// <param name="colorPen">Pen to revert in its enum equivalent value</param>
		/// <param name="default">Default value returned when the pen is null</param>
		/// <returns>Enum equivalent value, or Default if colorPen is null</returns>
		public static GraphColor RevertColorPen(Color? colorPen, GraphColor @default = GraphColor.Primary)
		{
			// A null pen colour returns the caller's default instead of throwing. Any other
			// unknown colour still throws in the overload below.
			return colorPen == null ? @default : RevertColorPen(colorPen.Value);
		}

		/// <summary>Revert the pen color to its enum equivalent value.</summary>
		/// <param name="colorPen">Pen to revert in its enum equivalent value</param>
		/// <returns>Enum equivalent value</returns>
		/// <exception cref="ArgumentException">If the color is not a known pen color</exception>
		public static GraphColor RevertColorPen(Color colorPen)
		{
			// Matching is by Color.Name in the order below, and the first equal name wins. Colours
			// that share a value resolve to whichever member is checked first.
			string name = colorPen.Name;
			if (name == PenColors.Primary.Name) return GraphColor.Primary;
			if (name == PenColors.Secondary.Name) return GraphColor.Secondary;
			if (name == PenColors.Tertiary.Name) return GraphColor.Tertiary;
			if (name == PenColors.Other.Name) return GraphColor.Other;
			if (name == PenColors.PaleGray.Name) return GraphColor.PaleGray;
			if (name == PenColors.PaleRed.Name) return GraphColor.PaleRed;
			if (name == PenColors.PaleGreen.Name) return GraphColor.PaleGreen;
			if (name == PenColors.PaleBlue.Name) return GraphColor.PaleBlue;
			if (name == PenColors.PaleYellow.Name) return GraphColor.PaleYellow;
			if (name == PenColors.PaleOrange.Name) return GraphColor.PaleOrange;
			if (name == PenColors.PaleViolet.Name) return GraphColor.PaleViolet;
			if (name == PenColors.PaleOlive.Name) return GraphColor.PaleOlive;
			if (name == PenColors.PaleYellow.Name) return GraphColor.StripYellow;
			if (name == PenColors.PaleGreen.Name) return GraphColor.StripGreen;
			if (name == PenColors.PaleBlue.Name) return GraphColor.StripBlue;
			if (name == PenColors.PaleRed.Name) return GraphColor.StripRed;
			if (name == PenColors.Gray.Name) return GraphColor.Gray;
			if (name == PenColors.Red.Name) return GraphColor.Red;
			if (name == PenColors.Green.Name) return GraphColor.Green;
			if (name == PenColors.Blue.Name) return GraphColor.Blue;
			if (name == PenColors.Yellow.Name) return GraphColor.Sun;
			if (name == PenColors.Orange.Name) return GraphColor.Orange;
			if (name == PenColors.Violet.Name) return GraphColor.Violet;
			if (name == PenColors.Olive.Name) return GraphColor.Olive;
			if (name == PenColors.PureBlack.Name) return GraphColor.Black;
			if (name == PenColors.PureCyan.Name) return GraphColor.Cyan;
			if (name == PenColors.PureMagenta.Name) return GraphColor.Magenta;
			if (name == PenColors.PureYellow.Name) return GraphColor.Yellow;
			throw new ArgumentException("Unknown pen color '" + colorPen.ToString() + "'", "colorPen");
		}

		#endregion

		#region SetValueColor: Define color (Pen, Brush) for a certain index/value in a GraphData

		/// <summary>Define a color for the specified GraphValue instance in a GraphData</summary>
		/// <param name="values">Array des valeurs de la sequence</param>
		/// <param name="index">Index de la valeur</param>
		/// <param name="color">Couleur à affecter</param>
		/// <param name="rect">Rectangle qui définit la taille correspondante à une unité de graphique</param>
		public static void SetGraphValueColor(GraphValue[] values, int index, GraphColor color, RectangleF rect)
		{
			if (values == null) throw new ArgumentNullException("values");
			// An index outside the array throws IndexOutOfRangeException. A new pen and brush are
			// created on every call.
			values[index].FillColor = GetBrush(color, rect);
			values[index].DrawColor = GetPen(color);
		}

		/// <summary>Define a drawing color for the specified GraphValue instance in a GraphData</summary>
		/// <param name="values">Array des valeurs de la sequence</param>
		/// <param name="index">Index de la valeur</param>
		/// <param name="color">Couleur à affecter</param>
		public static void SetPenValueColor(this GraphValue[] values, int index, GraphColor color)
		{
			if (values == null) throw new ArgumentNullException("values");
			values[index].DrawColor = GetPen(color);
		}

		/// <summary>Define a filling color for the specified GraphValue instance in a GraphData</summary>
		/// <param name="values">Array des valeurs de la sequence</param>
		/// <param name="index">Index de la valeur</param>
		/// <param name="color">Couleur à affecter</param>
		/// <param name="rect">Rectangle qui définit la taille correspondante à une unité de graphique</param>
		public static void SetBrushValueColor(GraphValue[] values, int index, GraphColor color, RectangleF rect)
		{
			if (values == null) throw new ArgumentNullException("values");
			values[index].FillColor = GetBrush(color, rect);
		}

		#endregion

		#region Render*** : dessin de graph ....

		/// <summary>Render a spark-line (linear graph) with standard colors</summary>
		public static Image RenderSparkline(GraphData graph, SparkLineRenderMode mode, string options, string color, GraphContext graphContext)
		{
			var width = graphContext.Width;
			var height = graphContext.Height;
			// Sparklines allow a height of only up to 1000, while the other renders allow 20000 in
			// both directions.
			if (width > 20000 || height > 1000) throw new InvalidOperationException(string.Format("Cannot render a graph of size {0}x{1} because it would exceed the maximum allowed memory size!", width, height));

			using (var render = new GraphSparkLinesRenderer(mode))
			{
				render.Options = options;
				render.CreateDC(width, height, ChartHelpers.GetHtmlColor(graphContext.Background));
				render.DrawColor = GetPen(GetColorFromString(color));
				render.Render(graph, 0, 0, width, height, graphContext.Culture);
				if (graphContext.IsDemo) RenderDEMO(render.DC);
				return render.DC;
			}
		}

		/// <summary>Render an area background graph (Very compressed graph), usefull for status</summary>
		/// <param name="graph">Data to display</param>
		/// <param name="count">Number of days in the period</param>
		/// <param name="color">Base color</param>
		/// <param name="graphContext">Context used for rendering</param>
		/// <returns>Rendered image</returns>
		public static Image RenderSparkArea(GraphData graph, int count, string color, GraphContext graphContext)
		{
			var width = graphContext.Width;
			var height = graphContext.Height;
			if (width > 20000 || height > 20000) throw new InvalidOperationException(string.Format("Cannot render a graph of size {0}x{1} because it would exceed the maximum allowed memory size!", width, height));

			using (var render = new GraphLineRenderer(0.5F, false))
			{
				render.CreateDC(width, height, ChartHelpers.GetHtmlColor(graphContext.Background));
				render.DrawColor = Pens.LightGray;
				// carroyage
				if (count > 0) render.DrawVGrid(-1, 0, width + 2, 2, 1, count);

				var rect = new RectangleF(0, 0, width, height);

				// Couleur: 
				var c = GetColorFromString(color);
				using (Pen border = GetPen(c))
				{
					using (Brush fill = GetBrush(c, rect))
					{
						render.SetPenBrush(border, fill);
						render.Render(graph, -1, 0, width + 2, height + 1, graphContext.Culture);
					}
				}
				return render.DC;
			}
		}

		/// <summary>Render a Pie-Chart with standard colors</summary>
		/// <param name="graphContext">Context used for rendering</param>
		/// <param name="graph">Data to render</param>
		/// <param name="combineUnder">Part under which to group values</param>
		/// <returns>Rendered image</returns>
		public static Image RenderPieGraph(GraphData graph, GraphContext graphContext, float combineUnder)
		{
			var width = graphContext.Width;
			var height = graphContext.Height;
			if (width > 20000 || height > 20000) throw new InvalidOperationException(string.Format("Cannot render a graph of size {0}x{1} because it would exceed the maximum allowed memory size!", width, height));

			// The pie diameter is min(0.8 × height, 0.75 × width), shifted left by width / 20 to
			// leave room on the right. For example, 300×200 gives a size of 160 and a depth of
			// 190, placed at (55, 20).
			int size = (int)Math.Min(0.80F * height, 0.75F * width);
			int depth = (int)Math.Min(0.95F * height, 0.90F * width);

			// font size depends on the resolution
			int fontsize = height < 100 ? 6 : height < 256 ? 12 : 24;

			int onPieX = (width - size) / 2 - (width / 20); // center
			int onPieY = (height - size) / 2; // center
			int onPieW = size;
			int onPieH = size;

			// Grouping of small parts is turned off for null data or for two or fewer values.
			using (var render = new GraphPieChartRenderer(size, depth, fontsize, true, true, (graph == null || graph.Count <= 2) ? 0F : combineUnder))
			{
				render.Font = GetGenericFont(height <= 100 ? 6 : height <= 200 ? 7 : 8);
				render.FontColor = new SolidBrush(PenColors.Text);
				render.CreateDC(width, height, ChartHelpers.GetHtmlColor(graphContext.Background));
				render.DrawColor = GetPen(GraphColor.Primary);
				// RectangleF.Empty is passed only for Primary and Other. GetBrush returns solid
				// brushes for those and ignores the rectangle. Gradient colours need a rectangle
				// with non-zero width and height, or the LinearGradientBrush constructor throws.
				render.FillColor = GetBrush(GraphColor.Primary, RectangleF.Empty);
				render.OtherDraw = GetPen(GraphColor.Other);
				render.OtherFill = GetBrush(GraphColor.Other, RectangleF.Empty);
				render.Render(graph, onPieX, onPieY, onPieW, onPieH, graphContext.Culture);
				if (graphContext.IsDemo) RenderDEMO(render.DC);
				return render.DC;
			}
		}

		/// <summary>Render a Pie-Chart with standard colors</summary>
		/// <param name="graphContext">Context used for rendering</param>
		/// <param name="graph1">Data to render in the left pie-chart</param>
		/// <param name="graph2">Data to render in the right pie-chart</param>
		/// <param name="combineUnder">Part under which to combined values</param>
		/// <returns>Rendered image</returns>
		public static Image RenderDualPieGraph(GraphData graph1, GraphData graph2, GraphContext graphContext, float combineUnder)
		{
			var width = graphContext.Width;
			var height = graphContext.Height;
			if (width > 20000 || height > 20000) throw new InvalidOperationException(string.Format("Cannot render a graph of size {0}x{1} because it would exceed the maximum allowed memory size!", width, height));

			int totalWidth = width; // total width
			// The image is split into two equal halves, and each pie is laid out in its own half.
			// The DC still uses the full width.
			width = width / 2; // per PIE

			int size = (int)Math.Min(0.80F * height, 0.75F * width); // size of the circle
			// For example, a 400×200 image gives a half width of 200, a size of min(160, 150) =
			// 150 and a depth of 150 + 16 + 32 = 198. The second pie is drawn 200 px to the right
			// of the first.
			int depth = size + 16 + (height < 100 ? 16 : 32);

			// font size depends on the resolution
			int fontsize = height < 100 ? 6 : 12;

			int onPieX = (width - size) / 2 - (width / 20); // center
			int onPieY = (height - size) / 2; // center
			int onPieW = size;
			int onPieH = size;

			using (var render = new GraphPieChartRenderer(size, depth, fontsize, true, (height >= 100), combineUnder))
			{
				render.Font = GetGenericFont(height <= 100 ? 6 : height <= 200 ? 7 : 8);
				render.FontColor = new SolidBrush(PenColors.Text);
				render.CreateDC(totalWidth, height, ChartHelpers.GetHtmlColor(graphContext.Background));
				render.DrawColor = GetPen(GraphColor.Primary);
				render.FillColor = GetBrush(GraphColor.Primary, RectangleF.Empty);
				render.OtherDraw = GetPen(GraphColor.Other);
				render.OtherFill = GetBrush(GraphColor.Other, RectangleF.Empty);
				render.Render(graph1, onPieX, onPieY, onPieW, onPieH, graphContext.Culture);
				// Only the main colour changes for the right pie. The colours for grouped parts
				// are shared.
				render.DrawColor = GetPen(GraphColor.Secondary);
				render.FillColor = GetBrush(GraphColor.Secondary, RectangleF.Empty);
				render.Render(graph2, onPieX + width, onPieY, onPieW, onPieH, graphContext.Culture);
				if (graphContext.IsDemo) RenderDEMO(render.DC);
				return render.DC;
			}
		}

		/// <summary>Render an Heightmap-Chart with standard colors</summary>
		/// <param name="graphContext">Context used for rendering</param>
		/// <param name="graphs">Data to render</param>
		/// <param name="labels">Label to display under each line</param>
		/// <param name="rangeType">Type of range for the display</param>
		/// <param name="style">Generic style of the graph</param>
		/// <returns>Rendered image</returns>
		public static Image RenderHeightMapGraph(GraphCollection graphs, string[] labels, GraphRangeType rangeType, ValueDisplayStyle style, GraphContext graphContext)
		{
			var width = graphContext.Width;
			var height = graphContext.Height;
			if (width > 20000 || height > 20000) throw new InvalidOperationException(string.Format("Cannot render a graph of size {0}x{1} because it would exceed the maximum allowed memory size!", width, height));

			int onAreaX = 32;
			int onAreaY = 12;
			int onAreaW = width - onAreaX - 1;
			int onAreaH = height - onAreaY - 2;

			using (var render = new GraphHeightMapRenderer(GraphHeightMapRenderer.ScaleFunctionMode.Dynamic, GraphHeightMapRenderer.ColorScaleMode.GraduatedGreenRed))
			{
				render.Font = GetGenericFont(height < 100 ? 6 : 7);
				render.FontColor = new SolidBrush(PenColors.Text);
				render.CreateDC(width, height, ChartHelpers.GetHtmlColor(graphContext.Background));

				render.FillColor = Brushes.White;
				// The first pass fills the plot area white, and the second draws the axis frame
				// with no fill.
				render.DrawOrthoAxis(onAreaX, onAreaY, onAreaW, onAreaH + 1);

				render.SetPenBrush(PenColors.Axis, Color.Empty);
				render.DrawOrthoAxis(onAreaX, onAreaY, onAreaW, onAreaH + 1);

				render.DrawVGrid(onAreaX, onAreaY - 4, onAreaW, 3, 3, 12);
				render.DrawColor = new Pen(PenColors.Grads);
				// These vertical labels always run from 0 to 24 in steps of 4, whatever the data.
				render.WriteVGrads(0, onAreaY - 3, onAreaX, onAreaH, 0, 24, 4, style);

				if (labels != null && labels.Length > 0) render.WriteHGrads(onAreaX, onAreaY + 1, onAreaW, labels, GraphTextAlign.Center | GraphTextAlign.Overline, false, false);

				render.Render(graphs, onAreaX, onAreaY, onAreaW, onAreaH, graphContext.Culture);
				if (graphContext.IsDemo) RenderDEMO(render.DC);
				return render.DC;
			}
		}

		/// <summary>Render a full-featured graph with standard colors</summary>
		/// <param name="graphs">Data to render</param>
		/// <param name="style">Generic style of the graph</param>
		/// <param name="graphContext">Context used for rendering</param>
		/// <returns>Rendered image</returns>
		public static Image RenderSimpleGraphs(GraphCollection graphs, ValueDisplayStyle style, GraphContext graphContext)
		{
			var width = graphContext.Width;
			var height = graphContext.Height;
			if (width > 20000 || height > 20000) throw new InvalidOperationException(string.Format("Cannot render a graph of size {0}x{1} because it would exceed the maximum allowed memory size!", width, height));

			int onAreaX = 32;
			int onAreaY = 1;
			int onAreaW = width - onAreaX - 1;
			int onAreaH = height - onAreaY;


			double max = graphs.YMax;
			double min = graphs.YMin;

			// nombres entière sur le min et le max
			if (style != (ValueDisplayStyle.StackedRelativeDiskSize | ValueDisplayStyle.StackedBySizeDecimal)
				&& style != (ValueDisplayStyle.StackedRelativeDiskSize | ValueDisplayStyle.StackedBySizeDecimalK))
			{ // don't round for diskspace...
				// The limits are widened by 5% and snapped outward to multiples of 4, so the four
				// grid bands fall on round values. For example, max 37 becomes ceil(38.85 / 4) × 4
				// = 40, and min 10 becomes floor(9.5 / 4) × 4 = 8.
				max = Math.Ceiling(max * 1.05 / 4) * 4;
				min = Math.Floor(min * 0.95 / 4) * 4;
			}
			// The axis never starts below zero and always spans at least 1, so the vertical scale
			// cannot divide by a zero range.
			if (min < 0) min = 0;
			if (max - min < 1) max = min + 1;
			// The limits are written back into the collection so that every series is drawn on the
			// same scale as the axis labels.
			graphs.YMax = max;
			graphs.YMin = min;

			// Au cas ou on a pas de valeurs, on renvoi la valeur 100 sur l'axe vertical
			if (graphs.Count == 0 && style == (ValueDisplayStyle.StackedRelativeDiskSize | ValueDisplayStyle.StackedBySizeDecimal)) max = 100; // Cas spécial


			using (var render = new GraphLineRenderer(0F, false))
			{
				render.Font = GetGenericFont(height < 200 ? 6 : 8);
				render.FontColor = new SolidBrush(PenColors.Text);
				render.CreateDC(width, height, ChartHelpers.GetHtmlColor(graphContext.Background));

				render.FillColor = Brushes.White;
				render.DrawOrthoAxis(onAreaX, onAreaY, onAreaW, onAreaH);

				render.DrawColor = Pens.LightGray;
				render.DrawHGrid(onAreaX, onAreaY, onAreaW, onAreaH, 4);

				// Cas special pour avoir un graph correct quand il n'y a pas de valeurs
				render.FillColor = (graphs.Count == 0) ? new SolidBrush(Color.FromArgb(240, 240, 248)) : null;

				render.DrawColor = new Pen(PenColors.Axis);
				render.DrawOrthoAxis(onAreaX, onAreaY, onAreaW, onAreaH);

				render.FillColor = null;
				render.DrawHGrid(onAreaX - 2, onAreaY, 5, onAreaH, height < 128 ? 4 : height < 400 ? 8 : 16);
				render.DrawColor = new Pen(PenColors.Grads);
				// If the range is under 4 there is one label per unit. Otherwise there are 4
				// labels, or 8 from a height of 400.
				render.WriteVGrads(0, onAreaY + 3, onAreaX, onAreaH - 6, min, max, ((max - min) < 4) ? 1 : height < 400 ? 4 : 8, style);

				RectangleF rect = new RectangleF(0, 0, width, height);
				// ClipCrop and the extra pixel of width let each series reach the right edge of
				// the plot area.
				render.ClipCrop = 1;
				for (int n = 0; n < graphs.Count; n++)
				{

					// FillColor is reset for every series. This lets the tagged cases below fall
					// through to the translucent fill chosen after the switch.
					render.FillColor = null;
					switch (graphs[n].Tag)
					{
						case "color":
							render.DrawColor = GetPen(GraphColor.Red, 1.5F);
							break;
						case "!color":
							render.DrawColor = GetPen(GraphColor.Gray);
							break;
						case "duplex":
							render.DrawColor = GetPen(GraphColor.Green, 1.5F);
							break;
						case "!duplex":
							render.DrawColor = GetPen(GraphColor.Violet);
							break;
						case "stapled":
							render.DrawColor = GetPen(GraphColor.Blue, 1.5F);
							break;
						case "!stapled":
							render.DrawColor = GetPen(GraphColor.PaleBlue);
							break;
						case "folded":
							render.DrawColor = GetPen(GraphColor.Violet, 1.5F);
							break;
						case "!folded":
							render.DrawColor = GetPen(GraphColor.PaleViolet);
							break;
						default:
							// GraphColor.Green + n steps through enum members in declaration
							// order. If a collection has more series than there are members GetPen
							// handles after Green, GetPen throws ArgumentException.
							render.DrawColor = graphs.Count > 1 ? GetPen(GraphColor.Green + n) : GetPen(GraphColor.Blue);
							// With several series, each fill is the series' own pen colour fading
							// from alpha 64 to 16 over the whole image, so overlapping areas stay
							// readable. A single series uses the standard blue gradient.
							render.FillColor = graphs.Count > 1 ? new LinearGradientBrush(rect, Color.FromArgb(64, render.DrawColor.Color), Color.FromArgb(16, render.DrawColor.Color), 70) : GetBrush(GraphColor.Blue, rect);
							break;
					}
					if (render.FillColor == null)
						render.FillColor = graphs.Count > 1 ? new SolidBrush(Color.FromArgb(8, render.DrawColor.Color)) : new SolidBrush(Color.FromArgb(48, render.DrawColor.Color));

					render.Render(graphs[n], onAreaX, onAreaY, onAreaW + 1, onAreaH, graphContext.Culture);
				}
				if (graphContext.IsDemo) RenderDEMO(render.DC);
				return render.DC;
			}
		}

		/// <summary>Render an histogram of two series with standard colors</summary>
		/// <param name="graph1">Primary data to render</param>
		/// <param name="graph2">Secondary data to render</param>
		/// <param name="graphContext">Context used for rendering</param>
		/// <returns>Rendered image</returns>
		public static Image RenderDualHistoGraph(GraphData graph1, GraphData graph2, GraphContext graphContext)
		{
			var width = graphContext.Width;
			var height = graphContext.Height;
			var culture = graphContext.Culture;
			if (width > 20000 || height > 20000) throw new InvalidOperationException(string.Format("Cannot render a graph of size {0}x{1} because it would exceed the maximum allowed memory size!", width, height));

			int onAreaX = 32;
			int onAreaY = 16;
			int onAreaW = width - onAreaX - 10;
			int onAreaH = height - onAreaY - 8;

			// nombres entiers sur le max ('round up')
			double max = graph1.YMax;
			// The scale is rounded up to a multiple of 4. For example, 13 becomes 16.
			max = Math.Ceiling(max / 4) * 4;
			graph1.YMax = max;

			using (var render = new GraphLineRenderer())
			{
				render.Font = GetGenericFont(height < 100 ? 7 : 8);
				render.FontColor = new SolidBrush(PenColors.Text);
				render.CreateDC(width, height, ChartHelpers.GetHtmlColor(graphContext.Background));

				render.DrawColor = Pens.LightGray;
				render.DrawHGrid(onAreaX, onAreaY, onAreaW, onAreaH, 4);

				render.FillColor = null;
				render.DrawColor = new Pen(PenColors.Axis);
				render.DrawOrthoAxis(onAreaX, onAreaY, onAreaW, onAreaH);
				render.DrawHGrid(onAreaX - 2, onAreaY, 5, onAreaH, 4);
				render.DrawVGrid(onAreaX, onAreaY - 4, onAreaW, 3, 1, graph1.Count);

				render.DrawColor = new Pen(PenColors.Grads);
				render.WriteVGrads(0, onAreaY - 4, onAreaX, onAreaH, 0, max, height > 100 ? 8 : 4, ValueDisplayStyle.StackedBySizeDecimal);

				// A series with YMax 0 or below is not drawn, which leaves an empty grid.
				if (graph1.YMax > 0)
				{
					render.DrawColor = GetPen(GraphColor.Primary);
					render.FillColor = GetBrush(GraphColor.Primary, RectangleF.Empty);
					render.Render(graph1, onAreaX, onAreaY, onAreaW, onAreaH - 2, culture);
				}
				if (graph2.YMax > 0)
				{
					render.DrawColor = GetPen(GraphColor.Secondary);
					render.FillColor = GetBrush(GraphColor.Secondary, RectangleF.Empty);
					render.Render(graph2, onAreaX, onAreaY, onAreaW, onAreaH - 2, culture);
				}
				if (graphContext.IsDemo) RenderDEMO(render.DC);
				return render.DC;
			}
		}

		/// <summary>Render a full-featured graph with standard colors</summary>
		/// <param name="graphs">Graphs to render</param>
		/// <param name="map">Map of columns, identifying entry where the status is at a different value</param>
		/// <param name="labels">Labels to display below the colums</param>
		/// <param name="view">Type of view to render</param>
		/// <param name="graphContext">Context used for rendering</param>
		/// <returns>Rendered image</returns>
		public static Image RenderAreaGraphs(GraphCollection graphs, bool[] map, string[] labels, string view, GraphContext graphContext)
		{
			var width = graphContext.Width;
			var height = graphContext.Height;
			if (width > 20000 || height > 20000) throw new InvalidOperationException(string.Format("Cannot render a graph of size {0}x{1} because it would exceed the maximum allowed memory size!", width, height));

			// On utilise 0 comme base de graphique
			int onGraphX;
			int onGraphY;
			int onGraphWidth;
			int onGraphHeight;
			bool dual;
			// At 24 px or less only the status areas are drawn, with no axis, grid or labels.
			if (height <= 24) // Mode format tiny (images 22 ou 24 pixels), juste l'area mapping sans l'axe des x
			{
				onGraphX = 0;
				onGraphY = 0;
				onGraphWidth = width;
				onGraphHeight = height;
				dual = false;
			}
			else
			{ // Mode dual range, area mapping + Axe x
				onGraphX = 0;
				onGraphY = 16;
				onGraphWidth = width - onGraphX - 3;
				onGraphHeight = height - onGraphY;
				dual = true;
			}


			Color[] coloring = new Color[graphs.Count];
			for (int i = 0; i < graphs.Count; i++)
			{ // Coloration rouge jaune blanc
				// Series order is status order: index 0 is drawn green and 4 to 7 in red shades.
				// Any index from 8 upward is drawn orange.
				switch (i)
				{
					// ERROR
					case 7: coloring[i] = Color.FromArgb(64, 16, 16); break;
					case 6: coloring[i] = Color.FromArgb(255, 0, 0); break;
					case 5: coloring[i] = Color.FromArgb(255, 160, 32); break;
					case 4: coloring[i] = Color.FromArgb(255, 208, 0); break;
					// WARNING
					case 3: coloring[i] = Color.FromArgb(232, 232, 255); break;
					// SUCCESS
					case 2: coloring[i] = Color.FromArgb(255, 255, 255); break;
					// INFORMATION
					case 1: coloring[i] = Color.FromArgb(255, 224, 32); break;
					// EXECUTING
					case 0: coloring[i] = Color.FromArgb(96, 192, 32); break;
					// UNKWOWN
					// NONE
					default: coloring[i] = Color.Orange; break;
				}
			}

			using (var render = new GraphAreaMapRenderer(coloring, true))
			{
				render.CreateDC(width, height, ChartHelpers.GetHtmlColor(graphContext.Background));

				if (dual)
				{
					// base de graphiques
					render.Font = GetGenericFont(height <= 100 ? 6 : height >= 400 ? 8 : 7);
					render.FontColor = new SolidBrush(PenColors.Text);
					render.FillColor = new HatchBrush(HatchStyle.BackwardDiagonal, Color.FromArgb(248, 248, 255), Color.Gray);
					render.DrawColor = new Pen(Color.FromArgb(64, 64, 64));
					render.DrawOrthoAxis(onGraphX, onGraphY, onGraphWidth, onGraphHeight);

					// "fonds" (base graph area )
					render.FillColor = null;

					// Area mapping (variations de statuts)
					if (map != null) render.Masks = map;

					render.DrawHGrid(onGraphX - 2, onGraphY, 5, onGraphHeight, 4);

					// Axe des X avec les mois / semaines / journées ...
					if (labels != null && labels.Length > 0)
					{
						// The day view places labels on grid lines, so it needs one fewer division
						// than labels. Other views label the cells between lines.
						if (view == "day")
						{
							render.DrawVGrid(onGraphX, onGraphY - 3, onGraphWidth, 5, 3, labels.Length - 1);
							render.DrawColor = new Pen(Color.FromArgb(64, 64, 64));
							render.WriteHGrads(onGraphX, onGraphY - 3, onGraphWidth, labels, GraphTextAlign.Left | GraphTextAlign.Underline | GraphTextAlign.ShallNeverClip, true, false);
						}
						else
						{
							render.DrawVGrid(onGraphX, onGraphY - 3, onGraphWidth, 5, 3, labels.Length);
							render.DrawColor = new Pen(Color.FromArgb(64, 64, 64));
							render.WriteHGrads(onGraphX, onGraphY - 3, onGraphWidth, labels, GraphTextAlign.Left | GraphTextAlign.Overline | GraphTextAlign.ShallNeverClip, false, true);
						}
					}
				}

				// Graphiques
				render.Render(graphs, onGraphX, onGraphY + 1, onGraphWidth, onGraphHeight - 1, graphContext.Culture);
				if (graphContext.IsDemo) RenderDEMO(render.DC);
				return render.DC;
			}
		}

		/// <summary>Render a special graph containing 8 track with different range timeframe</summary>
		/// <param name="graphs">Graphs to render</param>
		/// <param name="graphContext">Context used for rendering</param>
		/// <param name="maxfixed">Indicate if the maximum value is not expected to change</param>
		/// <returns>Rendered image</returns>
		public static Image Render8TrackGraphs(GraphCollection graphs, bool maxfixed, GraphContext graphContext)
		{
			var width = graphContext.Width;
			var height = graphContext.Height;
			if (width > 20000 || height > 20000) throw new InvalidOperationException(string.Format("Cannot render a graph of size {0}x{1} because it would exceed the maximum allowed memory size!", width, height));

			// Dimension du rectangle placé derrière le corps du graphique
			int onGraphX = 16;
			int onGraphY = 2;
			int onGraphWidth = width - onGraphX - 2;
			int onGraphHeight = height - onGraphY - 2;

			// Serachbox l'encadrement des valeurs min et max du graphique
			double max = graphs.YMax;
			double min = graphs.YMin;

			// With a fixed maximum, the caller's limits are used as they are. The zero floor and
			// the minimum range of 1 are not applied.
			if (!maxfixed)
			{
				max = Math.Ceiling(max * 1.05 / 4) * 4;
				min = Math.Floor(min * 0.95 / 4) * 4;
				if (min < 0) min = 0;
				if (max - min < 1) max = min + 1;
				graphs.YMax = max;
				graphs.YMin = min;
			}

			// Encrage pour les couleurs (l'ordre des couleurs dépend du montage du graphique: Noir,Cyan,Magenta,Jaune)
			var colors = new Color[graphs.Count];
			// Only the first four tracks get a colour. Any later track keeps Color.Empty, the
			// default for the array.
			for (int n = 0; n < graphs.Count; n++)
			{
				switch (n)
				{
					case 0: colors[n] = Color.Black; break;
					case 1: colors[n] = Color.Cyan; break;
					case 2: colors[n] = Color.Magenta; break;
					case 3: colors[n] = Color.FromArgb(255, 240, 0); break;
				}
			}

			using (var render = new GraphEightTrackRenderer(graphs.Count, colors, Color.Silver))
			{
				render.Font = GetGenericFont(height < 100 ? 7 : 8);
				render.FontColor = new SolidBrush(PenColors.Text);
				render.CreateDC(width, height, ChartHelpers.GetHtmlColor(graphContext.Background));

				render.FillColor = Brushes.White;
				render.DrawOrthoAxis(onGraphX, onGraphY, onGraphWidth, onGraphHeight);

				// Affiche les grid(lignes de grilles)
				render.DrawColor = Pens.LightGray; //// Styles des Encadrement des pinceaux de traçage de ligne
				render.DrawHGrid(onGraphX, onGraphY, onGraphWidth, onGraphHeight, graphs.Count);

				//dessine le fond
				render.FillColor = null; //// Couleurs à l'intérieur du rectangle

				// Affiche des axes avec des flèches sur les extrémités
				render.DrawColor = new Pen(PenColors.Axis);
				render.DrawOrthoAxis(onGraphX, onGraphY, onGraphWidth, onGraphHeight);
				render.DrawHGrid(onGraphX - 2, onGraphY, 5, onGraphHeight, graphs.Count);

				// Ajout des autres courbes
				render.Render(graphs, onGraphX, onGraphY, onGraphWidth, onGraphHeight - 2, graphContext.Culture);
				if (graphContext.IsDemo) RenderDEMO(render.DC);
				return render.DC;
			}
		}

		/// <summary>Render a full-featured graph with standard colors</summary>
		/// <param name="graphContext">Context used for rendering</param>
		/// <param name="graph1">First data to render</param>
		/// <param name="graph2">Second data to render, or null</param>
		/// <param name="graph3">Third data to render, or null</param>
		/// <param name="rangeType">Type of range for the display</param>
		/// <returns>Rendered image</returns>
		public static Image RenderTriGraph(GraphContext graphContext,  GraphData graph1, GraphData graph2, GraphData graph3, GraphRangeType rangeType)
		{
			var count = graph1.Count;
			var height = graphContext.Height;

			// All three series share the highest maximum, rounded up to a multiple of 4. For
			// example, maxima 5, 13 and 9 give a shared scale of 16.
			double max = graph1.YMax;
			if ((graph2 != null) && (graph2.YMax > max)) max = graph2.YMax;
			if ((graph3 != null) && (graph3.YMax > max)) max = graph3.YMax;

			// Configuration generic
			var width = graphContext.Width;
			var culture = graphContext.Culture;
			var wmlLanguagePack = WmlMessages.CurrentApplication.GetLanguagePack(culture, false);


			if (width > 20000 || height > 20000) throw new InvalidOperationException(string.Format("Cannot render a graph of size {0}x{1} because it would exceed the maximum allowed memory size!", width, height));

			// Nombres entiers sur le min et le max
			// nombres entièr sur le max ('round up')
			max = Math.Ceiling(max / 4) * 4;
			// On tiny images the scale is at least 16, so a handful of jobs does not fill the
			// whole height.
			if (height <= 32 && max < 16) max = 16;

			graph1.YMax = max;
			if (graph2 != null) graph2.YMax = max;
			if (graph3 != null) graph3.YMax = max;

			// The left gutter grows with fontUnits: 5 px per unit clipped to 20–40 on images up to
			// 180 wide, otherwise 8 px per unit clipped to 32–64.
			int fontUnits = (int)Math.Max(GraphData.Log10Shifted(max), 1);
			int onAreaX = width <= 180 ? KTL.Clip(fontUnits * 5, 20, 40) : KTL.Clip(fontUnits * 8, 32, 64); // colle à droite
			int onAreaY = 16;
			int onAreaW = width - onAreaX - 3;
			int onAreaH = height - onAreaY - 2;

			string[] labels = null;
			bool[] mask = null;
			bool vlines = false;

			switch (rangeType)
			{
				case GraphRangeType.LastWeek: // 7 dernier jours, les heures des jours
					labels = new string[count];
					mask = new bool[count];
					{ // affiche 1 heure sur 2/3/4 selon la resolution
						// Only every 4th, 3rd or 2nd hour is labelled as the image gets wider. For
						// example, with step 3 the labels are 0h, 3h, 6h and so on.
						int step = width <= 160 ? 4 : width <= 256 ? 3 : 2;
						for (int n = 0; n < count; n++)
						{
							// Every range type except LastMonthByWeek4 casts Data to DateTime. Any
							// other payload throws InvalidCastException.
							var date = (DateTime)graph1.Values[n].Data;
							int hour = date.Hour;
							labels[n] = (hour % step) == 0 ? hour.ToString() + "h" : null;
							// Masked hours are those outside the configured working hours.
							mask[n] = !KTL.TimeIsInRange(date, graphContext.WorkingHours);
						}
					}
					break;
				case GraphRangeType.LastMonth: // 1 mois, les jours depuis 30 jours glissants
					labels = new string[count];
					mask = new bool[count];
					{ // affiche le nom du jour sauf en (reso < 200), où ça vaut les premieres lettres des jours
						var size = width >= 400 ? "full" : (width > 200 ? "small" : "tiny");
						for (int n = 0; n < count; n++)
						{
							var date = (DateTime)graph1.Values[n].Data;
							labels[n] = GetDayOfWeekName(wmlLanguagePack, date, size);
							mask[n] = IsWeekEndDay(date.DayOfWeek, graphContext.WeekendDays);
						}
						vlines = (size == "full");
					}
					break;
				case GraphRangeType.LastMonthByDay: // 7 dernier jours, les heures des jours, la semaine du jour, le mois avec les jours
					labels = new string[count];
					mask = new bool[count];
					{ // affiche le nom du jour sauf en lowres (les premieres lettres des jours)
						for (int n = 0; n < count; n++)
						{
							var date = (DateTime)graph1.Values[n].Data;
							var dayOfWeek = date.DayOfWeek;
							var dayOfMonthName = GetDayOfMonthName(wmlLanguagePack, n, count, date, "number");
							labels[n] = dayOfMonthName;
							// Future days are masked as well as weekend days. Both are compared
							// with the local clock.
							mask[n] = (date > DateTime.Now || IsWeekEndDay(dayOfWeek, graphContext.WeekendDays));
						}
					}
					break;
				case GraphRangeType.LastMonthByWeek:// 1 mois, les semaines
					labels = new string[count];
					mask = new bool[count];
					{ // affiche le nom du mois sur le 8 de chaque mois
						var size = width <= 256 ? "tiny" : "small";
						for (int n = 0; n < count; n++)
						{
							var date = (DateTime)graph1.Values[n].Data;
							// Each month is named once, on the sample falling on the 8th.
							labels[n] = date.Day == 8 ? GetMonthName(wmlLanguagePack, date, size) : null;
							mask[n] = (date > DateTime.Now || IsWeekEndDay(date.DayOfWeek, graphContext.WeekendDays));
						}
					}
					break;
				case GraphRangeType.LastMonthByWeek4: // semaines du mois
					labels = new string[count];
					mask = new bool[count];
					{ // affiche une semaine sur 4
						// Every fourth week gets a label, prefixed with "W" only above 256 px. The
						// mask stays all false.
						for (int n = 0; n < count; n += 4)
						{
							labels[n] = ((width <= 256) ? "" : "W") + graph1.Values[n].Data?.ToString();
						}
					}
					break;
				case GraphRangeType.LastYear: // 1 an, les mois depuis 1 an glissant
					{
						labels = new string[count];
						mask = new bool[count];

						// vérifie si le premier mois n'est pas janvier
						bool isFirstNbMonth12 = (count > 0) && ((DateTime)graph1.Values[0].Data).Month != 1;

						string size = isFirstNbMonth12 ?
							(width >= 400 ? "small" : "tiny") :
							(width >= 600 ? "full" : (width > 256 ? "small" : "tiny"));
						for (int n = 0; n < count; n++) // mois glissant par semaine de 12 mois
						{
							var date = (DateTime)graph1.Values[n].Data;
							labels[n] = GetMonthName(wmlLanguagePack, date, size);

							// si c'est le premier mois du graphique ou le premier de son année, afficher l'année
							if (isFirstNbMonth12 && (n == 0 || date.Month == 1)) labels[n] += "'" + KTL.Pad((date.Year % 100), 2);

							mask[n] = (date > DateTime.Now);
						}
						// Full-size month names and separator lines are used only when the window
						// is a calendar year starting in January.
						if (!isFirstNbMonth12) vlines = true;
					}
					break;
				case GraphRangeType.LastYearByMonth: // 1 année, les mois 
					labels = new string[count];
					mask = new bool[count];
					{ // affiche le jour à midi, pour les lundis et les extrémités
						for (int n = 0; n < count; n++)
						{
							var date = (DateTime)graph1.Values[n].Data;
							int day = date.Day;
							DayOfWeek dayOfWeek = date.DayOfWeek;
							// Labels are placed only on noon samples: the first unless it is a
							// Sunday, the last unless it is a Tuesday, and every Monday.
							labels[n] = ((date.Hour == 12) && (((n == 0) && (dayOfWeek != DayOfWeek.Sunday)) || (n == count - 1 && dayOfWeek != DayOfWeek.Tuesday) || dayOfWeek == DayOfWeek.Monday)) ? day.ToString() : null;
							mask[n] = (date > DateTime.Now || IsWeekEndDay(dayOfWeek, graphContext.WeekendDays));
						}
					}
					break;
				case GraphRangeType.LastYearByYear:
					// Range types without a case leave labels and mask null, so they draw no
					// labels and no masks. This one throws instead.
					throw new NotImplementedException("DualGraphRangeType.Years not yet implemented");
			}

			// Small images and the spark style get a bare sparkline with no axes or labels.
			if (graphContext.Style == "spark" || height <= 40)
			{ // sparkline only on normal page                
				using (var render = new GraphLineRenderer(0.5F, false))
				{
					render.CreateDC(width, height, ChartHelpers.GetHtmlColor(graphContext.Background));
					render.DrawColor = Pens.LightGray;
					// The grid and masks are drawn before the series so the curves stay on top.
					// The -1 origin and the width + 2 push the edge lines just outside the image.
					render.DrawVGrid(-1, 0, width + 2, 1, 1, count); // presque toutes les heures

					// MasK représente un bout de graph à désactivé ('non travaillé')
					if (mask != null)
					{
						render.FillColor = new SolidBrush(Color.FromArgb(64, 192, 192, 224));
						for (int n = 0; n < mask.Length; n++)
						{
							if (mask[n])
								render.DrawHMask(n, -1, 0, width + 2, 2, count);
						}
					}

					RectangleF rect = new RectangleF(0, 0, width, height);

					render.SetPenBrush(GraphHelper.GetPen(GraphColor.Sun), GraphHelper.GetBrush(GraphColor.Primary, rect));
					render.Render(graph1, -1, 0, width + 2, height + 1, culture);

					if (graph2 != null)
					{
						render.SetPenBrush(GraphHelper.GetPen(GraphColor.Blue), GraphHelper.GetBrush(GraphColor.Secondary, rect));
						render.Render(graph2, -1, 0, width + 2, height + 1, culture);
					}
					if (graph3 != null)
					{
						render.SetPenBrush(GraphHelper.GetPen(GraphColor.Red), GraphHelper.GetBrush(GraphColor.Tertiary, rect));
						render.Render(graph3, -1, 0, width + 2, height + 1, culture);
					}

					return render.DC;
				}
			}
			else
			{
				using (var render = new GraphLineRenderer(0.5F, true))
				{
					// This only guards the axis labels. The series keep the YMax already set
					// above.
					if (max == 0) max = 1;
					// Cas spécial pour lowres
					bool vlinesLarge = rangeType == GraphRangeType.LastMonth || rangeType == GraphRangeType.LastMonthByDay || rangeType == GraphRangeType.LastYear;

					// base de graphiques
					render.FontColor = new SolidBrush(PenColors.Text);
					render.CreateDC(width, height, ChartHelpers.GetHtmlColor(graphContext.Background));
					render.FillColor = Brushes.White;
					// The white plot background is drawn first. The axis frame is drawn again
					// after the grid so the grid does not cover the frame.
					render.DrawOrthoAxis(onAreaX, onAreaY, onAreaW, onAreaH);

					render.DrawColor = Pens.LightGray;
					render.DrawHGrid(onAreaX, onAreaY, onAreaW, onAreaH, 4);

					render.SetPenBrush(PenColors.Axis, Color.Empty);
					render.DrawOrthoAxis(onAreaX, onAreaY, onAreaW, onAreaH);

					render.DrawHGrid(onAreaX - 2, onAreaY, 5, onAreaH, 4);
					render.DrawVGrid(onAreaX, onAreaY - 4, onAreaW, 3, vlinesLarge ? 3 : 1, count);

					// Affiche les labels et valeurs des grilles contenus dans des gradients de couleurs
					render.DrawColor = new Pen(PenColors.Grads);
					if (labels != null)
					{
						render.Font = GetGenericFont(height <= 100 ? 7f : height >= 200 ? 8f : 7.5f);
						render.WriteHGrads(onAreaX, onAreaY - 3, onAreaW, labels, vlinesLarge ? GraphTextAlign.Center | GraphTextAlign.Overline : GraphTextAlign.Center, false, vlines);
					}

					if (mask != null)
					{
						render.FillColor = new SolidBrush(Color.FromArgb(64, 192, 192, 224));
						for (int n = 0; n < mask.Length; n++)
						{
							// Masks are shaded before the series are drawn, so off-hours darken
							// the background without hiding any curve.
							if (mask[n]) render.DrawHMask(n, onAreaX, onAreaY, onAreaW, onAreaH, count);
						}
					}

					render.Font = GetGenericFont(height <= 100 ? 6 : height <= 150 ? 7 : 8);
					// If the maximum is under 4 there is one label per unit. Otherwise there are 4
					// bands.
					render.WriteVGrads(0, onAreaY, onAreaX, onAreaH, 0, max, max < 4 ? 1 : 4, ValueDisplayStyle.StackedBySizeDecimal);

					// Base des graphiques
					RectangleF rect = new RectangleF(onAreaX, onAreaY, onAreaW, onAreaH);

					// Affiche la première courbe en jaune transparent
					render.ClipCrop = 1;
					render.SetPenBrush(GetPen(GraphColor.StripYellow), GetBrush(GraphColor.StripYellow, rect));
					render.Render(graph1, onAreaX, onAreaY, onAreaW + 1, onAreaH, culture);

					if (graph2 != null)
					{ // Affiche la deuxième courbe en bleu
						render.SetPenBrush(GetPen(GraphColor.Blue), GetBrush(GraphColor.Blue, rect));
						render.Render(graph2, onAreaX, onAreaY, onAreaW + 1, onAreaH, culture);
					}

					if (graph3 != null)
					{ // Affiche la troisième courbe en rouge pâle
						render.SetPenBrush(GetPen(GraphColor.PaleRed), GetBrush(GraphColor.PaleRed, rect));
						render.Render(graph3, onAreaX, onAreaY, onAreaW + 1, onAreaH, culture);
					}
					if (graphContext.IsDemo) RenderDEMO(render.DC);
					return render.DC;
				}
			}
		}

		/// <summary>Render a special graph representing the progress of job completion with 3 nested rings</summary>
		/// <param name="graph1">Most inner ring</param>
		/// <param name="graph2">Middle ring</param>
		/// <param name="graph3">Outer ring</param>
		/// <param name="graphDots">Array of last jobs</param>
		/// <param name="now">Position of the 'now' time in the graph or negative value to ignore</param>
		/// <param name="logscale">Indicate if log scale must be used</param>
		/// <param name="graphContext">Context used for rendering</param>
		/// <returns>Rendered image</returns>
		public static Image RenderRadialGraph(GraphData graph1, GraphData graph2, GraphData graph3, GraphData graphDots, float now, bool logscale, GraphContext graphContext)
		{
			var width = graphContext.Width;
			var height = graphContext.Height;
			var culture = graphContext.Culture;

			if (width > 20000 || height > 20000) throw new InvalidOperationException(string.Format("Cannot render a graph of size {0}x{1} because it would exceed the maximum allowed memory size!", width, height));

			// Dimension du rectangle placé derrière le corps du graphique
			float shortSide = width < height ? width : height;

			// Small images keep a larger share of their space outside the rings for the dots and
			// labels.
			float GRAPH_PERCENT_SIZE_IN = (height <= 128) ? 0.70F : 0.85F;
			float GRAPH_PERCENT_SIZE_OUT = (height <= 128) ? 0.82F : 0.95F;

			// terrain de jeu pour s'amuser 
			int sizeIn = (int)(shortSide * GRAPH_PERCENT_SIZE_IN);
			int sizeOut = sizeIn;

			// Positon hautaite dans l'image
			int onAreaX = (width - sizeIn) / 2 - 2; // 2 pour éviter les 1ers px du bord, il faut calculer par la valeur pour  avoir un petit décalage à gauche et non pas au centre par rapport au SPARKLINE
			int onAreaY = (height - sizeOut) / 2 - 2; // 2 pour éviter les 1ers px du bord

			// Serachbox l'encadrement des valeurs min et max du graphique
			double max = graph1.YMax;
			if ((graph2 != null) && (graph2.YMax > max)) max = graph2.YMax;
			if ((graph3 != null) && (graph3.YMax > max)) max = graph3.YMax;
			// The three rings share one maximum so that their lengths are comparable.
			graph1.YMax = max;
			if (graph2 != null) graph2.YMax = max;
			if (graph3 != null) graph3.YMax = max;


			using (var render = new GraphRadialRenderer(shortSide * GRAPH_PERCENT_SIZE_IN, shortSide * GRAPH_PERCENT_SIZE_OUT, logscale))
			{
				render.Font = GetGenericFont(height < 100 ? 6 : (height < 400 ? 8 : 9));
				render.FontColor = new SolidBrush(PenColors.Text);
				render.CreateDC(width, height, ChartHelpers.GetHtmlColor(graphContext.Background));

				// Affiche le "dessin sous jacent aux rayons"
				render.DrawColor = new Pen(Color.FromArgb(192, 192, 255));
				render.FillColor = new SolidBrush(Color.FromArgb(240, 240, 255));
				render.DrawRadiants(graph1, onAreaX, onAreaY, sizeIn, sizeOut, sizeOut <= 100 ? 0 : 4);
				render.FillColor = null;

				// Affiche les anneaux concentriques
				if (height > 128)
				{
					render.DrawColor = new Pen(Color.FromArgb(24, PenColors.Secondary));
					render.DrawRings(8, onAreaX, onAreaY, sizeIn, sizeOut, true);
				}

				render.DrawColor = new Pen(Color.FromArgb(64, PenColors.Secondary));
				render.DrawRings(4, onAreaX, onAreaY, sizeIn, sizeOut, true);

				if (height > 128)
				{
					render.DrawRingLabel("25%", 1, 4, onAreaX, onAreaY, sizeIn, sizeOut, true);
					render.DrawRingLabel("50%", 2, 4, onAreaX, onAreaY, sizeIn, sizeOut, true);
					render.DrawRingLabel("75%", 3, 4, onAreaX, onAreaY, sizeIn, sizeOut, true);
				}

				render.DrawColor = new Pen(Color.FromArgb(128, PenColors.Secondary));
				render.FillColor = null;
				render.DrawRings(1, onAreaX, onAreaY, sizeIn, sizeOut, true);

				RectangleF rect = GetBrushRectangle(onAreaX, onAreaY, sizeIn, sizeOut);

				// Affiche les 3 anneaux du graphique principal avec les couleurs HTML
				if (graph1.YMax > 0)
				{
					render.SetPenBrush(GetPen(GraphColor.StripYellow), GetBrush(GraphColor.StripYellow, rect));
					render.Render(graph1, onAreaX, onAreaY, sizeIn, sizeOut, culture);
				}
				// Affiche les 2 anneaux du second graphique avec les couleurs HTML
				if (graph2 != null && graph2.YMax > 0)
				{
					render.SetPenBrush(GetPen(GraphColor.Blue), GetBrush(GraphColor.Blue, rect));
					render.Render(graph2, onAreaX, onAreaY, sizeIn, sizeOut, culture);
				}
				// Affiche les 1 anneaux du troisième graphique avec la couleur HTML
				if (graph3 != null && graph3.YMax > 0)
				{
					render.SetPenBrush(GetPen(GraphColor.PaleRed), GetBrush(GraphColor.PaleRed, rect));
					render.Render(graph3, onAreaX, onAreaY, sizeIn, sizeOut, culture);
				}


				// Masque indiquant la période courante (en pourcentage du temps actuel, 
				// mois = temps écoulé dans le mois; année = temps écoulé dans l'année; etc...)
				if (now >= 0)
				{
					render.FillColor = new SolidBrush(Color.FromArgb(64, 192, 192, 128));
					render.DrawRadiantMask(now, 1F, 1, onAreaX, onAreaY, sizeIn, sizeOut);
					render.FillColor = null;
					render.DrawColor = Pens.Red;
					render.DrawRay(now, 1, shortSide * GRAPH_PERCENT_SIZE_IN / 2.0F + 4, onAreaX, onAreaY, sizeIn, sizeOut);
				}


				// Affiche les jobs à l'extérieur du graphique principal selon l'heure à laquelle il on été soumis
				int count = (graphDots == null) ? 0 : graphDots.Count;
				if (count > 0)
				{
					GraphValue[] values = graphDots.Values;
					// These pens and brushes are created only when there are dots, and they are
					// disposed after the loop.
					Pen[] borderColors = GraphHelper.DailyColors.CreatePens();
					Brush[] fillColors = GraphHelper.DailyColors.CreateBrushes();
					for (int n = 0; n < count; n++)
					{
						GraphValue value = values[n];
						DateTime date = (DateTime)value.Data;
						int category = (int)value.X;
						// Dot radius is ln(1 + trunc(Y × 0.75)) plus 1 on small images or 2
						// otherwise. For example, Y = 10 gives ln 8 + 2 ≈ 4.1.
						int bulb = (int)(value.Y * 0.75);

						// Couleur entre pen et brush
						int sunny;
						// The category chooses both the colour and the ring offset (sunny), so job
						// types with the same colour can still sit at different distances.
						switch (category)
						{
							case 1: render.DrawColor = borderColors[GraphHelper.DailyColors.IndexRed]; render.FillColor = fillColors[GraphHelper.DailyColors.IndexRed]; sunny = 4; break; //Couleur printed
							case 2: render.DrawColor = borderColors[GraphHelper.DailyColors.IndexGray]; render.FillColor = fillColors[GraphHelper.DailyColors.IndexGray]; sunny = 1; break; //Success
							case 3: render.DrawColor = borderColors[GraphHelper.DailyColors.IndexGray]; render.FillColor = fillColors[GraphHelper.DailyColors.IndexGray]; sunny = 1; break; //Warning
							case 4: render.DrawColor = borderColors[GraphHelper.DailyColors.IndexOrange]; render.FillColor = fillColors[GraphHelper.DailyColors.IndexOrange]; sunny = 3; break; //Untracked
							case 5: render.DrawColor = borderColors[GraphHelper.DailyColors.IndexRed]; render.FillColor = fillColors[GraphHelper.DailyColors.IndexRed]; sunny = 4; break; //Error
							case 6: render.DrawColor = borderColors[GraphHelper.DailyColors.IndexRed]; render.FillColor = fillColors[GraphHelper.DailyColors.IndexRed]; sunny = 4; break; //Fatal error
							case 7: render.DrawColor = borderColors[GraphHelper.DailyColors.IndexOrange]; render.FillColor = fillColors[GraphHelper.DailyColors.IndexOrange]; sunny = 3; break; //Information
							case 8: render.DrawColor = borderColors[GraphHelper.DailyColors.IndexBlue]; render.FillColor = fillColors[GraphHelper.DailyColors.IndexBlue]; sunny = 2; break; //Warning
							case 9: render.DrawColor = borderColors[GraphHelper.DailyColors.IndexViolet]; render.FillColor = fillColors[GraphHelper.DailyColors.IndexViolet]; sunny = 2; break; //Standby
							case 10: render.DrawColor = borderColors[GraphHelper.DailyColors.IndexBlack]; render.FillColor = fillColors[GraphHelper.DailyColors.IndexBlack]; sunny = 5; break; //Busy
							case 11: render.DrawColor = borderColors[GraphHelper.DailyColors.IndexOrange]; render.FillColor = fillColors[GraphHelper.DailyColors.IndexOrange]; sunny = 3; break; //Busy
							default: render.DrawColor = borderColors[GraphHelper.DailyColors.IndexBlue]; render.FillColor = fillColors[GraphHelper.DailyColors.IndexBlue]; sunny = 2; break;//Executing
						}
						// The dot's distance from the centre is shortSide × (inner% + 0.005 +
						// 0.015 × sunny) / 2. For example, shortSide 200, inner 0.85 and sunny 4
						// give 200 × 0.915 / 2 = 91.5 px. The angle is the job's time of day out
						// of 24 hours.
						render.DrawBlimp((float)date.TimeOfDay.TotalHours, 24, (shortSide * (GRAPH_PERCENT_SIZE_IN + 0.005F + 0.015F * sunny)) / 2.0F, (float)Math.Log(1 + bulb) + (height <= 128 ? 1 : 2), onAreaX, onAreaY, sizeIn, sizeOut);
					}
					foreach (var pen in borderColors) pen.Dispose();
					foreach (var brush in fillColors) brush.Dispose();
				}

				// Affiche les labels...
				count = graph1.Count;
				for (int n = 0; n < count; n++)
				{
					if (graph1.Values[n].Label != null) render.WriteLabel(n, count, graph1.Values[n].Label, onAreaX, onAreaY, sizeIn, sizeOut);
				}
				if (graphContext.IsDemo) RenderDEMO(render.DC);
				return render.DC;
			}
		}
		#endregion

		#region GetGenericFont : Selection d'une fonte dans la liste des fonts par défaut

		/// <summary>
		/// This cache is keyed by style plus size and is filled by GetGenericFont. Entries are
		/// added but never removed.
		/// </summary>
		private static readonly System.Collections.Hashtable s_genericFonts = new System.Collections.Hashtable();

		/// <summary>Return the generic font for the requested size </summary>
		/// <param name="size">Font's Size (in _emSize_ unit)</param>
		/// <returns></returns>
		/// <remarks>This font is generaly square, and thus will be easy to read even in small dimensions</remarks>
		public static Font GetGenericFont(float size)
		{
			return GetGenericFont(size, FontStyle.Regular);
		}

		/// <summary>Return the generic font for the requested size and style</summary>
		/// <param name="size">Font's Size (in _emSize_ unit)</param>
		/// <param name="style"></param>
		/// <returns></returns>
		/// <remarks>This font is generaly square, and thus will be easy to read even in small dimensions</remarks>
		public static Font GetGenericFont(float size, FontStyle style)
		{
			// Fonts are cached for the life of the process and the same instance goes to every
			// caller, so a caller must never dispose a font it gets here. Disposing one would
			// break every later render that asks for that size and style.
			var key = style.ToString() + "|" + size;
			var font = s_genericFonts[key] as Font;
			if (font != null) return font;

			try
			{
				// Each family is tried in its own try block, so a family that cannot build the
				// font (for example, one lacking the requested style) moves on to the next choice
				// instead of failing the render.
				if (font == null) font = new Font("Segoe UI", size, style); // Windows Vista
			}
			catch (Exception) { }
			try
			{
				if (font == null) font = new Font("Verdana", size, style); // Le plus grand pour l'UNIX
			}
			catch (Exception) { }
			try
			{
				if (font == null) font = new Font("Arial", size, style);
			}
			catch (Exception) { }
			try
			{
				if (font == null) font = new Font(FontFamily.GenericSansSerif, size, style);
			}
			catch (Exception) { }
			try
			{
				if (font == null) font = new Font(FontFamily.GenericSerif, size, style);
			}
			catch (Exception) { }
			// This is the last resort: the first installed family that accepts this size and
			// style.
			if (font == null)
			{
				FontFamily[] families = FontFamily.Families;
				for (int i = 0; i < families.Length; i++)
				{
					try
					{
						font = new Font(families[i], size, style);
						break;
					}
					catch (Exception) { }
				}
			}
			if (font != null)
			{
				s_genericFonts[key] = font;
				return font;
			}
			// Nothing is cached on failure, so the next call repeats the whole search.
			throw new SiouxConfigurationException("Unable to select any system font! Please check the True Types font on your system!");
		}

		#endregion

		#region Render Service Font Woth...

		/// <summary>Draw the 'DEMO Version' bitting on a translucent red</summary>
		/// <param name="image">Image to draw</param>
		public static void RenderDEMO(Image image)
		{
			try
			{
				using (var demoCanvas = Graphics.FromImage(image))
				{
					demoCanvas.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit; // Améliore le rendu des textes

					// On dessine le texte DEMO
					string msg = "DEMO";
					// Below 30 px the watermark uses a fixed 6 pt font. Otherwise it is 15% of the
					// height, for example 30 pt on a 200 px image.
					Font fdemo = GetGenericFont(image.Height < 30 ? 6F : 0.15F * image.Height, FontStyle.Bold);
					var demoSize = demoCanvas.MeasureString(msg, fdemo);

					// Texte rouge translucide au centre de l'image
					using (var demoBrush = new SolidBrush(Color.FromArgb(96, 255, 0, 0)))
					{
						demoCanvas.DrawString(msg, fdemo, demoBrush, (image.Width - demoSize.Width) / 2, (image.Height - demoSize.Height) / 2);
					}
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{ // On fail pas le Rendu juste pour la DEMO
			}
		}

		/// <summary>Render an icon placed at top-left of the image if <b>status</b> is not empty, or ready</summary>
		/// <param name="image">Image to draw on</param>
		/// <param name="warning">Status code</param>
		public static void RenderWARNING(Image image, string warning)
		{
			// Only the last path segment of warning is used, so the icon lookup stays in the
			// images folder.
			string path = Path.Combine(Path.GetFullPath(PathEnv.MapPath("./images")), "status_" + Path.GetFileName(warning));
			bool crisp = true;
			// A width-specific icon is preferred and drawn with default interpolation. The generic
			// icon is scaled with bicubic filtering instead.
			string file = path + "_" + image.Width + ".png";
			if (!File.Exists(file))
			{
				file = path + ".png";
				crisp = false;
			}

			// If no icon file exists, the image is left unchanged.
			if (!File.Exists(file))
			{
				return;
			}

			using (Bitmap bitmap = new Bitmap(file))
			{ // Fond
				using (Graphics backdrop = Graphics.FromImage(image))
				{
					backdrop.CompositingMode = CompositingMode.SourceOver; // 'mélangeur' GDI+		
					backdrop.InterpolationMode = (crisp ?
						/* crisp: default interpolation   */
						System.Drawing.Drawing2D.InterpolationMode.Default :
						/* normal : legacy interpolation  */
						System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic);
					// The icon is stretched over the whole image, not just a corner.
					backdrop.DrawImage(bitmap, 0, 0, image.Width, image.Height);
				}
			}
		}

		/// <summary>Render an error image</summary>
		/// <param name="msg">Error message</param>
		/// <param name="width">Width of image</param>
		/// <param name="height">Height of image</param>
		/// <param name="imgfmt">Image format</param>
		/// <returns>Buffer compressed in the specified format</returns>
		public static byte[] RenderERROR(string msg, int width, int height, ImageFormat imgfmt)
		{
			// Width and height must be positive, or the Bitmap constructor throws
			// ArgumentException.
			using (Image image = new Bitmap(width, height, PixelFormat.Format32bppRgb))
			{
				using (Graphics canvas = Graphics.FromImage(image))
				{
					canvas.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit; //Amélioration du rendu des textes
					canvas.Clear(Color.White); // Fond blanc Servira toujours à indiquer les erreurs
					canvas.DrawRectangle(Pens.Red, 0, 0, width - 1, height - 1);
					try
					{
						Font f = GetGenericFont(height <= 16 ? 8f : 9f);
						// Text is wrapped to the image width and centred. If the font or the text
						// fails, only the red frame is returned.
						var sz = canvas.MeasureString(msg, f, width);
						canvas.DrawString(msg, f, Brushes.Red, ((width - sz.Width) / 2), ((height - sz.Height) / 2));
					}
					catch (Exception) { } // le message est affiché, ou pas

					//Renvoi des données sous la forme d'un tableau de byte[]
					using (MemoryStream ms = new MemoryStream(128 * 1024))
					{
						image.Save(ms, imgfmt);
						return ms.ToArray();
					}
				}
			}
		}

		/// <summary>Render an icon placed at top-left of the image if <b>status</b> is not empty, or ready</summary>
		/// <param name="image">Image to draw on</param>
		/// <param name="status">Status code</param>
		public static void RenderSTATUS(Image image, string status)
		{
			// Null, empty and "ready" statuses draw no icon.
			if (string.IsNullOrEmpty(status)) return;
			if (status == "ready") return;
			RenderWARNING(image, status);
		}

		#endregion

		#region IsWeekEnd : Lundi Mardi Mercredi Jeudi Vendredi|Samedi Dimanche
		public static bool IsWeekEndDay(DayOfWeek day, WeekEndDays weekEndDays)
		{
			switch (weekEndDays)
			{
				case WeekEndDays.None: return false;
				case WeekEndDays.SaturdaySunday: return (day == DayOfWeek.Saturday || day == DayOfWeek.Sunday);
				case WeekEndDays.ThursdayFriday: return (day == DayOfWeek.Thursday || day == DayOfWeek.Friday);
				case WeekEndDays.FridaySaturday: return (day == DayOfWeek.Friday || day == DayOfWeek.Saturday);
				// An unknown setting throws instead of treating every day as a weekday.
				default: throw new InvalidOperationException("Invalid configuration: s_weekEndDays = " + weekEndDays);
			}
		}
		#endregion

		#region GetDayOfWeekName (Lundi) : Getting the WML name of the day

		public static string GetDayOfWeekName(WmlLanguagePack wmlPack, DateTime d, string size)
		{
			DayOfWeek n = d.DayOfWeek;
			// The key is "days/{size}/W{n}" with Sunday as 0. For example, Monday in small size is
			// "days/small/W1", and the fallback is the enum name "Monday".
			return wmlPack.GetMessage("days/" + size + "/W" + ((int)n).ToString(), n.ToString());
		}

		public static string GetDayOfMonthName(WmlLanguagePack wmlPack, int index, int count, DateTime date, string size)
		{
			// A day number is returned only for the first sample unless it is a Sunday, the last
			// unless it is a Tuesday, every Monday, and the 1st of a month in between. Every other
			// sample gets null.
			if (index == 0 && date.DayOfWeek != 0) return date.Day.ToString();
			if (index == count - 1 && date.DayOfWeek != DayOfWeek.Tuesday) return date.Day.ToString();
			if (date.DayOfWeek == DayOfWeek.Monday) return date.Day.ToString();
			if (index > 0 && index < count - 1 && date.Day == 1) return "1";
			return null;
		}

		public static string GetMonthName(WmlLanguagePack wmlPack, DateTime d, string size)
		{
			string n = StringConverters.ToString(d.Month);
			// If the pack has no entry, the month number itself is returned.
			return wmlPack.GetMessage("months/" + size + "/M" + n, n);
		}
		#endregion

		#region GetWhateverName(string brand) Brand / JobType / Status / Media
		public static GraphColor GetQueueBrandColor(string brand)
		{
			// Brand names must be lowercase exact matches. Unknown brands get PaleYellow.
			switch (brand)
			{
				case "xerox": return GraphColor.Red;
				case "oki": case "sharp": return GraphColor.PaleRed;
				case "hp": case "ibm": return GraphColor.Blue;
				case "dell": return GraphColor.Violet;
				case "lexmark": case "epson": return GraphColor.PaleBlue;
				case "canon": case "toshiba": return GraphColor.Orange;
				case "kodak": return GraphColor.PaleOrange;
				case "kyocera": case "ricoh": return GraphColor.Green;
				case "sagem": case "samsung": return GraphColor.Sun;
				case "brother": case "minolta": case "km": case "oce": return GraphColor.PaleViolet;
				case "unknown": case "generic": case "win32": return GraphColor.Gray;
				default: return GraphColor.PaleYellow;
			}
		}

		public static GraphColor GetJobTypeColor(string type)
		{
			switch (type)
			{
				case "custom": return GraphColor.Green;
				case "report": return GraphColor.Orange;
				case "word": return GraphColor.Blue;
				case "excel": return GraphColor.Olive;
				case "ppt": return GraphColor.Orange;
				case "web": return GraphColor.PaleBlue;
				case "pdf": return GraphColor.PaleRed;
				case "email": return GraphColor.Red;
				case "image": return GraphColor.PaleOrange;
				case "copy": return GraphColor.Violet; case "scan": return GraphColor.PaleViolet;
				case "txt": case "fax": return GraphColor.Gray;
				case "unknown": return GraphColor.Other;
				default: return GraphColor.Sun;
			}
		}

		public static GraphColor GetDeviceTypeColor(string type)
		{
			switch (type)
			{
				case "color-printer": return GraphColor.Red;
				case "color-mfp": return GraphColor.Orange;
				case "color-plotter": return GraphColor.PaleViolet;
				case "bw-printer": return GraphColor.Gray;
				case "bw-mfp": return GraphColor.Blue;
				case "bw-plotter": return GraphColor.Olive;
				default: return GraphColor.Sun;
			}
		}

		public static GraphColor GetMediaColor(string format)
		{
			// Formats must be uppercase exact matches. Anything else gets Sun.
			if (format == "A4") return GraphColor.Olive;
			if (format == "A3" || format == "LEGAL") return GraphColor.Orange;
			if (format == "LETTER") return GraphColor.Blue;
			if (format == "A5") return GraphColor.Violet;
			if (format == "A0" || format == "A1") return GraphColor.Red;
			if (format == "A2") return GraphColor.PaleRed;
			return GraphColor.Sun;
		}
		#endregion
	}
}
