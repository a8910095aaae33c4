/*
 * Decodes an equation that is embedded as text and builds a tree of MtefNode objects from its
 * binary records. parse runs three steps in a fixed order. First, read finds the encoded block by
 * its marker and delimiters, unpacks its six-bit characters into a byte list with readStream, and
 * checks that list against the trailing hex checksum. Next, parseMtef walks the bytes with the
 * shared cursor index and keeps a stack of open nodes, so records nest until their END records.
 * Last, postProcess strips extra child records from some templates. printMtefTree renders a
 * finished tree as indented text, and getEqnData rebuilds the encoded text from the lines and
 * checksum kept by read.
 */
using com.belrabex.util.type;
using com.belrabex.util.xml;
using com.belrabex.system;
using Std = com.belrabex.std.Std;

namespace com.belrabex.mtef.parser {
	
	public class MtefParser  {

		/// <summary>
		/// delimiter separates the header fields. extraChars holds the characters that encode
		/// six-bit values 62 and 63; after read it holds the two characters taken from the input.
		/// </summary>
		private string delimiter, extraChars;

		/// <summary>
		/// Decoded bytes, filled by read and consumed by parseMtef through next and the other
		/// readers.
		/// </summary>
		private com.belrabex.std.Array<int> stream;
		private MtefEquation equation;
		
		/// <summary>
		/// Cursor into stream. next and the integer readers advance it, and readEmbellishmentList
		/// moves it back and forth to reach nudge bytes.
		/// </summary>
		private int index;
		
		/// <summary>
		/// The trimmed encoded lines joined together, kept so that getEqnData can rebuild the text.
		/// </summary>
		private string equationData;

		/// <summary>
		/// Checksum parsed from the input; after a successful read it equals the sum of all decoded
		/// bytes.
		/// </summary>
		private int checkSum;

		/// <summary>
		/// ASCII bounds that readStream uses to map characters onto six-bit values.
		/// </summary>
		private static readonly int CHAR_A = 65;
		private static readonly int CHAR_Z = 90;
		private static readonly int CHAR_a = 97;
		private static readonly int CHAR_z = 122;
		private static readonly int CHAR_ZERO = 48;
		private static readonly int CHAR_NINE = 57;

		/// <summary>
		/// Indexed by the logical size byte of a SIZE record, e.g. 1 gives "szSUB".
		/// </summary>
		private static readonly string[] logical_sizes = new [] { "szFULL", "szSUB", "szSUB2", "szSYM", "szSUBSYM", "szUSER1", "szUSER2", "szDELTA" }; 

		/// <summary>
		/// Indexed by position in the preferences typeface list, and by positive typeface values of
		/// CHAR records.
		/// </summary>
		private static readonly string[] typeface_names = new [] { "fnTEXT", "fnFUNCTION", "fnVARIABLE", "fnLCGREEK", "fnUCGREEK", "fnSYMBOL", "fnVECTOR", "fnNUMBER", "fnUSER1", "fnUSER2", "fnMTEXTRA", "fnTEXT_FE", "fnEXPAND", "fnMARKER", "fnSPACE" };
		
		/// <summary>
		/// The first character becomes the delimiter and the rest become the extra characters, e.g.
		/// "@+=" gives "@" and "+=". For null or empty input both stay null, and read then takes
		/// the delimiter from the input itself.
		/// </summary>
		public MtefParser(string equationDataChars)  {
			if(!(equationDataChars == null || equationDataChars.Length <= 0)) {
				delimiter = equationDataChars.Substring(0, 1);
				extraChars = equationDataChars.Substring(1);
			}
		}
		
		private void setExtraChars(string extraChars) {
			this.extraChars = extraChars;
		}
		
		private void read(string mtef) {
			equationData = "";
			try {
				// With a known delimiter, the marker must be followed directly by it. Otherwise,
				// or when that pair is missing, the last bare marker is used and the character
				// after it becomes the delimiter; with no marker at all the input is rejected.
				int position =  delimiter == null ? -1 : mtef.IndexOf("MathType" + delimiter);
				int end;
				if(position > -1)
				{
					position += "MathType".Length;
				}
				else
				{
					position = mtef.LastIndexOf("MathType");
					if (position > -1)
					{
						position += "MathType".Length;
						delimiter = mtef.Substring(position, 1);
					}
					else
					{
						throw new System.Exception("There is no MTEF equation here");
					}
				}
				
				// From the marker, the cursor moves past "MTEF" and one more character, skips the
				// first delimited field, and parses the second field as the channel number.
				end =((position > -1) ? mtef.IndexOf("MTEF", position) : -1);
				if(delimiter != null)
				{//succeeded
					position = end + "MTEF".Length + 1;
					end = mtef.IndexOf(delimiter, position);
					position = end + 1;
					end = mtef.IndexOf(delimiter, position);
					int channelNumber = Std.parseInt(mtef.Substring(position, end - position));
					// The two characters after the channel field become the alphabet characters
					// for values 62 and 63, and they replace the field at the end through
					// setExtraChars.
					string extraChars =mtef.Substring(end + 1, 2);
					int[] charToCheck = new int[] { Utf8.charCodeAt(extraChars, 0), Utf8.charCodeAt(extraChars, 1) };
					
					// The scan starts on the second extra character, which is itself in the stop
					// set, so it stops at once and the body begins right after the two extra
					// characters.
					position = end + 2;
					int ch = Utf8.charCodeAt(mtef, position++);
					while (!WCharacterBase.isLetter(ch) && !WCharacterBase.isDigit(ch) && !(Arrays.indexOfElementInt(charToCheck, ch) > -1)) {
						ch = Utf8.charCodeAt(mtef, position++);
					}
					end = mtef.IndexOf(delimiter, position);
					// The body runs up to the next delimiter and is split into lines, so
					// readStream can skip the leading padding of each line.
					string body = mtef.Substring(position, end - position).Trim();
					com.belrabex.std.Array<string> lines = Std.Split(body, "\n");
					channelNumber--;
					com.belrabex.std.Array<int> stream = readStream(lines, charToCheck);
					// The checksum is a plain integer sum of the decoded bytes. The field after
					// the body is read as hex, so "01F4" must match a sum of 500.
					int sum =  0;
					int i = 0;
					while (i < stream.Length) {
						sum += stream[i];
						i++;
					}
					position = mtef.IndexOf(delimiter, end + 1);
					string checkSum = mtef.Substring(end + 1, position - end - 1);
					this.checkSum = Std.parseInt("0x" + checkSum);
					if (this.checkSum != sum) {
						throw new System.Exception("The checksum does not match!");
					}
					this.stream = stream;
					setExtraChars(extraChars);
				}else {
					throw new System.Exception("The string is not a MTEF equation");
				}				
			} catch (System.Exception e) {
				throw new System.Exception("Could not read the stream", e);
			}
		}
		
