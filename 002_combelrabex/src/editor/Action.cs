/*
 * Holds the data for one editor action: an id and command, insertion content with a separate
 * right-to-left variant, caret displacements for each direction, icon definitions, a description
 * and flags for MathML and matrix actions. The constructor sets only id and command. Callers fill
 * in the remaining fields, and new actions count as MathML actions until a caller clears that
 * flag.
 */
using com.belrabex.std;

namespace com.belrabex.editor
{
    public class Action
    {
        public string command;
        public string content;
        public string contentRTL; //for RTL display we need different action contents
        public int caretOffset;
        public int caretOffsetRTL;

        public string description;

        public Hash<object> iconDefinition;
        public Hash<object> iconRTLDefinition;

        public string id;

        public bool isMathML;
        public bool isMatrixAction;
        public string display;

        public Action(string id, string command)
        {
            this.caretOffset = 1; // default displacement when inserting something: +1
            this.caretOffsetRTL = 1; // default displacement when inserting something: +1
            this.command = command;
            this.content = null;
            this.contentRTL = null;
            this.description = null;
            this.iconDefinition = null;
            this.iconRTLDefinition = null;
            this.id = id;
            this.isMathML = true;
            this.isMatrixAction = false;
        }
    }
}
