namespace com{
	namespace belrabex{
		namespace editor{
			namespace toolbar{
				
				/*
					A tab in the toolbar.
				*/
				public class Tab{
					
					/*
						The identifier of the tab, used for indexing the tab in the toolbar model.
					*/
					public  string id;
					
					
					/*
						The tab content, i.e. the panel associated to the tab.
					*/
					public  Panel panel;
					
					public  Image selectedIcon;
					public  Image selectedIconLTR;
					public  Image selectedIconRTL;
					
					
					public  string title;
					
					public  Image unselectedIcon;
					public  Image unselectedIconLTR;
					public  Image unselectedIconRTL;
					public  bool visible;
					public  ToolbarModel parentToolbar;
					public  bool enabled;
					
					/// <summary>
					/// Both given icons become the LTR variants; the RTL variants start as null, so
					/// setDirection falls back to LTR until they are set.
					/// </summary>
					public Tab(ToolbarModel parentToolbar,string id,string title,Image selectedIcon,Image unselectedIcon)
					:base(){
						this.id=id;
						panel=new Panel();
						this.selectedIcon=selectedIcon;
						selectedIconLTR=selectedIcon;
						selectedIconRTL=null;
						this.title=title;
						this.unselectedIcon=unselectedIcon;
						unselectedIconLTR=unselectedIcon;
						unselectedIconRTL=null;
						visible=true;
						this.parentToolbar=parentToolbar;
						enabled=true;
					}
					
					/*
						Removes panel contents.
						
						As a result the tab contents is invalid and the panel must be initialized again.
					*/
					public void empty(){
						// The old panel is discarded and replaced by a fresh one; it is not
						// cleared in place.
						panel=new Panel();
					}
					
					public static Tab getNewInstance(Tab tab,ToolbarModel parentToolbar){
						// The LTR icons are passed on purpose, since the current icons may be the
						// RTL ones if setDirection(false) was called on the source tab.
						Tab t=new Tab(parentToolbar,tab.id,tab.title,tab.selectedIconLTR,tab.unselectedIconLTR);
						t.selectedIconRTL=tab.selectedIconRTL;
						t.unselectedIconRTL=tab.unselectedIconRTL;
						// The panel is copied with the new parent toolbar, replacing the empty
						// panel made by the constructor.
						t.panel=Panel.getNewInstance(tab.panel,parentToolbar);
						
						t.visible=tab.visible;
						t.enabled=tab.enabled;
						return t;
					}
					
					/*
						Changes directionality of tab icon
					*/
					public void setDirection(bool ltr){
						Image prevSelectedIcon=selectedIcon;
						// A missing RTL icon falls back to the LTR one, so the icon never becomes
						// null because of direction alone.
						if(ltr||selectedIconRTL==null){
							selectedIcon=selectedIconLTR;
						}
						else{
							selectedIcon=selectedIconRTL;
						}
						
						Image prevUnselectedIcon=unselectedIcon;
						if(ltr||unselectedIconRTL==null){
							unselectedIcon=unselectedIconLTR;
						}
						else{
							unselectedIcon=unselectedIconRTL;
						}
						
						// The toolbar is notified only when an icon reference actually changed,
						// avoiding redundant updates.
						if(prevSelectedIcon!=selectedIcon||prevUnselectedIcon!=unselectedIcon){
							parentToolbar.updateTab(this);
						}
					}
					
					/**
					 * Enables or disables this tab and notifies the parent toolbar when the state changes.
					 * 
					 * @param enabled     Whether the tab has to be enabled or disabled.
					 */
					public void setEnabled(bool enabled){
						// Setting the same state again does nothing and sends no update to the
						// parent toolbar.
						if(enabled!=this.enabled){
							this.enabled=enabled;
							parentToolbar.updateTab(this);
						}
					}
				}
			}
		}
	}
}
