/*
 * Renders sample invoices from the samples folder beside the test binaries through CreatePDF and
 * checks the HTML with regular expressions: page counters, signer names with their stamps, and the
 * QR image. Expected stamps come from ImageGenerator itself, so a stamp matches only if its colour
 * and shape give identical PNG bytes. One test adds the company certificate to the machine's
 * Disallowed store and removes it in finally. Other tests cover addBreakPages on a table with no
 * rows and input with no stylesheet instruction.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Xml;
using EldeNo.Controller;
using Xunit;
namespace EldeNo.Tests
{
    public class CreatePDFTests
    {
        /// <summary>
        /// DsigGeneratorTests also uses this, which is why it is internal.
        /// </summary>
        internal static string Sample(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples", name);
        }

        private static string Render(string invoice = "invoice.xml")
        {
            return CreatePDF.CreatePDFFromXMLAndXSLT("File:" + Sample(invoice), File.ReadAllText(Sample("invoice.xsl")));
        }

        /// <summary>
        /// Company and customer stamps differ only in element name, so this one expected value
        /// serves for both signers.
        /// </summary>
        private static string Stamp(bool valid, bool unknown)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<stamp/>");
            ImageGenerator.AddCompanyImage(doc, valid, unknown);
            return doc.DocumentElement.InnerText;
        }

        /// <summary>
        /// The signer's name and stamp in the block that starts with label, on the last page.
        /// </summary>
        private static string[] Signer(string html, string label)
        {
            // Group 1 is the name up to the next tag and group 2 the Base64 stamp. If nothing
            // matches, both values are empty strings, so the assertion fails with a diff rather
            // than an exception.
            Match match = Regex.Match(html, label + ": ([^<]*)</p>\\s*<img src=\"data:image/png;base64,([^\"]*)\"");
            return new[] { match.Groups[1].Value, match.Groups[2].Value };
        }

        [Fact]
        public void RendersTheSampleAsThreePagesWithSignersStampsAndQRCode()
        {
            string html = Render();

            // Exactly three counters must appear, in this order and with this wording.
            Assert.Equal(new[] { "trang 1 cua 3", "tiep theo trang truoc, trang 2 cua 3", "Tiep theo trang truoc, trang 3 cua 3" },
                Regex.Matches(html, "id='countPage'>([^<]*)<").Cast<Match>().Select(m => m.Groups[1].Value));
            // The test CA is in no store, so both certificates' status is Unknown.
            Assert.Equal(new[] { "Cong Ty Sao Mai", Stamp(true, true) }, Signer(html, "Nguoi ban hang"));
            Assert.Equal(new[] { "Nguyen Van An", Stamp(true, true) }, Signer(html, "Nguoi mua hang"));
            byte[] qrCode = Convert.FromBase64String(Regex.Match(html, "class=\"hide\"><img src=\"data:image/png;base64,([^\"]*)\"").Groups[1].Value);
            // A real PNG starts with byte 0x89 followed by the letters PNG.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, qrCode.Take(4));
        }

        [Fact]
        public void SignatureOverTheQRCodeDataHolds()
        {
            // The QR text is inside the signed Content here; GetHtml swaps it for an image.
            Assert.Equal(Stamp(true, true), Signer(Render("qr-signed.xml"), "Nguoi ban hang")[1]);
        }

        [Fact]
        public void RevokedCertificateGetsTheFailureStamp()
        {
            XmlDocument invoice = new XmlDocument();
            invoice.Load(Sample("invoice.xml"));
            // The first certificate in document order is the company's, matching the first
            // Signature.
            X509Certificate2 company = new X509Certificate2(Convert.FromBase64String(invoice.GetElementsByTagName("X509Certificate")[0].InnerText));
            X509Store disallowed = new X509Store(StoreName.Disallowed, StoreLocation.LocalMachine);
            disallowed.Open(OpenFlags.ReadWrite);
            // Writing to the LocalMachine store usually requires elevated rights on Windows.
            disallowed.Add(company);
            try
            {
                string html = Render();

                // A disallowed certificate gives the red cross, whose colour does not depend on
                // unknown. The customer keeps its orange tick.
                Assert.Equal(Stamp(false, false), Signer(html, "Nguoi ban hang")[1]);
                Assert.Equal(Stamp(true, true), Signer(html, "Nguoi mua hang")[1]);
            }
            finally
            {
                // Removal runs even when an assertion fails, so later tests again see the Unknown
                // status they expect.
                disallowed.Remove(company);
                disallowed.Close();
            }
        }

        [Fact]
        public void ProductTableWithoutRowsComesBackUnchanged()
        {
            string html = "<html><body><div id='printView'><div class='VATTEMP'><table><tbody class='prds'></tbody></table></div></div></body></html>";

            Assert.Equal(html, CreatePDF.addBreakPages(html, 10));
        }

        [Fact]
        public void InvoiceWithoutStylesheetInstructionGivesEmptyHtml()
        {
            // The replacement works only if the sample contains the instruction with exactly this
            // spelling.
            string xml = File.ReadAllText(Sample("invoice.xml")).Replace("<?xml-stylesheet type=\"text/xsl\" href=\"invoice.xsl\"?>", "");

            Assert.Equal("", CreatePDF.CreatePDFFromXMLAndXSLT(xml, File.ReadAllText(Sample("invoice.xsl"))));
        }
    }
}
