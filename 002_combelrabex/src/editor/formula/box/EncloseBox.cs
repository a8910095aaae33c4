/*
 * Lays out and paints one child surrounded by the borders, arcs and strike lines named in a
 * space-separated notation string, which is read and written as the menclose tag. onSerialize
 * turns that string into notationCode, an OR of the bit flags below. onCalc reads notationCode to
 * work out which sides need room, shifts the child inward, and sets width, height and baseline.
 * onPaint reads the same code to choose what to draw, using the inside sizes and half line widths
 * that onCalc stored. onCalc must therefore run after notationCode is set and before onPaint.
 */
namespace com.belrabex.editor.formula.box {
    
    public class EncloseBox : AbstractBox {
        
        /// <summary>
        /// These are single-bit flags that notation words map to, and the combined values below are
        /// ORs of them. For example, LONGDIV is 1|16 = 17 and BOX is 16|8|32|4 = 60, so a test of
        /// (code &amp; LONGDIV) == LONGDIV needs both bits set.
        /// </summary>
        public static readonly int LONGDIV_LEFT = 1;
        
        public static readonly int RADICAL_LEFT = 2;
        
        public static readonly int LEFT = 4;
        
        public static readonly int RIGHT = 8;
        
        public static readonly int TOP = 16;
        
        public static readonly int BOTTOM = 32;
        
        public static readonly int LONGDIV = com.belrabex.editor.formula.box.EncloseBox.LONGDIV_LEFT | com.belrabex.editor.formula.box.EncloseBox.TOP;
        
        public static readonly int ACTUARIAL = com.belrabex.editor.formula.box.EncloseBox.TOP | com.belrabex.editor.formula.box.EncloseBox.RIGHT;
        
        public static readonly int RADICAL = com.belrabex.editor.formula.box.EncloseBox.RADICAL_LEFT | com.belrabex.editor.formula.box.EncloseBox.TOP;
        
        public static readonly int BOX = ((((com.belrabex.editor.formula.box.EncloseBox.TOP | com.belrabex.editor.formula.box.EncloseBox.RIGHT) 
                    | com.belrabex.editor.formula.box.EncloseBox.BOTTOM) 
                    | com.belrabex.editor.formula.box.EncloseBox.LEFT));
        
        /// <summary>
        /// The flags from here on carry no side bits of their own. onCalc reserves side room for
        /// ROUNDED_BOX, CIRCLE and the vertical and horizontal strikes, but painting these flags
        /// never calls the single-side painters.
        /// </summary>
        public static readonly int ROUNDED_BOX = 64;
        
        public static readonly int CIRCLE = 128;
        
        public static readonly int UP_DIAGONAL_STRIKE = 256;
        
        public static readonly int DOWN_DIAGONAL_STRIKE = 512;
        
        public static readonly int VERTICAL_STRIKE = 1024;
        
        public static readonly int HORIZONTAL_STRIKE = 2048;
        
        /// <summary>
        /// These are sizes that gc.getLength converts; onCalc turns them into integer lengths on
        /// every layout.
        /// </summary>
        private static readonly double CORNER_RADIUS = 0.3;
        
        private static readonly double H_IN_PADDING = 0.05;
        
        private static readonly double V_IN_PADDING = 0;
        
        private static readonly double H_OUT_PADDING = 0;
        
        private static readonly double V_OUT_PADDING = 0;
        
        private int cornerRadius;
        
        public string notation;
        
        public int notationCode;

        /// <summary>
        /// Maps each notation word to its flag value. It is filled per instance in the constructor
        /// and read only by onSerialize.
        /// </summary>
        private com.belrabex.std.Hash<int> notationCodes;
        
        /// <summary>
        /// Width and height of the enclosed area. They start as the child's size and grow by
        /// padding and line width on each side that gets room.
        /// </summary>
        private int insideWidth;
        
        private int insideHeight;
        
        /// <summary>
        /// Side flags that get room in layout. They are rebuilt from notationCode in onCalc and can
        /// hold sides that notationCode lacks.
        /// </summary>
        private int sides;
        
        private int insideHPadding;
        
        private int insideVPadding;
        
        private int outsideHPadding;
        
        private int outsideVPadding;

        private int outsideLeftPadding;
        
        private int longDivWidth;

        /// <summary>
        /// Bounds of the ellipse whose arc forms the long division curve. They are set by
        /// calcInsideRectLongdiv, used by paintLongdivLeft, and can be negative, reaching left of
        /// the box origin.
        /// </summary>
        private double ellipseX;

