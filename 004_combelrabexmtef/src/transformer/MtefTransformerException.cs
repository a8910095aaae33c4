/*
 * Exception that carries the translation made so far alongside the error, so callers can still use
 * the partial output.
 */
namespace com.belrabex.mtef.transformer {
    using System;

    public class MtefTransformerException : Exception {
        private string translationAttempt;

        public static MtefTransformerException newMtefTransformerExceptionFromException(Exception e, string attempt) {
            // The new message is the wrapped exception's full text, which includes its type and
            // message; the given attempt becomes the translation.
            MtefTransformerException mte = new MtefTransformerException(e.ToString(), attempt);
            return mte;
        }

        public MtefTransformerException(string message, string attempt) : base(message) {
            translationAttempt = attempt;
        }

        public string getTranslation() {
            return translationAttempt;
        }
    }
}