		private void parseMtef() {
			// read must have succeeded first, since parsing works only on the decoded bytes.
			if (stream == null || stream.Length == 0) {
				throw new System.Exception("The bytes stream is null!");
			}
			equation = new MtefEquation();
			MtefNode header = new MtefNode(MtefNode.T_HEADER);
			equation.addChild(header);
			// The cursor restarts here, so each parse reads the stream from its start.
			index = 0; 
			// The header is five single bytes, then a null-terminated string, then one byte where
			// 1 means display and any other value means inline.
			header.addChild(new ValueNode(next()));
			header.addChild(new ValueNode(next()));
			header.addChild(new ValueNode(next()));
			header.addChild(new ValueNode(next()));
			header.addChild(new ValueNode(next()));
			header.addChild(new ValueNode(readString()));
			string equationMode = (next() == 1 ? "display" : "inline");
			header.addChild(new ValueNode(equationMode));

			// Encoding definitions are referenced by 1-based index. The four built-in ones take
			// indices 1 to 4, so the first one read from the stream gets index 5.
			com.belrabex.std.Array<MtefNode> referencesNode = new com.belrabex.std.Array<MtefNode>();

			RecordNode rN = new RecordNode(RecordNode.R_ENCODING_DEF); 
			rN.addChild(new ValueNode("MTCode"));
			referencesNode.push(rN);
			rN = new RecordNode(RecordNode.R_ENCODING_DEF);
			rN.addChild(new ValueNode("Unknown"));
			referencesNode.push(rN);
			rN = new RecordNode(RecordNode.R_ENCODING_DEF);
			rN.addChild(new ValueNode("Symbol"));
			referencesNode.push(rN);
			rN = new RecordNode(RecordNode.R_ENCODING_DEF);
			rN.addChild(new ValueNode("MTExtra"));
			referencesNode.push(rN);

			com.belrabex.std.Array<MtefNode> fonts = new com.belrabex.std.Array<MtefNode>();
			// Definition records come before the first size record and are added to the equation
			// directly. The loop ends on the first other type, which readSize then requires to be
			// a size record.
			int type = next();
			com.belrabex.std.Array<string> fontsStr = new com.belrabex.std.Array<string>();
			while (type == RecordNode.R_FONT_DEF || type == RecordNode.R_EQN_PREFS 
					|| type == RecordNode.R_ENCODING_DEF) {

				rN = new RecordNode(type);    
				if (type == RecordNode.R_ENCODING_DEF) {
					string encoding = readString();
					rN.addChild(new ValueNode(encoding));    
					referencesNode.push(rN);
				} else if (type == RecordNode.R_FONT_DEF) {
					int encodingDef = next();
					if (encodingDef <= 0 || encodingDef > referencesNode.Length) {
						throw new System.Exception("Reference to a non-existent encoding definition");
					}
					// The referenced encoding is copied into the font. The font name is also kept
					// in fontsStr, so preference typeface entries can refer to fonts by 1-based
					// number.
					rN.addChild(referencesNode[encodingDef - 1].copyNode());
					string name = readString();
					fontsStr.push(name);
					rN.addChild(new ValueNode(name));
					fonts.push(rN);
				} else if (type == RecordNode.R_EQN_PREFS) {
					// The first byte of a preferences record is read and discarded.
					next();

					rN.addChild(new ValueNode(getDimensionArray()));
					rN.addChild(new ValueNode(getDimensionArray()));
					// Each typeface entry is a font number, where 0 means unused and has no style
					// byte; any other number is followed by a style index from 0 to 3. Entry i
					// takes the name typeface_names[i], so more than fifteen entries are rejected.
					int numTFDefs = next();
					string[][] tfData = new string[numTFDefs][];
					string[] variations = {"plain", "bold", "italic", "bold_and_italic"};
					for (int i = 0; i < numTFDefs; i++) {
						int fontNum = next();
						int var = fontNum == 0 ? 0 : next();
						if (i >= typeface_names.Length || fontNum < 0 || fontNum > fontsStr.Length || var < 0 || var >= variations.Length) {
							throw new System.Exception("This is a malformed stream!");
						}
						tfData[i] = new string[3];
						    
						tfData[i][0] = typeface_names[i];
						tfData[i][1] = fontNum == 0 ? "unused" : fontsStr[fontNum - 1];
						tfData[i][2] = fontNum == 0 ? "unused" : variations[var];
					}
					rN.addChild(new ValueNode(tfData));

				}
				equation.addChild(rN);
				type = next();
			}
			// The current size, and the current color in cloR, are attached to each template and
			// ordinary record created later, until a new size or color record replaces them.
			RecordNode record = readSize(type);
			RecordNode cloR = null;
			// Stack of open nodes with the equation at the bottom. Closing a node attaches it to
			// the node beneath it.
			com.belrabex.std.Array<MtefNode> pendingNodes = new com.belrabex.std.Array<MtefNode>();
			pendingNodes.push(equation);

			// fontStyles and colorChart are referenced by later records with a 1-based index.
			// stackVal saves the outer matrix counts when matrices nest. nrows, ncols and
			// remainingCols track rows left, cells left in the current row, and cells per row; -1
			// means no matrix is open.
			com.belrabex.std.Array<RecordNode> fontStyles = new com.belrabex.std.Array<RecordNode>();
			com.belrabex.std.Array<RecordNode> colorChart = new com.belrabex.std.Array<RecordNode>();
			com.belrabex.std.Array<int[]> stackVal = new com.belrabex.std.Array<int[]>();
			int nrows = -1, ncols = -1, remainingCols = -1;
			
			type = next();

			while (index < stream.Length) {
				if (type == RecordNode.R_END) {
					if (pendingNodes.Length > 0) {
						MtefNode pN = pendingNodes.pop();
						if (pendingNodes.Length > 0) {
							pendingNodes.peek().addChild(pN);
						}
						// Inside a matrix, each closed cell line counts down the cells of its row.
						// E.g. in a 2x2 matrix the second END makes ncols 0, so the synthetic row
						// is closed, nrows becomes 1 and a new row is opened with ncols reset to
						// 2. After the fourth END, nrows reaches 0 and the counts reset, while the
						// matrix record itself still waits for its own END.
						if (nrows > 0 && ncols > 0 && pN.getType() == MtefNode.T_RECORD) {
							RecordNode recordNode = (RecordNode)pN;
							if (recordNode.hasOption("wrsOPT_MATRIX_CELL")) {
								ncols--;
								if (ncols == 0) {
									nrows--;
									pN = pendingNodes.pop();
									if (pendingNodes.Length > 0) {
										pendingNodes.peek().addChild(pN);
									}
									if (nrows == 0) {
										nrows = -1;
										remainingCols = -1;
										ncols = -1;

										// Restores the counts of an enclosing matrix, so its
										// remaining cells are counted again.
										if (stackVal.Length > 0) {
											int[] val = stackVal.pop();
											nrows = val.Length > 0 ? val[0] : -1;
											ncols = val.Length > 1 ? val[1] : -1;
											remainingCols = val.Length > 2 ? val[2] : -1;
										}
									} else {
										RecordNode rowRecord = new RecordNode(RecordNode.R_LINE);
										rowRecord.setOption("wrsOPT_MATRIX_ROW");
										pendingNodes.push(rowRecord);
										ncols = remainingCols;
									}
								}
							}
						}
					} else {
						throw new System.Exception("END record not matching any node");
					}
				} else if (type == RecordNode.R_TMPL) {
					// A template reads a nudge flag byte (bit 8), a selector, and a variation
					// whose high bit means a second byte follows. E.g. 0x81 then 0x02 gives 1 | 2
					// << 8 = 513.
					TemplNode template = new TemplNode();
					template.setSize(record);
					template.setColor(cloR);
					pendingNodes.push(template);
					int nudge = next();
					if ((nudge & 8) != 0)
						readNudge(template);
					int sel = next();
					template.setSelector(sel);

					int variation = next();
					if ((variation & 128) != 0) {
						int variation2 = next();
						variation = variation & 127 | variation2 << 8;
					}
					template.setVariation(variation);
					int options = next();
					template.setTemplateOptions(options);

				} else if (RecordNode.isSizeRecord(type)) {
					// A size record in the body replaces the current size for records created
					// after it.
					record = readSize(type);
				} else if (type == RecordNode.R_FONT_STYLE_DEF) {
					RecordNode recAux = new RecordNode(type);
					int ind = readUnsignedInteger();
					if (ind <= 0 || ind > fonts.Length) {
						throw new System.Exception("Reference to a non-existent font definition");
					}
					recAux.addChild(fonts[ind - 1].copyNode());
					int fontSty = next();
					if (fontSty == 1) {
						recAux.addChild(new ValueNode("bold"));
					} else if (fontSty == 2) {
						recAux.addChild(new ValueNode("italic"));
					} else if (fontSty == 3) {
						recAux.addChild(new ValueNode("bold_and_italic"));
					}
					fontStyles.push(recAux);
				} else if (type == RecordNode.R_COLOR) {
					cloR = new RecordNode(type);
					// Index 0 clears the current color. Any other index refers to a 1-based color
					// definition read earlier.
					int ind = readUnsignedInteger();
					if (ind == 0) {
						cloR = null;
					} else {
						if (ind > colorChart.Length) {
							throw new System.Exception("Reference to an invalid color definition");
						}
						cloR.addChild(colorChart[ind - 1].copyNode());
					}
				} else if (type == RecordNode.R_COLOR_DEF) {
					RecordNode col = new RecordNode(type);
					// Bit 1 selects four CMYK components instead of three RGB ones, each a 16-bit
					// value. Bit 2 marks a spot color, and bit 4 adds a name string.
					int _colFlg = next();
					if ((_colFlg & 1) == 0) { // RGB
						for (int i = 0 ; i < 3 ; ++i) {
							ValueNode readData = new ValueNode(read16BitInteger());
							col.addChild(readData);
						}
					} else { // CMYK
						col.setOption("mtefCOLOR_CMYK");
						for (int i = 0 ; i < 4 ; ++i) {
							ValueNode readData = new ValueNode(read16BitInteger());
							col.addChild(readData);
						}
					}
					if ((_colFlg & 2) != 0) {
						col.setOption("mtefCOLOR_SPOT");
					}
					if ((_colFlg & 4) != 0) {
						col.setOption("mtefCOLOR_NAME");
						ValueNode readData = new ValueNode(readString());
						col.addChild(readData);
					}
					colorChart.push(col);
				} else if (type == RecordNode.R_FONT_DEF) {
					// Definitions may also appear within the body. They are appended to the same
					// lists, so later references can use the new indices.
					RecordNode font = new RecordNode(type);
					int encodingDef = next();
					if (encodingDef <= 0 || encodingDef > referencesNode.Length) {
						throw new System.Exception("Reference to a non-existent encoding definition");
					}
					font.addChild(referencesNode[encodingDef - 1].copyNode());
					string name = readString();
					fontsStr.push(name);
					font.addChild(new ValueNode(name));
					fonts.push(font);

				} else if (type == RecordNode.R_ENCODING_DEF) {
					RecordNode font = new RecordNode(type);
					string encoding = readString();
					font.addChild(new ValueNode(encoding));
					    
					referencesNode.push(font);
				} else {
					// All other record types are pushed as open nodes for END to close; LINE,
					// CHAR, PILE and MATRIX read their options first.
					int data = 0;
					RecordNode recAux = new RecordNode(type);
					recAux.setSize(record);
					recAux.setColor(cloR);
					pendingNodes.push(recAux);
					if (type == RecordNode.R_LINE) {
						// Line option bits: 8 is a nudge, 4 is a 16-bit line spacing, 1 is a null
						// line, and 2 is a ruler.
						data = next();
						if ((data & 8) != 0)
							readNudge(recAux);
						if ((data & 4) != 0) {
							recAux.setOption("mtefOPT_LINE_LSPACE");
							recAux.addChild(new ValueNode(read16BitInteger()));
						}
						if ((data & 1) != 0) {
							recAux.setOption("mtefOPT_LINE_NULL");
						}
						// A line directly inside a synthetic matrix row is marked as a cell, which
						// the END handling then counts.
						if (ncols > 0 && pendingNodes.Length > 1) {
							MtefNode mN = pendingNodes[pendingNodes.Length - 2];
							if (mN.getType() == MtefNode.T_RECORD) {
								RecordNode parentRecord = (RecordNode)mN;
								if (parentRecord.getRecordType() == RecordNode.R_LINE && parentRecord.hasOption("wrsOPT_MATRIX_ROW")) {
									recAux.setOption("wrsOPT_MATRIX_CELL");
								}
							}
						}
						if ((data & 2) != 0)
							readRuler(recAux);
						// A null line has no END record, so it is closed at once as if one
						// followed, instead of staying open.
						if ((data & 1) != 0) {
							type = RecordNode.R_END;
							continue;
						}
					} else if (type == RecordNode.R_CHAR) {
						data = next();
						if ((data & 8) != 0)
							readNudge(recAux);
						
						// Positive values name a typeface, e.g. 2 gives "fnFUNCTION". Zero or
						// negative values select a font style at index -(v+1), so -1 selects the
						// first style; 0 maps to -1 and is rejected.
						int typeFace = readSignedInteger();
						if (typeFace > 0) {
							if (typeFace < 13)
								recAux.setOption(typeface_names[typeFace - 1]);
							else if (typeFace - 10 < typeface_names.Length)
								recAux.setOption(typeface_names[typeFace - 10]);
							else
								throw new System.Exception("Reference to a non-existent typeface");
						} else {
							typeFace = -(typeFace + 1);
							if (typeFace == -1 || typeFace >= fontStyles.Length) {
								throw new System.Exception("Reference to a non-existent font style definition");
							}
							recAux.setFontStyle(fontStyles[typeFace]);
						}
						
						// Bit 32 set means no 16-bit character code is present; bits 4 and 16 add
						// an 8-bit or a 16-bit code.
						if ((data & 32) == 0) {
							int characterEncoding = read16BitInteger();
							recAux.addChild(new ValueNode(Utf8.uchr(characterEncoding)));
						} else {
							recAux.setOption("mtefOPT_CHAR_ENC_NO_MTCODE");
						}
						if ((data & 4) != 0) {
							recAux.setOption("mtefOPT_CHAR_ENC_CHAR_8");
							int characterEncoding = next();
							recAux.addChild(new ValueNode(Utf8.uchr(characterEncoding)));
						}
						if ((data & 16) != 0) {
							recAux.setOption("mtefOPT_CHAR_ENC_CHAR_16");
							int characterEncoding = read16BitInteger();
							recAux.addChild(new ValueNode(Utf8.uchr(characterEncoding)));
						}
						if ((data & 2) != 0) {
							recAux.setOption("mtefOPT_CHAR_FUNC_START");
						}
						// The embellishments wrap the character, so recAux becomes the outermost
						// wrapper.
						if ((data & 1) != 0) {
							recAux.setOption("mtefOPT_CHAR_EMBELL");
							recAux = readEmbellishmentList(recAux);
							
						}
						// A CHAR record has no END. It is popped at once, and the character or its
						// wrapper is attached to the open node beneath.
						pendingNodes.pop();
						pendingNodes.peek().addChild(recAux);
					} else if (type == RecordNode.R_PILE) {
						data = next();
						if ((data & 8) != 0)
							readNudge(recAux);
						// A pile reads horizontal and then vertical alignment, without a prefix.
						readHalign(recAux, null);
						readValign(recAux, null);
						if ((data & 2) != 0)
							readRuler(recAux);
					} else if (type == RecordNode.R_MATRIX) { // Matrix
						data = next();
						if ((data & 8) != 0)
							readNudge(recAux);
						// A matrix reads its own vertical alignment, then column alignments
						// prefixed "columns_".
						readValign(recAux, null);
						readHalign(recAux, "columns_");
						readValign(recAux, "columns_");
						// Automatically create the stacked row and cells
						if (remainingCols > -1) {
							int[] valStack = new int[] { nrows, ncols, remainingCols };
							stackVal.push(valStack);
						}
						// Partition lines follow: nrows+1 row lines, then ncols+1 column lines,
						// two bits each (1 solid, 2 dashed, 3 dotted, 0 none), four per byte
						// starting from the low bits. The row loop always reads a byte after each
						// group, and that byte is the first column byte; the column loop reads
						// more only while entries remain. E.g. a 2x2 matrix uses one row byte and
						// one column byte.
						nrows = next();
						ncols = next();
						remainingCols = ncols;
						int counter = 0;
						int par = next();

						while (counter < nrows + 1) {
							for (int i = 0 ; i < 4 && counter < nrows + 1 ; i++, counter++, par>>=2) {
								int lineStyle = par & 3;
								string partString = null;
								switch (lineStyle) {
									case 1:
										partString = "solid";
									    break;
									case 2:
										partString = "dashed";
									    break;
									case 3:
										partString = "dotted";
									    break;
								}
								if (partString != null) {
									recAux.setOption("partition_row_" + counter + partString);
								}
							}
							par = next();
						}

						counter = 0;
						while (counter < ncols + 1) {
							for (int i = 0 ; i < 4 && counter < ncols + 1 ; i++, counter++, par>>=2) {
								int lineStyle = par & 3;
								string partString = null;
								switch (lineStyle) {
									case 1:
										partString = "solid";
									    break;
									case 2:
										partString = "dashed";
									    break;
									case 3:
										partString = "dotted";
									    break;
								}
								if (partString != null) {
									recAux.setOption("partition_columns_" + counter + partString);
								}
							}
							if (counter < ncols + 1) {
								par = next();
							}
						}

						// A synthetic row line is opened, so the following cell lines are grouped
						// under it.
						RecordNode rowRec = new RecordNode(RecordNode.R_LINE);
						rowRec.setOption("wrsOPT_MATRIX_ROW");
						pendingNodes.push(rowRec);
					}
				}
				// And get the next byte
				type = next();
			}
		}
		