        private double ellipseY;

        private double ellipseWidth;

        private double ellipseHeight;
        
        private int lineWidth;
        
        /// <summary>
        /// Half the line width rounded down and up: 1 and 2 for lineWidth 3, and both 1 for
        /// lineWidth 2. The painters inset line positions by the floored half at the near edge and
        /// the ceiled half at the far edge.
        /// </summary>
        private int flooredHalfLineWidth;
        
        private int ceiledHalfLineWidth;
        
        public EncloseBox() : base() {
            notationCodes = new com.belrabex.std.Hash<int>();
            notationCodes.@set("longdiv", com.belrabex.editor.formula.box.EncloseBox.LONGDIV);
            notationCodes.@set("actuarial", com.belrabex.editor.formula.box.EncloseBox.ACTUARIAL);
            notationCodes.@set("box", com.belrabex.editor.formula.box.EncloseBox.BOX);
            notationCodes.@set("roundedbox", com.belrabex.editor.formula.box.EncloseBox.ROUNDED_BOX);
            notationCodes.@set("circle", com.belrabex.editor.formula.box.EncloseBox.CIRCLE);
            notationCodes.@set("left", com.belrabex.editor.formula.box.EncloseBox.LEFT);
            notationCodes.@set("right", com.belrabex.editor.formula.box.EncloseBox.RIGHT);
            notationCodes.@set("top", com.belrabex.editor.formula.box.EncloseBox.TOP);
            notationCodes.@set("bottom", com.belrabex.editor.formula.box.EncloseBox.BOTTOM);
            notationCodes.@set("updiagonalstrike", com.belrabex.editor.formula.box.EncloseBox.UP_DIAGONAL_STRIKE);
            notationCodes.@set("downdiagonalstrike", com.belrabex.editor.formula.box.EncloseBox.DOWN_DIAGONAL_STRIKE);
            notationCodes.@set("verticalstrike", com.belrabex.editor.formula.box.EncloseBox.VERTICAL_STRIKE);
            notationCodes.@set("horizontalstrike", com.belrabex.editor.formula.box.EncloseBox.HORIZONTAL_STRIKE);
        }
        
