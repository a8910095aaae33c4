using System;
using System.Collections.Generic;

using com.belrabex.editor.toolbar;
using com.belrabex.std;
using com.belrabex.util.type;

namespace com.belrabex.editor.toolbar
{
	/**
	 * <code>ToolbarModel</code> represents the set of tabs that form a given toolbar.
	 * <code>ToolbarView</code> is in charge of showing the content of this model in the actual client,
	 * ToolbarController assigns a semantic to each element from the toolbar.
	 * @see ToolbarView
	 * @see ToolbarController
	 */
	public class ToolbarModel : ToolbarModelInterface
	{
		/** Determines the initial language of the toolbar. Not reset when reset. */
		static private String initialLanguage;
		
		/** Name of the toolbar. */
		private String name;
		
		/**
		 * A component hash classified by their action.
		 * Useful to update components status. For instance, when we change the state
		 * of the Bold button the ToolbarModel has to force the rest of Bold buttons
		 * to update their status. At this point the ToolbarModel uses it.
		 */
		private Hash<Array<Component>> components;
		
		/** The tabs that are currently active and are rendered in the tabs area. */
		private Array<Tab> contextTabs;
		
		/**
		 * The list of the customizable links that will be showed
		 * in the bottom part of the toolbar.
		 *
		 * @see Link
		 */
		private Array<Hash<Object>> links;
		
		/** The listeners of this toolbar. */
		private Array<ToolbarListener> listeners;

		/** Turns on and off the notification system. */
		public bool notificationsEnabled;
		
		/** List of the basic and always visible toolbar tabs. */
		private Array<Tab> tabs;
		
		/** The selected tab index. */
		public int selectedTabIndex;
		
		/** Determines if tabs are shown or not */
		public bool tabsShown;
		
		/** FormulaEditor's layout direction. */
		public bool ltr;		

		/** Actions that are toggled when entering the editor. */
		private Array<String> toggledActionsAtStart;

		/** Actions that are NOT toggled when entering the editor. */
		private Array<String> untoggledActionsAtStart;

		/** Params set at start. */
		private Hash<String> paramsAtStart;

		/** Parameters that are in the top attribute */
		private Hash<String> topAttributes;

		/// <summary>
		/// Parameters appended to every link url. linkUrlQueryString caches their encoded form;
		/// null marks it stale until rebuildLinkUrls runs.
		/// </summary>
		private Hash<String> linkUrlParameters;
		private String linkUrlQueryString;
		
		public ToolbarModel()
		{
			name = null;
			components = null;
			contextTabs = new Array<Tab>();
			links = new Array<Hash<Object>>();
			listeners = new Array<ToolbarListener>();
			notificationsEnabled = true;
			tabs = new Array<Tab>();
			// -1 means nothing is selected; adding the first tab or context tab then selects index
			// 0.
			selectedTabIndex = -1;
			tabsShown = false;
			ltr = true;
			toggledActionsAtStart = new Array<string>();
			untoggledActionsAtStart = new Array<string>();
			paramsAtStart = new Hash<string>();
			topAttributes = new Hash<string>();
			linkUrlParameters = new Hash<string>();
			linkUrlQueryString = "";
			// The static language only seeds models created after setInitialLanguage; setLanguage
			// can still override it per model.
			if (initialLanguage != null)
			{
				setLinkParam("lang", initialLanguage);
			}
		}
		
		/**
		 * Sets a name. If the name is not empty, it acts as a subtoolbar in the links.
		 * @param name Subtoolbar name.
		 */
		public void setName(String name)
		{
			this.name = name;
			setLinkParam("toolbar", name);
		}
		
		/**
		 * Gets the ToolbarModel name.
		 * @return Returns a name.
		 */ 
		public String getName()
		{
			return name;
		}
		
		/**
		 * Sets the language.
		 * @param lang
		 */
		public void setLanguage(String lang) 
		{
			setLinkParam("lang", lang);
		}
		
		/**
		 * Copies customizable links from other model.
		 * @param toolbar Model to be copied.
		 */
		public void copyLinks(ToolbarModel toolbar)
		{
			Iterator<Hash<Object>> it = toolbar.links.iterator();
			while (it.hasNext())
			{
				Hash<Object> link = it.next();
				
				// Each link hash is copied so that rebuildLinkUrls, which writes "url" into it,
				// leaves the source model's links alone; the values themselves are shared.
				Hash<Object> h = new Hash<Object>();
				Iterator<String> it2 = link.keys();
				while (it2.hasNext())
				{
					String s = it2.next();
					h.set(s, link.get(s));
				}
				addLink(h);
			}
		}

