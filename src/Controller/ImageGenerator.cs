using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;
namespace EldeNo.Controller
{
    /// <summary>
    /// Draws the validity stamps that the stylesheet shows beside the signer names: a green tick
    /// when valid, an orange tick when valid but the certificate's status is unknown, a red cross
    /// when not valid.
    /// </summary>
    class ImageGenerator
    {
        public static void AddCompanyImage(XmlDocument doc, bool valid, bool unknown)
        {
            AddImage(doc, "ImgCom", valid, unknown);
        }

        public static void AddCustomerImage(XmlDocument doc, bool valid, bool unknown)
        {
            AddImage(doc, "ImgCus", valid, unknown);
        }

        /// <summary>
        /// Appends the stamp as Base64 PNG text in an element named name under the root.
        /// </summary>
        private static void AddImage(XmlDocument doc, string name, bool valid, bool unknown)
        {
            using (Bitmap bitmap = new Bitmap(48, 48))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Pen pen = new Pen(valid ? (unknown ? Color.Orange : Color.Green) : Color.Red, 6))
            using (MemoryStream stream = new MemoryStream())
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                if (valid)
                {
                    graphics.DrawLines(pen, new Point[] { new Point(8, 26), new Point(20, 38), new Point(40, 10) });
                }
                else
                {
                    graphics.DrawLine(pen, 10, 10, 38, 38);
                    graphics.DrawLine(pen, 38, 10, 10, 38);
                }
                bitmap.Save(stream, ImageFormat.Png);

                XmlElement image = doc.CreateElement(name);
                image.InnerText = Convert.ToBase64String(stream.ToArray());
                doc.DocumentElement.AppendChild(image);
            }
        }
    }
}