        public override void onCalc(com.belrabex.editor.GraphicsContext gc) {
            // calculate line width:
            lineWidth = gc.getLineWidth();
            ceiledHalfLineWidth = ((int) (System.Math.Ceiling((lineWidth / 2.0))));
            flooredHalfLineWidth = (lineWidth / 2);
            // calculate paddings
            insideHPadding = gc.getLength(com.belrabex.editor.formula.box.EncloseBox.H_IN_PADDING);
            insideVPadding = gc.getLength(com.belrabex.editor.formula.box.EncloseBox.V_IN_PADDING);
            outsideHPadding = gc.getLength(com.belrabex.editor.formula.box.EncloseBox.H_OUT_PADDING);
            outsideVPadding = gc.getLength(com.belrabex.editor.formula.box.EncloseBox.V_OUT_PADDING);
            // calculate corner radius
            cornerRadius = gc.getLength(com.belrabex.editor.formula.box.EncloseBox.CORNER_RADIUS);
            // calculate children height means base line and coordinates
            com.belrabex.editor.formula.box.AbstractBox child = this.getChild(0);
            // The child is placed at the outside padding here, and later steps only add to its x
            // and y, so setting it first keeps repeated layouts from drifting.
            child.x = outsideHPadding;
            child.y = outsideVPadding;
            insideWidth = child.width;
            insideHeight = child.height;
            // One unit length. It is the smallest total width for a circle and the size base for
            // the long division curve.
            int minLength = gc.getLength(1.0);
            // sides is rebuilt from notationCode on every call, then can be widened by
            // calcInsideCircle.
            sides = 0;
            if ((((notationCode & com.belrabex.editor.formula.box.EncloseBox.ROUNDED_BOX) 
                        == com.belrabex.editor.formula.box.EncloseBox.ROUNDED_BOX))) {
                // A rounded box reserves room on all four sides, though onPaint draws it with
                // paintRoundedBox rather than the single-side painters.
                sides |= com.belrabex.editor.formula.box.EncloseBox.BOX;
            }
            if ((((notationCode & com.belrabex.editor.formula.box.EncloseBox.LEFT) == com.belrabex.editor.formula.box.EncloseBox.LEFT))) {
                sides |= com.belrabex.editor.formula.box.EncloseBox.LEFT;
            }
            if ((((notationCode & com.belrabex.editor.formula.box.EncloseBox.RIGHT) == com.belrabex.editor.formula.box.EncloseBox.RIGHT))) {
                sides |= com.belrabex.editor.formula.box.EncloseBox.RIGHT;
            }
            if ((((notationCode & com.belrabex.editor.formula.box.EncloseBox.TOP) == com.belrabex.editor.formula.box.EncloseBox.TOP))) {
                sides |= com.belrabex.editor.formula.box.EncloseBox.TOP;
            }
            if ((((notationCode & com.belrabex.editor.formula.box.EncloseBox.BOTTOM) == com.belrabex.editor.formula.box.EncloseBox.BOTTOM))) {
                sides |= com.belrabex.editor.formula.box.EncloseBox.BOTTOM;
            }
            if ((((notationCode & com.belrabex.editor.formula.box.EncloseBox.VERTICAL_STRIKE) == com.belrabex.editor.formula.box.EncloseBox.VERTICAL_STRIKE))) {
                // A vertical strike reserves top and bottom room, and a horizontal strike reserves
                // left and right room, giving the line clearance. No border is drawn for these
                // sides, because onPaint reads notationCode, not sides.
                sides |= com.belrabex.editor.formula.box.EncloseBox.TOP | com.belrabex.editor.formula.box.EncloseBox.BOTTOM;
            }
            if ((((notationCode & com.belrabex.editor.formula.box.EncloseBox.HORIZONTAL_STRIKE) == com.belrabex.editor.formula.box.EncloseBox.HORIZONTAL_STRIKE))) {
                sides |= com.belrabex.editor.formula.box.EncloseBox.LEFT | com.belrabex.editor.formula.box.EncloseBox.RIGHT;
            }
            if ((((notationCode & com.belrabex.editor.formula.box.EncloseBox.LONGDIV)
                        == com.belrabex.editor.formula.box.EncloseBox.LONGDIV))) {
                // This runs before calcInsideRectangle, while insideHeight is still the child's
                // height, and that height sizes the ellipse.
                this.calcInsideRectLongdiv(gc);
            }
            if ((((notationCode & com.belrabex.editor.formula.box.EncloseBox.CIRCLE) 
                        == com.belrabex.editor.formula.box.EncloseBox.CIRCLE))) {
                // The circle padding set here can be raised by the minimum-width check below, so
                // that check must come after this call.
                this.calcInsideCircle();
            }
            if ((((notationCode & com.belrabex.editor.formula.box.EncloseBox.CIRCLE)
                        == com.belrabex.editor.formula.box.EncloseBox.CIRCLE) && ((insideWidth + (insideHPadding * 2)) < minLength))) {
                // Example: minLength 20, insideWidth 10 and padding 2 give 10 + 4 = 14 < 20, so
                // the padding becomes (20 - 10) / 2 = 5.
                insideHPadding = (minLength - insideWidth) / 2;
            }
            // Adds line width and padding for each side in sides. It must come last, since it
            // reads the paddings and sides set above.
            this.calcInsideRectangle();
            width = insideWidth + (2 * outsideHPadding) + outsideLeftPadding;
            height = insideHeight + (2 * outsideVPadding);
            // The baseline is the child's baseline moved by the child's final y, so top padding
            // and the top line push it down.
            baseline = child.baseline + child.y;
        }

        public void calcInsideRectLongdiv(com.belrabex.editor.GraphicsContext gc) {
            // The ellipse is √2 times the unit wide and √2 times the inside height tall, centred
            // at x -unit/2 and vertically on the inside height. Its points at 45 degrees above and
            // below its rightmost point therefore fall at x 0, on the top and bottom of that
            // height.
            double sqrt2 = System.Math.Sqrt(2);
            int minLength = gc.getLength(1.0);
            ellipseX = -minLength * (sqrt2 + 1.0) / 2.0;
            ellipseY = -insideHeight * (sqrt2 - 1.0) / 2.0;
            ellipseWidth = minLength * sqrt2;
            ellipseHeight = insideHeight * sqrt2;
            // deltaWidth is how far the arc bulges to the right of x 0. With minLength 20 that is
            // round(20 × 0.4142 / 2) = round(4.14) = 4, and the child moves right by that plus the
            // parenthesis margin.
            int deltaWidth = (int) System.Math.Round(minLength * (sqrt2 - 1.0) / 2.0);
            insideWidth += deltaWidth + com.belrabex.editor.formula.box.LongDivBox.RIGHT_PARENTHESIS_MARGIN;
            this.getChild(0).x += deltaWidth + com.belrabex.editor.formula.box.LongDivBox.RIGHT_PARENTHESIS_MARGIN;
        }
        
