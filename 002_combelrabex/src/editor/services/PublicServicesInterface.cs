/*
 * Declares conversions among MathML, LaTeX, accessible text and content, rendering in five
 * formats, and numeric evaluation, each taking a dictionary of properties.
 */
using System;
using System.Collections.Generic;

namespace com.belrabex.editor.services
{

	/// <summary>
	/// The interface to implement rendering facade
	/// </summary>
	public interface PublicServicesInterface
	{
		String latex2mathml(String latex, bool keepLaTeX, Dictionary<string, string> properties);

		String mathml2latex(String mathml, bool keepMathml, Dictionary<string, string> properties);

		/// <summary>
		/// Each render method takes both MathML and LaTeX; PNG and SWF come back as bytes, while
		/// SVG, PDF and EPS come back as strings.
		/// </summary>
		byte[] renderSwf(String mathml, String latex, Dictionary<string, string> properties, Dictionary<string, string> output);
		
		byte[] renderPng(String mathml, String latex, Dictionary<string, string> properties, Dictionary<string, string> output);

		String renderSvg(String mathml, String latex, Dictionary<string, string> properties, Dictionary<string, string> output);

		String renderPdf(String mathml, String latex, Dictionary<string, string> properties, Dictionary<string, string> output);

		String renderEps(String mathml, String latex, Dictionary<string, string> properties, Dictionary<string, string> output);

		String mathml2accessible(String mathml, String lang, Dictionary<string, string> properties);

		String accessible2mathml(String accessible, String lang, Dictionary<string, string> properties);
		
		/// <summary>
		/// Shares its name with the service FormulaTransformer requests when it is given no URL.
		/// </summary>
		String mathml2content(String mathml, Dictionary<string, string> properties);

		String content2mathml(String content, Dictionary<string, string> properties);
		
		/// <summary>
		/// Variables map names to string values, and the result is a double.
		/// </summary>
		double evaluate(String mathml, Dictionary<string, String> variables, Dictionary<string, String> properties);
	}
}