		/// <summary>
		/// A ruler has a tab count byte, then a type byte and a 16-bit offset for each tab stop.
		/// </summary>
		private void readRuler(RecordNode record) {
			record.setOption("mtefOPT_LP_RULER");
			RecordNode ruler = new RecordNode(RecordNode.R_RULER);
			int tabs = next();
			int[][] data = new int[tabs][];
			for (int i = 0 ; i < tabs ; ++i) {
				data[i] = new int[2];
				data[i][0] = next();
				data[i][1] = read16BitInteger();
			}
			ruler.addChild(new ValueNode(data));
			record.setRuler(ruler);
		}
		
		
		/// <summary>
		/// Returns the byte at the cursor and advances the cursor.
		/// </summary>
		private int next() {
			return (stream[index++]);
		}
		
		/// <summary>
		/// Adds bytes as characters up to a zero byte; the terminator is consumed and is not added.
		/// </summary>
		private string readString() {
			com.belrabex.std.StringBuf stringMtef = new com.belrabex.std.StringBuf();
			int token = next();
			while (token > 0) {
				stringMtef.addChar(token);
				token = next();
			}
			return stringMtef.ToString();
		}
		
		/// <summary>
		/// Dimensions are packed in nibbles, high nibble first. Each value starts with a unit
		/// nibble (0 in, 1 cm, 2 pt, 3 p, 4 %), then digits, with 10 for "." and 11 for "-", and
		/// ends with 15. E.g. one value in bytes 0x21 0x2F reads nibbles 2, 1, 2, 15 and gives
		/// "12pt".
		/// </summary>
		private string[] getDimensionArray() {
			int length = next();
			string[] array = new string[length];
			int arrayInd = 0;
			int nibbleCount = 0;
			int nCache = next();
			string endmpng = null;
			com.belrabex.std.StringBuf dimenMtef = new com.belrabex.std.StringBuf();
			while (arrayInd < length) {
				int nibble;
				if(nibbleCount % 2 == 0) {
					nibble = (nCache >> 4 & 15);
				} else {
					nibble = (nCache & 15);
					// After a low nibble the next byte is fetched, unless it is the terminator of
					// the last value, so reading stops exactly at the end of the array.
					if(nibble != 15 || arrayInd < length - 1) {
						nCache = next();
					}
				}
				if(endmpng == null) {
					if (nibble == 0) {
						endmpng = "in";
					} else if (nibble == 1) {
						endmpng = "cm";
					} else if (nibble == 2) {
						endmpng = "pt";
					} else if (nibble == 3) {
						endmpng = "p";
					} else if (nibble == 4) {
						endmpng = "%";
					} else {
						throw new System.Exception("This is a malformed stream!");
					}
					
				} else {
					if(nibble == 15) {
						array[arrayInd++] = dimenMtef.ToString() + endmpng;
						dimenMtef = new com.belrabex.std.StringBuf();
						endmpng = null;
					} else if (nibble == 10) {
						dimenMtef.@add(".");
					} else if (nibble == 11) {
						dimenMtef.@add("-");
					} else {
						dimenMtef.@add(nibble);
					}					
				}
				nibbleCount++;
			}
			
			return array;
		}
		
