/*
 * Groups a toolbar section's components into a main list and an extra list, each with its own
 * layout and row count, and keeps running counts of visible and null entries alongside them. A
 * null entry is stored like a component and counted as both visible and null. getNewInstance
 * rebuilds a section by copying each component and re-adding it through addComponent, so the
 * counters are recomputed rather than copied. Methods taking an extra flag use the extra list when
 * it is true and the main list otherwise.
 */
using com.belrabex.std;
using com.belrabex.editor.toolbar;

namespace com.belrabex.editor.toolbar {

	public class Section {
		
		/// <summary>
		/// Layout codes for layout and extraLayout; they are static readonly rather than const, so
		/// they cannot serve as switch case labels.
		/// </summary>
		public static readonly int VERTICAL_LAYOUT = 0;
		public static readonly int HORIZONTAL_LAYOUT = 1;
		private Array<Component> extraComponents;
		public int extraLayout;
		private Array<Component> mainComponents;
		public int layout;
		public int rows;
		public int extraRows;
		public bool visible;
		public int numberOfVisibleComponents;
		public int numberOfNullComponents;
		public int numberOfExtraVisibleComponents;
		public int numberOfExtraNullComponents;
		public string context;

		public Section(int layout, int extraLayout, int rows) {
			this.extraComponents = new Array<Component>();
			this.extraLayout = extraLayout;
			this.layout = layout;
			this.mainComponents = new Array<Component>();
			this.rows = rows;
			// extraRows starts equal to rows and can be set separately afterwards.
			this.extraRows = rows;
			this.visible = true;
			this.numberOfVisibleComponents = 0;
			this.numberOfNullComponents = 0;
			this.numberOfExtraVisibleComponents = 0;
			this.numberOfExtraNullComponents = 0;
			this.context = null;
		}

		public static Section getNewInstance(Section section, ToolbarModel parentToolbar) {
			Section s = new Section(section.layout, section.extraLayout, section.rows);
			s.extraRows = section.extraRows;
			s.visible = section.visible;
			s.context = section.context;
			Iterator<Component> it = section.mainComponents.iterator();
			while (it.hasNext()) {
				Component c = it.next();
				if (c == null) {
					s.addComponent(null, false);
				} else {
					Component copy = c.copy();
					// Each copy is re-parented to the target toolbar, and nulls are kept in place
					// so positions match the source.
					copy.parentToolbar = parentToolbar;
					s.addComponent(copy, false);
				}
			}
			it = section.extraComponents.iterator();
			while (it.hasNext()) {
				Component c = it.next();
				if (c == null) {
					s.addComponent(null, true);
				} else {
					Component copy = c.copy();
					copy.parentToolbar = parentToolbar;
					s.addComponent(copy, true);
				}
			}
			return s;
		}

		/// <summary>
		/// Appends to the chosen list; e.g. adding null to the main list raises both
		/// numberOfVisibleComponents and numberOfNullComponents by one, while a hidden component
		/// raises neither.
		/// </summary>
		public void addComponent(Component component, bool extra) {
			if (extra) {
				this.extraComponents.push(component);
				if (component == null || component.visible) {
					this.numberOfExtraVisibleComponents++;
				}
				if (component == null) {
					this.numberOfExtraNullComponents++;
				}
			} else {
				this.mainComponents.push(component);
				if (component == null || component.visible) {
					this.numberOfVisibleComponents++;
				}
				if (component == null) {
					this.numberOfNullComponents++;
				}
			}
		}

		public void addComponentAtIndex(Component component, int index, bool extra) {
			if (extra) {
				this.extraComponents.insert(index, component);
				if (component == null || component.visible) {
					this.numberOfExtraVisibleComponents++;
				}
			} else {
				this.mainComponents.insert(index, component);
				if (component == null || component.visible) {
					this.numberOfVisibleComponents++;
				}
			}
		}

		public Component getComponent(int componentIndex, bool extra) {
			return extra ? this.extraComponents[componentIndex] : this.mainComponents[componentIndex];
		}
	
		public int getNumberOfComponents(bool extra) {
			return extra ? this.extraComponents.Length : this.mainComponents.Length;
		}

		public int getNumberOfNullComponents(bool extra) {
			return extra ? this.numberOfExtraNullComponents : this.numberOfNullComponents;
		}

		/// <summary>
		/// The visible counter drops only if the entry's visible flag is set at the time of
		/// removal.
		/// </summary>
		public void removeComponent(int componentIndex, bool extra) {
			if (extra) {
				if (this.extraComponents[componentIndex].visible) {
					this.numberOfExtraVisibleComponents--;
				}
				this.extraComponents.splice(componentIndex, 1);
			} else {
				if (this.mainComponents[componentIndex].visible) {
					this.numberOfVisibleComponents--;
				}
				this.mainComponents.splice(componentIndex, 1);
			}
		}

	}
}
