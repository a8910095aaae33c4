/*
 * Splits text into tokens, treating a caller-supplied list of words that contain non-letter
 * characters as single tokens. newAccessibleText filters and sorts that list into the words field,
 * and only then calls parse, so getReservedWord can work through the sorted list. The overridden
 * get methods read the inherited cursor state (current character c and position i) and advance it
 * with nextChar. Each of them emits a token with push at the position where the token started.
 * getIdent tries the word list before it reads an ordinary identifier.
 */
using System;


namespace com.belrabex.interop
{
    public class AccessibleTextTokens : com.belrabex.tokens.PlainTokens
    {
        
        /// <summary>
        /// Sorted list of words longer than one character that contain at least one non-letter;
        /// getReservedWord relies on the sort to keep words sharing a prefix in one contiguous
        /// range.
        /// </summary>
        private com.belrabex.std.Array<string> words;
        
        public AccessibleTextTokens()
        {
        }
        
        /// <summary>
        /// Fills the word list before calling parse, because getReservedWord reads it during
        /// parsing. A null words argument leaves the list empty, so no reserved word can match.
        /// </summary>
        public static AccessibleTextTokens newAccessibleText(string str, com.belrabex.std.Array<string> words)
        {
            AccessibleTextTokens a = new AccessibleTextTokens();
            a.words = new com.belrabex.std.Array<string>();
            {
                int _g1 = 0;
                
                if (((words) != (null)))
                {
                    {
                        while (true)
                        {
                            if ((_g1 < words.Length))
                            {
                                string w = words[_g1];
                                int n = w.Length;
                                
                                // Single-character words are skipped, and words made only of
                                // letters are never added, since insertion happens only on finding
                                // a non-letter; for example "a-b" is kept while "abc" and "x" are
                                // dropped.
                                if ((n > 1))
                                {
                                    int i = 0;
                                    
                                    {
                                        while ((i < w.Length))
                                        {
                                            int c = com.belrabex.system.Utf8.charCodeAt(w.Substring(i), 0);
                                            
                                            if (com.belrabex.util.xml.WCharacterBase.isLetter(c))
                                            {
                                                // Steps by the length of the encoded character, so a
                                                // character spanning several units is passed over as
                                                // one.
                                                i += com.belrabex.system.Utf8.uchr(c).Length;
                                            }
                                            else
                                            {
                                                com.belrabex.util.type.Arrays.insertSorted(a.words, w);
                                                // Jumping i to the end stops the scan, so a word
                                                // with several non-letters is inserted only once.
                                                i = w.Length;
                                            }
                                        }
                                        
                                    }
                                }
                            }
                            else
                            {
                                break;
                            }
                            
                            _g1++;
                        }
                        
                    }
                }
                
            }
            a.parse(str);
            return a;
        }
        
        /// <summary>
        /// Replaces each "(", ")" and "," string token with a TreeToken built from it, in place in
        /// the tokens array, and leaves every other token unchanged.
        /// </summary>
        private void treeTokens()
        {
            int i = 0;
            
            {
                
                while ((i < this.tokens.Length))
                {
                    string s = ((string)(this.tokens[i]));
                    
                    if ((((s.Equals("(")) || (s.Equals(")"))) || (s.Equals(","))))
                    {
                        this.tokens[i] = com.belrabex.chartparsing.TreeToken.newTreeToken1(s);
                    }
                    
                    i++;
                }
                
            }
        }
        
        /// <summary>
        /// Reads a run of digits starting at the current character and pushes it as one token at
        /// its start position. It returns false without consuming anything when the current
        /// character is not a digit.
        /// </summary>
        public override bool getNumber()
        {
            com.belrabex.std.StringBuf sb = new com.belrabex.std.StringBuf();
            int p = i;
            
            {
                
                while ((this.isValid(c) && com.belrabex.util.xml.WCharacterBase.isDigit(c)))
                {
                    {
                        sb.addChar(c);
                        this.nextChar();
                    }
                }
                
            }
            
            {
                string s = sb.ToString();
                
                if ((s.Length > 0))
                {
                    {
                        this.push(p, s);
                        return true;
                    }
                }
            }
            
            return false;
        }
        
        /// <summary>
        /// Consumes a run of characters that isBlank accepts. The run is pushed only when
        /// storeBlanks is set, but true is returned either way so the caller treats the blanks as
        /// consumed.
        /// </summary>
        public override bool getBlankOrComment()
        {
            int p = i;
            com.belrabex.std.StringBuf sb = new com.belrabex.std.StringBuf();
            
            {
                
                while ((this.isValid(c) && this.isBlank(c)))
                {
                    {
                        sb.addChar(c);
                        this.nextChar();
                    }
                }
                
            }
            
            {
                string s = sb.ToString();
                
                if ((s.Length > 0))
                {
                    {
                        if (this.storeBlanks)
                        {
                            this.push(p, s);
                        }
                        
                        return true;
                    }
                }
            }
            
            return false;
        }
        
