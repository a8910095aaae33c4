// The namespace is only imported ("using com.belrabex.editor.errors;"); this type makes it exist.
namespace com.belrabex.editor.errors {
	internal class _ {
	}
}
