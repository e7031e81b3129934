using System;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace Wintermute
{
    internal static class Program
    {
        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        [SupportedOSPlatform("windows")]
        static void Main()
        {
            Application.EnableVisualStyles();
            // GDI-scaled DPI handling scales the whole form instead of relaying out controls per
            // monitor DPI.
            Application.SetHighDpiMode(HighDpiMode.DpiUnawareGdiScaled);
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
