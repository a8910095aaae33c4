using System;
using System.Collections.Generic;

namespace com.belrabex.editor.services
{

	/// <summary>
	/// The interface to implement rendering facade
	/// </summary>
	public interface EditorServicesInterface
	{
		/// <summary>
		/// Renders MathML to PNG bytes. The output dictionary can be filled with details of the
		/// result.
		/// </summary>
		byte[] renderPng(String mathml, Dictionary<string, string> properties, Dictionary<string, string> output);
	}
}
