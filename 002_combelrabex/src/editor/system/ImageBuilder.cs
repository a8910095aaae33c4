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
            // GDI+ expects the stream to stay open for the source bitmap's lifetime, so the
            // bitmap is copied before the stream is closed.
            Stream stream = new MemoryStream(b.getData());
            Bitmap loaded = new Bitmap(stream, true);
            Bitmap bmp = new Bitmap(loaded);
            loaded.Dispose();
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
