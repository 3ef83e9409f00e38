/*
 * Runs a package manager window that lists installable packages from a manifest and installs them
 * one at a time, or installs local package files given on the command line or picked from a file
 * dialog. MainForm_Load runs first: it fills LocStrings from the strings file beside the
 * executable, parses arguments, and sets the manifest URL, local folder and product flags.
 * MainForm_Show then loads the proxy settings and either installs the command-line packages and
 * closes, or loads and parses the manifest and builds category headers and ContentControl rows.
 * Downloads share static state: one currentInstall plus a FIFO queue, started by AddInstall and
 * advanced by NotifyInstallFinished. Local installs run on a BackgroundWorker that calls a native
 * installer through the callback UpdateInstallProgress.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Downloader
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Base address for the manifest and package downloads; MainForm_Load sets it, and it stays
        /// empty when a local folder is used instead.
        /// </summary>
        public static string Url = "";
        /// <summary>
        /// Folder holding a local manifest.json; a non-empty value makes MainForm_Show load the
        /// manifest and images from disk instead of the network.
        /// </summary>
        public static string LocalFolder = "";
        public string[] args;
        /// <summary>
        /// Starting value only: MainForm_Load replaces it with the hex DefaultFlags string, the -f
        /// argument or, in MainForm_Show, a value derived from the registry serial.
        /// </summary>
        public int productFlags = 0x1F;

        /// <summary>
        /// Installs waiting their turn, in order; together with currentInstall this allows at most
        /// one running download, since every start path first checks that currentInstall is null.
        /// </summary>
        public static Queue<ContentControl> queuedInstalls = new Queue<ContentControl>();
        public static ContentControl currentInstall = null;

        /// <summary>
        /// One tooltip provider shared by the aggregate buttons created at run time.
        /// </summary>
        public static ToolTip formTips = new ToolTip();

        /// <summary>
        /// Copied from notifyIcon1 in MainForm_Load so the static NotifyInstallFinished can show
        /// balloon tips.
        /// </summary>
        public static NotifyIcon notificator = null;

        public static bool vpkgMode = false;  // true when launched with VPKG files to install

        /// <summary>
        /// Created once and reused for each local install run, so its label and progress bar are
        /// reset in InstallLocalPackages before each showing.
        /// </summary>
        private LocalInstallForm localInstallForm = new LocalInstallForm();
        public bool passedProductFlags;
        /// <summary>
        /// Every ContentControl row built from the manifest, in display order.
        /// </summary>
        private List<ContentControl> ContentControls = new List<ContentControl>();

        /// <summary>
        /// Every key looked up here must exist in the strings file, because the indexer throws
        /// KeyNotFoundException for a missing key.
        /// </summary>
        public static Dictionary<string, string> LocStrings = new Dictionary<string, string>();

        /// <summary>
        /// Set once the user confirms closing; it stops NotifyInstallFinished from starting the
        /// next queued install.
        /// </summary>
        public static bool shuttingDown = false;

        public static string FullPathToExe = Assembly.GetExecutingAssembly().Location;
        public static string ExeDirectory = Path.GetDirectoryName(FullPathToExe);
        /// <summary>
        /// Parent of the executable's folder with a trailing separator, built by appending "..", so
        /// with the exe in C:\App\bin the value is C:\App\bin\..\ rather than a normalized path.
        /// </summary>
        public static string InstallDirectory = Path.Combine(ExeDirectory, "..") + Path.DirectorySeparatorChar;

        /// <summary>
        /// Path of the space-separated proxy settings file; MainForm_Show takes it from the
        /// ProxyFile string or from the roaming application data folder.
        /// </summary>
        public static string proxySettingsFile = "";
        public static string proxyAddress = "";
        public static string proxyPort = "";
        public static string proxyUser = "";
        public static string proxyPass = "";
        public static string proxyType = "";

        /// <summary>
        /// Stays null unless both a proxy address and port were read; credentials are attached only
        /// when a user name and password are present too.
        /// </summary>
        public static System.Net.WebProxy mainProxy = null;

        /// <summary>
        /// Set when the user gives up on loading the manifest or it cannot be parsed;
        /// UpdateGlobalStatus then shows the disconnected message instead of Idle.
        /// </summary>
        public bool disconnectedMode;
        /// <summary>
        /// Files for the current local install run, taken from the command line or the open-file
        /// dialog; the worker and the summary message both read it.
        /// </summary>
        public string[] packageFiles;

        /// <summary>
        /// Count of native installs in the current run that returned 0; reset at the start of each
        /// run.
        /// </summary>
        public int successfullyInstalledPackages;

        /// <summary>
        /// Non-null only while a local install run is active; clearing it from the UI thread makes
        /// both the worker loop and the progress callback stop.
        /// </summary>
        public BackgroundWorker singlePackageInstallWorker;

        /// <summary>
        /// Name of this session's folder under the temp path, 32 hex digits with no hyphens.
        /// </summary>
        public static string sessionGUID;

        /// <summary>
        /// The master button plus one button per category; each change to the queue refreshes all
        /// of them.
        /// </summary>
        private static List<AggregateButton> aggregateButtons = new List<AggregateButton>();

        /// <summary>
        /// Static methods reach the form's controls through this reference, so it is set in the
        /// constructor before any of them can run.
        /// </summary>
        public static MainForm theForm;

        /// <summary>
        /// The same installPackage entry point is bound from two libraries; InstallPackage picks
        /// one by process bitness, because a process can load only native code of its own bitness.
        /// </summary>
        [DllImport("zpackage.dll", EntryPoint = "installPackage", CallingConvention = CallingConvention.Cdecl)]

        static extern IntPtr InstallPackage_x86(byte[] file, byte[] location, int key, ProgressUpdateDelegate progressCall);

        /// <summary>
        /// 64-bit counterpart of the import above, with the same signature.
        /// </summary>
        [DllImport("zpackage-x64.dll", EntryPoint = "installPackage", CallingConvention = CallingConvention.Cdecl)]

        static extern IntPtr InstallPackage_x64(byte[] file, byte[] location, int key, ProgressUpdateDelegate progressCall);

        /// <summary>
        /// Cdecl callback the native installer calls with a progress value; the IntPtr it returns
        /// is the value UpdateInstallProgress chooses.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr ProgressUpdateDelegate(IntPtr progress);

        /// <summary>
        /// Only stores the arguments; they are read later in MainForm_Load and, as package paths,
        /// in MainForm_Show.
        /// </summary>
        public MainForm(string[] args)
        {
            this.args = args;
            theForm = this;

            InitializeComponent();
        }

        /// <summary>
        /// Fills LocStrings from a file of "key" = "value" lines, skipping // comments and blank
        /// lines. A value may span lines: a line that opens a key and value but lacks the closing
        /// quote starts a buffer, lines with no quotes are appended without any separator, and a
        /// line ending in a quote completes it. For example, "Msg" = "Hello followed by world"
        /// stores Msg as Helloworld. Dictionary.Add throws on a repeated key, so a duplicate ends
        /// the read with an exception.
        /// </summary>
        private static void ReadVWStrings(string filename)
        {
            List<string> KeyAndValues = new List<string>();

            // Needs at least four quote characters, so a complete one-line entry is tested before
            // the continuation patterns and never treated as the start of a multi-line value.
            string locKVPattern = "\".*\".*=.*\".*\"";
            string locKVContinue = "^\\s*\"[^\"]*\"\\s*=\\s*\"[^\"]*$"; // quoted Key = start of 'quoted-line' string
            string middleOfLine = "^[^\"]*$"; // end-free quoted string with no "s
            string endOfLine = "^[^\"]*\"\\s*$"; // endquote
            string comment = "^\\s*//";
            string emptyLine = "^\\s*$";

            string key = "";
            // Group 1 takes the key and group 2 the value, both between the outer quotes.
            Regex locKVRegex = new Regex("\"(.*)\"\\s*=\\s*\"(.*)\"");
            Regex continueKVRegex = new Regex("\"(.*)\"\\s*=\\s*\"(.*)\"");
            // Reads UTF-16 by default, but a byte-order mark in the file overrides that encoding.
            using (StreamReader sr = new StreamReader(filename, System.Text.Encoding.Unicode, true))
            {
                string line;
                // Read lines from the file until the end of
                // the file is reached.
                while ((line = sr.ReadLine()) != null)
                {
                    if (!Regex.IsMatch(line, comment) && !Regex.IsMatch(line, emptyLine))
                    {
                        if (Regex.IsMatch(line, locKVPattern))
                        {
                            Match locMatch = locKVRegex.Match(line);
                            LocStrings.Add(locMatch.Groups[1].Value, locMatch.Groups[2].Value);
                            key = line;
                        }
                        else if (Regex.IsMatch(line, locKVContinue))
                        {
                            // Start of a value that continues on later lines; the line is held
                            // until its closing line arrives.
                            key = line;
                        }
                        else if (Regex.IsMatch(line, middleOfLine))
                        {
                            // Middle lines contain no quotes and are joined directly to the held
                            // text.
                            key += line;
                        }
                        else if (Regex.IsMatch(line, endOfLine))
                        {
                            // The closing line completes the held entry, which is then parsed as a
                            // single line would be.
                            key += line;
                            Match continueMatch = continueKVRegex.Match(key);
                            LocStrings.Add(continueMatch.Groups[1].Value, continueMatch.Groups[2].Value);
                            line = key;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the status label from three cases: idle, disconnected, or downloading with an
        /// optional queue count. For example, one running download and two queued gives
        /// Status_Blank, then DownloadingThreeDotOneSpace, then QueuedWin formatted with 2.
        /// </summary>
        private static void UpdateGlobalStatus()
        {
            if (currentInstall == null)
            {
                if (theForm.disconnectedMode)
                {
                    theForm.GlobalStatus.Text = string.Format("{0} {1}", LocStrings["Status_Blank"], LocStrings["DisconnectedMsg"]);
                }
                else
                {
                    theForm.GlobalStatus.Text = string.Format("{0} {1}", LocStrings["Status_Blank"], LocStrings["Idle"]);
                }
            }
            else
            {
                theForm.GlobalStatus.Text = string.Format("{0} {1}", LocStrings["Status_Blank"], LocStrings["DownloadingThreeDotOneSpace"]);

                if (queuedInstalls.Count > 0)
                {
                    theForm.GlobalStatus.Text += string.Format(LocStrings["QueuedWin"], queuedInstalls.Count);
                }
            }
        }

        /// <summary>
        /// Queues every child of the clicked aggregate button that is NotAvailable without starting
        /// any of them, then starts the head of the queue if nothing is running. With three such
        /// children and an idle queue, all three become Queued and the first is dequeued at once.
        /// </summary>
        private static void DownloadAllButton_Click(object sender, EventArgs e)
        {
            AggregateButton dbtn = sender as AggregateButton;

            foreach (ContentControl cc in dbtn.ChildContent)
            {
                if (cc.Status == ContentControl.ContentStatus.NotAvailable)
                {
                    AddInstall(cc, false);
                }
            }

            if ((currentInstall == null) && (queuedInstalls.Count() > 0))
            {
                StartNextQueuedInstall();
            }
        }

        /// <summary>
        /// Creates the form-level button that covers every package; its Right and Top anchoring
        /// keeps it at the right edge when the window is resized.
        /// </summary>
        private AggregateButton AddMasterDownloadAllButton(ref int currentPos)
        {
            AggregateButton dbtn = new AggregateButton();
            dbtn.Top = 30;
            dbtn.Left = 715;
            dbtn.Anchor = AnchorStyles.Right | AnchorStyles.Top;
            dbtn.Click += new EventHandler(DownloadAllButton_Click);
            formTips.SetToolTip(dbtn, LocStrings["DownloadAllDescription"]);

            this.Controls.Add(dbtn);

            return (dbtn);
        }

        /// <summary>
        /// Looks for a non-blank serial in the registration key under the current-user hive and
        /// then the local-machine hive, trying two value names in each, and returns the first
        /// match. The key name is built from the version: the text after its first two characters
        /// is parsed and 5 is added, so a version such as ab10 looks under 15. Int32.Parse runs
        /// outside the try, so a version whose tail is not a number throws.
        /// </summary>
        private bool GetSerialNumber(string version, out string serial)
        {
            int majorVer = Int32.Parse(version.Substring(2)) + 5;
            string Version = majorVer.ToString();

            string[] candidateRootEntries = {   @"HKEY_CURRENT_USER\Software\Dormebex\Sollavex {0}\Registration",
                                                @"HKEY_LOCAL_MACHINE\Software\Dormebex\Sollavex {0}\Registration"};
            string[] candidateSerialValues = { "User Serial Number", "Serial Number 0" };

            // sweep all possible locations to find VW registry serial values
            foreach (string root in candidateRootEntries)
            {
                foreach (string value in candidateSerialValues)
                {
                    // Read errors, and a value that is not a string and so fails the cast, are
                    // swallowed so the search can move on to the next location.
                    try
                    {
                        object o = Registry.GetValue(string.Format(root, Version), value, null);

                        if (o != null)
                        {
                            serial = (string)o;

                            // A blank value does not count as found; the search continues and ends
                            // with an empty serial if nothing better turns up.
                            if (serial.Trim() != "")
                            {
                                return true;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        
                    }
                }
            }

            serial = ""; 
            return false;
        }

        /// <summary>
        /// Returns the character's position in the table, 0 to 32, or -1 when it is absent; the
        /// lookup is case-sensitive.
        /// </summary>
        private int DecodeBitsFromChar(char inChar)
        {
            char[] bitChars = {    'Z', 'Y', 'X', 'W', 'V', 'U', 'T', 'S',
                                   'R', 'Q', 'P', 'N', 'M', 'L', 'K', 'J',
                                   'H', 'G', 'F', 'E', 'D', 'C', 'B', 'A',
                                   '9',   '8', '7', '6', '5', '4', '3', '2', '1' };

            int bitIdx = -1;
       
            for (short i = 0; i < 33; i++)
            {
                if (bitChars[i] == inChar)
                {
                   bitIdx = i;
                   break;
                }
            }

            return bitIdx;
        }

        /// <summary>
        /// Takes the characters at positions 8, 10, 14, 16 and 18, so the serial must be at least
        /// 19 characters long. Each decoded index is shifted left by 5 times its slot and ORed
        /// together, then bits 6 to 20 are kept, shifted right once more, and bits 2 and 3 are
        /// swapped. For example, if only position 14 holds Y (index 1), the value is 1024, then 16,
        /// then 8; bit 3 moves to bit 2, giving 4.
        /// </summary>
        private uint SerialStringToProductFlagString(string serial)
        {
            int[] bitIndices = { 8, 10, 14, 16, 18 };

            uint[] keyInts = new uint[5];
            for (int i = 0; i < keyInts.Length; ++i)
            {
                int bitValue = DecodeBitsFromChar(serial[bitIndices[i]]);
                // An index of 0 and a character that is not in the table both leave that slot at
                // 0.
                if (bitValue > 0)
                {
                    keyInts[i] = (uint)bitValue;
                }
            }

            uint thisKey = 0;

            for (int i = 0; i < 5; ++i)
            {
                thisKey |= keyInts[i] << (5 * i);
            }

            // Drops the lowest 6 bits and keeps the next 15.
            thisKey = (thisKey >> 6) & 32767;

            uint serialKey = thisKey >> 1;

            uint vsskSerialNum = 0;

            // Each of these two tests copies one bit into the other's place, so the pair is
            // swapped.
            if ((serialKey & 4) != 0)
                vsskSerialNum |= 8;

            if ((serialKey & 8) != 0)
                vsskSerialNum |= 4;

            // The mask clears bits 2 and 3 before the swapped pair is written back.
            serialKey = (serialKey & 4294967283) | vsskSerialNum;

            return serialKey;
        }

        /// <summary>
        /// Always writes the usage text to the console and, if asked, also shows it in a message
        /// box.
        /// </summary>
        void DisplayUsage(bool showInMessageBox)
        {
            string usage =
                "Usage:\nCybeTia.exe -u url\n" +
                "CybeTia.exe -v LocalDir\n";

            if (showInMessageBox)
            {
                System.Windows.Forms.MessageBox.Show(usage);
            }

            Console.WriteLine(usage);
        }

        /// <summary>
        /// Progress callback for the native installer; it runs on the worker thread inside the
        /// InstallPackage call. It forwards the value to the worker and returns 1 when the worker
        /// has been cleared or cancellation is pending, otherwise 0.
        /// </summary>
        public IntPtr UpdateInstallProgress(IntPtr progress)
        {
            if (singlePackageInstallWorker == null)
                return new IntPtr(1);
            
            singlePackageInstallWorker.ReportProgress(progress.ToInt32());

            if (singlePackageInstallWorker.CancellationPending)
            {
                return new IntPtr(1);
            } else
                return new IntPtr(0);
        }

        /// <summary>
        /// BackgroundWorker raises ProgressChanged through the context captured by RunWorkerAsync,
        /// normally the UI thread; the Invoke branch covers any other thread.
        /// </summary>
        private void installSinglePackage_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

            if (this.InvokeRequired)
            {
                this.Invoke((EventHandler)(delegate(object p, EventArgs s)
                {
                    localInstallForm.progressBar1.Value = e.ProgressPercentage;
                }));
            }
            else
            {
                localInstallForm.progressBar1.Value = e.ProgressPercentage;
            }

        }

        /// <summary>
        /// Passes both paths to the native installer as null-terminated UTF-8 byte buffers and
        /// returns its integer result; the worker treats 0 as success.
        /// </summary>
        public static int InstallPackage(string file, string location, ProgressUpdateDelegate progressCall)
        {
            // GetBytes does not write a byte-order mark, and invalid surrogates in a path throw
            // instead of being replaced.
            UTF8Encoding encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true, throwOnInvalidBytes: true);

            byte[] cfileArray = encoding.GetBytes(file + "\0");
            byte[] clocationArray = encoding.GetBytes(location + "\0");

            IntPtr result;
            // Picks the library that matches the process bitness; the constant 165 goes to both
            // calls unchanged.
            if (Environment.Is64BitProcess)
            {
                result = InstallPackage_x64(cfileArray, clocationArray, 165, progressCall);
            }
            else
            {
                result = InstallPackage_x86(cfileArray, clocationArray, 165, progressCall);
            }

            return result.ToInt32();
        }

        /// <summary>
        /// Runs on the worker thread and installs the packages one after another into
        /// InstallDirectory. Missing files show a message and are skipped without raising the
        /// counter. For example, with three files and the second missing, the label shows 1 of 3
        /// and then 2 of 3 for the third file.
        /// </summary>
        private void installSinglePackage_DoWork(object sender, DoWorkEventArgs e)
        {
            successfullyInstalledPackages = 0;

            int currentVPkgNum = 0;
            int totalVPkgs = packageFiles.Length;

            foreach (string file in packageFiles)
            {
                // The field is cleared on the UI thread when the dialog is cancelled, so this
                // check stops the loop before the next package.
                if (singlePackageInstallWorker == null || singlePackageInstallWorker.CancellationPending)
                    return;

                if (!File.Exists(file))
                {
                    System.Windows.Forms.MessageBox.Show(string.Format(LocStrings["SinglePackageNotFoundWin"], file));
                    continue;
                }

                currentVPkgNum++;

                // Status label replacement

                string theTemplateText = LocStrings["LocalInstallForm_InstallLabel"];
                string theText = string.Format(theTemplateText, currentVPkgNum, totalVPkgs);

                // Label updates from the worker thread have to be marshalled to the UI thread.
                if (this.InvokeRequired)
                {
                    this.Invoke((EventHandler)(delegate(object p, EventArgs s)
                    {
                        localInstallForm.InstallLabel.Text = theText;
                    }));
                }
                else
                {
                    localInstallForm.InstallLabel.Text = theText;
                }

                // Blocks until the native call returns; progress and cancellation arrive only
                // through the callback during the call.
                int installResult = InstallPackage(file, InstallDirectory, UpdateInstallProgress);

                if (installResult == 0)
                {
                    successfullyInstalledPackages++;
                }
            }
        }

        /// <summary>
        /// Runs after the worker ends, whether it finished or stopped early. The summary divides
        /// the successes by every selected file, including missing ones.
        /// </summary>
        private void installSinglePackage_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            localInstallForm.Hide();
            localInstallForm.DialogResult = DialogResult.Cancel; // ends the dialog as Hide does on Windows; Mono re-enables the main window only then

            string theTemplateText = LocStrings["SinglePackageSummaryWin"];
            MessageBox.Show(this, string.Format(theTemplateText, successfullyInstalledPackages, packageFiles.Length));
        }

        /// <summary>
        /// Resets the dialog, starts the worker and shows the dialog modally until the worker's
        /// completion handler or the user closes it. The completion handler also sets Cancel, so
        /// the branch below runs after every run and releases the worker. With quitWhenFinished,
        /// used for command-line installs, the form then closes.
        /// </summary>
        private void InstallLocalPackages(bool quitWhenFinished)
        {
            localInstallForm.InstallLabel.Text = string.Format(LocStrings["LocalInstallForm_InstallLabel"], 0, packageFiles.Length);
            localInstallForm.progressBar1.Value = 0;

            this.singlePackageInstallWorker = new BackgroundWorker();
            this.singlePackageInstallWorker.WorkerReportsProgress = true;
            this.singlePackageInstallWorker.DoWork += new DoWorkEventHandler(this.installSinglePackage_DoWork);
            this.singlePackageInstallWorker.ProgressChanged += new ProgressChangedEventHandler(this.installSinglePackage_ProgressChanged);
            this.singlePackageInstallWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.installSinglePackage_Completed);

            this.singlePackageInstallWorker.RunWorkerAsync();
            this.singlePackageInstallWorker.WorkerSupportsCancellation = true;

            // Cancelling here also makes DoWork and UpdateInstallProgress see the cleared field,
            // which stops further packages and signals the native call.
            if (localInstallForm.ShowDialog(this) == DialogResult.Cancel)
            {
                this.singlePackageInstallWorker.CancelAsync();
                this.singlePackageInstallWorker.Dispose();
                this.singlePackageInstallWorker = null;
            }

            if (quitWhenFinished)
            {
                Close();
            }
        }

        /// <summary>
        /// Builds the proxy file path under the roaming application data folder, or returns an
        /// empty string if that fails, which turns proxy loading off.
        /// </summary>
        private string GetProxyFilePath()
        {
            try
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dormebex", "Sollavex", "VWProxy.txt");
            }
            catch (Exception)
            {
                return "";
            }
        }
        
        /// <summary>
        /// Runs after MainForm_Load, so LocStrings, Url, LocalFolder and productFlags are already
        /// set. The steps run in this order: serial-derived flags, proxy settings, then either the
        /// command-line package install or the manifest load and list building. A missing serial
        /// ends the application before any of that.
        /// </summary>
        private void MainForm_Show(object sender, EventArgs e)
        {
            // In command-line package mode only the install dialog is shown, so the main window is
            // hidden.
            if (vpkgMode)
            {
                this.Hide();
            }

            // create and display the 'starting up' label

            Label waitLabel = new Label();
            waitLabel.Text = LocStrings["StartingUpLabel"];
            waitLabel.Font = new System.Drawing.Font(FontFamily.GenericSansSerif, 17f);
            waitLabel.AutoSize = false;
            waitLabel.Width = 500;
            waitLabel.Height = 300;
            // Centred horizontally in the panel: with the 791-pixel panel and a 500-pixel label,
            // Left is 395 - 250 = 145.
            waitLabel.Left = (MainPanel.Width / 2) - (waitLabel.Width / 2);
            waitLabel.Top = 100;
            waitLabel.BorderStyle = BorderStyle.None;
            waitLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            waitLabel.Anchor = AnchorStyles.None;
            waitLabel.Dock = DockStyle.None;
            MainPanel.Controls.Add(waitLabel);

            // Paints the waiting label before the blocking registry, file and network work below.
            this.Refresh();

            // grab, in this order: Registry serial number, default flags hex

            if (LocStrings["FetchFlagsFromSerial"] == "1" && !passedProductFlags)
            {
                string major = LocStrings["BrandedMajor"];

                string serialString;

                GetSerialNumber(major, out serialString);

                if (serialString.Length == 0)
                {
                    MessageBox.Show(String.Format(LocStrings["NoSerialTextWin"], major), LocStrings["Alert"], MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Application.Exit needs a running message loop; without one the icon is
                    // disposed so it does not linger, and the process exits with code 1.
                    if (Application.MessageLoop)
                    {
                        // WinForms app
                        Application.Exit();
                    }
                    else
                    {
                        // Console app
                        notifyIcon1.Dispose();
                        System.Environment.Exit(1);
                    }
                    // Application.Exit does not stop this method, so the return keeps the rest of
                    // start-up from running.
                    return;
                }

                // Done only when no -f argument was given, so an explicit flag always wins over
                // the serial.
                productFlags = (int)SerialStringToProductFlagString(serialString);
            }

            // if we find the proxy file, read it (if we're on Mac you can use this to target Wine's AppData directory)
            if (LocStrings.ContainsKey("ProxyFile"))
            {
                // An explicit ProxyFile string overrides the default location in the application
                // data folder.
                proxySettingsFile = LocStrings["ProxyFile"];
            }
            else
            {
                proxySettingsFile = GetProxyFilePath();
            }
            
            // only after the LocStrings has been read in & interpreted, we can determine these final values:

            
            if (proxySettingsFile != "")
            {
                // Any failure, such as a missing file or one of the five keys being absent, is
                // swallowed. Keys read before the failing one keep their values, so a file with
                // only address and port still yields a proxy without credentials.
                try
                {
                    Dictionary<string, string> proxySettings = new Dictionary<string, string>();
                    StreamReader proxyFile = new StreamReader(proxySettingsFile);

                    // start boilerplate get all proxy settings into an associative array

                    string line = "";
                    // Starts with an empty line, which splits into a single part and is skipped,
                    // then reads until end of file.
                    while (line != null)
                    {
                        string[] parts = line.Split(' ');

                        // Each line is split on single spaces: the first word, lowercased, is the
                        // key and only the second word is the value, so "Port 8080" stores port as
                        // 8080 and any further words are dropped. Lines starting with # are
                        // skipped.
                        if (parts.Length > 1 && parts[0].StartsWith("#") == false)
                        {
                            proxySettings[parts[0].ToLower()] = parts[1];
                        }

                        line = proxyFile.ReadLine();
                    }
                    proxyFile.Close();

                    proxyAddress = proxySettings["address"];
                    proxyPort = proxySettings["port"];
                    proxyUser = proxySettings["username"];
                    proxyPass = proxySettings["password"];
                    proxyType = proxySettings["proxytype"];

                    // end boilerplate get all proxy settings into an associative array
                }
                catch (Exception) { }
            }

            // The proxy URI is formed as address:port from the two strings as read.
            if (proxyAddress != "" && proxyPort != "")
            {
                mainProxy = new System.Net.WebProxy(proxyAddress + ":" + proxyPort);

                if (proxyUser != "" && proxyPass != "")
                {
                    System.Net.NetworkCredential wpCrd = new System.Net.NetworkCredential(proxyUser, proxyPass);
                    mainProxy.Credentials = wpCrd;
                }
            }

            // Installs the package paths given as arguments, then closes the form when the dialog
            // ends.
            if (vpkgMode == true) // Command line vpkg install, support for multiple vpkg files
            {
                MainPanel.Controls.Remove(waitLabel);

                packageFiles = args;

                InstallLocalPackages(true);

                return;
            }

            // beginning of non-vpkg mode operations

            dynamic r = null;
            // Repeats the manifest load while it fails and the user answers Yes; No leaves r null
            // and sets disconnected mode, so only the empty list and the master button are built.
            bool bRetry = true;
            while (bRetry && r == null)
            {

                if (LocalFolder != "")
                {
                    r = JsonManager.LoadLocal(LocalFolder + "/manifest.json");
                }
                else
                {
                    r = JsonManager.LoadRemote(Url + "/manifest.json");
                }

                if (r == null)
                {
                    string caption = LocStrings["Error_NoJSON_Title"];
                    // The manifest path is the local folder or the URL plus /manifest.json, with a
                    // forward slash in both cases.
                    if (MessageBox.Show(LocStrings["Error_NoJSON"], caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                    {
                        bRetry = false;
                        disconnectedMode = true;
                    }
                }
            }

            SortedDictionary<string, List<JsonManager.Package>> categories = default(SortedDictionary<string, List<JsonManager.Package>>);
            if (r != null)
            {
                // Packages are filtered by productFlags during parsing; a null result is treated
                // like a manifest that is offline.
                categories = JsonManager.Parse(r, productFlags);
                if (categories == null)
                {
                    MessageBox.Show(LocStrings["Error_UnableToParse"], LocStrings["Error_UnableToParse_Title"]);
                    disconnectedMode = true;
                }
            }

            MainPanel.Controls.Remove(waitLabel);

            // Running vertical offset inside MainPanel; each 48-pixel category header and each
            // package row adds its own height.
            int currentPos = 0;
            AggregateButton dbtn = AddMasterDownloadAllButton(ref currentPos);
            aggregateButtons.Add(dbtn);

            if (categories != null)
                foreach (KeyValuePair<string, List<JsonManager.Package>> kv in categories)
                {
                    string category = kv.Key;

                    Panel panel1 = new Panel();
                    panel1.Top = currentPos;
                    panel1.Left = 0;
                    panel1.Width = MainPanel.Width;
                    panel1.Height = 48;
                    panel1.BackColor = System.Drawing.Color.LightGray;
                    panel1.BorderStyle = BorderStyle.None;
                    panel1.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);

                    MainPanel.Controls.Add(panel1);

                    Label label1 = new Label();
                    // The key #uncat shows a fixed label; any other key loses its first two
                    // characters, so a key xyTools displays as Tools.
                    if (category == "#uncat")
                    {
                        label1.Text = "Uncategorized";
                    }
                    else
                    {
                        label1.Text = category.Substring(2);
                    }
                    label1.Font = new System.Drawing.Font(FontFamily.GenericSansSerif, 17f);
                    label1.AutoSize = true;
                    label1.BorderStyle = BorderStyle.None;
                    label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                    label1.Anchor = AnchorStyles.Left;
                    label1.Dock = DockStyle.None;
                    panel1.Controls.Add(label1);
                    // Centring needs the label's height, which AutoSize only sets once the label
                    // is created and sized, so this follows the Add.
                    label1.Top = (panel1.Height - label1.Height) / 2;

                    AggregateButton lbtn = new AggregateButton();
                    aggregateButtons.Add(lbtn);
                    lbtn.Top = panel1.Height / 2 - lbtn.Height / 2;
                    // Placed 25 pixels to the right of the category label.
                    lbtn.Left = label1.Width + 25;
                    lbtn.Click += new EventHandler(DownloadAllButton_Click);
                    formTips.SetToolTip(lbtn, LocStrings["InstallCategoryButtonTooltip"]);

                    List<JsonManager.Package> packages = kv.Value;

                    // The category button is shown only for more than one package, but it still
                    // collects its children and keeps being refreshed.
                    if (packages.Count() > 1)
                    {
                        panel1.Controls.Add(lbtn);
                    }
                    currentPos += panel1.Height;

                    foreach (JsonManager.Package pk in packages)
                    {
                        ContentControl cc = new ContentControl();
                        // Each row belongs to both its category button and the master button, so
                        // either can queue it.
                        lbtn.ChildContent.Add(cc);
                        dbtn.ChildContent.Add(cc);
                        cc.AddContextMenu();
                        cc.Top = currentPos;

                        cc.Title = pk.Name;
                        cc.Description = pk.Description;
                        cc.DownloadSize = pk.DownloadSize;
                        cc.FileName = pk.FileName;

                        String imageFileName = "";

                        // The image name is the package name with its vpkg extension replaced:
                        // tools.vpkg becomes tools. plus png, which is tools.png. Any other file
                        // name leaves the image name empty.
                        if (cc.FileName.ToLower().EndsWith(".vpkg"))
                        {
                            // Keeps the dot and drops the four letters of the extension.
                            imageFileName = cc.FileName.Substring(0, cc.FileName.Length - 4) + "png";
                        }

                        cc.PackageImage = "default_package.png";
                        
                        if (LocalFolder == "")
                        {
                            cc.DownloadAndDisplayImage(imageFileName);
                        }
                        else
                        {
                            cc.DisplayLocalImage(imageFileName);
                        }

                        // Installed packages are marked Available; the download-all handlers only
                        // queue rows still marked NotAvailable.
                        if (pk.IsInstalled)
                        {
                            cc.Status = ContentControl.ContentStatus.Available;
                        }

                        cc.FileInfo = pk.Files;

                        MainPanel.Controls.Add(cc);
                        ContentControls.Add(cc);
                        currentPos += cc.Height;
                    }
                    // Refreshed once all children are known, so the button reflects the whole
                    // category.
                    lbtn.UpdateStatus();
                }

            // The master button and the status label are refreshed only after every category is
            // built.
            dbtn.UpdateStatus();
            UpdateGlobalStatus();

            MainPanel.Focus();
            Cursor.Current = Cursors.Arrow;
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // Format N gives 32 hex digits with no hyphens; GetTempPath ends with a separator, so
            // the folder sits directly in the temp directory.
            Guid uniqueName = Guid.NewGuid();
            sessionGUID = uniqueName.ToString("N");

            Directory.CreateDirectory(Path.GetTempPath() + sessionGUID);

            Cursor.Current = Cursors.WaitCursor;
            Cursor.Show();

            // grab LocStrings from the .vwstrings file
            ReadVWStrings(Path.Combine(ExeDirectory, "PackageManager.vwstrings"));

            //Set localized Strings...
            this.Text = LocStrings["TitleBarText"];

            notificator = notifyIcon1;
            notificator.Text = LocStrings["TitleBarText"];
            GlobalStatus.Text = string.Format("{0} {1}", LocStrings["Status_Blank"], LocStrings["Idle"]);

            directInstallToolStripMenuItem.Text = LocStrings["directInstallToolStripMenuItem"];
            directInstallToolStripMenuItem.ToolTipText = LocStrings["InstallLocalPackage_Tooltip"];
            installALocalPackageToolStripMenuItem.ToolTipText = LocStrings["InstallLocalPackage_Tooltip"];
            installALocalPackageToolStripMenuItem.Text = LocStrings["installALocalPackageToolStripMenuItem"];

            vpkgMode = (args.Length > 0); // detect if we are a VPKG manager to ensure we only parse packages with the correct file ending

            // Command-line package mode needs every argument to end in vpkg (any case) and be
            // longer than four characters; one failing argument switches back to normal mode.
            foreach (string file in args)
            {
                if (file.Length <= 4 || file.Substring(file.Length - 4).ToLower() != "vpkg")
                {
                    vpkgMode = false;
                    break;
                }
            }

            if (vpkgMode == true)
            {
                return; // for now this operation doesn't care about anything but the file list
            }

            // Pairs each -name with the argument after it: -j C:\pkgs -f 1F gives j mapped to
            // C:\pkgs and f mapped to 1F. A flag followed by another flag gets an empty value, and
            // a flag at the very end is never stored. Only j and f are read below.
            var argsDict = new Dictionary<string, string>();
            string arg = "";
            foreach (string item in args)
            {
                // item[0] throws on an empty argument string.
                if (item[0] == '-')
                {
                    if (arg != "")
                    {
                        argsDict.Add(arg, "");
                    }
                    arg = item.Substring(1, item.Length - 1);
                }
                else
                {
                    // A value with no flag before it is stored under the empty key, and Add throws
                    // when a key repeats.
                    argsDict.Add(arg, item);
                    arg = "";
                }
            }


            // The load balancer response, when non-empty, replaces this default as the base URL; a
            // failed request is ignored.
            Url = LocStrings["DefaultURL"];

            string loadBalancerAddress = "";
            string loadBalancedUrl = "";

            if (LocStrings.ContainsKey("LoadBalancerURL"))
            {
                loadBalancerAddress = LocStrings["LoadBalancerURL"];
            }

            if (loadBalancerAddress.Length > 0)
            {
                try
                {
                    System.Net.WebClient wc = new System.Net.WebClient();
                    // The whole response body is used as the URL, exactly as returned.
                    loadBalancedUrl = wc.DownloadString(loadBalancerAddress);
                }
                catch
                {
                }
            }

            if (loadBalancedUrl.Length > 0)
            {
                Url = loadBalancedUrl;
            }

            // DefaultFlags is read as hex, so 1F gives 31; -f below is parsed the same way.
            productFlags = Convert.ToInt32(LocStrings["DefaultFlags"], 16);

            // A local folder replaces the network source, and clearing Url makes MainForm_Show
            // load the manifest and images from disk.
            if (argsDict.ContainsKey("j"))
            {
                LocalFolder = argsDict["j"];
                Url = "";
            }


            // Marking the flags as passed keeps MainForm_Show from replacing them with the
            // serial-derived value.
            if (argsDict.ContainsKey("f"))
            {
                productFlags = Convert.ToInt32(argsDict["f"], 16);
                passedProductFlags = true;
            }
        }

        /// <summary>
        /// Starts cc at once only when asked to and nothing is running; otherwise it is appended to
        /// the queue and marked Queued. Returns true only when the install was started here. Either
        /// way the aggregate buttons and the status label are refreshed.
        /// </summary>
        public static bool AddInstall(ContentControl cc, bool startImmIfPossible = true)
        {
            bool install_started_or_finished = true;

            if (startImmIfPossible == false || currentInstall != null)
            {
                queuedInstalls.Enqueue(cc);
                cc.Status = ContentControl.ContentStatus.Queued;

                install_started_or_finished = false;
            }

            else
            {
                currentInstall = cc;
                cc.InstallFile();
            }

            aggregateButtons.ForEach((AggregateButton agg) => { agg.UpdateStatus(); });

            UpdateGlobalStatus();

            return install_started_or_finished;
        }

        /// <summary>
        /// Dequeues and starts the oldest waiting install if there is one, then refreshes the
        /// buttons and status; it always returns null.
        /// </summary>
        private static ContentControl StartNextQueuedInstall()
        {
            if (queuedInstalls.Count() != 0)
            {
                currentInstall = queuedInstalls.Dequeue();

                currentInstall.InstallFile();
            }

            aggregateButtons.ForEach((AggregateButton agg) => { agg.UpdateStatus(); });

            UpdateGlobalStatus();

            return null;
        }

        /// <summary>
        /// Called when an install ends. It clears currentInstall before starting the next queued
        /// item, because StartNextQueuedInstall replaces it and AddInstall would otherwise keep
        /// queuing behind a finished install. A balloon is shown only on success.
        /// </summary>
        public static void NotifyInstallFinished(ContentControl cc, bool succesful)
        {
            if (succesful == true)
            {
                notificator.BalloonTipTitle = LocStrings["TitleBarText"];
                notificator.BalloonTipText = string.Format(LocStrings["StatusBarHasBeenInstalledWin"], cc.Title);
                // The balloon tip is shown for 3000 milliseconds.
                notificator.ShowBalloonTip(3000);
            }

            currentInstall = null;

            // Once closing has been confirmed, the queue is left alone so no new download begins.
            if (!shuttingDown)
            {
                StartNextQueuedInstall();
            }

            aggregateButtons.ForEach((AggregateButton agg) => { agg.UpdateStatus(); });

            UpdateGlobalStatus();
        }

        public static void RemoveFromQueue(ContentControl cc)
        {
            // Queue has no way to remove an arbitrary item, so the queue is rebuilt without cc,
            // keeping the order of the rest.
            queuedInstalls = new Queue<ContentControl>(queuedInstalls.Where(p => p != cc));
        }

        /// <summary>
        /// Uppercases only the first character: abc gives Abc, a gives A, an empty string stays
        /// empty and null returns null.
        /// </summary>
        public String FirstLetterToUpper(String str)
        {
            if (str == null)
                return null;

            if (str.Length > 1)
                return char.ToUpper(str[0]) + str.Substring(1);

            return str.ToUpper();
        }

        /// <summary>
        /// Minimizing removes the window from the taskbar, leaving the tray icon, whose
        /// double-click restores it.
        /// </summary>
        private void MainForm_Resize(object sender, EventArgs e)
        {
            if (this != sender)
                return;

            if (WindowState == FormWindowState.Minimized)
            {

                ShowInTaskbar = false;

            }
            else
            {

                ShowInTaskbar = true;
                MainPanel.AutoScroll = true;
            }
        }

        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // show the app again when people double left-click the taskbar icon.

            WindowState = FormWindowState.Normal;
            // Restoring the state alone leaves the window behind others, so it is also activated.
            Activate();
        }

        /// <summary>
        /// Asks for confirmation when a local install run or a download is active, giving the local
        /// run's message priority. No cancels the close; Yes sets shuttingDown and cancels the
        /// running download before closing.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            bool bRealyQuit = true;
            string askRealyQuitString = "";
            string askRealyQuitTitle = "";

            if (singlePackageInstallWorker != null && singlePackageInstallWorker.IsBusy)
            {
                askRealyQuitString = LocStrings["SinglePackageAbortMsg"];
                askRealyQuitTitle = LocStrings["ReallyQuitTitle"];
            }

            else if (currentInstall != null)
            {
                askRealyQuitString = LocStrings["Warning_ReallyQuitMsg"];
                askRealyQuitTitle = LocStrings["ReallyQuitTitle"];
            }

            if (askRealyQuitString != "")
            {
                if (MessageBox.Show(askRealyQuitString, askRealyQuitTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                {
                    bRealyQuit = false;
                }
            }

            if (bRealyQuit == true)
            {
                shuttingDown = true;

                // Only the current download is cancelled; queued items never start because
                // shuttingDown is now set.
                if (currentInstall != null && currentInstall.webClient != null)
                {
                    currentInstall.webClient.CancelAsync();
                }

                base.OnClosing(e);
            }
            else
            {
                e.Cancel = true;
            }
        }

        private void MainPanel_Leave(object sender, EventArgs e)
        {
        }

        private void installALocalPackageToolStripMenuItem_Click(object sender, EventArgs e)
        {
            OpenFileDialog theOFD = new OpenFileDialog();
            theOFD.Filter = "Sollavex Packages(*.vpkg)|*.vpkg";
            // Several package files can be picked and installed in one run.
            theOFD.Multiselect = true;

            if (theOFD.ShowDialog(this) == DialogResult.OK)
            {
                packageFiles = theOFD.FileNames;

                // false keeps the form open after the run, unlike command-line mode.
                InstallLocalPackages(false);
            }

        }

        /// <summary>
        /// Copies the new scroll position into the panel's vertical scroll value.
        /// </summary>
        private void MainPanel_Scroll(object sender, ScrollEventArgs e)
        {
            MainPanel.VerticalScroll.Value = e.NewValue;
        }
    }
}
