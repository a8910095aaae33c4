/*
 * Describes a rule that matches runs of character records, set up from the tokens of its left-hand
 * side. The constructor parses those tokens once into an option table (style, size, mode, font,
 * character style, function name), plus an optional name and a single flag. matchRun checks one
 * record against every configured option. For function rules, isRunComplete reports whether the
 * text gathered so far spells the whole required function name.
 */
using System;

using com.belrabex.mtef.parser;
using com.belrabex.std;
using com.belrabex.util.xml;

namespace com.belrabex.mtef.transformer
{
	public class RunRule : Rule
	{
		private String name;  // Optional argument name or null

		private Hash<String> options;

		/// <summary>
		/// Set by a run, func, deffunc, number or single token, and never cleared once set.
		/// </summary>
		public bool isSingle;

	    public RunRule(String lhs, String rhs, String error, Translator transformer) : base(lhs, rhs, error, transformer)
		{
			isSingle = false;
			initOptions();
		}

		/// <summary>
		/// Tokens are read left to right; func and name also consume the token after them, a later
		/// token for the same key overwrites an earlier one, and unrecognised tokens are ignored.
		/// </summary>
		private void initOptions()
		{
			options = new Hash<String>();
			Array<String> args = getLHS();
			for (int i = 0; i < args.Length; )
			{
				String arg = args[i++];
				// number is tested before the style table so that it also sets the single flag;
				// the table entry function maps to fnFUNCTION without setting it.
				if (arg.Equals("run") || arg.Equals("func") || arg.Equals("deffunc"))
				{
					options.set("style", "fnFUNCTION");  // Default for func or deffunc
					if (arg.Equals("func"))
					{
						String s = args[i++];
						// A quoted token loses its first and last characters, e.g. "sin" is stored
						// as sin; an unquoted token after func is consumed but dropped.
						if (s.StartsWith("\"")) { options.set("function_name", s.Substring(1, s.Length - 2)); }
					}
					isSingle = true; // Used this way run() single
				}
				else if (arg.Equals("number"))
				{
					options.set("style", "fnNUMBER");
					isSingle = true; // Used this way run() single
				}
				else if (com.belrabex.util.type.Arrays.indexOfElementArray(styles[0], arg) > -1)
				{
					// Style words map by position from the first row of the table to the internal
					// name in the second row, e.g. vector to fnVECTOR.
					int pos = com.belrabex.util.type.Arrays.indexOfElementArray(styles[0], arg);
					options.set("style", styles[1][pos]);
				}
				else if (arg.Equals("greek"))
				{
					options.set("style", "fnLCGREEK");
				}
				else if (arg.Equals("plain") || arg.Equals("bold") || arg.Equals("italic") || arg.Equals("bold_italic"))
				{
					options.set("char_style", arg);
				}
				else if (com.belrabex.util.type.Arrays.indexOfElementArray(sizes, arg) > -1)
				{
					options.set("size_name", arg);
				}
				else if (arg.Equals("mathmode") || arg.Equals("textmode"))
				{
					options.set("mode", arg);
				}
				else if (arg.Equals("name"))
				{
					name = args[i++];
				}
				else if (arg.Equals("single"))
				{
					isSingle = true;
				}
				else if (arg.StartsWith("\""))
				{
					// Any other quoted token names a font and is stored without its quotes.
					options.set("font", arg.Substring(1, arg.Length - 2));
				}
				else if (com.belrabex.util.type.IntegerTools.isInt(arg))
				{	
					// A bare integer is a size, compared later against the integer in the record's
					// size record.
					options.set("size", arg);
				}
			}
		}

		private static readonly String[][] styles = new String[][] { 
			new String[]{"text", "function", "variable", "lc_greek", "uc_greek", "symbol", "vector", "number", "user1style", "user2style", "extra_math", ""}, 
			new String[]{"fnTEXT", "fnFUNCTION", "fnVARIABLE", "fnLCGREEK", "fnUCGREEK", "fnSYMBOL", "fnVECTOR", "fnNUMBER", "fnUSER1", "fnUSER2", "fnMTEXTRA"} };

		private static readonly String[] sizes = new String[]{"full", "sub", "subsub", "sym", "subsym"};

