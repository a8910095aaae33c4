using System;
using System.Drawing;
using com.belrabex.util.xml;

namespace com.belrabex.javaEditor
{
	/// <summary>
	/// Draw special characters such as mathematical roots whose
	/// size depends on the font size.
	/// </summary>
	public class CSharpCharDrawer
	{
		/// <summary>
		/// Constructor. 
		/// </summary>
		public CSharpCharDrawer()
		{
		}

		/// <summary>
		/// Checks if a character can be drawn.
		/// </summary>
		/// <param name="c">A character in int form.</param>
		/// <returns>True if the character can be drawn.</returns>
		public bool canDisplay(int c)
		{
			// Only the root range is accepted, yet drawChar draws nothing, so a caller that trusts
			// this result gets an empty glyph.
			return (c >= WCharacterBase.ROOT && c <= WCharacterBase.ROOT_VERTICAL_LINE);
		}

		/// <summary>
		/// Draw a character in a graphics context at the given position.
		/// </summary>
		/// <param name="g">The graphics context.</param>
		/// <param name="c">The character.</param>
		/// <param name="x">The horizontal position.</param>
		/// <param name="y">The vertical position.</param>
		public void drawChar(CSharpClientGraphicsContext g, int c, int x, int y)
		{
			// Do nothing
		}

		/// <summary>
		/// Get the width, height and baseline of the character
		/// when it is drawn in the given graphics context.
		/// </summary>
		/// <param name="g">The graphics context.</param>
		/// <param name="c">The character.</param>
		/// <returns>Always null.</returns>
		public int[] getMetrics(CSharpClientGraphicsContext g, char c)
		{
			// Do nothing
			return null;
		}

		/// <summary>
		/// Draw a root character.
		/// </summary>
		/// <param name="g">The graphics context.</param>
		/// <param name="x">The horizontal position.</param>
		/// <param name="y">The vertical position.</param>
		/// <param name="size">The root thickness determined by the number of its children.</param>
		///	<param name="nail">Flag to check if the root has a "tail".</param>
		private void drawRootChar(CSharpClientGraphicsContext g, int x, int y, int size, bool nail)
		{
			// Here a root character is drawn. The coordinates are relative
			// to the image x and y position. They range from 0-1.
			Graphics graphics = g.g;
			// The translation is undone at the end, so everything between must not throw or the
			// context stays shifted.
			graphics.TranslateTransform(x, y);
			float[][] coords = new float[][]
				{
					new float[]{1, 0},
					new float[]{.52f, .99f},
					new float[]{.19f, .6f}
				};
			float[] coords2 = new float[] {.09f, .65f};
			// It is assumed that the root has width equals to the width
			// so that a square is formed and starts to be drawn from the
			// baseline
			Pen pen = new Pen(Color.Black);
			// getRootMetrics always returns null here, so indexing m fails.
			int[] m = getRootMetrics(g, size);
			int rwidth = m[0];
			int rheight = m[1];
			int rbaseline = m[2];
			System.Collections.Generic.List<PointF> points =
				new System.Collections.Generic.List<PointF>();
			int[] x2 = new int[coords.Length], y2 = new int[coords.Length];
			for (int i = 0; i < coords.Length; i ++)
			{
				points.Add(new PointF(x2[i] = (int)Math.Round((double)(coords[i][0] * rwidth)),
					y2[i] = (int)Math.Round((double)(coords[i][1] * rheight)) - rbaseline));
			}
			graphics.DrawLines(pen, points.ToArray());
			// Back to the root symbol's tail.
			float dy = pen.Width * .75f * .70711f;
			points = new System.Collections.Generic.List<PointF>();
			for (int i = 1; i <= 2; i ++)
			{
				points.Add(new PointF((int)Math.Round((double)(x2[i] + dy)), y2[i]));
			}
			if (nail)
				points.Add(new PointF(
					(int)Math.Round((double)(coords2[0] * rwidth)),
					(int)(Math.Round((double)(coords2[1] * rheight)) - rbaseline)));
			graphics.DrawLines(pen, points.ToArray());
			graphics.TranslateTransform(-x, -y);
		}

		/// <summary>
		/// Draw a vertical root character.
		/// </summary>
		/// <param name="g">The graphics context.</param>
		/// <param name="x">The horizontal coordinate.</param>
		/// <param name="y">The vertical coordinate.</param>
		/// <param name="nail">Flag to indicate if the root contains a "tail".</param>
		private void drawVerticalRootChar(CSharpClientGraphicsContext g, int x, int y, bool nail)
		{
			// Here a root character is drawn. The coordinates are relative
			// to the image x and y position. They range from 0-1.
			Graphics graphics = g.g;
			graphics.TranslateTransform(x, y);
			float[][] coords = new float[][]
				{
					new float[]{.85f, .95f},
					new float[]{.85f, 1},
					new float[]{.27f, .6f}
				};
			float[] coords2 = new float[] {.09f, .65f};
			// It is assumed that the root has width equals to the width
			// so that a square is formed and starts to be drawn from the
			// baseline
			Pen pen = new Pen(Color.Black);
			// The index 31 matches the one CharDrawer uses for vertical roots.
			int[] m = getRootMetrics(g, 31);
			int rwidth = m[0];
			int rheight = m[1];
			int rbaseline = m[2];
			System.Collections.Generic.List<PointF> points =
				new System.Collections.Generic.List<PointF>();
			int[] x2 = new int[coords.Length], y2 = new int[coords.Length];
			for (int i = 0; i < coords.Length; i ++)
			{
				points.Add(new PointF(x2[i] = (int)Math.Round((double)(coords[i][0] * rwidth)), 
					y2[i] = (int)Math.Round((double)(coords[i][1] * rheight)) - rbaseline));
			}
			graphics.DrawLines(pen, points.ToArray());
			// Back to the root symbol's tail.
			float dy = pen.Width * .75f * .70711f;
			points = new System.Collections.Generic.List<PointF>();
			for (int i = 1; i <= 2; i ++)
			{
				points.Add(new PointF((int)Math.Round((double)(x2[i] + dy)), y2[i]));
			}
			if (nail)
				points.Add(new PointF(
					(int)Math.Round((double)(coords2[0] * rwidth)),
					(int)(Math.Round((double)(coords2[1] * rheight)) - rbaseline)));
			graphics.DrawLines(pen, points.ToArray());
			graphics.TranslateTransform(-x, -y);
		}

		/// <summary>
		/// Calculate the root metrics depending on the "size" of the root. 
		/// </summary>
		/// <param name="g">The graphics context.</param>
		/// <param name="size">The "size" of the root.</param>
		/// <returns>Always null.</returns>
		private int[] getRootMetrics(CSharpClientGraphicsContext g, int size)
		{
			// Do nothing
			return null;
		}
	}
}
