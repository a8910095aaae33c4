/*
 * Builds editor toolbar models out of generic node trees, and rebuilds existing toolbars from XML
 * modification strings. A node is a hash in the shape that xmlToHash produces: "n" holds the node
 * name, "a" an attribute hash, "c" an array of child nodes and "m" raw markup. createToolbar loads
 * a translation table, optionally replaces the font list, then has parseToolbar walk tabs, panels
 * and sections. Each widget it meets becomes a component bound to an Action from the table built
 * by parseActions. inheritToolbar instead empties a toolbar, optionally refills it from a
 * registered toolbar, then adds, removes or moves tabs and components copied from the registered
 * "general" toolbar. Every member is static, and the only shared state is the read-only list of
 * toggleable commands.
 */
using System;
using com.belrabex.editor.toolbar;
using com.belrabex.std;
using com.belrabex.system;
using com.belrabex.util.json;
using com.belrabex.util.type;
using com.belrabex.util.xml;

namespace com.belrabex.editor
{
    /// <summary>
    /// Stateless factory: callers pass the action table, image factory and translation table into
    /// every call instead of keeping them in fields.
    /// </summary>
    public class ModelFactory
    {
        // Buttons with this command attribute will act as toggles
        static readonly Array<string> TOGGLEABLE_BUTTONS = Arrays.fromCSV("bold,italic,autoItalic,mtext,rtl,arabicIndicNumbers,easternArabicIndicNumbers,matrixSolidLine,matrixDashLine,equalColWidth,equalRowHeight,alignLeft,alignCenter,alignRight,alignRelation,alignDecimal,alignRowsTop,alignRowsBottom,alignRowsCenter,alignRowsBaseline,alignRowsAxis,forceLigature,stackCharAlignLeft,stackCharAlignCenter,stackCharAlignRight,carryLocationN,carryLocationS,carryLocationE,carryLocationW,carryLocationNE,carryLocationNW,carryLocationSE,carryLocationSW,stretchy,setDisplay,autoDigitSeparatorsAsMN,forceDigitSeparatorsAsMN,fenceVerticalAlignBaseline,fenceVerticalAlignMiddleBaseline,fenceVerticalAlignMiddle");

        /// <summary>
        /// A missing "c" child list becomes an empty array, so callers can iterate it without a
        /// null check. A value of any other type makes the cast throw InvalidCastException.
        /// </summary>
        private static Array<object> castToArray(object objectInstance)
        {
            if (objectInstance == null)
                return new Array<object>();
            else
                return (Array<object>) objectInstance;
        }

        /// <summary>
        /// A node with no "a" entry gets an empty attribute hash, so attribute lookups need no
        /// separate null check.
        /// </summary>
        private static Hash<object> castToHash(object objectInstance)
        {
            if (objectInstance == null)
                return new Hash<object>();
            else
                return (Hash<object>) objectInstance;
        }

        /// <summary>
        /// Unlike the two casts above, null is passed through, so callers test for an absent
        /// attribute with == null.
        /// </summary>
        private static string castToString(object objectInstance)
        {
            if (objectInstance == null)
                return null;
            else
                return (string) objectInstance;
        }

        /// <summary>
        /// Consumes the iterator and keeps, in document order, each node whose attribute equals
        /// attributeValue. The comparison calls attributeValue.Equals, so attributeValue must not
        /// be null, and a node lacking the attribute never matches.
        /// </summary>
        private static Array<object> getElementsByAttributeValue(Iterator<object> i, string attributeName, string attributeValue)
        {
            Array<object> a = new Array<object>();
            while (i.hasNext())
            {
                Hash<object> h = castToHash(i.next());
                Hash<object> aa = castToHash(h.get("a"));
                if (attributeValue.Equals(aa.get(attributeName)))
                {
                    a.push(h);
                }
            }
            return a;
        }

        /// <summary>
        /// Keeps, in order, the nodes whose "n" equals name, so index 0 of the result is the first
        /// matching child in the document.
        /// </summary>
        private static Array<object> getElementsByName(Iterator<object> i, string name)
        {
            Array<object> a = new Array<object>();
            while (i.hasNext())
            {
                Hash<object> h = castToHash(i.next());
                if (name.Equals(h.get("n")))
                {
                    a.push(h);
                }
            }
            return a;
        }

        /// <summary>
        /// A button comes in one of two forms. With an "action" attribute it refers to an entry in
        /// the action table, or to a bare command of that name when no entry exists. Without one,
        /// it is an inline insertion button whose inserted text comes from a "content" attribute or
        /// a "content" child node. The button is toggleable exactly when its action's command is in
        /// TOGGLEABLE_BUTTONS.
        /// </summary>
        private static Button createButton(ToolbarModel toolbar, Hash<object> buttonDefinition, Hash<Action> actionList, ImageFactory imageFactory, Hash<string> translation)
        {
            Hash<object> attributes = castToHash(buttonDefinition.get("a"));
            string actionId = castToString(attributes.get("action"));
            Image icon = null;
            Image iconRTL = null;
            Action action = null;
            string description = null;
            if (actionId != null)
            {
                // The table entry itself is used, not a copy, so every button that refers to the
                // same id shares one Action object.
                action = actionList.get(actionId);
                if (action == null)
                {
                    /*
					 * if the action is not in the toolbar configuration file, we
					 * create a command and the text item is used as the command.
					 */
                    action = new Action(actionId, actionId);
                }
                // Button description
                description = castToString(attributes.get("description"));
                if (description == null)
                {
                    // Fallback chain for the description: explicit attribute, then the action's
                    // description, then the id itself. The result is then translated. For example,
                    // an unlisted "bold" with no description ends up as the translation of "bold",
                    // or as "bold" itself when the table has no such key.
                    description = action.description != null ? action.description : actionId;
                }
                description = translate(description, translation);
                // Button icon
                Array<object> content = castToArray(buttonDefinition.get("c"));
                Array<object> graphicsElements = getElementsByName(content.iterator(), "icon");
                // LTR icon, in order of preference: the first "icon" child of the button, then the
                // icon defined on the action, then an icon synthesised from the action id.
                if (graphicsElements.Length > 0)
                {
                    icon = getImage(castToHash(graphicsElements[0]), imageFactory, true, false);
                }
                else if (getActionIcon(action, true, imageFactory) != null)
                {
                    icon = getActionIcon(action, true, imageFactory);
                }
                else
                {
                    // The synthesised node has the same shape xmlToHash would give <icon
                    // src="actionId"/>. It has no "m" entry, so getImage resolves it by src alone.
                    Hash<object> elementDefinition = new Hash<object>();
                    elementDefinition.set("n", "icon");
                    Hash<object> attributesElDefinition = new Hash<object>();
                    attributesElDefinition.set("src", actionId);
                    elementDefinition.set("a", attributesElDefinition);
                    icon = getImage(elementDefinition, imageFactory, true, false);
                }

                // RTL icon candidates are an explicit "iconRTL" child and the action's RTL
                // definition. Both pass ltr=false, so getImage prefixes "rtl_" to the src; an
                // iconRTL child with src "undo" is looked up as "rtl_undo".
                Array<object> graphicsElementsRTL = getElementsByName(content.iterator(), "iconRTL");
                if (graphicsElementsRTL.Length > 0)
                {
                    iconRTL = getImage(castToHash(graphicsElementsRTL[0]), imageFactory, false, false);
                }
                else if (getActionIcon(action, false, imageFactory) != null)
                {
                    iconRTL = getActionIcon(action, false, imageFactory);
                }
                // Last resort, tried only when an LTR icon exists. It passes true for
                // returnNullIfNotFound, so iconRTL may stay null when the factory has no "rtl_"
                // image for this id.
                if (iconRTL == null && icon != null)
                {
                    iconRTL = imageFactory.getImageBySrc("rtl_" + actionId, true);
                }
            }
            else
            {
                // Inline insertion button: the Action is built here from the node instead of being
                // taken from the action table.
                description = castToString(attributes.get("description"));
                string content = castToString(attributes.get("content"));
                bool needsMathMLTag = true;
                Array<object> actionDefinition = castToArray(buttonDefinition.get("c"));
                // Without a content attribute, the markup of the first "content" child is
                // inserted, and needsMathMLTag stays true.
                if (content == null)
                { // It's a content node
                    Array<object> contentNode = getElementsByName(actionDefinition.iterator(), "content");
                    if (contentNode.Length == 0)
                    {
                        throw new Error("There is not content associated with the button with description \"" + description + "\".");
                    }
                    content = castToString(castToHash(contentNode[0]).get("m"));
                }
                else
                { // it's a mathml-type button
                    // With a content attribute and a mathvariant, the escaped text is wrapped in
                    // an mi element. For example, content "x" with mathvariant "bold" becomes <mi
                    // mathvariant="bold">x</mi>. Without a mathvariant the attribute text is
                    // inserted as is, and isMathML is false.
                    string mathvariant = castToString(attributes.get("mathvariant"));
                    if (mathvariant != null)
                    {
                        content = "<mi mathvariant=\"" + mathvariant + "\">" + WXmlUtils.htmlEscape(content) + "</mi>";
                    }
                    else
                    {
                        needsMathMLTag = false;
                    }
                }
                // The content string serves as both the action id and the table key. The action is
                // also stored back into the shared table, so a later inline button with identical
                // content is stored under the same key.
                action = new Action(content, "insertion");
                actionList.set(content, action);
                action.content = content;
                action.isMathML = needsMathMLTag;
                // An explicit description is translated. Otherwise the content is used only when
                // the translation table has it as a key, so the description can remain null.
                if (description != null)
                {
                    description = translate(description, translation);
                }
                else if (translation.exists(content))
                {
                    description = translate(content, translation);
                }
                action.description = description;
                // Only the LTR caret offset is read here; the "offsetRTL" attribute is not
                // consulted for inline buttons.
                string caretOffset = castToString(attributes.get("offset"));
                if (caretOffset != null)
                {
                    action.caretOffset = Std.parseInt(caretOffset);
                }
                // Button icon
                Array<object> graphicsElements = getElementsByName(actionDefinition.iterator(), "icon");
                // Inline buttons must have an "icon" child. Both directions are taken from that
                // same child, and the RTL lookup passes true for returnNullIfNotFound, so iconRTL
                // is null when no "rtl_" variant exists.
                if (graphicsElements.Length == 0)
                {
                    throw new Error("There is not icon associated with the button with description \"" + description + "\".");
                }
                icon = getImage(castToHash(graphicsElements[0]), imageFactory, true, false);
                iconRTL = getImage(castToHash(graphicsElements[0]), imageFactory, false, true);
            }
            Button button = new Button(toolbar, description, icon);
            button.iconRTL = iconRTL;
            button.action = action;
            // For inline buttons the command is "insertion", which is not in the list, so they are
            // never toggleable. A synthesised Action(actionId, actionId) uses the id as its
            // command, so an unlisted "bold" still toggles.
            button.toggleable = TOGGLEABLE_BUTTONS.contains(action.command);
            return button;
        }

