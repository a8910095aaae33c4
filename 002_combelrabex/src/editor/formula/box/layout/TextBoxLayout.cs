using System;
using com.belrabex.std;
using com.belrabex.system;
using com.belrabex.editor.formula;

namespace com.belrabex.editor.formula.box.layout {
	/// <summary>
	/// Line and caret layout of a text box. Mode 0 is one plain line, mode 1 one line of
	/// left-to-right digits measured character by character (client contexts only), and mode 2
	/// wraps mtext at break opportunities so that no line is wider than the maximum line width.
	/// Caret i sits before character i; a text of n characters has n + 1 carets. A wrapped line
	/// owns the carets from its first character up to the break character that ends it, which is
	/// dropped from the drawn text.
	/// </summary>
	public class TextBoxLayout {
		private int mode;
		private int maxLineWidth;
		private Array<TextBoxLine> lines;
		private ArrayInt offsets;
		private ArrayInt inverseOffsets;
		private ArrayInt characterWidths;

		public TextBoxLayout() {
			mode = 0;
			maxLineWidth = 100000000;
			lines = new Array<TextBoxLine>();
			lines.push(TextBoxLine.makeSimpleLine("", 1));
			offsets = new ArrayInt();
			offsets.push(0);
			inverseOffsets = new ArrayInt();
			inverseOffsets.push(0);
			characterWidths = null;
		}

		public void setLayoutMode(int mode) {
			this.mode = mode;
		}

		public void setMaxLineWidth(int width) {
			maxLineWidth = width;
		}

		public TextBoxLayoutInfoInterface recalc(GraphicsContext gc, string text) {
			TextBoxLayoutInfo info = new TextBoxLayoutInfo();
			lines = new Array<TextBoxLine>();
			characterWidths = null;
			int n = Utf8.getLength(text);
			if (mode == 2) {
				offsets = new ArrayInt();
				inverseOffsets = new ArrayInt();
				Iterator<string> words = StringLineWrappingIterator.splitByBreakOpportunities(text);
				string line = null;
				int start = 0, end = 0, next = 0, y = 0, width = 0;
				while (words.hasNext()) {
					string word = words.next();
					// The break character between two words sits at index end of the text.
					if (line != null && gc.getWidth(line + Utf8.sub(text, end, 1) + word) > maxLineWidth) {
						y += addLine(gc, line, y, start, end, true);
						line = null;
						start = next;
					}
					line = line == null ? word : line + Utf8.sub(text, end, 1) + word;
					end = next + Utf8.getLength(word);
					next = end + 1;
				}
				y += addLine(gc, line == null ? "" : line, y, start, n, true);
				for (int i = 0; i < lines.Length; i++) width = Math.Max(width, lines[i].width);
				info.setInfo(width, y, lines[0].baseline, true, true, true);
			} else {
				if (mode == 1) {
					offsets = new ArrayInt();
					inverseOffsets = new ArrayInt();
					characterWidths = new ArrayInt();
					int width = ((ClientGraphicsContextImpl) gc).getWidthsFast(text, offsets, inverseOffsets, characterWidths);
					info.setInfo(width, -1, -1, true, false, false);
				} else {
					offsets = gc.getWidths(text, false);
					inverseOffsets = gc.getWidths(text, true);
				}
				addLine(gc, text, 0, 0, n, false);
			}
			return info;
		}

		/// <summary>Adds a line owning carets start..end and returns its height.</summary>
		private int addLine(GraphicsContext gc, string text, int y, int start, int end, bool setOffsets) {
			TextBoxLine line = TextBoxLine.makeSimpleLine(text, end - start + 1);
			line.verticalOffset = y;
			line.caretStart = start;
			line.caretEnd = end;
			line.width = gc.getWidth(text);
			line.height = gc.getHeight(text);
			line.baseline = gc.getBaseline(text);
			lines.push(line);
			if (setOffsets) {
				ArrayInt w = gc.getWidths(text, false);
				ArrayInt iw = gc.getWidths(text, true);
				for (int i = 0; i <= end - start; i++) {
					offsets.push(w[i]);
					inverseOffsets.push(iw[i]);
				}
			}
			return line.height;
		}

		public Iterator<TextBoxLine> getLines() {
			return lines.iterator();
		}

		public TextBoxLine getLine(int i) {
			return lines[i];
		}

		public int getLineCount() {
			return lines.Length;
		}

		public int getLineForCaretPosition(int caret) {
			for (int i = 0; i < lines.Length; i++) {
				if (lines[i].caretInRange(caret)) return i;
			}
			return caret <= 0 ? 0 : lines.Length - 1;
		}

		public int getNumCaretPositions() {
			return offsets.Length;
		}

		public int getCaretOffset(int caret, bool inverse) {
			return inverse ? inverseOffsets[caret] : offsets[caret];
		}

		public void updateCaretOffset(int caret, bool inverse, int px) {
			if (inverse) inverseOffsets[caret] = px;
			else offsets[caret] = px;
		}

		public int getCharacterWidth(int index) {
			if (characterWidths != null) return characterWidths[index];
			return Math.Abs(offsets[index + 1] - offsets[index]);
		}
	}
}
