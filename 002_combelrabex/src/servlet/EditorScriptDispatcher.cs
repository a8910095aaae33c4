/*
 * Serves the editor script ("editor.js", wrapped in a function) and appends a language setup
 * chosen by the "lang" request parameter. dispatch counts each request and then hands off to the
 * base class, which calls getExtraScript and getCorrections while building the response.
 * getExtraScript normalizes the language code and looks for a translation XML file in the
 * configured folder or the default "lang" folder. It then emits script that registers the
 * translation and sets the toolbar's starting language.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Configuration;
using System.Web.SessionState;
using com.belrabex.system;

namespace com.belrabex.servlet
{
	public class EditorScriptDispatcher : ScriptDispatcher
	{
		private static readonly string CRLF = "\r\n";
		/// <summary>
		/// These fields are static, so the count and timestamp cover every instance; the timestamp
		/// is taken when the class's static fields are initialized, not at the first dispatch.
		/// </summary>
		private static int counter = 0;
		private static long firstRequestTimestamp = DateTime.Now.Ticks;

		public EditorScriptDispatcher() : base("editor.js",true)
		{}
		
		public override void countUsage()
		{
			counter++;
		}
		
		public override long getFirstRequestTimestamp()
		{
			return firstRequestTimestamp;
		}
		
		public override int getUsageCounter()
		{
			return counter;
		}
		
		public override void dispatch(HttpRequest request, HttpResponse response,HttpSessionState session)
		{
			countUsage();
			base.dispatch(request,response,session);
		}

		protected override string getExtraScript(HttpRequest request)
		{
			String language = request["lang"];
			if (language == null) return "";

			language = normalizeLanguage(language);
			// Accepts a two-letter language with an optional two-letter region, e.g. "pt-BR"
			// normalized to "pt_br"; anything else, such as "eng", yields no extra script. The
			// code placed in the emitted JS therefore holds only lowercase letters and an
			// underscore.
			Match m = Regex.Match(language, "^([a-z]{2})(?:_([a-z]{2}))?$");
			if (!m.Success) return "";
			String baseLanguage = language;
			bool isLocalization = m.Groups[2].Success;

			string belrabexLangPath = WebConfigurationManager.AppSettings["com.belrabex.editor.langPath"];
			string appPath = AppDomain.CurrentDomain.BaseDirectory;
			string localLangPath;
			if(belrabexLangPath != null)
			{
				// A relative configured path is resolved against the application's base directory.
				localLangPath = Path.IsPathRooted(belrabexLangPath) ? belrabexLangPath : Path.Combine(appPath, belrabexLangPath);
			}
			else
			{
				localLangPath = Path.Combine(appPath, "lang");
			}
			if(localLangPath == null || !Directory.Exists(localLangPath))
			{
				return "/* No language directory found */" + CRLF + getScriptLanguageInitialization(language);
			}

			// 1st searching otption: try CULTURE first-
			String fullFile = Path.Combine(localLangPath,language + ".xml");
			// For "pt_br", if pt_br.xml is missing the search falls back to pt.xml; the
			// translation is then registered under "pt" while the initial language stays "pt_br".
			if (isLocalization && !File.Exists(fullFile))
			{
				//2 nd try: try Just LANGUAGE
				baseLanguage = m.Groups[1].Value;
				fullFile = Path.Combine(localLangPath, baseLanguage + ".xml");
			}

			Storage s = Storage.newStorage(fullFile);
			if(s.exists())
			{
				String translation = s.read();
				if(translation != null)
				{
					return "com.belrabex.system.ResourceLoader.translations['" + baseLanguage + "'] = " + parseString(translation) + ";" + CRLF + 
					getScriptLanguageInitialization(isLocalization?language:baseLanguage);
				}
			}else {
				return "/* Language file not found */" + CRLF + getScriptLanguageInitialization(isLocalization ? language : baseLanguage); 
			}
			// Reached when the file exists but read returns null.
			return "";
		}
		
		protected override string getCorrections()
		{
			return (base.getCorrections() + "com.belrabex.js.JsEditor.bypassEncapsulation();");
		}

		private string normalizeLanguage(string language)
		{
			return language.ToLower().Replace("-","_");
		}

		private string getScriptLanguageInitialization(string languageCode)
		{
			return "com.belrabex.editor.toolbar.ToolbarModel.setInitialLanguage('" + languageCode + "');";
		}

		private bool languageExists(string langPath, string language)
		{
			return Storage.newStorage(langPath + "/" + language + ".xml").exists();
		}
	}
}
