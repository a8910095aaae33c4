// "using Math = com.belrabex.system.Math;" needs this name; a namespace (not a class) keeps Math.Round and
// the like bound to System.Math in files that import both System and com.belrabex.system.
namespace com.belrabex.system.Math {
	internal class _ {
	}
}
