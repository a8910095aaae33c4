// Stand-in for editor.js, the editor's browser build (the formula editor compiled to JavaScript), which is
// not rebuilt here. It defines only the names that the script served by /editor calls; it shows no editor.
var com = (typeof window != "undefined" && window.com) || {};
com.belrabex = com.belrabex || {};
com.belrabex.js = com.belrabex.js || {};
com.belrabex.js.JsEditor = {
	// The served script runs in one function scope: this makes its names visible to the page.
	bypassEncapsulation: function() {
		if (typeof window != "undefined") window.com = com;
	}
};
com.belrabex.system = com.belrabex.system || {};
com.belrabex.system.ResourceLoader = { translations: {} };
com.belrabex.editor = com.belrabex.editor || {};
com.belrabex.editor.toolbar = com.belrabex.editor.toolbar || {};
com.belrabex.editor.toolbar.ToolbarModel = {
	initialLanguage: null,
	setInitialLanguage: function(lang) {
		com.belrabex.editor.toolbar.ToolbarModel.initialLanguage = lang;
	}
};
