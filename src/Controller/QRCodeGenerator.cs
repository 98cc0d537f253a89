using System;
namespace EldeNo.Controller
{
    /// <summary>
    /// Encodes text as a QR code. QRCoder does the encoding.
    /// </summary>
    class QRCodeGenerator
    {
        public enum ECCLevel
        {
            Q = QRCoder.QRCodeGenerator.ECCLevel.Q
        }

        public QRCode CreateQrCode(string plainText, ECCLevel eccLevel)
        {
            QRCoder.QRCodeGenerator generator = new QRCoder.QRCodeGenerator();
            return new QRCode(generator.CreateQrCode(plainText, (QRCoder.QRCodeGenerator.ECCLevel)eccLevel));
        }

        public class QRCode
        {
            private readonly QRCoder.QRCodeData _data;

            public QRCode(QRCoder.QRCodeData data)
            {
                _data = data;
            }

            /// <summary>
            /// The QR code as Base64 text of a PNG image, pixelsPerModule pixels to a module.
            /// </summary>
            public string GetBase64Image(int pixelsPerModule)
            {
                return Convert.ToBase64String(new QRCoder.PngByteQRCode(_data).GetGraphic(pixelsPerModule));
            }
        }
    }
}
