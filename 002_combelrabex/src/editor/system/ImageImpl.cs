/*
 * Wraps a 32-bit ARGB System.Drawing bitmap as an ImageInterface with a remembered background
 * colour. clearWithColor fills the bitmap and records that colour, isBackground tests pixels
 * against it, and subImage carries it to the crop. Before encoding PNG, save turns background
 * pixels fully transparent when the cleared colour had zero alpha.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using com.belrabex.javaEditor;
using com.belrabex.std;
using com.belrabex.util.graphics;

namespace com.belrabex.editor.system
{
    public class ImageImpl : ImageInterface
    {
        Bitmap bi;

        Graphics g;
        /// <summary>
        /// Opaque background colour set by clearWithColor. Images that are not cleared keep 0, so
        /// isBackground then matches only fully transparent black.
        /// </summary>
        int backColor;
        bool backColorIsTransparent;
        public ImageImpl(int w, int h)
        {
            bi = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            init();
        }

        public ImageImpl(Bitmap bi)
        {
            this.bi = bi;
            g = Graphics.FromImage(bi);
        }

        public ImageImpl(Bitmap bi, Graphics g)
        {
            this.bi = bi;
            this.g = g;
        }

        private void init()
        {
            g = Graphics.FromImage(this.bi);
        }

        public int getWidth()
        {
            return bi.Width;
        }

        public int getHeight()
        {
            return bi.Height;
        }

        public int getRGB(int x, int y)
        {
            return bi.GetPixel(x, y).ToArgb();
        }

        public void setRGB(int x, int y, int rgb)
        {
            bi.SetPixel(x, y, Color.FromArgb(rgb));
        }

        public void clearWithColor(int color)
        {
            // Zero alpha marks the background transparent. Example: 0x00ffffff sets the flag and
            // stores 0xffffffff, so the bitmap is painted opaque white and only save makes it
            // transparent.
            backColorIsTransparent = ((color & (0xff << 24)) == 0);

            long rgbTemp = color;
            rgbTemp |= 0xff000000L; // background is stored fully opaque
            backColor = (int)rgbTemp;
            Color c = Color.FromArgb(backColor);

            for (int x = 0; x < bi.Width; x++)
            {
                for (int y = 0; y < bi.Height; y++)
                {
                    bi.SetPixel(x, y, c);
                }
            }

        }

        public com.belrabex.util.graphics.ClientGraphicsContext getClientGraphics()
        {
            return new CSharpClientGraphicsContext(g);
        }
        public Bitmap getBitmap()
        {
            return bi;
        }

        public com.belrabex.util.graphics.ImageInterface subImage(int x, int y, int w, int h)
        {
            Bitmap resultBi = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            Graphics resultg = Graphics.FromImage(resultBi);
            // Filling with the background first means any part of the requested rectangle outside
            // the source, such as one from a negative crop offset, reads as background.
            resultg.FillRectangle(new SolidBrush(Color.FromArgb(backColor)), 0, 0, w, h);
            resultg.DrawImage(bi, -x, -y);

            ImageImpl output = new ImageImpl(resultBi, resultg);
            output.backColor = this.backColor;
            output.backColorIsTransparent = this.backColorIsTransparent;

            return output;
        }

        public com.belrabex.std.Bytes save(String fmt)
        {
            // The transparency pass changes this bitmap in place, so background pixels stay
            // transparent after saving; the encoding is always PNG.
            if (backColorIsTransparent)
            {
                setTransparency();
            }

            MemoryStream os = new MemoryStream();
            bi.Save(os, ImageFormat.Png);
            return Bytes.ofData(os.ToArray());
        }

        public void destroy()
        {
        }

        /// <summary>
        /// Replaces every pixel equal to the stored background with fully transparent black;
        /// antialiased edge pixels that differ keep their colour.
        /// </summary>
        private void setTransparency()
        {
            Color transparentc = Color.FromArgb(0);
            for (int x = 0; x < bi.Width; x++)
            {
                for (int y = 0; y < bi.Height; y++)
                {
                    if (bi.GetPixel(x, y).ToArgb() == backColor)
                    {
                        bi.SetPixel(x, y, transparentc);
                    }
                }
            }
        }

        public bool isBackground(int x, int y)
        {
            return (getRGB(x, y) == backColor);
        }

        public ClientGraphicsContext2D getClientGraphics2D()
        {
            return null;
        }
    }
}