        /// <summary>
        /// Matrix buttons require an "action" attribute. Icon preference: first "icon" child, then
        /// the action's icon definition, then an icon synthesised from the action id. Only the LTR
        /// icon is handed to MatrixButton.
        /// </summary>
        private static MatrixButton createMatrixButton(ToolbarModel toolbar, Hash<object> matrixButtonDefinition, Hash<Action> actionList, ImageFactory imageFactory, Hash<string> translation)
        {
            Hash<object> attributes = castToHash(matrixButtonDefinition.get("a"));
            string actionId = castToString(attributes.get("action"));
            if (actionId == null)
            {
                throw new Error("There is a matrix button widget without an \"action\" attribute.");
            }
            Action action = actionList.get(actionId);
            if (action == null)
            {
                action = new Action(actionId, actionId);
            }
            // The flag is set on the table entry itself when the id was found, so it shows through
            // every later lookup of that id.
            action.isMatrixAction = true;

            String description = castToString(attributes.get("description"));
            if (description == null)
            {
                description = actionId;
            }
            description = translate(description, translation);
            Image icon = null;
            Image iconRTL = null;
            Array<object> matrixDefinition = castToArray(matrixButtonDefinition.get("c"));
            Array<object> icons = getElementsByName(matrixDefinition.iterator(), "icon");
            if (icons.Length == 0)
            {
                if (getActionIcon(action, true, imageFactory) == null)
                {
                    Hash<object> elementDefinition = new Hash<object>();
                    elementDefinition.set("n", "icon");
                    Hash<object> attributesElDefinition = new Hash<object>();
                    attributesElDefinition.set("src", actionId);
                    elementDefinition.set("a", attributesElDefinition);
                    icon = getImage(elementDefinition, imageFactory, true, false);
                    iconRTL = getImage(elementDefinition, imageFactory, false, true);
                }
                else
                {
                    icon = getActionIcon(action, true, imageFactory);
                    iconRTL = getActionIcon(action, false, imageFactory);
                }
            }
            else
            {
                icon = getImage(castToHash(icons[0]), imageFactory, true, false);
                iconRTL = getImage(castToHash(icons[0]), imageFactory, false, true);
            }
            MatrixButton matrixButton = new MatrixButton(toolbar, action, description, icon);
            return matrixButton;
        }

        /// <summary>
        /// Color choosers need an "action" attribute, take their description like the other
        /// widgets, and carry no icon.
        /// </summary>
        private static ColorChooser createColorChooser(ToolbarModel toolbar, Hash<object> colorChooserDefinition, Hash<Action> actionList, Hash<string> translation)
        {
            Hash<object> attributes = castToHash(colorChooserDefinition.get("a"));
            string actionId = castToString(attributes.get("action"));
            if (actionId == null)
            {
                throw new Error("There is a color chooser widget without an \"action\" attribute.");
            }
            Action action = actionList.get(actionId);
            if (action == null)
            {
                action = new Action(actionId, actionId);
            }
            string description = castToString(attributes.get("description"));
            if (description == null)
            {
                description = actionId;
            }
            description = translate(description, translation);
            string defaultColor = castToString(attributes.get("default"));
            // A missing "default" attribute gives black as the starting color.
            if (defaultColor == null)
            {
                defaultColor = "#000000";
            }
            ColorChooser colorChooser = new ColorChooser(toolbar, action, description, defaultColor);
            return colorChooser;
        }

        /// <summary>
        /// Same structure as createColorChooser; a missing "default" attribute becomes the empty
        /// string.
        /// </summary>
        private static UnicodeChooser createUnicodeChooser(ToolbarModel toolbar, Hash<object> unicodeChooserDefinition, Hash<Action> actionList, Hash<string> translation)
        {
            Hash<object> attributes = castToHash(unicodeChooserDefinition.get("a"));
            string actionId = castToString(attributes.get("action"));
            if (actionId == null)
            {
                throw new Error("There is a unicode chooser widget without an \"action\" attribute.");
            }
            Action action = actionList.get(actionId);
            if (action == null)
            {
                action = new Action(actionId, actionId);
            }
            string description = castToString(attributes.get("description"));
            if (description == null)
            {
                description = actionId;
            }
            description = translate(description, translation);
            string defaultValue = castToString(attributes.get("default"));
            if (defaultValue == null)
            {
                defaultValue = "";
            }
            UnicodeChooser unicodeChooser = new UnicodeChooser(toolbar, action, description, defaultValue);
            return unicodeChooser;
        }

        /// <summary>
        /// Links are not components: the result is a plain hash with the keys "description",
        /// "baseUrl", "url" and "icon", which ToolbarModel.addLink receives.
        /// </summary>
        private static Hash<object> createLink(Hash<object> linkDefinition, ImageFactory imageFactory, Hash<string> translation)
        {
            Image icon = null;
            Hash<object> attributes = castToHash(linkDefinition.get("a"));
            string linkDescription = castToString(attributes.get("description"));
            // The description may be absent; translate returns null for a null key, so the error
            // messages below may then print "null".
            linkDescription = translate(linkDescription, translation);
            string url = castToString(attributes.get("url"));
            if (url == null)
            {
                throw new Error("The link with description \"" + linkDescription + "\" has not an URL.");
            }
            Array<object> children = castToArray(linkDefinition.get("c"));
            Array<object> graphicsElements = getElementsByName(children.iterator(), "icon");
            // An icon child is required, and the error text reuses the button wording even though
            // this node is a link.
            if (graphicsElements.Length == 0)
            {
                throw new Error("There is not icon associated with the button with description \"" + linkDescription +
                                "\".");
            }
            icon = getImage(castToHash(graphicsElements[0]), imageFactory, true, false);
            Hash<object> link = new Hash<object>();
            // "baseUrl" and "url" both start out as the same URL string.
            link.set("description", linkDescription);
            link.set("baseUrl", url);
            link.set("url", url);
            link.set("icon", icon);
            return link;
        }

