using System;
using System.Windows.Forms;

namespace SelbeNix
{
    /// <summary>Titik mulai program.</summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Settings and callsign data are read before the main window is built, since its
            // constructor and Load handler use both. MainForm saves the settings when it closes.
            AppSettings.Load();
            CallsignDb.Load();
            Application.Run(new MainForm());
        }
    }
}