        /// <summary>
        /// Finds the longest listed word that matches the input at the current position, narrowing
        /// a candidate range [low, high) over the sorted words one character column at a time.
        /// </summary>
        public bool getReservedWord()
        {
            int p = i;
            // This first mark records the start, so reset comes back here when no whole word
            // matched.
            this.mark();
            string rw = null;
            int low = 0;
            int high = words.Length;
            int col = 0;
            
            {
                
                while (this.isValid(c) && (low < high))
                {
                    bool found = false;
                    
                    {
                        int _g2 = low;
                        
                        
                        while ((_g2 < high))
                        {
                            int w = _g2++;
                            string str = words[w];
                            int n = com.belrabex.system.Utf8.getLength(str);
                            // A word shorter than the current column yields -1, which is below any
                            // character, so the word falls out of the range.
                            int x = (((col) < (n))) ? com.belrabex.system.Utf8.charCodeAt(str, col) : -1;
                            
                            // The first candidate whose character in this column is not below c
                            // becomes the new low bound.
                            if ((!(found) && !((x) < (c))))
                            {
                                low = w;
                                found = true;
                                
                                // A word ending exactly at this column is a complete match.
                                // Marking here, before nextChar, keeps the position of its last
                                // character, and a longer match later overwrites both rw and the
                                // mark.
                                if ((((x) == (c)) && ((col) == ((n) - 1))))
                                {
                                    rw = words[w];
                                    this.mark();
                                }
                            }
                            
                            // The first candidate whose character is above c caps the range; once
                            // high becomes w, the inner loop stops.
                            if (((found) && ((x) > (c))))
                            {
                                high = w;
                            }
                        }
                    }
                    
                    // No candidate at or above c means no word continues with this character, and
                    // low = high ends the outer loop.
                    if ((!(found)))
                    {
                        low = high;
                    }
                    
                    this.nextChar();
                    col++;
                }
                
            }
            
            // Example: with words "a-b" and "a-bc", input "a-bd" completes "a-b" at column 2 and
            // marks there. At column 3 no word has 'd', so reset returns to 'b', nextChar steps
            // past it and "a-b" is pushed.
            this.reset();
            
            if ((rw != null))
            {
                this.push(p, rw);
                this.nextChar();
                return true;
            }
            else
            {
                // With no match, the position goes back to where the attempt started.
                i = p;
                return false;
            }
        }
        
        /// <summary>
        /// Trying reserved words first means a listed word such as "a-b" becomes one token instead
        /// of being split at its non-letter.
        /// </summary>
        public override bool getIdent()
        {
            if (this.getReservedWord())
            {
                return true;
            }
            else
            {
                com.belrabex.std.StringBuf sb = new com.belrabex.std.StringBuf();
                int p = i;
                
                if ((this.isValid(c) && com.belrabex.system.TypeTools.isIdentifierStart(c)))
                {
                    {
                        sb.addChar(c);
                        this.nextChar();
                        
                        {
                            
                            // Later characters are tested with the same isIdentifierStart
                            // predicate as the first one.
                            while ((this.isValid(c) && com.belrabex.system.TypeTools.isIdentifierStart(c)))
                            {
                                {
                                    sb.addChar(c);
                                    this.nextChar();
                                }
                            }
                            
                        }
                    }
                }
                
                {
                    string s = sb.ToString();
                    
                    if ((s.Length > 0))
                    {
                        {
                            this.push(p, s);
                            return true;
                        }
                    }
                }
                
                return false;
            }
        }
        
        /// <summary>
        /// Emits exactly one character as a symbol token when it is neither an identifier part nor
        /// blank, so a multi-character operator comes out as several tokens.
        /// </summary>
        public override bool getSymbol()
        {
            com.belrabex.std.StringBuf sb = new com.belrabex.std.StringBuf();
            int p = i;
            
            if (((this.isValid(c) && !com.belrabex.system.TypeTools.isIdentifierPart(c))) && !this.isBlank(c))
            {
                {
                    sb.addChar(c);
                    this.nextChar();
                }
            }
            
            {
                string s = sb.ToString();
                
                if ((s.Length > 0))
                {
                    {
                        this.push(p, s);
                        return true;
                    }
                }
            }
            
            return false;
        }
        
        public override bool isBlank(int c)
        {
            // Blanks are the SAXParser space, carriage-return and tab codes plus character code
            // 65279; a line feed is not in this set.
            return ((((c == com.belrabex.util.xml.SAXParser.CHAR_SPACE) || (c == com.belrabex.util.xml.SAXParser.CHAR_CARRIAGE_RETURN)) || (c == com.belrabex.util.xml.SAXParser.CHAR_TAB)) || (c == 65279));
        }
    }
}
