/*
 * Wraps one node of the editor's formula box tree, together with its EditorModel, behind
 * EditorBoxInterface. Each navigation call (child, parent) builds a fresh wrapper, and attribute
 * reads and writes are converted between Dictionary and Hash form, with writes routed back through
 * the editor. Caret queries locate the editor's caret in the whole formula and compare the box
 * found with this one. getAccessibleContextText combines the caret index, the kind of child box at
 * the caret and the parent's tag name into a spoken phrase, turning text into math alphabets when
 * a mathvariant style is set.
 */
namespace com.belrabex.editor.formula {
	
	public class EditorBox : EditorBoxInterface
	{
		private EditorModel editor;
		private com.belrabex.editor.formula.box.AbstractBox baseBox;
		/// <summary>
		/// Cached result of getTagName; null until first requested.
		/// </summary>
		private string tagName;
		public EditorBox(EditorModel editor, com.belrabex.editor.formula.box.AbstractBox box)
		{
			this.editor = editor;
			this.baseBox = box;
			this.tagName = null;
		}

		public int getLength()
		{
			return this.baseBox.getCount();
		}

		public EditorBoxInterface getChild(int i)
		{
			// Every call returns a new wrapper object, so compare boxes through getBox() rather
			// than comparing wrappers.
			return new EditorBox(this.editor, this.baseBox.getChild(i));
		}

		public System.Collections.Generic.Dictionary<string, string> getAttributes()
		{
			// Attributes are read with the editor's default styles, then converted into a plain
			// string dictionary.
			return com.belrabex.system.PropertiesTools.toProperties(com.belrabex.editor.formula.box.BoxUtils.getAttributes(this.baseBox, this.editor.getDefaultStylesProvider()));
		}

		public string getTagName()
		{
			// Computed once per wrapper; later changes to the box do not alter the cached tag.
			if (this.tagName == null)
			{
				this.tagName = com.belrabex.editor.formula.box.BoxUtils.getTag(this.baseBox, this.editor.getDefaultStylesProvider());
			}
			return this.tagName;
		}

		public EditorBoxInterface getParent()
		{
			com.belrabex.editor.formula.box.AbstractBox parent = this.baseBox.getParent();
			if (parent == null)
			{
				// The root box has no parent, so callers get null at the top of the tree.
				return null;
			}
			return new EditorBox(this.editor, parent);
		}

		public void setAttributes(System.Collections.Generic.Dictionary<string, string> p)
		{
			com.belrabex.std.Hash<string> properties = com.belrabex.system.PropertiesTools.fromProperties(p);
			// The editor receives this wrapper, not the raw box, and applies the change itself.
			this.editor.setAttributes(this, properties);
		}

		public com.belrabex.editor.formula.box.AbstractBox getBox()
		{
			return this.baseBox;
		}

		public bool isMultiLine()
		{
			// Scans a tokens box's children from last to first for a newline text box; without
			// one, the question goes up to the parent, so a newline in any ancestor tokens box
			// makes this true.
			if (this.baseBox.isTokensBox())
			{
				int i = this.baseBox.getCount() - 1;
				while (i >= 0)
				{
					com.belrabex.editor.formula.box.AbstractBox b = this.baseBox.getChild(i);
					if (b.isTextBox())
					{
						com.belrabex.editor.formula.box.TextBox text = (com.belrabex.editor.formula.box.TextBox)b;
						if (text.isNewLine())
						{
							return true;
						}
					}
					--i;
				}
			}
			if (this.getParent() != null)
			{
				return this.getParent().isMultiLine();
			}
			return false;
		}

		public int getCaretPosition()
		{
			// Finds the box holding the caret in the whole formula; any other box answers -1, the
			// owning box answers the selection's start index.
			com.belrabex.editor.formula.box.BoxPosition pos = com.belrabex.editor.formula.box.BoxUtils.findBoxPosition(this.editor.getFormulaModel().getBox(), this.editor.getCaret());
			if (pos.b != this.baseBox)
			{
				return -1;
			}
			return pos.getSelection().x0;
		}

