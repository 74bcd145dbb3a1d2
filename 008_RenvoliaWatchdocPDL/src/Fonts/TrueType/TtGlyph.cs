/*
 * Parses one TrueType 'glyf' record into its bounding box, contour end points and points, or into
 * a list of compound component records, and turns simple outlines into GDI+ shapes. Load reads the
 * big-endian header and then branches on the contour count. Short or inconsistent data stops
 * parsing and leaves IsValid false, with only the fields read so far filled in. Bearings and
 * advance width are never read by Load and are set through properties. GetContourPoints and
 * GetPath need the end points and points that Load fills for a simple glyph.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Drawing;
using System.Drawing.Drawing2D;
using Renvolia.Memory;

namespace Renvolia.Watchdoc.PDL.Fonts.TrueType
{

	[DebuggerDisplay("Id={m_id}, Code={m_code}, Position={m_position}, IsValid={m_valid}, IsCompound={m_compound}, Char='{m_id>0?(char)(m_id+29):'?'}', Points={m_numberOfContours}/{m_numberOfPoints}, AdvanceWidth={m_advanceWidth}")]
	public sealed class TtGlyph
	{
		/// <summary>Font to which this glyph belong</summary>
		private readonly TtFont m_font;
		/// <summary>Char code that match this glyph</summary>
		private int m_code;
		/// <summary>Position of this glyph in within the 'glyf' font table</summary>
		private long m_position;
		/// <summary>Unique glyph Id within a font</summary>
		private int m_id;

		/// <summary>Indicate if the glyph has been parsed correctly</summary>
		private bool m_valid;
		/// <summary>Indicate if this glyph is a compound glyph</summary>
		private bool m_compound;

		/// <summary>Number of contours defining the glyph</summary>
		private int m_numberOfContours;
		// bounding box values
		private short m_xMin;
		private short m_xMax;
		private short m_yMin;
		private short m_yMax;

		/// <summary>Index of last point for each contour</summary>
		private ushort[] m_endPtsOfContours;

		/// <summary>Left Side Bearing</summary>
		private short m_leftSideBearing;
		/// <summary>Top Side Bearing</summary>
		private short m_topSideBearing;
		/// <summary>Advance Width</summary>
		private short m_advanceWidth;

		/// <summary>Number of points making up the glyph</summary>
		private int m_numberOfPoints;
		/// <summary>Points that make up the glyph</summary>
		private TtPoint[] m_points;

		/// <summary>
		/// Component records of a compound glyph; stays null for simple glyphs, so Components
		/// returns null for them.
		/// </summary>
		private TtSubGlyph[] m_subGlyphs;

		public TtGlyph(TtFont font, int id, int code, long position)
		{
			if (font == null)
			{
				throw new ArgumentNullException("font");
			}
			m_font = font;
			m_id = id;
			m_code = code;
			m_position = position;
		}

		/// <summary>
		/// Delegates with position 0, then restores the given position and parses the slice at
		/// once, so the new glyph is already loaded or marked invalid.
		/// </summary>
		public TtGlyph(TtFont font, int id, int code, Slice data, long position)
			: this(font, id, code, 0)
		{
			if (data.IsNull)
			{
				throw new NullReferenceException("stream");
			}
			else if (data.IsEmpty)
			{
				throw new InvalidOperationException("Stream is already EOF!");
			}
			m_position = position;
			var reader = data.ToSliceReader();
			Load(ref reader);
		}

		/// <summary>
		/// Builds a glyph with no contours or points and a zero bounding box that counts as valid
		/// without reading any data.
		/// </summary>
		public static TtGlyph CreateEmptyGlyph(TtFont font, int id, int code, long position)
		{
			TtGlyph glyph = new TtGlyph(font, id, code, position);
			glyph.m_numberOfContours = 0;
			glyph.m_numberOfPoints = 0;
			glyph.m_xMin = glyph.m_xMax = glyph.m_yMin = glyph.m_yMax = 0;
			glyph.m_valid = true;
			return glyph;
		}

		/// <summary>
		/// Resets m_valid first and sets it only at the very end, so any early return below marks
		/// the glyph invalid.
		/// </summary>
		public void Load(ref SliceReader reader)
		{
			// result
			m_valid = false;

			// glyph data
			if (!reader.HasMore)
			{
				throw new ArgumentException("Reader is already EOF!", "reader");
			}

			// not enough data for minimal glyph header
			if (reader.Remaining < 10)
			{
				return;
			}

			// Offset: 0 // -1 => compound glyph
			m_numberOfContours = (short)reader.ReadFixed16BE();
			// Offset: 2 // // minimum unit coordinates
			m_xMin = (short)reader.ReadFixed16BE(); // left
			m_yMin = (short)reader.ReadFixed16BE(); // bottom
			// Offset: 6 // // maximum unit coordinates
			m_xMax = (short)reader.ReadFixed16BE(); // right
			m_yMax = (short)reader.ReadFixed16BE(); // top
			// Offset: 10 // compound or simple glyph follows

			if (!reader.HasMore)
			{
				return;
			}

			// A negative contour count marks a compound glyph, which is built from other glyphs
			// instead of its own points.
			if (m_numberOfContours == -1 || m_numberOfContours == 65535)
			{ // compound glyph

				m_compound = true;
				List<TtSubGlyph> subGlyphs = new List<TtSubGlyph>();
				TtCompoundFlags compoundFlags;
				// Reads one component per pass and keeps going while the f5_More flag is set in
				// the flags just read.
				do
				{
					if (!reader.HasMore)
					{
						return;
					}

					// compound glyph description
					compoundFlags = (TtCompoundFlags)reader.ReadFixed16BE();

					int index = reader.ReadFixed16BE();
					int arg1, arg2;

					// get the arguments
					if ((compoundFlags & TtCompoundFlags.f1_Word) > 0)
					{
						arg1 = (short)reader.ReadFixed16BE();
						arg2 = (short)reader.ReadFixed16BE();
					}
					else
					{
						arg1 = (sbyte)reader.ReadByte();
						arg2 = (sbyte)reader.ReadByte();
					}
					int a, b, c, d;
					// we don't have the other flags. we put defaults
					if ((compoundFlags & TtCompoundFlags.f3_Scale) > 0)
					{
						int scale = (short)reader.ReadFixed16BE();
						a = scale; d = scale;
						b = c = 0;
					}
					else if ((compoundFlags & TtCompoundFlags.f5_ScaleXY) > 0)
					{
						a = (short)reader.ReadFixed16BE();
						d = (short)reader.ReadFixed16BE();
						b = c = 0;
					}
					else if ((compoundFlags & TtCompoundFlags.f6_MatrixScale) > 0)
					{
						a = (short)reader.ReadFixed16BE();
						b = (short)reader.ReadFixed16BE();
						c = (short)reader.ReadFixed16BE();
						d = (short)reader.ReadFixed16BE();
					}
					else
					{
						a = d = 1;
						b = c = 0;
					}
					subGlyphs.Add(new TtSubGlyph(compoundFlags, index, arg1, arg2, a, b, c, d));
				}
				while ((compoundFlags & TtCompoundFlags.f5_More) > 0);

				m_subGlyphs = subGlyphs.ToArray();
			}
			else if (m_numberOfContours > 0)
			{ // simple glyph

				// Each contour end point takes two bytes, so a glyph with 3 contours needs at
				// least 6 bytes left.
				if (reader.Remaining < (m_numberOfContours * 2))
				{
					return;
				}
				m_endPtsOfContours = new ushort[m_numberOfContours];
				// read all the contours
				ushort maxPoints = 0;
				for (int c = 0; c < m_numberOfContours; c++)
				{
					ushort endPt = reader.ReadFixed16BE();
					// End points must strictly increase. For example [3, 7] is accepted, while [3,
					// 3] stops parsing. The point count is then the last end point plus one: 8
					// here.
					if (c > 0 && endPt <= m_endPtsOfContours[c - 1])
					{ // contour end points must be strictly increasing
						return;
					}
					m_endPtsOfContours[c] = endPt;
					if (endPt > maxPoints)
					{
						maxPoints = endPt;
					}
				}
				m_numberOfPoints = maxPoints + 1;

				// skip hint data (we don't use it, we replace it with our own)
				if (!reader.HasMore)
				{
					return;
				}
				// The length-prefixed instruction bytes are skipped and never kept.
				int instructionSize = reader.ReadFixed16BE();
				reader.Skip(instructionSize);

				#region parse points
				// check data left is enough to contain all the flags, so no need to check for each flag individually                
				if (reader.Remaining < m_numberOfPoints)
				{
					return;
				}

				// read flags for all points
				TtSimpleFlags[] flags = new TtSimpleFlags[m_numberOfPoints];
				for (ushort i = 0; i < m_numberOfPoints; )
				{
					int asByte = reader.ReadByte();
					if (asByte < 0)
					{
						return;
					}

					TtSimpleFlags flag = (TtSimpleFlags)(byte)asByte;
					flags[i++] = flag;
					// A Repeat flag is followed by a count of extra copies. For example flag F
					// with count 3 fills four entries. A count that would overrun the flag array
					// stops parsing.
					if ((flag & TtSimpleFlags.Repeat) > 0)
					{ // read N what ever they is
						int repeatCount = reader.ReadByte();
						if (repeatCount < 0 || repeatCount > m_numberOfPoints - i)
						{
							return;
						}
						for (int j = 0; j < repeatCount; j++)
						{
							flags[i++] = flag;
						}
					}
				}

				// read X coordinates
				short[] xc = new short[m_numberOfPoints];
				int xVal = 0;
				int delta = 0;
				for (int i = 0; i < m_numberOfPoints; i++)
				{
					TtSimpleFlags flag = flags[i];
					if ((flag & TtSimpleFlags.ShortX) > 0)
					{
						delta = reader.ReadByte();
						if (delta < 0)
						{
							return;
						}
						if ((flag & TtSimpleFlags.SameX) == 0)
						{ // word is negatif
							delta = -delta;
						}
					}
					else if ((flag & TtSimpleFlags.SameX) == 0)
					{
						if (reader.Remaining < 2)
						{
							return;
						}
						delta = (short)reader.ReadFixed16BE();
					}
					else
					{
						delta = 0;
					}
					xVal += delta;
					xc[i] = (short)xVal;
				}

				// read Y coordinates
				short[] yc = new short[m_numberOfPoints];
				int yVal = 0;
				for (int i = 0; i < m_numberOfPoints; i++)
				{
					TtSimpleFlags flag = flags[i];
					if ((flag & TtSimpleFlags.ShortY) > 0)
					{
						if (!reader.HasMore)
						{
							return;
						}
						delta = reader.ReadByte();
						if ((flag & TtSimpleFlags.SameY) == 0)
						{ // word is negatif
							delta = -delta;
						}
					}
					else if ((flag & TtSimpleFlags.SameY) == 0)
					{
						if (reader.Remaining < 2)
						{
							return;
						}
						delta = (short)reader.ReadFixed16BE();
					}
					else
					{
						delta = 0;
					}
					yVal += delta;
					yc[i] = (short)yVal;
				}
				#endregion

				m_points = new TtPoint[m_numberOfPoints];
				for (int i = 0; i < m_numberOfPoints; i++)
				{
					// The OnCurve flag separates on-curve points from quadratic control points.
					m_points[i] = new TtPoint(xc[i], yc[i], ((byte)flags[i] & (byte)TtSimpleFlags.OnCurve) > 0);
				}
			}

			// ready to go
			m_valid = true;
		}

		public TtFont Font
		{
			get
			{
				return m_font;
			}
		}

		public int Id
		{
			get
			{
				return m_id;
			}
		}

		public int Code
		{
			get
			{
				return m_code;
			}
			set
			{
				m_code = value;
			}
		}

		public long Position
		{
			get
			{
				return m_position;
			}
			set
			{
				m_position = value;
			}
		}

		public bool IsValid
		{
			get
			{
				return m_valid;
			}
		}

		/// <summary>Returns the number of contour</summary>
		public int NumContours
		{
			get
			{
				return m_numberOfContours;
			}
		}

		/// <summary>Returns the number of points in the point table</summary>
		public int NumPoints
		{
			get
			{
				return m_numberOfPoints;
			}
		}

		/// <summary>Returns the array of points used by this glyph</summary>
		public TtPoint[] Points
		{
			get
			{
				return m_points;
			}
		}

		public int XMin
		{
			get
			{
				return m_xMin;
			}
		}

		public int XMax
		{
			get
			{
				return m_xMax;
			}
		}

		public int YMin
		{
			get
			{
				return m_yMin;
			}
		}

		public int YMax
		{
			get
			{
				return m_yMax;
			}
		}

		public short LeftSideBearing
		{
			get
			{
				return m_leftSideBearing;
			}
			set
			{
				m_leftSideBearing = value;
			}
		}
		public short TopSideBearing
		{
			get
			{
				return m_topSideBearing;
			}
			set
			{
				m_topSideBearing = value;
			}
		}

		public short AdvanceWidth
		{
			get
			{
				return m_advanceWidth;
			}
			set
			{
				m_advanceWidth = value;
			}
		}

		public bool IsCompound
		{
			get
			{
				return m_compound;
			}
		}

		/// <summary>
		/// Reports 1 for a simple glyph. For a compound glyph it reports the number of components
		/// read.
		/// </summary>
		public int NumComponents
		{
			get
			{
				if (!m_compound)
				{
					return 1;
				}
				return m_subGlyphs.Length;
			}
		}

		public TtSubGlyph[] Components
		{
			get
			{
				return m_subGlyphs;
			}
		}

		public override string ToString()
		{
			return "TtGlyph[" + m_code.ToString() + "@" + m_position.ToString() + "#" + m_id.ToString() + (m_compound ? "-C]" : "-S]");
		}

		/// <summary>
		/// Hands the glyph and rendering settings to TtGlyphRaster.
		/// </summary>
		[Obsolete("Experimental - Do Not Use")]
		public TtGlyphRaster CreateRaster(float fontSize, float dpiX, float dpiY, Color color, TtRasterFlags flags)
		{
			return new TtGlyphRaster(this, fontSize, dpiX, dpiY, color, flags);
		}

		public TtPoint GetPoint(int index)
		{
			if (index < 0 || index >= m_numberOfPoints)
			{
				throw new ArgumentOutOfRangeException("index", index, "Point index out of range");
			}
			return m_points[index];
		}

		public bool IsPointOnCurve(int index)
		{
			if (index < 0 || index >= m_numberOfPoints)
			{
				throw new ArgumentOutOfRangeException("index", index, "Point index out of range");
			}
			return m_points[index].OnCurve;
		}

		/// <summary>
		/// Returns one contour as a closed polyline with its first point repeated at the end. With
		/// end points [3, 7], index 1 covers points 4..7 and returns 5 entries.
		/// </summary>
		public Point[] GetContourPoints(int index)
		{
			if (index < 0 || index >= m_numberOfContours)
			{
				throw new ArgumentOutOfRangeException("index");
			}
			int firstPoint = (index == 0) ? 0 : m_endPtsOfContours[index - 1] + 1;
			int lastPoint = m_endPtsOfContours[index];

			Point[] tab = new Point[lastPoint - firstPoint + 2];
			for (int i = firstPoint; i <= lastPoint; i++)
			{
				tab[i - firstPoint] = GetPoint(i).Point;
			}
			tab[lastPoint - firstPoint + 1] = tab[0];
			return tab;
		}

		/// <summary>
		/// Builds one closed figure per contour. Font units are scaled and shifted, and Y is
		/// subtracted from offsetY because font Y grows upward while GDI+ Y grows downward.
		/// </summary>
		public GraphicsPath GetPath(float offsetX, float offsetY, float scaleX, float scaleY)
		{
			GraphicsPath path = new GraphicsPath();
			for (int c = 0; c < m_numberOfContours; c++)
			{
				int firstPoint = (c == 0) ? 0 : m_endPtsOfContours[c - 1] + 1;
				int lastPoint = m_endPtsOfContours[c];
				path.StartFigure();
				for (int i = firstPoint; i <= lastPoint; i++)
				{
					TtPoint point1 = m_points[i];
					// Neighbour indexes wrap back to the contour's first point, so the last point
					// links to the first.
					int index = (i + 1 > lastPoint) ? firstPoint : (i + 1);
					TtPoint point2 = m_points[index];
					int index1 = (index + 1 > lastPoint) ? firstPoint : (index + 1);
					TtPoint point3 = m_points[index1];
					// Two on-curve points in a row are joined by a straight line.
					if (point1.OnCurve && point2.OnCurve)
					{
						path.AddLine(offsetX + scaleX * point1.X, offsetY - scaleY * point1.Y, offsetX + scaleX * point2.X, offsetY - scaleY * point2.Y);
					}
					else if (point1.OnCurve || !point2.OnCurve)
					{

						// When two off-curve points are next to each other, the on-curve point
						// between them is implied at their midpoint. That midpoint serves as the
						// curve's start or end.
						Point startPt = point1.OnCurve ? point1.Point : point1.GetMidPoint(point2);
						Point endPt = point3.OnCurve ? point3.Point : point3.GetMidPoint(point2);
						// Turns the quadratic curve (start, control point2, end) into a cubic by
						// placing the cubic's controls two thirds of the way toward point2. For
						// start (0,0), control (3,3) and end (6,0) this gives A=(2,2) and B=(4,2).
						float Ax = startPt.X + 2f * (point2.X - startPt.X) / 3f;
						float Ay = startPt.Y + 2f * (point2.Y - startPt.Y) / 3f;
						float Bx = point2.X + (endPt.X - point2.X) / 3f;
						float By = point2.Y + (endPt.Y - point2.Y) / 3f;

						path.AddBezier(
							offsetX + scaleX * startPt.X, offsetY - scaleY * startPt.Y,
							offsetX + scaleX * Ax, offsetY - scaleY * Ay,
							offsetX + scaleX * Bx, offsetY - scaleY * By,
							offsetX + scaleX * endPt.X, offsetY - scaleY * endPt.Y
						);

						// When point3 is on-curve the curve already ends at point3, so point2 is
						// skipped and the next pass starts at point3.
						if (point1.OnCurve && !point2.OnCurve && point3.OnCurve)
						{
							i++;
						}
						else if (!point1.OnCurve && !point2.OnCurve && point3.OnCurve)
						{
							i++;
						}
					}
				}
				path.CloseFigure();
			}
			return path;
		}

		[SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline", Justification = "Contract")]
		private static readonly Renvolia.Diagnostics.SiouxSink Sioux = new Renvolia.Diagnostics.SiouxSink("TTF", "TtGlyph");
	}
}
