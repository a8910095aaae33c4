/*
 * Renders MathML into SVG, PDF, EPS or PNG output through an editor model. Each public render
 * method builds a model with newEditor, loads the MathML and hands off to the matching FromEditor
 * method. That method recalculates layout against a format-specific graphics context, paints, and
 * can report width, height and baseline into the output dictionary. newEditor overwrites the
 * shared fields basePath, backgroundColor and embedFonts, which later FromEditor calls read, so a
 * FromEditor method called directly uses whatever the last newEditor left there. The PNG path also
 * handles zoom, autozoom, cropping around the baseline and overlays, then rewrites PNG chunks to
 * add resolution, baseline and MathML metadata.
 */
using System.Collections.Generic;

using com.belrabex.common;
using com.belrabex.std;
using com.belrabex.system;
using com.belrabex.util.css;
using com.belrabex.util.graphics;
using com.belrabex.util.type;
using com.belrabex.util.xml;

namespace com.belrabex.editor.services
{
    public class EditorServices : EditorServicesInterface
    {
        public static readonly double DEFAULT_DPI = 96.0;

        public static readonly string BASE_PATH_PARAMETER = "basepath";
        public static readonly string EMBED_FONTS_PARAMETER = "embedfonts";
        public static readonly string BACKGROUNDCOLOR_PARAMETER = "backgroundcolor";

        private static readonly int DEFAULT_AUTOZOOM_DIMENSION_LENGTH = 1500;
        /// <summary>
        /// 600 divided by 96, about 6.25: the default cap on the autozoom factor.
        /// </summary>
        private static readonly double DEFAULT_AUTOZOOM_MAX_ZOOM = 600.0 / DEFAULT_DPI;

        /// <summary>
        /// Chunk type codes compared against the type word read by changeMeta, which drops the PHYS
        /// kind, writes new chunks after IHDR and inserts a text chunk before IEND.
        /// </summary>
        private static readonly int PNG_CHUNK_TYPE_PHYS = 1883789683;
        private static readonly int PNG_CHUNK_TYPE_TEXT = 1950701684;
        private static readonly int PNG_CHUNK_TYPE_IHDR = 1229472850;
        private static readonly int PNG_CHUNK_TYPE_IEND = 1229278788;

        /// <summary>
        /// Image factory; every render method uses it to create the image whose graphics context
        /// does the layout.
        /// </summary>
        private ImageBuilderInterface bis;

        public string basePath;
        private string backgroundColor;
        public bool embedFonts;
        public EditorServices(ImageBuilderInterface bis) {
            this.bis = bis;
            basePath = null;
        }

        /// <summary>
        /// Folds the dpi parameter into zoom and writes the result back as the zoom parameter. A
        /// missing zoom counts as 1, a missing dpi leaves it unscaled, and maxZoom caps it.
        /// Example: zoom 2 and dpi 144 give 2*144/96 = 3, and a maxZoom of 2.5 lowers that to 2.5.
        /// </summary>
        private void parseZoomDPIRelation(EditorModelPrivateInterface editor)
        {
            // render_zoom = client_zoom * browser_dpi/96.0

            string zoom = editor.getParam("zoom");
            double z = 1.0;

            if (zoom != null)
            {
                z = Std.parseFloat(zoom);
            }

            string dpi = editor.getParam("dpi");

            if (dpi != null)
            {
                z = z * Std.parseInt(dpi) / DEFAULT_DPI;
            }

            // apply maximum zoom
            string maxZoom = editor.getParam("maxZoom");
            if(maxZoom!=null)
            {
                double maxZoomValue=Std.parseFloat(maxZoom);
                if(z>maxZoomValue)
                {
                    // no more than 'maxZoomValue'
                    z=maxZoomValue;
                }
            }

            zoom=TypeTools.floatToString(z);
            Hash<string> hash = new Hash<string>();
            hash.set("zoom", zoom);
            editor.setParams(hash);
        }