		/** Copies tabs, links and start to this. */
		public void fill(ToolbarModel toolbar)
		{
			tabsShown = toolbar.tabsShown;

			// Tabs are appended to any existing ones, each rebuilt with this model as owner;
			// addTab may switch tabsShown back on after the copy above.
			Iterator<Tab> it = toolbar.tabs.iterator();
			Tab tab;
			while (it.hasNext())
			{
				tab = Tab.getNewInstance(it.next(), this);
				addTab(tab);
			}
			copyLinks(toolbar);
			// Concatenating an empty array yields a copy, so later pushes here do not reach the
			// source model.
			toggledActionsAtStart = toolbar.toggledActionsAtStart.concat(new Array<String>());
			untoggledActionsAtStart = toolbar.untoggledActionsAtStart.concat(new Array<String>());
			paramsAtStart = new Hash<String>();
			Iterator<String> keys = toolbar.paramsAtStart.keys();
			String s;
			while (keys.hasNext())
			{
				s = keys.next();
				paramsAtStart.set(s, toolbar.paramsAtStart.get(s));
			}
			topAttributes = new Hash<String>();
			keys = toolbar.topAttributes.keys();
			while (keys.hasNext())
			{
				s = keys.next();
				topAttributes.set(s, toolbar.topAttributes.get(s));
			}
		}
		
		/** Empties all the components. This method resets the toolbar content. */
		public void empty()
		{
			// Clearing the index makes getComponents rebuild it from the new tabs. Listeners,
			// name, direction, tabsShown and link parameters survive.
			components = null;
			contextTabs = new Array<Tab>();
			links = new Array<Hash<Object>>();
			tabs = new Array<Tab>();
			selectedTabIndex = -1;
			toggledActionsAtStart = new Array<String>();
			untoggledActionsAtStart = new Array<String>();
			paramsAtStart = new Hash<String>();
			topAttributes = new Hash<String>();
		}

		/**
		 * Adds a context tab.
		 * @param tab <code>Tab</code> instance to be added.
		 * @see ToolbarModel#tabs
		 */
		public void addContextTab(Tab tab)
		{
			contextTabs.push(tab);
			if (notificationsEnabled)
			{
				Iterator<ToolbarListener> it = listeners.iterator();
				while (it.hasNext())
				{
					it.next().contextTabAdded(this, tab);
				}
			}
			// Context tabs are numbered after the basic tabs; with no basic tabs, index 0 resolves
			// to the first context tab.
			if (selectedTabIndex == -1)
			{
				selectTab(0);
			}
		}
		
		/**
		 * Adds a hash to links array.
		 * @param link Hash to be added.
		 * @see ToolbarModel#links
		 */
		public void addLink(Hash<Object> link)
		{
			links.push(link);
			rebuildLinkUrls();
		}
		
		/**
		 * Adds a listener.
		 * @param listener The listener to be added.
		 * @see ToolbarListener
		 */
		public void addToolbarListener(ToolbarListener listener)
		{
			listeners.push(listener);
		}
		
		/**
		 * Adds a tab.
		 * @param tab <code>Tab</code> instance to be added.
		 * @see ToolbarModel#tabs
		 */
		public void addTab(Tab tab)
		{
			tabs.push(tab);
			if (selectedTabIndex == -1)
			{
				selectTab(0);
			}
			// Here tabsShown is only switched on, once a second tab arrives; addTabAtIndex
			// recomputes it instead.
			if (tabs.Length > 1)
			{
				tabsShown = true;
			}
		}
		
		/**
		 * Adds a tab at an specific index.
		 * @param tab The tab to be added.
		 * @param index The position where the tab has to be added.
		 */
		public void addTabAtIndex(Tab tab, int index)
		{
			tabs.insert(index, tab);

			if (selectedTabIndex == -1)
			{
				selectTab(0);
			}
			
			tabsShown = tabs.Length > 1;
		}
		
		/**
		 * Fires a component event.
		 * @param component The component fired.
		 */
		public void fireComponent(Component component)
		{
			if (!notificationsEnabled)
			{
				return;
			}

			Iterator<ToolbarListener> it = listeners.iterator();
			while (it.hasNext())
			{
				it.next().componentFired(this, component);
			}
		}

