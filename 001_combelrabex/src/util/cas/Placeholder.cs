// The namespace is only imported ("using com.belrabex.util.cas;"); this type makes it exist.
namespace com.belrabex.util.cas {
	internal class _ {
	}
}
