using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.PDL;

namespace Renvolia.Watchdoc.SpoolMonitor
{
	/// <summary>Parameters of an apperçu (bitmap)</summary>
	[DebuggerDisplay("Page={Page}, Size={Width}x{Height}, Quality={Quality}, Purpose={Purpose}")]
	public sealed class PreviewParams
	{
		/// <summary>Get or set the index of the page</summary>
		public int Page { get; set; }

		/// <summary>Get or set the maximum width of the preview</summary>
		public int Width { get; set; }

		/// <summary>Get or set the maximum height of the preview</summary>
		public int Height { get; set; }

		/// <summary>Get or set the rendering quality</summary>
		public PageRenderingQuality Quality { get; set; }

		/// <summary>Get or set the rendering purpose</summary>
		public PageRenderingPurpose Purpose { get; set; }

		/// <summary>List of filters to apply to the rendered bitmap</summary>
		public List<PreviewFilterItem> Filters { get; set; }

		/// <summary>Return true if both the width and the height are zero (means use native size)</summary>
		public bool IsEmpty => Width == 0 && Height == 0;

		/// <summary>Return true if the specified size ratio is "landscape": width is greater than height</summary>
		public bool IsLandscape => Width > Height;

		/// <summary>Returns true if this instance has at least one filter to apply</summary>
		public bool HasFilters => (this.Filters?.Count ?? 0) > 0;

		public PreviewParams()
		{ }

		private PreviewParams(int page, int width, int height, PageRenderingQuality quality, PageRenderingPurpose purpose)
		{
			this.Page = page;
			this.Width = width;
			this.Height = height;
			this.Quality = quality;
			this.Purpose = purpose;
		}

		/// <summary>Make a copy of this instance</summary>
		public static PreviewParams Copy(PreviewParams source)
		{
			Contract.NotNull(source, nameof(source));
			var p = new PreviewParams(source.Page, source.Width, source.Height, source.Quality, source.Purpose);
			if (source.Filters != null)
			{
				// The copy gets its own list holding the same entries, so adding or removing
				// filters on one instance doesn't change the other.
				p.Filters = new List<PreviewFilterItem>(source.Filters);
			}
			return p;
		}

		public static PreviewParams Copy(PreviewParams source, int page)
		{
			// Reuses Copy, so a null source is rejected there.
			var copy = Copy(source);
			copy.Page = page;
			return copy;
		}

		/// <summary>Create a set of params for a standard CI apperçu</summary>
		public static PreviewParams CreateStandard(int page, int width, int height, PageRenderingQuality quality)
		{
			return new PreviewParams(page, width, height, quality, PageRenderingPurpose.StandardDisplay);
		}

		/// <summary>Create a set of params for a thumbnail apperçu</summary>
		public static PreviewParams CreateThumbnail(int page, int width, int height, PageRenderingQuality quality)
		{
			return new PreviewParams(page, width, height, quality, PageRenderingPurpose.Thumbnail);
		}

		/// <summary>Create a set of params for a browsing apperçu (I.E: expert system sits on top of it)</summary>
		public static PreviewParams CreateBrowse(int page, int width, int height, PageRenderingQuality quality)
		{
			return new PreviewParams(page, width, height, quality, PageRenderingPurpose.Browse);
		}

		/// <summary>Default params (autosize, std)</summary>
		public static PreviewParams Empty => new PreviewParams();

		/// <summary>Swap width and height</summary>
		public PreviewParams Rotate()
		{
			// Changes this instance in place and returns it, so calls can be chained.
			int t = this.Width;
			this.Width = this.Height;
			this.Height = t;
			return this;
		}

		/// <summary>Specify the size of the apperçu to be generated</summary>
		/// <param name="width">Width of the desired apperçu</param>
		/// <param name="height">Height of the desired apperçu</param>
		public PreviewParams SetSize(int width, int height)
		{
			this.Width = width;
			this.Height = height;
			return this;
		}

