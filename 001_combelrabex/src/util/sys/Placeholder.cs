// The namespace is imported by mtef's Translator.cs, which uses nothing from it; this type makes it exist.
namespace com.belrabex.util.sys {
	internal class _ {
	}
}
