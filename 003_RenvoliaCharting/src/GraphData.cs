using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Charting
{
	/// <summary>Represents a set of values that can be rendered into a chart</summary>
	[DebuggerDisplay("Count={Count}, X=[{XMin}..{XMax}], Y=[{YMin}..{YMax}], Tag={Tag}")]
	public sealed class GraphData
	{
		/// <summary>Number of data points in the graph</summary>
		public int Count;

		/// <summary>Lowest value on the X axis</summary>
		public double XMin;
		/// <summary>Highest value on the X axis</summary>
		public double XMax;

		/// <summary>Lowest value on the Y axis</summary>
		public double YMin;
		/// <summary>Highest value on the Y axis</summary>
		public double YMax;

		/// <summary>Collection of values that make up the graph.</summary>
		public readonly GraphValue[] Values;

		/// <summary>Optional tag associated with the graph</summary>
		public string Tag;

		/// <summary>Create a graph with the specified number of data points</summary>
		/// <param name="count">Number of data points to store</param>
		public GraphData(int count)
		{
			// Every point starts zeroed. The bounds stay 0 and Tag stays null until ComputeAll is
			// called.
			this.Count = count;
			this.Values = new GraphValue[count];
		}

		/// <summary>Create a graph with the specified data points</summary>
		/// <param name="values">List of data points to set</param>
		/// <param name="tag">Optional string tag for this graph</param>
		public GraphData(GraphValue[] values, string tag)
		{
			Contract.NotNull(values, nameof(values));

			this.Count = values.Length;
			this.Values = values;
			this.Tag = tag;
			// This is the only constructor that computes all four cached bounds.
			ComputeAll();
		}

		/// <summary>Create a graph from a table of float values</summary>
		/// <param name="ys">Y coordinates of each data point</param>
		public GraphData(float[] ys)
		{
			Contract.NotNull(ys, nameof(ys));

			var values = new GraphValue[ys.Length];
			for (int i = 0; i < ys.Length; i++)
			{
				values[i].Y = ys[i];
			}

			this.Count = ys.Length;
			this.Values = values;

			// Only YMax is cached here. Every X stays 0 and YMin stays 0, so callers needing YMin
			// must compute it themselves.
			this.YMax = ComputeYMax();
		}

		/// <summary>Create graphs from a table of double values</summary>
		/// <param name="ys">Y coordinates of each data point</param>
		public GraphData(double[] ys)
		{
			Contract.NotNull(ys, nameof(ys));

			var values = new GraphValue[ys.Length];
			for (int i = 0; i < ys.Length; i++)
			{
				values[i].Y = ys[i];
			}

			this.Count = ys.Length;
			this.Values = values;

			this.YMax = ComputeYMax();
		}

		/// <summary>Create a graph from a 2D matrix of values</summary>
		/// <param name="matrix">2D matrix of Y values</param>
		/// <param name="column">If true, create a graph from values in the same column (stride is the matrix width). If false, create a graph from values in the same row (stride is 1)</param>
		/// <param name="index">Index of the column or row used to initialize this graph</param>
		public GraphData(long[,] matrix, bool column, int index)
		{
			Contract.NotNull(matrix, nameof(matrix));

			// With column true, count is the row count, and index must be below GetLength(1). A
			// 3x4 matrix read by column gives 3 points.
			int count = matrix.GetLength(column ? 0 : 1);
			var values = new GraphValue[count];
			if (column)
			{
				for (int i = 0; i < count; i++)
				{
					values[i].Y = matrix[i, index];
				}
			}
			else
			{
				for (int i = 0; i < count; i++)
				{
					values[i].Y = matrix[index, i];
				}
			}

			this.Count = count;
			this.Values = values;

			this.YMax = ComputeYMax();
		}

		/// <summary>Access/Set the Y value of the datapoint at index <paramref name="index"/></summary>
		public double this[int index]
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.Values[index].Y; }
			set { this.Values[index].Y = value; }
		}

		/// <summary>
		/// Multiply and Add change values in place and return this. The cached bounds are not
		/// refreshed.
		/// </summary>
		public GraphData Multiply(double factor)
		{
			return Transform((x) => x * factor);
		}

		public GraphData Add(double constant)
		{
			return Transform((x) => x + constant);
		}

		public GraphData MaybeInterpolate(int width, GraphDataInterpolationMode mode = GraphDataInterpolationMode.Average)
		{
			// Count 1000 at width 300 gives 3.33, which rounds to stride 3. Count 450 rounds 1.5
			// away from zero to 2. Below that ratio the same instance is returned, not a copy.
			int pointsPerBarIndex = (int)Math.Round(this.Count / ((double)width), MidpointRounding.AwayFromZero);
			if (pointsPerBarIndex > 1)
			{
				return Interpolate(pointsPerBarIndex, mode);
			}
			return this;
		}

		/// <summary>
		/// Returns a new graph with its bounds computed. The source values are not modified.
		/// </summary>
		public GraphData Interpolate(int stride, GraphDataInterpolationMode mode)
		{
			if (stride <= 1)
				return this;

			return new GraphData(
				InterpolateData(this.Values, stride, mode),
				this.Tag
			);
		}

		public static GraphValue[] InterpolateData(GraphValue[] ys, int stride, GraphDataInterpolationMode interp)
		{
			if (stride <= 1)
				return ys;

			// Integer division drops a trailing partial group: 10 values with stride 3 give 3
			// points, and the last value is ignored. Each result copies X, Label, Data and colors
			// from the first point of its group.
			var new_ys = new GraphValue[(ys.Length / stride)];
			switch (interp)
			{
				case GraphDataInterpolationMode.None:
					{ // Keep only the first data point of each stride
						for (int i = 0, j = 0; i < new_ys.Length; i++, j += stride)
							new_ys[i] = ys[j];
					}
					break;
				case GraphDataInterpolationMode.Average:
					{ // Average all datapoints.
						for (int i = 0, j = 0; i < new_ys.Length; i++, j += stride)
						{
							new_ys[i] = ys[j];
							double num = 0;
							int sum = 0;
							for (int u = 0; u < stride; u++)
								if (ys[j + u].Y >= 0)
								{
									num += ys[j + u].Y;
									sum++;
								}
							// If all of these were -1, then new_y must be -1, otherwise just average.
							new_ys[i].Y = sum == 0 ? -1 : ((num) / sum);
						}
					}
					break;
				case GraphDataInterpolationMode.Min:
					{ // Take the min of all datapoints
						for (int i = 0, j = 0; i < new_ys.Length; i++, j += stride)
						{
							new_ys[i] = ys[j];
							double sum = ys[j].Y;
							for (int u = 1; u < stride; u++)
							{
								double new_v = ys[j + u].Y;
								if (sum < 0) // While sum is still -1, take this value instead
									sum = new_v;
								else if (new_v >= 0)
									sum = Math.Min(sum, new_v);
							}
							// If all of these were -1, then new_y must be -1, otherwise just save whatever the min is.
							new_ys[i].Y = sum < 0 ? -1 : sum;
						}
					}
					break;
				case GraphDataInterpolationMode.Max:
					{ // Take the max of all datapoints
						for (int i = 0, j = 0; i < new_ys.Length; i++, j += stride)
						{
							new_ys[i] = ys[j];
							double max = ys[j].Y;
							for (int u = 1; u < stride; u++)
							{
								double new_v = ys[j + u].Y;
								max = Math.Max(max, new_v);
							}
							// Any negative maximum collapses to the missing marker -1.
							new_ys[i].Y = max < 0 ? -1 : max;
						}
					}
					break;
				case GraphDataInterpolationMode.Sum:
					{ // Sum all datapoints.
						for (int i = 0, j = 0; i < new_ys.Length; i++, j += stride)
						{
							new_ys[i] = ys[j];
							// Starting at -1 keeps an all-missing group at -1. The first
							// non-negative value replaces the marker, so {-1, 2, 3} sums to 5.
							double sum = -1;
							for (int u = 0; u < stride; u++)
							{
								double new_v = ys[j + u].Y;
								if (new_v >= 0)
								{
									sum = sum < 0 ? new_v : sum + new_v;
								}
							}
							new_ys[i].Y = sum;
						}
					}
					break;
				default:
					// Any mode not listed above throws.
					throw new NotSupportedException("Invalid Spark Line interpolation mode");
			}
			return new_ys;
		}

		/// <summary>C# version of JavaScript [].forEach</summary>
		public GraphData Apply(Action<int, double> action)
		{
			var values = this.Values;
			for (int i = 0; i < values.Length; i++)
			{
				action(i, values[i].Y);
			}
			return this;
		}

		public GraphData ApplyColoring<TState>(TState state, Func<TState, int, double, (Pen pen, Brush brush)> action)
		{
			var values = this.Values;
			for (int i = 0; i < values.Length; i++)
			{
				var pair = action(state, i, values[i].Y);
				// A null pen or brush in the returned pair keeps the point's existing one.
				if (pair.pen != null) values[i].DrawColor = pair.pen;
				if (pair.brush != null) values[i].FillColor = pair.brush;
			}
			return this;
		}

		/// <summary>
		/// Values are overwritten in place. Call ComputeAll afterwards if the cached bounds matter.
		/// </summary>
		public GraphData Transform(Func<double, double> functor)
		{
			var values = this.Values;
			for (int i = 0; i < values.Length; i++)
			{
				values[i].Y = functor(values[i].Y);
			}
			return this;
		}

		/// <summary>Setup the X coodinate of the values in the set</summary>
		/// <param name="start">Starting value of the X series: usually 0 or 0.5</param>
		/// <param name="step">Step between successive X values: usually 1 or -1</param>
		public GraphData FillVectorX(double start, double step)
		{
			var values = this.Values;
			double x = start;
			for (int i = 0; i < values.Length; i++)
			{
				values[i].X = x;
				x += step;
			}
			return this;
		}

		/// <summary>Computes the max value of X across the whole set</summary>
		public double ComputeXMax()
		{
			var values = this.Values;
			if (values.Length == 0) return 0;

			double max = values[0].X;
			for (int i = 1; i < values.Length; i++)
			{
				if (values[i].X > max) max = values[i].X;
			}
			return max;
		}

		/// <summary>Computes the min value of X across the whole set</summary>
		public double ComputeXMin()
		{
			var values = this.Values;
			if (values.Length == 0) return 0;

			double min = values[0].X;
			for (int i = 1; i < values.Length; i++)
			{
				if (values[i].X < min) min = values[i].X;
			}
			return min;
		}

		/// <summary>Computes the max value of Y across the whole set</summary>
		public double ComputeYMax()
		{
			return ComputeYMax(null);
		}

		/// <summary>Computes the max value of Y across the positive values of the set</summary>
		public double ComputeYMaxPositives()
		{
			// Zero counts as positive here.
			return ComputeYMax((i, v) => v >= 0);
		}

		/// <summary>Computes the max value of Y across the selected values of the set</summary>
		public double ComputeYMax(Func<int, double, bool> selector)
		{
			var values = this.Values;
			if (values.Length == 0) return 0;

			// NaN means nothing has been selected yet. An empty set, or one where no value passes
			// the selector, yields 0.
			double max = double.NaN;
			for (int i = 0; i < values.Length; i++)
			{
				if (selector == null || selector(i, values[i].Y))
				{
					if (double.IsNaN(max) || values[i].Y > max)
						max = values[i].Y;
				}
			}

			return !double.IsNaN(max) ? max : 0;
		}

		/// <summary>Computes the min value of Y across the whole set</summary>
		public double ComputeYMin()
		{
			return ComputeYMin(null);
		}

		/// <summary>Computes the min value of Y across the positive values of the set</summary>
		public double ComputeYMinPositives()
		{
			return ComputeYMin((i, v) => v >= 0);
		}

		/// <summary>Computes the min value of Y across the selected values of the set</summary>
		public double ComputeYMin(Func<int, double, bool> selector)
		{
			var values = this.Values;
			if (values.Length == 0) return 0;

			double min = double.NaN;
			for (int i = 0; i < values.Length; i++)
			{
				if (selector == null || selector(i, values[i].Y))
				{
					if (double.IsNaN(min) || values[i].Y < min) min = values[i].Y;
				}
			}

			return !double.IsNaN(min) ? min : 0;
		}

		/// <summary>Computes the mean of X values</summary>
		public double ComputeXMean()
		{
			var values = this.Values;
			if (values.Length == 0) return 0;

			double sum = 0;
			for (int i = 0; i < values.Length; i++)
			{
				sum += values[i].X;
			}

			return sum / values.Length;
		}

		/// <summary>Computes the mean of Y values</summary>
		public double ComputeYMean()
		{
			var values = this.Values;
			if (values.Length == 0) return 0;

			double sum = 0;
			for (int i = 0; i < values.Length; i++)
			{
				sum += values[i].Y;
			}

			return sum / values.Length;
		}

		/// <summary>Normalize the data in order to fit values in the 0..level range using a linear scaling</summary>
		public GraphData NormalizeYLinear(double level, bool floorAtMinimum)
		{
			var values = this.Values;
			if (values.Length == 0) return this;

			// Relies on the cached YMin/YMax, not the current values. Example: YMax 50, min 0 and
			// level 100 map 25 to 50. Results are not clamped, so values outside the cached range
			// land outside 0..level.
			double min = floorAtMinimum ? this.YMin : 0;
			double delta = this.YMax - min;
			// A flat series or a zero level sets every point to level.
			if (delta == 0 || level == 0)
			{
				for (int i = 0; i < values.Length; i++)
					values[i].Y = level;
				return this;
			}

			level = level / delta;
			for (int i = 0; i < values.Length; i++)
			{
				values[i].Y = (values[i].Y - min) * level; 
			}

			return this;
		}

		/// <summary>Normalize the data in order to fit values in the 0..level range using a square root scaling</summary>
		public GraphData NormalizeYSqrt(double level, bool floorAtMinimum)
		{
			var values = this.Values;
			if (values.Length == 0) return this;

			// Square roots of negative values, including the -1 missing marker, give NaN.
			double min = floorAtMinimum ? Math.Sqrt(this.YMin) : 0;
			double delta = Math.Sqrt(this.YMax) - min;
			if (delta == 0 || level == 0)
			{
				for (int i = 0; i < values.Length; i++)
					values[i].Y = level;
				return this;
			}

			level = level / delta;
			for (int i = 0; i < values.Length; i++)
			{
				values[i].Y = (Math.Sqrt(values[i].Y) - min) * level;
			}

			return this;
		}

		/// <summary>Log scaling of a single value</summary>
		/// <remarks>Returns -1 for negatives, 0 for 0, the value itself for values up to 1, and 1+log10(value) for all others</remarks>
		public static double Log10Shifted(double v)
		{
			if (v < 0) return -1;
			if (v == 0) return 0;
			if (v <= 1) return v;
			// The result is continuous at 1: 1 maps to 1, and 100 maps to 3.
			return 1 + Math.Log(v, 10);
		}

		public static double Log10Normalized(double v)
		{
			if (v < 0) return -1;
			// Everything from 0 to 1 maps to 0, and 1000 maps to 3.
			if (v <= 1) return 0;
			return Math.Log(v, 10);
		}

		public GraphData NormalizeYLog10Shifted()
		{
			return Transform((v) => Log10Shifted(v));
		}

		public GraphData NormalizeYLog10()
		{
			return Transform((v) => Log10Normalized(v));
		}

		public GraphData ComputeAll()
		{
			this.XMin = ComputeXMin();
			this.XMax = ComputeXMax();
			this.YMin = ComputeYMin();
			this.YMax = ComputeYMax();
			return this;
		}

		/// <summary>Returns true if all values in the set are zero</summary>
		public bool IsEmpty
		{
			get
			{
				var values = this.Values;
				// A zero-length set also counts as empty.
				if (values.Length != 0)
				{
					foreach (var v in values)
					{
						if (v.Y != 0) return false;
					}
				}
				return true;
			}
		}

		/// <summary>Returns true if at least one value in the set is equal to <paramref name="empty"/></summary>
		public bool HasAtLeastOneEmpty(double empty = 0)
		{
			var values = this.Values;
			if (values.Length != 0)
			{
				foreach (var v in values)
				{
					if (v.Y == empty) return true;
				}
			}
			return false;
		}

		/// <summary>Copies all the points that are not zero (or equal to <paramref name="empty"/>) into a new array</summary>
		public GraphData DiscardEmptyValues(double empty = 0)
		{
			var values = this.Values;
			if (values.Length == 0)
			{
				return new GraphData(0);
			}

			// The first pass counts matches so the result array gets the exact size. The result's
			// bounds are not computed, and X values are copied as they are.
			int n = 0;
			foreach (var v in values)
			{
				if (v.Y != empty) ++n;
			}

			var ret = new GraphData(n);
			if (n == 0)
			{
				return ret;
			}

			n = 0;
			var res = ret.Values;
			foreach (var v in values)
			{
				if (v.Y != empty) res[n++] = v;
			}

			return ret;
		}

		public GraphData ApplyColorGradient(Color[] colors, double[] stops)
		{
			var values = this.Values;
			for (int i = 0; i < values.Length; i++)
			{
				ref GraphValue value = ref values[i];
				// Y must already lie in the range of the stops, for example after normalizing.
				// Negative points keep their current pen.
				if (value.Y >= 0)
				{
					// Each point gets its own new Pen. ClearFillAndDraw(true) releases them.
					value.DrawColor = new Pen(ChartHelpers.ColorGradient(colors, stops, value.Y));
				}
			}
			return this;
		}

		/// <summary>
		/// Pass true only when every pen and brush belongs to this graph and is not shared with
		/// other code.
		/// </summary>
		public GraphData ClearFillAndDraw(bool dispose)
		{
			var values = this.Values;
			if (values.Length == 0) return this;

			for (int i = 0; i < values.Length; i++)
			{
				var draw = values[i].DrawColor;
				if (draw != null)
				{
					values[i].DrawColor = null;
					if (dispose) draw.Dispose();
				}
				var fill = values[i].FillColor;
				if (fill != null)
				{
					values[i].FillColor = null;
					if (dispose) fill.Dispose();
				}
			}
			return this;
		}

		public GraphData Clear()
		{
			// Zeroes every point, including X, labels and colors, without disposing anything.
			// Count and the array length stay the same.
			this.YMin = YMax = XMin = XMax = 0;
			var values = this.Values;
			Array.Clear(values, 0, values.Length);
			return this;
		}

		/// <summary>Performs a given mutation on every element of the graph</summary>
		/// <param name="value">Reference to a <see cref="GraphValue"/> value that can be mutated in-place</param>
		/// <remarks>This is a preferred way to change big collections of <see cref="GraphValue"/>, because it prevents copying the struct inside and out of the collection!</remarks>
		public delegate void GraphValueDelegate(ref GraphValue value);

	}

}