        /// <summary>
        /// The select's icon comes from an "icon" attribute holding a src string, not from an
        /// "icon" child node. Its options come from the child nodes, every one of which must be an
        /// "option" with an "id". The "selected" attribute is passed through unchecked and may be
        /// null.
        /// </summary>
        private static Select createSelect(ToolbarModel toolbar, Hash<object> selectDefinition, Hash<Action> actionList, ImageFactory imageFactory, Hash<string> translation)
        {
            Hash<object> attributes = castToHash(selectDefinition.get("a"));
            string actionId = castToString(attributes.get("action"));
            if (actionId == null)
            {
                throw new Error("There is a select widget without an \"action\" attribute.");
            }
            Action action = actionList.get(actionId);
            if (action == null)
            {
                action = new Action(actionId, actionId);
            }
            string description = castToString(attributes.get("description"));
            if (description == null)
            {
                description = actionId;
            }
            description = translate(description, translation);
            string iconDefinition = castToString(attributes.get("icon"));
            Image icon = null;
            if (iconDefinition != null)
            {
                Hash<object> elementDefinition = new Hash<object>();
                elementDefinition.set("n", "icon");
                Hash<object> attributesElDefinition = new Hash<object>();
                attributesElDefinition.set("src", iconDefinition);
                elementDefinition.set("a", attributesElDefinition);
                icon = getImage(elementDefinition, imageFactory, true, false);
            }
            string selected = castToString(attributes.get("selected"));
            // The values map option ids to labels; a label defaults to its id.
            Hash<string> values = new SortedHash<string>();

            Iterator<object> i = castToArray(selectDefinition.get("c")).iterator();
            // The empty case must be checked before the loop, because the loop would otherwise end
            // quietly with no options.
            if (!i.hasNext())
            {
                throw new Error("There is a select node with no options.");
            }
            while (i.hasNext())
            {
                Hash<object> option = castToHash(i.next());
                string node = castToString(option.get("n"));
                if (node.Equals("option"))
                {
                    Hash<object> optionAttributes = castToHash(option.get("a"));
                    string value = castToString(optionAttributes.get("id"));
                    if (value == null)
                    {
                        throw new Error("There is an option node without the \"id\" attribute.");
                    }
                    string label = castToString(optionAttributes.get("label"));
                    if (label == null)
                    {
                        label = value;
                    }
                    // Options are keyed by id, so two options with the same id go under one key.
                    values.set(value, label);
                }
                else
                {
                    throw new Error("Unknown node \"" + node + "\".");
                }
            }
            Select select = new Select(toolbar, action, description, icon, values, selected);
            return select;
        }

        /// <summary>
        /// Searches toolbar, then panels, then sections, then selects in document order, and
        /// returns the first select whose action is "setFontFamily", or null. The node returned
        /// lives inside toolbarDefinition, so changing it changes the definition itself.
        /// </summary>
        private static Hash<object> getFontSelector(Hash<object> toolbarDefinition)
        {
            Array<object> toolbarChildren = castToArray(toolbarDefinition.get("c"));
            Iterator<object> iPanel = getElementsByName(toolbarChildren.iterator(), "panel").iterator();
            while (iPanel.hasNext())
            {
                Hash<object> panel = castToHash(iPanel.next());
                Array<object> panelChildren = castToArray(panel.get("c"));
                Iterator<object> iSection = getElementsByName(panelChildren.iterator(), "section").iterator();
                while (iSection.hasNext())
                {
                    Hash<object> section = castToHash(iSection.next());
                    Array<object> sectionChildren = castToArray(section.get("c"));
                    Iterator<object> iSelect = getElementsByName(sectionChildren.iterator(), "select").iterator();
                    while (iSelect.hasNext())
                    {
                        Hash<object> select = castToHash(iSelect.next());
                        Hash<object> selectAttributes = castToHash(select.get("a"));
                        if ("setFontFamily".Equals(castToString(selectAttributes.get("action"))))
                        {
                            return select;
                        }
                    }
                }
            }
            return null;
        }

        private static void replaceFontList(Hash<object> toolbarDefinition, string stringFontsDefinition)
        {
            if (stringFontsDefinition != null)
            {
                // The string must decode to a JSON array of objects, each with an "id" and an
                // optional "label".
                object fonts = JSon.decode(stringFontsDefinition);
                Iterator<object> i = JSon.getArray(fonts).iterator();
                Array<object> content = new Array<object>();
                // Every supplied font becomes an option node of the same shape createSelect reads.
                // The option list of the font select is then replaced in place, which means the
                // caller's definition hash is permanently changed.
                bool inheritFound = false;
                while (i.hasNext())
                {
                    Hash<object> font = JSon.getHash(i.next());
                    string id = castToString(font.get("id"));
                    string label = castToString(font.get("label"));
                    Hash<object> options = new Hash<object>();
                    options.set("id", id);
                    if (label == null)
                    {
                        label = id;
                    }
                    options.set("label", label);
                    Hash<object> option = new Hash<object>();
                    option.set("n", "option");
                    option.set("a", options);
                    // Each "inherit" entry is inserted at index 0, so with several of them the
                    // last one ends up first. For example, fonts Arial then inherit give the
                    // options [inherit, Arial].
                    if (id.Equals("inherit"))
                    { // Inherit goes always first
                        inheritFound = true;
                        content.insert(0, option);
                    }
                    else
                    {
                        content.push(option);
                    }
                }
                // Fonts are replaced only after all options are built, so a malformed entry that
                // throws leaves the definition untouched.
                Hash<object> selector = getFontSelector(toolbarDefinition);
                if (!inheritFound)
                { // Content is the inherit option
                    // When the supplied list has no "inherit", the select's current first option
                    // is kept and placed ahead of the supplied fonts.
                    content.insert(0, castToArray(selector.get("c"))[0]);
                }
                selector.set("c", content);
            }
        }

        /// <summary>
        /// Entry point for hash definitions. Parameters may be null, in which case English is used
        /// and the font list is left alone.
        /// </summary>
        public static ToolbarModel createToolbar(Hash<object> toolbarDefinition, Hash<Action> actionList, ImageFactory imageFactory, Hash<string> parameters)
        {
            string language = "en";
            if (parameters != null && parameters.exists("language"))
            {
                language = parameters.get("language");
            }
            // The translation is loaded before parsing, because every widget translates its
            // description while it is being created.
            Hash<string> translation = loadTranslation(language);
            if (parameters != null)
            {
                // The fonts must be swapped before parseToolbar runs, because createSelect reads
                // the options from the definition.
                string stringFontsDefinition = parameters.get("fonts");
                if (stringFontsDefinition != null)
                {
                    replaceFontList(toolbarDefinition, stringFontsDefinition);
                }
            }
            ToolbarModel toolbar = new ToolbarModel();
            parseToolbar(toolbar, toolbarDefinition, actionList, imageFactory, translation);
            // The language is recorded only after parsing succeeds; an exception during parsing
            // leaves the new model unreturned.
            toolbar.setLanguage(language);
            return toolbar;
        }

        /// <summary>
        /// Converts the XML to the node-hash shape, then builds the toolbar exactly as
        /// createToolbar does.
        /// </summary>
        public static ToolbarModel createToolbarFromXML(Xml xmlToolbarDefinition, Hash<Action> actionList, ImageFactory imageFactory, Hash<string> parameters)
        {
            Hash<object> toolbarDefinition = xmlToHash(xmlToolbarDefinition);
            return createToolbar(toolbarDefinition, actionList, imageFactory, parameters);
        }

