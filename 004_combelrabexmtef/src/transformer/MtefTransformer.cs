/*
 * Converts MTEF text into markup using rules from a translation file. The parser builds the
 * equation tree, downTopTransformer translates it from the leaves up, and postProcess adds a
 * namespace declaration when one is needed. Each node is translated by first translating its
 * record children, then applying the first matching rule of the node's category to their results.
 * Runs of char records can instead be merged by run rules into one token, and scan rules may fold
 * in the previous sibling's result. Translation errors do not stop the walk: partial output is
 * carried up in MtefTransformerException and rethrown at the end.
 */
namespace com.belrabex.mtef.transformer {
    using System;
    using com.belrabex.mtef.parser;
    using com.belrabex.std;
    using Object=System.Object;

    public class MtefTransformer {
        private Translator translator;
        private MtefParser parser;
        /// <summary>
        /// Set after a child is translated with a scan rule; the field is shared across the
        /// recursion, and the parent reads it right after each recursive call returns.
        /// </summary>
        private bool scanRule;
        private bool includeMtefData;

        /// <summary>
        /// Namespace URI that mathNamespace declares for the wrs prefix.
        /// </summary>
        private static readonly string XMLNSWIRIS = "http://xmlns.example/xml/mathml-extension";

        /// <summary>
        /// Cache of loaded translators keyed by file name, shared by all instances so each file is
        /// read once.
        /// </summary>
        private static Hash<Translator> translatorHash;

        public MtefTransformer() {
            try {
                setTranslationFile("mtef2mathml_m4m.tdl");
            }
            catch (Exception e) {
                // Any failure while loading the default file is rethrown as Error, so construction
                // fails rather than leaving an object without a translator and parser.
                throw new Error("Error reading the translation file", e);
            }
            includeMtefData = true;
        }

        public void setIncludeMtefData(bool include) {
            includeMtefData = include;
        }

        public string transform(string mtef) {
            MtefEquation eq = parser.parse(mtef);
            // Exposes the parser's equation data to the rules as the EqnData variable; since
            // translators are cached and shared, each call overwrites it.
            translator.addVariable("EqnData", parser.getEqnData());
            string transformed;
            MtefTransformerException pending = null;
            try {
                transformed = downTopTransformer(eq, null);
            } catch (MtefTransformerException ex) {
                // Keeps the partial translation so that it is still post-processed and returned
                // inside the rethrown exception.
                transformed = ex.getTranslation();
                pending = ex;
            }
            transformed = postProcess(transformed);
            if (pending == null) {
                return transformed;
            
            } else {
                throw MtefTransformerException.newMtefTransformerExceptionFromException(pending, transformed);
            }
        }

        private string postProcess(string mathml) {
            return mathNamespace(mathml);
        }
        
        private string mathNamespace(string mathml) {
            if (mathml.IndexOf(@"wrs:") > -1) {
                // Finds the first '>' after the start of "<math" and inserts the wrs declaration
                // just before it; "<math><wrs:a/></math>" becomes "<math
                // xmlns:wrs=…><wrs:a/></math>".
                int i = mathml.IndexOf(@"<math") + 1;
                i = mathml.IndexOf(@">", i);
                StringBuf buf = new StringBuf();
                buf.add(mathml.Substring(0, i));
                buf.add(" xmlns:wrs=\"" + XMLNSWIRIS + "\"");
                buf.add(mathml.Substring(i));
                return buf.ToString();
            } else {
                return mathml;
            }
        }
        
