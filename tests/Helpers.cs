/*
 * Gives the tests shared setup and Windows Forms plumbing. H resets the static AppSettings to
 * fixed defaults and hands out fresh folders under a per-process temporary root, which is deleted
 * when the process exits. It also drives forms by pumping the message loop, searching control
 * trees and answering modal windows from a timer. Server starts a Python script on a free loopback
 * port, seeds its data folder with tab-separated files, waits until the port accepts connections,
 * and then points the server and lookup URLs at it. Parallel runs are turned off because every
 * test shares those static settings and the one UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelbeNix.Tests
{
    /// <summary>Shared helpers: settings reset, temporary folders, form pumping.</summary>
    static class H
    {
        /// <summary>
        /// The process id keeps test processes that run at the same time in separate roots.
        /// </summary>
        static readonly string TmpRoot = Path.Combine(Path.GetTempPath(), "selbenix-tests-" + Process.GetCurrentProcess().Id);

        /// <summary>
        /// Runs once, before H is first used. Errors in the recursive delete at exit are swallowed,
        /// so locked files only leave the folder behind and do not fail the run.
        /// </summary>
        static H()
        {
            // Everything the tests write outside their own program folder goes below TmpRoot.
            AppDomain.CurrentDomain.ProcessExit += delegate { try { Directory.Delete(TmpRoot, true); } catch { } };
        }

        public static string Tmp()
        {
            // A new GUID in N format gives each call its own folder, so tests never see each
            // other's files.
            string d = Path.Combine(TmpRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Puts the static settings back to their defaults, with no ini file.</summary>
        public static void ResetSettings()
        {
            // The ini file sits in the program folder, not under TmpRoot, so it is deleted here to
            // keep earlier tests from leaving saved values behind.
            string ini = Path.Combine(AppSettings.AppDir, "SelbeNix.ini");
            if (File.Exists(ini)) File.Delete(ini);
            AppSettings.MyCall = "YB1XYZ"; AppSettings.MyGrid = ""; AppSettings.MyName = "";
            AppSettings.MyAddress = ""; AppSettings.MyEmail = ""; AppSettings.LastLog = "";
            AppSettings.Cat = new CatSettings(); AppSettings.Cw = new CwSettings();
            // Port 9 on loopback normally has no listener, so any network call that is not set up
            // by Server fails at once.
            AppSettings.ServerUrl = "http://127.0.0.1:9/"; AppSettings.ServerToken = ""; AppSettings.ServerUser = "";
            AppSettings.LookupUrl = "http://127.0.0.1:9/lookup.php?callsign={CALL}"; AppSettings.LookupToken = "";
            AppSettings.AutoLookup = false;
        }

        /// <summary>Runs the message loop until cond holds or the time is up.</summary>
        public static bool Pump(Func<bool> cond, int ms = 5000)
        {
            // The condition is checked after each DoEvents, so handlers queued by the test run
            // first. The last check after the deadline still counts a condition that became true
            // during the final sleep.
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < end)
            {
                Application.DoEvents();
                if (cond()) return true;
                Thread.Sleep(10);
            }
            return cond();
        }

        /// <summary>
        /// Walks depth-first, yielding each parent before its children. The root itself is never
        /// yielded.
        /// </summary>
        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (var d in All(c)) yield return d;
            }
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            return All(root).OfType<T>().First(c => c.Text == text);
        }

        /// <summary>The text box placed right under the label with this text.</summary>
        public static TextBox Box(Control root, string label)
        {
            // Only a visible label counts, so hidden labels with the same text are skipped.
            var l = All(root).OfType<Label>().First(x => x.Text == label && x.Visible);
            // The box must share the label's parent and left edge and start less than 40 pixels
            // below it. For example, a label at Top 10 matches a box at Top 30 but not one at Top
            // 50.
            return l.Parent.Controls.OfType<TextBox>().First(t => t.Left == l.Left && t.Top > l.Top && t.Top - l.Top < 40);
        }

        /// <summary>Answers the next modal window (dialog or message box) with handle, while action runs.</summary>
        public static void OnDialog(Action<Form> handle, Action action)
        {
            // Taking a snapshot first means only a visible, modal form that appears while action
            // runs is handed to handle.
            var before = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            // A Forms timer ticks on the UI thread inside the modal loop that action enters, so
            // the window is answered while action is still blocked.
            var t = new System.Windows.Forms.Timer { Interval = 50 };
            t.Tick += delegate
            {
                var f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => !before.Contains(x) && x.Visible && x.Modal);
                if (f == null) return;
                // Stopping before handle runs means one call answers at most one window.
                t.Stop();
                handle(f);
            };
            t.Start();
            // The timer is stopped and disposed even when action throws or no window ever appears.
            try { action(); } finally { t.Stop(); t.Dispose(); }
        }

        public static Qso Q(string call, string band = "40M", string mode = "SSB", string exch = "", int min = 0)
        {
            // Both Nr and the time follow min. For example, min 3 gives Nr 4 and a time three
            // minutes after the fixed UTC start.
            return new Qso { Call = call, Band = band, Mode = mode, ExchRcvd = exch, Nr = min + 1,
                             TimeUtc = new DateTime(2026, 8, 1, 10, 0, 0, DateTimeKind.Utc).AddMinutes(min) };
        }

        public static UdcContest Udc(string text)
        {
            // Each call writes into its own fresh folder, so the fixed file name never clashes.
            string p = Path.Combine(Tmp(), "t.udc");
            File.WriteAllText(p, text);
            return UdcContest.Load(p);
        }
    }
    /// <summary>stubs/server.py on a free loopback port, with data of the test's own; settings point at it.</summary>
    sealed class Server : IDisposable
    {
        public readonly string Data = H.Tmp();
        readonly Process p;
        public readonly int Port;
        public Server()
        {
            // Binding to port 0 lets the OS pick a free port, which is read and then released for
            // the script to bind.
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start(); Port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            File.WriteAllText(Path.Combine(Data, "accounts.tsv"), "YB1XYZ\trahasia\n");
            Records("YB1ABC\tBudi\tBandung\tJawa Barat\tOI33JD\t100\nYC2AA\tSiti\tSemarang\tJawa Tengah\tOI22\t200\n");
            string stub = Path.GetFullPath(Path.Combine(AppSettings.AppDir, "../../../../stubs/server.py"));
            // The port and the data folder go to the script as arguments, and python3 must be
            // found on PATH.
            p = Process.Start(new ProcessStartInfo("python3", "\"" + stub + "\" " + Port + " --data \"" + Data + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Waits up to 10 seconds for a TCP connect to succeed before the URLs are pointed at
            // the port.
            H.Pump(() => { try { using (new TcpClient("127.0.0.1", Port)) return true; } catch { return false; } }, 10000);
            AppSettings.ServerUrl = "http://127.0.0.1:" + Port;
            AppSettings.LookupUrl = "http://127.0.0.1:" + Port + "/lookup.php?callsign={CALL}";
        }
        /// <summary>
        /// Overwrites the record file, so a test can change the records that the running script
        /// reads.
        /// </summary>
        public void Records(string tsv) { File.WriteAllText(Path.Combine(Data, "callsigns.tsv"), tsv); }
        /// <summary>
        /// Errors from Kill, such as a process that has already exited, are ignored.
        /// </summary>
        public void Dispose() { try { p.Kill(); } catch { } }
    }
}
