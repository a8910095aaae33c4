namespace com{
	namespace belrabex{
		namespace editor{
			namespace ui{
				using com.belrabex.util.ui.component;
				using com.belrabex.editor;
				
				public class MathEditorComponent:Component, com.belrabex.util.ui.component.Field{
					private static string CLASS_EDITOR_COMPONENT="editorComponent";
					
					/*
						The editor model used by this component.
					*/
					private EditorModelPrivateInterface editor;
					
					/*
						Creates a MathEditorComponent using supplied parameters.
						
						@param parameters
							The parameters that will be used to configure this MathEditorComponent instance.
							
							The following parameters may be supplied:
							@li readonly to create a non-editable instance
							@li toolbarHidden to hide toolbar (and use it from outside this class)
							
							See also other readonly/hide options of the editor.
					*/
					public MathEditorComponent(com.belrabex.std.Hash<string> parameters):base(){
						addClass(CLASS_EDITOR_COMPONENT);
						// The created model is cast to the private interface, so
						// getNewInstanceWithParams must return an object implementing it or the
						// constructor throws.
						editor=(EditorModelPrivateInterface)EditorModel.getNewInstanceWithParams(parameters);
					}
					
					/// <summary>
					/// Builds a display-only field: the editor definition is not loaded, editing is
					/// disabled, and the toolbar is hidden.
					/// </summary>
					public static MathEditorComponent newMathLabel(){
						//no definicio, toolbar hidden i readonly
						com.belrabex.std.Hash<string> parameters=new com.belrabex.std.Hash<string>();
						parameters.set("loadEditorDefinition","false");
						parameters.set("readOnly","true");
						parameters.set("toolbarHidden","true");
						return new MathEditorComponent(parameters);
					}
					
					public EditorModelPrivateInterface getEditor(){
						return editor;
					}
					
					/*
						Implementation of Field interface
					*/
					public  string getValue(){
						// The field value is the MathML of the formula, so getValue and setValue
						// exchange MathML strings.
						return editor.getMathML();
					}
					
					/*
						Implementation of Field interface
					*/
					public  void  setValue(string value) {
						editor.setMathML(value);
					}
					
					/*
						Implementation of Field interface

						Returns itself as Component
					*/
					public  Component getComponent(){
						// The component itself is the field's visual element; no wrapper is
						// created.
						return this;
					}
				}
			}
		}
	}
}
