using System;
using System.Windows.Forms;
namespace EldeNo.Viewer
{
    static class Program
    {
        /// <summary>
        /// Opens the viewer, and the invoice given as the first argument if there is one.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm(args.Length > 0 ? args[0] : null));
        }
    }
}