        private string downTopTransformer(MtefNode node, string previous) {
		    MtefTransformerException pending=null;
		    String BlankSpace = translator.getVariable("BlankSpace");
		    Iterator<RecordNode> it = node.records();
		    Array<string> transforms= new com.belrabex.std.Array<string>();
		    string newprevious = null;
		    // Reset on each call; the recursive calls made from the loop below may set it, and the
		    // check after them reads it.
		    scanRule=false;
		    // Run rules that can still match the chars queued in charQueue; an empty list means no
		    // run is in progress.
		    Array<RunRule> lastMatchedRules= new com.belrabex.std.Array<com.belrabex.mtef.transformer.RunRule>();
		    Array<RunRule> matchedRules =null;
		    // Text of the chars in the current run, each translated alone with its outer tag
		    // stripped.
		    StringBuf charQueue= new StringBuf();
		    while(it.hasNext()){
			    RecordNode record = it.next();
			    // Only codes below R_RULER are translated (END, LINE, CHAR, TMPL, PILE, MATRIX and
			    // EMBELL); rulers, styles, sizes, colors, definitions and all higher codes are
			    // skipped.
			    if(record.getRecordType()<RecordNode.R_RULER){
				    // A character located into a line
				    matchedRules = null;
				    // A char that keeps at least one candidate run alive is translated and queued
				    // instead of being output now.
				    if(record.getRecordType()==RecordNode.R_CHAR && (matchedRules = matchRuns(record,lastMatchedRules,charQueue.ToString()))!=null && matchedRules.Length>0){
					    lastMatchedRules = matchedRules;
					    String charTransformed;
					    try {
						    charTransformed = downTopTransformer(record,newprevious);
					    } catch (MtefTransformerException ex) {
						    charTransformed = ex.getTranslation();
						    pending=ex;
					    }
					    charQueue.add(stripTags(charTransformed));
				    } 
				    String tmpprevious = null;
				    // A non-char record, or a char that no run accepts, ends the current run, and
				    // the queued text is flushed first.
				    if(record.getRecordType()!=RecordNode.R_CHAR || (matchedRules!=null && matchedRules.Length==0)){
					    String matchedChars = "" + charQueue;
					    if(matchedChars.Length>0){
						    // Candidates that cannot end on the queued text are removed; if none
						    // is left, the walk throws with BlankSpace as the partial translation.
						    discardUncompleteRuns(lastMatchedRules,matchedChars);
						    if(lastMatchedRules.Length==0){
							    throw new MtefTransformerException(
									    "There is not a complete run for the matched characters \"" 
									    + matchedChars + "\"",BlankSpace);
						    }
						    // The first remaining run wins and turns the whole queue into one
						    // string.
						    RunRule run = lastMatchedRules[0];
						    Array<string> args = new com.belrabex.std.Array<string>();
						    args[0] = matchedChars;
						    String transformed;
						    try {
							    transformed = run.transform(record, args);
						    } catch (MtefTransformerException ex) {
							    transformed = ex.getTranslation();
							    pending=ex;
						    }
						    if(!run.isSingle && matchedChars.Length>1){
							    // Transformed characters will be pasted one by one
							    // In this case, previous is defined as the previous of the first character
							    String firstChars = matchedChars.Substring(0,matchedChars.Length-1);
							    args[0] = firstChars;
							    try {
								    tmpprevious = run.transform(record, args);
							    } catch (MtefTransformerException ex) {
								    tmpprevious = ex.getTranslation();
								    pending=ex;
							    }
							    args[0] = com.belrabex.system.Utf8.characterAt(matchedChars,0);
							    try {
								    newprevious = run.transform(record, args);
							    } catch (MtefTransformerException ex) {
								    newprevious = ex.getTranslation();
								    pending=ex;
							    }
						    }else{
							    newprevious = transformed;
						    }
						    transforms.push(transformed);
						    if(run.isSingle){
							    // Previous is set to last character of the token
							    newprevious=transformed;
						    }
						    // The run is finished, so the candidate list and the queue start over.
						    lastMatchedRules= new com.belrabex.std.Array<com.belrabex.mtef.transformer.RunRule>();
						    charQueue= new StringBuf();
					    }
					    if(record.getRecordType()==RecordNode.R_CHAR){
						    // Starting again from all run rules, this char may open a new run; if
						    // any rule accepts it, it goes into the fresh queue.
						    lastMatchedRules = matchRuns(record,null,"");
						    if(lastMatchedRules.Length>0){
							    String charTransformed;
							    try {
								    charTransformed = downTopTransformer(record,newprevious);
							    } catch (MtefTransformerException ex) {
								    charTransformed = ex.getTranslation();
								    pending=ex;
							    }
							    charQueue.add(stripTags(charTransformed));
						    }
					    }
					    // A record outside any run is translated normally, with the last sibling
					    // result passed in as previous.
					    if(record.getRecordType()!=RecordNode.R_CHAR || lastMatchedRules.Length==0){
						    String transformed;
						    try {
							    transformed = downTopTransformer(record,newprevious);
						    } catch (MtefTransformerException ex) {
							    transformed = ex.getTranslation();
							    pending=ex;
						    }
						    // A scan-rule child already folds in the previous sibling's output, so
						    // that entry is popped and, when a multi-char run just set
						    // tmpprevious, replaced by it.
						    if(scanRule){
							    transforms.pop();
							    if(tmpprevious!=null)transforms.push(tmpprevious);
						    }
						    transforms.push(transformed);
						    newprevious= transformed;
						    scanRule=false;
					    }
				    }
			    }
		    }
		    String queuedChars = "" + charQueue;
            // Chars still queued after the last child are flushed the same way, with no record
            // passed to the run.
            if (lastMatchedRules.Length > 0 && queuedChars.Length > 0) {
			    discardUncompleteRuns(lastMatchedRules,queuedChars);
			    if(lastMatchedRules.Length>0){
				    Array<string> args= new com.belrabex.std.Array<string>();
				    args.push(queuedChars);
				    String transformed = lastMatchedRules[0].transform(null, args);
				    transforms.push(transformed);
				    newprevious = transformed;
				    // In characters first is last
				    scanRule=false;
			    }else{
				    throw new MtefTransformerException(
						    "There is not a complete run for the matched characters \"" 
						    + queuedChars + "\"",BlankSpace);
			    }
		    }
            String category = findCategory(node);
		    Array<Rule> rules = translator.getRulesByCategory(category);
		    int i=0;
		    Rule rule = null;
            while (i<rules.Length && rule==null){
                Rule r = rules[i++];
                // Takes the first rule of the category that matches. Equation rules whose left
                // side contains "eqndata" are skipped when MTEF data is excluded, and scan rules
                // are skipped when no previous result was passed in.
                if(r.match(node) && (includeMtefData || !category.Equals("eqn") || !r.getLHS().contains("eqndata")) && !(r.isScanRule() && previous==null)){
                    rule=r;
			    }
		    }
		    // When no rule matches, the thrown exception carries only BlankSpace as its
		    // translation.
		    if(rule==null){
			    throw new MtefTransformerException("Could not find a rule matching this node",BlankSpace);
		    }
		    String result;
		    // The scan form gets the previous sibling's output and sets scanRule, so the caller
		    // replaces that entry.
		    if(rule.isScanRule() && newprevious!=null){
			    result = rule.transformScan(node, previous, transforms);
			    scanRule=true;
		    }else{
			    result = rule.transform(node, transforms);
		    }
		    // Only the last error seen among the children is kept; it is rethrown with this node's
		    // result so that ancestors can still build their output.
		    if(pending!=null){
			    MtefTransformerException trex = 
				    MtefTransformerException.newMtefTransformerExceptionFromException(pending,result);
			    throw trex;
		    }
            return result;
	    }

