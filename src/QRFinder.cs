/*
 * Generates Code 128 or QR barcode images with ZXing, optionally with caption lines, prints them
 * as a grid of labels, and checks whether a scanned bitmap holds a given code. For printing,
 * PrintBarCode stores the page geometry, numbering counter and encoding options in instance
 * fields. The pdoc_PrintPage handler then reads those fields back and draws each label through
 * createBarCodeBitmap. CheckTextLengthInBarCode fills the same fields and renders one trial label
 * to learn how many characters fit. For reading, ContainsCode or IsCode shrink the constructor's
 * bitmap when it is wide, CheckCodeRotation tries small rotations from GetRotate, Read decodes
 * each try, and IsString matches the decoded texts.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ZXing;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using ZXing.Common;
using ZXing.Rendering;
using ZXing.QrCode.Internal;
using System.Linq;

namespace IMQRCode
{
    public class QRFinder
    {
        /// <summary>
        /// Scan searched by ContainsCode and IsCode. Only the reference is kept, and neither method
        /// disposes it, so the caller owns its lifetime.
        /// </summary>
        protected Bitmap _bmp;
        public bool _bDebugMode;
        public string _strDebugPath = "";
        protected string _strFileName;
        /// <summary>
        /// Collects markers from CheckCodeRotation: "X" when a zero or positive-angle try matched,
        /// and a tab plus "X" when a negative-angle try did. It starts null, and appending to null
        /// yields just the marker.
        /// </summary>
        public string _debugImageInformation;

        #region Member printing
        /// <summary>
        /// Margins and page size are stored after the caller's values are multiplied by 10.
        /// pdoc_PrintPage draws in millimetre units, so there these values are read as millimetres.
        /// </summary>
        private double _PageMarginTop;
        private double _PageMarginBottom;
        private double _PageMarginLeft;
        private double _PageMarginRight;
        /// <summary>
        /// 1 selects Code 128; any other value selects QR.
        /// </summary>
        private int _BarCodeType;
        private bool _bPrintWithText;
        /// <summary>
        /// _nbImagePerRow divides the page height and _nbImagePerColumn divides the width. So the
        /// first counts labels stacked vertically, and the second counts labels across a line.
        /// </summary>
        private int _nbImagePerColumn;
        private int _nbImagePerRow;
        /// <summary>
        /// Label size. CheckTextLengthInBarCode sets these in hundredths of an inch from PaperSize,
        /// while pdoc_PrintPage recomputes them in millimetres before drawing.
        /// </summary>
        private double _nWidthLabel;
        private double _nHeightLabel;
        #endregion

        #region Member printing static

        /// <summary>
        /// Defaults describe a 210 x 297 page in the same units as the scaled inputs. Both public
        /// printing methods overwrite them before use.
        /// </summary>
        private double _PageWidth = 210;
        private double _PageHeight = 297;
        private string _strTextToEncode = "IndexMe";
        /// <summary>
        /// -1 turns numbering off. Otherwise each printed label appends this value as six digits
        /// and then advances it.
        /// </summary>
        private int _nIncrement = -1;
        /// <summary>
        /// 0, 1 and 2 map to levels L, M and Q. Any other value, including this default 4, maps to
        /// H.
        /// </summary>
        private int _QRCodeErrorCorrection = 4;
        private string _strTextToAdd = "";
        private string _strPrintErrorMsg = "";

        #endregion
        /// <summary>
        /// Counts Read calls that finished without hitting one of its caught exceptions.
        /// </summary>
        private int index;
        public QRFinder()
        {
        }

        /// <summary>
        /// Keeps the reference without copying; ContainsCode and IsCode read this scan.
        /// </summary>
        public QRFinder(Bitmap bmp)
        {
            this._bmp = bmp;
        }

        /// <summary>
        /// Renders a barcode and saves it to imagePath, returning false if any exception occurs.
        /// The barcode area is the image less 50 px of width and 20 px of height. With
        /// bPrintWithText, caption lines also come off the height: the encoded text at the bottom,
        /// plus strTextToAdd at the top when it is given. The result is centred on a white canvas
        /// with a black frame. Without text, ZXing's bitmap is saved as is, at the writer's output
        /// size rather than imageWidth x imageHeight.
        /// </summary>
        public static bool createBarCode(string imagePath, string strTextToEncode, int imageHeight, int imageWidth, int BarCodeType, bool bPrintWithText, int _QRCodeErrorCorrection = 4, string strTextToAdd = "")
        {
            try
            {
                var writer = new BarcodeWriter();
                // Font size is 10% of the image height in points, so imageHeight 300 gives a 30 pt
                // font. nTextHeight is then replaced by the font's line height in pixels, which is
                // what the layout below subtracts.
                int nTextHeight = (imageHeight * 10) / 100;
                Font font = new Font("Arial", nTextHeight);
                nTextHeight = font.Height;
                int nNewImageWidth = imageWidth - 50;
                int nNewImageHeight = imageHeight - (20);
                if (bPrintWithText)
                {
                    // Reserves space for the bottom caption, a one-pixel gap, and a second line
                    // when strTextToAdd is not empty.
                    nNewImageHeight -= (nTextHeight + 1 + (string.IsNullOrEmpty(strTextToAdd) ? 0 : nTextHeight));
                }
                // Margin 0 removes the quiet zone, and PureBarcode stops ZXing from writing its
                // own text under the bars, because captions are drawn here instead.
                EncodingOptions opt = new EncodingOptions { Width = nNewImageWidth, Height = nNewImageHeight, Margin = 0, PureBarcode = true };
                writer.Options = opt;
                if (BarCodeType == 1)
                {
                    writer.Format = BarcodeFormat.CODE_128;
                }
                else
                {
                    writer.Format = BarcodeFormat.QR_CODE;
                    // Only QR gets an error correction hint; Code 128 has no such level.
                    switch (_QRCodeErrorCorrection)
                    {
                        case 0:
                            opt.Hints.Add(EncodeHintType.ERROR_CORRECTION, ErrorCorrectionLevel.L);
                            break;
                        case 1:
                            opt.Hints.Add(EncodeHintType.ERROR_CORRECTION, ErrorCorrectionLevel.M);
                            break;
                        case 2:
                            opt.Hints.Add(EncodeHintType.ERROR_CORRECTION, ErrorCorrectionLevel.Q);
                            break;
                        default:
                            opt.Hints.Add(EncodeHintType.ERROR_CORRECTION, ErrorCorrectionLevel.H);
                            break;
                    }
                }
                writer.Renderer = new BitmapRenderer();
                writer.Options = opt;
                Bitmap bitmap = writer.Write(strTextToEncode);
                if (bPrintWithText)
                {
                    Bitmap bmp = new Bitmap(imageWidth, imageHeight);
                    System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp);
                    g.FillRectangle(System.Drawing.Brushes.White, 0, 0, imageWidth, imageHeight);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                    if (!string.IsNullOrEmpty(strTextToAdd))
                    {
                        RectangleF rectF1 = new RectangleF(0, 0, imageWidth, imageHeight);
                        var sizeText = g.MeasureString(strTextToAdd, font);
                        // Drops the last character until the caption fits the canvas width. If
                        // nothing fits, the string becomes empty and the caption is skipped. For
                        // example, a caption measuring 320 px on a 300 px canvas loses characters
                        // one at a time until it measures at most 300.
                        while (sizeText.Width > imageWidth && !string.IsNullOrEmpty(strTextToAdd))
                        {
                            strTextToAdd = strTextToAdd.Substring(0, strTextToAdd.Length - 1);
                            sizeText = g.MeasureString(strTextToAdd, font);
                        }
                        if (!string.IsNullOrEmpty(strTextToAdd))
                        {
                            rectF1.Y = 5;
                            rectF1.X = (imageWidth - sizeText.Width) / 2;
                            g.DrawString(strTextToAdd, font, System.Drawing.Brushes.Black, rectF1);
                        }
                    }

                    // The barcode is centred horizontally, 5 px below the top, and pushed down one
                    // line height only if the top caption survived truncation.
                    g.DrawImage(bitmap, (imageWidth - bitmap.Width) / 2, 5 + (string.IsNullOrEmpty(strTextToAdd) ? 0 : nTextHeight));

                    if (!string.IsNullOrEmpty(strTextToEncode))
                    {
                        // The encoded text becomes the bottom caption, placed one line height plus
                        // 5 px above the bottom edge.
                        RectangleF rectF2 = new RectangleF(1, imageHeight - nTextHeight - 5, imageWidth, imageHeight);
                        var sizeText = g.MeasureString(strTextToEncode, font);
                        while (sizeText.Width > imageWidth && !string.IsNullOrEmpty(strTextToEncode))
                        {
                            strTextToEncode = strTextToEncode.Substring(0, strTextToEncode.Length - 1);
                            sizeText = g.MeasureString(strTextToEncode, font);
                        }
                        if (!string.IsNullOrEmpty(strTextToEncode))
                        {
                            rectF2.X = (imageWidth - sizeText.Width) / 2;
                            g.DrawString(strTextToEncode, font, System.Drawing.Brushes.Black, rectF2);
                        }
                    }

                    // Each edge is stroked twice with a 2 px pen, once on the border and once one
                    // pixel inside, to thicken the frame. Half of each outer stroke lies outside
                    // the canvas.
                    Pen p = new Pen(Color.Black, 2);
                    g.DrawLine(p, new System.Drawing.Point(0, 0), new System.Drawing.Point(0, imageHeight));
                    g.DrawLine(p, new System.Drawing.Point(0, 0), new System.Drawing.Point(imageWidth, 0));
                    g.DrawLine(p, new System.Drawing.Point(imageWidth, 0), new System.Drawing.Point(imageWidth, imageHeight));
                    g.DrawLine(p, new System.Drawing.Point(0, imageHeight), new System.Drawing.Point(imageWidth, imageHeight));

                    g.DrawLine(p, new System.Drawing.Point(1, 1), new System.Drawing.Point(1, imageHeight - 1));
                    g.DrawLine(p, new System.Drawing.Point(1, 1), new System.Drawing.Point(imageWidth - 1, 1));
                    g.DrawLine(p, new System.Drawing.Point(imageWidth - 1, 1), new System.Drawing.Point(imageWidth - 1, imageHeight - 1));
                    g.DrawLine(p, new System.Drawing.Point(1, imageHeight - 1), new System.Drawing.Point(imageWidth - 1, imageHeight - 1));

                    g.Flush();
                    g.Dispose();
                    p.Dispose();
                    // The composed canvas is saved; the raw ZXing bitmap only served as a
                    // DrawImage source and is disposed after.
                    bmp.Save(imagePath);
                    bitmap.Dispose();
                    bmp.Dispose();
                }
                else
                {
                    bitmap.Save(imagePath);
                    bitmap.Dispose();
                }
                font.Dispose();
                return true;
            }
            catch (InvalidCastException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first style the family offers, trying regular, bold, italic, then bold
        /// italic, sized in pixels rather than points. Returns null when none is available, so the
        /// caller can try another family.
        /// </summary>
        protected static Font GetFont(string fontFamilyName, float fontsize)
        {
            Font font;
            using (FontFamily fontFamily = new FontFamily(fontFamilyName))
            {
                if (fontFamily.IsStyleAvailable(FontStyle.Regular))
                {
                    font = GetFont(fontFamilyName, fontsize, FontStyle.Regular, GraphicsUnit.Pixel);
                }
                else if (fontFamily.IsStyleAvailable(FontStyle.Bold))
                {
                    font = GetFont(fontFamilyName, fontsize, FontStyle.Bold, GraphicsUnit.Pixel);
                }
                else if (fontFamily.IsStyleAvailable(FontStyle.Italic))
                {
                    font = GetFont(fontFamilyName, fontsize, FontStyle.Italic, GraphicsUnit.Pixel);
                }
                else if (fontFamily.IsStyleAvailable(FontStyle.Italic | FontStyle.Bold))
                {
                    font = GetFont(fontFamilyName, fontsize, FontStyle.Italic | FontStyle.Bold, GraphicsUnit.Pixel);
                }
                else
                {
                    font = null;
                }
            }
            return font;
        }

        protected static Font GetFont(string fontFamilyName, float fontsize, FontStyle fontStyle, GraphicsUnit unit)
        {
            return new Font(fontFamilyName, fontsize, fontStyle, unit);
        }

        /// <summary>
        /// Same layout as createBarCode, but returns the bitmap instead of saving it, with 2 px
        /// spacing, captions drawn by TextRenderer and no frame. Returns null if the barcode cannot
        /// be built. nbMaxCharacter is written only when a caption has to be shortened, and
        /// receives the length that fits. If both captions are shortened, the encoded text's length
        /// is the one left. Callers pass 0 in, so 0 out means nothing was cut.
        /// </summary>
        public static Bitmap createBarCodeBitmap(string strTextToEncode, int imageHeight, int imageWidth, int BarCodeType, bool bPrintWithText, ref int nbMaxCharacter, int _QRCodeErrorCorrection = 4, string strTextToAdd = "")
        {
            Bitmap newImageWithText = null;
            try
            {
                var writer = new BarcodeWriter();
                // Code 128 text is 15% of the image height and QR text 10%. For example,
                // imageHeight 200 gives 30 px for Code 128 and 20 px for QR, since GetFont uses
                // pixel units.
                int nTextHeight = (imageHeight * (BarCodeType == 1 ? 15 : 10)) / 100;
                Font font = GetFont("Arial", nTextHeight);
                if (font == null)
                {
                    font = GetFont("Times New Roman", nTextHeight);
                }
                nTextHeight = font.Height;
                int nNewImageWidth = imageWidth - 50;
                // Each caption line takes the font height plus 4 px: one line always, two with
                // strTextToAdd. A line height of 23 reserves 27 or 54 px. The space is reserved
                // even when bPrintWithText is false, so the plain barcode comes out shorter than
                // imageHeight.
                int nNewImageHeight = imageHeight - (nTextHeight + 4) * (1 + (string.IsNullOrEmpty(strTextToAdd) ? 0 : 1));

                EncodingOptions opt = new EncodingOptions { Width = nNewImageWidth, Height = nNewImageHeight, Margin = 0, PureBarcode = true };

                writer.Options = opt;
                if (BarCodeType == 1)
                {
                    writer.Format = BarcodeFormat.CODE_128;
                }
                else
                {
                    writer.Format = BarcodeFormat.QR_CODE;
                    switch (_QRCodeErrorCorrection)
                    {
                        case 0:
                            opt.Hints.Add(EncodeHintType.ERROR_CORRECTION, ErrorCorrectionLevel.L);
                            break;
                        case 1:
                            opt.Hints.Add(EncodeHintType.ERROR_CORRECTION, ErrorCorrectionLevel.M);
                            break;
                        case 2:
                            opt.Hints.Add(EncodeHintType.ERROR_CORRECTION, ErrorCorrectionLevel.Q);
                            break;
                        default:
                            opt.Hints.Add(EncodeHintType.ERROR_CORRECTION, ErrorCorrectionLevel.H);
                            break;
                    }
                }
                writer.Renderer = new BitmapRenderer();
                writer.Options = opt;
                Bitmap bitmap = writer.Write(strTextToEncode);
                // With bPrintWithText false, ZXing's bitmap is returned directly, at whatever size
                // the writer produced.
                if (bPrintWithText)
                {
                    newImageWithText = new Bitmap(imageWidth, imageHeight);
                    System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(newImageWithText);
                    g.FillRectangle(System.Drawing.Brushes.White, 0, 0, imageWidth, imageHeight);
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    g.SmoothingMode = SmoothingMode.HighQuality;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                    if (!string.IsNullOrEmpty(strTextToAdd))
                    {
                        RectangleF rectF1 = new RectangleF(0, 0, imageWidth, imageHeight);
                        var sizeText = g.MeasureString(strTextToAdd, font);

                        // Same truncation as createBarCode. nbMaxCharacter follows each shortened
                        // length, so after the loop it holds the length of the longest prefix that
                        // fits.
                        while (sizeText.Width > imageWidth && !string.IsNullOrEmpty(strTextToAdd))
                        {
                            strTextToAdd = strTextToAdd.Substring(0, strTextToAdd.Length - 1);
                            sizeText = g.MeasureString(strTextToAdd, font);
                            nbMaxCharacter = strTextToAdd.Length;
                        }
                        if (!string.IsNullOrEmpty(strTextToAdd))
                        {
                            rectF1.Y = 2;
                            rectF1.X = (imageWidth - sizeText.Width) / 2;
                            // TextRenderer takes an integer point, so the centred float position
                            // is rounded by Convert.ToInt32.
                            System.Windows.Forms.TextRenderer.DrawText(g, strTextToAdd, font, new System.Drawing.Point(Convert.ToInt32(rectF1.X), Convert.ToInt32(rectF1.Y)), Color.Black);
                        }
                    }

                    // 2 px top padding, plus one caption line and 2 px more when the top caption
                    // survived truncation.
                    g.DrawImage(bitmap, (imageWidth - bitmap.Width) / 2, 2 + (string.IsNullOrEmpty(strTextToAdd) ? 0 : nTextHeight + 2));

                    if (!string.IsNullOrEmpty(strTextToEncode))
                    {
                        // The bottom caption sits its line height plus 2 px above the bottom,
                        // inside the space reserved at the start of the method.
                        RectangleF rectF2 = new RectangleF(1, imageHeight - nTextHeight - 2, imageWidth, imageHeight);
                        var sizeText = g.MeasureString(strTextToEncode, font);
                        while (sizeText.Width > imageWidth && !string.IsNullOrEmpty(strTextToEncode))
                        {
                            strTextToEncode = strTextToEncode.Substring(0, strTextToEncode.Length - 1);
                            sizeText = g.MeasureString(strTextToEncode, font);
                            nbMaxCharacter = strTextToEncode.Length;
                        }
                        if (!string.IsNullOrEmpty(strTextToEncode))
                        {
                            rectF2.X = (imageWidth - sizeText.Width) / 2;
                            System.Windows.Forms.TextRenderer.DrawText(g, strTextToEncode, font, new System.Drawing.Point(Convert.ToInt32(rectF2.X), Convert.ToInt32(rectF2.Y)), Color.Black);
                        }
                    }

                    g.Flush();
                    g.Dispose();
                    bitmap.Dispose();
                }
                else
                    newImageWithText = bitmap;

                font.Dispose();
                return newImageWithText;
            }
            catch (InvalidCastException)
            {
                return newImageWithText;
            }
            catch
            {
            }
            // Any other exception is swallowed and the current value returned, which is null if
            // the failure came before a bitmap was assigned.
            return newImageWithText;
        }

        /// <summary>
        /// Makes a QR code with no quiet zone, at the error correction level asked.
        /// </summary>
        public static Bitmap createQRCode(string data, int imageHeight, int imageWidth, int _errorCorrection = 3)
        {
            var writer = new BarcodeWriter();
            EncodingOptions opt = new EncodingOptions { Width = imageWidth, Height = imageHeight, Margin = 0 };
            writer.Options = opt;
            writer.Options.PureBarcode = true;
            writer.Format = BarcodeFormat.QR_CODE;
            // 0 maps to L, 1 to M, 2 to Q, and anything else to H, so the default 3 gives H.
            opt.Hints.Add(EncodeHintType.ERROR_CORRECTION, _errorCorrection == 0 ? ErrorCorrectionLevel.L : _errorCorrection == 1 ? ErrorCorrectionLevel.M
                : _errorCorrection == 2 ? ErrorCorrectionLevel.Q : ErrorCorrectionLevel.H);
            // Encode builds the module matrix and Write renders it at the requested size. The
            // result is copied into a new Bitmap and the rendered one disposed, so the caller owns
            // a separate image.
            Bitmap rendered = writer.Write(writer.Encode(data));
            Bitmap bitmap = new Bitmap(rendered);
            rendered.Dispose();
            return bitmap;
        }

        /// <summary>
        /// Error text from the last CheckTextLengthInBarCode or PrintBarCode call, cleared to empty
        /// once their parameters pass validation.
        /// </summary>
        public string PrintErrorMsg
        {
            get { return _strPrintErrorMsg; }
            set { _strPrintErrorMsg = value; }
        }

        /// <summary>
        /// Simulates one label of the requested grid and returns how many characters of a caption
        /// fit. Returns 0 when both captions fit whole, or -1 on invalid input or failure with the
        /// reason in PrintErrorMsg. It stores every argument in the printing fields just as
        /// PrintBarCode does, so it also leaves state that a later print handler reads.
        /// </summary>
        public int CheckTextLengthInBarCode(double PageWidth, double PageHeight, double PageMarginTop, double PageMarginBottom, double PageMarginLeft, double PageMarginRight,
            int nbImagePerColumn, int nbImagePerRow,
            string strTextToEncode, ref int nIncrement, int BarCodeType, bool bPrintWithText,
            int QRCodeErrorCorrection = 4, string strTextToAdd = "")
        {
            // A zero page size or empty text is rejected before any field changes.
            if (PageWidth == 0 || PageHeight == 0 || string.IsNullOrEmpty(strTextToEncode))
            {
                _strPrintErrorMsg = "Invalid parameters";
                return -1;
            }
            // Scales every dimension by 10. The PaperSize below then divides by 0.254 to get
            // hundredths of an inch: 210 / 0.254 = 826.8, rounded to 827.
            PageWidth *= 10;
            PageHeight *= 10;
            PageMarginTop *= 10;
            PageMarginBottom *= 10;
            PageMarginLeft *= 10;
            PageMarginRight *= 10;
            _strPrintErrorMsg = "";
            this._PageWidth = PageWidth;
            this._PageHeight = PageHeight;
            this._PageMarginTop = PageMarginTop;
            this._PageMarginBottom = PageMarginBottom;
            this._PageMarginLeft = PageMarginLeft;
            this._PageMarginRight = PageMarginRight;
            this._strTextToEncode = strTextToEncode;
            // Only read here; this method never writes back to the ref argument.
            this._nIncrement = nIncrement;
            this._BarCodeType = BarCodeType;
            this._QRCodeErrorCorrection = QRCodeErrorCorrection;
            this._bPrintWithText = bPrintWithText;
            this._strTextToAdd = strTextToAdd;
            this._nbImagePerColumn = nbImagePerColumn;
            this._nbImagePerRow = nbImagePerRow;

            try
            {
                System.Drawing.Printing.PaperSize newPaperSize = new System.Drawing.Printing.PaperSize("Custom", Convert.ToInt32(PageWidth / 0.254), Convert.ToInt32(PageHeight / 0.254));
                try
                {
                    // Label height is the paper height minus both margins, all in hundredths of an
                    // inch, divided by _nbImagePerRow in integer arithmetic. For example, 1169
                    // with zero margins and 4 per row gives 292. A zero count throws
                    // DivideByZeroException, which the general catch below turns into -1.
                    _nHeightLabel = (newPaperSize.Height - (this._PageMarginTop == 0 ? 0 : Convert.ToInt32(this._PageMarginTop / 0.254))
                        - (this._PageMarginBottom == 0 ? 0 : Convert.ToInt32(this._PageMarginBottom / 0.254))) / this._nbImagePerRow;
                    _nWidthLabel = (newPaperSize.Width - (this._PageMarginLeft == 0 ? 0 : Convert.ToInt32(this._PageMarginLeft / 0.254))
                        - (this._PageMarginRight == 0 ? 0 : Convert.ToInt32(this._PageMarginRight / 0.254))) / this._nbImagePerColumn;

                    int nCheckNbMaxCharacter = 0;
                    // The trial bitmap is 40 units shorter and 90 narrower than the label and is
                    // thrown away; only the character count is kept.
                    Bitmap bitmap = createBarCodeBitmap(strTextToEncode, Convert.ToInt32(_nHeightLabel) - 40, Convert.ToInt32(_nWidthLabel) - 90,
                        this._BarCodeType, this._bPrintWithText, ref nCheckNbMaxCharacter, _QRCodeErrorCorrection, _strTextToAdd);
                    if (bitmap != null) { bitmap.Dispose(); }
                    return nCheckNbMaxCharacter;
                }
                catch (System.OverflowException ex)
                {
                    _strPrintErrorMsg = ex.Message;
                    return -1;
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    _strPrintErrorMsg = ex.Message;
                    return -1;
                }
                catch (Exception ex)
                {
                    _strPrintErrorMsg = ex.Message;
                    return -1;
                }
                catch
                {
                    _strPrintErrorMsg = "Unknow error";
                    return -1;
                }
            }
            catch (ArgumentException)
            {
                // An ArgumentException outside the inner try returns -1 without setting a message.
                return -1;
            }
        }

        /// <summary>
        /// Stores the layout in fields, shows the print dialog and prints nbPageToPrint pages, each
        /// drawn by pdoc_PrintPage. Returns false with PrintErrorMsg set when validation or
        /// printing fails; cancelling the dialog returns true with nothing printed. On success, the
        /// advanced counter is written back to nIncrement so the next call continues the sequence.
        /// </summary>
        public bool PrintBarCode(double PageWidth, double PageHeight, double PageMarginTop, double PageMarginBottom, double PageMarginLeft, double PageMarginRight,
            int nbImagePerColumn, int nbImagePerRow,
            string strTextToEncode, ref int nIncrement, int BarCodeType, bool bPrintWithText, int nbPageToPrint,
            int QRCodeErrorCorrection = 4, string strTextToAdd = "")
        {
            if (nbPageToPrint == 0 || PageWidth == 0 || PageHeight == 0 || string.IsNullOrEmpty(strTextToEncode))
            {
                _strPrintErrorMsg = "Invalid parameters";
                return false;
            }
            PageWidth *= 10;
            PageHeight *= 10;
            PageMarginTop *= 10;
            PageMarginBottom *= 10;
            PageMarginLeft *= 10;
            PageMarginRight *= 10;
            _strPrintErrorMsg = "";
            this._PageWidth = PageWidth;
            this._PageHeight = PageHeight;
            this._PageMarginTop = PageMarginTop;
            this._PageMarginBottom = PageMarginBottom;
            this._PageMarginLeft = PageMarginLeft;
            this._PageMarginRight = PageMarginRight;
            this._strTextToEncode = strTextToEncode;
            this._nIncrement = nIncrement;
            this._BarCodeType = BarCodeType;
            this._QRCodeErrorCorrection = QRCodeErrorCorrection;
            this._bPrintWithText = bPrintWithText;
            this._strTextToAdd = strTextToAdd;
            this._nbImagePerColumn = nbImagePerColumn;
            this._nbImagePerRow = nbImagePerRow;
            System.Drawing.Printing.PrintDocument pdoc = new PrintDocument();
            // The handler takes all its input from instance fields, so they must be set before
            // Print is called.
            pdoc.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(pdoc_PrintPage);
            PrintDialog pnd = new PrintDialog();
            pnd.Document = pdoc;
            try
            {
                if (pnd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Custom paper in hundredths of an inch, with zero document margins, so layout
                    // depends only on the stored margins and the printer's hard margins.
                    System.Drawing.Printing.PaperSize newPaperSize = new System.Drawing.Printing.PaperSize("Custom", Convert.ToInt32(PageWidth / 0.254), Convert.ToInt32(PageHeight / 0.254));
                    pdoc.PrinterSettings = pnd.PrinterSettings;
                    pnd.Document.DefaultPageSettings.PaperSize = newPaperSize;
                    pnd.Document.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0);
                    // Picks the highest horizontal resolution, breaking ties by vertical.
                    PrinterResolution printerResolution = pnd.PrinterSettings.PrinterResolutions
                    .OfType<PrinterResolution>()
                    .OrderByDescending(r => r.X)
                    .ThenByDescending(r => r.Y).First();
                    pnd.Document.DefaultPageSettings.PrinterResolution = printerResolution;
                    pdoc.PrinterSettings.DefaultPageSettings.PrinterResolution = printerResolution;
                    pdoc.PrinterSettings.DefaultPageSettings.PaperSize = pnd.Document.DefaultPageSettings.PaperSize;
                    pdoc.PrinterSettings.DefaultPageSettings.Margins = pnd.Document.DefaultPageSettings.Margins;
                    try
                    {
                        // The handler never sets HasMorePages, so each Print call produces one
                        // page. _nIncrement keeps advancing across calls, so later pages continue
                        // the numbering.
                        for (int i = 0; i < nbPageToPrint; i++)
                        {
                            pdoc.Print();
                        }
                        nIncrement = _nIncrement;
                        pdoc.Dispose();
                        return true;
                    }
                    catch (System.OverflowException ex)
                    {
                        _strPrintErrorMsg = ex.Message;
                        pdoc.Dispose();
                        return false;
                    }
                    catch (System.ComponentModel.Win32Exception ex)
                    {
                        _strPrintErrorMsg = ex.Message;
                        pdoc.Dispose();
                        return false;
                    }
                    catch (Exception ex)
                    {
                        _strPrintErrorMsg = ex.Message;
                        pdoc.Dispose();
                        return false;
                    }
                    catch
                    {
                        _strPrintErrorMsg = "Unknow error";
                        pdoc.Dispose();
                        return false;
                    }
                }
                // Reached when the dialog is not confirmed.
                pdoc.Dispose();
                return true;
            }
            catch (ArgumentException)
            {
                pdoc.Dispose();
                return false;
            }
            finally
            {
                // The dialog is disposed on every exit path; the document is disposed in each
                // branch above.
                pnd.Dispose();
            }
        }

        /// <summary>
        /// Draws one page of labels in millimetre units. It converts the printer's hard margins to
        /// millimetres and shrinks the labels to absorb them. Each label is rendered through
        /// createBarCodeBitmap at a pixel size derived from its millimetres. Labels run left to
        /// right, then top to bottom, and _nIncrement advances once per label.
        /// </summary>
        private void pdoc_PrintPage(object sender, PrintPageEventArgs e)
        {
            Graphics glPage = e.Graphics;
            glPage.PageUnit = GraphicsUnit.Millimeter;

            glPage.SmoothingMode = SmoothingMode.HighQuality;
            glPage.InterpolationMode = InterpolationMode.HighQualityBicubic;
            glPage.PixelOffsetMode = PixelOffsetMode.HighQuality;
            glPage.PageScale = 1;

            // Full label pitch in millimetres. For example, a 297 page with 10 top and bottom
            // margins and 4 per row gives (297 - 20) / 4 = 69.25.
            _nHeightLabel = (_PageHeight - (this._PageMarginTop == 0 ? 0 : this._PageMarginTop) - (this._PageMarginBottom == 0 ? 0 : this._PageMarginBottom))
                / this._nbImagePerRow;
            _nWidthLabel = (_PageWidth - (this._PageMarginLeft == 0 ? 0 : this._PageMarginLeft) - (this._PageMarginRight == 0 ? 0 : this._PageMarginRight))
                / this._nbImagePerColumn;

            float nX = this._PageMarginLeft == 0 ? 0 : Convert.ToInt32(this._PageMarginLeft);
            float nY = this._PageMarginTop == 0 ? 0 : Convert.ToInt32(this._PageMarginTop);
            // Ratio of the paper size in hundredths of an inch to the stored size over 10. For a
            // 210 page, 827 / 21 = 39.4, rounded to 39.
            int nPrinterHorizontalSizeInPixels = Convert.ToInt32(Math.Round(e.PageSettings.PaperSize.Width / (this._PageWidth / 10)));
            int nPrinterVerticalSizeInPixels = Convert.ToInt32(Math.Round(e.PageSettings.PaperSize.Height / (this._PageHeight / 10)));
            // Hard margins come in hundredths of an inch; multiplying by 10 and dividing by the
            // ratio above converts them to page units, so 25 * 10 / 39 = 6.4. A zero margin skips
            // the division.
            float mx = e.PageSettings.HardMarginX;
            if (mx != 0)
            {
                mx = (mx * 10) / nPrinterHorizontalSizeInPixels;
            }
            float my = e.PageSettings.HardMarginY;
            if (my != 0)
            {
                my = (my * 10) / nPrinterVerticalSizeInPixels;
            }
            // Bitmap size uses the label width less one hard margin and the height less two, the
            // same for every label.
            int nNewWidthLabel = Convert.ToInt32(_nWidthLabel - mx);
            double nNewHeightLabel = _nHeightLabel - my * 2;

            for (int i = 0; i < _nbImagePerRow; i++)
            {
                // Only the last row's pitch loses both vertical hard margins; the row advance
                // below uses this pitch.
                double newH = _nHeightLabel;
                if (i + 1 == this._nbImagePerRow)
                {
                    newH -= my * 2;
                }

                nX = this._PageMarginLeft == 0 ? 0 : Convert.ToInt32(this._PageMarginLeft);
                for (int j = 0; j < _nbImagePerColumn; j++)
                {
                    double newW = _nWidthLabel;
                    // The first and last labels in a line step forward by one hard margin less.
                    // With one label per line, that label is both first and last but is reduced
                    // only once.
                    if (j == 0 || j + 1 == this._nbImagePerColumn)
                    {
                        newW -= mx;
                    }

                    // Numbering appends six zero-padded digits, so 42 becomes 000042.
                    string strText = this._strTextToEncode + (this._nIncrement != -1 ? this._nIncrement.ToString("D6") : "");
                    int nCheckNbMaxCharacter = 0;
                    Bitmap bitmap = null;
                    try
                    {
                        // Millimetres times the ratio over 10 give pixels; a 60 mm label at ratio
                        // 39 gives 234 px. Height is scaled with the horizontal ratio and width
                        // with the vertical one.
                        bitmap = createBarCodeBitmap(strText, Convert.ToInt32(Math.Round(nNewHeightLabel * nPrinterHorizontalSizeInPixels / 10)), (nNewWidthLabel * nPrinterVerticalSizeInPixels) / 10,
                            this._BarCodeType, this._bPrintWithText, ref nCheckNbMaxCharacter, this._QRCodeErrorCorrection, _strTextToAdd);
                    }
                    catch (Exception)
                    {
                    }
                    // A label that failed to render leaves a blank cell, but the position and the
                    // counter still advance.
                    if (bitmap != null)
                    {
                        glPage.DrawImage(bitmap, nX, nY);
                        bitmap.Dispose();
                    }
                    nX = nX + Convert.ToSingle(newW);
                    if (this._nIncrement != -1)
                    {
                        // The counter wraps from 999999 to 0 so it always fits six digits.
                        if (this._nIncrement < 999999)
                        {
                            this._nIncrement++;
                        }
                        else
                        {
                            this._nIncrement = 0;
                        }
                    }
                }
                nY = nY + Convert.ToSingle(newH);
            }
        }

        /// <summary>
        /// Decodes every barcode ZXing finds in the image, with TryHarder on, and returns their
        /// non-empty texts. No result gives an empty list. The three caught exception types return
        /// the list as collected so far; any other exception propagates.
        /// </summary>
        protected List<string> Read(Bitmap bmp, bool _bAutoRotate = false, bool _tryWithGDIPicture = false)
        {
            List<string> CodeQRValue = new List<string>();
            try
            {
                BarcodeReader reader = new BarcodeReader();
                reader.Options.TryHarder = true;
                reader.AutoRotate = _bAutoRotate;
                Result[] results = reader.DecodeMultiple(bmp);
                if (results != null)
                {
                    for (int i = 0; i < results.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(results[i].Text))
                        {
                            CodeQRValue.Add(results[i].Text);
                        }
                    }
                }
            }
            catch (System.IndexOutOfRangeException)
            {
                return CodeQRValue;
            }
            catch (System.IO.FileNotFoundException)
            {
                return CodeQRValue;
            }
            catch (NullReferenceException)
            {
                return CodeQRValue;
            }
            index++;
            return CodeQRValue;
        }

        /// <summary>
        /// Copies cropRect of src into a new bitmap of the rectangle's size at 1:1 scale; the
        /// caller owns the result.
        /// </summary>
        protected Bitmap GetBitmap(Bitmap src, Rectangle cropRect)
        {
            Bitmap target = new Bitmap(cropRect.Width, cropRect.Height);

            using (Graphics g = Graphics.FromImage(target))
            {
                g.DrawImage(src, new Rectangle(0, 0, target.Width, target.Height), cropRect, GraphicsUnit.Pixel);
            }
            return target;
        }

        /// <summary>
        /// Returns b rotated by Angle degrees about its centre, on a new bitmap grown to the
        /// bounding box of the rotated corners so no corner is clipped. For example, 100 x 50 at 2
        /// degrees gives width 100 cos 2 + 50 sin 2 = 101.7 and height 100 sin 2 + 50 cos 2 = 53.5,
        /// rounded up to 102 x 54.
        /// </summary>
        private Bitmap GetRotate(Bitmap b, float Angle)
        {
            float xCenter = b.Width / 2.0f;
            float yCenter = b.Height / 2.0f;
            // Corners are rotated by the negated angle only to measure the extents. The rectangle
            // is symmetric about its centre, so the sign does not change the size.
            float newAngle = -(float)(Angle / 180 * Math.PI);
            PointF[] points = new PointF[] { new PointF(-xCenter, -yCenter), new PointF(xCenter, -yCenter),
            new PointF(xCenter, yCenter), new PointF(-xCenter, yCenter)};

            for (int i = 0; i < 4; i++)
            {
                PointF p = points[i];
                points[i] = new PointF((float)(p.X * Math.Cos(newAngle) - p.Y * Math.Sin(newAngle)), (float)(p.X * Math.Sin(newAngle) + p.Y * Math.Cos(newAngle)));
            }
            float minX = points[0].X, maxX = minX, minY = points[0].Y, maxY = minY;
            if (float.IsNaN(minX) || float.IsNaN(minY))
            {
                return b;
            }
            for (int i = 1; i < 4; i++)
            {
                PointF p = points[i];
                minX = Math.Min(minX, p.X);
                maxX = Math.Max(maxX, p.X);
                minY = Math.Min(minY, p.Y);
                maxY = Math.Max(maxY, p.Y);
            }
            SizeF newSize = new SizeF(maxX - minX, maxY - minY);
            Bitmap b2 = new Bitmap((int)Math.Ceiling(newSize.Width), (int)Math.Ceiling(newSize.Height), b.PixelFormat);
            using (Graphics g2 = Graphics.FromImage(b2))
            {
                // GDI+ applies these transforms to each drawn point in reverse order: the image is
                // centred on the origin, rotated, then placed at the centre of the larger canvas.
                g2.TranslateTransform(newSize.Width / 2.0f, newSize.Height / 2.0f);//move rotation point to center of image                    
                g2.RotateTransform(Angle);
                g2.TranslateTransform(-b.Width / 2.0f, -b.Height / 2.0f);//move image back
                g2.DrawImage(b, 0, 0);
            }
            return b2;
        }

        /// <summary>
        /// Stretches b to exactly nWidth x nHeight without keeping the aspect ratio; callers pass a
        /// proportional height.
        /// </summary>
        protected Bitmap ResizeBitmap(Bitmap b, int nWidth, int nHeight)
        {
            Bitmap newBmp = new Bitmap(nWidth, nHeight);
            using (Graphics gl = Graphics.FromImage(newBmp))
            {
                gl.DrawImage(b, 0, 0, nWidth, nHeight);
            }
            return newBmp;
        }

        /// <summary>
        /// Large scans are scaled to 1000 px wide, keeping the aspect ratio, to speed up the
        /// rotation retries. For example, 2480 x 3508 becomes 1000 x 1414. The scaled copy is
        /// disposed after the call; _bmp keeps the scan.
        /// </summary>
        public bool ContainsCode(string str, int barcodetype, bool bCheckWithFindNoCase, ref uint indexIncrement)
        {
            // Without a scan there is nothing to search.
            if (_bmp == null) { return false; }
            Bitmap bmp = _bmp;
            bool bResizedImage = false;
            if (_bmp.Width > 1000)
            {
                double ratio = 1000.0 / _bmp.Width;
                double NewHeight = _bmp.Height * ratio;
                bmp = ResizeBitmap(_bmp, 1000, (int)NewHeight);
                bResizedImage = true;
            }

            // With bCheckWithFindNoCase, a decoded text only needs to contain str, and a match
            // also fills indexIncrement from that text's digits.
            if (CheckCodeRotation(bmp, str, barcodetype, bCheckWithFindNoCase, ref indexIncrement))
            {
                if (bResizedImage == true) { bmp.Dispose(); }
                return true;
            }

            if (bResizedImage == true) { bmp.Dispose(); }
            return false;
        }

        /// <summary>
        /// Same resize and rotation search as ContainsCode, but a decoded text must equal str
        /// ignoring case, and the parsed index is thrown away.
        /// </summary>
        public bool IsCode(string str)
        {
            if (_bmp == null) { return false; }
            Bitmap bmp = _bmp;
            bool bResizedImage = false;
            if (_bmp.Width > 1000)
            {
                double ratio = 1000.0 / _bmp.Width;
                double NewHeight = _bmp.Height * ratio;
                bmp = ResizeBitmap(_bmp, 1000, (int)NewHeight);
                bResizedImage = true;
            }

            uint nIndex = 0;
            if (CheckCodeRotation(bmp, str, 0, false, ref nIndex))
            {
                if (bResizedImage == true) { bmp.Dispose(); }
                return true;
            }
            if (bResizedImage == true) { bmp.Dispose(); }
            return false;
        }

        /// <summary>
        /// Corners clockwise from top-left. Right and Bottom lie one past the last pixel.
        /// </summary>
        private Point[] GetPoints(Rectangle rectangle)
        {
            Point[] points = new Point[4];
            points[0] = new Point(rectangle.Left, rectangle.Top);
            points[1] = new Point(rectangle.Right, rectangle.Top);
            points[2] = new Point(rectangle.Right, rectangle.Bottom);
            points[3] = new Point(rectangle.Left, rectangle.Bottom);
            return points;
        }

        /// <summary>
        /// Tries angles 0, 0, 2, -2, 4, -4 and so on up to 18 and -18 degrees, stopping at the
        /// first match, so at most 20 decodes run. Each rotated copy is disposed right after
        /// decoding.
        /// </summary>
        protected bool CheckCodeRotation(Bitmap bmp, string str, int barcodetype, bool bCheckWithFindNoCase, ref uint indexIncrement)
        {
            List<string> data;
            for (int i = 0; i < 10; i++)
            {
                Bitmap newBmp = GetRotate(bmp, 2 * i);
                data = Read(newBmp, false);
                newBmp.Dispose();
                if (IsString(str, data, bCheckWithFindNoCase, ref indexIncrement))
                {
                    _debugImageInformation += "X";
                    return true;
                }
                newBmp = GetRotate(bmp, -2 * i);
                data = Read(newBmp, false);
                newBmp.Dispose();
                if (IsString(str, data, bCheckWithFindNoCase, ref indexIncrement))
                {
                    _debugImageInformation += "\tX";
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds the bounding box of pure black pixels, where R, G and B are all 0 and alpha is
        /// ignored. It scans columns from the left and right and rows from the top and bottom.
        /// Width and Height are distances between the first and last black line, so before
        /// inflating, the right and bottom black lines fall just outside. A found box is grown by a
        /// pixel per side, clamped, and its offset added to _rectQRCode; otherwise the full image
        /// is returned and _rectQRCode is left alone.
        /// </summary>
        private Rectangle GetAutoCropImage(Bitmap _imgToCrop, ref Rectangle _rectQRCode, bool bInflate = true)
        {
            Rectangle newRect = new Rectangle();
            bool bCheckForPixel = false;
            for (int w = 0; w < _imgToCrop.Width; w++)
            {
                for (int h = 0; h < _imgToCrop.Height; h++)
                {
                    if (_imgToCrop.GetPixel(w, h).R == 0 && _imgToCrop.GetPixel(w, h).G == 0 && _imgToCrop.GetPixel(w, h).B == 0)
                    {
                        newRect.X = w;
                        bCheckForPixel = true;
                        break;
                    }
                }
                if (bCheckForPixel)
                {
                    break;
                }
            }

            bCheckForPixel = false;
            // The right-hand scan stops before X, so a single black column leaves Width at 0 and
            // falls to the full-image case.
            for (int w = _imgToCrop.Width - 1; w > newRect.X; w--)
            {
                for (int h = 0; h < _imgToCrop.Height; h++)
                {
                    if (_imgToCrop.GetPixel(w, h).R == 0 && _imgToCrop.GetPixel(w, h).G == 0 && _imgToCrop.GetPixel(w, h).B == 0)
                    {
                        newRect.Width = w - newRect.X;
                        bCheckForPixel = true;
                        break;
                    }
                }
                if (bCheckForPixel)
                {
                    break;
                }
            }

            bCheckForPixel = false;
            for (int h = 0; h < _imgToCrop.Height; h++)
            {
                for (int w = 0; w < _imgToCrop.Width; w++)
                {
                    if (_imgToCrop.GetPixel(w, h).R == 0 && _imgToCrop.GetPixel(w, h).G == 0 && _imgToCrop.GetPixel(w, h).B == 0)
                    {
                        bCheckForPixel = true;
                        newRect.Y = h;
                        break;
                    }
                }
                if (bCheckForPixel)
                {
                    break;
                }
            }

            bCheckForPixel = false;
            for (int h = _imgToCrop.Height - 1; h > newRect.Y; h--)
            {
                for (int w = 0; w < _imgToCrop.Width; w++)
                {
                    if (_imgToCrop.GetPixel(w, h).R == 0 && _imgToCrop.GetPixel(w, h).G == 0 && _imgToCrop.GetPixel(w, h).B == 0)
                    {
                        newRect.Height = h - newRect.Y;
                        bCheckForPixel = true;
                        break;
                    }
                }
                if (bCheckForPixel)
                {
                    break;
                }
            }

            if (newRect.Height > 1 && newRect.Width > 1)
            {
                // Inflate moves X and Y back by one and adds 2 to each size. For example, black
                // columns 10 to 60 give X 10 and Width 50, then X 9 and Width 52.
                if (bInflate) { newRect.Inflate(1, 1); }
                if (newRect.X < 0) { newRect.X = 0; }
                if (newRect.Y < 0) { newRect.Y = 0; }
                // Sizes are capped against _rectQRCode, not against the image.
                if (newRect.Width >= _rectQRCode.Width) { newRect.Width = _rectQRCode.Width - newRect.X; }
                if (newRect.Height >= _rectQRCode.Height) { newRect.Height = _rectQRCode.Height - newRect.Y; }
                // Offsets are added because this crop is relative to the region _rectQRCode
                // already describes.
                _rectQRCode.X += newRect.X;
                _rectQRCode.Width = newRect.Width;
                _rectQRCode.Y += newRect.Y;
                _rectQRCode.Height = newRect.Height;
            }
            else
            {
                newRect.X = 0;
                newRect.Y = 0;
                newRect.Width = _imgToCrop.Width;
                newRect.Height = _imgToCrop.Height;
            }
            return newRect;
        }

        /// <summary>
        /// Upper-cases str and each decoded text with the invariant culture before comparing. With
        /// bCheckWithFindNoCase, a text containing str matches, and all its digits, in order, are
        /// joined into indexIncrement. So 'IndexMe000042' gives 42, while 'A1-000042' gives 1000042
        /// because the 1 counts too. Otherwise a text must equal str exactly. Null data or no match
        /// returns false.
        /// </summary>
        protected bool IsString(string str, List<string> data, bool bCheckWithFindNoCase, ref uint indexIncrement)
        {
            str = str.ToUpperInvariant();
            if (data != null)
            {
                for (int i = 0; i < data.Count; i++)
                {
                    if (bCheckWithFindNoCase)
                    {
                        if (data[i].ToUpperInvariant().IndexOf(str) != -1)
                        {
                            try
                            {
                                // Reset first, so a match with no digits, or with more digits than
                                // a uint holds, leaves 0.
                                indexIncrement = 0;
                                string numeric = "";
                                for (int j = 0; j < data[i].Length; j++)
                                {
                                    if (char.IsDigit(data[i][j]))
                                    {
                                        numeric += data[i][j];
                                    }
                                }
                                if (!string.IsNullOrEmpty(numeric))
                                {
                                    indexIncrement = Convert.ToUInt32(numeric);
                                }
                            }
                            catch (System.FormatException)
                            {
                            }
                            catch (System.OverflowException)
                            {
                            }
                            return true;
                        }
                    }
                    else
                    {
                        if (data[i].ToUpperInvariant().CompareTo(str) == 0)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}
