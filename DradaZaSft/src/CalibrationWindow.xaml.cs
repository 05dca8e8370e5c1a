/*
 * Collects contact and return details for a calibration shipment, stores most of them as settings,
 * and prints a two-page sheet. The constructor fills the text boxes from the saved settings, so
 * the window opens with the last values used. The print handler writes the boxes back and saves.
 * It then builds each page as a list of lines and hands both pages to one printer document.
 */
#pragma warning disable CS8618 // Non-nullable field must contain a value when exiting constructor.

using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using static DradaZa.Sft.SolrivioPrinterDocument;

namespace DradaZa.Sft
{
    [SupportedOSPlatform("windows")]
    partial class CalibrationWindow : Window
    {
        /// <summary>
        /// Shared settings object. The window reads it once when built and writes to it only in the
        /// print handler, where Save persists the changes.
        /// </summary>
        SftSettings sftSettings = SftSettings.Default;

        internal CalibrationWindow()
        {
            InitializeComponent();
            ContactNameTextBox.Text = sftSettings.ContactName;
            ContactPhoneNumberTextBox.Text = sftSettings.ContactPhone;
            AddressTextBox.Text = sftSettings.ContactAddress;
            CityTextBox.Text = sftSettings.ContactCity;
            PostcodeTextBox.Text = sftSettings.ContactPostCode;
            CountryTextBox.Text = sftSettings.ContactCountry;
            NotesTextBox.Text = sftSettings.ContactNotes;
            // The serial number is loaded from PreviousDeviceSerialNumber, but the print handler
            // never writes it back, so edits to this box reach the printout only.
            SftSerialNumberTextBox.Text = sftSettings.PreviousDeviceSerialNumber;
        }

        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            // Only these seven contact fields are stored for the next session; the order number
            // and serial number are not. Notes are saved here but appear on neither page.
            sftSettings.ContactName = ContactNameTextBox.Text;
            sftSettings.ContactPhone = ContactPhoneNumberTextBox.Text;
            sftSettings.ContactAddress = AddressTextBox.Text;
            sftSettings.ContactCity = CityTextBox.Text;
            sftSettings.ContactPostCode = PostcodeTextBox.Text;
            sftSettings.ContactCountry = CountryTextBox.Text;
            sftSettings.ContactNotes = NotesTextBox.Text;
            sftSettings.Save();

            // Page one goes inside the parcel. Only its heading passes a centred alignment, the
            // lines with empty text serve as spacers, and the rest take the constructor's default
            // alignment.
            var doc = new SolrivioPrinterDocument();
            List<PageLine> page1 = new List<PageLine>();
            page1.Add(new SolrivioPrinterDocument.PageLine("Place in the parcel", SolrivioPrinterDocument.HeaderTwoFont, StringAlignment.Center));
            page1.Add(new SolrivioPrinterDocument.PageLine("", SolrivioPrinterDocument.HeaderOneFont));
            page1.Add(new SolrivioPrinterDocument.PageLine("SFT Calibration", SolrivioPrinterDocument.HeaderOneFont));
            page1.Add(new SolrivioPrinterDocument.PageLine("Contact Details", SolrivioPrinterDocument.HeaderOneFont));
            page1.Add(new SolrivioPrinterDocument.PageLine("Name: " + ContactNameTextBox.Text, SolrivioPrinterDocument.HeaderTwoFont));
            page1.Add(new SolrivioPrinterDocument.PageLine("Phone: " + ContactPhoneNumberTextBox.Text, SolrivioPrinterDocument.HeaderTwoFont));
            page1.Add(new SolrivioPrinterDocument.PageLine("Order Number: " + OrderNumberTextBox.Text, SolrivioPrinterDocument.HeaderTwoFont));
            page1.Add(new SolrivioPrinterDocument.PageLine("SN: " + SftSerialNumberTextBox.Text, SolrivioPrinterDocument.HeaderTwoFont));
            page1.Add(new SolrivioPrinterDocument.PageLine("", SolrivioPrinterDocument.HeaderTwoFont));
            page1.Add(new SolrivioPrinterDocument.PageLine("Return Address", SolrivioPrinterDocument.HeaderOneFont));
            page1.Add(new SolrivioPrinterDocument.PageLine("Address: " + AddressTextBox.Text, SolrivioPrinterDocument.HeaderTwoFont));
            page1.Add(new SolrivioPrinterDocument.PageLine("City: " + CityTextBox.Text, SolrivioPrinterDocument.HeaderTwoFont));
            page1.Add(new SolrivioPrinterDocument.PageLine("Postcode: " + PostcodeTextBox.Text, SolrivioPrinterDocument.HeaderTwoFont));
            doc.Pages.Add(page1);

            // Page two is the shipping label: a fixed destination block, then a From block built
            // from the current text boxes. City and postcode share one line, so "Oslo" and "0150"
            // give "Oslo 0150". The country box is printed only here.
            List<PageLine> page2 = new List<PageLine>();
            page2.Add(new SolrivioPrinterDocument.PageLine("Ship to here", SolrivioPrinterDocument.HeaderTwoFont, StringAlignment.Center));
            page2.Add(new SolrivioPrinterDocument.PageLine("", SolrivioPrinterDocument.HeaderTwoFont));
            page2.Add(new SolrivioPrinterDocument.PageLine("To", SolrivioPrinterDocument.HeaderOneFont));
            page2.Add(new SolrivioPrinterDocument.PageLine("Sample Devices Company", SolrivioPrinterDocument.HeaderOneFont));
            page2.Add(new SolrivioPrinterDocument.PageLine("100 Example Street", SolrivioPrinterDocument.HeaderTwoFont));
            page2.Add(new SolrivioPrinterDocument.PageLine("Unit 1", SolrivioPrinterDocument.HeaderTwoFont));
            page2.Add(new SolrivioPrinterDocument.PageLine("Sampletown 0000", SolrivioPrinterDocument.HeaderTwoFont));
            page2.Add(new SolrivioPrinterDocument.PageLine("Exampleland", SolrivioPrinterDocument.HeaderTwoFont));
            page2.Add(new SolrivioPrinterDocument.PageLine("Ph: +00 0 000 0000", SolrivioPrinterDocument.HeaderTwoFont));
            page2.Add(new SolrivioPrinterDocument.PageLine("Attn: SFT", SolrivioPrinterDocument.HeaderTwoFont));
            page2.Add(new SolrivioPrinterDocument.PageLine("", SolrivioPrinterDocument.HeaderTwoFont));
            page2.Add(new SolrivioPrinterDocument.PageLine("From", SolrivioPrinterDocument.HeaderOneFont));
            page2.Add(new SolrivioPrinterDocument.PageLine(AddressTextBox.Text, SolrivioPrinterDocument.BodyFont));
            page2.Add(new SolrivioPrinterDocument.PageLine(CityTextBox.Text + " " + PostcodeTextBox.Text, SolrivioPrinterDocument.BodyFont));
            page2.Add(new SolrivioPrinterDocument.PageLine(CountryTextBox.Text, SolrivioPrinterDocument.BodyFont));
            page2.Add(new SolrivioPrinterDocument.PageLine("Ph: " + ContactPhoneNumberTextBox.Text, SolrivioPrinterDocument.BodyFont));
            doc.Pages.Add(page2);

            // Settings were saved before the document was built, so they persist whatever happens
            // during printing.
            doc.Print();
        }
    }
}