        /// <summary>
        /// Converts the request properties to a parameter map and captures backgroundColor,
        /// basePath and embedFonts into the instance fields. It fills defaults for mode and
        /// loadEditorDefinition when they are absent, then creates the editor and registers it with
        /// ServiceProvider.
        /// </summary>
        private EditorModelPrivateInterface newEditor(Dictionary<string,string> properties) {
            Hash<string> map = PropertiesTools.fromProperties(properties);
            backgroundColor = map.get(BACKGROUNDCOLOR_PARAMETER);
            // A transparent background is stored as null, so the vector graphics contexts receive
            // no colour.
            if ("transparent".Equals(backgroundColor))
            {
                backgroundColor = null;
            }

            basePath = map.get(BASE_PATH_PARAMETER);

            if (map.exists(EMBED_FONTS_PARAMETER))
            {
                // Any value other than exactly "false" keeps font embedding on, and a missing
                // parameter also means on.
                embedFonts = !map.get(EMBED_FONTS_PARAMETER).Equals("false");
            }
            else
            {
                embedFonts = true;
            }

            if (!map.exists("mode"))
            {
                map.set("mode", "visualization");
            }

            if (!map.exists("loadEditorDefinition"))
            {
                map.set("loadEditorDefinition", "false");
            }

            EditorModelPrivateInterface result = (EditorModelPrivateInterface)EditorModel.getNewInstanceWithParams(map);

            ServiceProvider.addObject(result);

            return result;
        }

        /// <summary>
        /// The four public render methods differ only in the FromEditor method they call.
        /// </summary>
        public string renderSvg(string mathml, Dictionary<string, string> properties, Dictionary<string, string> output)
        {
            EditorModelPrivateInterface editor = newEditor(properties);
            editor.setMathML(mathml);

            return renderSvgFromEditor(editor, output);
        }

        public string renderPdf(string mathml, Dictionary<string, string> properties, Dictionary<string, string> output)
        {
            EditorModelPrivateInterface editor = newEditor(properties);
            editor.setMathML(mathml);

            return renderPdfFromEditor(editor, output);
        }

        public string renderEps(string mathml, Dictionary<string, string> properties, Dictionary<string, string> output)
        {
            EditorModelPrivateInterface editor = newEditor(properties);
            editor.setMathML(mathml);

            return renderEpsFromEditor(editor, output);
        }


        public byte[] renderPng(string mathml, Dictionary<string, string> properties, Dictionary<string, string> output)
        {
            EditorModelPrivateInterface editor = newEditor(properties);
            editor.setMathML(mathml);

            return renderPngFromEditor(editor, output);
        }

        public string renderSvgFromEditor(EditorModelPrivateInterface editor, Dictionary<string, string> output)
        {
            // A 1x1 image is created only to obtain a ClientGraphicsContext for measuring; the SVG
            // context wraps it.
            ImageInterface img = bis.newImage(1, 1);
            try
            {
                string watermarkcolor = getProperty(editor, "watermarkcolor", "");
                // -1 tells the graphics context there is no watermark; any non-empty
                // watermarkcolor is parsed as a CSS colour.
                int watermarkInt = -1;
                if (watermarkcolor.Length != 0)
                {
                    watermarkInt = CSSUtils.colorToInt(watermarkcolor);
                }

                ClientGraphicsContext gc = img.getClientGraphics();

                SVGClientGraphicsContext gcsvg = new SVGClientGraphicsContext(gc, null, basePath, embedFonts,
                    backgroundColor, watermarkInt);
                gcsvg.setMathML(editor.getMathML());

                // recalcClient must run before paintClient and before the formula width, height
                // and baseline are read, since those values come from the layout.
                editor.recalcClient(gcsvg);
                editor.paintClient(gcsvg);

                if (output != null)
                {
                    PropertiesTools.setProperty(output, "width", "" + editor.getFormulaWidth());
                    PropertiesTools.setProperty(output, "height", "" + editor.getFormulaHeight());
                    PropertiesTools.setProperty(output, "baseline", "" + editor.getFormulaBaseline());
                }

                Xml svg = gcsvg.getSVG(editor.getFormulaWidth(), editor.getFormulaHeight(), editor.getFormulaBaseline());

                string result = WXmlUtils.serializeXML(svg);
                img.destroy();
                return result;
            }
            catch (System.Exception e)
            {
                // The image is released on both the success and the failure path, and the failure
                // is rewrapped with a format-specific message.
                img.destroy();
                throw new ExceptionStack("Error when rendering a svg file.", e);
            }
        }

