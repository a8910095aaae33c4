// The namespace is only imported ("using com.belrabex.util.geom;"); this type makes it exist.
namespace com.belrabex.util.geom {
	internal class _ {
	}
}
