/*
 * Enables visual styles and runs the main form on a single-threaded apartment thread until it is
 * closed.
 */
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
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
