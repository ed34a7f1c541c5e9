/*
 * Writes a QR label and a Code 128 label to PNG files, then reads the QR file back to match and
 * search its text. It then checks how a caption fits an A4 sheet of 3 by 8 labels and prints one
 * page of them, with a timer standing in for the user.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using IMQRCode;

namespace IMQRCode.Example
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            bool qr = QRFinder.createBarCode("label-qr.png", "DOC-000123", 300, 300, 0, true, 4, "Invoices");
            bool code128 = QRFinder.createBarCode("label-128.png", "DOC-000124", 200, 400, 1, true);
            Console.WriteLine("createBarCode QR: " + qr + ", Code 128: " + code128);

            using (Bitmap scan = new Bitmap("label-qr.png"))
            {
                Console.WriteLine("IsCode(\"doc-000123\"): " + new QRFinder(scan).IsCode("doc-000123"));
                uint number = 0;
                // number receives the digits that follow the prefix in the decoded text, so
                // DOC-000123 leaves it at 123.
                bool found = new QRFinder(scan).ContainsCode("DOC-", 0, true, ref number);
                Console.WriteLine("ContainsCode(\"DOC-\", find mode): " + found + ", number " + number);
            }

            QRFinder sheet = new QRFinder();
            // The same counter goes by ref into both sheet calls; after printing it holds the next
            // label number.
            int counter = 1;
            int fit = sheet.CheckTextLengthInBarCode(21, 29.7, 0, 0, 0, 0, 3, 8, "DOC-", ref counter, 0, true, 4, "Invoices");
            Console.WriteLine("CheckTextLengthInBarCode (A4, 3 x 8): " + fit + " " + sheet.PrintErrorMsg);

            // Nobody sits at the print dialog here: a timer presses its OK button.
            Timer ok = new Timer { Interval = 500 };
            ok.Tick += (sender, e) =>
            {
                if (Application.OpenForms.Count > 0)
                {
                    // Stopping before the click keeps the timer from pressing a button a second
                    // time.
                    ok.Stop();
                    Application.OpenForms[0].AcceptButton.PerformClick();
                }
            };
            ok.Start();
            bool printed = sheet.PrintBarCode(21, 29.7, 0, 0, 0, 0, 3, 8, "DOC-", ref counter, 0, true, 1, 4, "Invoices");
            Console.WriteLine("PrintBarCode (A4, 3 x 8, 1 page): " + printed + ", counter " + counter + " " + sheet.PrintErrorMsg);
        }
    }
}
