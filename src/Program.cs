/*
 * Runs MainForm with the command-line arguments on an STA thread, then disposes its tray icon.
 */
using System;
using System.Windows.Forms;

namespace Downloader
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm form = new MainForm(args);
            Application.Run(form);
            // Application.Run blocks until the form closes, so the icon is disposed only after the
            // message loop ends.
            form.notifyIcon1.Dispose();
        }
    }
}