		/// <summary>
		/// Little-endian: bytes 0x34 then 0x12 give 0x1234.
		/// </summary>
		private int read16BitInteger() {
			int high = next();
			int low = next();
			return (low << 8) + high;
		}
		
		/// <summary>
		/// A byte below 255 is offset by 128, e.g. 130 gives 2. The value 255 is an escape,
		/// followed by a 16-bit value offset by 32768.
		/// </summary>
		private int readSignedInteger() {
			if(stream[index] < 255) {
				return next() - 128;
			} else {
				index++;
				return read16BitInteger() - 32768;
			}
		}
		
		/// <summary>
		/// The same 255 escape as readSignedInteger, without any offset.
		/// </summary>
		private int readUnsignedInteger() {
			if(stream[index] < 255) {
				return next();
			} else {
				index++;
				return read16BitInteger();
			}
		}
		
		private RecordNode readSize(int type) {
			if(RecordNode.isSizeRecord(type)) {
				RecordNode size = new RecordNode(type);
				// Only R_SIZE carries a payload here; other size record types return an empty
				// node.
				if(type == RecordNode.R_SIZE){
					int sizeType = next();
					// Below 100 the byte is a logical size index followed by a multiplier byte
					// offset by 128, e.g. 1 then 130 gives "szSUB" and 2. The value 100 adds a
					// 16-bit value, and 101 stores a negated 16-bit value.
					if (sizeType < 100) {
						if (sizeType < 0 || sizeType >= logical_sizes.Length) {
							throw new System.Exception("Not a valid SIZE record!");
						}
						size.addChild(new ValueNode(logical_sizes[sizeType]));
						int sizeMultiplier = next() - 128;
						size.addChild(new ValueNode(sizeMultiplier));
					} else if (sizeType == 100) {
						int logicalSize = next();
						if (logicalSize < 0 || logicalSize >= logical_sizes.Length) {
							throw new System.Exception("Not a valid SIZE record!");
						}
						size.addChild(new ValueNode(logical_sizes[logicalSize]));
						size.addChild(new ValueNode(read16BitInteger()));
					} else if (sizeType == 101) {
						size.addChild(new ValueNode(-read16BitInteger()));
					} else {
						throw new System.Exception("Not a valid SIZE record!");
					}
				}
				
				return size;
			} else {
				throw new System.Exception("SIZE record expected");
			}
		}
		