		/**
		 * Returns the components, ordered by the component's semantic. If the function
		 * is called for the first time, it initializes the hash. After that, everytime
		 * is called it returns the hash calculated the first time.
		 * @return A hash with the associations between semantic ids and components.
		 */
		private Hash<Array<Component>> getComponents()
		{
			// Built once, from basic tabs only; tabs added later are not indexed until empty()
			// clears it. Each section contributes both its normal and its extra components.
			if (components == null)
			{
				components = new Hash<Array<Component>>();
				Iterator<Tab> it1 = tabs.iterator();
				while (it1.hasNext())
				{
					Tab tab = it1.next();
					int sectionsCount = tab.panel.getNumberOfSections();
					for (int i = 0; i < sectionsCount; i++)
					{
						Section section = tab.panel.getSection(i);
						parseComponentsBySection(section, false);
						parseComponentsBySection(section, true);
					}
				}
			}
			return components;
		}
		
		/**
		 * Returns the components with a specific semantic.
		 * @param action The action of the components required.
		 * @return The list of components.
		 */
		public Array<Component> getComponentsByAction(String action)
		{
			Array<Component> l = getComponents().get(action);
			if (l == null)
			{
				// Unknown actions get a fresh empty array, so callers can iterate without a null
				// check.
				return new Array<Component>();
			}
			return l;
		}
		
		/**
		 * Gets a list with all the active tabs.
		 * @return An array with the active tabs.
		 * @see ToolbarModel#contextTabs
		 */
		public Array<Tab> getContextTabs()
		{
			return contextTabs;
		}

		/**
		 * Gets an array with all the customizable links.
		 * @return An array with the customizable links.
		 * @see ToolbarModel#links
		 */		
		public Array<Hash<Object>> getLinks()
		{
			return links;
		}
		
		/**
		 * Gets the toolbar basic tabs.
		 * @return An array with the basic toolbar tabs.
		 * @see ToolbarModel#tabs
		 */
		public Array<Tab> getTabs()
		{
			return tabs;
		}
		
		/**
		 * Notifies a reset.
		 */
		public void notifyReset()
		{
			if (!notificationsEnabled)
			{
				return;
			}
			
			Iterator<ToolbarListener> it = listeners.iterator();
			while (it.hasNext())
			{
				it.next().toolbarReseted(this);
			}
		}
		
		/**
		 * Parses given section and adds it to components.
		 * This function introduces components in the main component
		 * array associated by action id
		 * @param section A toolbar section.
		 * @param extra If needs to be parse the normal panel data or the extra one.
		 * @see ToolbarModel#getComponents()
		 */
		private void parseComponentsBySection(Section section, bool extra)
		{
			// Called while getComponents is building, so this returns the hash under construction
			// rather than recursing. Components without an action id are not indexed.
			Hash<Array<Component>> components = getComponents();
			int count = section.getNumberOfComponents(extra);
			for (int k = 0; k < count; k++)
			{
				Component component = section.getComponent(k, extra);
				if (component != null && component.action.id != null)
				{
					Array<Component> l = components.get(component.action.id);
					if (l == null)
					{
						l = new Array<Component>();
						components.set(component.action.id, l);
					}
					l.push(component);
				}
			}
		}
		
		/**
		 * Removes all contextual tabs.
		 * @see ToolbarModel#contextTabs
		 */
		public void removeContextTabs()
		{
			// A selected context tab is first moved to the last basic tab; with no basic tabs
			// selectTab(-1) does nothing.
			int ns = tabs.Length;
			if (selectedTabIndex >= ns)
			{
				selectTab(ns - 1);
			}
			
			// Pops from the end so each tabRemoved receives the combined index of the tab just
			// removed: with 3 basic and 2 context tabs, 4 then 3.
			for (int i = ns + contextTabs.Length - 1; i >= ns; --i)
			{
				contextTabs.pop();
				if (notificationsEnabled)
				{
					Iterator<ToolbarListener> it = listeners.iterator();
					while (it.hasNext())
					{
						it.next().tabRemoved(this, i);
					}
				}
			}
		}
		
		/**
		 * Removes all links from array.
		 * @see ToolbarModel#links.
		 */
		public void removeLinks()
		{
			links = new Array<Hash<Object>>();
		}

		/** Selects a new tab given an index and a direction. */
		public void selectVisibleTab(int index, bool left)
		{
			int length = tabs.Length;
			int walk = left ? -1 : 1;
			// Clamps into range, then walks toward the given side past hidden tabs. With
			// visibility [yes, no, no], index 2 leftwards selects 0; rightwards runs off the end
			// and the selection is unchanged.
			index = IntegerTools.clamp(index, 0, length - 1);
			while (index >= 0 && index < length && !tabs[index].visible)
			{
				index += walk;
			}
			if (index >= 0 && index < length)
			{
				selectTab(index);
			}
		}
		