        public string renderPdfFromEditor(EditorModelPrivateInterface editor, Dictionary<string, string> output)
        {
            ImageInterface img = bis.newImage(1, 1);
            try
            {
                string watermarkcolor = getProperty(editor, "watermarkcolor", "");
                int watermarkInt = -1;
                if (watermarkcolor.Length != 0)
                {
                    watermarkInt = CSSUtils.colorToInt(watermarkcolor);
                }

                ClientGraphicsContext gc = img.getClientGraphics();
                PDFClientGraphicsContext gcpdf = new PDFClientGraphicsContext(gc, editor.getMathML(), backgroundColor, watermarkInt);
                editor.recalcClient(gcpdf);
                // Unlike SVG and EPS, the PDF context needs the formula dimensions before painting
                // rather than when the document is produced.
                gcpdf.setWidthHeightBaseline(editor.getFormulaWidth(), editor.getFormulaHeight(), editor.getFormulaBaseline());
                editor.paintClient(gcpdf);

                if (output != null)
                {
                    PropertiesTools.setProperty(output, "width", "" + editor.getFormulaWidth());
                    PropertiesTools.setProperty(output, "height", "" + editor.getFormulaHeight());
                    PropertiesTools.setProperty(output, "baseline", "" + editor.getFormulaBaseline());
                }

                string result = gcpdf.getPDF();
                img.destroy();
                return result;
            }
            catch (System.Exception e)
            {
                img.destroy();
                throw new ExceptionStack("Error when rendering a pdf file.", e);
            }
        }

        public string renderEpsFromEditor(EditorModelPrivateInterface editor, Dictionary<string, string> output)
        {
            // EPS gets no watermark colour; only basePath, the font setting, the MathML and the
            // background are passed.
            ImageInterface img = bis.newImage(1, 1);

            try
            {
                ClientGraphicsContext gc = img.getClientGraphics();
                EPSClientGraphicsContext gceps = new EPSClientGraphicsContext(gc, basePath, editor.getMathML(), embedFonts, backgroundColor);

                editor.recalcClient(gceps);
                editor.paintClient(gceps);

                if (output != null)
                {
                    PropertiesTools.setProperty(output, "width", "" + editor.getFormulaWidth());
                    PropertiesTools.setProperty(output, "height", "" + editor.getFormulaHeight());
                    PropertiesTools.setProperty(output, "baseline", "" + editor.getFormulaBaseline());
                }

                string result = gceps.getEPS(editor.getFormulaWidth(), editor.getFormulaHeight(), editor.getFormulaBaseline());
                img.destroy();
                return result;
            }
            catch (System.Exception e)
            {
                img.destroy();
                throw new ExceptionStack("Error when rendering a eps file.", e);
            }
        }

