/*
 * Checks the install path end to end: a package button downloads the .vpkg from the test server,
 * the installer unpacks it into MainForm.InstallDirectory, and the control and global status
 * follow. Installs run one at a time through MainForm.currentInstall, and later requests wait in
 * the queue; cancelling the running download starts the next one. The last test calls
 * MainForm.InstallPackage directly with a progress callback whose return value can stop the
 * install.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Downloader;
using Xunit;

namespace CybeTia.Tests
{
    public class InstallTests
    {
        [Fact]
        public void InstallButtonDownloadsAndInstallsThePackage()
        {
            using (var server = new Server(Ui.Catalog))
            {
                Ui.Run(() =>
                {
                    var form = Ui.Start(Ui.Balanced(server), new[] { "-f", "1F" });
                    var doors = Ui.Packages(form)[2];

                    // Texts overrides the file on disk, so the first attempt downloads bytes that
                    // are not an archive.
                    server.Texts["/doors.vpkg"] = "not a zip archive";
                    doors.InstallButton.PerformClick();
                    // currentInstall returns to null once the failed install has been dealt with.
                    Assert.True(Ui.Until(() => MainForm.currentInstall == null));
                    Assert.True(doors.Status == ContentControl.ContentStatus.NotAvailable && doors.InstallButton.Visible);
                    // A failed install sets no balloon text.
                    Assert.Equal("", form.notifyIcon1.BalloonTipText);
                    // With the override removed the server serves the real doors.vpkg again.
                    server.Texts.Remove("/doors.vpkg");

                    doors.InstallButton.PerformClick();
                    // Status changes to Downloading as soon as the click returns, before any bytes
                    // arrive.
                    Assert.Equal(ContentControl.ContentStatus.Downloading, doors.Status);
                    Assert.Equal("Status: Downloading... ", Ui.Text(form, "GlobalStatus"));
                    Assert.True(Ui.Until(() => doors.Status == ContentControl.ContentStatus.Available));

                    Ui.AssertInstalled(doors);
                    Assert.Contains("GET /doors.vpkg HTTP/1.0", server.Requests);
                    Assert.Equal("Door Library has been installed", form.notifyIcon1.BalloonTipText);
                    Assert.Equal("Status: Idle", Ui.Text(form, "GlobalStatus"));

                    // The event args are built through their non-public constructor with 4096
                    // bytes received and a total of -1, the value WebClient reports when the
                    // length is unknown.
                    var unknownSize = Activator.CreateInstance(typeof(DownloadProgressChangedEventArgs), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { 0, null, 4096L, -1L }, null);
                    Ui.Call(doors, "webClient_DownloadProgressChanged", null, unknownSize);
                    // With an unknown total the progress bar is expected to stay at 0.
                    Assert.Equal(0, doors.progressBar.Value);
                });
            }
        }

        [Fact]
        public void CancelStopsTheDownloadAndStartsTheNextInstall()
        {
            // windows.vpkg is answered three seconds late; Server handles one connection at a
            // time, so the window download is still running when doors is clicked.
            using (var server = new Server(Ui.Catalog) { Slow = "/windows.vpkg" })
            {
                Ui.Run(() =>
                {
                    var form = Ui.Start(Ui.Balanced(server), new[] { "-f", "1F" });
                    var windows = Ui.Packages(form)[1];
                    var doors = Ui.Packages(form)[2];

                    windows.InstallButton.PerformClick();
                    doors.InstallButton.PerformClick();
                    // Only one install runs at a time, so the second click only queues doors.
                    Assert.Equal(ContentControl.ContentStatus.Queued, doors.Status);
                    Ui.Click(windows, "CancelButton");

                    Assert.True(Ui.Until(() => doors.Status == ContentControl.ContentStatus.Available));
                    Assert.Equal(ContentControl.ContentStatus.NotAvailable, windows.Status);
                    Assert.True(windows.downloadCanceled && windows.InstallButton.Visible);
                    // A cancelled download leaves none of the package's files in the install
                    // folder.
                    Assert.False(File.Exists(MainForm.InstallDirectory + windows.FileInfo[0].FileName));
                });
            }
        }

        [Fact]
        public void InstallAllQueuesEveryPackageNotInstalled()
        {
            Ui.Run(() =>
            {
                // "samples" is preinstalled, so only the library and lighting packages remain to
                // install.
                var form = Ui.Start(null, new[] { "-f", "1F", "-j", Ui.Catalog }, "samples");
                var buttons = Ui.All<AggregateButton>(form).ToList();
                // The install-all button sits directly on the form; the only other aggregate
                // button is the one in the Libraries category.
                var all = buttons.Single(b => b.Parent == form);
                var libraries = buttons.Single(b => b.Parent != form);

                libraries.PerformClick();
                // Two library packages are missing: one downloads and one waits in the queue.
                Assert.Equal("Status: Downloading... (1 queued)", Ui.Text(form, "GlobalStatus"));
                // An aggregate button is disabled once none of its packages is left to install.
                Assert.True(Ui.Until(() => !libraries.Enabled && MainForm.currentInstall == null));
                Assert.True(all.Enabled);
                // The lighting package is in another category, so the Libraries button leaves it
                // alone.
                Assert.Equal(ContentControl.ContentStatus.NotAvailable, Ui.Packages(form)[3].Status);

                all.PerformClick();
                Assert.True(Ui.Until(() => !all.Enabled && MainForm.currentInstall == null));
                Ui.Packages(form).ForEach(Ui.AssertInstalled);
            });
        }

        [Fact]
        public void InstallerFailsOnMissingOrBrokenPackagesAndStopsWhenAsked()
        {
            string dir = Ui.NewFolder() + Path.DirectorySeparatorChar;
            string broken = Path.Combine(dir, "broken.vpkg");
            File.WriteAllText(broken, "not a zip archive");
            var reported = new List<int>();

            // A nonzero return means failure, whether the package file is missing or not an
            // archive.
            Assert.NotEqual(0, MainForm.InstallPackage(Path.Combine(dir, "missing.vpkg"), dir, p => IntPtr.Zero));
            Assert.NotEqual(0, MainForm.InstallPackage(broken, dir, p => IntPtr.Zero));
            // Returning a nonzero pointer from the progress callback stops the install after the
            // first report and before the readme is written.
            Assert.NotEqual(0, MainForm.InstallPackage(Path.Combine(Ui.Catalog, "doors.vpkg"), dir, p => { reported.Add(p.ToInt32()); return new IntPtr(1); }));
            Assert.Single(reported);
            Assert.False(File.Exists(dir + "Libraries/Doors/Readme.txt"));
            Assert.Equal(0, MainForm.InstallPackage(Path.Combine(Ui.Catalog, "doors.vpkg"), dir, p => { reported.Add(p.ToInt32()); return IntPtr.Zero; }));
            // When the callback never asks to stop, the last progress reported is 100.
            Assert.Equal(100, reported.Last());
        }
    }
}
