/*
 * Exercises QRFinder through its public calls and one private page handler, using ZXing to decode
 * what it draws. Label files and bitmaps are decoded to check format, text, size and
 * error-correction level. The sheet calls are checked for caption fit, counter numbering and
 * margin drawing. Print tests run PrintBarCode while a Windows Forms timer answers its modal
 * dialog, and the margin test then feeds the page handler a bitmap-backed Graphics.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using ZXing;

namespace IMQRCode.Tests
{
    public class QRFinderTests
    {
        private static Result Decode(Bitmap bmp)
        {
            BarcodeReader reader = new BarcodeReader();
            reader.Options.TryHarder = true;
            return reader.Decode(bmp);
        }

        [Fact]
        public void CreateBarCodeWritesQrAndCode128LabelsAndRefusesEmptyText()
        {
            // GetTempFileName creates an empty file and returns its name; the .png suffix gives a
            // fresh path beside it for createBarCode to write.
            string qrPath = Path.GetTempFileName() + ".png";
            string codePath = Path.GetTempFileName() + ".png";
            Assert.True(QRFinder.createBarCode(qrPath, "DOC-000123", 300, 300, 0, true, 4, "Invoices"));
            Assert.True(QRFinder.createBarCode(codePath, "DOC-000124", 200, 400, 1, true));
            using (Bitmap qr = new Bitmap(qrPath))
            using (Bitmap code = new Bitmap(codePath))
            {
                Assert.Equal(new Size(300, 300), qr.Size);
                Result qrResult = Decode(qr);
                Assert.Equal(BarcodeFormat.QR_CODE, qrResult.BarcodeFormat);
                Assert.Equal("DOC-000123", qrResult.Text);
                Result codeResult = Decode(code);
                Assert.Equal(BarcodeFormat.CODE_128, codeResult.BarcodeFormat);
                Assert.Equal("DOC-000124", codeResult.Text);
            }
            Assert.False(QRFinder.createBarCode(Path.GetTempFileName() + ".png", "", 300, 300, 0, true));
        }

        [Fact]
        public void CreateBarCodeBitmapCutsACaptionThatDoesNotFit()
        {
            // Starting at 99 shows whether the call wrote the ref value: a caption that fits must
            // leave it alone, while the 40-character one must lower it to between 1 and 39.
            int nbMaxCharacter = 99;
            using (Bitmap label = QRFinder.createBarCodeBitmap("DOC-1", 300, 300, 0, true, ref nbMaxCharacter, 4, "Short"))
            {
                Assert.Equal("DOC-1", Decode(label).Text);
            }
            Assert.Equal(99, nbMaxCharacter);

            string caption = new string('W', 40);
            using (Bitmap label = QRFinder.createBarCodeBitmap("DOC-1", 300, 300, 0, true, ref nbMaxCharacter, 4, caption))
            {
                Assert.Equal("DOC-1", Decode(label).Text);
            }
            Assert.InRange(nbMaxCharacter, 1, caption.Length - 1);
        }

        [Fact]
        public void CreateQRCodeGivesABitmapOfTheAskedSize()
        {
            // The bitmap comes back 240 wide and 200 high, so createQRCode takes the height before
            // the width.
            using (Bitmap qr = QRFinder.createQRCode("QRDATA-42", 200, 240))
            {
                Assert.Equal(new Size(240, 200), qr.Size);
                Assert.Equal("QRDATA-42", Decode(qr).Text);
            }
        }

        [Fact]
        public void CreateQRCodeUsesTheErrorCorrectionLevelAsked()
        {
            using (Bitmap low = QRFinder.createQRCode("QRDATA-42", 200, 200, 0))
            using (Bitmap byDefault = QRFinder.createQRCode("QRDATA-42", 200, 200))
            {
                Assert.Equal("L", Decode(low).ResultMetadata[ResultMetadataType.ERROR_CORRECTION_LEVEL].ToString());
                Assert.Equal("H", Decode(byDefault).ResultMetadata[ResultMetadataType.ERROR_CORRECTION_LEVEL].ToString());
            }
        }

        [Fact]
        public void CheckTextLengthInBarCodeOnAnA4Sheet()
        {
            QRFinder finder = new QRFinder();
            int counter = 1;
            // 21 by 29.7 is A4 in centimetres; with a 3 by 8 grid a short caption fits, so 0 comes
            // back with an empty message.
            Assert.Equal(0, finder.CheckTextLengthInBarCode(21, 29.7, 0, 0, 0, 0, 3, 8, "DOC-", ref counter, 0, true, 4, "Invoices"));
            Assert.Equal("", finder.PrintErrorMsg);

            string caption = new string('W', 60);
            // A caption that is too wide gives a count between 1 and its length minus one, the
            // same signal createBarCodeBitmap gives through nbMaxCharacter.
            int fit = finder.CheckTextLengthInBarCode(21, 29.7, 0, 0, 0, 0, 3, 8, "DOC-", ref counter, 0, true, 4, caption);
            Assert.InRange(fit, 1, caption.Length - 1);

            Assert.Equal(-1, finder.CheckTextLengthInBarCode(0, 29.7, 0, 0, 0, 0, 3, 8, "DOC-", ref counter, 0, true));
            Assert.Equal("Invalid parameters", finder.PrintErrorMsg);

            // A zero in the second grid count also gives -1, but the test only requires some
            // message.
            Assert.Equal(-1, finder.CheckTextLengthInBarCode(21, 29.7, 0, 0, 0, 0, 3, 0, "DOC-", ref counter, 0, true));
            Assert.NotEqual("", finder.PrintErrorMsg);
        }

        // Answers the print dialog as a user would, with OK or Cancel; tells whether it was shown.
        private static bool PrintAnswering(bool ok, ref int counter, int pages, QRFinder finder, out bool printed, double marginLeft = 0)
        {
            // shown stays false when PrintBarCode returns without opening a modal form, as it does
            // with zero pages.
            bool shown = false;
            // This timer ticks on the UI message loop, which the modal print dialog keeps running
            // while PrintBarCode blocks, so Tick can answer the dialog.
            using (Timer timer = new Timer { Interval = 200 })
            {
                timer.Tick += (sender, e) =>
                {
                    // Mono keeps its hidden printing status form open after a print: the dialog is
                    // the modal form.
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal);
                    if (dialog != null)
                    {
                        timer.Stop();
                        shown = true;
                        (ok ? dialog.AcceptButton : dialog.CancelButton).PerformClick();
                    }
                };
                timer.Start();
                printed = finder.PrintBarCode(21, 29.7, 0, 0, marginLeft, 0, 3, 8, "DOC-", ref counter, 0, true, pages, 4, "Invoices");
            }
            return shown;
        }

        [Fact]
        public void PrintBarCodeCarriesTheCounterAcrossPagesAndWraps()
        {
            QRFinder finder = new QRFinder();
            int counter = 999990;
            // Two pages of 24 labels use 48 numbers from 999990, and 999990 + 48 modulo 1,000,000
            // is 38: the run goes 999990 to 999999, then 0 to 37.
            Assert.True(PrintAnswering(true, ref counter, 2, finder, out bool printed));
            Assert.True(printed);
            Assert.Equal("", finder.PrintErrorMsg);
            Assert.Equal(38, counter);
        }

        [Fact]
        public void PrintBarCodeCancelledOrWithNoPages()
        {
            QRFinder finder = new QRFinder();
            int counter = 7;
            // Cancelling still returns true, but the counter must stay at 7.
            Assert.True(PrintAnswering(false, ref counter, 2, finder, out bool printed));
            Assert.True(printed);
            Assert.Equal(7, counter);

            // With zero pages no dialog appears, so the helper reports it unshown.
            Assert.False(PrintAnswering(true, ref counter, 0, finder, out printed));
            Assert.False(printed);
            Assert.Equal("Invalid parameters", finder.PrintErrorMsg);
        }

        [Fact]
        public void PrintBarCodeKeepsEveryRowInsideTheLeftMargin()
        {
            QRFinder finder = new QRFinder();
            int counter = 1;
            // The cancelled dialog leaves the sheet set up; its page handler then draws on a bitmap.
            PrintAnswering(false, ref counter, 1, finder, out bool printed, 2);
            // 2100 by 2970 pixels covers A4's 210 by 297 mm at the resolution set below.
            using (Bitmap page = new Bitmap(2100, 2970))
            {
                // 10 px a millimetre, so the 2 cm margin is 200 px wide.
                page.SetResolution(254, 254);
                using (Graphics g = Graphics.FromImage(page))
                {
                    g.Clear(Color.Red);
                    // PaperSize counts in hundredths of an inch, so 827 by 1169 is A4.
                    PageSettings settings = new PageSettings { PaperSize = new PaperSize("A4", 827, 1169) };
                    // The handler is private, so reflection reaches it, with a null sender and
                    // empty bounds.
                    typeof(QRFinder).GetMethod("pdoc_PrintPage", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(finder, new object[] { null, new PrintPageEventArgs(g, Rectangle.Empty, Rectangle.Empty, settings) });
                }
                // Labels have a white ground: the margin stays red, the first column starts at its edge.
                Assert.All(Enumerable.Range(0, 297), y => Assert.Equal(Color.Red.ToArgb(), page.GetPixel(190, y * 10).ToArgb()));
                // x = 210 px is 1 mm past the margin and y = 2900 px is near the page foot, so
                // white there shows a label drawn right at the margin edge low on the page.
                Assert.Equal(Color.White.ToArgb(), page.GetPixel(210, 2900).ToArgb());
            }
        }

        [Fact]
        public void IsCodeFindsOnlyTheCodeInTheScan()
        {
            using (Bitmap scan = QRFinder.createQRCode("DOC-000123", 300, 300))
            {
                Assert.True(new QRFinder(scan).IsCode("doc-000123"));
                Assert.False(new QRFinder(scan).IsCode("DOC-000124"));
            }
        }

        [Fact]
        public void IsCodeFindsATurnedCode128LabelInALargeScan()
        {
            int nbMaxCharacter = 0;
            using (Bitmap label = QRFinder.createBarCodeBitmap("DOC-000125", 150, 800, 1, true, ref nbMaxCharacter))
            using (Bitmap scan = new Bitmap(2400, 1800))
            {
                using (Graphics g = Graphics.FromImage(scan))
                {
                    g.Clear(Color.White);
                    // The origin moves to the scan's centre and turns 10 degrees, so drawing at
                    // minus half the label size centres the label there, tilted.
                    g.TranslateTransform(1200, 900);
                    g.RotateTransform(10);
                    g.DrawImage(label, -label.Width / 2, -label.Height / 2);
                }
                QRFinder finder = new QRFinder(scan);
                Assert.True(finder.IsCode("DOC-000125"));
                // The scan is scaled down for each call and stays whole for the next one.
                uint number = 0;
                // The lower-case prefix still matches, and the digits 000125 after it come back as
                // 125.
                Assert.True(finder.ContainsCode("doc-", 1, true, ref number));
                Assert.Equal(125u, number);
            }
        }

        [Fact]
        public void ContainsCodeInFindModeGivesTheDigitsOfTheCode()
        {
            uint number = 0;
            using (Bitmap scan = QRFinder.createQRCode("DOC-000123", 300, 300))
            {
                // doc- matches DOC- in the scan, and the digits after it, 000123, are read as 123.
                Assert.True(new QRFinder(scan).ContainsCode("doc-", 0, true, ref number));
            }
            Assert.Equal(123u, number);
            Assert.False(new QRFinder().ContainsCode("DOC-", 0, true, ref number));
        }
    }
}
