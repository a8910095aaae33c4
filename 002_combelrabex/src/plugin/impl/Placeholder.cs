// The namespace is only imported ("using com.belrabex.plugin.impl;"); this type makes it exist.
namespace com.belrabex.plugin.impl {
	internal class _ {
	}
}