        /// <summary>
        /// Only the first format the image builder reports is used. For png and flash.png, the
        /// formula is laid out on a throwaway image and possibly rescaled by autozoom. It is then
        /// painted with a margin of extra pixels on each side, cropped when the format is exactly
        /// png, overlaid with the optional baseline line and watermark, saved, and passed through
        /// changeMeta. Any other format goes to the fallback.
        /// </summary>
        public byte[] renderPngFromEditor(EditorModelPrivateInterface editor, Dictionary<string, string> output)
        {
            string format = bis.getFormats()[0]; // always the first one
            if (format.Equals("png") || format.Equals("flash.png"))
            {
                bool @unsafe = format.Equals("png");

                string zoom = editor.getParam("zoom");
                // Folds dpi and maxZoom into the zoom parameter before the first layout.
                parseZoomDPIRelation(editor);

                ImageInterface img = bis.newImage(1, 1);
                ClientGraphicsContext imgg = img.getClientGraphics();

                editor.recalcClient(imgg);

                // the png version provides a little extra area to be used to avoid cut
                // effects in dark antialiasing
                int extra = 0;
                if (@unsafe)
                {
                    // Margin scaled with zoom: at zoom 1.5 it is 6 pixels per side. flash.png gets
                    // no margin and no later cropping.
                    extra = (int)(4 * editor.getDefaultStyles().getZoom()); // zoom dependent, max value in antialiasing is 2px
                }

                bool autozoom = getPropertyBoolean(editor, "autozoom", false);
                if (autozoom)
                {
                    int autozoomMaxWidth = getPropertyInt(editor, "autozoommaxwidth", DEFAULT_AUTOZOOM_DIMENSION_LENGTH);
                    int autozoomMaxHeight = getPropertyInt(editor, "autozoommaxheight", DEFAULT_AUTOZOOM_DIMENSION_LENGTH);
                    double autozoomMaxZoom = getPropertyDouble(editor, "autozoommaxzoom", DEFAULT_AUTOZOOM_MAX_ZOOM);

                    if (autozoomMaxWidth < 1)
                        throw new Error("invalid value for autozoomMaxWidth");
                    if (autozoomMaxHeight < 1)
                        throw new Error("invalid value for autozoomMaxHeight");

                    // A max zoom below 1 is rejected, so autozoom can only enlarge.
                    if (autozoomMaxZoom < 1 || !DoubleTools.isFinite(autozoomMaxZoom))
                        throw new Error("invalid value for autozoomMaxZoom");

                    // prevent invalid results in case of an empty mathml
                    int autozoomFormulaWidth = IntegerTools.max(1, editor.getFormulaWidth());
                    int autozoomFormulaHeight = IntegerTools.max(1, editor.getFormulaHeight());

                    double autozoomRatioWidth = autozoomMaxWidth / (double)autozoomFormulaWidth;
                    double autozoomRatioHeight = autozoomMaxHeight / (double)autozoomFormulaHeight;

                    // This is the width the formula would have if scaled to fill the height limit;
                    // if it overflows the width limit, width is the binding side. Example: a
                    // 300x100 formula with 1500x1500 limits gives ratios 5 and 15. 300*15 = 4500
                    // exceeds 1500, so the ratio is 5, and min(6.25, 5) = 5 becomes the zoom.
                    int testPixelWidth = (int)(autozoomFormulaWidth * autozoomRatioHeight);

                    // scale the formula according to the max pixel dimension: width or height.
                    double autozoomRatio = (testPixelWidth > autozoomMaxWidth) ? autozoomRatioWidth : autozoomRatioHeight;

                    // scale the formula according to the max retina zoom.
                    double autozoomZoom = System.Math.Min(autozoomMaxZoom, autozoomRatio);

                    // Only factors above 1 are applied. The zoom parameter is replaced, the layout
                    // is recalculated and the factor is reported as wrs-Autozoom-Value.
                    if (autozoomZoom > 1)
                    {
                        Hash<string> autozoomParams = new Hash<string>();
                        autozoomParams.set("zoom", TypeTools.floatToString(autozoomZoom));
                        editor.setParams(autozoomParams);
                        editor.recalcClient(imgg);

                        if (output != null)
                        {
                            PropertiesTools.setProperty(output, "wrs-Autozoom-Value", TypeTools.floatToString(autozoomZoom));
                        }
                    }

                }

                img.destroy();
                // The throwaway image is replaced by one sized to the formula plus the margin on
                // both sides.
                img = bis.newImage(2 * extra + editor.getFormulaWidth(), 2 * extra + editor.getFormulaHeight());

                string centerbaseline = getProperty(editor, "centerbaseline", "true");

                int minmarginbottom = getPropertyInt(editor, "minmarginbottom", 0);
                int minunderline = getPropertyInt(editor, "minunderline", 0);



                string backgroundcolor = getProperty(editor, "backgroundcolor", "transparent");
                int backgroundcolorint;
                if (backgroundcolor.Equals("transparent"))
                {
                    // Alpha is zero here. ImageImpl.clearWithColor records the background as
                    // transparent and stores it as opaque white, and save later turns those pixels
                    // transparent.
                    backgroundcolorint = unchecked(0xffffff); // transparent white
                }
                else
                {
                    backgroundcolorint = CSSUtils.colorToInt(backgroundcolor);
                    // Forcing the alpha byte keeps an explicit colour opaque, so it is not treated
                    // as transparent.
                    backgroundcolorint |= unchecked((int)0xff000000); // alpha always opaque when clearing
                }

                img.clearWithColor(backgroundcolorint);
                imgg = img.getClientGraphics();
                // Painting is shifted by the margin so the formula sits inside the extra border.
                imgg.beginTranslate(extra, extra, editor.getFormulaWidth(), editor.getFormulaHeight());

                editor.paintClient(imgg);

                imgg.endTranslate(extra, extra, editor.getFormulaWidth(), editor.getFormulaHeight());

                // unsafe, image exact size
                int baseline = editor.getFormulaBaseline() + extra;
                // clipImage returns the cropped image itself, so it hands the adjusted baseline
                // back through this one-element array.
                int[] bbaseline;
                if (@unsafe)
                {
                    bbaseline = new int[1];
                    bbaseline[0] = baseline;
                    ImageInterface clippedimg = clipImage(img, extra, bbaseline, centerbaseline, minmarginbottom, minunderline);
                    baseline = bbaseline[0];
                    img.destroy();
                    img = clippedimg;
                }

                // Reported sizes come from the final, possibly cropped image rather than the
                // formula box, and the baseline is in that image's coordinates.
                if (output != null)
                {
                    PropertiesTools.setProperty(output, "width", "" + img.getWidth());
                    PropertiesTools.setProperty(output, "height", "" + img.getHeight());
                    PropertiesTools.setProperty(output, "baseline", "" + baseline);
                }

                bool drawbox = getPropertyBoolean(editor, "drawbox", false);
                if (drawbox)
                {
                    drawBox(img, baseline);
                }

                string watermarkcolor = getProperty(editor, "watermarkcolor", "");
                if (watermarkcolor.Length != 0)
                {
                    paintWaterMark(img, CSSUtils.colorToInt(watermarkcolor));
                }


                // Metadata is added to the encoded bytes after saving, so it carries the final
                // baseline.
                byte[] data = img.save(format).getData();
                data = changeMeta(data, editor, baseline, editor.getMathML());
                img.destroy();

                return data;
            }
            else
            {
                return renderPngFromEditorFallback(editor, format);
            }
        }

