/*
 * Rejects a box tree if the text of any text box in it contains a banned word, checking other
 * boxes through their children recursively.
 */
using System;
using com.belrabex.editor.formula.box;
using com.belrabex.std;

namespace com.belrabex.editor
{
	public class WordValidator : Validator
	{
		private Array<string> bannedWords;
		
		public WordValidator()
		{
			bannedWords = new Array<string>();
		}
		
		public void banWord(string word)
		{
			bannedWords.push(word);
		}
		
		public bool validate(AbstractBox box)
		{
			if (box.isTextBox())
			{
				TextBox text_box = (TextBox) box;
				string text = text_box.getText();
				Iterator<string> it = this.bannedWords.iterator();
				while (it.hasNext())
				{
					// Substring match, so a banned word inside a longer word also fails.
					if (text.IndexOf(it.next()) >= 0)
					{
						return false;
					}
				}
				return true;
			}
			else
			{
				// A childless box passes, and the first failing child ends the walk.
				for (int i = box.getCount() - 1; i >= 0; i--) {
					if (!validate(box.getChild(i))) return false;
				}
				return true;
			}
		}
	}
}
