using System;
using com.belrabex.std;

namespace com.belrabex.editor.toolbar
{

	/// <summary>
	/// This class provides methods to work with a toolbar model.
	/// </summary>
	public interface ToolbarModelInterface
	{


		/// <summary>
		/// Adds a ToolbarListener.
		/// </summary>
		/// <param name="listener"> a ToolbarListener. </param>
		void addToolbarListener(ToolbarListener listener);

		/// <summary>
		/// Returns the contextual tabs.
		/// </summary>
		/// <returns> an array of Tab. </returns>
		Array<Tab> getContextTabs();

		/// <summary>
		/// Returns a list of hashes containing the Links of the toolbar. Every Link
		/// is represented as a list containing all the properties.
		/// </summary>
		/// <returns> an array of Hash containing the links </returns>
		Array<Hash<object>> getLinks();

		/// <summary>
		/// Returns the list of Tab(s).
		/// </summary>
		/// <returns> an array of Tab. </returns>
		Array<Tab> getTabs();

		/// <summary>
		/// Selects a Tab from the visible ones.
		/// </summary>
		/// <param name="index"> the index of the Tab to select. </param>
		/// <param name="left"> true: using left area, false, using ride area. </param>
		void selectVisibleTab(int index, bool left);

		/// <summary>
		/// Selects a Tab.
		/// </summary>
		/// <param name="index"> the index of the Tab to select. </param>
		void selectTab(int index);

		/// <summary>
		/// Returns true if all tabs are visible.
		/// </summary>
		/// <returns> true if all tabs are visible. </returns>
		bool areTabsShown();

		/// <summary>
		/// The params in the params attribute at the start.
		/// </summary>
		/// <returns> the params in the params attribute at the start. </returns>
		Hash<String> getParamsAtStart();

		/// <summary>
		/// List of default toggledActions initially.
		/// </summary>
		/// <returns> default toggled actions. </returns>
		Array<String> getToggledActionsAtStart();

		/// <summary>
		/// List of default untoggledActions initially.
		/// </summary>
		/// <returns> default untoggled actions. </returns>
		Array<String> getUntoggledActionsAtStart();
	}
}
