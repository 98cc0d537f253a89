using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using EldeNo.IService;
namespace EldeNo.Controller
{
    /// <summary>
    /// Checks an invoice's signatures, the company's first and the customer's second, each against
    /// the certificate in its own KeyInfo.
    /// </summary>
    class DsigGenerator : IGeneratorINV
    {
        /// <summary>
        /// 0 when both signatures verify, 1 when there is one and it verifies, 2 when the company's
        /// verifies and the customer's doesn't, -1 when the company's doesn't.
        /// </summary>
        public int VerifyInvoice(byte[] invdata)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.PreserveWhitespace = true;
            doc.LoadXml(Encoding.UTF8.GetString(invdata));

            XmlNodeList signatures = doc.GetElementsByTagName("Signature");
            if (!CheckSignature(doc, signatures[0]))
            {
                return -1;
            }
            if (signatures[1] == null)
            {
                return 1;
            }
            return CheckSignature(doc, signatures[1]) ? 0 : 2;
        }

        private static bool CheckSignature(XmlDocument doc, XmlNode signature)
        {
            SignedXml signedXml = new SignedXml(doc);
            signedXml.LoadXml((XmlElement)signature);
            return signedXml.CheckSignature();
        }
    }
}
