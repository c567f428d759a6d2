using System;
using System.Windows.Forms;

namespace ZenroLix.UnifyCSVExtractionTool
{
    static class Program
    {
        /// <summary>
        /// Runs the main window. The working directory must be the program's folder, where the
        /// role maps are kept under Data.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
