/*
 * Checks what a user does with packages outside the normal install button: the info form that
 * compares each file's size and MD5 with the catalog, copying that table, and reinstalling from
 * the context menu while another install waits. It also installs .vpkg files named directly,
 * either from the menu's file list or from the command line, where the form hides itself and
 * closes after the summary. The last test checks the tray behaviour when minimised and the
 * confirmation before quitting during an install. Message boxes are answered through Ui.Answers,
 * and their texts are read back from Ui.Dialogs.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Downloader;
using Xunit;

namespace CybeTia.Tests
{
    public class LocalTests
    {
        [Fact]
        public void InfoFormChecksMd5sCopiesAndReinstallsOnce()
        {
            // The slow window download keeps that install running after the doors reinstall, so it
            // can be seen as the current install.
            using (var server = new Server(Ui.Catalog) { Slow = "/windows.vpkg" })
            {
                Ui.Run(() =>
                {
                    var form = Ui.Start(Ui.Balanced(server), new[] { "-f", "1F" });
                    var windows = Ui.Packages(form)[1];
                    var doors = Ui.Packages(form)[2];
                    doors.InstallButton.PerformClick();
                    Assert.True(Ui.Until(() => doors.Status == ContentControl.ContentStatus.Available));

                    // MD5 check from the program's folder, a child of the install folder
                    string styles = MainForm.InstallDirectory + doors.FileInfo[0].FileName, readme = MainForm.InstallDirectory + doors.FileInfo[1].FileName;
                    // The working directory is process-wide, so it is saved here and set back
                    // before the test goes on.
                    string cwd = Environment.CurrentDirectory;
                    Environment.CurrentDirectory = Directory.CreateDirectory(MainForm.InstallDirectory + "bin").FullName;
                    var info = new InfoForm(doors);
                    info.Show();
                    var list = Ui.All<ListView>(info).Single();
                    // Each row becomes its "Local MD5" column text and its colour name, and the
                    // rows are joined with "|".
                    Func<string> rows = () => string.Join("|", list.Items.Cast<ListViewItem>().Select(i => i.SubItems[3].Text + " " + i.ForeColor.Name));
                    // Before the MD5 button is pressed, both rows read "Unknown".
                    Assert.Equal(2, rows().Split('|').Count(r => r.StartsWith("Unknown ")));
                    File.Delete(readme);
                    Ui.Click(info, "md5Button");
                    Assert.Equal(doors.FileInfo[0].Md5 + " Green|File not found Red", rows());
                    File.WriteAllText(readme, "too short");
                    // The styles file gets the correct size but the wrong content, so the size
                    // check passes and the hash must fail.
                    File.WriteAllText(styles, new string('x', doors.FileInfo[0].Size));
                    Ui.Click(info, "md5Button");
                    // A mismatched hash is shown in red with the computed value; a wrong size is
                    // reported as "Size differs" without a hash.
                    Assert.Equal(Ui.Md5(File.ReadAllBytes(styles)) + " Red|Size differs Red", rows());
                    Environment.CurrentDirectory = cwd;

                    Ui.Click(info, "CopyButton");
                    // The copy is tab-separated with a header row; 165000 is the catalog size of
                    // the styles file.
                    Assert.StartsWith("File\tSize\tMD5\tLocal MD5\t\nLibraries/Doors/Door Styles.vwx\t165000\t", Clipboard.GetText());
                    // Dialog entries are "title: text", so the split at the first ": " leaves the
                    // message.
                    Assert.Equal("The package information has been copied to the clipboard.", Ui.Dialogs.Last().Split(new[] { ": " }, 2, StringSplitOptions.None)[1]);
                    info.Close();

                    // Reinstall from the context menu, with another install queued behind it
                    Ui.Answers.Enqueue("Yes");
                    // BeginInvoke makes the click run once the modal form's own loop is pumping,
                    // rather than from inside the timer tick that found it.
                    Ui.OnModal = f => f.BeginInvoke((Action)(() => Ui.Click(f, "reinstallButton")));
                    doors.ContextMenu.MenuItems[0].PerformClick();
                    // Queued while the reinstall runs, so it must start only after doors finishes.
                    windows.InstallButton.PerformClick();
                    Assert.True(Ui.Until(() => doors.Status == ContentControl.ContentStatus.Available));
                    Assert.Same(windows, MainForm.currentInstall);
                    // One download for the first install and one for the reinstall.
                    Assert.Equal(2, server.Requests.Count(r => r.StartsWith("GET /doors.vpkg")));
                    Ui.AssertInstalled(doors);
                    Assert.True(Ui.Until(() => windows.Status == ContentControl.ContentStatus.Available));
                });
            }
        }

        [Fact]
        public void LocalPackagesInstallOneAfterAnotherAndAMissingOneIsReported()
        {
            Ui.Run(() =>
            {
                var form = Ui.Start(null, new[] { "-f", "1F", "-j", Ui.Catalog });
                string missing = Path.Combine(Ui.Catalog, "missing.vpkg");
                // the files that the menu's file dialog hands on
                form.packageFiles = new[] { Path.Combine(Ui.Catalog, "doors.vpkg"), missing, Path.Combine(Ui.Catalog, "windows.vpkg") };
                // Invoked by reflection with false, the path the menu's file dialog takes.
                Ui.Call(form, "InstallLocalPackages", false);

                // The missing file is reported on its own, and the summary counts only the two
                // packages that were installed.
                Assert.Equal(new[] { ": Package not found: " + missing, ": 2 of 3 packages installed" }, Ui.Dialogs);
                Assert.Equal("Installing package 2 of 3", Ui.Field<LocalInstallForm>(form, "localInstallForm").InstallLabel.Text);
                Assert.True(File.Exists(MainForm.InstallDirectory + "Libraries/Windows/Window Styles.vwx"));
                // After a local install from the menu the main window stays visible and usable.
                Assert.True(form.Visible && form.Enabled);
            });
        }

        [Fact]
        public void CommandLineInstallEndsTheProgramAfterTheSummary()
        {
            Ui.Run(() =>
            {
                // Statics are reset without settings or preinstalled packages, since this test
                // builds the form itself.
                Ui.Reset(null);
                string[] files = { Path.Combine(Ui.Catalog, "doors.vpkg"), Path.Combine(Ui.Catalog, "samples.vpkg") };
                // shown as the program shows it, behind the serial check: MainForm_Show hides it and installs
                var form = new MainForm(files) { passedProductFlags = true };
                form.Show();
                // Passing .vpkg files as arguments puts the program into vpkgMode.
                Assert.True(MainForm.vpkgMode);
                Assert.Equal(new[] { ": 2 of 2 packages installed" }, Ui.Dialogs);
                Assert.True(File.Exists(MainForm.InstallDirectory + "Samples/Sample House.vwx"));
                // After the summary is acknowledged the form has disposed itself.
                Assert.True(form.IsDisposed);
            });
        }

        [Fact]
        public void WindowLeavesTheTaskbarWhenMinimisedAndAsksBeforeQuittingAnInstall()
        {
            using (var server = new Server(Ui.Catalog) { Slow = "/windows.vpkg" })
            {
                Ui.Run(() =>
                {
                    var form = Ui.Start(Ui.Balanced(server), new[] { "-f", "1F" });
                    // Asks the X server for visible windows with exactly this title; the output is
                    // empty when there are none.
                    Func<string> shown = () => Ui.Xdotool("search --onlyvisible --name \"^Sollavex 2015 Package Manager$\"");
                    form.WindowState = FormWindowState.Minimized;
                    // Minimising is expected to take the window off the taskbar and hide it.
                    Assert.True(Ui.Until(() => !form.ShowInTaskbar && shown() == "", 5000));
                    // Simulates a double-click on the tray icon to bring the window back.
                    Ui.Call(form, "notifyIcon1_MouseDoubleClick", form.notifyIcon1, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0));
                    Assert.True(Ui.Until(() => shown() != "", 5000));

                    var windows = Ui.Packages(form)[1];
                    windows.InstallButton.PerformClick();
                    // Answering No keeps the program open and the download running.
                    Ui.Answers.Enqueue("No");
                    form.Close();
                    Assert.True(form.Visible);
                    Ui.Answers.Enqueue("Yes");
                    form.Close();
                    // Answering Yes quits, which cancels the running download.
                    Assert.True(Ui.Until(() => windows.downloadCanceled));
                    Assert.Equal(2, Ui.Dialogs.Count(d => d == "Quit?: A package is being installed. Quit anyway?"));
                });
            }
        }
    }
}
