/*
 * Builds per-font glyph and property adjustment tables from XML. The constructor parses the
 * bundled font_adjust.xml resource, and parseCustomFontAdjust can merge one more definition on top
 * of it. parseFontAdjust walks the font nodes and sends each glyph node (single char, numeric
 * code, wildcard or code range) to parseGlyph. parseGlyph fills a nine-slot array through
 * parseDoubleData, while property values are stored as raw strings. All tables are keyed by the
 * lowercased font name, and a node with a selector applies only when the graphics context selects
 * it.
 */
using System;

using System.Reflection.Emit;
using com.belrabex.editor.services;
using com.belrabex.system;
using com.belrabex.util.graphics;
using com.belrabex.util.xml;
using com.belrabex.util.xml;
using com.belrabex.std;
using Math = com.belrabex.system.Math;
namespace com.belrabex.editor.formula {
	public class FontAdjust {
		private ClientGraphicsContext cgc;
		/// <summary>
		/// Lowercased font name, then glyph key, to nine values: slots 0-3 margin, 4-7 fitbox, 8
		/// baseline. A glyph key is one character, or "all" for code "*", optionally suffixed
		/// ":italic" or ":not-italic".
		/// </summary>
		public com.belrabex.std.Hash<com.belrabex.std.Hash<ArrayDouble>> adjustments = null;
		/// <summary>
		/// These four tables map a lowercased font name to the unparsed value attribute string, and
		/// a later property for the same font replaces the earlier one.
		/// </summary>
		public com.belrabex.std.Hash<String> xHeights = null;
		public com.belrabex.std.Hash<String> fontSupOffsets = null;
		public com.belrabex.std.Hash<String> italicExtraSpaces = null;
		public com.belrabex.std.Hash<String> middles = null;
		/// <summary>
		/// Set by the first call to parseCustomFontAdjust, so any later custom definition is
		/// ignored.
		/// </summary>
		public bool customFontAdjustLoaded = false;
		
		public FontAdjust(ClientGraphicsContext cgc) {
			this.cgc = cgc;
			adjustments = new Hash<com.belrabex.std.Hash<ArrayDouble>>();
			xHeights = new Hash<String>();
			fontSupOffsets = new Hash<String>();
			italicExtraSpaces = new Hash<String>();
			middles = new Hash<String>();
			ResourceLoader r = new ResourceLoader();
			String fontAdjustmentDefinition = r.loadResource("font_adjust.xml");
			// A missing resource leaves every table empty instead of failing.
			if (fontAdjustmentDefinition != null) {
				parseFontAdjust(fontAdjustmentDefinition);
			} 
		}
		
		/// <summary>
		/// Merges a custom definition into the tables built from the resource: margins add to
		/// existing values, while fitbox, baseline and properties overwrite them. Only the first
		/// call has any effect, even when it passes null.
		/// </summary>
		public void parseCustomFontAdjust(String customFontAdjustmentString) {
			if (!customFontAdjustLoaded) {
				if (customFontAdjustmentString != null) {
					parseFontAdjust(customFontAdjustmentString);
				}
				customFontAdjustLoaded = true;
			}
		}
		