        /// <summary>
        /// Resolves an icon node to an Image through the factory. A non-null src takes precedence,
        /// and the icon's markup is attached to the image found. Without a src, the image is looked
        /// up by the markup alone. For RTL, ltr is false: the markup gets dir="rtl" and the src
        /// gets an "rtl_" prefix.
        /// </summary>
        private static Image getImage(Hash<object> iconDefinition, ImageFactory imageFactory, bool ltr, bool returnNullIfNotFound)
        {
            string src = castToString(castToHash(iconDefinition.get("a")).get("src"));
            // Markup that is only whitespace counts as absent.
            string mathml = castToString(iconDefinition.get("m"));
            if (mathml != null)
            {
                mathml = mathml.Trim();
                if (mathml.Length == 0)
                {
                    mathml = null;
                }
            }
            if (!ltr)
            {
                // Insert dir="rtl" and remove the eventual "/" at the end of the string.
                if (mathml != null && StringTools.StartsWith(mathml, "<"))
                {
                    // Locates the end of the first tag; IndexOf returns -1 when there is no ">",
                    // and then nothing is inserted.
                    int closingTag = mathml.IndexOf(">");
                    // The dir attribute is inserted only when the first tag does not already
                    // contain one. Other tags are never inspected.
                    if (closingTag > 0 && mathml.Substring(0, closingTag).IndexOf(" dir=\"") < 0)
                    {
                        // Self-closing tags keep their slash. For "<mspace/>", closingTag moves
                        // from 8 to 7 and the result is "<mspace dir=\"rtl\"/>". For "<mi>x</mi>",
                        // closingTag is 3 and the result is "<mi dir=\"rtl\">x</mi>".
                        if (mathml.Substring(closingTag - 1, 1).Equals("/"))
                        {
                            closingTag--;
                        }
                        mathml = mathml.Substring(0, (closingTag - 0)) + " dir=\"rtl\"" +
                                 mathml.Substring(closingTag, (mathml.Length - closingTag));
                    }
                }
                // Try to find a specific RTL source if "src" is not null.
                if (src != null && !StringTools.StartsWith(src, "rtl_"))
                {
                    // The prefix is skipped when already present, so a src of "rtl_undo" is not
                    // turned into "rtl_rtl_undo".
                    src = "rtl_" + src;
                }
            }
            if (src != null)
            {
                // With returnNullIfNotFound false, whatever the factory does for an unknown src is
                // returned unchanged.
                Image image = imageFactory.getImageBySrc(src, returnNullIfNotFound);
                if (image != null)
                {
                    image.mathml = mathml;
                }
                return image;
            }
            // This runs only without a src, and mathml may be null here too when the node had no
            // usable markup.
            return imageFactory.getImageByMathML(mathml);
        }

        /// <summary>
        /// Loads "lang/&lt;language&gt;.xml" and returns a key-to-text map. A missing file falls
        /// back to English, and a missing English file gives an empty map. When the root names a
        /// "base" language, that language is loaded first and this file's entries then override it.
        /// For example, a file with base="en" starts from the English table and replaces only the
        /// keys it redefines.
        /// </summary>
        public static Hash<string> loadTranslation(string language)
        {
            ResourceLoader resourceLoader = new ResourceLoader();
            string content = resourceLoader.loadResource("lang/" + language + ".xml");
            if (content == null)
            {
                // The language is compared with "en" to end the fallback; without this check a
                // missing English file would recurse forever.
                if (language.Equals("en"))
                {
                    return new Hash<string>();
                }
                else
                {
                    return loadTranslation("en");
                }
            }
            else
            {
                Xml document = WXmlUtils.parseXML(content);
                Xml root = WXmlUtils.getDocumentElement(document);
                string baseLanguage = WXmlUtils.getAttribute(root, "base");
                Hash<string> t = baseLanguage == null ? new Hash<string>() : loadTranslation(baseLanguage);
                // Only direct "t" children of the root are read; each maps its "k" attribute to
                // its "v" attribute, and any other element is ignored.
                Iterator<Xml> i = root.elements();
                while (i.hasNext())
                {
                    Xml element = i.next();
                    if (element.nodeName.Equals("t"))
                    {
                        t.set(WXmlUtils.getAttribute(element, "k"), WXmlUtils.getAttribute(element, "v"));
                    }
                }
                return t;
            }
        }

        /// <summary>
        /// Builds the action table from a node tree. Each "action" child needs an "id"; other
        /// children are ignored. The icon nodes are stored as raw definitions and only turned into
        /// images later, by getActionIcon.
        /// </summary>
        public static Hash<Action> parseActions(Hash<object> actionListDefinition)
        {
            Hash<Action> actions = new Hash<Action>();
            Iterator<object> i = castToArray(actionListDefinition.get("c")).iterator();
            while (i.hasNext())
            {
                Hash<object> action = castToHash(i.next());
                if (action.get("n").Equals("action"))
                {
                    Hash<object> attributes = castToHash(action.get("a"));
                    string id = castToString(attributes.get("id"));
                    if (id == null)
                    {
                        throw new Error("There is an action without the \"id\" attribute.");
                    }
                    string description = castToString(attributes.get("description"));
                    string content = null;
                    string contentRTL = null;
                    Hash<object> icon = null;
                    Hash<object> iconRTL = null;
                    // When a child kind repeats, the variable is overwritten, so the last
                    // "content", "contentRTL", "icon" or "iconRTL" wins.
                    Iterator<object> children = castToArray(action.get("c")).iterator();
                    while (children.hasNext())
                    {
                        Hash<object> child = castToHash(children.next());
                        string node = castToString(child.get("n"));
                        if (node.Equals("content"))
                        {
                            content = castToString(child.get("m"));
                        }
                        else if (node.Equals("contentRTL"))
                        {
                            contentRTL = castToString(child.get("m"));
                        }
                        else if (node.Equals("icon"))
                        {
                            icon = child;
                        }
                        else if (node.Equals("iconRTL"))
                        {
                            iconRTL = child;
                        }
                    }
                    string command = castToString(attributes.get("command"));
                    // Without an explicit command, an action with content becomes an insertion,
                    // and one without content uses its id as the command. That id-as-command is
                    // what TOGGLEABLE_BUTTONS is matched against.
                    if (command == null)
                    {
                        if (content != null)
                        {
                            command = "insertion";
                        }
                        else
                        {
                            command = id;
                        }
                    }
                    string display = castToString(attributes.get("display"));
                    Action act = new Action(id, command);
                    act.description = description;
                    act.iconDefinition = icon;
                    act.iconRTLDefinition = iconRTL;
                    act.display = display;
                    // Content and offsets are read only for insertion actions. An explicit
                    // "insertion" command with no content throws.
                    if (command.Equals("insertion"))
                    {
                        if (content == null)
                        {
                            throw new Error("There is no content associated to the action \"" + attributes.get("id") + "\".");
                        }
                        act.content = content;
                        act.contentRTL = contentRTL;
                        // "offset" sets both directions, and "offsetRTL" then overrides only the
                        // RTL one. For example, offset="2" with offsetRTL="1" gives caretOffset 2
                        // and caretOffsetRTL 1.
                        string caretOffset = castToString(attributes.get("offset"));
                        if (caretOffset != null)
                        {
                            int caretOffsetInt = Std.parseInt(caretOffset);
                            act.caretOffset = caretOffsetInt;
                            act.caretOffsetRTL = caretOffsetInt;
                        }
                        string caretOffsetRTL = castToString(attributes.get("offsetRTL"));
                        if (caretOffsetRTL != null)
                        {
                            act.caretOffsetRTL = Std.parseInt(caretOffsetRTL);
                        }
                    }
                    // A duplicate id goes under the same key as the earlier action.
                    actions.set(id, act);
                }
            }
            return actions;
        }

        /// <summary>
        /// Returns null when the action has no definition for the requested direction. Otherwise
        /// getImage is called with ltr unchanged, so the RTL definition's src also receives the
        /// "rtl_" prefix.
        /// </summary>
        private static Image getActionIcon(Action action, bool ltr, ImageFactory imageFactory)
        {
            if (ltr)
            {
                if (action.iconDefinition == null)
                {
                    return null;
                }
                else
                {
                    return getImage(action.iconDefinition, imageFactory, ltr, false);
                }
            }
            else
            {
                if (action.iconRTLDefinition == null)
                {
                    return null;
                }
                else
                {
                    return getImage(action.iconRTLDefinition, imageFactory, ltr, false);
                }
            }
        }

        /// <summary>
        /// Converts the XML to the node-hash shape, then parses it as parseActions does.
        /// </summary>
        public static Hash<Action> parseActionsFromXML(Xml xmlActionListDefinition)
        {
            Hash<object> actionListDefinition = xmlToHash(xmlActionListDefinition);
            return parseActions(actionListDefinition);
        }

