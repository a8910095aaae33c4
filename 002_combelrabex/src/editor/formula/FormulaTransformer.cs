/*
 * Sends the formula to a conversion service and maps a syntax error in the reply back to a caret
 * range. getTransformation tags every element with a running number, converts to standard MathML,
 * records and strips the numbers, then sends the text. The reply's line and column become a
 * character offset, an element index, the original number, a box, and finally caret positions.
 */
using System;
using com.belrabex.editor.formula.box;
using com.belrabex.std;
using com.belrabex.util.xml;

namespace com.belrabex.editor.formula
{
	public class FormulaTransformer : ServiceProviderListener
	{
		/// <summary>
		/// Holds each element's pre-order number; it is removed before sending, so the service's
		/// offsets refer to the exact text kept in mathml.
		/// </summary>
		private static readonly String ATTNAME = "nodenumber";

		private EditorModel editorModel;
		private FormulaModel formulaModel;
		private String mathml;
		private ArrayInt numbers;
		/// <summary>
		/// Kept after the request because getNthBox reuses it when the reply arrives.
		/// </summary>
		private Serializer s;
	  
		public FormulaTransformer(EditorModel editorModel, FormulaModel formulaModel)
		{
			this.editorModel = editorModel;
			this.formulaModel = formulaModel;
		}

		public void getTransformation(String url, String grammar)
		{
			formulaModel.removeErrorSelection();
			s = new Serializer(formulaModel);
			s.setDefaultStylesProvider(formulaModel);
			s.setMode(Serializer.WRITE_MODE);
			Xml x = s.toXml(formulaModel.getBox());
			numberXml(x);

			StandardMathML tr = new StandardMathML();
			tr.setDecimalSeparatorJoinMode(formulaModel.getDigitSeparatorJoinMode());
			tr.formulaToStandard(x,formulaModel.getDisplay() == FormulaModel.DISPLAY_BLOCK);

			// Runs after the conversion, so elements it added are recorded as -1.
			numbers = saveNumeration(x);
			mathml = WXmlUtils.serializeXML(x);

			Hash<string> q = new Hash<string>();
			q.set("input",mathml);
			if(grammar != null) {
				q.set("grammar",grammar);
			}
			
			// With no URL the mathml2content service is called; either way this object receives
			// the reply.
			if(url == null)
				ServiceProvider.callService("mathml2content", q, this);
			else
				ServiceProvider.callURL(url, q, this);
		}

		int getLeftPosition(AbstractBox b)
		{
			int p = BoxUtils.getPositionToTop(b) - 1;
			if (p == -1) return 0;
			else return p;
		}

		int getRightPosition(AbstractBox b)
		{
			AbstractBox ap = b.parent;
			int p;
			if (ap == null)
			{
				p = BoxUtils.getAllPositions(b) - 1;
			}
			else
			{
				// A last child ends where its parent's positions end; any other child ends where
				// its next sibling starts.
				if (b.childPos + 1 == ap.getCount())
				{
					p = BoxUtils.getPositionToTop(ap) + BoxUtils.getAllPositions(ap) - 1;
				}
				else
				{
					p = BoxUtils.getPositionToTop(ap.getChild(b.childPos + 1));
				}
			}
			return p;
		}

		AbstractBox getNthBox(Serializer s, AbstractBox top, int n)
		{
			s.setMode(Serializer.GET_NTH_BOX);
			s.setFindBoxNumber(n);
			top.onSerialize(s);
			return s.getNthBox();
		}

		/// <summary>
		/// Turns the service's line and column range into character offsets in the sent MathML, or
		/// returns null when the reply has no syntax error.
		/// </summary>
		int[] getErrorInterval(string t)
		{
			EReg ereg = new EReg("Syntax error from line ([0-9]+) column ([0-9]+) to line ([0-9]+) column ([0-9]+).","");
			if (ereg.match(t))
			{
				int l;
				int c;
				l = Std.parseInt(ereg.matched(1));
				c = Std.parseInt(ereg.matched(2));
				int p0 = getChar(mathml, l, c);
				l = Std.parseInt(ereg.matched(3));
				c = Std.parseInt(ereg.matched(4));
				int pf = getChar(mathml, l, c);
				int[] np = new int[2];
				np[0] = p0;
				np[1] = pf;
				return np;
			}
			else
			{
				return null;
			}
		}

