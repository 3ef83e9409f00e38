/*
 * Reads a JSON package catalog from a file or a URL and groups its entries into packages by
 * display category. Parse walks each entry under "individual". It marks a package installed only
 * when every listed file exists under MainForm.InstallDirectory with the expected byte length. It
 * keeps the package only if its components expression is true for the caller's product bit flags.
 * Loading and parsing failures are swallowed and come back as null or false.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;


namespace Downloader
{
    public class JsonManager
    {
        /// <summary>
        /// Each product name owns one distinct bit, and a productFlags value is the OR of the owned
        /// bits: 3 means renderworks and architect.
        /// </summary>
        static Dictionary<string, int> gProductDict = new Dictionary<string, int>()
        {
            {"renderworks", 1},
            {"architect", 2},
            {"landmark", 4},
            {"spotlight", 8},
            {"mechanical", 16},
            {"pro", 32},
            {"homebuilder", 64},
            {"prod80", 128},
            {"prod100", 256},
            {"thirdpartymodule5", 512},
            {"thirdpartymodule4", 1024},
            {"thirdpartymodule3", 2048},
            {"thirdpartymodule2", 4096},
            {"thirdpartymodule1", 8192}
        };

        /// <summary>
        /// One catalog entry; Files lists its parts, and IsInstalled stays true only if every part
        /// matched on disk.
        /// </summary>
        public class Package
        {
            public string Name;
            public bool IsInstalled;
            public string Description;
            public string FileName;
            public string DownloadSize;
            public int Order;
            public List<VwxFile> Files = new List<VwxFile>();

        }

        public class VwxFile
        {
            public int Size;
            public string Md5;
            public string FileName;
        }

        public JsonManager()
        {
           
        }

        /// <summary>
        /// Returns null instead of throwing when the file is missing or its text is not a JSON
        /// object.
        /// </summary>
        public static dynamic LoadLocal(String fileName)
        {
            try
            {
                return JObject.Parse(File.ReadAllText(fileName));
            }
            catch (Exception)
            {
                // ignored
            }
            return null;
        }

        public static dynamic LoadRemote(String fileName)
        {
            var wc = new WebClient();
            // A non-null MainForm.mainProxy is used for the request; otherwise WebClient keeps its
            // default proxy settings.
            if (MainForm.mainProxy != null)
            {
                wc.Proxy = MainForm.mainProxy;
            }

            try
            {
                var data = wc.DownloadData(fileName);
                // The bytes are decoded as UTF-8 before parsing; network and parse errors both
                // yield null.
                return JObject.Parse(System.Text.Encoding.UTF8.GetString(data, 0, data.Length)); //parse JSON
            }
            catch (Exception)
            {
                // ignored 
            }
            return null;
        }

        public static SortedDictionary<string, List<Package>> Parse(dynamic jsonRoot, int productFlags)
        {
            try
            {
                var dict = new SortedDictionary<string, List<Package>>();

                // Each child of "individual" is a JSON property, so its fields are read through
                // Value.
                foreach (dynamic root in jsonRoot["individual"])
                {
                    // IsInstalled starts true and is cleared by any file that fails the disk check
                    // below.
                    var p = new Package
                    {
                        Name = root.Value.name,
                        Description = root.Value.shortdesc,
                        IsInstalled = true,
                        FileName = root.Value.filename,
                    };

                    if (root.Value.order != null)
                    {
                        p.Order = root.Value.order;
                    }
                    else
                    {
                        p.Order = 0;
                    }

                    p.DownloadSize = ConvertSize((int)(root.Value.downloadsize));

                    foreach (dynamic file in root.Value.files)
                    {
                        var v = new VwxFile { FileName = file.filename, Size = file.size, Md5 = file.md5 };

                        // The name is joined to InstallDirectory by plain concatenation, with no
                        // separator added.
                        var d = new FileInfo(MainForm.InstallDirectory + v.FileName);
                        if (!d.Exists || d.Length != v.Size ) {
                            p.IsInstalled = false;
                        }

                        p.Files.Add(v);
                    }


                    // Entries with no components value are dropped; an empty string passes for any
                    // product set.
                    string pflags = root.Value.components;
                    if (pflags != null && EvaluateProductFlags(productFlags, pflags))
                    {
                        string sname = (string)root.Value.displaycategory;

                        if (sname == null)
                        {
                            sname = "#uncat";
                        }
                        //check if category exists; if not then create
                        if (dict.ContainsKey(sname))
                        {
                            dict[sname].Add(p);
                        }
                        else
                        {
                            dict.Add(sname, new List<Package>());
                            dict[sname].Add(p);
                        }
                    }
                }

                var sortedDict = new SortedDictionary<string, List<Package>>();

                foreach (var e in dict)
                {
                    // OrderBy is stable, so packages with equal Order keep their catalog order,
                    // and a missing order counts as 0.
                    sortedDict.Add(e.Key, e.Value.OrderBy(p => p.Order).ToList());
                }

                return sortedDict;

            }
            catch (Exception ex)
            {
                // Any exception, such as a missing downloadsize or "individual" key, discards
                // everything parsed so far and returns null.
                Console.WriteLine("Exception information {0}.", ex);
            }

            return null;
        }

        private static String ConvertSize(int in_size)
        {
            int KB = in_size / 1024;
            String[] sizes = { "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };
            // Bytes are first truncated to whole KB, and order then picks the unit. For 5,242,880
            // bytes, KB is 5120, log base 1024 of 5120 is about 1.23, so order is 1, and 5120/1024
            // gives "5 MB".
            int order = (int)Math.Floor(Math.Log(KB, 1024));
            double sz = Math.Pow(1024, order);
            double num = Math.Round(KB / sz, 2);

            // Below 1024 bytes KB is 0, so num is never positive and the result is "0B".
            if (num > 0d)
            {
                return num.ToString() + " " + sizes[order];
            }
            return "0B";
        }

        static bool EvaluateProductFlags(int curFlags, string inputPackageFlags)
        {
            try
            {
                // An empty expression means the package needs no product.
                if (inputPackageFlags == "")
                {
                    return true;
                }

                var entitledList = new List<string>();

                var pflagsLower = inputPackageFlags.ToLower();
                // Collects every product whose bit is set in curFlags.
                foreach (var p in gProductDict)
                {
                    if ((curFlags & gProductDict[p.Key]) != 0)
                    {
                        entitledList.Add(p.Key);
                    }
                }

                foreach (var p in gProductDict)
                {
                    if (entitledList.Contains(p.Key)) // we have the product
                    {
                        // Word boundaries keep names that prefix others apart, so "pro" is not
                        // replaced inside "prod80".
                        pflagsLower = Regex.Replace(pflagsLower, @"\b" + p.Key + @"\b", "True");
                    }
                    else
                    {
                        pflagsLower = Regex.Replace(pflagsLower, @"\b" + p.Key + @"\b", "False");
                    }
                }

                var t = new DataTable();
                // With curFlags 2, "architect" has become True and "landmark" False.
                // DataTable.Compute evaluates the rewritten text, and any text it cannot evaluate
                // throws and yields false.
                return Convert.ToBoolean(t.Compute(pflagsLower, String.Empty));

            }
            catch (Exception)
            {
                // ignored
            }

            return false;
        }
    }

}
