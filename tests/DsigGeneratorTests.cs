/*
 * Makes variants of the sample invoice, either with one SignatureValue corrupted or with the
 * customer Signature removed, and checks the code VerifyInvoice returns for each.
 */
using System.Text;
using System.Xml;
using EldeNo.Controller;
using Xunit;
namespace EldeNo.Tests
{
    public class DsigGeneratorTests
    {
        private static int Verify(int alteredSignature, bool dropCustomer)
        {
            XmlDocument doc = new XmlDocument();
            // Whitespace is kept so that the reserialized OuterXml still matches the signed
            // digests.
            doc.PreserveWhitespace = true;
            doc.Load(CreatePDFTests.Sample("invoice.xml"));
            if (alteredSignature >= 0)
            {
                XmlNode value = doc.GetElementsByTagName("SignatureValue")[alteredSignature];
                // Four Base64 characters encode the first three bytes of the value, so this breaks
                // that signature.
                value.InnerText = "AAAA" + value.InnerText.Substring(4);
            }
            if (dropCustomer)
            {
                XmlNode customer = doc.GetElementsByTagName("Signature")[1];
                customer.ParentNode.RemoveChild(customer);
            }
            return new DsigGenerator().VerifyInvoice(Encoding.UTF8.GetBytes(doc.OuterXml));
        }

        [Fact]
        public void VerifyInvoiceTellsWhichSignaturesHold()
        {
            Assert.Equal(0, Verify(-1, false));
            Assert.Equal(1, Verify(-1, true));
            // Index 1 corrupts the customer's signature, giving 2. Index 0 corrupts the company's
            // signature, giving -1.
            Assert.Equal(2, Verify(1, false));
            Assert.Equal(-1, Verify(0, false));
        }
    }
}
