namespace com{
	namespace belrabex{
		namespace editor{
			namespace formula{
				namespace box{
					namespace layout{
						/*
							Represens one line in a text box.

							When you render a line of text in a picture, you need to keep track of several parameters about this line
							and the relation to the mathematical formula. We store the coordinates of the line (as a vertical offset from top)
							and the range of caret positions in this line: for example when the caret is at the end of a line, to allow
							to place it on the same line or in the line below, we assign it to both lines, current and next.
						*/
						public class TextBoxLine{
							
							/*
								The text to draw as a line.
							*/
							public  string text;
							public  int verticalOffset;
							public  int caretStart;
							public  int caretEnd;
							public  int width;
							public  int height;
							public  int baseline;
							
							public TextBoxLine():base(){
							}
							
							/*
								Make a simple line with only one formula.

								@param numCaretPositions The number of caret positions that this line contains.
							*/
							public static TextBoxLine makeSimpleLine(string text,int numCaretPositions){
								TextBoxLine l=new TextBoxLine();
								l.text=text;
								l.verticalOffset=0;
								l.caretStart=0;
								// caretEnd is inclusive, so a line with N caret positions covers 0
								// to N-1; for example 5 positions give caretStart 0 and caretEnd
								// 4. Zero positions give caretEnd -1, an empty range.
								l.caretEnd= numCaretPositions - 1;
								return l;
							}
							
							/// <summary>
							/// Both ends are inclusive, so a caret at the shared boundary of two
							/// lines is in range for both of them.
							/// </summary>
							public bool caretInRange(int caret){
								return caret >= caretStart && ! (caret > caretEnd);
							}
						}
					}
				}
			}
		}
	}
}
