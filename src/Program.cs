using System;
using System.Windows.Forms;

namespace Ethereal
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // A .old file left by the last update is swept out before the window opens.
            Updater.CleanOld();
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
