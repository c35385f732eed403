/*
 * Launcher entry point: sets up WinForms rendering on an STA thread and runs LauncherForm until it
 * closes.
 */
using System;
using System.Windows.Forms;
using Wolf.Launcher;

namespace Wolf
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm());
        }
    }
}