        public void calcInsideCircle() {
            // An ellipse through the corners of a w by h rectangle needs to be w√2 by h√2, so each
            // side gets w(√2-1)/2 of padding. For w 100 that is 20 after truncation, giving 100 +
            // 2×20 = 140 before line widths.
            insideHPadding = ((int) ((this.getChild(0).width) * (System.Math.Sqrt(2) - 1.0) / 2.0));
            insideVPadding = ((int) ((this.getChild(0).height) * (System.Math.Sqrt(2) - 1.0) / 2.0));
            // Reserves line width and padding on all four sides in calcInsideRectangle.
            sides |= com.belrabex.editor.formula.box.EncloseBox.BOX;
        }
        
        public void calcInsideRectangle() {
            // Room on the left also shifts the child right, and room on top shifts it down; room
            // on the right and bottom only enlarges the inside size.
            if ((((sides & com.belrabex.editor.formula.box.EncloseBox.LEFT)
                        == com.belrabex.editor.formula.box.EncloseBox.LEFT))) {
                insideWidth += lineWidth + insideHPadding;
                this.getChild(0).x += lineWidth + insideHPadding;
            }
            if ((((sides & com.belrabex.editor.formula.box.EncloseBox.RIGHT)
                        == com.belrabex.editor.formula.box.EncloseBox.RIGHT))) {
                insideWidth += insideHPadding + lineWidth;
            }
            if ((((sides & com.belrabex.editor.formula.box.EncloseBox.TOP)
                        == com.belrabex.editor.formula.box.EncloseBox.TOP))) {
                insideHeight += lineWidth + insideVPadding;
                this.getChild(0).y += lineWidth + insideVPadding;
            }
            if ((((sides & com.belrabex.editor.formula.box.EncloseBox.BOTTOM)
                        == com.belrabex.editor.formula.box.EncloseBox.BOTTOM))) {
                insideHeight += insideVPadding + lineWidth;
            }
        }

        public override void onPaint(com.belrabex.editor.GraphicsContext gc) {
            // Each flag paints on its own, so a code with several bits draws several shapes.
            // LONGDIV_LEFT alone is enough for the curve, while the radical test needs both of its
            // bits.
            if ((((notationCode & com.belrabex.editor.formula.box.EncloseBox.LONGDIV_LEFT)
                        == com.belrabex.editor.formula.box.EncloseBox.LONGDIV_LEFT))) {
                this.paintLongdivLeft(gc);
            }
            if ((((notationCode & com.belrabex.editor.formula.box.EncloseBox.RADICAL)
                        == com.belrabex.editor.formula.box.EncloseBox.RADICAL))) {
                this.paintRadical(gc);
            }
            if ((((notationCode & com.belrabex.editor.formula.box.EncloseBox.ROUNDED_BOX)
                        == com.belrabex.editor.formula.box.EncloseBox.ROUNDED_BOX))) {
                this.paintRoundedBox(gc);
            }
            if ((((notationCode & com.belrabex.editor.formula.box.EncloseBox.CIRCLE) 
                        == com.belrabex.editor.formula.box.EncloseBox.CIRCLE))) {
                this.paintCircle(gc);
            }
            if ((((notationCode & com.belrabex.editor.formula.box.EncloseBox.LEFT) 
                        == com.belrabex.editor.formula.box.EncloseBox.LEFT))) {
                this.paintLeft(gc);
            }
            if ((((notationCode & com.belrabex.editor.formula.box.EncloseBox.RIGHT)
                        == com.belrabex.editor.formula.box.EncloseBox.RIGHT))) {
                this.paintRight(gc);
            }
            if ((((notationCode & com.belrabex.editor.formula.box.EncloseBox.TOP)
                        == com.belrabex.editor.formula.box.EncloseBox.TOP))) {
                this.paintTop(gc);
            }
            if ((((notationCode & com.belrabex.editor.formula.box.EncloseBox.BOTTOM) 
                        == com.belrabex.editor.formula.box.EncloseBox.BOTTOM))) {
                this.paintBottom(gc);
            }
            if ((((notationCode & com.belrabex.editor.formula.box.EncloseBox.UP_DIAGONAL_STRIKE)
                        == com.belrabex.editor.formula.box.EncloseBox.UP_DIAGONAL_STRIKE))) {
                this.paintUpDiagonalStrike(gc);
            }
            if ((((notationCode & com.belrabex.editor.formula.box.EncloseBox.DOWN_DIAGONAL_STRIKE) 
                        == com.belrabex.editor.formula.box.EncloseBox.DOWN_DIAGONAL_STRIKE))) {
                this.paintDownDiagonalStrike(gc);
            }
            if ((((notationCode & com.belrabex.editor.formula.box.EncloseBox.VERTICAL_STRIKE)
                        == com.belrabex.editor.formula.box.EncloseBox.VERTICAL_STRIKE))) {
                this.paintVerticalStrike(gc);
            }
            if ((((notationCode & com.belrabex.editor.formula.box.EncloseBox.HORIZONTAL_STRIKE)
                        == com.belrabex.editor.formula.box.EncloseBox.HORIZONTAL_STRIKE))) {
                this.paintHorizontalStrike(gc);
            }
        }