		/// <summary>
		/// Two bytes below 255 give a short nudge offset by 128, e.g. 130 and 120 give (2, -8).
		/// Otherwise two 16-bit values offset by 32768 follow those bytes.
		/// </summary>
		private void readNudge(RecordNode record) {
			int dh = next();
			int dv = next();

			if (dh < 255 && dv < 255) {
				dh -= 128;
				dv -= 128;
			} else {
				dh = read16BitInteger() - 32768;
				dv = read16BitInteger() - 32768;
			}
			record.setOption("mtefOPT_NUDGE");
			record.setNudge(dh, dv);
		}
		
		/// <summary>
		/// Each EMBELL record wraps the node built so far, so the last one read becomes the
		/// returned outermost node. A zero byte ends the list.
		/// </summary>
		private RecordNode readEmbellishmentList(RecordNode record) {
			int type = next();
			while (type > 0) {
				if (type == RecordNode.R_EMBELL) {
					int num = next();
					int nudgeAt = index;
					// The nudge bytes come before the embellishment value. The cursor skips 2
					// short-form bytes or 6 long-form bytes to reach the value, and later returns
					// to read the nudge.
					if ((num & 8) != 0) index += (stream[index] < 255 && stream[index + 1] < 255) ? 2 : 6;
					int len = next() - 2;
					if (len < 0) {
						throw new System.Exception("Invalid value for an embellishment");
					}
					EmbellNode embel = new EmbellNode(len);
					embel.addChild(record);
					record = embel;
					if ((num & 8) != 0) {
						int embellEnd = index;
						// The nudge is read at the saved position, and the cursor then resumes
						// after the value byte.
						index = nudgeAt;
						readNudge(embel);
						index = embellEnd;
					}
				} else {
					throw new System.Exception("EMBELL record expected");
				}
				type = next();
			}
			return record;
		}
		
