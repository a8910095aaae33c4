/*
 * Extends ImageForTest with two ways to draw onto its bi image: getAWTGraphics returns a
 * System.Drawing Graphics over it, and getGraphics wraps such a Graphics in a
 * CSharpClientGraphicsContext.
 */
using System.Drawing;
using System.Drawing.Imaging;


using com.belrabex.system;
using com.belrabex.util.geom;
using com.belrabex.util.type;
using System.Drawing.Drawing2D;
using com.belrabex.javaEditor;
using System.Reflection.Emit;
using com.belrabex.editor.services;
using com.belrabex.util.graphics;

using Bitmap = System.Drawing.Bitmap;
using Encoding = System.Text.Encoding;

namespace com.belrabex.editor.system {
    public class EditorImage : ImageForTest {
        public EditorImage() {
        }

	    /// <summary>
	    /// Each call creates a fresh context over bi, so drawing through any of them lands in the
	    /// same bitmap.
	    /// </summary>
	    public CSharpClientGraphicsContext getGraphics() {
		    return new CSharpClientGraphicsContext(getAWTGraphics());
	    }

	    public Graphics getAWTGraphics() {
		    return Graphics.FromImage(bi);
	    }
    }
}
