/*
 * Configures log4net from the app config, sets WinForms rendering defaults, then runs the main
 * form with the command-line arguments.
 */
using System;
using System.Windows.Forms;

namespace DorbeRix
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FrmMain(args));
        }
    }
}