		private void readHalign(RecordNode record, string pref) {
			int halign = next();
			string prefix = "";
			if(pref != null) {
				prefix = pref;
				// With a prefix the value is shifted by one, so column values 0 to 4 map to the
				// same names as pile values 1 to 5. Values outside the range set no option.
				halign++;
			}
			if(halign == 1) {
				record.setOption(prefix + "horizontal-left-justified");
			} else if(halign == 2) {
				record.setOption(prefix + "horizontal-centered");
			} else if(halign == 3) {
				record.setOption(prefix + "horizontal-right-justified");
			} else if(halign == 4) {
				record.setOption(prefix + "horizontal-relational-alignment");
			} else if(halign == 5) {
				record.setOption(prefix + "horizontal-decimal-alignment");
			}
		}
		
		private void readValign(RecordNode record, string pref) {
			// Values 0 to 4 set an option; any other value sets nothing.
			int valign = next();

			string prefix = (pref == null ? "" : pref);

			if(valign == 0) {
				record.setOption(prefix + "vertical_align-topline");
			} else if(valign == 1) {
				record.setOption(prefix + "vertical_align-centerline");
			} else if(valign == 2) {
				record.setOption(prefix + "vertical_align-bottomline");
			} else if(valign == 3) {
				record.setOption(prefix + "vertical_align-centered");
			} else if(valign == 4) {
				record.setOption(prefix + "vertical_align-math-axis");
			}
			
		}
		
