/*
 * Tokenizes the text read from a Storage like GrammarTokens, but also handles "@import name"
 * lines. It tokenizes the named storage beside the current one and splices its tokens in. All
 * storages opened from one root share a single list of imported names, so each name is read at
 * most once, which also stops import cycles. Other "@" words are not consumed by this hook and
 * make it return false.
 */
using com.belrabex.std;
using com.belrabex.system;
using com.belrabex.tokens;

namespace com.belrabex.tokens
{
    public class StorageTokens : GrammarTokens
    {
        private Array<string> imported;
        private Storage storage;

        private StorageTokens()
        {
        }

        public static StorageTokens newStorageTokens(Storage st)
        {
            StorageTokens stks = new StorageTokens();
            stks.storage = st;
            stks.imported = new Array<string>();
            stks.init();
            return stks;
        }

        private StorageTokens newStorageTokensWithImports(Storage st, Array<string> imported)
        {
            StorageTokens stks = new StorageTokens();
            stks.storage = st;
            stks.imported = imported;
            stks.init();
            return stks;
        }

        private void init()
        {
            string str = this.storage.read();
            this.parse(str);
        }

        public override bool onParse()
        {
            StringBuf buf;

            if (this.isValid(this.c) && this.c == 64) // '@'
            {
                // mark records the position of the "@" so that reset can return to it when the
                // word is not import.
                this.mark();
                this.nextChar();
                buf = new StringBuf();

                if (this.isValid(this.c) && TypeTools.isIdentifierStart(this.c))
                {
                    buf.addChar(this.c);
                    this.nextChar();

                    while (this.isValid(this.c) && TypeTools.isIdentifierPart(this.c))
                    {
                        buf.addChar(this.c);
                        this.nextChar();
                    }
                }

                string cmd = buf.ToString();

                if (cmd.Equals("import"))
                {
                    buf = new StringBuf();

                    // The file name is the rest of the line up to CR or LF, trimmed, so it may
                    // contain inner spaces.
                    while (this.isValid(this.c) && this.c != 10 && this.c != 13)
                    {
                        buf.addChar(this.c);
                        this.nextChar();
                    }

                    string tname = buf.ToString().Trim();
                    this.importFile(tname);
                    return true;
                }
                else
                {
                    this.reset();
                    return false;
                }
            }
            else
            {
                return base.onParse();
            }
        }

        private void importFile(string file)
        {
            // The name is recorded before the nested storage is read, so a nested import of the
            // same name does nothing.
            if (!this.contains(this.imported, file))
            {
                this.imported.push(file);
                Storage st = Storage.newStorageWithParent(this.storage.getParent(), file);
                StorageTokens stks = this.newStorageTokensWithImports(st, this.imported);
                Array<object> x = stks.getVector();

                for (int i = 0; i < x.Length; i++)
                {
                    // Each nested token is pushed with the span that getParentPositions gives for
                    // it, and its value is cast to string.
                    long[] pos = stks.getParentPositions(i, i + 1);
                    this.pushToken(pos[0], pos[1], (string)x[i]);
                }
            }
        }

        private bool contains(Array<string> a, string b)
        {
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i].Equals(b))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
