/*
 * Models an mpadded box that shifts its single child by a pixel offset scaled by zoom and takes
 * the child's size and baseline as its own. Each setter invalidates the layout so that onCalc runs
 * again. Serialization writes the offsets as lspace and voffset attributes and reads them back in
 * the same call.
 */
using System;

using StringBuf = com.belrabex.std.StringBuf;
using StringTools = com.belrabex.std.StringTools;
using Std = com.belrabex.std.Std;

namespace com.belrabex.editor.formula.box {
	public class PaddedBox : AbstractBox {

		private int horizontalOffset, verticalOffset;

		public PaddedBox() {
			horizontalOffset = 0;
			verticalOffset = 0;
		}

		public void setHorizontalOffset(int offset) {
			horizontalOffset = offset;
			invalidateCalc();
		}

		public void setVerticalOffset(int offset) {
			verticalOffset = offset;
			invalidateCalc();
		}

		public void setOffset(int horizontal, int vertical) {
			horizontalOffset = horizontal;
			verticalOffset = vertical;
			invalidateCalc();
		}

		public void nudgeOffset(int offsetX, int offsetY) {
			horizontalOffset += offsetX;
			verticalOffset += offsetY;
			invalidateCalc();
		}

		/// <summary>
		/// Only child 0 is placed. The offset moves the child, but the box keeps the child's width
		/// and height.
		/// </summary>
		public override void onCalc(GraphicsContext gc) {
			AbstractBox child = getChild(0);
			// The cast truncates, so an offset of 3 at zoom 1.5 gives 4.
			child.x = (int) (horizontalOffset * gc.getZoom());
			child.y = (int) (verticalOffset * gc.getZoom());
			this.width = child.width;
			this.height = child.height;
			this.baseline = child.baseline;
		}

		public override void trimChildren() {
			BoxUtils.ensureTokensBox(this);
		}

		public override AbstractBox cloneBox() {
			PaddedBox copy = new PaddedBox();
			onCloneBox(copy);
			copy.horizontalOffset = this.horizontalOffset;
			copy.verticalOffset = this.verticalOffset;
			return copy;
		}

		public override bool isPaddedBox() {
			return true;
		}
		
		public override void onSerialize(Serializer s) {
			s.beginTag(this, "mpadded");
			// The field is written and then replaced by whatever exchangeString returns, so one
			// call serves both saving and loading.
			horizontalOffset = parsePaddingMeasure(s.exchangeString("lspace", measureToString(horizontalOffset), "0"));
			verticalOffset = parsePaddingMeasure(s.exchangeString("voffset", measureToString(verticalOffset), "0"));
			s.serializeChildren(this);
			s.endTag("mpadded");
		}
		
		private static int parsePaddingMeasure(string measure){
			// All spaces are removed and one trailing px is stripped, so " - 3 px" becomes "-3"
			// before parsing.
			measure = StringTools.replace(measure.Trim(), " ", "");
			if (StringTools.EndsWith(measure, "px")){
				measure = measure.Substring(0, measure.Length-2);
			}
			return Std.parseInt(measure);
		}
		
		private static string measureToString(int measure){
			// Positive values get an explicit plus sign, and zero is written without a unit.
			if (measure > 0){
				return "+" + measure + "px";
			} else if (measure < 0){
				return measure + "px";
			} else {
				return "0";
			}
		}
	}
}