        /// <summary>
        /// Adds one component per child node, in order, to the main list of the section, or to its
        /// extra list when extra is true. Disabled widgets are still created and added, only marked
        /// invisible. An "extra" node is recognised only at the top level; it adjusts the section's
        /// extra layout and rows, then recurses into the same section with extra true. A nested
        /// "extra" therefore falls through to the unknown-node error.
        /// </summary>
        private static void parseSection(ToolbarModel toolbar, Section section, Hash<object> sectionDefinition, Hash<Action> actionList, ImageFactory imageManager, bool extra, bool showDisabled, Hash<string> translation)
        {
            Iterator<object> i = castToArray(sectionDefinition.get("c")).iterator();
            while (i.hasNext())
            {
                Hash<object> child = castToHash(i.next());
                Hash<object> attributes = castToHash(child.get("a"));
                string node = castToString(child.get("n"));
                // showDisabled forces everything visible; otherwise only the exact string "false"
                // hides a widget.
                bool enabled = showDisabled || !"false".Equals(attributes.get("enabled"));
                if (node.Equals("button"))
                {
                    Button button = createButton(toolbar, child, actionList, imageManager, translation);
                    button.visible = enabled;
                    section.addComponent(button, extra);
                }
                else if (node.Equals("select"))
                {
                    Select select = createSelect(toolbar, child, actionList, imageManager, translation);
                    select.visible = enabled;
                    section.addComponent(select, extra);
                }
                else if (node.Equals("colorChooser"))
                {
                    ColorChooser colorChooser = createColorChooser(toolbar, child, actionList, translation);
                    colorChooser.visible = enabled;
                    section.addComponent(colorChooser, extra);
                }
                else if (node.Equals("unicodeChooser"))
                {
                    UnicodeChooser unicodeChooser = createUnicodeChooser(toolbar, child, actionList, translation);
                    unicodeChooser.visible = enabled;
                    section.addComponent(unicodeChooser, extra);
                }
                else if (node.Equals("matrixButton"))
                {
                    MatrixButton matrix = createMatrixButton(toolbar, child, actionList, imageManager, translation);
                    matrix.visible = enabled;
                    section.addComponent(matrix, extra);
                }
                else if (node.Equals("empty"))
                {
                    // A null entry serves as an empty slot; the lookup and removal loops below
                    // skip null components.
                    section.addComponent(null, extra);
                }
                else if ((extra == false) && node.Equals("extra"))
                {
                    object layout = attributes.get("layout");
                    if (layout != null)
                    {
                        // Any layout value other than "horizontal" selects the vertical layout.
                        if (layout.Equals("horizontal"))
                            section.extraLayout = Section.HORIZONTAL_LAYOUT;
                        else
                            section.extraLayout = Section.VERTICAL_LAYOUT;
                    }

                    object rows = attributes.get("rows");
                    if (rows != null)
                        section.extraRows = Std.parseInt(rows.ToString());

                    // The same Section object is passed on, so the extra children end up in its
                    // extra list rather than in a new section.
                    parseSection(toolbar, section, child, actionList, imageManager, true, showDisabled, translation);
                }
                else
                {
                    // Any other node name aborts the whole toolbar build.
                    throw new Error("Unknown node \"" + node + "\".");
                }
            }
        }

        /// <summary>
        /// Creates one tab, adds it to the toolbar, then fills the tab's panel from the panel
        /// definition named by the tab's "panel" attribute. Panels are looked up among the
        /// toolbar's top-level children, and the first one with a matching id is used. Two tabs
        /// that name the same panel each parse it again and get their own components.
        /// </summary>
        private static void parseTab(ToolbarModel toolbar, Hash<object> toolbarDefinition, Hash<object> tabDefinition, Hash<Action> actionList, ImageFactory imageFactory, bool enabled, bool showDisabled, Hash<string> translation)
        {
            Hash<object> attributes = castToHash(tabDefinition.get("a"));
            Array<object> children = castToArray(tabDefinition.get("c"));
            string id = castToString(attributes.get("id"));
            if (id == null)
            {
                throw new Error("There is a tab without an \"id\" attribute.");
            }
            string description = castToString(attributes.get("description"));
            if (description == null)
            {
                description = id;
            }
            description = translate(description, translation);

            Array<object> icons = getElementsByName(children.iterator(), "icon");
            Image icon = null;
            Image iconSelected = null;
            // The second "icon" child, if present, goes to the Tab's fifth constructor argument;
            // otherwise that argument reuses the first icon. Extra icons beyond two are ignored.
            if (icons.Length > 0)
            {
                icon = getImage(castToHash(icons[0]), imageFactory, true, false);
                if (icons.Length > 1)
                {
                    iconSelected = getImage(castToHash(icons[1]), imageFactory, true, false);
                }
                else
                {
                    iconSelected = icon;
                }
            }
            // RTL icons follow the same one-or-two pattern.
            Array<object> iconsRTL = getElementsByName(children.iterator(), "iconRTL");
            Image iconRTL = null;
            Image iconSelectedRTL = null;
            if (iconsRTL.Length > 0)
            {
                iconRTL = getImage(castToHash(iconsRTL[0]), imageFactory, true, false);
                if (iconsRTL.Length > 1)
                {
                    iconSelectedRTL = getImage(castToHash(iconsRTL[1]), imageFactory, true, false);
                }
                else
                {
                    iconSelectedRTL = iconRTL;
                }
            }

            // Panel id we use as a reference
            string panelRef = castToString(attributes.get("panel"));
            if (panelRef == null)
            {
                throw new Error("There is not panel associated with the tab \"" + description + "\".");
            }
            Array<object> toolbarChildren = castToArray(toolbarDefinition.get("c"));
            Array<object> panels = getElementsByAttributeValue(getElementsByName(toolbarChildren.iterator(), "panel").iterator(), "id", panelRef);
            if (panels.Length == 0)
            {
                throw new Error("Panel \"" + panelRef + "\" does not exist.");
            }
            Hash<object> panelDefinition = castToHash(panels[0]);
            Tab tab = new Tab(toolbar, id, description, icon, iconSelected);
            // The RTL icons are assigned only when present, leaving the Tab's own values
            // otherwise.
            if (iconRTL != null)
            {
                tab.selectedIconRTL = iconRTL;
            }
            if (iconSelectedRTL != null)
            {
                tab.unselectedIconRTL = iconSelectedRTL;
            }
            tab.visible = enabled;
            // The tab is registered before its panel is parsed; a parse error then throws with the
            // tab already in the toolbar.
            toolbar.addTab(tab);
            parseTabContent(toolbar, tab.panel, panelDefinition, actionList, imageFactory, showDisabled, translation);
        }

        /// <summary>
        /// Turns each "section" child of a panel into a Section that uses the same layout for its
        /// main and extra parts. The Section is added to the panel and then filled by parseSection.
        /// "disabled" children are skipped, and any other name throws.
        /// </summary>
        private static void parseTabContent(ToolbarModel toolbar, Panel panel, Hash<object> panelDefinition, Hash<Action> actionList, ImageFactory imageManager, bool showDisabled, Hash<string> translation)
        {
            // The panel's "rowsPerSection" replaces the default of 2. A section's own "rows"
            // attribute overrides either. For example, rowsPerSection="3" gives 3 rows to each
            // section without a rows attribute.
            int defaultRows = 2;
            Hash<object> attributes = castToHash(panelDefinition.get("a"));
            string rowsPerSection = castToString(attributes.get("rowsPerSection"));
            if (rowsPerSection != null)
            {
                defaultRows = Std.parseInt(rowsPerSection);
            }
            Iterator<object> i = castToArray(panelDefinition.get("c")).iterator();
            while (i.hasNext())
            {
                Hash<object> child = castToHash(i.next());
                string node = castToString(child.get("n"));
                if (node.Equals("disabled"))
                {
                    // still support the old syntax
                }
                else if (node.Equals("section"))
                {
                    Hash<object> sectionAttributes = castToHash(child.get("a"));
                    // this flags the layout for the section buttons
                    int sectionLayout = ("horizontal".Equals(sectionAttributes.get("layout")) ? Section.HORIZONTAL_LAYOUT : Section.VERTICAL_LAYOUT);
                    int rows = defaultRows;
                    string rowsAttr = castToString(sectionAttributes.get("rows"));
                    if (rowsAttr != null)
                    {
                        rows = Std.parseInt(rowsAttr);
                    }
                    Section section = new Section(sectionLayout, sectionLayout, rows);
                    // A hidden section is still built and filled; only its visible flag differs.
                    section.visible = showDisabled || !"false".Equals(sectionAttributes.get("enabled"));
                    section.context = castToString(sectionAttributes.get("context"));
                    panel.addSection(section);
                    parseSection(toolbar, section, child, actionList, imageManager, false, showDisabled, translation);
                }
                else
                {
                    throw new Error("Uknown node \"" + node + "\".");
                }
            }
        }

