using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Downloader;
using Xunit;

namespace CybeTia.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainWindowShowsTheTextsOfTheStringsFile()
        {
            Ui.Run(() =>
            {
                string dir = Ui.NewFolder();
                // An empty "individual" object: no packages, and no error dialog.
                File.WriteAllText(Path.Combine(dir, "manifest.json"), "{\"individual\":{}}");
                var form = Ui.Start(null, new[] { "-f", "1F", "-j", dir });

                Assert.Equal("Sollavex 2015 Package Manager", form.Text);
                Assert.Equal("Status: Idle", Ui.Text(form, "GlobalStatus"));
                Assert.Equal("Direct Install", form.MainMenuStrip.Items[0].Text);
                Assert.Equal("Sollavex 2015 Package Manager", form.notifyIcon1.Text);
                Assert.True(form.notifyIcon1.Visible);
                Assert.Empty(Ui.Dialogs);
            });
        }

        [Fact]
        public void WithoutFlagsAndSerialTheProgramSaysSoAndExits()
        {
            // The licence check: the program itself, started without -f, no serial registered.
            string exe = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "CybeTia.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
            using (var program = Process.Start(start))
            {
                string window = "";
                // Polls at most 300 × 100 ms = 30 s, and stops early if the program exits without
                // showing the alert.
                for (int i = 0; i < 300 && window == "" && !program.HasExited; i++)
                {
                    Thread.Sleep(100);
                    window = Ui.Xdotool("search --sync --onlyvisible --name ^Alert$").Trim();
                }
                Assert.NotEqual("", window);
                // activated, so that xdotool sends both press and release to the server: a release sent to the
                // closed window would leave Return held down for every later dialog
                Ui.Xdotool("windowactivate --sync " + window.Split('\n')[0] + " key Return");
                // Dismissing the alert must end the process.
                Assert.True(program.WaitForExit(20000));
            }
        }
    }
}