		/// <summary>Specify the size of the apperçu to be generated, keeping the aspect ratio of the source apperçu</summary>
		/// <param name="desiredWidth">Desired width of the apperçu</param>
		/// <param name="desiredHeight">Desired height of the apperçu</param>
		/// <param name="sourceWidth">Width of the source apperçu</param>
		/// <param name="sourceHeight">Height of the source apperçu</param>
		public PreviewParams SetSizeKeepRatio(int desiredWidth, int desiredHeight, double sourceWidth, double sourceHeight)
		{
			// If both desired sizes are 0, the current size stays as it is, which keeps the native
			// size when IsEmpty holds.
			if (desiredWidth != 0)
			{
				if (desiredHeight != 0)
				{
					this.SetSize(desiredWidth, desiredHeight);
				}
				else
				{
					this.SetWidthKeepRatio(desiredWidth, sourceWidth, sourceHeight);
				}
			}
			else
			{
				if (desiredHeight != 0)
					this.SetHeightKeepRatio(desiredHeight, sourceWidth, sourceHeight);
			}

			return this;
		}

		/// <summary>Set the desired width, and adjust the height to keep the ratio of the specified source width/height. After this call, both Width and Height are specified</summary>
		public PreviewParams SetWidthKeepRatio(int width, double sourceWidth, double sourceHeight)
		{
			if (width <= 0) throw new ArgumentException("Width must be greater than zero", nameof(width));

			this.Width = width;
			// The result is truncated, not rounded. For a 2480x3508 source and width 200,
			// 3508*200/2480 = 282.9 gives Height 282.
			this.Height = (int)(sourceHeight * width / sourceWidth);
			return this;
		}

		/// <summary>Set the desired height, and adjust the width to keep the ratio of the specified source width/height. After this call, both Width and Height are specified</summary>
		public PreviewParams SetHeightKeepRatio(int height, double sourceWidth, double sourceHeight)
		{
			if (height <= 0) throw new ArgumentException("Height must be greater than zero", nameof(height));

			this.Height = height;
			// Truncated the same way. For a 2480x3508 source and height 300, 2480*300/3508 = 212.1
			// gives Width 212.
			this.Width = (int)(sourceWidth * height / sourceHeight);
			return this;
		}

		public PreviewParams AddFilters(string filters)
		{
			if (!String.IsNullOrEmpty(filters))
			{
				var items = ParseFilters(filters);
				if (items != null && items.Count > 0)
				{
					// The parsed list is adopted as-is when none exists yet. Later additions go
					// into that same list.
					if (this.Filters == null)
						this.Filters = items;
					else
						this.Filters.AddRange(items);
				}
			}
			return this;
		}

		/// <summary>Process the list of preview filters on an image</summary>
		public Image ProcessFilters(Image image, IJob job)
		{
			return ProcessImageFilters(image, this.Filters, job);
		}

		/// <summary>Parse a string containing a sequence of filter function names, separated by the ';'</summary>
		public static List<PreviewFilterItem> ParseFilters(string filters)
		{
			// Null or empty input returns null, but input made only of separators or unknown names
			// returns an empty list, so callers should check both.
			if (String.IsNullOrEmpty(filters)) return null;

			string[] items = filters.Split(';');

			var tmp = new List<PreviewFilterItem>(items.Length);
			for (int i = 0; i < items.Length; i++)
			{
				string item = items[i];
				if (!String.IsNullOrEmpty(item))
				{
					// Only the first ':' splits name from argument, so the argument may contain
					// more colons. "gray:" gives an empty argument, not null.
					int pos = item.IndexOf(':');
					string arg = pos < 0 ? null : item.Substring(pos + 1);
					string name = pos < 0 ? item : item.Substring(0, pos);

					// Names match case-insensitively; an unknown name is dropped without an error.
					switch (name.ToLowerInvariant())
					{
						case "disabled":
							tmp.Add(new PreviewFilterItem(PreviewFilterType.OverlayDisabled, arg));
							break;
						case "denied":
							tmp.Add(new PreviewFilterItem(PreviewFilterType.OverlayDenied, arg));
							break;
						case "warning":
							tmp.Add(new PreviewFilterItem(PreviewFilterType.OverlayWarning, arg));
							break;
						case "gray":
						case "grayscale":
							tmp.Add(new PreviewFilterItem(PreviewFilterType.ConvertGrayscale, arg));
							break;
						case "conjurer":
							tmp.Add(new PreviewFilterItem(PreviewFilterType.ConvertConjurerLCD, arg));
							break;
						case "elise":
							tmp.Add(new PreviewFilterItem(PreviewFilterType.ConvertEliseLCD, arg));
							break;
						case "pinehurst":
							tmp.Add(new PreviewFilterItem(PreviewFilterType.ConvertPinehurstLCD, arg));
							break;
						case "portrait":
							tmp.Add(new PreviewFilterItem(PreviewFilterType.ForcePortrait, arg));
							break;
						case "landscape":
							tmp.Add(new PreviewFilterItem(PreviewFilterType.ForceLandscape, arg));
							break;
						case "canvas":
							tmp.Add(new PreviewFilterItem(PreviewFilterType.CanvasCentered, arg));
							break;
						case "thickness":
							tmp.Add(new PreviewFilterItem(PreviewFilterType.Thickness3D, arg));
							break;
						case "pagenum":
							tmp.Add(new PreviewFilterItem(PreviewFilterType.PageNumber, arg));
							break;
					}
				}
			}
			return tmp;
		}