        public void paintLongdivLeft(com.belrabex.editor.GraphicsContext gc) {
            int x = ((int) (System.Math.Round(ellipseX))) + 1;
            int y = ((int) (System.Math.Round(ellipseY))) + 1;
            int width = ((int) (System.Math.Round(ellipseWidth)));
            int height = ((int) (System.Math.Round(ellipseHeight)));
            gc.drawArc(x, y, width, height, 315, 90);
        }

        public void paintRadical(com.belrabex.editor.GraphicsContext gc) {
        }
        
        public void paintRoundedBox(com.belrabex.editor.GraphicsContext gc) {
            // Four straight edges run between the corner arcs, each shortened by the corner
            // diameter and by twice the floored half line width. Each arc is a quarter of a circle
            // of that diameter, placed at one corner of the inside area.
            int cDiameter = (cornerRadius * 2);
            int cHalfLinWidth = (2 * flooredHalfLineWidth);
            gc.drawHorizontalLine(1, ((outsideHPadding + cornerRadius) + flooredHalfLineWidth), outsideVPadding + flooredHalfLineWidth, insideWidth - cDiameter - cHalfLinWidth);
            gc.drawHorizontalLine(1, outsideHPadding + cornerRadius + flooredHalfLineWidth, outsideVPadding + insideHeight - ceiledHalfLineWidth, insideWidth - cDiameter - cHalfLinWidth);
            gc.drawVerticalLine(1, outsideHPadding + flooredHalfLineWidth, outsideVPadding + cornerRadius + flooredHalfLineWidth, (insideHeight - cDiameter - cHalfLinWidth));
            gc.drawVerticalLine(1, outsideHPadding + insideWidth - ceiledHalfLineWidth, outsideVPadding + cornerRadius + flooredHalfLineWidth, (insideHeight - cDiameter - cHalfLinWidth));
            gc.drawArc(outsideHPadding, outsideVPadding, cDiameter, cDiameter, 90, 90);
            gc.drawArc(outsideHPadding + insideWidth - cDiameter, outsideVPadding, cDiameter, cDiameter, 0, 90);
            gc.drawArc(outsideHPadding + insideWidth - cDiameter, outsideVPadding + insideHeight - cDiameter, cDiameter, cDiameter, 270, 90);
            gc.drawArc(outsideHPadding, outsideVPadding + insideHeight - cDiameter, cDiameter, cDiameter, 180, 90);
        }
        
        public void paintCircle(com.belrabex.editor.GraphicsContext gc) {
            // The ellipse fills the whole inside area, which calcInsideCircle widened so it clears
            // the child's corners.
            gc.drawArc(outsideHPadding, outsideVPadding, insideWidth, insideHeight, 0, 360);
        }
        
        /// <summary>
        /// Example: with lineWidth 3 and inside height 30, the line starts 1 below the outside
        /// padding and runs for 30 - 2 = 28.
        /// </summary>
        public void paintLeft(com.belrabex.editor.GraphicsContext gc) {
            gc.drawVerticalLine(1, flooredHalfLineWidth + outsideHPadding, flooredHalfLineWidth + outsideVPadding, (insideHeight - (2 * flooredHalfLineWidth)));
        }
        
