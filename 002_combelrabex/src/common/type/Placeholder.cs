// The namespace is only imported ("using com.belrabex.common.type;"); this type makes it exist.
namespace com.belrabex.common.type {
	internal class _ {
	}
}
