/*
 * Drives the real main window and dialogs on the UI thread. It covers the Enter logging flow,
 * retuning from the call box and sent numbers. It also covers edit and delete, the recap window,
 * the new-log and station dialogs, CAT following with CW over the CAT port, callsign lookup, and
 * rescoring after a contest change. LogWith saves a log and points AppSettings.LastLog at it so
 * the window opens that log. H.OnDialog handles modal dialogs raised by the action it wraps, and
 * H.Pump spins messages until a condition holds.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SelbeNix.Tests
{
    /// <summary>The main window with its keyboard handling reachable, as the operator's keys are.</summary>
    class TestMain : MainForm
    {
        /// <summary>
        /// Makes focus the active control and sends the key through ProcessCmdKey, the path
        /// shortcut keys take. It then pumps messages so handlers queued by the key run before the
        /// asserts.
        /// </summary>
        public void Key(Keys k, Control focus)
        {
            ActiveControl = focus;
            var m = new Message();
            ProcessCmdKey(ref m, k);
            Application.DoEvents();
        }
    }

    public class FormTests : IDisposable
    {
        /// <summary>
        /// A fresh directory per test instance holds that test's log files.
        /// </summary>
        readonly string dir = H.Tmp();
        public FormTests() { H.ResetSettings(); }
        /// <summary>
        /// Resets again after each test, because tests change the global settings and the ini.
        /// </summary>
        public void Dispose() { H.ResetSettings(); }

        /// <summary>
        /// Saves a log with the given sent exchange, UDC path and QSOs under a unique name, and
        /// records it as the last log so Open loads it.
        /// </summary>
        string LogWith(string sent, string udcFile = "", params Qso[] qsos)
        {
            var log = new LogFile();
            log.Header.SentExchange = sent;
            log.Header.UdcFile = udcFile;
            log.Qsos.AddRange(qsos);
            string p = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".syrenix");
            log.Save(p);
            AppSettings.LastLog = p;
            return p;
        }

        /// <summary>
        /// Shows the window and pumps messages for up to 3 s until the Call box is visible.
        /// </summary>
        static TestMain Open()
        {
            var f = new TestMain();
            f.Show();
            H.Pump(() => H.Box(f, "Call").Visible, 3000);
            return f;
        }

        /// <summary>
        /// Matches the top menu by exact text but the item by prefix, so items with extra text
        /// after the given start still match.
        /// </summary>
        static ToolStripItem Menu(Form f, string menu, string item)
        {
            return f.MainMenuStrip.Items.Cast<ToolStripMenuItem>().First(m => m.Text == menu).DropDownItems.Cast<ToolStripItem>().First(m => m.Text.StartsWith(item));
        }

        static void Type(TestMain f, string label, string text)
        {
            var t = H.Box(f, label);
            t.Text = text;
            Application.DoEvents();
        }

        [Fact]
        public void StartShowsTheMainWindowAndThenTheNewLogDialog()
        {
            Form seen = null;
            TestMain f = null;
            // The new-log dialog appears only after Open returns, so the wait for it runs inside
            // the action that OnDialog watches.
            H.OnDialog(d => { seen = d; d.Close(); }, () => { f = Open(); H.Pump(() => seen != null, 5000); });
            Assert.IsType<NewLogForm>(seen);
            Assert.StartsWith("SYRENIX Contest Logger", f.Text);
            f.Close();
        }

        [Fact]
        public void LogsAQsoWithTheEnterFlowAndShowsDupes()
        {
            string path = LogWith("001");
            var f = Open();
            var call = H.Box(f, "Call");
            Type(f, "Call", "yc2aa");
            f.Key(Keys.Return, call);
            Assert.Equal(0, LogFile.Load(path).Qsos.Count);       // Enter in Call goes to the exchange first
            Type(f, "EXCH", "12");
            f.Key(Keys.Return, H.Box(f, "EXCH"));
            var q = LogFile.Load(path).Qsos.Single();
            // 40M and SSB are the entry defaults, the sent exchange is the header's 001, and the
            // country is looked up from the call.
            Assert.Equal(new[] { "YC2AA", "40M", "SSB", "001", "12", "Indonesia" }, new[] { q.Call, q.Band, q.Mode, q.ExchSent, q.ExchRcvd, q.Country });
            Assert.Equal("", call.Text);
            // The serial advances after logging: 001 becomes 002 and keeps its width.
            Assert.Contains(H.All(f).OfType<Label>(), l => l.Text == "Sent: 002");
            // The QSO list is the list view with 16 columns, and subitem 2 holds the call.
            var list = H.All(f).OfType<ListView>().First(l => l.Columns.Count == 16);
            Assert.Equal("YC2AA", list.Items[0].SubItems[2].Text);

            Type(f, "Call", "YC2AA");
            // Typing alone, without Enter, updates the dupe status.
            Assert.Contains(H.All(f).OfType<Label>(), l => l.Text == "DUPE");
            Type(f, "Call", "YD3AA");
            // A new call shows either a new multiplier or its points.
            Assert.Contains(H.All(f).OfType<Label>(), l => l.Text == "NEW MULT" || l.Text == "1 pts");
            f.Key(Keys.Escape, call);
            Assert.Equal("", call.Text);
            f.Close();
        }

        [Fact]
        public void FrequencyAndModeTypedInCallRetuneTheEntry()
        {
            LogWith("001");
            var f = Open();
            // A number in the call box is taken as kHz: 14025 selects 20M and fills the frequency
            // box.
            Type(f, "Call", "14025");
            f.Key(Keys.Return, H.Box(f, "Call"));
            var combos = H.All(f).OfType<ComboBox>().ToList();
            Assert.Equal("20M", combos[0].Text);
            Assert.Equal("14025", H.All(f).OfType<TextBox>().First(t => t.Text == "14025").Text);
            // A mode name switches the mode, sets CW's 599 report and clears the call box.
            Type(f, "Call", "CW");
            f.Key(Keys.Return, H.Box(f, "Call"));
            Assert.Equal("CW", combos[1].Text);
            Assert.Equal("599", H.Box(f, "Snt").Text);
            Assert.Equal("", H.Box(f, "Call").Text);
            f.Close();
        }

        [Fact]
        public void SentNumbersFollowTheLogAndTheContest()
        {
            // The imported QSO's sent 0007 wins over the header's 0001, so the next number
            // continues from the log as 0008 and keeps four digits.
            var imported = new Qso { Call = "YC2AA", Band = "40M", Mode = "SSB", ExchSent = "0007", TimeUtc = DateTime.UtcNow };
            LogWith("0001", "", imported);
            var f = Open();
            Assert.Contains(H.All(f).OfType<Label>(), l => l.Text == "Sent: 0008");
            f.Close();

            // A non-numeric sent exchange is repeated unchanged.
            LogWith("JB");
            f = Open();
            Assert.Contains(H.All(f).OfType<Label>(), l => l.Text == "Sent: JB");
            f.Close();

            string cqww = Path.Combine(dir, "cqww.udc");
            // This UDC's entry window has its own sent-number box.
            File.WriteAllText(cqww, "Name=CQWW\nExchange1=RST CQZONE\nEntryWindowInfo=SntText,SntNrText,RcvText,ExchText\n");
            string path = LogWith("05", cqww);
            f = Open();
            // In that box, the header's 05 shows as 5, without the leading zero.
            Assert.Equal("5", H.Box(f, "SntNr").Text);
            // The edited 028 is stored as 28 in the QSO and the header, and the box keeps 28
            // rather than advancing.
            H.Box(f, "SntNr").Text = "028";
            Type(f, "Call", "JA1AA");
            Type(f, "EXCH", "25");
            f.Key(Keys.Return, H.Box(f, "EXCH"));
            var log = LogFile.Load(path);
            Assert.Equal("28", log.Qsos.Single().ExchSent);
            Assert.Equal("28", log.Header.SentExchange);
            Assert.Equal("28", H.Box(f, "SntNr").Text);
            f.Close();
        }

        [Fact]
        public void EditAndDeleteTheSelectedQso()
        {
            string path = LogWith("001", "", H.Q("YC2AA"), H.Q("YD3AA", min: 1));
            var f = Open();
            var list = H.All(f).OfType<ListView>().First(l => l.Columns.Count == 16);
            list.Items[0].Selected = true;
            Form seen = null;
            // The property grid edits the Qso object directly. On Simpan, the call yc2ab with its
            // trailing space is saved trimmed and upper-cased.
            H.OnDialog(d => { seen = d; ((Qso)H.All(d).OfType<PropertyGrid>().Single().SelectedObject).Call = "yc2ab "; H.Find<Button>(d, "Simpan").PerformClick(); },
                       () => Menu(f, "&Edit", "&Edit QSO").PerformClick());
            Assert.NotNull(seen);
            Assert.Equal("YC2AB", LogFile.Load(path).Qsos[0].Call);

            list.Items[1].Selected = true;
            seen = null;
            // Answering Yes to the confirmation deletes the selected QSO and saves the log.
            H.OnDialog(d => { seen = d; d.DialogResult = DialogResult.Yes; }, () => Menu(f, "&Edit", "&Delete").PerformClick());
            Assert.NotNull(seen);
            Assert.Equal("YC2AB", LogFile.Load(path).Qsos.Single().Call);
            f.Close();
        }

        [Fact]
        public void RekapCountsDupesLocalsPrefixesAndCallAreas()
        {
            var log = new LogFile();
            // Five QSOs: YB1ABC twice, two other Indonesian calls including the portable YD3AA/4,
            // and JA1AA on 20M.
            log.Qsos.AddRange(new[] { H.Q("YB1ABC"), H.Q("YB1ABC", min: 1), H.Q("YC2AA", min: 2), H.Q("YD3AA/4", min: 3), H.Q("JA1AA", "20M", min: 4) });
            log.Qsos[0].Qth = "Kota Bandung"; log.Qsos[2].Qth = "Semarang"; log.Qsos[3].Qth = "Solo";
            using (var r = new RekapForm(log, UdcContest.General()))
            {
                r.Show();
                // Sets the local QTH filter to bandung, then Muat rebuilds the counts with it.
                H.All(r).OfType<TextBox>().Single().Text = "bandung";
                r.Muat(log, UdcContest.General());
                // Returns the value label, which is the last label in the same parent as the title
                // label.
                Func<string, string> n = title => H.All(r).OfType<Label>().First(l => l.Text == title).Parent.Controls.OfType<Label>().Last().Text;
                // Trace: 5 QSOs in total, and YB1ABC repeated is 1 dupe. Only Kota Bandung
                // matches, so there is 1 local, while Semarang and Solo are 2 other locals. JA1AA
                // is the one DX, and there are four unique calls.
                Assert.Equal(new[] { "5", "1", "1", "2", "1", "4" }, new[] { "Jumlah QSO (Total)", "Jumlah QSO (DUPE)", "Jumlah QSO (Lokal sama)", "Jumlah QSO (Lokal lain)", "DX / luar negeri", "Callsign unik" }.Select(n));
                // Prefix groups: one each for YB1ABC, YC2AA and YD3AA/4, and none in YH.
                Assert.Equal(new[] { "1", "1", "1", "0" }, new[] { "Jumlah PFX (YB/YE)", "(YC/YF)", "(YD/YG)", "(YH)" }.Select(n));
                // The /4 suffix sets the call area, so YD3AA/4 counts in CA 4 and not CA 3.
                Assert.Equal("1", n("CA 4"));
                Assert.Equal("0", n("CA 3"));
                var grid = H.All(r).OfType<DataGridView>().Single();
                Assert.Equal(5, grid.Rows.Count);
                H.All(r).OfType<Label>().First(l => l.Text == "Jumlah QSO (DUPE)").Parent.Controls.OfType<Label>().Last().Text = "x";   // proves the recount
                var combo = H.All(r).OfType<ComboBox>().First(c => c.Items.Contains("Callsign saja"));
                // Changing the dupe rule recounts and overwrites the x. YB1ABC on the same band
                // and mode is still one dupe.
                combo.SelectedItem = "Callsign + Band + Mode";
                Assert.Equal("1", n("Jumlah QSO (DUPE)"));
                // Index 0 resets the band filter to all bands.
                H.All(r).OfType<ComboBox>().First(c => c.Items.Contains("Semua band")).SelectedIndex = 0;
                Assert.Equal(5, grid.Rows.Count);
                // A band chip pressed while LOKAL SAYA has the focus: its Leave recounts in the
                // middle of the chip's own click.
                H.All(r).OfType<TextBox>().Single().Focus();
                // The chip's text is the band and its QSO count.
                var chip = H.All(r).OfType<Button>().Single(b => b.Text == "20M  1");
                var wndProc = typeof(Control).GetMethod("WndProc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                foreach (int msg in new[] { 0x201, 0x202 })   // WM_LBUTTONDOWN, WM_LBUTTONUP
                    wndProc.Invoke(chip, new object[] { Message.Create(chip.Handle, msg, (IntPtr)(msg == 0x201 ? 1 : 0), (IntPtr)0x50005) });
                // After the click, only the 20M QSO remains; the recount in Leave must not undo
                // the chip's filter.
                Assert.Equal("JA1AA", grid.Rows.Cast<DataGridViewRow>().Single().Cells[3].Value);
                Assert.StartsWith("DAFTAR QSO  -  Band 20M: 1 QSO", H.All(r).OfType<Label>().Single(l => l.Text.StartsWith("DAFTAR")).Text);
            }
        }

        [Fact]
        public void NewLogDialogBuildsTheHeaderFromTheChosenUdc()
        {
            Directory.CreateDirectory(AppSettings.UdcDir);
            string udc = Path.Combine(AppSettings.UdcDir, "zz_tes.udc");
            File.WriteAllText(udc, "Name=ZZTES\nDisplayName=Tes Contest\nCabrilloName=ZZ-TES\nMode=CW\nExchange1=RST SERIAL\n");
            try
            {
                using (var f = new NewLogForm(null, 0, null))
                {
                    f.Show();
                    var type = H.All(f).OfType<ComboBox>().First(c => c.Items.Contains("GENERAL"));
                    type.SelectedItem = "ZZTES";
                    var sent = H.All(f).OfType<TextBox>().First(t => t.CharacterCasing == CharacterCasing.Upper);
                    // Choosing a UDC whose exchange is RST SERIAL puts 001 in the sent box.
                    Assert.Equal("001", sent.Text);
                    // Padded input is trimmed on OK.
                    sent.Text = " 005 ";
                    H.Find<Button>(f, "OK").PerformClick();
                    Assert.Equal(DialogResult.OK, f.DialogResult);
                    // The header takes its log type from Name and its display and Cabrillo names
                    // from the UDC. It also takes the UDC path, the trimmed exchange, and CatMode
                    // from the UDC's Mode.
                    Assert.Equal(new[] { "ZZTES", "Tes Contest", "ZZ-TES", udc, "005", "CW" },
                                 new[] { f.Header.LogType, f.Header.DisplayName, f.Header.CabrilloName, f.Header.UdcFile, f.Header.SentExchange, f.Header.CatMode });
                    Assert.Equal("ZZTES", f.Contest.Name);
                    // Ganti Contest keeps the saved Category Mode.
                    f.Header.CatMode = "SSB";
                    using (var g = new NewLogForm(f.Header, 1, null))
                    {
                        g.Show();
                        H.Find<Button>(g, "OK").PerformClick();
                        Assert.Equal("SSB", g.Header.CatMode);
                    }
                }
            }
            finally { File.Delete(udc); Directory.Delete(AppSettings.UdcDir); }
        }

        [Fact]
        public void AboutShowsTheLogoAndStationFormSavesSettings()
        {
            using (var a = new AboutForm())
                Assert.Equal(64, H.All(a).OfType<PictureBox>().Single().Image.Width);
            using (var s = new StationForm())
            {
                s.Show();
                var boxes = H.All(s).OfType<TextBox>().ToList();
                // Boxes 0 and 2 are the call and the grid, by their order on the form.
                boxes[0].Text = "YB9TES"; boxes[2].Text = "OI33";
                H.Find<Button>(s, "OK").PerformClick();
                Assert.Equal("YB9TES", AppSettings.MyCall);
                Assert.Equal("OI33", AppSettings.MyGrid);
                // OK also writes the ini.
                Assert.True(File.Exists(Path.Combine(AppSettings.AppDir, "SelbeNix.ini")));
            }
        }
    
        [Fact]
        public void FollowsTheRadioQsysItAndKeysCwThroughTheCatPort()
        {
            // PortFactory returns this radio for every port. It is reset in finally so later tests
            // are unaffected.
            var radio = new FakeRadio("KENWOOD");
            CatRadio.PortFactory = s => radio;
            try
            {
                // Polling every 100 ms lets the waits below see radio changes quickly.
                AppSettings.Cat = new CatSettings { Protocol = CatProtocols.Kenwood, Port = "FAKE", PollMs = 100 };
                // CW on port CAT keys DTR on the radio's own connection, which the radio's
                // DtrChanges counter shows.
                AppSettings.Cw = new CwSettings { Port = "CAT", Dtr = CwLineFunc.Cw, Rts = CwLineFunc.None, Wpm = 40, PttDelayMs = 0 };
                LogWith("001");
                var f = Open();
                var combos = H.All(f).OfType<ComboBox>().ToList();
                Assert.True(H.Pump(() => combos[1].Text == "CW", 3000));      // the radio is in CW
                // The frequency set on the radio moves the entry to 15M and 21025 kHz on the next
                // poll.
                radio.Hz = 21025000;
                Assert.True(H.Pump(() => combos[0].Text == "15M", 3000));
                Assert.Contains(H.All(f).OfType<TextBox>(), t => t.Text == "21025");
                // Typing 7012 and Enter tunes the radio to 7012000 Hz and switches the entry to
                // 40M.
                Type(f, "Call", "7012");
                f.Key(Keys.Return, H.Box(f, "Call"));
                Assert.True(H.Pump(() => radio.Hz == 7012000, 3000));
                Assert.Equal("40M", combos[0].Text);

                Type(f, "Call", "YC2AA");
                int before = radio.DtrChanges;
                f.Key(Keys.F4, H.Box(f, "Call"));                          // F4 = my call
                // More than four DTR changes means keying has started, since each element needs an
                // on and an off.
                Assert.True(H.Pump(() => radio.DtrChanges > before + 4, 3000));
                f.Key(Keys.Escape, H.Box(f, "Call"));
                Assert.Equal("YC2AA", H.Box(f, "Call").Text);              // Esc stopped CW, no wipe
                // PageUp raises the speed by 2, from 40 to 42, and writes it back to
                // AppSettings.Cw.
                f.Key(Keys.PageUp, H.Box(f, "Call"));
                Assert.Equal(42, AppSettings.Cw.Wpm);
                f.Close();
            }
            finally { CatRadio.PortFactory = null; }
        }

        [Fact]
        public void LooksCallsUpFillsNamesAndShowsTheServerOnline()
        {
            using (var server = new Server())
            {
                AppSettings.ServerToken = "";
                // Login and update finish before Open, so the window starts with the callsign data
                // in place.
                CallsignDb.LoginAsync("YB1XYZ", "rahasia").Wait();
                CallsignDb.UpdateAsync(true).Wait();
                string path = LogWith("001", "", H.Q("YC2AA"), H.Q("JA1AA", min: 1));
                var f = Open();
                // The first status item turns to Online once the server is reached; the wait
                // allows up to 8 s.
                Assert.True(H.Pump(() => f.Controls.OfType<StatusStrip>().Single().Items[0].Text == "\u25cf Online", 8000));
                string msg = null;
                // Lengkapi fills the name, QTH and locator of logged QSOs, and the title of its
                // closing dialog is checked.
                H.OnDialog(d => { msg = d.Text; d.Close(); }, () => Menu(f, "&Edit", "Lengkapi").PerformClick());
                Assert.Equal("Lengkapi Nama & Kota", msg);
                var saved = LogFile.Load(path).Qsos;
                // YC2AA is completed, while JA1AA has no record and stays empty.
                Assert.Equal(new[] { "Siti", "Semarang", "OI22", "" }, new[] { saved[0].Name, saved[0].Qth, saved[0].Locator, saved[1].Name });

                // Adds a tab-separated record to the server so the live lookup below finds YD3ZZ.
                server.Records("YD3ZZ\tAgus\tSurabaya\tJawa Timur\tOI52\t1\n");
                Type(f, "Call", "YD3ZZ");
                // F5 looks up the call and fills the Name and Kota/QTH boxes asynchronously, hence
                // the pump.
                f.Key(Keys.F5, H.Box(f, "Call"));
                Assert.True(H.Pump(() => H.Box(f, "Name").Text == "Agus", 5000));
                Assert.Equal("Surabaya", H.Box(f, "Kota/QTH").Text);
                f.Close();
            }
            // Removes the callsign data this test downloaded, so other tests start without it.
            CallsignDb.DeleteLocal();
        }

        [Fact]
        public void ChangingTheContestRescoresTheOpenLog()
        {
            string path = LogWith("001", "", H.Q("YC2AA", exch: "PTK"), H.Q("YC2AB", min: 1, exch: "PTK"));
            Directory.CreateDirectory(AppSettings.UdcDir);
            string udc = Path.Combine(AppSettings.UdcDir, "zz_kab.udc");
            // The new contest scores 3 per QSO and uses KAB as its multiplier type.
            File.WriteAllText(udc, "Name=ZZKAB\nExchange1=RST KAB\nMultiplier1Type=KAB\nPoints=3\nIsMultPer=4\n");
            try
            {
                var f = Open();
                H.OnDialog(d =>
                {
                    H.All(d).OfType<ComboBox>().First(c => c.Items.Contains("GENERAL")).SelectedItem = "ZZKAB";
                    H.Find<Button>(d, "OK").PerformClick();
                }, () => Menu(f, "&File", "&Upload UDC").PerformClick());
                // Two QSOs at 3 points give 6, recomputed for the open log without reopening it.
                Assert.Contains(H.All(f).OfType<Label>(), l => l.Text.StartsWith("Score: 6 "));
                // The new contest is also saved into the log header.
                Assert.Equal("ZZKAB", LogFile.Load(path).Header.LogType);
                f.Close();
            }
            finally { File.Delete(udc); Directory.Delete(AppSettings.UdcDir); }
        }
    }
}
