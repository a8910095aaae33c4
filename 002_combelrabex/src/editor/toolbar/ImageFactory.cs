/*
 * Builds two image lookup tables from a parsed definition, one keyed by src and one keyed by a
 * MathML hash. The constructor walks the root's children and reads single image nodes, and it
 * reads imageGroup nodes whose child images take the group's filePath. When a key is missing, a
 * lookup returns a new uncached Image with -1 bounds, built from the src or the MathML.
 */
using System;
using com.belrabex.std;
using com.belrabex.util.json;

namespace com.belrabex.editor.toolbar {
	public class ImageFactory {
		private Hash<Image> cachedMathMLImages;
		private Hash<Image> cachedSrcImages;
	
		public ImageFactory(Hash<Object> imageDefinition) {
			cachedMathMLImages = new Hash<Image>();
			cachedSrcImages = new Hash<Image>();
			// The definition uses short keys: n for the node name, a for attributes and c for
			// children. Nodes with other names are skipped.
			Iterator<Object> iterator = ((Array<Object>)(imageDefinition.get("c"))).iterator();
			while (iterator.hasNext()) {
				Hash<Object> node = (Hash<Object>)iterator.next();
				String nodeName = (String) node.get("n");
				if (nodeName.Equals("imageGroup")) {
					parseImageGroup(node);
				} else if (nodeName.Equals("image")) {
					parseImage(node);
				}
			}
		}
	
		public static ImageFactory getNewInstanceFromXML(Xml xmlImageDefinition) {
			if (xmlImageDefinition.nodeType != Xml.Element) {
				throw new Error("The root node at the images definition is not an Element.");
			}
			if (!xmlImageDefinition.nodeName.Equals("images")) {
				throw new Error("The root node at the image definition is \"" + xmlImageDefinition.nodeName + "\" instead of \"images\".");
			}
			// The XML root is checked first and then turned into the same hash form that the
			// constructor reads.
			return new ImageFactory(ModelFactory.xmlToHash(xmlImageDefinition));
		}
	
		private Image createImageFromMathML(String mathml) {
			return new Image(null, -1, -1, -1, -1, mathml);
		}
	
		private Image createImageFromSrc(String src) {
			return new Image(src, -1, -1, -1, -1, null);
		}
	
		public Image getImageByMathML(String mathml) {
			// The MathML is hashed with MD5 to match the mathmlHash keys loaded from the
			// definition.
			Image image = cachedMathMLImages.get(Md5.encode(mathml));
			if (image == null) {
				return createImageFromMathML(mathml);
			} else return image;
		}
	
		public bool existsImage(String src) {
			return cachedSrcImages.exists(src);
		}
	
		public Image getImageBySrc(String src, bool returnNullIfNotFound) {
			Image image = cachedSrcImages.get(src);
			if (image == null) {
				if (returnNullIfNotFound) {
					return null;
				} else return createImageFromSrc(src);
			} else return image;
		}
	
		private void parseImage(Hash<Object> node) {
			Hash<Object> attributes = (Hash<Object>)node.get("a");
			Object obj = attributes.get("src");
			Hash<Image> cachedImages = cachedSrcImages;
			// A node with src goes into the src table. Without src, mathmlHash is used, and a node
			// with neither is ignored.
			if (obj == null) {
				obj = attributes.get("mathmlHash");
				cachedImages = cachedMathMLImages;
			}
			if (obj != null) {
				String key = (String)obj;
				Object obj2 = attributes.get("filePath");
				if (obj2 == null) {
					throw new Error("Attribute \"filePath\" not found in a \"image\" node.");
				}
				String filePath = (string)obj2;
				Object obj3 = attributes.get("bounds");
				if (obj3 == null) {
					throw new Error("Attribute \"bounds\" not found in a \"image\" node.");
				}
				String boundsString = (string)obj3;
				Array<string> bounds = Std.Split(boundsString, ",");
				// bounds must hold exactly four comma-separated integers, such as "0,0,16,16",
				// which are passed in order to Image.
				if (bounds.Length != 4) {
					throw new Error("Wrong format for bounds \"" + boundsString + "\".");
				}
				Image image = new Image(filePath, Std.parseInt(bounds[0]), Std.parseInt(bounds[1]), Std.parseInt(bounds[2]), Std.parseInt(bounds[3]), null);
				cachedImages.set(key, image);
			}
		}
	
		private void parseImageGroup(Hash<Object> node) {
			String filePath = (String) ((Hash<Object>)node.get("a")).get("filePath");
			Iterator<Object> iterator = ((Array<Object>)(node.get("c"))).iterator();
			while (iterator.hasNext()) {
				Hash<Object> aChild = (Hash<Object>)iterator.next();
				if (aChild.get("n").Equals("image")) {
					((Hash<Object>)aChild.get("a")).set("filePath", filePath);
					parseImage(aChild);
				}
			}
		}
	}
}