		public MtefEquation parse(string mtef) {
			// The steps must run in this order, because each one fills the fields the next one
			// uses.
			read(mtef);
			parseMtef();
			postProcess(equation);
			return equation;
		}
		
		private void postProcess(MtefEquation equation) {
			cleanTempl(equation);
		}
		
		private void cleanTempl(MtefEquation equation) {
			cleanTemplImpl(equation);
		}
		
		private void cleanTemplImpl(MtefNode node) {
			// Children are cleaned first, so nested templates are handled before their parents.
			com.belrabex.std.Iterator<RecordNode> it = node.records();
			while(it.hasNext()) {
				cleanTemplImpl(it.next());
			}
			if(node is RecordNode) {
				RecordNode record = (RecordNode)node;
				if(record.getRecordType() == RecordNode.R_TMPL) {
					TemplNode template = (TemplNode)record;
					string[] templatesToClean = new string[] { "VEC", "ANGLE", "PAREN", "BRACE", "BRACK", "BAR", "DBAR", "FLOOR", "CEILING", "OBRACK", "INTEG", "SUM", "PROD", "COPROD", "UNION", "INTER", "DIRAC", "JSTATUS" };
					if(Arrays.indexOfElementArray<string>(templatesToClean, template.getSelector()) > -1) {
						// Records are collected first and removed after the iteration, so the
						// child list does not change while it is being walked.
						com.belrabex.std.Array<MtefNode> recordsToRemove = new com.belrabex.std.Array<MtefNode>();
						com.belrabex.std.Iterator<RecordNode> itr = template.records();
						while(itr.hasNext()){
							RecordNode r = itr.next();
							if(r.getRecordType() != RecordNode.R_LINE && r.getRecordType() != RecordNode.R_PILE) {
								recordsToRemove.push(r);
							}
						}
						for(int i = 0 ; i < recordsToRemove.Length ; i++) {
							template.removeChild(recordsToRemove[i]);
						}
						
					}
				}
			}
		}

		/// <summary>
		/// Each character maps to a six-bit value: a-z give 0-25, A-Z give 26-51, 0-9 give 52-61,
		/// and the two extra characters give 62 and 63. Characters before the first accepted one in
		/// each line are skipped.
		/// </summary>
		private com.belrabex.std.Array<int> readStream(com.belrabex.std.Array<string> lines, int[] extra) {
		    com.belrabex.std.Array<int> stream = new com.belrabex.std.Array<int>();

		    int shifting = 0;

		    for(int i = 0; i < lines.Length ; i++) {
		        if(lines[i].Length <= 0) {
		            continue;
		        }
		        int j = 0;
		        int c = Utf8.charCodeAt(lines[i], j);
		        while(j < lines[i].Length && !WCharacterBase.isLetter(c) && !WCharacterBase.isDigit(c) && !(Arrays.indexOfElementInt(extra, c) > -1)) {
		            j++;
		            c = Utf8.charCodeAt(lines[i], j);
		        }
		        if(j >= lines[i].Length) { //isEmpty
		            continue;
		        }
		            
		        string line = lines[i].Substring(j).Trim();
		        equationData += line;
		        com.belrabex.std.Iterator<int> it = Utf8.getIterator(line);
		        while (it.hasNext()) {
		            int ch = it.next();
		            int val = ch;
		            if (CHAR_a <= ch && ch <= CHAR_z) {
		                val = ch - CHAR_a;
		            } else if (CHAR_A <= ch && ch <= CHAR_Z) {
		                    val = ch - CHAR_A + CHAR_z - CHAR_a + 1;
		            } else if (CHAR_ZERO <= ch && ch <= CHAR_NINE) {
		                val = ch - CHAR_ZERO + CHAR_Z - CHAR_A + CHAR_z - CHAR_a + 2;
		            } else if (Arrays.containsInt(extra, ch)) {
		                val = Arrays.indexOfElementInt(extra, ch) + CHAR_NINE - CHAR_ZERO + CHAR_Z - CHAR_A + CHAR_z - CHAR_a + 3;
		            } else if (ch != SAXParser.CHAR_SPACE) {
		                throw new System.Exception("The character " + Utf8.uchr(ch) + " is not an acceptable encoded MTEF character!");
		            }
		            
		            // Values are packed least significant bits first, four characters into three
		            // bytes. E.g. with v0 to v3 the first byte is v0 + (v1 << 6) & 255, the second
		            // starts from v1 >> 2 and gains v2 << 4, and the third starts from v2 >> 4 and
		            // gains v3 << 2.
		            if (shifting > 0) {
		                int last = stream.peek();
		                last = last + (val << shifting) & 255;
		                stream[stream.Length - 1] = last;
		                val >>= 8 - shifting;
		            }

		            shifting = (shifting + 6) % 8;
		            // A partial value is pushed only when more characters follow, so the bits left
		            // after the final character are dropped.
		            if (shifting > 0 && (it.hasNext() || i < lines.Length - 1)) {
		                stream.push(val);
		            }
		        }
		    }
		    return stream;
		}
		
		public static string printMtefTree(MtefEquation equation) {
			com.belrabex.std.StringBuf sb = new com.belrabex.std.StringBuf ();
			printMtefTreeImpl(sb, equation, 0);
			return sb.ToString();
		}

