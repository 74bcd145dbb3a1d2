/*
 * Draws a pie chart of a GraphData onto the renderer's Surface and returns the base's DC image.
 * Render checks that a Surface and a Font exist and centres the pie in the given rectangle. It
 * then picks a path by value count: an outlined circle with "0%" for no values, a full disc with
 * its label and "100%" for one value, and separate slices otherwise. With several values, shares
 * at or under CombineUnder percent are merged into one trailing "others" slice. All slices are
 * drawn first, then the labels are collected, pushed apart by RemoveOverlapWherePossible and drawn
 * last, so they sit on top of the pie.
 */
namespace Renvolia.Charting.Renderers
{
	using Renvolia.Diagnostics.Contracts;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Globalization;
	using System.Linq;

	[DebuggerDisplay("Diameter={" + nameof(Diameter) + "}, CombineUnder={" + nameof(CombineUnder) + "}, LabelDiam={" + nameof(LabelDiameter) + "}, ExploDiam={" + nameof(ExploadDiameter) + "}, ShowLabel={" + nameof(ShowLabel) + "}, ShowPercentage={" + nameof(ShowPercentage) + "}")]
	public sealed class GraphPieChartRenderer : GraphRenderer
	{
		/// <summary>
		/// SpecialExploadDiameter starts equal to the normal explode diameter, so the slice at
		/// SpecialIndex looks like any other until that property is changed; FillColor and
		/// DrawColor default to white fill and black outline.
		/// </summary>
		public GraphPieChartRenderer(float pieDiameter, float labelDiameter, float explodeDiameter, bool showLabels, bool showPercentage, float combineUnder)
		{
			this.Diameter = pieDiameter;
			this.LabelDiameter = labelDiameter;
			this.SpecialExploadDiameter = this.ExploadDiameter = explodeDiameter;
			this.ShowLabel = showLabels;
			this.ShowPercentage = showPercentage;
			this.CombineUnder = combineUnder;
			this.FillColor = Brushes.White;
			this.DrawColor = Pens.Black;
		}

