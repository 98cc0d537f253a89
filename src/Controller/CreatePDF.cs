/*
 * Turns a signed invoice XML into paged HTML. CreatePDFFromXMLAndXSLT turns the input into UTF-8
 * bytes with GetData, passes them and the XSLT to GetHtml, then splits non-empty HTML into pages
 * with addBreakPages. GetHtml replaces QR text with an image, adds signer names, checks
 * certificates and signatures, adds status images and then runs the transform. It leaves the first
 * signer's certificate in the shared static _certificate. addBreakPages keeps the first page in
 * the parsed document and parses the HTML again for each later page, hiding the product rows and
 * footer blocks that do not belong on that page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using System.IO;
using EldeNo.IService;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using EldeNo.Viewer;
using System.Security.Cryptography.X509Certificates;
namespace EldeNo.Controller
{
    class CreatePDF
    {
        /// <summary>
        /// Shared by all callers: each GetHtml call overwrites it with the first X509Certificate in
        /// the invoice, so after a call it holds the certificate of the last invoice processed.
        /// </summary>
        public static X509Certificate2 _certificate = null;

        /// <summary>
        /// Returns an empty string without paging when GetHtml produced nothing, which happens when
        /// the invoice has no xml-stylesheet processing instruction.
        /// </summary>
        public static string CreatePDFFromXMLAndXSLT(string xml, string xslt)
        {
            // The builder is never written to, so GetHtml always receives an empty string as
            // convertNode and appends nothing to the document.
            StringBuilder stringBuilder = new StringBuilder();
            string html = GetHtml(GetData(xml), stringBuilder.ToString(), xslt);
            if (!string.IsNullOrEmpty(html))
            {
                // Ten product rows per page: 25 rows give three pages, and 10 or fewer give one
                // page, in which case the HTML is returned unchanged.
                html = addBreakPages(html, 10);
            }
            return html;
        }
        /// <summary>
        /// Get data from an xml file (prefixed with "File:") or from an xml string
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] GetData(string data)
        {
            // Both loading paths use the same settings, so file input and string input give the
            // same bytes.
            XmlDocument xmlFile = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while parsing.
            xmlFile.XmlResolver = null;
            // Keeps whitespace in OuterXml, so the bytes returned here, which GetHtml later passes
            // to the signature check, hold the same text as the source.
            xmlFile.PreserveWhitespace = true;
            if (data.StartsWith("File:"))
            {
                // StartsWith guarantees the prefix is at index 0, so this cuts off exactly the
                // five prefix characters and loads the rest as a path or URI.
                xmlFile.Load(data.Substring(data.IndexOf("File:") + "File:".Length));
            }
            else 
            {
                xmlFile.LoadXml(data);
            }

            // OuterXml is re-encoded as UTF-8 whatever encoding the source declared.
            UTF8Encoding encoding = new UTF8Encoding();
            return encoding.GetBytes(xmlFile.OuterXml);
        }
        /// <summary>
        /// Get Html code
        /// </summary>
        /// <param name="invData"></param>
        /// <param name="convertNode"></param>
        /// <param name="xsltData"></param>
        /// <returns></returns>
        public static string GetHtml(byte[] invData, string convertNode, string xsltData)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.PreserveWhitespace = true;
                // The document is parsed again from the UTF-8 bytes with the same loader settings
                // as GetData.
                doc.LoadXml(System.Text.Encoding.UTF8.GetString(invData));

                StringWriter stringWriter = new StringWriter();
                // Looked up before the document is changed; only a top-level processing
                // instruction matches, and without one the transform further down is skipped.
                XmlProcessingInstruction xmlProc = doc.SelectSingleNode("processing-instruction('xml-stylesheet')") as XmlProcessingInstruction;


                // The indexer returns null when no element has this name, so the block runs only
                // if the invoice has a qrCodeData element; only the first such element is
                // replaced.
                if (doc.GetElementsByTagName("qrCodeData")[0] != null)
                {
                    XmlNode qrCodeData = doc.GetElementsByTagName("qrCodeData")[0];
                    QRCodeGenerator qrGenerator = new QRCodeGenerator();
                    QRCodeGenerator.QRCode qRCode = qrGenerator.CreateQrCode(qrCodeData.InnerText, QRCodeGenerator.ECCLevel.Q);
                    // The element's text is replaced by the generated image in Base64 form, built
                    // at error-correction level Q.
                    qrCodeData.InnerText = qRCode.GetBase64Image(2);
                }

                // GetElementsByTagName compares the qualified name, so the prefixed form is a
                // separate lookup from the unprefixed one, and both can be replaced in one
                // document.
                if (doc.GetElementsByTagName("inv:qrCodeData")[0] != null)
                {
                    XmlNode qrCodeData = doc.GetElementsByTagName("inv:qrCodeData")[0];
                    QRCodeGenerator qrGenerator = new QRCodeGenerator();
                    QRCodeGenerator.QRCode qRCode = qrGenerator.CreateQrCode(qrCodeData.InnerText, QRCodeGenerator.ECCLevel.Q);
                    qrCodeData.InnerText = qRCode.GetBase64Image(2);
                }
                
                //Mở Certificate của người tạo hóa đơn
                _certificate = new X509Certificate2(Convert.FromBase64String(doc.GetElementsByTagName("X509Certificate")[0].InnerText));
                
                
                
                // The element is appended even when the subject does not match, in which case it
                // stays empty.
                XmlElement CN = doc.CreateElement("CNCom");
                
                // Captures the CN value up to the first character that is neither a word character
                // nor a single space. For example, "CN=Alpha Beta, O=X" matches "CN=Alpha Beta",
                // and removing the first three characters leaves "Alpha Beta".
                Match matchResult = Regex.Match(_certificate.SubjectName.Name, @"CN=\s*(\w+\s?)+");
                if (matchResult.Success == true)
                {
                        CN.InnerText = matchResult.Groups[0].Value.Remove(0, 3);
                }
                // Added as the last child of the root, so the XSLT can read it.
                doc.DocumentElement.AppendChild(CN);
                
                
                
                
                // The company status is computed even when the signature check below fails, but it
                // is only used in the branches that read it.
                Utils.CertificateStatus comStatus = Utils.VerifyCRL(_certificate);

                //Kiểm tra xem hóa đơn đã được ký 2 lần hay chưa
                Utils.CertificateStatus customerStatus = Utils.CertificateStatus.Good ;
                // A second Signature element marks an invoice signed twice; the customer
                // certificate is then taken from the second X509Certificate element.
                if (doc.GetElementsByTagName("Signature")[1] != null)
                {
                    X509Certificate2 customerCertificate = new X509Certificate2(Convert.FromBase64String(doc.GetElementsByTagName("X509Certificate")[1].InnerText));

                    //Kiểm tra CRL bên khách hàng
                    CN = doc.CreateElement("CNCus");

                    // Same extraction as for the company name, written to CNCus.
                    matchResult = Regex.Match(customerCertificate.SubjectName.Name, @"CN=\s*(\w+\s?)+");
                    if (matchResult.Success == true)
                    {
                        CN.InnerText = matchResult.Groups[0].Value.Remove(0, 3);
                    }
                    doc.DocumentElement.AppendChild(CN);
                    // If there is no second signature, the customer status stays Good.
                    customerStatus = Utils.VerifyCRL(customerCertificate);
                }


                // The result decides which status images are added: 0 adds company and customer
                // images, 1 adds only the company image, 2 adds the company image by status and a
                // customer image with both flags false, and any other value adds failure images.
                DsigGenerator dsignGenerator = new DsigGenerator();
                //Kiểm tra chữ kí hóa đơn
                // The signatures are checked on the invoice as it came in, before the QR text was
                // swapped for an image and the signer names were appended.
                int invoiceValidity = dsignGenerator.VerifyInvoice(invData);
                
                if (invoiceValidity == 0)
                {
                    // Status maps to flags the same way for company and customer: Unknown gives
                    // (true, true), Fail and Revoked give (false, false), and Good gives (true,
                    // false).
                    if (comStatus == Utils.CertificateStatus.Unknown)
                    {
                        ImageGenerator.AddCompanyImage(doc, true, true);
                    }
                    else if (comStatus == Utils.CertificateStatus.Fail || comStatus == Utils.CertificateStatus.Revoked)
                    {
                        ImageGenerator.AddCompanyImage(doc, false, false);
                    }
                    else
                    {
                        ImageGenerator.AddCompanyImage(doc, true, false);
                    }
                    
                    if (customerStatus == Utils.CertificateStatus.Unknown)
                    {
                        ImageGenerator.AddCustomerImage(doc, true, true);
                    }
                    else if (customerStatus == Utils.CertificateStatus.Fail || customerStatus == Utils.CertificateStatus.Revoked)
                    {
                        ImageGenerator.AddCustomerImage(doc, false, false);
                    }
                    else
                    {
                        ImageGenerator.AddCustomerImage(doc, true, false);
                    }
                }
                else if (invoiceValidity == 1)
                {
                    // Same status-to-flags mapping as in the branch above, with no customer image
                    // added.
                    if (comStatus == Utils.CertificateStatus.Unknown)
                    {
                        ImageGenerator.AddCompanyImage(doc, true, true);
                    }
                    else if (comStatus == Utils.CertificateStatus.Fail || comStatus == Utils.CertificateStatus.Revoked)
                    {
                        ImageGenerator.AddCompanyImage(doc, false, false);
                    }
                    else
                    {
                        ImageGenerator.AddCompanyImage(doc, true, false);
                    }
                }
                else if (invoiceValidity == 2)
                {
                    if (comStatus == Utils.CertificateStatus.Unknown)
                    {
                        ImageGenerator.AddCompanyImage(doc, true, true);
                    }
                    else if (comStatus == Utils.CertificateStatus.Fail || comStatus == Utils.CertificateStatus.Revoked)
                    {
                        ImageGenerator.AddCompanyImage(doc, false, false);
                    }
                    else
                    {
                        ImageGenerator.AddCompanyImage(doc, true, false);
                    }
                    // Whatever the customer certificate status, the customer image gets both flags
                    // false here.
                    ImageGenerator.AddCustomerImage(doc, false, false);
                }
                else
                {
                    // For any result other than 0, 1 or 2, the company status is ignored and both
                    // flags are false.
                    ImageGenerator.AddCompanyImage(doc, false, false);
                    // A customer image is added only when a second signature exists.
                    if (doc.GetElementsByTagName("Signature")[1] != null)
                    {
                        ImageGenerator.AddCustomerImage(doc, false, false);
                    }
                }

                // Setting InnerXml parses the whole root content again with the extra markup at
                // the end; an empty string leaves the content unchanged.
                doc.DocumentElement.InnerXml += convertNode;

                XslCompiledTransform proc = new XslCompiledTransform();
                // The stylesheet comes from the XSLT string itself, not from the processing
                // instruction in the invoice.
                proc.Load(XmlReader.Create(new StringReader(xsltData)));

                // Without the processing instruction nothing is written, and the method returns an
                // empty string.
                if (xmlProc != null)
                {
                    proc.Transform(doc, null, stringWriter);
                }
                // The writer is UTF-16 based, so any declaration in the output names utf-16; it is
                // removed so the result is a plain HTML fragment.
                return stringWriter.ToString().Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>","");
                
            }
            catch (Exception er)
            {   
                // Any failure, such as a missing X509Certificate element or bad Base64, reaches
                // the caller as an exception.
                throw er;
            }
        }

        /// <summary>
        /// Requires a body element and a div with id printView; First throws if there is no body.
        /// </summary>
        public static String addBreakPages(String htmlData, int noProdInPages)
        {

            HtmlDocument html = new HtmlDocument();
            // SelectNodes gives an empty collection, not null, where nothing matches.
            html.OptionEmptyCollection = true;
            html.LoadHtml(htmlData);

            // Page 1 is edited in this parsed document, and each later page is appended to it as a
            // separate copy.
            HtmlNode bodyNode = html.DocumentNode.Descendants("body").First();
            HtmlNode divPage = bodyNode.SelectSingleNode("//div[@id='printView']");


            // A path starting with // searches the whole document, not only divPage, so every
            // VATTEMP div gets the fixed relative height.
            foreach (HtmlNode divVATTEMPOne in divPage.SelectNodes("//div[@class='VATTEMP']"))
            {
                string pStyle = "position: relative; height: 1169px;" ;
                divVATTEMPOne.SetAttributeValue("style", pStyle);
            }


            // Counts every tr under the product tbody; the later loops instead count the direct
            // children of the first such tbody.
            HtmlNodeCollection prds = divPage.SelectNodes("//tbody[@class='prds']//tr");
            int noBreakPages;

            // Ceiling division: 25 rows at 10 per page give 25 % 10 = 5 > 0, so 2 + 1 = 3 pages;
            // 20 rows give exactly 2; no rows give 0.
            if (prds.Count() % noProdInPages > 0)
            {
                noBreakPages = (prds.Count() / noProdInPages) + 1;
            }
            else
            {
                noBreakPages = (prds.Count() / noProdInPages);
            }



            // With one page or none, the HTML is returned unparsed and unchanged.
            if (noBreakPages > 1)
            {
         
                // i runs from 1 to noBreakPages; with two pages the middle branch never runs.
                for (int i = 1; i < noBreakPages + 1; i++)
                {
                    if (i == 1)
                    {


                        // Page 1 keeps rows 1 to noProdInPages; each later row is replaced by an
                        // empty hidden tr, so the row count stays the same.
                        HtmlNode prdNode = divPage.SelectSingleNode("//tbody[@class='prds']");

                        int countPrd = 0;
                        foreach (var product in prdNode.SelectNodes("*"))
                        {
                            countPrd = countPrd + 1;
                            if (countPrd > noProdInPages)
                            {
                                HtmlNode newProductNode = HtmlNode.CreateNode("<tr class='data' style='display: none; '>");
                                product.ParentNode.ReplaceChild(newProductNode, product);
                            }

                        }
                        // A leading div step without // looks only under divPage's direct div
                        // children.
                        HtmlNode pagec = divPage.SelectSingleNode("div//p[@id='countPage']");
                        if (pagec != null)
                        {
                            HtmlNode newPagecNode = HtmlNode.CreateNode("<p style='text-align:right' id='countPage'>trang " + i + " cua " + noBreakPages + "</p>");
                            pagec.ParentNode.ReplaceChild(newPagecNode, pagec);
                        }
                        // On every page except the last, the fl-r, fl-l and " fl-c" blocks, the
                        // span with class hide and the nextpage footer are replaced by empty
                        // hidden elements of the same class.
                        HtmlNode page2 = divPage.SelectSingleNode("div//div[@class='fl-r']");
                        if (page2 != null)
                        {
                            HtmlNode newPage2Node = HtmlNode.CreateNode("<div class='fl-r' style='display: none; '>");
                            page2.ParentNode.ReplaceChild(newPage2Node, page2);
                        }

                        HtmlNode page = divPage.SelectSingleNode("div//div[@class='fl-l']");
                        if (page != null)
                        {
                            HtmlNode newPageNode = HtmlNode.CreateNode("<div class='fl-l' style='display: none; '>");
                            page.ParentNode.ReplaceChild(newPageNode, page);
                        }

                        // The class value has a leading space, and the match is exact, so the
                        // space must stay.
                        HtmlNode page1 = divPage.SelectSingleNode("div//div[@class=' fl-c']");
                        if (page1 != null)
                        {
                            HtmlNode newPage1Node = HtmlNode.CreateNode("<div class=' fl-c' style='display: none; '>");
                            page1.ParentNode.ReplaceChild(newPage1Node, page1);
                        }
                        HtmlNode signature = divPage.SelectSingleNode("div//span[@class='hide']");
                        if (signature != null)
                        {
                            HtmlNode newsignatureNode = HtmlNode.CreateNode("<div class='hide' style='display: none; '>");
                            signature.ParentNode.ReplaceChild(newsignatureNode, signature);
                        }

                        // This path starts with //, so it finds the first nextpage footer anywhere
                        // in the document.
                        HtmlNode remove = divPage.SelectSingleNode("//tfoot[@class='nextpage']");
                        if (remove != null)
                        {
                            HtmlNode newremoveNode = HtmlNode.CreateNode("<tfoot class='nextpage' style='display: none; '>");
                            remove.ParentNode.ReplaceChild(newremoveNode, remove);
                        }

                    } 
                    else if (i > 1 && i < noBreakPages)
                    {
                        // A fresh parse of the unpaged HTML, so this page starts from all rows and
                        // not from page 1's edits.
                        HtmlDocument html1 = new HtmlDocument();
                        html1.LoadHtml(htmlData);
                        HtmlNode bodyNode1 = html1.DocumentNode.Descendants("body").First();
                        HtmlNode divPage1 = bodyNode1.SelectSingleNode("//div[@id='printView']");

                        foreach (HtmlNode divVATTEMPOne in divPage1.SelectNodes("//div[@class='VATTEMP']"))
                        {
                            string pStyle = "position: relative; height: 1169px;";
                            divVATTEMPOne.SetAttributeValue("style", pStyle);
                        }



                        HtmlNode prdNode = divPage1.SelectSingleNode("//tbody[@class='prds']");

                        int countPrd = 0;
                        foreach (var product in prdNode.SelectNodes("*"))
                        {
                            countPrd = countPrd + 1;
                            // Keeps rows noProdInPages*(i-1)+1 to i*noProdInPages. For i = 2 at 10
                            // per page, rows up to 10 and from 21 are hidden, so rows 11 to 20
                            // stay.
                            if (countPrd <= noProdInPages * (i - 1) || countPrd >= (i * noProdInPages) + 1)
                            {
                                HtmlNode newProductNode = HtmlNode.CreateNode("<tr class='data' style='display: none; '>");
                                product.ParentNode.ReplaceChild(newProductNode, product);                             
                            }

                        }

                        // Middle and last pages get a page label that also carries the
                        // continuation text, unlike the label on page 1.
                        HtmlNode pagec = divPage1.SelectSingleNode("div//p[@id='countPage']");
                        if (pagec != null)
                        {
                            HtmlNode newPagecNode = HtmlNode.CreateNode("<p style='text-align:right' id='countPage'>tiep theo trang truoc, trang " + i + " cua " + noBreakPages + "</p>");
                            pagec.ParentNode.ReplaceChild(newPagecNode, pagec);
                        }
                        HtmlNode page2 = divPage1.SelectSingleNode("div//div[@class='fl-r']");
                        if (page2 != null)
                        {
                            HtmlNode newPage2Node = HtmlNode.CreateNode("<div class='fl-r' style='display: none; '>");
                            page2.ParentNode.ReplaceChild(newPage2Node, page2);
                        }

                        HtmlNode page = divPage1.SelectSingleNode("div//div[@class='fl-l']");
                        if (page != null)
                        {
                            HtmlNode newPageNode = HtmlNode.CreateNode("<div class='fl-l' style='display: none; '>");
                            page.ParentNode.ReplaceChild(newPageNode, page);
                        }

                        HtmlNode page1 = divPage1.SelectSingleNode("div//div[@class=' fl-c']");
                        if (page1 != null)
                        {
                            HtmlNode newPage1Node = HtmlNode.CreateNode("<div class=' fl-c' style='display: none; '>");
                            page1.ParentNode.ReplaceChild(newPage1Node, page1);
                        }
                        HtmlNode signature = divPage1.SelectSingleNode("div//span[@class='hide']");
                        if (signature != null)
                        {
                            HtmlNode newsignatureNode = HtmlNode.CreateNode("<div class='hide' style='display: none; '>");
                            signature.ParentNode.ReplaceChild(newsignatureNode, signature);
                        }

                        HtmlNode remove = divPage1.SelectSingleNode("//tfoot[@class='nextpage']");
                        if (remove != null)
                        {
                            HtmlNode newremoveNode = HtmlNode.CreateNode("<tfoot class='nextpage' style='display: none; '>");
                            remove.ParentNode.ReplaceChild(newremoveNode, remove);
                        }


                        // Appended after the original printView div under the same parent, so
                        // pages follow in order of i.
                        divPage.ParentNode.AppendChild(divPage1);
                    }
                    else if (i == noBreakPages)
                    {
                        // The last page also starts from a fresh parse of the unpaged HTML.
                        HtmlDocument html2 = new HtmlDocument();
                        html2.LoadHtml(htmlData);
                        HtmlNode bodyNode1 = html2.DocumentNode.Descendants("body").First();
                        HtmlNode divPage2 = bodyNode1.SelectSingleNode("//div[@id='printView']");

                        foreach (HtmlNode divVATTEMPOne in divPage2.SelectNodes("//div[@class='VATTEMP']"))
                        {
                            string pStyle = "position: relative; height: 1169px;";
                            divVATTEMPOne.SetAttributeValue("style", pStyle);
                        }



                        HtmlNode prdNode = divPage2.SelectSingleNode("//tbody[@class='prds']");

                        int countPrd = 0;
                        foreach (var product in prdNode.SelectNodes("*"))
                        {
                            countPrd = countPrd + 1;
                            // Hides every row before this page, and there is no upper bound: with
                            // 25 rows at 10 per page, i = 3 keeps rows 21 to 25.
                            if (countPrd <= noProdInPages * (i - 1) )
                            {
                                HtmlNode newProductNode = HtmlNode.CreateNode("<tr class='data' style='display: none; '>");
                                product.ParentNode.ReplaceChild(newProductNode, product);
                            }

                        }

                        HtmlNode pagec = divPage2.SelectSingleNode("div//p[@id='countPage']");
                        if (pagec != null)
                        {
                            HtmlNode newPagecNode = HtmlNode.CreateNode("<p style='text-align:right' id='countPage'>Tiep theo trang truoc, trang " + i + " cua " + noBreakPages + "</p>");
                            pagec.ParentNode.ReplaceChild(newPagecNode, pagec);
                        }
                        // The last page keeps the footer blocks hidden on earlier pages and hides
                        // only this div, which is matched by its exact style value.
                        HtmlNode signature = divPage2.SelectSingleNode("div//div[@style='padding: 30px;clear: both;']");
                        if (signature != null)
                        {
                            HtmlNode newsignatureNode = HtmlNode.CreateNode("<div style='display: none; '>");
                            signature.ParentNode.ReplaceChild(newsignatureNode, signature);
                        }
                        // Appended last, since i equals noBreakPages here.
                        divPage.ParentNode.AppendChild(divPage2);
                        
                        
                    }


                }
            }
            else
            {
                // Returned as given, so one-page output is never reparsed or reformatted.
                return htmlData;
            }

            // Holds page 1 followed by each appended page.
            return html.DocumentNode.InnerHtml;
        }

        
    }
}
