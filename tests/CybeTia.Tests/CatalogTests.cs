/*
 * Checks how the package manager builds its catalog: packages read from a content server or a
 * local folder, filtered by product flags, grouped into categories and marked as installed or not.
 * The UI tests start a real MainForm through Ui.Start and read back its headers, titles, statuses
 * and dialogs. The other tests call JsonManager directly on catalogs built in memory by the
 * Catalog and Package helpers. Server serves the stub catalog folder and keeps every request line,
 * so a test can see what was fetched and whether it went through a proxy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Downloader;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CybeTia.Tests
{
    public class CatalogTests
    {
        /// <summary>
        /// Titles expected, in display order, when the program runs with "-f 1F" on the stub
        /// catalog; index 1 is the window package and index 2 the door package, which later tests
        /// pick out by position.
        /// </summary>
        static readonly string[] Shown1F = { "Sample Files", "Window Library", "Door Library", "Lighting Instruments" };

        /// <summary>
        /// Category headers are found as the light gray panels, and each header's text is the first
        /// label inside it; the order follows Ui.All, so it is the on-screen order of controls.
        /// </summary>
        static List<string> Headers(MainForm form) =>
            Ui.All<Panel>(form).Where(p => p.BackColor == System.Drawing.Color.LightGray).Select(p => Ui.All<Label>(p).First().Text).ToList();

        [Fact]
        public void ServerCatalogIsShownByCategoryWithImagesFromTheLoadBalancedUrl()
        {
            using (var server = new Server(Ui.Catalog))
            {
                Ui.Run(() =>
                {
                    var form = Ui.Start(Ui.Balanced(server), new[] { "-f", "1F" });

                    Assert.Equal(new[] { "Uncategorized", "Libraries", "Entertainment" }, Headers(form));
                    Assert.Equal(Shown1F, Ui.Titles(form));
                    // Images load asynchronously, so the test polls until every package's
                    // PackageImage has been switched to its downloaded file.
                    Assert.True(Ui.Until(() => Ui.Packages(form).All(c => c.PackageImage == c.downloadedImageFilename)));
                    var doors = Ui.Packages(form)[2];
                    Assert.True(File.Exists(doors.PackageImage) && doors.PackageImage.EndsWith("doors.png"));
                    Assert.Equal("93 KB", doors.DownloadSize);
                    Assert.True(doors.InstallButton.Visible);
                    // Server stores whole request lines such as "GET /manifest.json HTTP/1.0", so
                    // the trailing space makes this match the exact path.
                    Assert.Contains(server.Requests, r => r.StartsWith("GET /manifest.json "));
                });
            }
        }

        [Fact]
        public void LocalCatalogIsReadFromTheFolder()
        {
            Ui.Run(() =>
            {
                // No settings and "-j" pointing at the stub folder, so the catalog comes from disk
                // and no server is involved.
                var form = Ui.Start(null, new[] { "-f", "1F", "-j", Ui.Catalog });

                Assert.Equal(new[] { "Uncategorized", "Libraries", "Entertainment" }, Headers(form));
                Assert.Equal(Shown1F, Ui.Titles(form));
                // A local catalog uses its image files in place from the folder, not downloaded
                // copies.
                Assert.Equal(Path.Combine(Ui.Catalog, "windows.png"), Ui.Packages(form)[1].PackageImage);
                Assert.Empty(Ui.Dialogs);
            });
        }

        [Fact]
        public void ProductFlagsChooseThePackages()
        {
            Ui.Run(() =>
            {
                // Only the flags change from the previous tests; the fourth package becomes the
                // plant library in place of the lighting package.
                var form = Ui.Start(null, new[] { "-f", "4", "-j", Ui.Catalog });

                Assert.Equal(new[] { "Sample Files", "Window Library", "Door Library", "Plant Library" }, Ui.Titles(form));
            });
        }

        [Fact]
        public void PackagesWhoseFilesStandInTheInstallFolderShowAsInstalled()
        {
            Ui.Run(() =>
            {
                // "doors" is installed into the fresh install folder by Ui.Reset before the form
                // is built.
                var form = Ui.Start(null, new[] { "-f", "1F", "-j", Ui.Catalog }, "doors");

                var doors = Ui.Packages(form)[2];
                Assert.Equal(ContentControl.ContentStatus.Available, doors.Status);
                Assert.Equal("Status: Installed", Ui.Text(doors, "StatusLabel"));
                Assert.False(doors.InstallButton.Visible);
                Assert.True(Ui.Packages(form)[1].InstallButton.Visible);
            });
        }

        [Fact]
        public void UnreachableServerAsksToRetryThenStaysDisconnected()
        {
            using (var server = new Server(Ui.Catalog))
            {
                // The first unreachable dialog is answered Yes, which retries, and the second No,
                // which gives up; so the same dialog is expected twice.
                Ui.Answers.Enqueue("Yes");
                Ui.Answers.Enqueue("No");
                Ui.Run(() =>
                {
                    // The balancer answers with port 1 on the loopback address, which this test
                    // relies on being unreachable.
                    var form = Ui.Start(Ui.Balanced(server, "http://127.0.0.1:1"), new[] { "-f", "1F" });

                    Assert.Equal(2, Ui.Dialogs.Count(d => d == "Content server unreachable: The list of packages could not be loaded. Try again?"));
                    Assert.Equal("Status: Disconnected", Ui.Text(form, "GlobalStatus"));
                    Assert.Empty(Ui.Packages(form));
                });
            }
        }

        [Fact]
        public void UnreadableCatalogIsReported()
        {
            Ui.Run(() =>
            {
                string dir = Ui.NewFolder();
                // "individual" is a number where a package object is expected, so the catalog
                // parses as JSON but cannot be read as a package list.
                File.WriteAllText(Path.Combine(dir, "manifest.json"), "{\"individual\": 5}");
                var form = Ui.Start(null, new[] { "-f", "1F", "-j", dir });

                Assert.Equal(new[] { "Invalid package list: The list of packages could not be read." }, Ui.Dialogs);
                Assert.Equal("Status: Disconnected", Ui.Text(form, "GlobalStatus"));
            });
        }

        [Fact]
        public void DownloadsGoThroughTheProxyOfTheProxyFile()
        {
            // Requests to this machine never take a proxy, so the catalog is asked for under a name only the proxy knows.
            using (var proxy = new Server(Ui.Catalog))
            {
                string file = Path.Combine(Ui.NewFolder(), "VWProxy.txt");
                // The proxy file lists the loopback address and the port of the test server, so
                // that server plays the proxy.
                File.WriteAllLines(file, new[] { "# proxy", "address 127.0.0.1", "port " + new Uri(proxy.Url).Port, "username user", "password secret", "proxytype http" });
                Ui.Run(() =>
                {
                    var settings = Ui.Balanced(proxy, "http://catalog.test");
                    settings.Add("ProxyFile", file);
                    var form = Ui.Start(settings, new[] { "-f", "1F" });

                    Assert.Equal(Shown1F, Ui.Titles(form));
                    // A request line holding a full URL is proxy form; Server strips the host and
                    // still answers from the catalog folder.
                    Assert.Contains(proxy.Requests, r => r.StartsWith("GET http://catalog.test/manifest.json "));
                    Assert.True(Ui.Until(() => proxy.Requests.Contains("GET http://catalog.test/doors.png HTTP/1.0")));
                    // The credentials are expected to carry the password from the proxy file.
                    Assert.Equal("secret", MainForm.mainProxy.Credentials.GetCredential(new Uri(proxy.Url), "Basic").Password);
                });
            }
        }

        /// <summary>
        /// Builds {"individual": {"p0": ..., "p1": ...}}, keying each package by its position so
        /// the keys never collide.
        /// </summary>
        static JObject Catalog(params object[] packages)
        {
            var individual = new JObject();
            for (int i = 0; i < packages.Length; i++) individual["p" + i] = JObject.FromObject(packages[i]);
            return new JObject { ["individual"] = individual };
        }

        /// <summary>
        /// Each package gets filename name + ".vpkg", an empty shortdesc and, unless given, an
        /// empty files array, which is what the parser is fed.
        /// </summary>
        static object Package(string name, string components, string category = null, int order = 0, int size = 2048, object[] files = null) =>
            new { name, shortdesc = "", filename = name + ".vpkg", order, downloadsize = size, components, displaycategory = category, files = files ?? new object[0] };

        [Fact]
        public void ComponentsExpressionsAreEvaluatedAgainstTheFlags()
        {
            // "all" has empty components and "none" has null; "bad" is an incomplete expression
            // and is never expected among the results.
            var catalog = Catalog(Package("all", ""), Package("none", null), Package("arch", "architect"),
                Package("either", "Architect or landmark"), Package("both", "landmark and not spotlight"), Package("bad", "architect +"));
            // Flattens every category into one sequence of package names, in category order and
            // then package order.
            Func<int, IEnumerable<string>> shown = flags => JsonManager.Parse(catalog, flags).SelectMany(kv => kv.Value).Select(p => p.Name);

            // With flags 2|8 "arch" and "either" qualify but "both" does not; with 4 the opposite
            // holds for "arch" and "both"; with 1 only the package with empty components remains.
            Assert.Equal(new[] { "all", "arch", "either" }, shown(2 | 8));
            Assert.Equal(new[] { "all", "either", "both" }, shown(4));
            Assert.Equal(new[] { "all" }, shown(1));
        }

        [Fact]
        public void CategoriesAreSortedAndPackagesOrdered()
        {
            // Packages without a category go under "#uncat", expected ahead of "01A"; inside
            // "02B", b1 (order 1) must precede b2 (order 2) although it was listed second.
            var parsed = JsonManager.Parse(Catalog(Package("b2", "", "02B", 2), Package("b1", "", "02B", 1), Package("a", "", "01A"), Package("u", "")), 1);

            Assert.Equal(new[] { "#uncat", "01A", "02B" }, parsed.Keys);
            Assert.Equal(new[] { "b1", "b2" }, parsed["02B"].Select(p => p.Name));
        }

        [Fact]
        public void PackageIsInstalledOnlyWhenEveryFileHasItsSize()
        {
            // File paths are built by appending to InstallDirectory, so it must end in a
            // separator.
            MainForm.InstallDirectory = Ui.NewFolder() + Path.DirectorySeparatorChar;
            File.WriteAllText(MainForm.InstallDirectory + "a.txt", "12345");
            File.WriteAllText(MainForm.InstallDirectory + "b.txt", "123");
            Func<object[], bool> installed = files => JsonManager.Parse(Catalog(Package("p", "", files: files)), 1)["#uncat"][0].IsInstalled;

            Assert.True(installed(new object[] { new { filename = "a.txt", size = 5, md5 = "" } }));
            // b.txt holds 3 bytes while the catalog says 5, so one mismatched file makes the whole
            // package not installed.
            Assert.False(installed(new object[] { new { filename = "a.txt", size = 5, md5 = "" }, new { filename = "b.txt", size = 5, md5 = "" } }));
            // A file that does not exist also counts as not installed.
            Assert.False(installed(new object[] { new { filename = "c.txt", size = 5, md5 = "" } }));
        }

        [Fact]
        public void DownloadSizesAreShownInUnits()
        {
            // 3 << 20 is 3145728 bytes, exactly 3 MB; 13722 bytes is about 13.4 KB and is expected
            // as "13 KB"; 1000 bytes is expected as "0B".
            var parsed = JsonManager.Parse(Catalog(Package("small", "", order: 1, size: 1000), Package("kb", "", order: 2, size: 13722), Package("mb", "", order: 3, size: 3 << 20)), 1);

            Assert.Equal(new[] { "0B", "13 KB", "3 MB" }, parsed["#uncat"].Select(p => p.DownloadSize));
        }

        [Fact]
        public void MissingOrMalformedCatalogsGiveNull()
        {
            string dir = Ui.NewFolder();
            File.WriteAllText(Path.Combine(dir, "manifest.json"), "not json");

            Assert.Null(JsonManager.LoadLocal(Path.Combine(dir, "manifest.json")));
            Assert.Null(JsonManager.LoadLocal(Path.Combine(dir, "missing.json")));
            Assert.Null(JsonManager.LoadRemote("http://127.0.0.1:1/manifest.json"));
            // An empty object, with no "individual" key, also yields null rather than an empty
            // catalog.
            Assert.Null(JsonManager.Parse(new JObject(), 1));
        }
    }
}
