using System.IO;
using System.Drawing.Imaging;
using System.Drawing;
using com.belrabex.std;
using com.belrabex.util.graphics;

namespace com.belrabex.editor.system {
	public class ImageBuilder : com.belrabex.util.graphics.ImageBuilderInterface {

	    public com.belrabex.util.graphics.ImageInterface newImage(int w, int h) {
		    return new ImageImpl(w, h);
	    }

        public com.belrabex.util.graphics.ImageInterface load(Bytes b, string format){
            // The stream is closed right after creating the Bitmap, although GDI+ expects the
            // stream to stay open for the bitmap's lifetime.
            Stream stream = new MemoryStream(b.getData());
            Bitmap bmp = new Bitmap(stream, true);
            stream.Close();
            return new ImageImpl(bmp);
        }

        /// <summary>
        /// PNG is the only format reported.
        /// </summary>
        public string[] getFormats() {
            string[] formats = new string[1];
            formats[0] = "png";
            return formats;
        }
    }
}