		/**
		 * Selects tab.
		 * @param index
		 */
		public void selectTab(int index)
		{
			if (index < 0)
			{
				return;
			}
			// A hidden target is replaced by the nearest visible tab to its left, then to its
			// right, then by the first context tab; if none exists the selection stays.
			if (index < tabs.Length && !tabs[index].visible)
			{
				int i = index - 1;
				while (i >= 0 && !tabs[i].visible)
				{
					i--;
				}
				if (i < 0)
				{
					i = index + 1;
					while (i < tabs.Length && !tabs[i].visible)
					{
						i++;
					}
					if (i >= tabs.Length)
					{
						if (contextTabs.Length > 0)
						{
							i = tabs.Length;
						}
						else
						{
							return;
						}
					}
				}
				index = i;
			}
			// A disabled target leaves the selection unchanged and sends no notification.
			if (index < tabs.Length)
			{
				if (!tabs[index].enabled)
				{
					return;
				}
			}
			else
			{
				if (!contextTabs[index - tabs.Length].enabled)
				{
					return;
				}
			}
			// Listeners receive the previous index, which is -1 on the first selection.
			int lastIndex = selectedTabIndex;
			selectedTabIndex = index;
			if (notificationsEnabled && index >= 0)
			{
				Iterator<ToolbarListener> it = listeners.iterator();
				while (it.hasNext())
				{
					it.next().tabChanged(this, lastIndex, selectedTabIndex);
				}
			}
		}

		/**
		 * Sets one or more action components status.
		 * @param action The action id to be updated.
		 * @param enabled The new value of the status.
		 */		
		public void setActionEnabled(String action, bool enabled)
		{
			Iterator<Component> it = getComponentsByAction(action).iterator();
			while (it.hasNext())
			{
				it.next().setEnabled(enabled);
			}
		}
		
		/**
		 * Sets one or more action components value.
		 * @param action The action id to be updated.
		 * @param value The new value of the status.
		 */
		public void setActionValue(String action, String value) 
		{
			Iterator<Component> it = getComponentsByAction(action).iterator();
			while (it.hasNext())
			{
				it.next().setValue(value);
			}
		}
		
		/**
		 * Sets one or more action components toggle status.
		 * @param action The action id to be updated.
		 * @param toggled True toggles the components, otherwise unselects.
		 */
		public void setActionToggled(String action, bool toggled)
		{
			// Each component registered under the action is cast to Button; any other kind throws
			// InvalidCastException.
			Iterator<Component> it = getComponentsByAction(action).iterator();
			while (it.hasNext())
			{
				(((Button) it.next()))
					.setToggled(toggled);
			}
		}
		
		/**
		 * Updates component status.
		 * @param component The component to be updated.
		 */
		public void updateComponent(Component component)
		{
			if (!notificationsEnabled)
			{
				return;
			}
			
			Iterator<ToolbarListener> it = listeners.iterator();
			while (it.hasNext())
			{
				it.next().componentUpdated(this, component);
			}
			
		}
		
		/**
		 * Updates tab.
		 * @param tab The tab to be updated.
		 */
		public void updateTab(Tab tab)
		{
			if (!notificationsEnabled)
			{
				return;
			}

			// With notifications off, this fallback to tab 0 is skipped as well.
			if (!tab.enabled && tabs[selectedTabIndex] == tab) 
			{
				selectTab(0);
			}
			
			for (int i = tabs.Length - 1; i >= 0; --i)
			{
				if (tabs[i] == tab)
				{
					Iterator<ToolbarListener> it = listeners.iterator();
					while (it.hasNext())
					{
						it.next().tabUpdated(this, i);
					}
					break;
				}
			}
		}
		
		/**
		 * Determines whether tabs are shown.
		 * @return Returns true if tabs has to be shown.
		 */
		public bool areTabsShown()
		{
			return tabsShown;
		}
		
		/**
		 * Sets layout direction.
		 * @param ltr if layout is ltr or rtl.
		 * @param force force to overwrite properties.
		 */
		public void setDirection(bool ltr, bool force)
		{
			// Runs on an actual change or when forced; only indexed components' buttons and basic
			// tabs are updated, and ltr is stored last.
			if (this.ltr != ltr || force == true)
			{
				Iterator<String> it = getComponents().keys();
				
				while (it.hasNext())
				{
					Iterator<Component> it2 = getComponents().get(it.next()).iterator();
					while (it2.hasNext())
					{
						Button b = (it2.next()).getButton();
						if (b != null)
						{
							b.setDirection(ltr);
						}
					}
				}
				
				Iterator<Tab> it3 = tabs.iterator();
				while (it3.hasNext())
				{
					it3.next().setDirection(ltr);
				}
				
				this.ltr = ltr;
			}		
		}
		