		int getChar(string t, int l, int c)
		{
			int n = -1;
			for (int i = 0; i < l - 1; i++)
			{
				n = t.IndexOf("\n", n + 1);
			}
			n = n + c;
			return n;
		}
	  
		void numberXml(Xml x)
		{
			numberXmlImpl(x, 0);
		}
	  
		/// <summary>
		/// Numbers elements in pre-order and returns the next free number; a math element holding
		/// mi and mo gets 0, 1, 2.
		/// </summary>
		int numberXmlImpl(Xml x, int n)
		{
			if (x.nodeType == Xml.Element)
			{
				x.set(ATTNAME, ""+(n++));
				Iterator<Xml> it = x.iterator();
				while (it.hasNext())
				{
					n = numberXmlImpl(it.next(), n);
				}
			}
			else if (x.nodeType == Xml.Document)
			{
				return numberXmlImpl(x.firstChild(), n);
			}
			return n;
		}
	  
		ArrayInt saveNumeration(Xml x)
		{
			ArrayInt nums = new ArrayInt();
			saveNumerationImpl(x, nums);
			return nums;
		}
	  
		void saveNumerationImpl(Xml x, ArrayInt nums)
		{
			if (x.nodeType == Xml.Element)
			{
				String n = x.get(ATTNAME);
				if (n != null)
				{
					nums.push(Std.parseInt(n));
					x.remove(ATTNAME);
				}
				else
				{
					nums.push(-1);
				}
				Iterator<Xml> it = x.iterator();
				while (it.hasNext())
				{
					saveNumerationImpl(it.next(), nums);
				}
			}
			else if (x.nodeType == Xml.Document)
			{
				saveNumerationImpl(x.firstChild(), nums);
			}
		}
	  
		/// <summary>
		/// Counts opening tags up to offset n, skipping closing ones, and returns a 0-based element
		/// index; with math at 0 and mi at 6, offset 7 gives 1. This matches the numbers array,
		/// which follows the same document order.
		/// </summary>
		int getNodeFromChar(String s, int n)
		{
			int count = 0;
			int p = 0;
			do
			{
				p = s.IndexOf("<", p);
				if (p == -1)
					break;
				if (!s.Substring(p, 2).Equals("</"))
					count++;
				p++;
			} while (p < n);
			return count - 1;
		}
	  
		/// <summary>
		/// Skips elements the conversion added, backward for the left edge and forward for the
		/// right; running off either end returns 1.
		/// </summary>
		int getOriginalNumber(int n, ArrayInt nums, bool forward)
		{
			int k;
			while ((k = nums[n]) == -1)
			{
				n += forward ? 1 : -1;
				if (n >= nums.Length || n < 0)
				{
					return 1;
				}
			}
			return k;
		}

		public void serviceAnswerReceived(string serviceName, Hash<string> parameters, int status, String transformation)
		{
			manageAnswer(parameters, transformation);
		}
		
		public void urlAnswerReceived(string url, Hash<string> parameters, int status, String transformation)
		{
			manageAnswer(parameters, transformation);
		}
		
		private void manageAnswer(Hash<string> parameters, String transformation)
		{
			// Replies to an older request are dropped, since mathml holds only the last text sent.
			if (mathml.Equals(parameters.get("input")))
			{
				int[] ai = getErrorInterval(transformation);
				if (ai != null)
				{
					int nl = getNodeFromChar(mathml, ai[0]);
					int nr = getNodeFromChar(mathml, ai[1]);
					int ol = getOriginalNumber(nl, numbers, false);
					int or = getOriginalNumber(nr, numbers, true);
					AbstractBox bl = getNthBox(s, formulaModel.getBox(), ol);
					int pl = getLeftPosition(bl);
					AbstractBox br = getNthBox(s, formulaModel.getBox(), or);
					int pr = getRightPosition(br);
					formulaModel.setTransformationError(pl, pr);
				}
				else
				{
					formulaModel.removeErrorSelection();
				}
				editorModel.notifyTransformation(transformation);
			}
		}
	}
}
