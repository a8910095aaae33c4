namespace com.belrabex.util.xml {
	/// <summary>SAX callbacks, called synchronously by SAXParser.parse.</summary>
	public interface ContentHandler {
		void startDocument();
		void endDocument();
		void startElement(string uri, string localName, string qName, Attributes atts);
		void endElement(string uri, string localName, string qName);
		void characters(string content);
		void processingInstruction(string target, string data);
	}

	/// <summary>The attributes of one start tag, in source order; xmlns declarations included.</summary>
	public interface Attributes {
		int getLength();
		/// <summary>The qualified name of attribute i.</summary>
		string getName(int i);
		string getValueFromName(string qName);
	}
}