		/// <summary>
		/// Value nodes print inline after a space. Equation and header nodes print their children
		/// indented and then END. Records print their name, options, size, color, children and font
		/// style, and add END only when a child record or a font style was printed.
		/// </summary>
		private static void printMtefTreeImpl(com.belrabex.std.StringBuf sb, MtefNode node, int depth) {
			if(node.getType () == MtefNode.T_VALUE) {
				sb.addChar(SAXParser.CHAR_SPACE);
				ValueNode vn = (ValueNode)node;
				sb.@add(vn);
				return;
			}
			if(depth > 0) {
				sb.addChar(SAXParser.CHAR_LINE_FEED);
				for(int i = 0 ; i < depth ; i++) {
					sb.addChar(SAXParser.CHAR_TAB);
				}
			}
			if(node.getType() == MtefNode.T_EQUATION || node.getType() == MtefNode.T_HEADER) {
				string typeString = node.getType() == MtefNode.T_HEADER ? "HEADER" : "EQUATION";
				sb.@add(typeString);
				
				com.belrabex.std.Iterator<MtefNode> children = node.getChildren();
				while(children.hasNext()) {
					printMtefTreeImpl(sb, children.next(), depth + 1);
				}
				sb.addChar(SAXParser.CHAR_LINE_FEED);
				for(int i = 0 ; i < depth ; i++) {
					sb.addChar(SAXParser.CHAR_TAB);
				}
				sb.@add("END");
			} else if (node.getType () == MtefNode.T_RECORD) {
				RecordNode record = (RecordNode)node;

				if(record.getRecordType() == RecordNode.R_TMPL) {
					TemplNode te = (TemplNode)record;
					sb.@add("tm" + te.getSelector());
					com.belrabex.std.Array<string> vars = te.getVariations();
					for(int i = 0 ; i < vars.Length ; i++) {
						sb.addChar(SAXParser.CHAR_SPACE);
						sb.@add("tv" + vars[i]);
					}
				
				} else if (record.getRecordType() == RecordNode.R_EMBELL) {
					EmbellNode te = (EmbellNode)record;
					sb.@add("emb" + te.getValue());
				} else {
					sb.@add(record.getRecordType() < RecordNode.recordNames.Length ? RecordNode.recordNames[record.getRecordType()] : "" + record.getRecordType());
				}
				com.belrabex.std.Iterator<string> opts = record.getOptions();
				while(opts.hasNext()) {
					sb.addChar(SAXParser.CHAR_SPACE);
					sb.@add(opts.next());
				}
				
				RecordNode size = record.getSize();
				if(size != null) {
					sb.addChar(SAXParser.CHAR_SPACE);
					sb.@add("sz" + size);
				}

				RecordNode color = record.getColor();
				if(color != null) {
					sb.addChar(SAXParser.CHAR_SPACE);
					sb.@add(color);
				}
			
				com.belrabex.std.Iterator<MtefNode> children = record.getChildren();
				bool recordsFound = false;
				while(children.hasNext()) {
					MtefNode aux = children.next();
					if (aux is RecordNode) {
						recordsFound = true;
					}
					printMtefTreeImpl(sb, aux, depth + 1);
				}

				RecordNode fontStyle = record.getFontStyle();
				if(fontStyle != null) {
					printMtefTreeImpl(sb, fontStyle, depth + 1);
					recordsFound = true;
				}
				if(recordsFound) {
					sb.addChar(SAXParser.CHAR_LINE_FEED);
					for(int i = 0 ; i < depth ; i++) {
						sb.addChar(SAXParser.CHAR_TAB);
					}
					sb.@add("END");
				}
			}
		}
		
		public string getEqnData() {
			com.belrabex.std.StringBuf result = new com.belrabex.std.StringBuf();
			// Needs a prior parse, since it reuses the joined lines and the checksum. The two
			// fields after "MTEF" are always written as 5, and the checksum as four hex digits.
			string head =  "MathType" + delimiter + "MTEF" + delimiter + "5" + delimiter + "5" + delimiter + extraChars;
			result.@add(head);
			result.@add(equationData);
			result.@add(delimiter);
			result.@add(com.belrabex.std.StringTools.hex(checkSum, 4));
			result.@add(delimiter);
			return result.ToString();
		}
	    public static void main(string[] args) {
	    	// The first character "@" becomes the delimiter, and "+=" become the extra alphabet
	    	// characters.
	    	MtefParser parser = new MtefParser("@+="); //the delimiter is the first char
	    	string equation2Parse ="<math display='block'>\n <semantics>\n  <mrow>\n   <mn>123</mn>" +
	    			"</mrow>\n  <annotation encoding='MathType-MTEF'>MathType@MTEF@5@5@+=\n  feaagKart1ev2aaatCvAUfeBSjuyZL2yd9gzLbvyNv2CaerbuLwBLn" +
	    			"\n  hiov2DGi1BTfMBaeXatLxBI9gBaerbd9wDYLwzYbItLDharqqtubsr\n  4rNCHbGeaGqiVu0le9sqqrpepC0xbbL8F4rqqrFfpeea0xe9Lq=Jc9" +
	    				"\n  vqaqpepm0xbba9pwe9Q8fs0=yqaqpepae9pg0FirpepeKkFr0xfr=x\n  fr=xb9adbaqaaeGaciGaaiaabeqaamaabaabaaGcbaGaaGymaiaaik" +
	    				"\n  dacaaIZaaaaa@37CA@\n  </annotation>\n </semantics>\n</math>";
	    	try {
	    		MtefEquation equation = parser.parse(equation2Parse);
				System.Console.WriteLine(printMtefTree(equation));
			} catch (System.Exception e) {
				throw new com.belrabex.std.Error(e);
			}
	    }
 	}
}
