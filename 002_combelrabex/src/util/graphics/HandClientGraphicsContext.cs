namespace com.belrabex.util.graphics {
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using com.belrabex.std;
	using CSharpClientGraphicsContext = com.belrabex.javaEditor.CSharpClientGraphicsContext;

	/// <summary>
	/// Records the strokes of a drawing: every line, polyline, arc and the outline of every
	/// rectangle, as the JSON list [[[x,y],...],...] (the stroke format of fonts/handwritten.json).
	/// Text has no strokes: in handwritten mode the glyphs arrive as polylines. It measures with a
	/// GDI+ context of its own.
	/// </summary>
	public class HandClientGraphicsContext : VectorClientGraphicsContext {
		private int strokes = 0;

		public HandClientGraphicsContext() : base(new CSharpClientGraphicsContext(Graphics.FromImage(new Bitmap(1, 1)))) {
		}

		/// <summary>A rectangle no thicker than a line (a fraction bar) is one stroke along its middle.</summary>
		protected override void rect(double x, double y, double w, double h) {
			if (h <= getLineWidth()) stroke(new double[] {x, x + w}, new double[] {y + h / 2, y + h / 2}, 2, null);
			else if (w <= getLineWidth()) stroke(new double[] {x + w / 2, x + w / 2}, new double[] {y, y + h}, 2, null);
			else stroke(new double[] {x, x + w, x + w, x, x}, new double[] {y, y, y + h, y + h, y}, 5, null);
		}

		protected override void stroke(double[] x, double[] y, int n, string dash) {
			body.add(strokes++ > 0 ? ",[" : "[");
			for (int i = 0; i < n; i++) body.add((i > 0 ? ",[" : "[") + num(x[i]) + "," + num(y[i]) + "]");
			body.add("]");
		}

		protected override void fill(GraphicsPath p) {
		}

		public string getStrokes() {
			return "[" + body.ToString() + "]";
		}
	}
}