        /// <summary>
        /// Only "tab" and "link" children are handled here. Panels are reached only through the
        /// tabs that reference them, and other top-level nodes are skipped without error.
        /// </summary>
        private static void parseToolbar(ToolbarModel toolbar, Hash<object> toolbarDefinition, Hash<Action> actionList, ImageFactory imageFactory, Hash<string> translation)
        {
            // showDisabled is read from the definition hash itself, not from its "a" attribute
            // hash, and only the exact string "true" enables it.
            bool showDisabled = "true".Equals(toolbarDefinition.get("showDisabled"));
            Iterator<object> i = castToArray(toolbarDefinition.get("c")).iterator();
            while (i.hasNext())
            {
                Hash<object> content = castToHash(i.next());
                string node = castToString(content.get("n"));
                Hash<object> attributes = castToHash(content.get("a"));
                if (node.Equals("tab"))
                {
                    // A tab is enabled unless its "enabled" attribute is exactly "false", or
                    // showDisabled overrides that.
                    parseTab(toolbar, toolbarDefinition, content, actionList, imageFactory, showDisabled || !"false".Equals(attributes.get("enabled")), showDisabled, translation);
                }
                else if (node.Equals("link"))
                {
                    Hash<object> link = createLink(content, imageFactory, translation);
                    toolbar.addLink(link);
                }
            }
        }

        /// <summary>
        /// A null key gives null, and a key missing from the table comes back unchanged, so
        /// untranslated descriptions show their raw key.
        /// </summary>
        public static string translate(string key, Hash<string> translation)
        {
            if (key == null)
            {
                return null;
            }
            else
            {
                string result = translation.get(key);
                if (result == null)
                {
                    return key;
                }
                else
                {
                    return result;
                }
            }
        }

        /// <summary>
        /// Recursively converts an XML element into the node-hash shape used throughout this class.
        /// Attribute values are copied as strings.
        /// </summary>
        public static Hash<object> xmlToHash(Xml element)
        {
            Hash<object> r = new Hash<object>();
            r.set("n", element.nodeName);
            Hash<object> attributes = new Hash<object>();
            Iterator<string> attributeNames = element.attributes();
            while (attributeNames.hasNext())
            {
                string attributeName = attributeNames.next();
                attributes.set(attributeName, WXmlUtils.getAttribute(element, attributeName));
            }
            r.set("a", attributes);
            // For content and icon elements, whatever WXmlUtils.getElementContent returns is
            // stored under "m" and no "c" list is built. Their inner elements are kept as markup
            // instead of being converted to nodes.
            if (element.nodeName.Equals("content") || element.nodeName.Equals("contentRTL") || element.nodeName.Equals("icon") || element.nodeName.Equals("iconRTL"))
            {
                r.set("m", WXmlUtils.getElementContent(element));
            }
            else
            {
                Array<object> children = new Array<object>();
                Iterator<Xml> j = element.elements();
                while (j.hasNext())
                {
                    children.push(xmlToHash(j.next()));
                }
                r.set("c", children);
            }
            return r;
        }

        /// <summary>
        /// Rebuilds a toolbar from an XML modification string. The root's "ref" may name a
        /// registered toolbar to start from; otherwise the toolbar starts empty with the general
        /// links. Child elements are then applied in document order, so a tab must exist before a
        /// later node refers to it. An exception partway through leaves notifications disabled and
        /// the toolbar partly rebuilt.
        /// </summary>
        public static void inheritToolbar(EditorModel editorModel, ToolbarModel toolbar, string toolbarModificationString)
        {
            // Notifications stay off during the many edits below and are replaced at the end by a
            // single reset.
            toolbar.notificationsEnabled = false;
            Xml toolbarModification = WXmlUtils.parseXML(toolbarModificationString).firstElement();
            // The toolbar is emptied before anything else, so nothing from its previous content
            // survives unless the referenced toolbar brings it back.
            toolbar.empty();
            bool defaultToolbarFound = false;
            string reference = toolbarModification.get("ref");
            // The general toolbar is the source for copied tabs and components, and for the links
            // in the no-ref case.
            ToolbarModel generalToolbar = editorModel.registeredToolbars.get("general");
            if (reference != null && editorModel.toolbarExists(reference))
            {
                defaultToolbarFound = true;
                // When the ref exists, the toolbar copies it wholesale; the removeLinks flag is
                // applied only after that fill, because the fill brings the links with it.
                toolbar.fill(editorModel.registeredToolbars.get(reference));
                if ("true".Equals(toolbarModification.get("removeLinks")))
                {
                    toolbar.removeLinks();
                }
            }
            else if (!"true".Equals(toolbarModification.get("removeLinks")))
            {
                toolbar.copyLinks(generalToolbar);
            }

            Iterator<Xml> elements = toolbarModification.elements();
            // Becomes true whenever a removeTab or tab node refers to "contextual", which stops
            // the automatic contextual tab at the end. A removeTab with ref "contextual" therefore
            // keeps it out.
            bool contextualEnabled = false;
            while (elements.hasNext())
            {
                Xml element = elements.next();
                if ("removeTab".Equals(element.nodeName))
                {
                    string tabId = WXmlUtils.getAttribute(element, "ref");
                    if (tabId == null)
                    {
                        throw new Error("\"removeTab\" node without \"ref\" attribute.");
                    }
                    else if (tabId.Equals("contextual"))
                    {
                        contextualEnabled = true;
                    }
                    removeTab(toolbar, tabId);
                }
                else if ("tab".Equals(element.nodeName))
                {
                    bool defineNew = false;
                    string tabId = WXmlUtils.getAttribute(element, "ref");
                    if (tabId == null)
                    {
                        defineNew = true;
                        // Without "ref", the tab is defined anew under its "name", and addTab
                        // creates a blank tab instead of copying one.
                        tabId = WXmlUtils.getAttribute(element, "name");
                        if (tabId == null)
                        {
                            throw new Error("\"tab\" node without \"ref\" or \"name\" attribute.");
                        }
                    }
                    else if (tabId.Equals("contextual"))
                    {
                        contextualEnabled = true;
                    }
                    Tab t = addTab(toolbar, tabId, "true".Equals(element.get("empty")), WXmlUtils.getAttribute(element, "before"), generalToolbar, defineNew);
                    // Defaults of 2 rows and 2 extra rows apply to sections created for this tab
                    // unless the tab element overrides them.
                    int rows = 2;
                    string rowsAttr = element.get("rows");
                    if (rowsAttr != null)
                    {
                        rows = Std.parseInt(rowsAttr);
                    }
                    int extraRows = 2;
                    rowsAttr = element.get("extraRows");
                    if (rowsAttr != null)
                    {
                        extraRows = Std.parseInt(rowsAttr);
                    }
                    parseTabModification(toolbar, t, element, rows, extraRows, generalToolbar);
                }
                else if ("toggleItem".Equals(element.nodeName) || "untoggleItem".Equals(element.nodeName))
                {
                    string actionId = WXmlUtils.getAttribute(element, "ref");
                    if (actionId == null)
                    {
                        throw new Error("\"" + element.nodeName + "\" node without \"ref\" attribute.");
                    }
                    // The ref is checked against the toggleable command list; anything else throws
                    // instead of being ignored.
                    if (TOGGLEABLE_BUTTONS.contains(actionId))
                    {
                        if ("toggleItem".Equals(element.nodeName))
                        {
                            toolbar.toggleActionAtStart(actionId);
                        }
                        else
                        {
                            toolbar.untoggleActionAtStart(actionId);
                        }
                    }
                    else
                    {
                        throw new Error("\"" + actionId + "\" is not toggleable.");
                    }
                }
                else if ("setParam".Equals(element.nodeName))
                {
                    // Name and value are passed through as read, including null for a missing
                    // attribute.
                    string name = WXmlUtils.getAttribute(element, "name");
                    string value = WXmlUtils.getAttribute(element, "value");
                    toolbar.setParamAtStart(name, value);
                }
                else if ("topAttribute".Equals(element.nodeName))
                {
                    string name = WXmlUtils.getAttribute(element, "name");
                    string value = WXmlUtils.getAttribute(element, "value");
                    toolbar.setTopAttribute(name, value);
                }
                else
                {
                    throw new Error("Unknown node \"" + element.nodeName + "\".");
                }
            }
            string showTabs = toolbarModification.get("showTabs");
            if (showTabs != null)
            {
                // With an explicit "showTabs", only "true" shows the tabs. Without it, the tab
                // strip is shown when more than one tab remains after all edits.
                toolbar.tabsShown = showTabs.Equals("true");
            }
            else
            {
                toolbar.tabsShown = (toolbar.getTabs().Length > 1);
            }

            // The contextual tab is added automatically only when no referenced toolbar was used,
            // no node mentioned "contextual", and tabs are shown. It is copied from the general
            // toolbar and appended at the end, so it throws if the general toolbar has no such
            // tab.
            if (!defaultToolbarFound && !contextualEnabled && toolbar.tabsShown)
            { // Automatically add the contextual tab
                addTab(toolbar, "contextual", false, null, generalToolbar, false);
            }
            toolbar.notificationsEnabled = true;
            // One reset notification covers every change above; the first tab is selected after
            // it.
            toolbar.notifyReset();
            toolbar.selectTab(0);
        }

