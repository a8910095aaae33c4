/*
 * Holds one MathML annotation element, and a single onSerialize pass both reads and writes it
 * through the Serializer. The tag name matched during serialization sets type. Only the plain-text
 * kind carries body text in annotation; the XML kind keeps none here.
 */
namespace com.belrabex.editor.formula.box {

	public class AnnotationBox : AbstractBox {
		public static readonly int TYPE_ANNOTATION_TEXT = 0;
		public static readonly int TYPE_ANNOTATION_XML = 1;
		public static readonly string ENCODING_MATHML = "MathML";
		public static readonly string ENCODING_MATHML_PRESENTATION = "MathML-Presentation";
		public static readonly string ENCODING_MATHML_CONTENT = "MathML-Content";

		private string annotation;
		private int type;
		private string definitionURL;
		private string encoding;
		private string cd;
		private string name;
		private string src;

		public AnnotationBox() {
		}

		public override void onSerialize(Serializer s) {
			s.beginTagQFirst();
			// The two beginTagQ calls offer the tag names; whichever one is matched sets type to 0
			// for "annotation" or 1 for "annotation-xml".
			type = s.beginTagQ(this, "annotation", type, TYPE_ANNOTATION_TEXT);
			type = s.beginTagQ(this, "annotation-xml", type, TYPE_ANNOTATION_XML);
			s.beginTagQLast(this);
			definitionURL = s.exchangeString("definitionURL", definitionURL, null);
			encoding = s.exchangeString("encoding", encoding, null);
			cd = s.exchangeString("cd", cd, "mathmlkeys");
			name = s.exchangeString("name", name, "alternate-representation");
			src = s.exchangeString("src", src, null);
			// Only the text variant exchanges inner text, so an annotation-xml box leaves
			// annotation untouched.
			if (type == TYPE_ANNOTATION_TEXT) {
				annotation = s.exchangeText(annotation, "");
			}
			s.endTagQ();
		}

		public override AbstractBox cloneBox() {
			AnnotationBox box = new AnnotationBox();
			onCloneBox(box);
			return box;
		}
	}
}
