/*
 * Modal "New Log" dialog that builds a LogHeader for a new log from a chosen contest definition
 * and the Cabrillo category combos. The constructor builds the controls, fills contests and
 * cboLogType in the same order through LoadContestList, and copies the current header into the
 * controls. It then selects a log type, which runs OnLogTypeChanged to apply that contest's mode
 * and exchange defaults, and afterwards restores saved values that must win. contests and
 * cboLogType.Items stay index-aligned, which CurrentContest and AddUdc rely on. Accept packs the
 * control values into a new header, exposes it with the chosen contest and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SelbeNix
{
    /// <summary>
    /// Dialog "New Log": gaya N1MM - top group (Log Type, Upload UDC, Folder UDC,
    /// Start Date), display tengah, lalu tab "Contest" dan "Associated Files".
    /// </summary>
    public class NewLogForm : Form
    {
        /// <summary>
        /// Header and Contest stay null unless Accept runs, so callers should read them only after
        /// ShowDialog returns OK.
        /// </summary>
        public LogHeader Header { get; private set; }
        public UdcContest Contest { get; private set; }

        // Kontrol bagian atas
        private Label lblTitle;
        private Label lblUdcInfo;
        private ComboBox cboLogType;
        private TextBox txtUdcPath;

        // Bidang "Contest"
        private ComboBox cboOperator, cboBand, cboPower, cboMode, cboOverlay, cboStation;
        private ComboBox cboAssisted, cboTransmitter, cboTime;
        private DateTimePicker dtStart;
        private TextBox txtSent, txtOps, txtSoap;

        /// <summary>
        /// Entry i matches item i of cboLogType. Entry 0 comes from UdcContest.General() unless a
        /// loaded UDC with the same name takes its place.
        /// </summary>
        private readonly List<UdcContest> contests = new List<UdcContest>();
        private readonly List<string> logCalls;

        public NewLogForm(LogHeader current, int totalContacts, List<string> callsInLog)
        {
            logCalls = callsInLog ?? new List<string>();
            Text = "SYRENIX Contest Logger - New Log";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(585, 545);
            Font = new Font("Tahoma", 8.25F);
            KeyPreview = true;

            // ------------------------------------------------------------------
            // Group atas: Log Type + tombol UDC
            // ------------------------------------------------------------------
            GroupBox grpTop = new GroupBox();
            grpTop.SetBounds(10, 4, 565, 128);
            Controls.Add(grpTop);

            lblTitle = new Label();
            lblTitle.Font = new Font("Tahoma", 10F, FontStyle.Bold);
            lblTitle.SetBounds(12, 14, 540, 20);
            grpTop.Controls.Add(lblTitle);

            grpTop.Controls.Add(MkLabel("Log Type", 12, 44, 60));
            cboLogType = new ComboBox();
            cboLogType.DropDownStyle = ComboBoxStyle.DropDownList;
            cboLogType.SetBounds(75, 40, 210, 21);
            // Selection from code also raises this event, so any change of index runs
            // OnLogTypeChanged, which overwrites the mode combo and may overwrite the sent
            // exchange.
            cboLogType.SelectedIndexChanged += delegate { OnLogTypeChanged(); };
            grpTop.Controls.Add(cboLogType);

            Button btnUpload = new Button();
            btnUpload.Text = "Upload UDC...";
            btnUpload.SetBounds(292, 39, 100, 23);
            btnUpload.Click += delegate { BrowseUdc(); };
            grpTop.Controls.Add(btnUpload);

            Button btnUdcDir = new Button();
            btnUdcDir.Text = "Folder UDC";
            btnUdcDir.SetBounds(398, 39, 80, 23);
            btnUdcDir.Click += delegate
            {
                // Creates the folder on demand so Explorer opens an existing directory.
                if (!Directory.Exists(AppSettings.UdcDir)) Directory.CreateDirectory(AppSettings.UdcDir);
                System.Diagnostics.Process.Start("explorer.exe", AppSettings.UdcDir);
            };
            grpTop.Controls.Add(btnUdcDir);

            grpTop.Controls.Add(MkLabel("Start Date", 12, 72, 60));
            dtStart = new DateTimePicker();
            dtStart.Format = DateTimePickerFormat.Custom;
            dtStart.CustomFormat = "yyyy-MM-dd HH:mm:ss";
            dtStart.SetBounds(75, 68, 210, 21);
            grpTop.Controls.Add(dtStart);

            grpTop.Controls.Add(MkLabel("Use Up/Down cursor keys to see long description above.", 75, 98, 400));

            // ------------------------------------------------------------------
            // Display tengah + baris total QSO
            // ------------------------------------------------------------------
            Label lblTotal = MkLabel("Total number of contacts in database          " + totalContacts, 22, 142, 400);
            lblTotal.Font = new Font("Tahoma", 9F);
            Controls.Add(lblTotal);

            // ------------------------------------------------------------------
            // Tab control
            // ------------------------------------------------------------------
            TabControl tabs = new TabControl();
            tabs.SetBounds(10, 165, 565, 340);
            Controls.Add(tabs);

            TabPage tabContest = new TabPage("Contest");
            TabPage tabFiles = new TabPage("Associated Files");
            tabs.TabPages.Add(tabContest);
            tabs.TabPages.Add(tabFiles);

            // --- Tab Contest -------------------------------------------------
            Label lblCat = MkLabel("Category", 35, 12, 80);
            lblCat.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
            tabContest.Controls.Add(lblCat);

            Button btnSetup = new Button();
            btnSetup.Text = "Show Setup";
            btnSetup.SetBounds(135, 6, 80, 23);
            btnSetup.Click += delegate { ShowText("Setup " + CurrentContest().Name, CurrentContest().SetupText()); };
            tabContest.Controls.Add(btnSetup);

            Button btnRules = new Button();
            btnRules.Text = "Show Rules";
            btnRules.SetBounds(235, 6, 80, 23);
            // Rules text that starts with "http" is handed to the shell to open. If that throws,
            // the URL is shown as text instead. Empty rules show a notice followed by the raw UDC
            // text.
            btnRules.Click += delegate
            {
                UdcContest c = CurrentContest();
                string body = c.RulesText;
                if (body.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    try { System.Diagnostics.Process.Start(body); }
                    catch { ShowText("Rules " + c.DisplayName, body); }
                }
                else
                    ShowText("Rules " + c.DisplayName, body.Length > 0 ? body : "(UDC ini tidak punya section [Rules])\r\n\r\n" + c.RawText);
            };
            tabContest.Controls.Add(btnRules);

            // y is the running top of the next row. AddCombo puts a row at y and adds 23 to it. lx
            // is the label column and cx the combo column.
            int y = 36;
            int lx = 5, cx = 90;
            cboOperator = AddCombo(tabContest, "Operator", lx, cx, ref y, 150, "SINGLE-OP", "MULTI-OP", "CHECKLOG");
            cboBand = AddCombo(tabContest, "Band", lx, cx, ref y, 80,
                "ALL", "160M", "80M", "40M", "20M", "15M", "10M", "6M", "2M", "222", "432", "VHF-3-BAND", "VHF-FM-ONLY");
            cboPower = AddCombo(tabContest, "Power", lx, cx, ref y, 80, "HIGH", "LOW", "QRP");
            cboMode = AddCombo(tabContest, "Mode", lx, cx, ref y, 100, "SSB", "CW", "DIGI", "FM", "RTTY", "MIXED");
            cboOverlay = AddCombo(tabContest, "Overlay", lx, cx, ref y, 150, "N/A", "CLASSIC", "ROOKIE", "TB-WIRES", "YOUTH", "NOVICE-TECH", "OVER-50");
            cboStation = AddCombo(tabContest, "Station", lx, cx, ref y, 100,
                "FIXED", "MOBILE", "PORTABLE", "ROVER", "ROVER-LIMITED", "ROVER-UNLIMITED", "EXPEDITION", "HQ", "SCHOOL", "DISTRIBUTED");

            // Time Category di kolom kanan, sejajar baris Assisted
            int y2 = y;
            // Six rows from 36 leave y at 174, so Assisted sits at 174 and Transmitter at 197. The
            // Time Category combo below reuses y2 = 174.
            cboAssisted = AddCombo(tabContest, "Assisted", lx, cx, ref y, 108, "NON-ASSISTED", "ASSISTED");
            cboTransmitter = AddCombo(tabContest, "Transmitter", lx, cx, ref y, 100, "ONE", "TWO", "LIMITED", "UNLIMITED", "SWL");

            tabContest.Controls.Add(MkLabel("Time Category", 205, y2 + 3, 80));
            cboTime = MkCombo(287, y2, 80, "N/A", "6-HOURS", "8-HOURS", "12-HOURS", "24-HOURS");
            tabContest.Controls.Add(cboTime);

            tabContest.Controls.Add(MkLabel(
                "Note -  the program does not validate categories. Check the contest rules for valid categories.",
                200, 60, 145, 62));

            GroupBox grpUdcInfo = new GroupBox();
            grpUdcInfo.Text = "Info UDC";
            grpUdcInfo.SetBounds(350, 36, 200, 110);
            // Filled by OnLogTypeChanged each time the log type changes.
            lblUdcInfo = MkLabel("", 6, 16, 188, 88);
            grpUdcInfo.Controls.Add(lblUdcInfo);
            tabContest.Controls.Add(grpUdcInfo);

            // After Transmitter y is 220, so the four-pixel gap starts Sent Exchange at 224.
            y += 4;
            tabContest.Controls.Add(MkLabel("Sent Exchange", lx, y + 3, 80));
            txtSent = new TextBox();
            txtSent.SetBounds(cx, y, 110, 20);
            txtSent.CharacterCasing = CharacterCasing.Upper;
            tabContest.Controls.Add(txtSent);
            tabContest.Controls.Add(MkLabel("Omit RST. E.g. CQWW: 05   Serial: 001   KALBAR: 001", 205, y + 3, 340));

            y += 24;
            tabContest.Controls.Add(MkLabel("Operators", lx + 20, y + 3, 60));
            txtOps = new TextBox();
            txtOps.SetBounds(cx, y, 265, 20);
            txtOps.CharacterCasing = CharacterCasing.Upper;
            tabContest.Controls.Add(txtOps);

            Button btnOps = new Button();
            btnOps.Text = "Update Ops from Log";
            btnOps.SetBounds(365, y - 2, 120, 23);
            btnOps.Click += delegate
            {
                // Only an empty box is filled with AppSettings.MyCall. Existing text is left
                // unchanged.
                if (txtOps.Text.Trim().Length == 0) txtOps.Text = AppSettings.MyCall;
            };
            tabContest.Controls.Add(btnOps);

            y += 26;
            tabContest.Controls.Add(MkLabel("Soapbox", lx + 20, y + 3, 60));
            txtSoap = new TextBox();
            txtSoap.Multiline = true;
            txtSoap.ScrollBars = ScrollBars.Vertical;
            txtSoap.SetBounds(cx, y, 455, 45);
            tabContest.Controls.Add(txtSoap);

            // --- Tab Associated Files ----------------------------------------
            tabFiles.Controls.Add(MkLabel("File UDC", 10, 18, 60));
            txtUdcPath = new TextBox();
            // Changed only through OnLogTypeChanged, which shows the selected contest's file path.
            txtUdcPath.ReadOnly = true;
            txtUdcPath.SetBounds(75, 15, 370, 20);
            tabFiles.Controls.Add(txtUdcPath);

            Button btnBrowse = new Button();
            btnBrowse.Text = "Browse...";
            btnBrowse.SetBounds(452, 13, 90, 23);
            btnBrowse.Click += delegate { BrowseUdc(); };
            tabFiles.Controls.Add(btnBrowse);

            // PrefixTable.Source and AppSettings.LookupUrl are read once while the dialog is
            // built, so this text does not update while it is open.
            tabFiles.Controls.Add(MkLabel(
                "Taruh file *.udc (dan file section/multiplier-nya) di folder UDC sebelah program\r\n" +
                "supaya otomatis muncul di Log Type. Lookup negara pakai cty.dat / wl_cty.dat kalau ada\r\n" +
                "di folder program (sumber sekarang: " + PrefixTable.Source + ").\r\n" +
                "Lookup callsign online: " + AppSettings.LookupUrl,
                10, 50, 530, 80));

            // ------------------------------------------------------------------
            Button btnOk = new Button();
            btnOk.Text = "OK";
            btnOk.SetBounds(380, 512, 60, 25);
            // OK goes through Accept, which sets DialogResult itself. Cancel closes through its
            // DialogResult property and leaves Header and Contest null. AcceptButton and
            // CancelButton bind Enter and Esc to these two buttons.
            btnOk.Click += delegate { Accept(); };
            Button btnHelp = new Button();
            btnHelp.Text = "Help";
            btnHelp.SetBounds(445, 512, 60, 25);
            btnHelp.Click += delegate
            {
                MessageBox.Show(this,
                    "1. Pilih Log Type (dari file UDC) atau klik 'Upload UDC...'\r\n" +
                    "2. Isi kategori sesuai rules contest (dipakai di header Cabrillo)\r\n" +
                    "3. Sent Exchange: tanpa RST. Isi angka (mis. 001) = nomor serial otomatis naik\r\n" +
                    "4. OK = mulai log baru",
                    "Help", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            Button btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.SetBounds(510, 512, 65, 25);
            btnCancel.DialogResult = DialogResult.Cancel;
            Controls.Add(btnOk);
            Controls.Add(btnHelp);
            Controls.Add(btnCancel);
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            // The list must exist before a log type can be selected. The category combos are set
            // from the header before that selection, so OnLogTypeChanged may still replace the
            // mode.
            LoadContestList();
            // A null current header uses the defaults, whose strings are non-empty or "", so the
            // .Length checks below do not hit null.
            LogHeader h = current ?? new LogHeader();
            SelectCombo(cboOperator, h.CatOperator);
            SelectCombo(cboBand, h.CatBand);
            SelectCombo(cboPower, h.CatPower);
            SelectCombo(cboMode, h.CatMode);
            SelectCombo(cboOverlay, h.CatOverlay);
            SelectCombo(cboStation, h.CatStation);
            SelectCombo(cboAssisted, h.CatAssisted);
            SelectCombo(cboTransmitter, h.CatTransmitter);
            SelectCombo(cboTime, h.CatTime);
            // A header with no operators falls back to the station's own call.
            txtOps.Text = h.Operators.Length > 0 ? h.Operators : AppSettings.MyCall;
            txtSoap.Text = h.Soapbox;
            // Dates on or before 2000-01-01, such as DateTime.MinValue, count as unset and become
            // the current UTC time. A default header's StartDate is today, so it is kept.
            dtStart.Value = h.StartDate > new DateTime(2000, 1, 1) ? h.StartDate : DateTime.UtcNow;

            // Pilih log type yang sedang dipakai (atau GENERAL).
            int sel = contests.FindIndex(c => string.Equals(c.Name, h.LogType, StringComparison.OrdinalIgnoreCase));
            // The log type is matched by name without case. If no loaded UDC has that name but the
            // header's recorded UDC file still exists, that file is loaded and appended.
            if (sel < 0 && h.UdcFile.Length > 0 && File.Exists(h.UdcFile))
                sel = AddUdc(h.UdcFile);
            // The combo starts with no selection (-1), so this first assignment always changes the
            // index and runs OnLogTypeChanged. Index 0 is used when nothing matched.
            cboLogType.SelectedIndex = sel >= 0 ? sel : 0;
            // Assigned after the selection so a saved exchange, and the saved mode of an existing
            // log, win over the UDC defaults. An empty one keeps the UDC default.
            if (h.SentExchange.Length > 0) txtSent.Text = h.SentExchange;
            if (current != null) SelectCombo(cboMode, h.CatMode);
            Theme.Apply(this);
        }

        private void LoadContestList()
        {
            // Rebuilt from scratch: the general entry first, then every *.udc in the folder in
            // path order. The combo items are rebuilt in the same order to keep the indexes
            // aligned.
            contests.Clear();
            contests.Add(UdcContest.General());
            if (Directory.Exists(AppSettings.UdcDir))
            {
                foreach (string f in Directory.GetFiles(AppSettings.UdcDir, "*.udc").OrderBy(x => x))
                {
                    try { contests.Add(UdcContest.Load(f)); }
                    catch { /* file rusak di-skip */ }
                }
            }
            cboLogType.Items.Clear();
            foreach (UdcContest c in contests) cboLogType.Items.Add(c.Name);
        }

        /// <summary>Muat UDC tertentu, cegah duplikat nama, kembalikan indeksnya.</summary>
        private int AddUdc(string path)
        {
            // A load failure shows the error and returns -1, and callers act only on idx >= 0.
            UdcContest u;
            try { u = UdcContest.Load(path); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Gagal membaca UDC:\r\n" + ex.Message, "UDC", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return -1;
            }
            // A name match without case replaces the entry at the same index, so a re-uploaded
            // contest keeps its position. The combo keeps its existing item text.
            int found = contests.FindIndex(c => string.Equals(c.Name, u.Name, StringComparison.OrdinalIgnoreCase));
            if (found >= 0)
            {
                contests[found] = u; // UDC yang baru dimuat menggantikan
                return found;
            }
            // New contests go to the end of both lists so entry and item indexes stay equal.
            contests.Add(u);
            cboLogType.Items.Add(u.Name);
            return contests.Count - 1;
        }

        private void BrowseUdc()
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = "Upload file UDC (N1MM User Defined Contest)";
                ofd.Filter = "UDC file (*.udc)|*.udc|Semua file (*.*)|*.*";
                if (ofd.ShowDialog(this) != DialogResult.OK) return;

                string src = ofd.FileName;
                // Salin ke folder UDC supaya "nempel" ke log.
                try
                {
                    if (!Directory.Exists(AppSettings.UdcDir)) Directory.CreateDirectory(AppSettings.UdcDir);
                    // The target is the UDC folder under the same file name, and any file already
                    // there with that name is overwritten. When the chosen file already is that
                    // target (full paths compared without case), nothing is copied.
                    string dest = Path.Combine(AppSettings.UdcDir, Path.GetFileName(src));
                    if (!string.Equals(Path.GetFullPath(src), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
                    {
                        File.Copy(src, dest, true);
                        // ikutkan file pendukung (section, multiplier list)
                        foreach (string ext in new[] { ".sec", ".txt", ".dat" })
                        {
                            // Companion files share the base name, so choosing ABC.udc also copies
                            // ABC.sec, ABC.txt and ABC.dat when they exist beside it.
                            string sidecar = Path.ChangeExtension(src, ext);
                            if (File.Exists(sidecar))
                                File.Copy(sidecar, Path.Combine(AppSettings.UdcDir, Path.GetFileName(sidecar)), true);
                        }
                        // From here the contest, and later the log header, records the copy inside
                        // the UDC folder.
                        src = dest;
                    }
                }
                catch { /* folder tak bisa ditulis: tetap pakai path aslinya */ }

                // If copying failed, src still points to the file the user picked.
                int idx = AddUdc(src);
                // The same index fires no change event, so a re-uploaded selected type is shown
                // here.
                if (idx >= 0 && idx == cboLogType.SelectedIndex) OnLogTypeChanged();
                else if (idx >= 0) cboLogType.SelectedIndex = idx;
            }
        }

        private UdcContest CurrentContest()
        {
            int i = cboLogType.SelectedIndex;
            // With no selection (-1), the first entry is returned so callers always get a contest.
            return (i >= 0 && i < contests.Count) ? contests[i] : contests[0];
        }

        private void OnLogTypeChanged()
        {
            UdcContest c = CurrentContest();
            lblTitle.Text = "New log For: " + c.DisplayName;
            txtUdcPath.Text = c.FilePath;
            // The multiplier part shows Mult1Name only when Mult1Type is non-empty, and appends "
            // + Mult2Name" only when Mult2Type is non-empty.
            lblUdcInfo.Text =
                "Exchange: " + (c.HasRst ? "RST " : "") + string.Join(" ", c.ExchangeFields.ToArray()) + "\r\n" +
                "Dupe: " + c.DupeType + "\r\n" +
                "Mult: " + (c.Mult1Type.Length > 0 ? c.Mult1Name : "-") +
                (c.Mult2Type.Length > 0 ? " + " + c.Mult2Name : "") + "\r\n" +
                "Mode: " + c.Mode;

            // Mode dari UDC -> pilihan combo Mode.
            string m = c.Mode;
            // PH maps to SSB, and RTTY, DIGI and FT8 map to DIGI. Any other value, including "",
            // selects MIXED.
            if (m == "SSB" || m == "PH") SelectCombo(cboMode, "SSB");
            else if (m == "CW") SelectCombo(cboMode, "CW");
            else if (m == "RTTY" || m == "DIGI" || m == "FT8") SelectCombo(cboMode, "DIGI");
            else if (m == "FM") SelectCombo(cboMode, "FM");
            else SelectCombo(cboMode, "MIXED");

            // A UDC default exchange replaces whatever is typed. Otherwise a serial-number contest
            // is seeded with "001" only when the box is empty.
            if (c.DefaultExchange.Length > 0) txtSent.Text = c.DefaultExchange;
            else if (c.IsSerialExchange && txtSent.Text.Trim().Length == 0) txtSent.Text = "001";
        }

        private void Accept()
        {
            UdcContest c = CurrentContest();
            // A new header is built, so the LogHeader passed to the constructor is never modified.
            // Combo texts are stored as shown, and the dialog does not check the categories
            // against any rules.
            LogHeader h = new LogHeader();
            h.LogType = c.Name;               // kolom values (mis. UDC-XYZ)
            h.DisplayName = c.DisplayName;
            h.CabrilloName = c.CabrilloName;
            h.UdcFile = c.FilePath;
            h.StartDate = dtStart.Value;
            h.CatOperator = cboOperator.Text;
            h.CatBand = cboBand.Text;
            h.CatPower = cboPower.Text;
            h.CatMode = cboMode.Text;
            h.CatOverlay = cboOverlay.Text;
            h.CatStation = cboStation.Text;
            h.CatAssisted = cboAssisted.Text;
            h.CatTransmitter = cboTransmitter.Text;
            h.CatTime = cboTime.Text;
            // The exchange and operators are trimmed, while the soapbox is kept exactly as typed.
            h.SentExchange = txtSent.Text.Trim();
            h.Operators = txtOps.Text.Trim();
            h.Soapbox = txtSoap.Text;
            Header = h;
            Contest = c;
            // On a modal form this makes ShowDialog return OK.
            DialogResult = DialogResult.OK;
            Close();
        }

        // --- helper ---------------------------------------------------------

        private static Label MkLabel(string text, int x, int y, int w, int h = 15)
        {
            // The default height of 15 fits one line. Notes that wrap pass a larger h.
            Label l = new Label();
            l.Text = text;
            l.SetBounds(x, y, w, h);
            return l;
        }

        private static ComboBox MkCombo(int x, int y, int w, params string[] items)
        {
            ComboBox c = new ComboBox();
            // DropDownList allows only the listed items. Selecting index 0 means every combo
            // starts with its first item rather than empty text.
            c.DropDownStyle = ComboBoxStyle.DropDownList;
            c.SetBounds(x, y, w, 21);
            c.Items.AddRange(items);
            c.SelectedIndex = 0;
            return c;
        }

        /// <summary>Label di kiri + combo di kanan, menambah y.</summary>
        private static ComboBox AddCombo(Control parent, string label, int lx, int cx, ref int y, int w, params string[] items)
        {
            // The label ends five pixels left of the combo and is right-aligned. With lx = 5 and
            // cx = 90 it is 80 wide, and y + 3 lines its text up with the 21-pixel combo.
            Label l = MkLabel(label, lx, y + 3, cx - lx - 5);
            l.TextAlign = System.Drawing.ContentAlignment.TopRight;
            parent.Controls.Add(l);
            ComboBox c = MkCombo(cx, y, w, items);
            parent.Controls.Add(c);
            y += 23;
            return c;
        }

        private static void SelectCombo(ComboBox c, string value)
        {
            // FindStringExact ignores case. A null or unlisted value leaves the current selection,
            // so an unknown saved category keeps the combo's first item.
            int i = c.FindStringExact(value ?? "");
            if (i >= 0) c.SelectedIndex = i;
        }

        private void ShowText(string title, string text)
        {
            using (Form f = new Form())
            {
                f.Text = title;
                f.StartPosition = FormStartPosition.CenterParent;
                f.Size = new Size(620, 480);
                TextBox tb = new TextBox();
                tb.Multiline = true;
                tb.ReadOnly = true;
                tb.ScrollBars = ScrollBars.Both;
                tb.WordWrap = false;
                tb.Font = new Font("Consolas", 9.5F);
                tb.Dock = DockStyle.Fill;
                // Line endings are normalized in two steps, first CRLF to LF and then every LF to
                // CRLF, so the multi-line TextBox breaks lines for any mix. For example,
                // "a\nb\r\nc" becomes "a\r\nb\r\nc".
                tb.Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
                f.Controls.Add(tb);
                Theme.Apply(f);
                // The viewer is modal to this dialog and is disposed by the using block when
                // closed.
                f.ShowDialog(this);
            }
        }
    }
}
