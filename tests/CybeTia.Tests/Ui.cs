/*
 * Test plumbing shared by every test class. Ui runs each test body on one long-lived STA thread,
 * answers message boxes from a queue while the body runs, and sets the program's static state back
 * before each new MainForm; its other helpers find controls, reach private members by reflection
 * and drive xdotool. Server is a loopback HTTP server that serves files from a folder and can also
 * act as a proxy. Test parallelisation is turned off because all of this is static and shared.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Downloader;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CybeTia.Tests
{
    // Runs the program's forms on an STA thread, as Program.Main does, pumps their messages
    // and answers their message boxes with the texts queued in Answers ("OK" when none is left).
    static class Ui
    {
        /// <summary>
        /// Goes from the test binaries' folder up to the repository's stubs/catalog, the folder
        /// both Server and the "-j" tests read.
        /// </summary>
        public static readonly string Catalog = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/catalog"));
        /// <summary>
        /// Answers are dequeued in order, one for each message box; Dialogs keeps each box's
        /// "title: text".
        /// </summary>
        public static readonly Queue<string> Answers = new Queue<string>();
        public static readonly List<string> Dialogs = new List<string>();
        public static Action<Form> OnModal;  // run once with the next modal form of the program

        // One UI thread for every test: Mono posts the completions of asynchronous work to the first thread that made controls.
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        /// <summary>
        /// The thread runs queued test bodies forever; being a background thread, it does not keep
        /// the test process alive.
        /// </summary>
        static Ui()
        {
            var thread = new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Queues body onto the UI thread and blocks until it has run and every open form has been
        /// disposed, then rethrows the first error with its original stack trace.
        /// </summary>
        public static void Run(Action body)
        {
            Exception error = null;
            var done = new ManualResetEventSlim();
            work.Add(() =>
            {
                // A WinForms timer also ticks inside a modal message loop, so message boxes are
                // answered even while body is blocked in ShowDialog.
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (s, e) => AnswerDialogs();
                timer.Start();
                // Exceptions from event handlers reach ThreadException rather than body; only the
                // first one is kept.
                ThreadExceptionEventHandler handler = (s, e) => error = error ?? e.Exception;
                Application.ThreadException += handler;
                try { body(); } catch (Exception e) { error = e; }
                timer.Dispose();
                Application.ThreadException -= handler;
                // Disposing every open form, from a copy of the list because disposing changes
                // OpenForms, leaves the next test a clean slate.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
                done.Set();
            });
            done.Wait();
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        static void AnswerDialogs()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                // A form counts as a message box only when it has a private msgbox_text field.
                var text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                // OnModal is cleared before it runs, so it fires only once even if the action
                // opens another modal form.
                if (text == null && f.Modal && f.Visible && OnModal != null)
                {
                    var action = OnModal;
                    OnModal = null;
                    action(f);
                }
                if (text == null || !f.Visible) continue;
                Dialogs.Add(f.Text + ": " + text.GetValue(f));
                string answer = Answers.Count > 0 ? Answers.Dequeue() : "OK";
                // First throws when no button carries the queued text, which fails the test.
                All<Button>(f).First(b => b.Text == answer).PerformClick();
            }
        }

        public static bool Until(Func<bool> done, int milliseconds = 20000)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            // DoEvents lets UI events and async completions run while waiting; done is checked
            // once more at the end, so the result reflects the state at the deadline.
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return done();
        }

        // A new MainForm as the program makes it, shown, with the program's statics set back;
        // settings are read before PackageManager.vwstrings, as optional keys of that file.
        // Packages named in installed are installed first, by the program's installer.
        public static MainForm Start(Dictionary<string, string> settings, string[] args, params string[] installed)
        {
            // Statics and the install folder are set before the form is built, so the constructor
            // never sees the previous test's state.
            Reset(settings, installed);
            var form = new MainForm(args);
            form.Show();
            // Returns once an aggregate button exists, which needs a shown catalog, or the form is
            // gone; otherwise after the default 20 seconds.
            Until(() => All<AggregateButton>(form).Any() || form.IsDisposed);
            return form;
        }

        // Settings whose LoadBalancerURL, served by server, answers with url (else the server's own URL).
        public static Dictionary<string, string> Balanced(Server server, string url = null)
        {
            // The program reads the balancer's response body as the content URL, so this entry
            // redirects it; Balanced(server) points it back at the same server.
            server.Texts["/balancer"] = url ?? server.Url;
            return new Dictionary<string, string> { { "LoadBalancerURL", server.Url + "/balancer" } };
        }

        public static void Reset(Dictionary<string, string> settings, params string[] installed)
        {
            MainForm.LocStrings.Clear();
            foreach (var kv in settings ?? new Dictionary<string, string>()) MainForm.LocStrings.Add(kv.Key, kv.Value);
            MainForm.queuedInstalls.Clear();
            MainForm.currentInstall = null;
            MainForm.LocalFolder = MainForm.Url = "";
            MainForm.vpkgMode = MainForm.shuttingDown = false;
            MainForm.mainProxy = null;
            MainForm.proxyAddress = MainForm.proxyPort = "";
            ((System.Collections.IList)typeof(MainForm).GetField("aggregateButtons", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            MainForm.InstallDirectory = NewFolder() + Path.DirectorySeparatorChar;
            // Preinstalls use the real installer, with a callback that returns zero so it never
            // stops.
            foreach (string name in installed) MainForm.InstallPackage(Path.Combine(Catalog, name + ".vpkg"), MainForm.InstallDirectory, p => IntPtr.Zero);
            // Cleared last, so dialogs raised while resetting are not counted.
            Dialogs.Clear();
        }

        public static string NewFolder()
        {
            // A fresh GUID folder under the temp path for each call, so tests never share install
            // folders.
            string dir = Path.Combine(Path.GetTempPath(), "cybetia-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Depth-first: each control is returned before its own children, which keeps the order
        /// that Packages and Titles rely on.
        /// </summary>
        public static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T t) yield return t;
                foreach (var inner in All<T>(c)) yield return inner;
            }
        }

        public static void Click(Control root, string button) => ((Button)root.Controls.Find(button, true)[0]).PerformClick();

        public static string Text(Control root, string name) => root.Controls.Find(name, true)[0].Text;

        public static List<ContentControl> Packages(MainForm form) => All<ContentControl>(form).ToList();

        public static List<string> Titles(MainForm form) => Packages(form).Select(c => c.Title).ToList();

        /// <summary>
        /// Lower-case hex, the form the catalog's md5 values are compared in.
        /// </summary>
        public static string Md5(byte[] bytes) => string.Concat(System.Security.Cryptography.MD5.Create().ComputeHash(bytes).Select(b => b.ToString("x2")));

        public static void AssertInstalled(ContentControl cc)
        {
            Xunit.Assert.Equal(ContentControl.ContentStatus.Available, cc.Status);
            Xunit.Assert.Equal("Status: Installed", Text(cc, "StatusLabel"));
            foreach (var file in cc.FileInfo)
            {
                byte[] bytes = File.ReadAllBytes(MainForm.InstallDirectory + file.FileName);
                Xunit.Assert.Equal(file.Size, bytes.Length);
                Xunit.Assert.Equal(file.Md5, Md5(bytes));
            }
        }

        public static string Xdotool(string args)
        {
            // timeout caps each xdotool call at two seconds, so a search that finds nothing cannot
            // hang the test.
            var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("timeout", "2 xdotool " + args) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output.Trim();
        }

        public static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        public static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(target, args);
    }

    // A small HTTP server on 127.0.0.1 that serves a folder; requests in proxy form
    // (GET http://host/path) are answered from the same folder; the path in Slow is answered
    // three seconds late. Every request line is kept.
    sealed class Server : IDisposable
    {
        /// <summary>
        /// Port 0 makes the system pick a free port, which Url reads back.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly string root;
        public readonly List<string> Requests = new List<string>();
        public readonly Dictionary<string, string> Texts = new Dictionary<string, string>();
        public string Slow = "";

        public Server(string root)
        {
            this.root = root;
            listener.Start();
            // Listening starts before the thread, so Url is valid as soon as the constructor
            // returns.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url => "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;

        void Serve()
        {
            // Connections are handled one after another on a single thread, so a slow response
            // also delays every later request.
            while (true)
            {
                TcpClient client;
                // Stop makes AcceptTcpClient throw, which ends the loop.
                try { client = listener.AcceptTcpClient(); } catch (Exception) { return; }
                try
                {
                    using (client)
                    using (var stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        string request = reader.ReadLine() ?? "";
                        // Header lines are read and discarded up to the blank line that ends them.
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        lock (Requests) Requests.Add(request);
                        // "GET /doors.vpkg HTTP/1.0" gives "/doors.vpkg"; a request line with no
                        // second token throws, and the connection is dropped.
                        string path = Uri.UnescapeDataString(request.Split(' ')[1]);
                        if (path.StartsWith("http://")) path = path.Substring(path.IndexOf('/', 7));
                        if (path == Slow) Thread.Sleep(3000);
                        // The leading slash is trimmed so Path.Combine does not treat the path as
                        // rooted and drop root.
                        string file = Path.Combine(root, path.TrimStart('/'));
                        // A Texts entry wins over a file of the same path; with neither, body is
                        // null and the reply is a 404.
                        byte[] body = Texts.ContainsKey(path) ? Encoding.UTF8.GetBytes(Texts[path]) : File.Exists(file) ? File.ReadAllBytes(file) : null;
                        string head = body == null ? "HTTP/1.0 404 Not Found\r\nContent-Length: 0\r\n\r\n"
                            : "HTTP/1.0 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
                        // The header is ASCII, so its byte count equals head.Length.
                        stream.Write(Encoding.ASCII.GetBytes(head), 0, head.Length);
                        if (body != null) stream.Write(body, 0, body.Length);
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Stopping the listener ends the Serve loop.
        /// </summary>
        public void Dispose() => listener.Stop();
    }
}
