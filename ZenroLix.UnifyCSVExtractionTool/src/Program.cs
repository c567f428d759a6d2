using System;
using System.Windows.Forms;

namespace ZenroLix.UnifyCSVExtractionTool
{
    static class Program
    {
        /// <summary>
        /// Runs the main window. The role maps are kept under Data in the program's folder.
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
