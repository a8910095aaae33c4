namespace com.belrabex.editor.toolbar
{

	/// <summary>
	/// This interface can be implemented in order to get notifications about the status of
	/// a ToolbarModelInterface.
	/// </summary>
	public interface ToolbarListener
	{

		/// <summary>
		/// Notifies that a new component has been fired. It can be a button, a
		/// button with a dropdown or a colour chooser. Disambiguation can be
		/// made checking the action of the Component.
		/// </summary>
		/// <param name="source"> The ToolbarModelInterface that generated the notification. </param>
		/// <param name="component"> a Component that has been fired </param>
		void componentFired(ToolbarModelInterface source, Component component);

		/// <summary>
		/// Notifies that the component has been updated. This notification occurs
		/// only when component is stateful.
		/// </summary>
		/// <param name="source"> the ToolbarModelInterface that generated the notification </param>
		/// <param name="component"> the component which has been updated </param>
		void componentUpdated(ToolbarModelInterface source, Component component);

		/// <summary>
		/// Notifies that a new contextual tab has been added into the toolbar.
		/// </summary>
		/// <param name="source"> the ToolbarModelInterface that generated the notification </param>
		/// <param name="tab"> the new contextual Tab </param>
		void contextTabAdded(ToolbarModelInterface source, Tab tab);

		/// <summary>
		/// Notifies that a tab has been selected.
		/// </summary>
		/// <param name="source"> the ToolbarModelInterface that generated the notification </param>
		/// <param name="from"> the index of the previously selected Tab </param>
		/// <param name="to"> the index of the newly selected Tab </param>
		void tabChanged(ToolbarModelInterface source, int from, int to);

		/// <summary>
		/// Notifies that a tab has been removed.
		/// </summary>
		/// <param name="source"> the ToolbarModelInterface that generated the notification </param>
		/// <param name="index"> the index of the removed Tab </param>
		void tabRemoved(ToolbarModelInterface source, int index);

		/// <summary>
		/// Notifies that a tab has been updated.
		/// </summary>
		/// <param name="source"> the ToolbarModelInterface that generated the notification </param>
		/// <param name="index"> the index of the updated Tab </param>
		void tabUpdated(ToolbarModelInterface source, int index);

		/// <summary>
		/// Notifies that the toolbar has been reset.
		/// </summary>
		/// <param name="source"> the ToolbarModelInterface that generated the notification </param>
		void toolbarReseted(ToolbarModelInterface source);

		/// <summary>
		/// Notifies that a section in a tab has been updated.
		/// <para>
		/// Note: This method has been added recently so in order to maintain
		/// backwards compatibility, ToolbarListener instances should check if
		/// ToolbarModelInterface implements ToolbarModelPrivateInterface and only
		/// invoke the method in this case.
		/// </para>
		/// </summary>
		/// <param name="source"> the ToolbarModelInterface that generated the notification </param>
		/// <param name="tabIndex"> the updated section tab index </param>
		/// <param name="sectionIndex"> the updated section </param>
		void sectionUpdated(ToolbarModelInterface source, int tabIndex, int sectionIndex);
	}
}