		/// <summary>Applique la liste de filtres à une image</summary>
		public static Image ProcessImageFilters(Image image, IEnumerable<PreviewFilterItem> filters, IJob job = null)
		{
			Contract.NotNull(image, nameof(image));

			if (filters != null)
			{
				foreach (var filter in filters)
				{
					switch (filter.Type)
					{
						case PreviewFilterType.OverlayDisabled:
							// Draws onto the current image in place; there is no replacement or
							// dispose.
							PreviewImageFilter.RenderDisabled(image);
							break;

						case PreviewFilterType.ConvertGrayscale:
							{
								var tmp = PreviewImageFilter.ConvertToGrayscale(image);
								// Each converting filter returns a new image and disposes the one
								// it replaces, so after this method the caller must keep only the
								// returned image. The image passed in may already be disposed.
								// Filters run in list order, so each one works on the previous
								// one's output.
								image.Dispose();
								image = tmp;
								break;
							}
						case PreviewFilterType.ConvertConjurerLCD:
							{
								var tmp = PreviewImageFilter.ConvertToXeroxConjurerLCD(image);
								image.Dispose();
								image = tmp;
								break;
							}
						case PreviewFilterType.ConvertEliseLCD:
							{
								var tmp = PreviewImageFilter.ConvertToXeroxEliseLCD(image);
								image.Dispose();
								image = tmp;
								break;
							}
						case PreviewFilterType.ConvertPinehurstLCD:
							{
								var tmp = PreviewImageFilter.ConvertToXeroxPinehurstLCD(image);
								image.Dispose();
								image = tmp;
								break;
							}

						case PreviewFilterType.ForcePortrait:
							{
								// Rotation depends on the job's orientation; with no job this
								// filter does nothing.
								if (job != null && job.IsLandscape)
								{
									var tmp = PreviewImageFilter.RotateImage(image, false);
									image.Dispose();
									image = tmp;
								}
								break;
							}
						case PreviewFilterType.ForceLandscape:
							{
								if (job != null && !job.IsLandscape)
								{
									var tmp = PreviewImageFilter.RotateImage(image, true);
									image.Dispose();
									image = tmp;
								}
								break;
							}
						case PreviewFilterType.CanvasCentered:
							{
								// centered image in a canvas of free size and bg color
								// param is <width>x<height>,<background-color>
								// ex: 500x650,FFCC00
								var p = filter.Param.Split(new[] { ',' });
								// The size is required as "<width>x<height>". A missing or
								// non-numeric part becomes -1, which the check below rejects.
								var sz = p[0]; // mandatory
								var bg = p.Length == 1 ? "FFFFFF" : p[1]; // white if missing

								// size=>width+height+backgr-color
								p = sz.Split(new[] { 'x' });
								int width = p[0].ToInt32(-1);
								int height = p.Length == 1 ? -1 : p[1].ToInt32(-1);
								if (width <= 0 || height <= 0) throw new InvalidOperationException("Invalid size specified for canvas");
								// Only the 6-digit hex form is accepted here; the 3-digit
								// shorthand that the thickness filter takes is rejected.
								if (bg.Length != 6) throw new InvalidOperationException("Invalid color specified for canvas");

								// create a new bitmap
								var tmp = new Bitmap(width, height, image.PixelFormat);
								using (var gfx = System.Drawing.Graphics.FromImage(tmp))
								{
									// background in specified color
									gfx.Clear(Renvolia.Charting.ChartHelpers.GetHtmlColor("#" + bg));
									// compute centered orginal pos
									float dx = ((float)(tmp.Width - image.Width)) / 2, dy = ((float)(tmp.Height - image.Height)) / 2;
									// we keep the same size
									gfx.DrawImage(image, dx, dy, image.Width, image.Height);
								}
								image.Dispose();
								image = tmp;
								break;
							}

						case PreviewFilterType.Thickness3D:
							{
								// param is <type>,<depth>,<outline-color>,<face-color>,<background-color>,rev
								// ex: solid,72,999,CCC,FFF

								var p = filter.Param.Split(new[] { ',' });
								var type = p[0]; // mandatory
								// A missing or unparsable depth gives 0, which turns the shadow
								// off.
								int depth = p.Length >= 2 ? p[1].ToInt32(0) : 0; // if missing => shadow must be disabled
								string outlineColor = p.Length >= 3 ? p[2] : null;
								string faceColor = p.Length >= 4 ? p[3] : null;
								string backColor = p.Length >= 5 ? p[4] : null;
								// Reversal only happens when the sixth field is exactly "rev"
								// (case-sensitive).
								bool reverse = p.Length >= 6 && p[5] == "rev";

								System.Drawing.Color outline = String.IsNullOrEmpty(outlineColor) ? Renvolia.Charting.ChartHelpers.GetHtmlColor("#888") : Renvolia.Charting.ChartHelpers.GetHtmlColor("#" + outlineColor);
								System.Drawing.Color face = String.IsNullOrEmpty(faceColor) ? Renvolia.Charting.ChartHelpers.GetHtmlColor("#CCC") : Renvolia.Charting.ChartHelpers.GetHtmlColor("#" + faceColor);
								// An empty or "transparent" background keeps the area behind the
								// thickness transparent; the outline and face default to #888 and
								// #CCC.
								System.Drawing.Color back = String.IsNullOrEmpty(backColor) || backColor == "transparent" ? System.Drawing.Color.Transparent : Renvolia.Charting.ChartHelpers.GetHtmlColor("#" + backColor);

								switch (type.ToLowerInvariant())
								{
									case "stairs":
										{
											var tmp = PreviewImageFilter.Thickness3DStairs(image, depth, reverse, outline, face, back);
											image.Dispose();
											image = tmp;
											break;
										}
									case "solid":
										{
											var tmp = PreviewImageFilter.Thickness3DSolid(image, depth, reverse, outline, face, back);
											image.Dispose();
											image = tmp;
											break;
										}
									default:
										{
											throw new NotSupportedException($"Unsupported style '{type}' for 3D thickness filter");
										}
								}
								break;
							}
						case PreviewFilterType.PageNumber:
							{
								// param is <pagenum>,<fontsize>,<fg>,<bg>
								var p = filter.Param.Split(new[] { ',' });

								int page = p[0].ToInt32(0);
								float fontSize = p.Length >= 2 ? p[1].ToSingle(8, null) : 8;
								string fgColor = p.Length >= 3 ? p[2] : "333";
								string bgColor = p.Length >= 4 ? p[3] : "FFF";

								var fg = Renvolia.Charting.ChartHelpers.GetHtmlColor("#" + fgColor);
								// The label background is drawn at alpha 128, so the page shows
								// through it. Color.Empty means no background at all.
								var bg = String.IsNullOrEmpty(bgColor) || bgColor == "transparent" ? System.Drawing.Color.Empty : System.Drawing.Color.FromArgb(128, Renvolia.Charting.ChartHelpers.GetHtmlColor("#" + bgColor));

								PreviewImageFilter.OverlayPageNumber(image, page, fontSize, fg, bg);
								break;
							}
					}
				}
			}
			return image;
		}

		public static byte[] EncodeImage(Image image, ImageFormat format)
		{
			Contract.NotNull(image, nameof(image));
			Contract.NotNull(format, nameof(format));

			// This only sets the starting buffer capacity, 256 KB when either side is at least 256
			// px and 64 KB otherwise. The stream grows past it as needed.
			using (var ms = new MemoryStream(image.Width >= 256 || image.Height >= 256 ? 256 * 1024 : 64 * 1024))
			{
				image.Save(ms, format);
				return ms.ToArray();
			}
		}

		public override string ToString()
		{
			return $"PreviewParams[Page={this.Page}, Size={this.Width}x{this.Height}, Quality={this.Quality}, Purpose={this.Purpose}]";
		}


	}

}