		public string getAccessibleContextText()
		{
			if (this.baseBox.isTokensBox())
			{
				EditorBoxInterface parent = this.getParent();
				if (parent == null)
				{
					// A top-level tokens box has no spoken context.
					return "";
				}
				string caretText = "";
				// The caret index names the child just after the caret, so index 0 in a tokens box
				// holding a fraction yields "fraction".
				if (this.getCaretPosition() >= 0 && this.getCaretPosition() < this.getLength())
				{
					com.belrabex.editor.formula.box.AbstractBox b = this.baseBox.getChild(this.getCaretPosition());
					if (b is com.belrabex.editor.formula.box.FractionBox)
					{
						caretText = "fraction";
					}
					else if (b is com.belrabex.editor.formula.box.RootBox)
					{
						if (b.getCount() == 1)
						{
							caretText = "square root";
						}
						else
						{
							caretText = "root";
						}
					}
					else if (b is com.belrabex.editor.formula.box.BracketsBox)
					{
						com.belrabex.editor.formula.box.BracketsBox bracketsBox = (com.belrabex.editor.formula.box.BracketsBox)b;
						caretText = "open " + this.fencedSymbolToAccessible(bracketsBox.open);
					}
					else if (b is com.belrabex.editor.formula.box.SubSupBox)
					{
						com.belrabex.editor.formula.box.SubSupBox subsup = (com.belrabex.editor.formula.box.SubSupBox)b;
						if (subsup.type == com.belrabex.editor.formula.box.SubSupBox.SUB)
						{
							caretText = "subscript";
						}
						else if (subsup.type == com.belrabex.editor.formula.box.SubSupBox.SUP)
						{
							caretText = "superscript";
						}
					}
					else if (b.isTextBox())
					{
						com.belrabex.editor.formula.box.TextBox textBox = (com.belrabex.editor.formula.box.TextBox)b;
						if (textBox.isNewLine())
						{
							caretText = "line feed";
						}
						else
						{
							// Only the first character of the text box is spoken.
							caretText = com.belrabex.system.Utf8.sub(textBox.getText(), 0, 1);
							caretText = applyAccessibleContextStylesToText(caretText, textBox.actualStyles);
						}
					}
				}
				string openText = "";
				string closeText = "";
				// The parent's tag decides the begin/end markers; childPos 0 is the first child,
				// so the numerator of a fraction or the index of a root.
				if (parent.getTagName().Equals("mfrac"))
				{
					if (this.getLength() == 0)
					{
						// An empty slot replaces any caret text with the slot's name.
						if (this.baseBox.childPos == 0)
						{
							caretText = "empty numerator ";
						}
						else
						{
							caretText = "empty denominator ";
						}
					}
					else
					{
						if (this.getCaretPosition() == 0)
						{
							if (this.baseBox.childPos == 0)
							{
								openText += "numerator begin ";
							}
							else
							{
								openText += "denominator begin ";
							}
						}
						else if (this.getCaretPosition() == this.getLocalPositions() - 1)
						{
							if (this.baseBox.childPos == 0)
							{
								closeText += " numerator end";
							}
							else
							{
								closeText += " denominator end";
							}
						}
					}
				}
				else if (parent.getTagName().Equals("msqrt"))
				{
					if (this.getCaretPosition() == 0)
					{
						openText += "square root begin ";
					}
					if (this.getCaretPosition() == this.getLocalPositions() - 1)
					{
						closeText += " square root end";
					}
				}
				else if (parent.getTagName().Equals("mroot"))
				{
					if (this.getCaretPosition() == 0)
					{
						if (this.baseBox.childPos == 0)
						{
							openText += "root index begin ";
						}
						else
						{
							openText += "root base begin ";
						}
					}
					if (this.getCaretPosition() == this.getLocalPositions() - 1)
					{
						if (this.baseBox.childPos == 0)
						{
							closeText += " root index end";
						}
						else
						{
							closeText += " root base end";
						}
					}
				}
				else if (parent.getTagName().Equals("sup"))
				{
					if (this.getCaretPosition() == 0)
					{
						openText += "superscript begin ";
					}
					if (this.getCaretPosition() == this.getLocalPositions() - 1)
					{
						closeText += " superscript end";
					}
				}
				else if (parent.getTagName().Equals("sub"))
				{
					if (this.getCaretPosition() == 0)
					{
						openText += "subscript begin ";
					}
					if (this.getCaretPosition() == this.getLocalPositions() - 1)
					{
						closeText += " subscript end";
					}
				}
				else if (parent.getTagName().Equals("maction"))
				{
					// Inside an maction parent the caret text is always "empty box".
					caretText = "empty box";
				}
				else if (parent.getTagName().Equals("mfenced"))
				{
					if (this.getCaretPosition() == this.getLocalPositions() - 1)
					{
						// For an mfenced parent the wrapped box must be a BracketsBox, whose
						// closing symbol is spoken at the last position.
						openText = openText + " close " + this.fencedSymbolToAccessible(((com.belrabex.editor.formula.box.BracketsBox)((EditorBox)parent).getBox()).close);
					}
				}
				// Example: caret at 0 in a numerator whose first child is a fraction gives
				// "numerator begin fraction".
				return openText + caretText + closeText;
			}
			else if (this.baseBox.isTextBox())
			{
				com.belrabex.editor.formula.box.TextBox text = (com.belrabex.editor.formula.box.TextBox)this.baseBox;
				// Inside a text box the spoken character is the one at caret index + 1.
				string caretText = com.belrabex.system.Utf8.sub(text.getText(), this.getCaretPosition() + 1, 1);
				return applyAccessibleContextStylesToText(caretText, this.baseBox.actualStyles);
			}
			return "";
		}