		/**
		 * Sets the visibiliy for sections that contain a given context
		 * @param context The context we want to show/hide.
		 * @param visible Determines if it will be shown or hidden.
		 */
		public void setSectionVisibilityByContext(String context, bool visible)
		{
			for (int i = tabs.Length - 1; i >= 0; --i)
			{
				Tab tab = tabs[i];
				for (int j = tab.panel.getNumberOfSections() - 1; j >= 0; j--)
				{
					Section section = tab.panel.getSection(j);
					// context must not be null; sections with a null context never match.
					// Listeners are notified here even when notificationsEnabled is false.
					if (context.Equals(section.context))
					{
						section.visible = visible;
						Iterator<ToolbarListener> it1 = listeners.iterator();
						while (it1.hasNext()) 
						{
							it1.next().sectionUpdated(this, i, j);
						}
					}
				}
				// Every basic tab is re-enabled, whether or not one of its sections matched.
				tab.setEnabled(true);
			}
		}
		
		/**
		 * Adds an action id to this model.
		 * @param id The action id to be added.
		 */
		public void toggleActionAtStart(String id)
		{
			toggledActionsAtStart.push(id);
		}
		
		/**
		 * Adds an action id to this model.
		 * @param id The action id to be added.
		 */
		public void untoggleActionAtStart(String id)
		{
			untoggledActionsAtStart.push(id);
		}
		
		/**
		 * Sets a parameter in the parameter hash.
		 * @param key Key of the parameter to be added.
		 * @param value Value of the parameter to be added.
		 */
		public void setParamAtStart(String key, String value)
		{
			paramsAtStart.set(key, value);
		}
		
		/**
		 * Sets a parameter in the top attributes hash.
		 * @param key Key of the parameter to be added.
		 * @param value Value of the parameter to be added.
		 */
		public void setTopAttribute(String key, String value)
		{
			topAttributes.set(key, value);
		}
		
		/**
		 * Returns parameters at starts
		 * @return Parameters at start.
		 */
		public Hash<String> getParamsAtStart()
		{
			return paramsAtStart;
		}
		
		
		/**
		 * Returns the parameters at the top attributes.
		 * @return Attributes at top.
		 */
		public Hash<String> getTopAttributes()
		{
			return topAttributes;
		}
		
		/**
		 * Returns toggled actions at the start.
		 * @return Toggled actions at the start.
		 */
		public Array<String> getToggledActionsAtStart()
		{
			return toggledActionsAtStart;
		}
		
		/**
		 * Returns untoggled actions at the start.
		 * @return Untoggled actions at the start.
		 */
		public Array<String> getUntoggledActionsAtStart()
		{
			return untoggledActionsAtStart;
		}
		
		public void setLinkParam(String param, String value)
		{
			// An unchanged value returns early, keeping the cached query string.
			if (linkUrlParameters.exists(param) && (linkUrlParameters.get(param).Equals(value))) return;
			linkUrlParameters.set(param, value);
			linkUrlQueryString = null;
			rebuildLinkUrls();
		}
		
		private void rebuildLinkUrls()
		{
			// The query string is rebuilt only when stale, in the key order of the hash; keys and
			// values are URL-encoded.
			if (linkUrlQueryString == null)
			{
				Iterator<String> it = linkUrlParameters.keys();
				bool first = true;
				linkUrlQueryString = "";
				while (it.hasNext())
				{
					String q = first ? "" : "&", key = it.next(), value = linkUrlParameters.get(key);
					linkUrlQueryString = linkUrlQueryString + q + StringTools.urlEncode(key) + "=" + StringTools.urlEncode(value);
					first = false;
				}
			}
			Iterator<Hash<Object>> linkIterator = links.iterator();
			while (linkIterator.hasNext())
			{
				Hash<Object> link = linkIterator.next();
				String url = (String) link.get("baseUrl");
				// Every link needs a "baseUrl" string. With base "help" and lang=es, url becomes
				// "help?lang=es"; a base already holding '?' is joined with '&'.
				String q = url.IndexOf("?") >= 0 ? "&" : "?";
				link.set("url", url + q + linkUrlQueryString);
			}
		}
		
		/// <summary>
		/// Shared by all models and read only by the constructor, so models built earlier keep
		/// their language.
		/// </summary>
		public static void setInitialLanguage(String lang)
		{
			initialLanguage = lang;
		}
	}
}