        /// <summary>
        /// Used for image formats other than png and flash.png. It applies the desired default
        /// styles, lays out, paints and saves in the given format, with no zoom handling, cropping
        /// or metadata.
        /// </summary>
        private byte[] renderPngFromEditorFallback(EditorModelPrivateInterface editorModel, string format)
        {
            ImageInterface img = bis.newImage(1, 1);

            try
            {
                ClientGraphicsContext imgg = img.getClientGraphics();
                editorModel.setDefaultStyles(editorModel.getDesiredDefaultStyles());
                editorModel.recalcClient(imgg);

                editorModel.paintClient(imgg);

                byte[] data = img.save(format).getData();
                img.destroy();

                return data;
            }
            catch (System.Exception e)
            {
                img.destroy();
                throw new ExceptionStack("Error rendering PNG image", e);
            }
        }

        /// <summary>
        /// Returns the rows of background above the ink and below it. The top scan stops 3 rows
        /// above the baseline and the bottom scan stops at the baseline. Example: ink first met at
        /// row 10 leaves y at 11, so upper is 10. With no ink found, upper is baseline minus 4 and
        /// lower is height minus baseline minus 1.
        /// </summary>
        private int[] clipVertical(ImageInterface image, int baseline)
        {
            int x, y;
            int width = image.getWidth();
            int height = image.getHeight();
            bool found = false;
            int upper = 0, lower = 0;

            for (y = 0; !found && y < baseline - 3; y++)
            {
                for (x = 0; !found && x < width; x++)
                {
                    if (!image.isBackground(x, y))
                    {
                        found = true;
                    }
                }
            }

            upper = y - 1;
            found = false;

            for (y = 0; !found && y < height - baseline; y++)
            {
                for (x = 0; !found && x < width; x++)
                {
                    if (!image.isBackground(x, height - y - 1))
                    {
                        found = true;
                    }
                }
            }

            lower = y - 1;

            int[] ret = new int[2];
            ret[0] = upper;
            ret[1] = lower;
            return ret;
        }

        /// <summary>
        /// Scans only the margin columns on each side for the first ink and returns how many
        /// background columns to remove on the left and on the right. A side with no ink inside the
        /// margin keeps the value extra, cropping its whole margin. Example: extra 6 and ink first
        /// met at column 2 from the left gives left = 2.
        /// </summary>
        private int[] clipHorizontal(ImageInterface image, int extra)
        {
            int left = extra, right = extra;
            bool foundleft = false, foundright = false;
            int height = image.getHeight(), width = image.getWidth();

            for (int x = 0; x < extra && (!foundleft || !foundright); x++)
            {
                for (int y = 0; y < height && (!foundleft || !foundright); y++)
                {
                    if (!foundleft && !image.isBackground(x, y))
                    {
                        left = x;
                        foundleft = true;
                    }

                    if (!foundright && !image.isBackground(width - x - 1, y))
                    {
                        right = x;
                        foundright = true;
                    }
                }
            }

            int[] ret = new int[2];
            ret[0] = left;
            ret[1] = right;
            return ret;
        }