		/// <summary>Libère les ressources non managées utilisées par BaseRenderer et supprime éventuellement les ressources managées.</summary>
		/// <param name="disposing">true pour libérer les ressources managées et non managées ; false pour libérer seulement les ressources non managées.</param>
		protected override void Dispose(bool disposing)
		{
			// OtherDraw and OtherFill are disposed only when they are not the same object as
			// DrawColor or FillColor; the base Dispose runs in finally even if one of these calls
			// throws.
			try
			{
				if (disposing)
				{
					if (this.OtherDraw != null && !object.ReferenceEquals(this.OtherDraw, this.DrawColor))
					{
						this.OtherDraw.Dispose();
					}
					if (this.OtherFill != null && !object.ReferenceEquals(this.OtherFill, this.FillColor))
					{
						this.OtherFill.Dispose();
					}
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}

		public bool ShowLabel { get; set; }

		public bool ShowPercentage { get; set; }

		/// <summary>
		/// A percentage threshold: a value is merged when Y*100 &lt;= CombineUnder*sum, e.g.
		/// CombineUnder 5 with sum 200 merges every value with Y &lt;= 10; values of zero or less
		/// are merged even when CombineUnder is 0.
		/// </summary>
		public float CombineUnder { get; set; }

		public float Diameter { get; set; }

		public float LabelDiameter { get; set; }

		public float ExploadDiameter { get; set; }

		/// <summary>
		/// Explode distance used instead of ExploadDiameter for the slice whose index equals
		/// SpecialIndex, both for its offset and for its label positions.
		/// </summary>
		public float SpecialExploadDiameter { get; set; }

		public int? SpecialIndex { get; set; }

		public Brush OtherFill { get; set; }

		public Pen OtherDraw { get; set; }

		/// <summary>
		/// Translucent white for the 4 px overlay pen that, clipped to each slice, leaves a light
		/// inner rim.
		/// </summary>
		private static readonly Color GlowColor = Color.FromArgb(96, Color.White);

		private static readonly Color LabelBackground = Color.FromArgb(128, Color.White);

		public bool IsSpecial(int index)
		{
			// GetValueOrDefault yields 0 when SpecialIndex is null, so the HasValue test stops
			// index 0 from counting as special.
			return index == this.SpecialIndex.GetValueOrDefault() && this.SpecialIndex.HasValue;
		}

		public override Image Render(GraphData graph, int x, int y, int width, int height, string culture)
		{
			Contract.NotNull(graph, "graph");

			if (base.Surface == null)
			{
				throw new InvalidOperationException("A valid DC must be created before rendering");
			}
			if (base.Font == null)
			{
				throw new InvalidOperationException("A valid Font must be specified before rendering");
			}

			// Pie centre; e.g. x=0, width=200 gives ox=100. Drawing code later uses Height - oy as
			// the vertical centre.
			long ox = x + width / 2;
			long oy = y + height / 2;

			// Zero values draw an empty pie, one value a full disc, and anything else goes through
			// slicing and merging.
			switch(graph.Count)
			{
				case 0:
					DrawEmpyPie(ox, oy);
					break;

				case 1:
					DrawSinglePie(graph, ox, oy);
					break;

				default:
					DrawMultiPie(graph, ox, oy, culture);
					break;
			}

			return this.DC;
		}

		/// <summary>
		/// A movable text box. Resistance starts at 1 and grows by every pixel moved and every
		/// bounds correction, so labels that have already been pushed give way less in later
		/// collisions.
		/// </summary>
		[DebuggerDisplay("Text={" + nameof(Label.Text) + "}, X={" + nameof(Label.X) + "}, Y={" + nameof(Label.Y) + "}, Size={" + nameof(Label.Size) + ".Width} x {" + nameof(Label.Size) + ".Height}, Resistance={" + nameof(Label.Resistance) + "}")]
		internal sealed class Label
		{
			public string Text { get; set; }

			public float X { get; set; }

			public float Y { get; set; }

			public SizeF Size { get; set; }

			public float Resistance { get; set; }

			public Font Font { get; set; }

			public Label(string text, float x, float y, SizeF size, Font font)
			{
				this.Text = text;
				this.X = x;
				this.Y = y;
				this.Resistance = 1f;
				this.Size = size;
				this.Font = font;
			}

			/// <summary>
			/// Entries with null text are skipped by the overlap pass.
			/// </summary>
			public bool IsEmpty => (this.Text == null);

			public float CenterX
			{
				get { return this.X + 0.5f * this.Size.Width; }
				set { this.X = value - 0.5f * this.Size.Width; }
			}

			public float CenterY
			{
				get { return this.Y + 0.5f * this.Size.Height; }
				set { this.Y = value - 0.5f * this.Size.Height; }
			}

			public void Draw(Graphics gfx, Brush brush, Brush transpa, StringFormat format)
			{
				Draw(gfx, null, brush, transpa, format);
			}

			public void Draw(Graphics gfx, Font font, Brush brush, Brush transpa, StringFormat format)
			{
				font = font ?? this.Font;
				Contract.NotNull(font, "font");

				// The background rectangle is 1 px smaller than the measured size; the text is
				// drawn at the box's horizontal middle because the StringFormat passed in is
				// centre-aligned.
				gfx.FillRectangle(transpa, this.X, this.Y, this.Size.Width - 1, this.Size.Height - 1);
				gfx.DrawString(this.Text, font, brush, this.X + this.Size.Width / 2, this.Y, format);
			}

			/// <summary>
			/// Axis-aligned rectangle test: any separating edge returns false, so boxes that only
			/// touch edges do not collide.
			/// </summary>
			public bool CollidesWith(ref Label other)
			{
				if (this.X + this.Size.Width <= other.X) return false;
				if (this.X >= other.X + other.Size.Width) return false;
				if (this.Y + this.Size.Height <= other.Y) return false;
				if (this.Y >= other.Y + other.Size.Height) return false;
				return true;
			}

			/// <summary>
			/// Each move adds its absolute size to Resistance, so a label moved 3 px in total has
			/// Resistance 4.
			/// </summary>
			private void MoveY(float delta)
			{
				if (delta == 0) return;
				this.Y += delta;
				this.Resistance += Math.Abs(delta);
			}

			private void MoveX(float delta)
			{
				if (delta == 0) return;
				this.X += delta;
				this.Resistance += Math.Abs(delta);
			}

			/// <summary>
			/// Moves this label and/or the other by 1–2 px per call based on rounded centre
			/// offsets. If the other is lower (dy &gt; 0), this one steps up when its Resistance is
			/// not greater, and the other steps down when this one's is not smaller; equal
			/// resistances move both. E.g. resistances 1 and 3 with dy 5: only this label moves up,
			/// reaching 2. If the centres coincide exactly, nothing moves.
			/// </summary>
			public void MoveAwayFrom(ref Label other)
			{
				double dx = Math.Round(other.CenterX - this.CenterX);
				double dy = Math.Round(other.CenterY - this.CenterY);

				if (dy > 0)
				{ // we are overlapping bottom of uppper element. The most leaving one must succumb.
					float d1 = this.Resistance <= other.Resistance ? -1 : 0;
					float d2 = this.Resistance >= other.Resistance ? 1 : 0;
					this.MoveY(d1);
					other.MoveY(d2);
				}
				else if (dy < 0)
				{ // we are overlapping top of lower the most leaving one must succumb.
					float d1 = this.Resistance <= other.Resistance ? 1 : 0;
					float d2 = this.Resistance >= other.Resistance ? -1 : 0;
					this.MoveY(d1);
					other.MoveY(d2);
				}
				else
				{
					// Same rounded vertical centre: step horizontally away from the other's side;
					// d1 is -1 when the other lies to the right.
					float d1 = dx > 0 ? -1 : dx < 0 ? 1 : 0;
					if (d1 != 0)
					{ // We must move along X
						// The weaker label moves 2 px and the stronger one 1 px the other way; in
						// the first branch this label also steps down 1 px.
						if (this.Resistance <= other.Resistance)
						{ // adjust to move in order near the most resisting one.
							this.MoveX(d1 * 2);
							other.MoveX(-d1);
							if (dy >= 0 && dy <= other.Size.Height)
							{ // need some more position in Y to really succeed!
								this.MoveY(1);
							}
						}
						else
						{
							other.MoveX(-d1 * 2);
							this.MoveX(+d1);
						}
					}
				}
			}

			/// <summary>
			/// Right and bottom are fixed before left and top, so a label wider or taller than the
			/// bounds ends pinned at the left or top edge; each correction adds 1 to Resistance.
			/// </summary>
			public void CheckBounds(RectangleF bounds)
			{
				// fix X bounds
				if (this.X + this.Size.Width > bounds.Right)
				{
					this.X = bounds.Right - this.Size.Width;
					this.Resistance++;
				}
				if (this.Y + this.Size.Height > bounds.Bottom)
				{
					this.Y = bounds.Bottom - this.Size.Height;
					this.Resistance++;
				}
				if (this.X < bounds.Left)
				{
					this.X = bounds.Left;
					this.Resistance++;
				}
				if (this.Y < bounds.Top)
				{
					this.Y = bounds.Top;
					this.Resistance++;
				}
			}
		}

		/// <summary>
		/// Draws every non-merged slice, then the merged "others" slice, then builds, separates and
		/// draws all labels; a zero sum returns before anything is drawn.
		/// </summary>
		private void DrawMultiPie(GraphData graph, long ox, long oy, string culture)
		{
			float diameter = this.Diameter;

			//compute the total sum
			double sum = 0;
			var values = graph.Values;
			for (int i = 0; i < values.Length; i++)
			{
				sum += values[i].Y;
			}
			if (sum == 0) return;

			double others = 0;
			int numOthers = 0;
			int lastIndexOthers = 0;
			string lastLabelOthers = null;

			// Degrees per unit of value, e.g. sum 200 gives 1.8; GDI+ angles run clockwise, so -90
			// starts at the top.
			float scaling = (float) (360.0 / sum);
			float position = -90.0f;

			var overlay = new Pen(GlowColor, 4);

			for (int i = 0; i < values.Length; i++)
			{
				var item = values[i];

				// Small shares are only accumulated here; the last index and last non-null label
				// are kept so a lone merged value can keep its own colours and label.
				if (item.Y * 100 <= this.CombineUnder * sum)
				{ // too small, combine!
					others += item.Y;
					numOthers++;
					lastIndexOthers = i;
					if (item.Label != null) lastLabelOthers = item.Label;
				}
				else
				{
					float angle = (float)item.Y * scaling;

					// Radians of the slice's middle angle, used to push the slice outward along
					// its bisector.
					double rad = (position + angle / 2) * 0.017453f; //0.0174.. = PI/180
					// ratio is near 1 for small slices and near 0 for large ones, so small slices
					// get a flatter ellipse: explode 10 and a 10% share give ratio 0.59, explx
					// 34.5 and a height of diameter - 2.45.
					float ratio = (float) (Math.Pow((sum - item.Y) / sum, 5));
					float explode = IsSpecial(i) ? SpecialExploadDiameter : this.ExploadDiameter;
					float explx = explode * (5 * ratio + 0.5f);
					float finalExplDiam = (float)(diameter + .1 * (explode - explx));
					// The offset is scaled 0.7 horizontally and 0.4 vertically, giving an
					// elliptical, tilted explosion.
					float ix = (float)(explode * 0.7 * Math.Cos(rad));
					float iy = (float)(explode * 0.4 * Math.Sin(rad));
					Brush fill = item.FillColor ?? FillColor;
					Pen border = item.DrawColor ?? DrawColor;

					float scale = position;
					float length = angle;
					// Each slice after the first that spans more than 2 degrees starts 1 degree
					// later and is 1 degree shorter, leaving a visible gap; position still
					// advances by the full angle below.
					if (i > 0 && length > 2)
					{
						scale += 1;
						length -= 1;
					}

					ix = ox - diameter / 2 + ix;
					// The top edge uses finalExplDiam so a flattened slice stays centred
					// vertically.
					iy = Height - oy - finalExplDiam / 2 + iy;

					// The silver shadow is drawn 3 px right and down before the fill so the fill
					// covers it.
					if (fill != null)
					{
						// draw shadow
						Surface.FillPie(new SolidBrush(Color.FromArgb(128, Color.Silver)), ix + 3, iy + 3, diameter, finalExplDiam, scale, length);
						// draw fill
						Surface.FillPie(fill, ix, iy, diameter, finalExplDiam, scale, length);

						// draw inner overlay for 3D effect
						using (var path = new GraphicsPath())
						{
							// Clipping to the slice path keeps only the inner half of the wide
							// overlay pen, producing the rim highlight.
							path.AddPie(ix, iy, diameter, finalExplDiam, scale, length);
							Surface.SetClip(path, CombineMode.Replace);
							Surface.DrawPie(overlay, ix, iy, diameter, finalExplDiam, scale, length);
							Surface.ResetClip();
						}
					}

					if (border != null)
					{ //draw edge
						Surface.DrawPie(border, ix, iy, diameter, finalExplDiam, scale, length);
					}

					// Only drawn slices advance position, so the merged slice takes the remaining
					// arc at the end.
					position += angle;
				}
			}

			// draw others

			if (numOthers > 0)
			{
				// The merged slice uses its own explode formula (factor 1 instead of 0.5, 0.05
				// instead of 0.1) and always ExploadDiameter, never the special diameter.
				float angle = (float)others * scaling;

				double rad = (position + angle / 2) * 0.017453f; //0.0174.. = PI/180

				float ratio = (float)Math.Pow((sum - others) / sum, 5);
				float explode = this.ExploadDiameter * (5 * ratio + 1);
				float finalExplDiam = (float)(diameter + .05 * (this.ExploadDiameter - explode));
				float ix = (float)(this.ExploadDiameter * 0.7 * Math.Cos(rad));
				float iy = (float)(this.ExploadDiameter * 0.4 * Math.Sin(rad));

				if (angle > 2)
				{
					position += 1;
					angle -= 1;
				}

				ix = ox - diameter / 2 + ix;
				iy = Height - oy - finalExplDiam / 2 + iy;

				// A single merged value keeps its own fill and border; otherwise OtherFill and
				// OtherDraw are used, falling back to the defaults.
				var fill = (numOthers == 1 && values[lastIndexOthers].FillColor != null) ? values[lastIndexOthers].FillColor : (OtherFill ?? FillColor);
				var border = (numOthers == 1 && values[lastIndexOthers].DrawColor != null) ? values[lastIndexOthers].DrawColor : (OtherDraw ?? DrawColor);

				if (fill != null)
				{
					// draw shadow
					Surface.FillPie(new SolidBrush(Color.FromArgb(128, Color.Silver)), ix + 3, iy + 3, diameter, finalExplDiam, position, angle);
					// fill
					Surface.FillPie(fill, ix, iy, diameter, finalExplDiam, position, angle);

					// draw inner overlay for 3D effect
					using (var path = new GraphicsPath())
					{
						path.AddPie(ix, iy, diameter, finalExplDiam, position, angle);
						Surface.SetClip(path);
						Surface.DrawPie(overlay, ix, iy, diameter, finalExplDiam, position, angle);
						Surface.ResetClip();
					}
				}

				if (border != null)
				{ 
					//draw edge
					Surface.DrawPie(border, ix, iy, diameter, finalExplDiam, position, angle);
				}

			}
			overlay?.Dispose();
			overlay = null;

			//------------------
			//Labels
			//------------------
			position = -90.0f;

			// Two slots per drawn slice, per merged slice and for the title, since each slice can
			// add a percentage and a name; e.g. 5 values with 2 merged plus a title gives
			// (5-2+1+1)*2 = 10.
			var labels = new Label[((values.Length - numOthers + (numOthers > 0 ? 1 : 0)) + (this.Title != null ? 1 : 0)) * 2];
			int nl = 0;

			//Graph Title

			if (this.Title != null)
			{

				var ttSize = this.Title.Measure();
				// The title is centred horizontally at the top edge, using its own font when set.
				labels[nl++] = new Label(this.Title.Text, (this.Width - ttSize.Width) / 2, 0, ttSize, this.Title.Font ?? this.Font);
			}

			var font = this.Font;
			using (var format = new StringFormat(StringFormat.GenericDefault) {  Alignment =  StringAlignment.Center })
			using (var smallFont = new Font(this.Font, FontStyle.Bold))
			{

				for (int i = 0; i < values.Length; i++)
				{
					var item = values[i];

					// The inverse of the merge test, so position replays exactly the angles used
					// while drawing.
					if (item.Y * 100 > this.CombineUnder * sum)
					{
						float angle = (float)item.Y * scaling;
						double rad = (position + angle / 2) * 0.017453f; //0.0174.. = PI/180

						// add pourcent values under each piece
						if (this.ShowPercentage)
						{
							float pct = (float)(item.Y * 100 / sum);
							// Rounded to two decimals; a positive share that rounds to 0 is shown
							// as "<0.01%", e.g. Y=1 of sum 30000. Invariant culture is used, so
							// the decimal separator does not follow the culture argument.
							pct = (float)Math.Round(pct * 100) / 100;
							string s = (pct == 0 && item.Y > 0) ? "<" + 0.01.ToString(CultureInfo.InvariantCulture) + "%" : pct.ToString(CultureInfo.InvariantCulture) + "%";
							float cornerRadial = diameter + (IsSpecial(i) ? SpecialExploadDiameter - ExploadDiameter : 0);
							// 0.4 and 0.37 of the diameter put the percentage at about 80% and 74%
							// of the radius, inside the slice.
							float cornerX = ox + (float)(cornerRadial * .4 * Math.Cos(rad));
							float cornerY = Height - oy + (float)(cornerRadial * .37 * Math.Sin(rad));

							var size = Surface.MeasureString(s, smallFont, SizeF.Empty, format);
							// Dividing by 2 - cos shifts the box by its whole width on the right
							// side (cos 1) but by a third on the left (cos -1), pulling text
							// toward the centre; it is then clamped to m_bmp's width and height.
							cornerX -= size.Width / (float)(2 - Math.Cos(rad));
							if (cornerX < 0)
							{
								cornerX = 0;
							}
							else if (cornerX + size.Width >= this.m_bmp.Width)
							{
								cornerX = this.m_bmp.Width - size.Width;
							}
							cornerY -= size.Height / (float)(2 - Math.Sin(rad));
							if (cornerY < 0)
							{
								cornerY = 0;
							}
							else if (cornerY + size.Height >= this.m_bmp.Height)
							{
								cornerY = this.m_bmp.Height - size.Height;
							}

							labels[nl++] = new Label(s, cornerX, cornerY, size, smallFont);
						}

						if (this.ShowLabel && item.Label != null)
						{
							string label = item.Label;
							if (label.Contains("|"))
							{
								// A '|' in a label marks a line break.
								label = label.Replace("|", Environment.NewLine);
							}

							// Names sit on an ellipse of 0.5 by 0.45 of LabelDiameter, pushed
							// farther out for the special slice.
							float cornerDist = LabelDiameter + (IsSpecial(i) ? SpecialExploadDiameter - ExploadDiameter : 0);
							float cornerX = ox + (float)(cornerDist * 0.5 * Math.Cos(rad));
							float cornerY = Height - oy + (float)(cornerDist * 0.45 * Math.Sin(rad));

							var size = Surface.MeasureString(label, font, SizeF.Empty, format);
							cornerX -= size.Width / (float)(2 - Math.Cos(rad));
							cornerY -= size.Height / (float)(2 - Math.Sin(rad));
							if (cornerX < 0)
							{
								cornerX = 0;
							}
							else if (cornerX + size.Width >= this.m_bmp.Width)
							{
								cornerX = this.m_bmp.Width - size.Width;
							}
							if (cornerY < 0)
							{
								cornerY = 0;
							}
							else if (cornerY + size.Height >= this.m_bmp.Height)
							{
								cornerY = this.m_bmp.Height - size.Height;
							}
							labels[nl++] = new Label(label, cornerX, cornerY, size, font);
						}

						position += angle;
					}

				}

				if (numOthers > 0)
				{
					float angle = (float)others * scaling;
					double rad = (position + angle / 2) * 0.017453f; //0.0174.. = PI/180

					if (this.ShowPercentage)
					{
						// The merged share is rounded to one decimal and its box centred on the
						// anchor; Y is only clamped at the top here, and CheckBounds later keeps
						// it inside the bottom edge.
						float pct = (float)(others * 100 / sum);
						pct = (float)Math.Round(pct * 10) / 10;
						string s = pct.ToString(CultureInfo.InvariantCulture) + "%";

						float cornerX = ox + (float)(diameter * 0.4 * Math.Cos(rad));
						float cornerY = Height - oy + (float)(diameter * 0.37 * Math.Sin(rad));

						var size = Surface.MeasureString(s, smallFont);
						cornerX -= size.Width / 2;
						cornerY -= size.Height / 2;

						if (cornerX < 0) cornerX = 0;
						if (cornerX + size.Width >= this.m_bmp.Width) cornerX = this.m_bmp.Width - size.Width;
						if (cornerY < 0) cornerY = 0;

						labels[nl++] = new Label(s, cornerX, cornerY, size, smallFont);
					}
					if (this.ShowLabel)
					{
						// A lone merged value keeps its own label; otherwise the
						// "GRAPHS/LABELS/OTHERS" message is fetched from the culture's language
						// pack, with "Autres" as the second argument.
						string label = ((numOthers == 1) && (lastLabelOthers != null)) ? lastLabelOthers : Renvolia.Globalization.Wml.WmlMessages.CurrentApplication.GetLanguagePack(culture, false).GetMessage("GRAPHS/LABELS/OTHERS", "Autres");
						if (label.IndexOf('|') >= 0)
						{
							label = label.Replace("|", Environment.NewLine);
						}

						float cornerX = ox + (float)(this.LabelDiameter * 0.5 * Math.Cos(rad));
						float cornerY = Height - oy + (float)(this.LabelDiameter * 0.45 * Math.Sin(rad));

						var size = Surface.MeasureString(label, font);
						cornerX -= size.Width / 2;
						cornerY -= size.Height / 2;

						if (cornerX < 0) cornerX = 0;
						if (cornerX + size.Width >= this.m_bmp.Width) cornerX = this.m_bmp.Width - size.Width;
						if (cornerY < 0) cornerY = 0;

						labels[nl++] = new Label(label, cornerX, cornerY, size, font);
					}
				}

				//------------------
				//Label background
				//------------------

				if (nl > 0)
				{
					// Labels are separated within the whole m_bmp area and drawn over a
					// translucent white box.
					var bounds = new RectangleF(0, 0, this.m_bmp.Width, this.m_bmp.Height);
					RemoveOverlapWherePossible(labels, nl, bounds);
					using (var lightFill = new SolidBrush(LabelBackground))
					{
						for (int i = 0; i < nl; i++)
						{
							labels[i].Draw(Surface, FontColor, lightFill, format);
						}
					}
				}
			}
		}

		/// <summary>
		/// Draws one full disc with shadow, rim overlay and outline; when the value has a label,
		/// its name goes diameter/12 above the centre and a bold "100%" below, with the pair
		/// separated before drawing.
		/// </summary>
		private void DrawSinglePie(GraphData graph, long ox, long oy)
		{
			var dc = this.Surface;

			float diameter = this.Diameter;

			var value = graph.Values[0];
			var fill = value.FillColor ?? FillColor;
			var border = value.DrawColor ?? DrawColor;

			if (fill != null)
			{
				using (var shadow = new SolidBrush(Color.FromArgb(128, Color.Silver)))
				{
					// draw shadow
					dc.FillEllipse(shadow, ox + 3 - diameter / 2, Height + 2 - oy - diameter / 2, diameter, diameter);
				}
				dc.FillEllipse(fill, ox - diameter / 2, Height - oy - diameter / 2, diameter, diameter);

				using (var overlay = new Pen(GlowColor, 4))
				{
					// draw some inner smudge
					dc.DrawEllipse(overlay, ox - diameter / 2, Height - oy - diameter / 2, diameter, diameter);
				}
			}
			if (border != null)
			{ 
				// draw edge
				dc.DrawEllipse(border, ox - diameter / 2, Height - oy - diameter / 2, diameter, diameter);
			}

			var label = value.Label;
			if (label != null)
			{
				using (var format = new StringFormat(StringFormat.GenericDefault) { Alignment = StringAlignment.Center })
				{
					var a = new Label[2];

					if (label.IndexOf('|') >= 0)
					{
						label = label.Replace("|", Environment.NewLine);
					}
					var sf = dc.MeasureString(label, this.Font, SizeF.Empty, format);

					a[0] = new Label(label, ox - sf.Width / 2, Height - oy - sf.Height / 2 - diameter / 12, sf, Font);

					using (var font = new Font(this.Font, FontStyle.Bold))
					{
						label = "100%";
						sf = dc.MeasureString(label, font, SizeF.Empty, format);
						a[1] = new Label(label, ox - sf.Width / 2, Height - oy - sf.Height / 2 + diameter / 12, sf, font);

						var bounds = new RectangleF(0, 0, this.m_bmp.Width, this.m_bmp.Height);
						RemoveOverlapWherePossible(a, a.Length, bounds);

						using (var lightFill = new SolidBrush(LabelBackground))
						{
							foreach (var k in a)
							{
								k.Draw(dc, FontColor, lightFill, format);
							}
						}
					}
				}
			}

		}

		/// <summary>
		/// With no values, only the outline (if DrawColor is set) and a centred "0%" are drawn;
		/// FillColor is not used.
		/// </summary>
		private void DrawEmpyPie(long ox, long oy)
		{
			var dc = this.Surface;
			var font = this.Font;

			float diameter = this.Diameter;

			if (this.DrawColor != null)
			{
				dc.DrawEllipse(this.DrawColor, ox - diameter / 2, Height - oy - diameter / 2, diameter, diameter);
			}

			var sf = dc.MeasureString("0%", font);
			dc.DrawString("0%", font, this.FontColor, ox - sf.Width / 2, Height - oy - sf.Height / 2);
		}

		/// <summary>
		/// Runs at most 10 passes, comparing every pair within length in both orders and nudging
		/// colliding labels 1–2 px, then clamping each to bounds. A pass with no collision ends
		/// early, so large overlaps can remain after the last pass. Null and empty entries are
		/// skipped.
		/// </summary>
		private void RemoveOverlapWherePossible(Label[] labels, int length, RectangleF bounds)
		{
			Contract.NotNull(labels, nameof(labels));

			if (length > labels.Length)
			{
				throw new ArgumentOutOfRangeException(nameof(length), length, "Length must be within the array");
			}

			int safeStop = 10;
			while (safeStop-- > 0)
			{
				bool moved = false;
				for (int i = 0; i < length; i++)
				{
					var a = labels[i];
					if (a?.IsEmpty ?? true) continue;

					for (int j = 0; j < length; j++)
					{
						if (i == j) continue;
						var b = labels[j];
						if (b?.IsEmpty ?? true) continue;

						if (a.CollidesWith(ref b))
						{
							moved = true;
							a.MoveAwayFrom(ref b);
						}					
					}
					a.CheckBounds(bounds);
					labels[i] = a;
				}
				if (!moved) break;
			}
		}
	}

}
