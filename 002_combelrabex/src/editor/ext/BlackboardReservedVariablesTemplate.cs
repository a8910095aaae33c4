/*
 * Fills in default parameters when they are absent, and rewrites a caller's reservedWords list so
 * a fixed set of names comes first.
 */
using System;
using com.belrabex.std;
using com.belrabex.editor.ext;

namespace com.belrabex.editor.ext {
	public class BlackboardReservedVariablesTemplate {
		
		public static void onParamsSet(Hash<String> parameters) {
			
			if(!parameters.exists("grammarResource")) {
				parameters.set("grammarResource", "grammar_eval_content.txt");
			}
			if(!parameters.exists("styles")) {
				parameters.set("styles", "{'mi[mathvariant=\"normal\"]': {'color': '#0000ff'}, 'mi:length(>1)': {'color': '#0000ff'}}");
			}
			if(!parameters.exists("forceReservedWords")) {
				parameters.set("forceReservedWords", "true");
			}
			String reservedWords = parameters.get("reservedWords");
			if(reservedWords != null) {
				Array<String> arrayWords = Std.Split(reservedWords, ",");
				var i = 0;
				while(i < arrayWords.Length) {
					String word = arrayWords[i].Trim();
					// Entries of one character or fewer after trimming are removed, and i only
					// advances when nothing is removed, because splice shifts the next entry into
					// slot i. The trimmed text is used only for this test, so "x, ab" keeps " ab"
					// with its space.
					if(word.Length <= 1) {
						arrayWords.splice (i, 1);
					} else {
						i++;
					}
				}
				// With no caller words kept, the joined part is empty and the value ends in a
				// trailing comma.
				parameters.set("reservedWords", "sin,cos,tan,asin,acos,atan,csc,sec,cot,log,exp,ln,round,e," + Std.fromCharCode(960) + "," + arrayWords.join(","));
			}
		}
	}
}