        /// <summary>
        /// Crops the painted PNG to its ink: a horizontal crop within the margin and a vertical
        /// crop from clipVertical, which can be rebalanced to centre the baseline. The result is
        /// then extended by minmarginbottom and minimalUnderline. baseline[0] is updated in place
        /// to the cropped image's coordinates.
        /// </summary>
        private ImageInterface clipImage(ImageInterface image, int extra, int[] baseline, string centerBaseline, int minmarginbottom, int minimalUnderline)
        {
            int[] hcrop = clipHorizontal(image, extra);
            int[] vcrop = clipVertical(image, baseline[0]);

            int imagewidth = image.getWidth();
            int imageheight = image.getHeight();

            if (centerBaseline != null)
            {
                int centerval = -1;
                // centerBaseline "true" means offset 0, a numeric string gives that offset, and
                // anything else disables centring.
                if (WInteger.isInteger(centerBaseline))
                {
                    centerval = Std.parseInt(centerBaseline);
                }
                else
                {
                    centerval = -1;
                }
                if (centerBaseline.Equals("true")) centerval = 0;
                if (centerval >= 0)
                {
                    int upperdistancebasevsupper = baseline[0] - vcrop[0];
                    int lowerdistancebasevslower = image.getHeight() - vcrop[1] - vcrop[0] - upperdistancebasevsupper;

                    // difference is how much more room lies above the baseline than below, less
                    // twice the offset. Example: height 100, baseline 60 and crops of 10 top and 5
                    // bottom give 50 above and 35 below, so difference is 15 at offset 0. The
                    // bottom crop becomes -10, adding 10 rows below, so 50 rows sit on each side.
                    int difference = upperdistancebasevsupper - lowerdistancebasevslower - 2 * centerval;

                    if (difference < 0)
                    {
                        // A negative difference shrinks the top crop, adding rows above. Crops may
                        // turn negative, and subImage fills any area outside the source with the
                        // background.
                        vcrop[0] = vcrop[0] + difference;
                    }
                    else
                    {
                        vcrop[1] = vcrop[1] + (-difference);
                    }
                }
            }

            // Lowering the bottom crop adds minmarginbottom rows beneath the content.
            vcrop[1] -= minmarginbottom;

            int visibleImageWidth = imagewidth - hcrop[0] - hcrop[1];
            int visibleImageHeight = imageheight - vcrop[0] - vcrop[1];


            baseline[0] -= vcrop[0];

            // At least minimalUnderline rows are kept below the baseline.
            if (visibleImageHeight - baseline[0] < minimalUnderline)
            {
                visibleImageHeight = baseline[0] + minimalUnderline;
            }

            // A zero width is raised to one column so subImage gets a non-empty size.
            if (visibleImageWidth == 0)
            {
                visibleImageWidth = 1;
            }
            return image.subImage(hcrop[0], vcrop[0], visibleImageWidth, visibleImageHeight);
        }