        /// <summary>
        /// Applies the children of a tab modification node in order. The supported children are
        /// removeItem, item or empty, createButton and section; any other child name is ignored
        /// rather than rejected. The rows and extraRows arguments are the tab-level defaults for
        /// sections created here.
        /// </summary>
        private static void parseTabModification(ToolbarModel toolbar, Tab tab, Xml tabModification, int rows, int extraRows, ToolbarModel generalToolbar)
        {
            Iterator<Xml> elements = tabModification.elements();
            while (elements.hasNext())
            {
                Xml element = elements.next();
                if (element.nodeName.Equals("removeItem"))
                {
                    string reference = WXmlUtils.getAttribute(element, "ref");
                    if (reference == null)
                    {
                        throw new Error("\"removeItem\" node without \"ref\" attribute.");
                    }
                    removeComponent(tab, reference);
                }
                else if (element.nodeName.Equals("item") || element.nodeName.Equals("empty"))
                {
                    // A null section lets addComponent pick the tab's last section, or create one
                    // when the tab has none.
                    parseItemDefinition(toolbar, tab, null, rows, extraRows, element, generalToolbar);
                }
                else if (element.nodeName.Equals("createButton"))
                {
                    parseCreateButtonDefinition(toolbar, tab, null, rows, extraRows, element, generalToolbar);
                }
                else if (element.nodeName.Equals("section"))
                {
                    int sectionLayout = ("horizontal".Equals(element.get("layout")) ? Section.HORIZONTAL_LAYOUT : Section.VERTICAL_LAYOUT);
                    string extraLayoutAttr = element.get("extraLayout");
                    // extraLayout follows the main layout unless the "extraLayout" attribute is
                    // given.
                    int extraLayout = sectionLayout;
                    if (extraLayoutAttr != null)
                    {
                        extraLayout = extraLayoutAttr.Equals("horizontal") ? Section.HORIZONTAL_LAYOUT : Section.VERTICAL_LAYOUT;
                    }
                    // Section-level rows and extraRows attributes override the tab-level values
                    // passed in.
                    int rows2 = rows;
                    string rowsAttr = element.get("rows");
                    if (rowsAttr != null)
                    {
                        rows2 = Std.parseInt(rowsAttr);
                    }
                    int extraRows2 = extraRows;
                    rowsAttr = element.get("extraRows");
                    if (rowsAttr != null)
                    {
                        extraRows2 = Std.parseInt(rowsAttr);
                    }

                    Section section = new Section(sectionLayout, extraLayout, rows2);
                    section.extraRows = extraRows2;
                    section.context = element.get("context");
                    string position = element.get("position");
                    if (position == null)
                    {
                        tab.panel.addSection(section);
                    }
                    else
                    {
                        int positionInt = Std.parseInt(position);
                        // position must name an existing slot, 0 to count-1. Appending needs the
                        // attribute left out; for example, with 3 sections, position 3 throws.
                        if (positionInt < 0 || positionInt >= tab.panel.getNumberOfSections())
                        {
                            throw new Error("Wrong position " + positionInt);
                        }
                        tab.panel.addSectionAtIndex(section, positionInt);
                    }
                    // The section is placed in the panel before its items are parsed, so its items
                    // are added to this new section.
                    parseSectionDefinition(toolbar, tab, section, element, generalToolbar);
                }
            }
        }

        /// <summary>
        /// Builds a new insertion button from attributes alone, without the general toolbar: "icon"
        /// is an image src, "title" the description, and the trimmed text of the last "content"
        /// child is the inserted content.
        /// </summary>
        private static void parseCreateButtonDefinition(ToolbarModel toolbar, Tab tab, Section section, int rows, int extraRows, Xml buttonDefinition, ToolbarModel generalToolbar)
        {
            string src = WXmlUtils.getAttribute(buttonDefinition, "icon");
            if (src == null)
            {
                throw new Error("\"createButton\" node without \"icon\" attribute.");
            }
            Button button = new Button(toolbar, WXmlUtils.getAttribute(buttonDefinition, "title"), new Image(src, -1, -1, -1, -1, null));
            button.visible = true;
            // The action id is null, so later removeItem or "before" references, which compare
            // action ids, never match this button.
            button.action = new Action(null, "insertion");
            button.action.isMathML = true;
            string caretOffset = WXmlUtils.getAttribute(buttonDefinition, "offset");
            if (caretOffset != null)
            {
                button.action.caretOffset = Std.parseInt(caretOffset);
            }
            string caretOffsetRTL = WXmlUtils.getAttribute(buttonDefinition, "offsetRTL");
            if (caretOffsetRTL != null)
            {
                button.action.caretOffsetRTL = Std.parseInt(caretOffsetRTL);
            }
            // Each "content" child overwrites the previous one, so the last one is used.
            Iterator<Xml> i = buttonDefinition.elements();
            while (i.hasNext())
            {
                Xml element = i.next();
                if (element.nodeName.Equals("content"))
                {
                    button.action.content = WXmlUtils.getElementContent(element).Trim();
                }
            }
            // A createButton node without a content child fails here, after the button has been
            // built but before it is placed.
            if (button.action.content == null)
            {
                throw new Error("\"createButton\" node without \"content\" child.");
            }
            bool extra = "true".Equals(buttonDefinition.get("extra"));
            string before = WXmlUtils.getAttribute(buttonDefinition, "before");
            // The button goes to the same placement logic as copied items.
            addComponent(toolbar, tab, button, extra, before, section, rows, extraRows, generalToolbar);
        }

        /// <summary>
        /// An "empty" node adds a null slot. An "item" node copies the component whose action id
        /// equals "ref" from the general toolbar. The tabs are searched in order, the sections from
        /// last to first, the main list before the extra list, and each list from its last
        /// component backwards. The first match found is copied.
        /// </summary>
        private static void parseItemDefinition(ToolbarModel toolbar, Tab tab, Section section, int rows, int extraRows, Xml itemDefinition, ToolbarModel generalToolbar)
        {
            string actionId = null;
            if (itemDefinition.nodeName.Equals("item"))
            {
                actionId = WXmlUtils.getAttribute(itemDefinition, "ref");
                if (actionId == null)
                {
                    throw new Error("\"item\" node without \"ref\" attribute or content.");
                }
            }
            Component newComponent = null;
            if (actionId != null)
            {
                Component component = null;
                Iterator<Tab> tabs = generalToolbar.getTabs().iterator();
                // Both loop conditions stop as soon as a component is found, so later tabs and
                // earlier sections are not searched.
                while (tabs.hasNext() && component == null)
                {
                    Tab actualTab = tabs.next();
                    for (int i = actualTab.panel.getNumberOfSections() - 1; i >= 0 && component == null; i--)
                    {
                        Section actualSection = actualTab.panel.getSection(i);
                        component = getComponentByActionId(actualSection, actionId, false);
                        if (component == null)
                        {
                            component = getComponentByActionId(actualSection, actionId, true);
                        }
                    }
                }
                if (component == null)
                {
                    throw new Error("Component with id \"" + actionId + "\" not found.");
                }
                // A copy is placed so the general toolbar's own component is left untouched. The
                // copy is always made visible, even when the original was hidden, and is
                // re-parented to the target toolbar.
                newComponent = component.copy();
                newComponent.visible = true;
                newComponent.parentToolbar = toolbar;
            }
            bool extra = "true".Equals(itemDefinition.get("extra"));
            string before = WXmlUtils.getAttribute(itemDefinition, "before");
            addComponent(toolbar, tab, newComponent, extra, before, section, rows, extraRows, generalToolbar);
        }

