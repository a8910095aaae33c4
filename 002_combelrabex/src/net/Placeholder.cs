// The namespace is only imported ("using com.belrabex.net;"); this type makes it exist.
namespace com.belrabex.net {
	internal class _ {
	}
}
