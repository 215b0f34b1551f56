/*
 * The program's start: the .NET Framework check first, then the main window.
 */
using System;
using System.Windows.Forms;

namespace ZalraRix
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            if (!DotNetFx452Prerequisite.TryEnsureInstalled())
                return;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