        /// <summary>
        /// Adds items and created buttons straight into the given section, using that section's
        /// rows as defaults. Other child names, including removeItem, are ignored here.
        /// </summary>
        private static void parseSectionDefinition(ToolbarModel toolbar, Tab tab, Section section, Xml sectionDefinition, ToolbarModel generalToolbar)
        {
            Iterator<Xml> elements = sectionDefinition.elements();
            while (elements.hasNext())
            {
                Xml element = elements.next();
                if (element.nodeName.Equals("item") || element.nodeName.Equals("empty"))
                {
                    parseItemDefinition(toolbar, tab, section, section.rows, section.extraRows, element, generalToolbar);
                }
                else if (element.nodeName.Equals("createButton"))
                {
                    parseCreateButtonDefinition(toolbar, tab, section, section.rows, section.extraRows, element, generalToolbar);
                }
            }
        }

        /// <summary>
        /// Without "before", the component is appended to the given section, or else to the tab's
        /// last section, and a vertical section is created when the tab has none. With "before",
        /// the section argument is not used: the component is inserted at the index of the
        /// referenced component, in the list chosen by extra.
        /// </summary>
        private static void addComponent(ToolbarModel toolbar, Tab tab, Component newComponent, bool extra, string before, Section section, int defaultRows, int defaultExtraRows, ToolbarModel generalToolbar)
        {
            if (before == null)
            {
                if (section == null)
                {
                    int numberOfSections = tab.panel.getNumberOfSections();
                    if (numberOfSections == 0)
                    {
                        section = new Section(Section.VERTICAL_LAYOUT, Section.VERTICAL_LAYOUT, defaultRows);
                        section.extraRows = defaultExtraRows;
                        tab.panel.addSection(section);
                    }
                    else
                    {
                        section = tab.panel.getSection(tab.panel.getNumberOfSections() - 1);
                    }
                }
                section.addComponent(newComponent, extra);
            }
            else
            {
                Section referencedSection = null;
                int index = 0;
                // Sections are searched from last to first and components from last to first, so
                // with duplicates the match closest to the end is used. For example, in [a, b, c]
                // with before="b", the index is 1.
                for (int i = tab.panel.getNumberOfSections() - 1; i >= 0 && referencedSection == null; i--)
                {
                    section = tab.panel.getSection(i);
                    for (int j = section.getNumberOfComponents(extra) - 1; j >= 0 && referencedSection == null; j--)
                    {
                        Component component = section.getComponent(j, extra);
                        if (component != null && component.action != null && before.Equals(component.action.id))
                        {
                            referencedSection = section;
                            index = j;
                        }
                    }
                }
                // A reference that matches nothing throws instead of appending at the end.
                if (referencedSection == null)
                {
                    throw new Error("Referenced component \"" + before + "\" not found.");
                }
                referencedSection.addComponentAtIndex(newComponent, index, extra);
            }
        }

        /// <summary>
        /// Returns the last component in the chosen list whose action id matches, or null. Null
        /// slots and components without an action are skipped.
        /// </summary>
        private static Component getComponentByActionId(Section section, string actionId, bool extra)
        {
            for (int i = section.getNumberOfComponents(extra) - 1; i >= 0; i--)
            {
                Component c = section.getComponent(i, extra);
                if (c != null && c.action != null && c.action.id.Equals(actionId))
                {
                    return c;
                }
            }
            return null;
        }

        /// <summary>
        /// Removes a single matching component: the one nearest the end, looking at sections from
        /// last to first and, within each, the main list before the extra list. A section left with
        /// nothing but empty slots in both lists is then removed. An id that matches nothing is
        /// silently ignored.
        /// </summary>
        private static void removeComponent(Tab tab, string actionId)
        {
            int i = tab.panel.getNumberOfSections() - 1;
            bool removed = false;
            Section section = null;
            while (i >= 0 && removed == false)
            {
                section = tab.panel.getSection(i);
                removed = removeComponentFromSection(section, actionId, false);
                // The short-circuit means the extra list is searched only when the main list had
                // no match. i stays on the section where the removal happened.
                removed = removed || removeComponentFromSection(section, actionId, true);
                if (removed == false)
                {
                    i--;
                }
            }
            if (removed)
            {
                // Count no greater than null count means only null slots remain. For example, main
                // [null, null] and an empty extra list give 2 <= 2 and 0 <= 0, so the section is
                // dropped.
                bool empty = (section.getNumberOfComponents(false) <= section.getNumberOfNullComponents(false));
                bool emptyExtra = (section.getNumberOfComponents(true) <= section.getNumberOfNullComponents(true));
                if (empty && emptyExtra)
                {
                    tab.panel.removeSection(i);
                }
            }
        }

        /// <summary>
        /// Removes the last matching component in the chosen list and reports whether one was
        /// found.
        /// </summary>
        private static bool removeComponentFromSection(Section section, string actionId, bool extra)
        {
            for (int i = section.getNumberOfComponents(extra) - 1; i >= 0; i--)
            {
                Component c = section.getComponent(i, extra);
                if (c != null && c.action != null && actionId.Equals(c.action.id))
                {
                    section.removeComponent(i, extra);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the tab with this id, making it if needed. An existing tab in this toolbar is
        /// made visible, and cleared when empty is true. Otherwise a blank tab is created
        /// (defineNew) or one is taken from the general toolbar, either fully copied or, when
        /// empty, with only its title and icons. With "before", the tab is placed ahead of the
        /// named tab instead of being appended.
        /// </summary>
        private static Tab addTab(ToolbarModel toolbar, string id, bool empty, string before, ToolbarModel generalToolbar, bool defineNew)
        {
            Tab tab = null;
            Iterator<Tab> i = toolbar.getTabs().iterator();
            while (i.hasNext() && tab == null)
            {
                Tab t = i.next();
                if (t.id.Equals(id))
                {
                    tab = t;
                    tab.visible = true;
                    if (empty)
                    {
                        tab.empty();
                    }
                }
            }
            if (tab == null)
            {
                if (defineNew)
                {
                    tab = new Tab(toolbar, id, id, null, null);
                }
                else
                {
                    i = generalToolbar.getTabs().iterator();
                    while (i.hasNext() && tab == null)
                    {
                        Tab t = i.next();
                        if (t.id.Equals(id))
                        {
                            if (empty)
                            {
                                // An empty copy keeps the general tab's title and LTR icons but
                                // none of its components.
                                tab = new Tab(toolbar, id, t.title, t.selectedIconLTR, t.unselectedIconLTR);
                            }
                            else
                            {
                                tab = Tab.getNewInstance(t, toolbar);
                            }
                            // The RTL icons are copied in both branches, because the empty
                            // branch's constructor takes only the LTR pair.
                            tab.selectedIconRTL = t.selectedIconRTL;
                            tab.unselectedIconRTL = t.unselectedIconRTL;
                        }
                    }
                    if (tab == null)
                    {
                        throw new Error("Tab \"" + id + "\" not found in the general toolbar specification.");
                    }
                }
                // New tabs are appended only when no "before" is given; the placement block below
                // inserts the others.
                if (before == null)
                {
                    toolbar.addTab(tab);
                }
            }
            else if (before != null)
            {
                // An existing tab is taken out first so that re-inserting it does not list it
                // twice. When before equals the tab's own id, the later search then fails and
                // throws.
                toolbar.getTabs().remove(tab);
            }
            if (before != null)
            {
                int index = 0;
                bool found = false;

                // The index counts tabs up to the first one whose id equals before; the tab is
                // inserted there, which places it ahead of that tab.
                i = toolbar.getTabs().iterator();
                while (i.hasNext())
                {
                    Tab element = i.next();
                    if (element.id.Equals(before))
                    {
                        found = true;
                        break;
                    }
                    index++;
                }
                if (!found)
                {
                    throw new Error("Referenced tab \"" + before + "\" does not exist.");
                }
                toolbar.addTabAtIndex(tab, index);
            }
            return tab;
        }

        /// <summary>
        /// Removes every tab with this id; an id that matches nothing leaves the toolbar unchanged
        /// without error.
        /// </summary>
        private static void removeTab(ToolbarModel toolbar, string tabId)
        {
            Array<Tab> t = toolbar.getTabs();
            for (int j = 0; j < t.Length; )
            {
                Tab tab = t[j];
                // Index j advances only past tabs that don't match; after a removal the same index
                // is read again.
                if (tab.id.Equals(tabId))
                {
                    toolbar.getTabs().remove(tab);
                }
                else
                {
                    j++;
                }
            }
        }
    }
}
