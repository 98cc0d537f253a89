/*
 * Builds a window with a File menu above a browser that fills the rest. An invoice opens either
 * from the menu or, when a path is passed to the constructor, once the form is first shown.
 * Opening loads the XML, takes the href from its xml-stylesheet instruction, reads that stylesheet
 * from the invoice's folder and puts the HTML that CreatePDF returns into the browser. Any
 * exception on that path only shows a message box, leaving the previous page and title in place.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using EldeNo.Controller;
namespace EldeNo.Viewer
{
    /// <summary>
    /// Shows an invoice rendered through the stylesheet that it names.
    /// </summary>
    class MainForm : Form
    {
        private readonly WebBrowser _browser = new WebBrowser();

        public MainForm(string path)
        {
            Text = "EldeNo";
            Width = 900;
            Height = 700;
            _browser.Dock = DockStyle.Fill;
            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add("&Open...", null, OpenClick);
            menu.Items.Add(file);
            // The browser is added before the menu so that docking places the menu along the top
            // first and the Fill browser takes only what is left.
            Controls.Add(_browser);
            Controls.Add(menu);
            MainMenuStrip = menu;
            if (path != null)
            {
                // Waiting for Shown means the form is on screen before loading, so an error box
                // has a visible owner.
                Shown += (sender, e) => OpenInvoice(path);
            }
        }

        private void OpenClick(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "Invoices (*.xml)|*.xml";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    OpenInvoice(dialog.FileName);
                }
            }
        }

        /// <summary>
        /// Reads the stylesheet that the invoice's xml-stylesheet instruction names, relative to the
        /// invoice's folder, and shows the HTML that CreatePDF makes of the two.
        /// </summary>
        private void OpenInvoice(string path)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(path);
                XmlProcessingInstruction xmlProc = doc.SelectSingleNode("processing-instruction('xml-stylesheet')") as XmlProcessingInstruction;
                // Captures the text after href= up to the next quote of either kind, so
                // href="invoice.xsl" gives invoice.xsl. With no instruction the empty string fails
                // to match, and the exception below is raised.
                Match href = Regex.Match(xmlProc == null ? "" : xmlProc.Data, "href\\s*=\\s*[\"']([^\"']+)");
                if (!href.Success)
                {
                    throw new InvalidDataException(Path.GetFileName(path) + " names no stylesheet.");
                }
                // GetFullPath comes first so that a bare file name still yields a folder to
                // combine with.
                string xslt = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), href.Groups[1].Value));
                _browser.DocumentText = CreatePDF.CreatePDFFromXMLAndXSLT("File:" + path, xslt);
                // The title changes only after rendering succeeds.
                Text = Path.GetFileName(path) + " - EldeNo";
            }
            catch (Exception error)
            {
                MessageBox.Show(this, error.Message, "EldeNo", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
