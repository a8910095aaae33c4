// The namespace is only imported ("using com.belrabex.editor.draw;"); this type makes it exist.
namespace com.belrabex.editor.draw {
	internal class _ {
	}
}
