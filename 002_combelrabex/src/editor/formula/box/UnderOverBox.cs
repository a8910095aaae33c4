/*
 * Lays out a base box, called the control, with scripts below it, above it or both. The scripts
 * are stacked and centred on the control, or set as ordinary sub/superscripts to its right when
 * the control has movable limits and display style is off. It also writes the box as munder, mover
 * or munderover. Children are stored as [control, under] for UNDER, [over, control] for OVER and
 * [over, control, under] for UNDER_OVER. For the script layout, onCalc sets subsupmask so that
 * getChild and getCount hide the control from the SubSupBox layout, then clears it.
 */
namespace com.belrabex.editor.formula.box{
    using WInteger = global::com.belrabex.common.WInteger;
    using com.belrabex.util.graphics;
    using IntegerTools = com.belrabex.util.type.IntegerTools;
    public class UnderOverBox:SubSupBox {public static readonly  double HORIZONTAL_STRETCHY_BASE_MARGIN_FACTOR = 0.75;
    public static readonly  string STYLE_UNDEROVER_STRETCHY_MARGIN = "underover-stretchy-margin";
    public static  int UNDER = SubSupBox.SUB;
    public static  int UNDER_OVER = SubSupBox.SUB_SUP;
    public static  int OVER = SubSupBox.SUP;
    /// <summary>
    /// Each serialization order writes the control first, then the under script, then the over
    /// script, as MathML expects; for example, overOrder {1, 0} writes child 1, the control, before
    /// child 0.
    /// </summary>
    public static new int[] underOrder = new int[] {0, 1};
    public static new int[] overOrder = new int[] {1, 0};
    public static new int[] underOverOrder = new int[] {1, 2, 0};
    public static new string[] center = new string[] {com.belrabex.editor.formula.Styles.CENTER};
    private bool subsupmask;
    public UnderOverBox() {
    }
bool isSubSup(DefaultStylesProvider dsp) {
return !actualStyles.isFlag(BoxStyle.DISPLAY_STYLE_FLAG) && getControl().isMovableLimits(dsp);}
override public void onCalc(GraphicsContext gc) {
int limitheight = gc.getDefaultStyles().getSpaceLength("limit-height", 0, gc);
int limitdepth = gc.getDefaultStyles().getSpaceLength("limit-depth", 0, gc);
int c = getControlPosition();
AbstractBox control = getChild(c);
if (isSubSup(gc.getDefaultStyles())) {
subsupmask = true;
// The control was fetched before the mask was set, so it keeps the real index, while the base
// layout sees only the scripts.
base.onCalc(gc);
control.x = 0;
// Whichever block has the smaller baseline moves down by the difference, so the two baselines line
// up.
control.y = control.baseline < baseline ? baseline - control.baseline : 0;
getChild(0).x += control.width;
getChild(0).y += baseline < control.baseline ? control.baseline - baseline : 0;
if (type == UNDER_OVER) {
getChild(1).x += control.width;
getChild(1).y += baseline < control.baseline ? control.baseline - baseline : 0;
}
width += control.width;
// The total height is the deeper of the two depths plus the taller of the two ascents.
height = IntegerTools.max(control.underBaseline(), underBaseline()) + IntegerTools.max(control.baseline, baseline);
baseline = IntegerTools.max(control.baseline, baseline);
subsupmask = false;}
 else {
// Stacks all children vertically, centred, with the control as the reference child.
BoxUtils.onVerticalAlignHelper(gc, this, center, c, 0);
int over = 0;
int under = 0;
AbstractBox script;
if (type == OVER || type == UNDER_OVER) {
script = getChild(0);
int sup = control.getBoxOffset(gc, AbstractBox.BOX_DIMENSION_Y_OVER);
// For example, with sup 5, a script of height 8 and limitheight 2, over is 5 and everything moves
// up by 3. With a script of height 3, over is 3 and the script is pushed down by 2.
over = WInteger.min(sup, script.height);
control.y -= over - limitheight;
height -= over - limitheight;
baseline -= over - limitheight;
if (over < sup) {
script.y += sup - over;}
}
 if (type == UNDER || type == UNDER_OVER) {
script = getChild(type == UNDER ? 1 : 2);
under = control.getBoxOffset(gc, AbstractBox.BOX_DIMENSION_Y_UNDER);
// The under script is placed from the control's under offset plus limitdepth, and corrected by the
// upward shift applied for the over script.
script.y += -over + under + limitdepth;
if (type == UNDER_OVER) {
script.y += limitheight;}
// The height shrinks by no more than the under script's own height.
height -= WInteger.min(-under - limitdepth, script.height);}
}
}
override public void onSerialize(Serializer s) {
s.beginTagQFirst();
type = s.beginTagQ(this, "munder", type, UNDER);
type = s.beginTagQ(this, "mover", type, OVER);
type = s.beginTagQ(this, "munderover", type, UNDER_OVER);
s.beginTagQLast(this);
int[] order;
if (type == UNDER) order = underOrder; else if (type == OVER) order = overOrder; else order = underOverOrder;
s.serializeChildrenOrder(this, order);
s.endTagQ();
}
override public void trimChildren() {
BoxUtils.ensureTokensBox(this);}
override public AbstractBox cloneBox() {
UnderOverBox b = new UnderOverBox();
b.type = type;
onCloneBox(b);
return b;
}
override public int getChildMaxDimension(int dimension, int position, GraphicsContext gc) {
int margin = 0;
if (dimension == AbstractBox.WIDTH && position == getControlPosition()) {
// Only the control's width gets the extra stretchy margin, and only when that style gives a
// nonzero length.
margin = gc.getDefaultStyles().getSpaceLength(STYLE_UNDEROVER_STRETCHY_MARGIN, 0, gc);}
return base.getChildMaxDimension(dimension, position, gc) + margin;
}
override public AbstractBox getChildMaxDimensionBox(int dimension, int position) {
if (dimension == AbstractBox.WIDTH) {
// Width limits for stretching are taken from this whole box rather than from one child.
return this;}
return base.getChildMaxDimensionBox(dimension, position);
}
override public bool isAccentPosition(int position) {
if (type == UNDER_OVER) switch (position) {
case 0:
case 2:
return true;
}
return type == UNDER && position == 1 || type == OVER && position == 0;
}
override public AbstractBox getControl() {
return base.getChild(getControlPosition());
}
public int getControlPosition() {
return type == UNDER ? 0 : 1;
}
override public AbstractBox getChild(int i) {
// While masked, index 0 maps to the under script, which is child 1 for UNDER and child 2 for
// UNDER_OVER. For UNDER_OVER, index 1 maps to the over script at child 0. OVER needs no remap, and
// getCount hides its control.
if (subsupmask) {
if (type == UNDER && i == 0) {
i = 1;}
 if (type == UNDER_OVER && i == 0) {
i = 2;}
 if (type == UNDER_OVER && i == 1) {
i = 0;}
}
return base.getChild(i);
}
override public int getCount() {
if (subsupmask) {
return type == UNDER_OVER ? 2 : 1;}
return base.getCount();
}
override public bool isUnderOver() {
return true;
}
public bool isOverUnder(AbstractBox b) {
int i = 0;
int position = -1;
while (i < getCount()) {
if (getChild(i) == b) {
position = i;}
i++;
}
// Returns true only when b is a script child; the control, or a box that is not a child, gives
// false.
if (type == OVER && position == 0) return true; else if (type == UNDER_OVER && (position == 0 || position == 2)) return true; else if (type == UNDER && position == 1) return true; else return false;
}
}
}