		private string fencedSymbolToAccessible(string symbol)
		{
			// A null symbol is spoken as parentheses, like "(" and ")".
			if (symbol == null || "(".Equals(symbol) || ")".Equals(symbol))
			{
				return "parentheses";
			}
			else if ("[".Equals(symbol) || "]".Equals(symbol))
			{
				return "square brackets";
			}
			else if ("{".Equals(symbol) || "}".Equals(symbol))
			{
				return "curly brackets";
			}
			else if ("|".Equals(symbol))
			{
				return "vertical bar";
			}
			return "unknown symbol";
		}

		public int getLocalPositions()
		{
			com.belrabex.editor.formula.box.SelectableBox selectableBox = this.baseBox.getSelectableBox();
			if (selectableBox == null)
			{
				// A box with no selectable box offers no caret positions.
				return 0;
			}
			return selectableBox.getLocalPositions();
		}

		private static string applyAccessibleContextStylesToText(string text, com.belrabex.util.graphics.BoxStyle styles)
		{
			// Only the three listed variants change the text; any other variant, or no flag,
			// returns it unchanged.
			if (styles.isFlagMask(com.belrabex.util.graphics.BoxStyle.MATHVARIANT_FONT_FLAG))
			{
				string mathvariant = styles.getMathVariantFont();
				if ("double-struck".Equals(mathvariant))
				{
					text = latinToDoublestruck(text);
				}
				else if ("script".Equals(mathvariant))
				{
					text = latinToScript(text);
				}
				else if ("fraktur".Equals(mathvariant))
				{
					text = latinToFraktur(text);
				}
			}
			return text;
		}

		/// <summary>
		/// Maps each character, indexed through Utf8, to its Fraktur counterpart via WCharacterBase
		/// and re-encodes it.
		/// </summary>
		private static string latinToFraktur(string s)
		{
			int i;
			int sl = com.belrabex.system.Utf8.getLength(s);
			com.belrabex.std.StringBuf a = new com.belrabex.std.StringBuf();
			for (i = 0; i < sl; i++)
			{
				int c = com.belrabex.system.Utf8.charCodeAt(s, i);
				a.add(com.belrabex.system.Utf8.uchr(com.belrabex.util.xml.WCharacterBase.latinToFraktur(c)));
			}
			return a.ToString();
		}

		/// <summary>
		/// Same walk as latinToFraktur, using the script mapping.
		/// </summary>
		private static string latinToScript(string s)
		{
			int i;
			int sl = com.belrabex.system.Utf8.getLength(s);
			com.belrabex.std.StringBuf a = new com.belrabex.std.StringBuf();
			for (i = 0; i < sl; i++)
			{
				int c = com.belrabex.system.Utf8.charCodeAt(s, i);
				a.add(com.belrabex.system.Utf8.uchr(com.belrabex.util.xml.WCharacterBase.latinToScript(c)));
			}
			return a.ToString();
		}

		/// <summary>
		/// Same walk as latinToFraktur, using the double-struck mapping.
		/// </summary>
		private static string latinToDoublestruck(string s)
		{
			int i;
			int sl = com.belrabex.system.Utf8.getLength(s);
			com.belrabex.std.StringBuf a = new com.belrabex.std.StringBuf();
			for (i = 0; i < sl; i++)
			{
				int c = com.belrabex.system.Utf8.charCodeAt(s, i);
				a.add(com.belrabex.system.Utf8.uchr(com.belrabex.util.xml.WCharacterBase.latinToDoublestruck(c)));
			}
			return a.ToString();
		}
	}
}