        public void paintRight(com.belrabex.editor.GraphicsContext gc) {
            // The far edge uses the ceiled half width, so with insideWidth 40 and lineWidth 3 the
            // line sits at x 38 plus the outside padding.
            gc.drawVerticalLine(1, (outsideHPadding + insideWidth - ceiledHalfLineWidth), flooredHalfLineWidth + outsideVPadding, (insideHeight - (2 * flooredHalfLineWidth)));
        }
        
        public void paintTop(com.belrabex.editor.GraphicsContext gc) {
            gc.drawHorizontalLine(1, outsideHPadding + flooredHalfLineWidth, outsideVPadding + flooredHalfLineWidth, (insideWidth - (2 * flooredHalfLineWidth)));
        }
        
        public void paintBottom(com.belrabex.editor.GraphicsContext gc) {
            // The bottom line sits the ceiled half width above the inside bottom edge, mirroring
            // paintRight.
            gc.drawHorizontalLine(1, outsideHPadding + flooredHalfLineWidth, outsideVPadding + insideHeight - ceiledHalfLineWidth, (insideWidth - (2 * flooredHalfLineWidth)));
        }
        
        public void paintUpDiagonalStrike(com.belrabex.editor.GraphicsContext gc) {
            // Runs from the bottom-left inner corner to the top-right one, each end inset by half
            // the line width.
            gc.drawLine(outsideHPadding + flooredHalfLineWidth, (outsideVPadding + insideHeight - ceiledHalfLineWidth), (outsideHPadding + insideWidth - ceiledHalfLineWidth), outsideVPadding + flooredHalfLineWidth);
        }
        
        public void paintDownDiagonalStrike(com.belrabex.editor.GraphicsContext gc) {
            gc.drawLine(outsideHPadding + flooredHalfLineWidth, outsideVPadding + flooredHalfLineWidth, (outsideHPadding + insideWidth - ceiledHalfLineWidth), (outsideVPadding + insideHeight - ceiledHalfLineWidth));
        }
        
        public void paintVerticalStrike(com.belrabex.editor.GraphicsContext gc) {
            // Centred with integer division, so for an odd inside width the line falls half a unit
            // left of the exact middle.
            gc.drawVerticalLine(1, (outsideHPadding + (insideWidth / 2)), outsideVPadding + flooredHalfLineWidth, (insideHeight - (2 * flooredHalfLineWidth)));
        }
        
        public void paintHorizontalStrike(com.belrabex.editor.GraphicsContext gc) {
            // Sits at half the inside height by integer division, measured over the whole inside
            // area including any reserved line room.
            gc.drawHorizontalLine(1, ((outsideHPadding + flooredHalfLineWidth)), outsideVPadding + (insideHeight / 2), (insideWidth - (2 * flooredHalfLineWidth)));
        }
        
        public override void onSerialize(com.belrabex.editor.formula.Serializer s) {
            s.beginTag(this, "menclose");
            // notationCode is reset here and rebuilt from whatever string exchangeString returns.
            notationCode = 0;
            notation = s.exchangeString("notation", notation, null);
            if ((notation != null)) {
                // Words are split on single spaces, and any word not in notationCodes is skipped.
                // For example, "box foo" gives BOX = 60.
                com.belrabex.std.Iterator<string> i = com.belrabex.std.Std.Split(notation, " ").iterator();
                while (i.hasNext()) {
                    string notationStr = i.next();
                    if (notationCodes.exists(notationStr)) {
                        notationCode |= notationCodes.@get(notationStr);
                    }
                }
            }
            else {
                // With no notation string, the box defaults to LONGDIV (17).
                notationCode = com.belrabex.editor.formula.box.EncloseBox.LONGDIV;
            }
            s.serializeChildren(this);
            s.endTag("menclose");
        }
        
        public override void trimChildren() {
            // onCalc reads the child at index 0, which this call to BoxUtils.ensureTokensBox is
            // meant to keep in place.
            com.belrabex.editor.formula.box.BoxUtils.ensureTokensBox(this);
        }
        
        public override com.belrabex.editor.formula.box.AbstractBox cloneBox() {
            com.belrabex.editor.formula.box.EncloseBox m = new com.belrabex.editor.formula.box.EncloseBox();
            // The new instance builds its own notationCodes table in its constructor; onCloneBox
            // fills in the rest from this box.
            this.onCloneBox(m);
            return m;
        }
    }
}
