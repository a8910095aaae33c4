/*
 * Holds an ordered list of toolbar sections that can be appended, inserted at a position, read or
 * removed by index. getNewInstance builds a new panel by passing each section, in order, through
 * Section.getNewInstance with the given toolbar.
 */
namespace com.belrabex.editor.toolbar {
	public class Panel {
		private com.belrabex.std.Array<Section> sections;
		
		public Panel() {
			sections = new com.belrabex.std.Array<Section>();
		}
		
		/// <summary> Returns a copy of the panel. </summary>
		public static Panel getNewInstance(Panel panel, ToolbarModel parentToolbar) {
			Panel newPanel = new Panel();
			com.belrabex.std.Iterator<Section> it = panel.sections.iterator();
			while (it.hasNext()) {
				Section newSection= Section.getNewInstance(it.next(), parentToolbar);
				newPanel.addSection(newSection);
			}
			return newPanel;
		}

		public void addSection(Section section) {
			sections.push(section);
		}

		public void addSectionAtIndex(Section section, int index) {
			sections.insert(index, section);
		}
		
		public int getNumberOfSections() {
			return sections.Length;
		}
		
		public Section getSection(int sectionIndex) {
			return sections[sectionIndex];
		}

		public void removeSection(int sectionIndex) {
			// Removes exactly one section, and every later section moves down one position.
			sections.splice(sectionIndex, 1);
		}
	}
}