		public String getName()
		{
			return name;
		}

		/// <summary>
		/// Only character records can match; each option that is present must hold, and the first
		/// failing check returns false.
		/// </summary>
		public bool matchRun(MtefNode node, String transformed)
		{
			if (node is RecordNode)
			{
				RecordNode record = (RecordNode)node;
				if (record.getRecordType() == RecordNode.R_CHAR)
				{
					if (options.exists("style"))
					{
						String style = options.get("style");
						if (!record.hasOption(style)) return false;
						// Function runs also need a letter, and when a function name is set, the
						// text built so far plus this character must still be a prefix of it: for
						// sin, transformed s with character i passes, and character x fails.
						if (style.Equals("fnFUNCTION"))
						{
							String c = Translator.getCharValue(record);
							int code = c[0];
							if (!WCharacterBase.isLetter(code)) return false;

							if (options.exists("function_name"))
							{
								String txt = options.get("function_name");
								if (c == null || !txt.StartsWith(transformed + c)) return false;
							}
						}
					}
					// The name is checked against the record type of the character's size record;
					// a missing size record fails.
					if (options.exists("size_name"))
					{
						String size = options.get("size_name");
						RecordNode child = record.getSize();
						if (child == null) return false;
						if (size.Equals("full") && child.getRecordType() != RecordNode.R_FULL) return false;
						if (size.Equals("sub") && child.getRecordType() != RecordNode.R_SUB) return false;
						if (size.Equals("subsub") && child.getRecordType() != RecordNode.R_SUB2) return false;
						if (size.Equals("sym") && child.getRecordType() != RecordNode.R_SYM) return false;
						if (size.Equals("subsym") && child.getRecordType() != RecordNode.R_SUBSYM) return false;
					}
					if (options.exists("mode"))
					{
						String mode = options.get("mode");
						// The last option starting with fn decides the mode; a character with no
						// such option counts as text, so only textmode can match it.
						Iterator<String> it = record.getOptions();
						String mathTextOption = null;
						while (it.hasNext())
						{
							String str = it.next();
							if (str.StartsWith("fn"))
							{
								mathTextOption = str;
							}
						}
						if (mathTextOption == null)
						{
							if (mode.Equals("mathmode")) return false;
						}
						else
						{
							// It's a math text node, check in table
							if (mode.Equals("textmode") != translator.isTextMode(mathTextOption)) return false;
						}
					}
					if (options.exists("size"))
					{
						// Only the first integer value in an R_SIZE record is compared; f stays -1
						// when there is no integer.
						int s = Std.parseInt(options.get("size"));
						RecordNode size = record.getSize();
						if (size == null || size.getRecordType() != RecordNode.R_SIZE) return false;
						Iterator<ValueNode> it = size.values();
						int f = -1;
						while (f == -1 && it.hasNext())
						{
							Object value = it.next().getValue();
							if (value is int) { f = (int)value; }
						}
						if (s != f)  return false;
					}
					if (options.exists("font"))
					{
						// The font check and the character style check each succeed if any value
						// of the font-style record equals the wanted string.
						String font = options.get("font");
						RecordNode fontStyle = record.getFontStyle();
						Iterator<ValueNode> it = fontStyle.values();	
						bool used = false;
						while (!used && it.hasNext())
						{
							Object str = it.next().getValue();
							used = font.Equals(str);
						}
						if (!used) return false;
					}
					if (options.exists("char_style"))
					{
						String style = options.get("char_style");
						RecordNode fontStyle = record.getFontStyle();
						Iterator<ValueNode> it = fontStyle.values();	
						bool used = false;
						while (!used && it.hasNext())
						{
							Object str = it.next().getValue();
							used = style.Equals(str);
						}
						if (!used) return false;
					}
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// True when no function name is set; otherwise true only when the accumulated text equals
		/// the name exactly, so s and si are incomplete for sin, and sin completes it.
		/// </summary>
		public bool isRunComplete(String transformed)
		{
			if (options.exists("function_name"))
			{
				String name = options.get("function_name");
				return name.Equals(transformed);
			}
			else return true;
		}
	}
}
