/*
 * Checks small utilities. These are the SAX tokenizer, code-point access in Utf8, MathML entity
 * filtering, and Storage paths. The tokens helper joins the tokenizer's vector as bracketed items,
 * so one string shows both the split and the order. The tokenizer must drop prefixes, decode
 * entities, sort attributes and expand empty elements. It must also reject malformed input, naming
 * the offending token.
 */
using System;
using com.belrabex.std;
using com.belrabex.system;
using com.belrabex.tokens;
using com.belrabex.util.xml;
using Xunit;

public class UtilTests
{
	private static string tokens(string xml)
	{
		Array<object> v = SAXTokenizer.newSAXTokenizer(xml, null).getVector();
		string s = "";
		for (int i = 0; i < v.Length; i++) s += "[" + v[i] + "]";
		return s;
	}

	[Fact]
	public void saxTokenizerDecodesEntitiesAndSortsAttributes()
	{
		// The declaration and the m: prefix disappear, xmlns:m becomes xmlns, and attributes come
		// out sorted. Single quotes become double, and both &alpha; and &lt; are decoded into the
		// text.
		Assert.Equal("[<mi ][mathvariant][=][\"][normal][\"][xmlns][=][\"][http://www.w3.org/1998/Math/MathML][\"][>][α<][</mi>]",
			tokens("<?xml version=\"1.0\"?>\n<m:mi xmlns:m=\"http://www.w3.org/1998/Math/MathML\" mathvariant='normal'>&alpha;&lt;</m:mi>"));
		// A self-closing element yields an open and a close token.
		Assert.Equal("[<mspace>][</mspace>]", tokens("<mspace/>"));
	}

	[Fact]
	public void saxParserRejectsMalformedInput()
	{
		Assert.Contains("</mo>", Assert.ThrowsAny<Exception>(() => tokens("<math><mi>x</mo></math>")).Message);
		Assert.Contains("&bogus;", Assert.ThrowsAny<Exception>(() => tokens("<math>&bogus;</math>")).Message);
		Assert.Contains("<math>", Assert.ThrowsAny<Exception>(() => tokens("<math><mi>x</mi>")).Message);
	}

	[Fact]
	public void utf8CountsCodePoints()
	{
		// U+1D504 takes two UTF-16 chars, so the string has Length 4 but 3 code points. Index 2 is
		// b, and index 3 is past the end, which gives -1.
		string s = "a\U0001D504b";
		Assert.Equal(3, Utf8.getLength(s));
		Assert.Equal(0x1D504, Utf8.charCodeAt(s, 1));
		Assert.Equal("b", Utf8.characterAt(s, 2));
		Assert.Equal(-1, Utf8.charCodeAt(s, 3));
	}

	[Fact]
	public void filterMathMLEntitiesKeepsXmlEntities()
	{
		// Known MathML entities become characters, while &lt; and the unknown &foo; stay as
		// written.
		Assert.Equal("x\u2062&lt;&foo;", WXmlUtils.filterMathMLEntities("x&InvisibleTimes;&lt;&foo;"));
		Assert.Equal(-1, WXmlUtils.resolveMathMLEntity("foo"));
	}

	[Fact]
	public void missingResourceDoesNotExistAndImportsStayBesideTheirGrammar()
	{
		Storage st = Storage.newResourceStorage("no_such_grammar.txt");
		Assert.False(st.exists());
		Assert.ThrowsAny<Exception>(() => st.read());
		// A file storage prints with a file: prefix, and a sibling keeps the parent's folder.
		Assert.Equal("file:/g/b.txt", Storage.newStorageWithParent(Storage.newStorage("/g/a.txt").getParent(), "b.txt").ToString());
		// An assembly resource prints with its assembly's name, here the one holding int.
		Assert.Equal("mscorlib:b.txt", Storage.newStorageWithParent(Storage.newAssemblyResourceStorage("a.txt", typeof(int).Assembly).getParent(), "b.txt").ToString());
	}
}