		private void parseFontAdjust(String fontAdjustmentDefinition) {
			// Font nodes are the element children of the parsed document's first child.
			Iterator<Xml> fontsIt = WXmlUtils.getElements(WXmlUtils.parseXML(fontAdjustmentDefinition).firstChild()).iterator();
			while (fontsIt.hasNext()) {
				Xml font = fontsIt.next();
				String fontName = WXmlUtils.getAttribute(font, "name");
				if (fontName == null) {
					throw new Error("Attribute \"name\" is missing on font node.");
				}
				// An existing entry is reused, so a second definition for the same lowercased name
				// merges into the first one.
				Hash<ArrayDouble> currentFontAdjustment;
				if (adjustments.exists(fontName.ToLower())) {
					currentFontAdjustment = adjustments.get(fontName.ToLower());
				} else {
					currentFontAdjustment = new Hash<ArrayDouble>();
					adjustments.set(fontName.ToLower(), currentFontAdjustment);
				}
				Iterator<Xml> elementsIt = WXmlUtils.getElements(font).iterator();
				while (elementsIt.hasNext()) {
					Xml element = elementsIt.next();
					if (element.nodeName.Equals("glyph")) {
						String charString = WXmlUtils.getAttribute(element, "char");
						// Precedence is char, then code, then from/to, and only the first
						// attribute present is used.
						if (charString != null) {
							if (charString.Length != 1) {
								throw new Error("Attribute \"char\" with value " + "\"" + charString + "\"" + " must contain one and only one character.");
							}
							parseGlyph(charString, element, currentFontAdjustment);
						} else {
							String charCode = WXmlUtils.getAttribute(element, "code");
							if (charCode != null) {
								// "*" maps to the wildcard key "all" instead of to a character.
								if (charCode.Equals("*")) {
									parseGlyph("all", element, currentFontAdjustment);
								} else {
									int charCodeAsNumber = Std.parseInt(charCode);
									if (charCodeAsNumber < 0) {
										throw new Error("Unknown char code " + charCodeAsNumber + ".");
									}
									parseGlyph(Std.fromCharCode(charCodeAsNumber), element, currentFontAdjustment);
								}
							} else {
								String fromChar = WXmlUtils.getAttribute(element, "from");
								String toChar = WXmlUtils.getAttribute(element, "to");
								if (fromChar == null || toChar == null) {
									throw new Error("Expected attribute \"char\", \"code\"" + " or \"from\" and \"to\" is missing on a glyph node.");
								}
								int fromCharCodeAsNumber = Std.parseInt(fromChar);
								if (fromCharCodeAsNumber < 0) {
									throw new Error("Unknown char code " + fromCharCodeAsNumber + ".");
								}
								int toCharCodeAsNumber = Std.parseInt(toChar);
								if (toCharCodeAsNumber < 0) {
									throw new Error("Unknown char code " + toCharCodeAsNumber + ".");
								}
								// The range is inclusive: from="65" to="67" calls parseGlyph for
								// codes 65, 66 and 67 with the same node, and from greater than to
								// adds nothing.
								while (fromCharCodeAsNumber <= toCharCodeAsNumber) {
									parseGlyph(Std.fromCharCode(fromCharCodeAsNumber), element, currentFontAdjustment);
									fromCharCodeAsNumber++;
								}
							}
						}
					} else if (element.nodeName.Equals("property")) {
						String propertyName = WXmlUtils.getAttribute(element, "name");
						if (propertyName == null) {
							throw new Error("Expected attribute \"name\" is missing on a property node.");
						}
						String value = WXmlUtils.getAttribute(element, "value");
						if (value == null) {
							throw new Error("Expected attribute \"value\" is missing on a property node.");
						}
						// Without a selector the property always applies, and with one cgc.selects
						// decides.
						bool selected = true;
						String selectorString = WXmlUtils.getAttribute(element, "selector");
						if (selectorString != null) {
							selected = cgc.selects(selectorString);
						}
						if (selected) {
							// Names other than these four are accepted and dropped.
							if (propertyName.Equals("xHeight")) {
								xHeights.set(fontName.ToLower(), value);
							} else if (propertyName.Equals("supOffset")) {
								fontSupOffsets.set(fontName.ToLower(), value);
							} else if (propertyName.Equals("italicExtraSpace")) {
								italicExtraSpaces.set(fontName.ToLower(), value);
							} else if (propertyName.Equals("middle")) {
								middles.set(fontName.ToLower(), value);
							}
						}
					} else {
						// Any child other than glyph or property aborts parsing, and entries
						// stored before it stay in the tables.
						throw new Error("Unknown node \"" + element.nodeName + "\".");
					}
				}
			}
		}
		
		/// <summary>
		/// The italic attribute splits the key, so "a" with italic="true" is stored under
		/// "a:italic", apart from plain "a".
		/// </summary>
		private void parseGlyph(String key, Xml node, Hash<ArrayDouble> currentFontAdjustment) {
			bool selected = true;
			String selectorString = WXmlUtils.getAttribute(node, "selector");
			if (selectorString != null) {
				selected = cgc.selects(selectorString);
			}
			if (selected) {
				if ("true".Equals(node.get("italic"))) {
					key += ":italic";
				} else if ("false".Equals(node.get("italic"))) {
					key += ":not-italic";
				}
				ArrayDouble currentGlyphAdjust = currentFontAdjustment.get(key);
				// A new entry starts as nine zeros, so the margin sums in parseDoubleData begin
				// from zero.
				if (currentGlyphAdjust == null) {
					currentGlyphAdjust = new ArrayDouble();
					for (int i = 0; i < 9; i++) {
						currentGlyphAdjust[i] = 0.0;
					}
					currentFontAdjustment.set(key, currentGlyphAdjust);
				}
				String marginString = WXmlUtils.getAttribute(node, "margin");
				parseDoubleData(currentGlyphAdjust, marginString, true);
				String fitboxString = WXmlUtils.getAttribute(node, "fitbox");
				parseDoubleData(currentGlyphAdjust, fitboxString, false);
				String baseLine = WXmlUtils.getAttribute(node, "baseline");
				if (baseLine != null) {
					currentGlyphAdjust[8] = Std.parseFloat(baseLine);
				}
			}
		}
		
		/// <summary>
		/// Expects exactly four comma-separated numbers, each trimmed before parsing, and a null
		/// string leaves data unchanged.
		/// </summary>
		private void parseDoubleData(ArrayDouble data, String dataString, bool isMargin) {
			if (dataString != null) {
				Array<String> dataComponentsStr = Std.Split(dataString, ",");
				if (dataComponentsStr.Length != 4) {
					throw new Error("Unknown dimensions format " + "\"" + dataString + "\"" + ".");
				}
				// Margins accumulate: margin="1,0,0,0" in both the resource and the custom
				// definition gives slot 0 the value 2, while a fitbox simply replaces slots 4-7.
				if (isMargin) {
					data[0] += Std.parseFloat(dataComponentsStr[0].Trim());
					data[1] += Std.parseFloat(dataComponentsStr[1].Trim());
					data[2] += Std.parseFloat(dataComponentsStr[2].Trim());
					data[3] += Std.parseFloat(dataComponentsStr[3].Trim());
				} else {
					data[4] = Std.parseFloat(dataComponentsStr[0].Trim());
					data[5] = Std.parseFloat(dataComponentsStr[1].Trim());
					data[6] = Std.parseFloat(dataComponentsStr[2].Trim());
					data[7] = Std.parseFloat(dataComponentsStr[3].Trim());
				}
			}
		}
	}
}
