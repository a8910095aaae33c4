using System;

using com.belrabex.mtef.parser;
using com.belrabex.std;
using com.belrabex.system;
using com.belrabex.util.type;
using com.belrabex.util.xml;

namespace com.belrabex.mtef.transformer
{
	/// <summary>
	/// A translation rule "lhs = rhs". The LHS is a list of words split at '/'. The first word names
	/// the record: eqn, slot, matrow, matelem, pile, matrix, char, a template (frac, sub, ...),
	/// an embellishment (edot, ...), or deftmpl, defemb, defmathchar, deftextchar for any template,
	/// any embellishment, any math-mode or text-mode char. Each further word is a condition: an option
	/// of the record (fnNUMBER, mtefOPT_LINE_NULL), a template variation (ROOT_NTH), an embellishment
	/// value (1DOT), or the char itself ("x" or 0x0078). "eqndata" always holds, "scan" marks a rule
	/// that takes in the previous sibling, and "scanpre" a rule for the next one (dropped by the
	/// translator). The RHS gets its variables replaced, the escapes of Translator.escapeChars, and
	/// sepchar+n for the n-th argument (1 to 9; a char record without arguments has its char as
	/// argument 1), sepchar+'*' for all arguments and sepchar+'0' for the previous sibling.
	/// </summary>
	public class Rule
	{
		protected Translator translator;
		private Array<String> lhs;
		private String rhs;
		private String error;

		public Rule(String lhs, String rhs, String error, Translator translator)
		{
			this.translator = translator;
			this.rhs = rhs;
			this.error = error;
			this.lhs = new Array<String>();
			Array<String> words = lhs == null ? new Array<String>() : Std.Split(lhs, Utf8.uchr(SAXParser.CHAR_BAR));
			for (int i = 0; i < words.Length; i++)
			{
				String word = words[i].Trim();
				if (word.Length > 0) this.lhs.push(word);
			}
		}

		public Array<String> getLHS()
		{
			return lhs;
		}

		public int getLength()
		{
			return lhs.Length;
		}

		public bool isScanRule()
		{
			return lhs.contains("scan");
		}

		public bool isScanPreRule()
		{
			return lhs.contains("scanpre");
		}

		public bool match(MtefNode node)
		{
			if (lhs.Length == 0 || !matchName(node, lhs[0])) return false;
			for (int i = 1; i < lhs.Length; i++)
			{
				if (!matchCondition(node, lhs[i])) return false;
			}
			return true;
		}

		private bool matchName(MtefNode node, String name)
		{
			if (node.getType() == MtefNode.T_EQUATION) return name.Equals("eqn");
			if (!(node is RecordNode)) return false;
			RecordNode record = (RecordNode)node;
			int type = record.getRecordType();
			if (type == RecordNode.R_TMPL)
			{
				// Translator.templates lists the names in the order of the template selectors.
				int sel = Arrays.indexOfElementArray<String>(TemplNode.getSelectors(), ((TemplNode)record).getSelector());
				return name.Equals("deftmpl") || Arrays.indexOfElementArray<String>(Translator.templates, name) == sel;
			}
			if (type == RecordNode.R_EMBELL)
				return name.Equals("defemb") || Arrays.indexOfElementArray<String>(Translator.embellishments, name) > -1;
			if (type == RecordNode.R_CHAR)
			{
				if (!name.Equals("defmathchar") && !name.Equals("deftextchar")) return name.Equals("char");
				String fn = null;
				Iterator<String> it = record.getOptions();
				while (it.hasNext())
				{
					String op = it.next();
					if (op.StartsWith("fn")) fn = op;
				}
				bool text = fn != null ? translator.isTextMode(fn) : translator.isTextMode(record.getFontStyle());
				return text == name.Equals("deftextchar");
			}
			if (type == RecordNode.R_LINE)
				return name.Equals(record.hasOption("wrsOPT_MATRIX_ROW") ? "matrow" : record.hasOption("wrsOPT_MATRIX_CELL") ? "matelem" : "slot");
			return name.Equals(type == RecordNode.R_PILE ? "pile" : type == RecordNode.R_MATRIX ? "matrix" : null);
		}

		private bool matchCondition(MtefNode node, String word)
		{
			if (word.Equals("scan") || word.Equals("eqndata")) return true;
			if (!(node is RecordNode)) return false;
			RecordNode record = (RecordNode)node;
			if (record.hasOption(word)) return true;
			if (node is TemplNode) return ((TemplNode)node).hasVariation(word);
			if (node is EmbellNode) return word.Equals(((EmbellNode)node).getValue());
			String c = Translator.getCharValue(record);
			if (c == null) return false;
			if (word.StartsWith("\"")) return word.Equals("\"" + c + "\"");
			return word.StartsWith("0x") && Std.parseInt(word) == Utf8.charCodeAt(c, 0);
		}

		public String transform(MtefNode node, Array<String> args)
		{
			return transformScan(node, null, args);
		}

		/// <summary>
		/// Expands the RHS with the arguments and the previous sibling. A rule with an error message
		/// throws it, carrying the expansion as the translation.
		/// </summary>
		public String transformScan(MtefNode node, String previous, Array<String> args)
		{
			String c = node is RecordNode ? Translator.getCharValue((RecordNode)node) : null;
			if (args.Length == 0 && c != null)
			{
				args = new Array<String>();
				args.push(c);
			}
			int esc = Utf8.charCodeAt(translator.getEscChar(), 0);
			int sep = Utf8.charCodeAt(translator.getSepChar(), 0);
			StringBuf result = new StringBuf();
			Iterator<int> it = Utf8.getIterator(translator.replaceVars(rhs));
			while (it.hasNext())
			{
				int ch = it.next();
				if (ch == esc && it.hasNext())
				{
					// The escape sequence, with the three octal digits after '0', goes to the translator.
					StringBuf seq = new StringBuf();
					seq.addChar(ch);
					int d = it.next();
					seq.addChar(d);
					for (int i = 0; d == Translator.CHAR_ZERO && i < 3; i++) seq.addChar(it.next());
					result.add(translator.escapeChars(seq.ToString()));
				}
				else if (ch == sep && it.hasNext())
				{
					int d = it.next();
					if (d == '*') result.add(args.join(""));
					else if (d == Translator.CHAR_ZERO) { if (previous != null) result.add(previous); }
					else if (d > Translator.CHAR_ZERO && d <= '9') { if (args[d - '1'] != null) result.add(args[d - '1']); }
					else { result.addChar(ch); result.addChar(d); }
				}
				else result.addChar(ch);
			}
			if (error != null) throw new MtefTransformerException(error, result.ToString());
			return result.ToString();
		}
	}
}
