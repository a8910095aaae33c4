/*
 * A toolbar component that offers a choice among the keys of an options hash and keeps the chosen
 * key as its value. select stores the option and then notifies the parent toolbar through
 * fireComponent.
 */
using System;

namespace com.belrabex.editor.toolbar {
	public class Select : Component {
		
        public com.belrabex.std.Hash<String> options;
        public Image icon;
        public Select(ToolbarModel parentToolbar, Action action, String tooltip, Image icon, com.belrabex.std.Hash<String> options, String selectedOption) : base(parentToolbar, action) {
            this.action = action;
            this.options = options;
            this.tooltip = tooltip;
            this.icon = icon;

            this.value = null;
            // Falls back to the first key the iterator yields when selectedOption is null or not a
            // key; value stays null only if options is empty.
            if (checkValue(selectedOption)) {
                this.value = selectedOption;
            }
            if (value == null) {
                com.belrabex.std.Iterator<String> optionKeys = this.options.keys();
                if (optionKeys.hasNext()) {
                    this.value = optionKeys.next();
                }
            }
        }
        public override Component copy() {
            // The copy starts from the current value and carries over enabled and visible.
            Select newSelect = new Select(parentToolbar, action, tooltip, icon, options, value);
            newSelect.enabled = enabled;
            newSelect.visible = visible;
            return newSelect;
        }
        public override Boolean checkValue(String value) {
            return value != null && options.exists(value);
        }
        public override Select getSelect() {
            return this;
        }

        public void select(String option) {
            this.setValue(option);
            this.parentToolbar.fireComponent(this);
        }
	}
}