        private string stripTags(string transformed) {
            int i;
            // Applies only to MathML translators and text starting with '<'. It removes the
            // opening tag and, if the rest ends with '>', the last tag, so "<mi>x</mi>" becomes
            // "x".
            if (translator.mathmlTranslator && transformed!=null && transformed.Length > 0 && (transformed[0] == '<')){
                i = transformed.IndexOf(@">") + 1;
                transformed = transformed.Substring(i);
                if (transformed.EndsWith(@">")) {
                    i = transformed.LastIndexOf(@"<");
                    transformed = transformed.Substring(0, i);
                } 
            }
            return transformed;
        }
        
        private Array<RunRule> matchRuns (RecordNode charNode, Array<RunRule> lastMatchedRuns, string transformed) {
            if (charNode.getRecordType() == RecordNode.R_CHAR) {
                // With no candidates yet, every run rule of the translator is tried.
                if (lastMatchedRuns==null || lastMatchedRuns.Length==0) {
                    lastMatchedRuns=translator.getRunRules();
                }
                Array<RunRule> matchedRules = new com.belrabex.std.Array<com.belrabex.mtef.transformer.RunRule>();
			    int i=0;
			    while(i<lastMatchedRuns.Length){
                    RunRule run = lastMatchedRuns[i++];
                    // Each candidate is checked against this char and the text queued so far, and
                    // the surviving subset, possibly empty, is returned; non-char records get
                    // null.
                    if (run.matchRun(charNode, transformed)) {
					    matchedRules.push(run);
				    }
                }
                return matchedRules;
            }
            return null;
        }
        
        private void discardUncompleteRuns(Array<RunRule> matchedRuns, string transformed) {
            int i = 0;
            // Removes in place; the index advances only past a kept run, because a removal shifts
            // the next run into slot i.
            while (i < matchedRuns.Length) {
                if (matchedRuns[i].isRunComplete(transformed)) {
                    i++;
                } else {
                    matchedRuns.remove(matchedRuns[i]);
                }
            }
        }

        private string findCategory(MtefNode node) {
            int sType = node.getType ();
            if (sType == MtefNode.T_EQUATION) {
                return "eqn";
            } else if (sType == MtefNode.T_HEADER) {
                return "header";

            } else if (sType == MtefNode.T_RECORD) {
                RecordNode record = (RecordNode)node;
                int rType = record.getRecordType();
                // Line records become matrix rows or cells according to their wrs options, and
                // slots otherwise.
                if (rType == RecordNode.R_LINE) {
                    if (record.hasOption("wrsOPT_MATRIX_ROW")) {
                        return "matrow";
                    } else if (record.hasOption("wrsOPT_MATRIX_CELL")) {
                        return "matelem";
                    } else {
                        return "slot";
                    }
                } else if (rType == RecordNode.R_CHAR) {
                    return "char";
                } else if (rType == RecordNode.R_TMPL) {
                    return "template";
                } else if (rType == RecordNode.R_PILE) {
                    return "pile";
                } else if (rType == RecordNode.R_MATRIX) {
                    return "matrix";
                } else if (rType == RecordNode.R_EMBELL) {
                    return "embellishment";
                }
            } 
            // Value nodes and records with any other code share the "default" category.
            return "default";
        }
        
        public void setTranslationFile(string tdl) {
            if (translatorHash == null) {
                translatorHash = new Hash<Translator>();
            }
		    // A cached translator is reused; a new one is built only for a file name not seen
		    // before.
		    if(translatorHash.exists(tdl)){
			    translator = translatorHash.get(tdl);
		    }else{
			    translator = new Translator(tdl, true);
			    translatorHash.set(tdl, translator); 
		    }
            // A fresh parser is made on each call, configured with the translator's equation-data
            // characters.
            this.parser = new MtefParser(translator.getEqnDataChars());
        }
    }
}
