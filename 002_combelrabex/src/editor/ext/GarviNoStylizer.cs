/*
 * Merges a JSON style map, given under garviNoStyles or its lowercase form, into the styles
 * parameter and re-encodes the result. Every extra key is copied over the existing styles first,
 * so extra entries win on a clash. A few class keys are then turned into scriptlevel and bigOp
 * selector rules. The .script size feeds the .smallScript ratio, and both feed the .smallBigOp
 * sizes, so these blocks must run in this order.
 */
using System;
using com.belrabex.std;
using com.belrabex.util.css;
using com.belrabex.util.json;

namespace com.belrabex.editor.ext {
    public class GarviNoStylizer {

		public static void parse(Hash<String> parameters) {
			// The camel-case key is tried first, and the lowercase key is read only when it is
			// missing.
			String garvinostyles = parameters.get("garviNoStyles");
			if (garvinostyles == null) {
				garvinostyles = parameters.get("garvinostyles");
			}
			if (garvinostyles != null) {
				String st = parameters.get("styles");
				Hash<Object> styles = st != null ? (Hash<Object>)JSon.decode(st) : new Hash<Object>();
				Hash<Object> extStyles = (Hash<Object>)JSon.decode(garvinostyles);
				Iterator<String> keys = extStyles.keys();
				String opt;
				while (keys.hasNext()) {
					opt = keys.next();
					styles.set(opt, extStyles.get(opt));
				}
				Hash<Object> aux;
				if (extStyles.exists(".vector")) {
					aux = (Hash<Object>)extStyles.get(".vector");
					styles.set("mi.vector", aux);
					styles.set("mo.vector", aux);
					styles.set("mn.vector", aux);
				}
				double fontsize = 100;
				double fontscriptsize = 100;
				if (extStyles.exists(".script")) {
					aux = (Hash<Object>)extStyles.get(".script");
					opt = (String)aux.get("font-size");
					if (opt != null) {
						// The percentage is rounded and written back as text with a % sign, and
						// later blocks divide by this value.
						fontsize = round(CSSUtils.percentageToFloat(opt));
						aux.set("font-size", fontsize + "%");
					}
					styles.set(":scriptlevel(1)", aux);
				}
				if (extStyles.exists(".smallScript")) {
					Hash<Object> smallScriptAux = (Hash<Object>)extStyles.get(".smallScript");
					Hash<Object> scriptAux = new Hash<Object>();
					opt = (String)smallScriptAux.get("font-size");
					if (opt != null) {
						// Sizes are made relative to the script level, e.g. script 70% and
						// smallScript 50% give round(100*50/70)=71%. With no .script, fontsize stays
						// 100 and the size is kept as given.
						fontscriptsize = round(100 * CSSUtils.percentageToFloat(opt) / fontsize);
						smallScriptAux.set("font-size", fontscriptsize + "%");
						scriptAux.set("font-size", "100%");
					}
					styles.set(":scriptlevel(2)", smallScriptAux);
					styles.set(":scriptlevel(3)", scriptAux);
				}
				if (extStyles.exists(".bigOp")) {
					Hash<Object> bigopAux = new Hash<Object>();
					// The content of .bigOp is not read; its presence only pins large operators
					// inside it at 100%.
					bigopAux.set("font-size", "100%");
					styles.set(".bigOp :largeop", bigopAux);
					styles.set(".bigOp .bigOp", bigopAux);
				}
				if (extStyles.exists(".smallBigOp")) {
					Hash<Object> smallBigOpAux = (Hash<Object>)extStyles.get(".smallBigOp");
					Hash<Object> bigOpAux = new Hash<Object>();
					Hash<Object> scriptBigOpAux = new Hash<Object>();
					Hash<Object> scriptScriptBigOpAux = new Hash<Object>();
					Hash<Object> scriptSmallBigOpAux = new Hash<Object>();
					opt = (String)smallBigOpAux.get("font-size");
					if (opt != null) {
						// With script 70%, smallScript 50% (fontscriptsize 71) and smallBigOp 35%,
						// this gives round(3500/70)=50%, and the deeper levels get
						// round(350000/(70*71))=70%.
						double smallOpFontSize = round(100 * CSSUtils.percentageToFloat(opt) / fontsize);
						double smallOpScriptFontSize = round(10000 * CSSUtils.percentageToFloat(opt) / (fontsize * fontscriptsize));
						bigOpAux.set("font-size", smallOpFontSize + "%");
						scriptBigOpAux.set("font-size", smallOpScriptFontSize + "%");
						scriptSmallBigOpAux.set("font-size", smallOpFontSize + "%");
						scriptScriptBigOpAux.set("font-size", smallOpScriptFontSize + "%");
					}
					styles.set(".bigOp:scriptlevel(1)", smallBigOpAux);
					styles.set(".bigOp:scriptlevel(2)", bigOpAux);
					styles.set(".bigOp:scriptlevel(>2)", scriptBigOpAux);
					styles.set(":scriptlevel(1) .bigOp", scriptSmallBigOpAux);
					styles.set(":scriptlevel(2) .bigOp", scriptScriptBigOpAux);
				}
				parameters.set("styles", JSon.encode(styles));
			}
		}

		private static double round(double x) {
			// Math.Round rounds halves to even by default, so 70.5 gives 70. The int cast makes
			// sizes print without a fraction part.
			return (int)System.Math.Round(x);
		}
	}
}