        /// <summary>
        /// Rewrites the PNG byte stream chunk by chunk: it copies the 8-byte signature, then each
        /// chunk's length, type, data and CRC. Existing PHYS chunks are dropped. Right after IHDR
        /// it writes a new PHYS chunk with the resolution and a baSE chunk holding the baseline as
        /// a 4-byte integer. When mathML is not null, a text chunk keyed MathML goes in before
        /// IEND.
        /// </summary>
        private byte[] changeMeta(byte[] bs, EditorModelPrivateInterface editor, int baseline, string mathML)
        {
            int dpi = (int)DEFAULT_DPI;

            string sdpi = getProperty(editor, "metadpi", null);
            if (sdpi == null)
            {
                sdpi = getProperty(editor, "dpi", null);
            }

            if (sdpi != null)
            {
                // metadpi takes precedence over dpi, and without either 96 is used. Example: 96
                // dpi becomes round(39.37*96) = 3780 pixels per meter, written for both axes.
                dpi = Std.parseInt(sdpi);
            }
            // pixels per inch to pixels per meter
            dpi = (int)System.Math.Round(39.37 * dpi);

            BytesInput @is = new BytesInput(Bytes.ofData(bs));
            BytesOutput os = new BytesOutput();
            int ilen = bs.Length;

            // Reusable chunk buffer, reallocated whenever a chunk is larger than its current size.
            int len = 10;
            Bytes tmp = Bytes.alloc(len);

            @is.readBytes(tmp, 0, 8);
            os.writeBytes(tmp, 0, 8);
            ilen = ilen - 8;

            while (ilen > 0)
            {
                int clen = @is.readInt32();
                int type = @is.readInt32();
                if (clen > len)
                {
                    len = clen;
                    tmp = Bytes.alloc(len);
                }
                @is.readBytes(tmp, 0, clen);
                int crc = @is.readInt32();
                // Each chunk occupies its data length plus 12 bytes for the length, type and CRC
                // fields; the loop ends once the input length is used up.
                ilen = ilen - (clen + 12);

                if (type == PNG_CHUNK_TYPE_IEND && mathML != null)
                {
                    Bytes bkeyword = Bytes.ofString("MathML");
                    Bytes bvalue = Bytes.ofString(mathML);
                    BytesOutput bostemp = new BytesOutput();
                    bostemp.write(bkeyword);
                    bostemp.writeByte(0);
                    bostemp.write(bvalue);

                    // The CRC covers the chunk type plus the keyword, the zero separator and the
                    // value.
                    int pcrc = compute_crc(PNG_CHUNK_TYPE_TEXT, bostemp.getBytes().getData(), bkeyword.Length + 1 + bvalue.Length);

                    os.writeInt32(Int32.ofInt(bkeyword.Length + 1 + bvalue.Length));
                    os.writeInt32(Int32.ofInt(PNG_CHUNK_TYPE_TEXT));
                    os.write(bostemp.getBytes());
                    os.writeInt32(Int32.ofInt(pcrc));

                }

                // Original CRCs are copied unchanged since the chunk data is not altered.
                if (type != PNG_CHUNK_TYPE_PHYS)
                {
                    os.writeInt32(Int32.ofInt(clen));
                    os.writeInt32(Int32.ofInt(type));
                    os.writeBytes(tmp, 0, clen);
                    os.writeInt32(Int32.ofInt(crc));
                }

                if (type == PNG_CHUNK_TYPE_IHDR)
                {
                    // 12 345 678 9
                    // pHYs____XXXXYYYYU

                    BytesOutput uboss = new BytesOutput();

                    uboss.writeInt32(Int32.ofInt(dpi));
                    uboss.writeInt32(Int32.ofInt(dpi));
                    // Unit byte 1 with the same value on both axes marks the resolution as pixels
                    // per meter.
                    uboss.writeByte(1);

                    crc = compute_crc(PNG_CHUNK_TYPE_PHYS, uboss.getBytes().getData(), 9);
                    os.writeInt32(Int32.ofInt(9));
                    os.writeInt32(Int32.ofInt(PNG_CHUNK_TYPE_PHYS));
                    os.writeBytes(uboss.getBytes(), 0, 9);
                    os.writeInt32(Int32.ofInt(crc));

                    BytesOutput boss = new BytesOutput();
                    boss.writeInt32(Int32.ofInt(baseline));

                    // Type code built from four characters, one per byte, high byte first.
                    int PNG_CHUNK_TYPE_baSE = ('b' << 24) | ('a' << 16) | ('S' << 8) | 'E';
                    crc = compute_crc(PNG_CHUNK_TYPE_baSE, boss.getBytes().getData(), 4);
                    os.writeInt32(Int32.ofInt(4));
                    os.writeInt32(Int32.ofInt(PNG_CHUNK_TYPE_baSE));
                    os.writeBytes(boss.getBytes(), 0, 4);
                    os.writeInt32(Int32.ofInt(crc));

                }
            }

            return os.getBytes().getData();
        }

        /// <summary>
        /// Lazily built CRC lookup table shared by all instances; make_crc_table fills it on first
        /// use.
        /// </summary>
        private static bool crc_table_computed = false;
        private static int[] crc_table;

