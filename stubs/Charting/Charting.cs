// Stand-in for System.Windows.Forms.DataVisualization.Charting. Mono 6.8 ships that assembly as a
// stub whose collections throw NotImplementedException (ChartNamedElementCollection.InsertItem),
// so the window could not even be built. Only the types and members the program uses, in the
// same namespace (types in the program's own sources take precedence over the referenced
// assembly): a Chart control that draws its series as horizontal bars with their labels.
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace System.Windows.Forms.DataVisualization.Charting
{
	public enum SeriesChartType
	{
		Bar,
		Column
	}

	public class Axis
	{
		/// <summary>Lowest value shown; NaN = 0 or the lowest value when it is negative.</summary>
		public double Minimum = double.NaN;
		/// <summary>Highest value shown; NaN = a little above the highest value.</summary>
		public double Maximum = double.NaN;
	}

	public class ChartArea
	{
		public ChartArea() : this("") { }
		public ChartArea(string name) { this.Name = name; this.AxisY = new Axis(); }
		public string Name { get; set; }
		public Axis AxisY { get; private set; }
	}

	public class Title
	{
		public Title() : this("") { }
		public Title(string text) { this.Text = text; }
		public string Text { get; set; }
	}

	public class DataPoint
	{
		public object XValue { get; set; }
		public double YValue { get; set; }
		public Color Color { get; set; }
		/// <summary>Text drawn after the bar; "#VALY" stands for the point's value.</summary>
		public string Label { get; set; }
	}

	public class Series
	{
		public Series() : this("") { }
		public Series(string name) { this.Name = name; this.Points = new DataPointCollection(); }
		public string Name { get; set; }
		public SeriesChartType ChartType { get; set; }
		public DataPointCollection Points { get; private set; }
	}

	public class DataPointCollection : Collection<DataPoint>
	{
		/// <summary>Adds a point with a category (X) and a value (Y); returns its index.</summary>
		public int AddXY(object xValue, object yValue)
		{
			this.Add(new DataPoint { XValue = xValue, YValue = Convert.ToDouble(yValue), Color = Color.SteelBlue });
			return this.Count - 1;
		}
	}

	public class NamedCollection<T> : Collection<T>
	{
		private readonly Func<T, string> nameOf;
		public NamedCollection(Func<T, string> nameOf) { this.nameOf = nameOf; }
		public T this[string name]
		{
			get
			{
				foreach (T item in this)
				{
					if (this.nameOf(item) == name)
					{
						return item;
					}
				}
				throw new ArgumentException("No element named " + name + ".");
			}
		}
	}

	public class Chart : Control
	{
		public Chart()
		{
			this.Series = new NamedCollection<Series>(s => s.Name);
			this.ChartAreas = new NamedCollection<ChartArea>(a => a.Name);
			this.Titles = new Collection<Title>();
			this.DoubleBuffered = true;
			this.BackColor = Color.White;
			// Points, colours and labels are set after they are added, so the chart repaints
			// itself twice a second while it is shown.
			this.refresh = new Timer { Interval = 500 };
			this.refresh.Tick += (s, e) => { if (this.Visible) { this.Invalidate(); } };
			this.refresh.Start();
		}

		private readonly Timer refresh;

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				this.refresh.Dispose();
			}
			base.Dispose(disposing);
		}

		public NamedCollection<Series> Series { get; private set; }
		public NamedCollection<ChartArea> ChartAreas { get; private set; }
		public Collection<Title> Titles { get; private set; }

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Graphics g = e.Graphics;
			float top = 4;
			foreach (Title title in this.Titles)
			{
				g.DrawString(title.Text ?? "", this.Font, Brushes.Black, 4, top);
				top += this.Font.Height + 2;
			}
			DataPoint[] points = this.Series.SelectMany(s => s.Points).ToArray();
			if (points.Length == 0)
			{
				return;
			}
			Axis axis = this.ChartAreas.Count > 0 ? this.ChartAreas[0].AxisY : new Axis();
			double low = double.IsNaN(axis.Minimum) ? Math.Min(0, points.Min(p => p.YValue)) : axis.Minimum;
			double high = double.IsNaN(axis.Maximum) ? points.Max(p => p.YValue) * 1.1 : axis.Maximum;
			float labelWidth = 80;
			float row = Math.Max(this.Font.Height + 4, (this.Height - top - 4) / points.Length);
			for (int i = 0; i < points.Length; i++)
			{
				DataPoint point = points[i];
				float y = top + i * row;
				float share = high > low ? (float)Math.Max(0, Math.Min(1, (point.YValue - low) / (high - low))) : 0;
				float width = share * (this.Width - labelWidth - 90);
				g.DrawString(Convert.ToString(point.XValue).Replace(Environment.NewLine, " "), this.Font, Brushes.Black, new RectangleF(2, y, labelWidth - 4, row));
				using (SolidBrush brush = new SolidBrush(point.Color))
				{
					g.FillRectangle(brush, labelWidth, y + 2, width, row - 4);
				}
				g.DrawString((point.Label ?? "").Replace("#VALY", point.YValue.ToString()), this.Font, Brushes.Black, labelWidth + width + 2, y + 2);
			}
		}
	}
}