        /// <summary>
        /// Builds the 256-entry table for the reflected CRC-32 that PNG chunks carry. Each entry is
        /// one byte value put through eight shift-and-xor rounds.
        /// </summary>
        private static void make_crc_table()
        {
            if (crc_table_computed)
            {
                return;
            }
            else crc_table_computed = true;

            crc_table = new int[256];
            int c;
            for (int n = 0; n < 256; n++)
            {
                c = n;
                for (int k = 0; k < 8; k++)
                {
                    // Masking after the arithmetic shift clears the sign bit, giving an unsigned
                    // right shift on int.
                    int tmp = ((c >> 1) & 0x7fffffff);
                    if ((c & 1) != 0)
                    {
                        c = unchecked((int)(0xedb88320 ^ tmp));
                    }
                    else
                    {
                        c = tmp;
                    }
                }

                crc_table[n] = c;
            }
        }

        /// <summary>
        /// Folds one byte into the running CRC by a table lookup on the low byte and an unsigned
        /// shift by 8.
        /// </summary>
        private int update_crc(int crc, int b)
        {
            int c = crc;
            int tmp = ((c >> 8) & 0x00ffffff);
            c = crc_table[(c ^ b) & 0xff] ^ tmp;
            return c;
        }

        /// <summary>
        /// Computes a PNG chunk CRC over the four type bytes, high byte first, and the first len
        /// data bytes. It starts from all ones and inverts at the end.
        /// </summary>
        private int compute_crc(int typ, byte[] bs, int len)
        {
            make_crc_table();

            int crc = unchecked((int)0xffffffff);
            crc = update_crc(crc, (typ >> 24) & 0xff);
            crc = update_crc(crc, (typ >> 16) & 0xff);
            crc = update_crc(crc, (typ >> 8) & 0xff);
            crc = update_crc(crc, typ & 0xff);

            for (int n = 0; n < len; n++)
            {
                crc = update_crc(crc, bs[n]);
            }

            return crc ^ unchecked((int)0xffffffff);
        }

        /// <summary>
        /// Paints diagonal stripes over background pixels only: a pixel is coloured when (x+y)/10
        /// is even, giving bands 10 pixels wide. Example: (3,4) sums to 7 and 7/10 = 0, so it is
        /// painted; (8,5) sums to 13 and 13/10 = 1, so it is left alone. Alpha is forced fully
        /// opaque.
        /// </summary>
        private void paintWaterMark(ImageInterface img, int color)
        {
            int trueColor = color | unchecked((int)0xff000000);

            int width = img.getWidth(), height = img.getHeight();

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {

                    if (img.isBackground(x, y))
                    {
                        int div = x + y;
                        div /= 10;
                        if (div % 2 == 0)
                        {
                            img.setRGB(x, y, trueColor);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Colours the baseline row in a fixed opaque colour wherever it is background, leaving ink
        /// pixels untouched.
        /// </summary>
        private void drawBox(ImageInterface img, int baseline)
        {
            int trueColor = unchecked((int)0xffff0080);

            int width = img.getWidth();


            for (int x = 0; x < width; x++)
            {
                if (img.isBackground(x, baseline))
                {
                    img.setRGB(x, baseline, trueColor);
                }
            }

        }

        /// <summary>
        /// Parameter helpers: each reads an editor parameter and falls back to the default only
        /// when it is absent.
        /// </summary>
        private string getProperty(EditorModelPrivateInterface editor, string key, string defaultValue)
        {
            string result = editor.getParam(key);
            return result!= null ? result : defaultValue;
        }

        private int getPropertyInt(EditorModelPrivateInterface editorModel, string key, int defaultValue)
        {
            string result = editorModel.getParam(key);
            return result!= null ? Std.parseInt(result) : defaultValue;
        }

        private double getPropertyDouble(EditorModelPrivateInterface editorModel, string key, double defaultValue)
        {
            string result = editorModel.getParam(key);
            return result!= null ? Std.parseFloat(result) : defaultValue;
        }

        /// <summary>
        /// Only the exact string "true" counts as true; any other present value is false, even when
        /// the default is true.
        /// </summary>
        private bool getPropertyBoolean(EditorModelPrivateInterface editorModel, string key, bool defaultValue)
        {
            string result = editorModel.getParam(key);
            return result!= null ? result.Equals("true") : defaultValue;
        }
    }
}
