/*
 * Dialog for editing the CW/PTT settings held in AppSettings.Cw: serial port, the function of the
 * DTR and RTS lines, PTT delay, speed, serial-number zero cutting, and eight F-key macro texts.
 * LoadSettings fills the controls from the stored settings. FromForm builds a fresh CwSettings
 * from the controls, and three users read it: UpdateInfo for live validation messages, TestSend to
 * create a temporary keyer through the injected factory, and Save when OK is pressed. The single
 * test keyer lives in testKeyer, and StopTest disposes it before each new test and when the form
 * closes.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;

namespace SelbeNix
{
    // Konfigurasi CW / PTT: port, fungsi DTR/RTS, kecepatan, dan tombol F1-F8
    public class CwForm : Form
    {
        /// <summary>
        /// Display-only entries; LoadSettings and FromForm map them to the stored port values ""
        /// and "CAT", so the texts must stay identical in both places.
        /// </summary>
        const string NoPort = "(Tidak pakai CW)";
        const string CatPortText = "(Sama dengan port CAT radio)";

        /// <summary>
        /// May return null, which TestSend reports as the CAT port not being connected.
        /// </summary>
        readonly Func<CwSettings, CwKeyer> keyerFactory;
        /// <summary>
        /// At most one test keyer exists at a time; StopTest disposes it and clears this field.
        /// </summary>
        CwKeyer testKeyer;

        ComboBox cboPort;
        ComboBox cboDtr, cboRts;
        NumericUpDown numDelay;
        NumericUpDown numWpm;
        CheckBox chkCut;
        Label lblInfo;
        /// <summary>
        /// Index i holds the row for key F(i+1); the loops below assume eight entries on both the
        /// form and CwSettings.
        /// </summary>
        TextBox[] txtName = new TextBox[8];
        TextBox[] txtText = new TextBox[8];

        public CwForm(Func<CwSettings, CwKeyer> factory)
        {
            keyerFactory = factory;
            Text = "CW / PTT";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 430);
            Font = new Font("Tahoma", 8.25f);

            var tabs = new TabControl();
            tabs.SetBounds(10, 8, 540, 378);
            Controls.Add(tabs);

            var tPort = new TabPage("Port && Keying");
            var tMacro = new TabPage("Tombol F1 - F8");
            tabs.TabPages.Add(tPort);
            tabs.TabPages.Add(tMacro);

            int y = 16;

            cboPort = Combo(tPort, "Port", ref y, 230);
            var btnRef = new Button();
            btnRef.Text = "Refresh";
            // Combo has already advanced y by 27, so y - 27 places the button on the port row.
            btnRef.SetBounds(355, y - 27, 70, 23);
            // Passing the current text keeps the selection after a refresh; LoadPorts re-adds it
            // even if that port has disappeared.
            btnRef.Click += (s, e) => LoadPorts(cboPort.Text);
            tPort.Controls.Add(btnRef);

            cboDtr = Combo(tPort, "DTR (pin 4)", ref y, 130);
            cboRts = Combo(tPort, "RTS (pin 7)", ref y, 130);
            // Names are added in the same order as CwLineFunc.Codes, so a combo's SelectedIndex
            // indexes straight into Codes.
            foreach (var c in new[] { cboDtr, cboRts })
                c.Items.AddRange(CwLineFunc.Names);

            var lblD = new Label();
            lblD.Text = "PTT Delay (msec)";
            lblD.SetBounds(12, y + 3, 110, 15);
            numDelay = new NumericUpDown();
            numDelay.SetBounds(125, y, 70, 20);
            numDelay.Minimum = 0;
            numDelay.Maximum = 1000;
            numDelay.Increment = 10;
            tPort.Controls.Add(lblD);
            tPort.Controls.Add(numDelay);
            y += 27;

            var lblW = new Label();
            lblW.Text = "Kecepatan (WPM)";
            lblW.SetBounds(12, y + 3, 110, 15);
            numWpm = new NumericUpDown();
            numWpm.SetBounds(125, y, 70, 20);
            numWpm.Minimum = 5;
            numWpm.Maximum = 60;
            var lblHint = new Label();
            lblHint.Text = "PgUp / PgDn di logger = +/- 2 WPM";
            lblHint.SetBounds(205, y + 3, 250, 15);
            lblHint.ForeColor = Color.DimGray;
            tPort.Controls.Add(lblW);
            tPort.Controls.Add(numWpm);
            tPort.Controls.Add(lblHint);
            y += 27;

            chkCut = new CheckBox();
            chkCut.Text = "Nomor serial: nol di depan dikirim T  (001 -> TT1)";
            chkCut.SetBounds(125, y, 380, 20);
            tPort.Controls.Add(chkCut);
            y += 32;

            var btnTest = new Button();
            btnTest.Text = "Test CW (kirim VVV)";
            btnTest.SetBounds(125, y, 140, 26);
            btnTest.Click += (s, e) => TestSend("VVV TEST");
            var btnStop = new Button();
            btnStop.Text = "Stop";
            btnStop.SetBounds(272, y, 70, 26);
            btnStop.Click += (s, e) => StopTest();
            tPort.Controls.Add(btnTest);
            tPort.Controls.Add(btnStop);
            y += 36;

            lblInfo = new Label();
            lblInfo.SetBounds(12, y, 510, 36);
            tPort.Controls.Add(lblInfo);

            var lblTip = new Label();
            lblTip.Text = "Contoh umum:\r\n• IC-7300 / IC-705 via USB: Port = sama dengan CAT, DTR = CW, RTS = Tidak dipakai.\r\n" +
                          "   Di radio: SET > Connectors > USB SEND/Keying > USB Keying (CW) = DTR.\r\n" +
                          "• Interface keying terpisah (transistor/optocoupler): DTR = CW, RTS = PTT.";
            lblTip.SetBounds(12, y + 40, 510, 70);
            lblTip.ForeColor = Color.DimGray;
            tPort.Controls.Add(lblTip);

            // tab Macro
            var hBtn = new Label();
            hBtn.Text = "Tombol"; hBtn.SetBounds(12, 12, 50, 15);
            var hName = new Label();
            hName.Text = "Nama"; hName.SetBounds(60, 12, 90, 15);
            var hText = new Label();
            hText.Text = "Teks CW yang dikirim"; hText.SetBounds(160, 12, 300, 15);
            tMacro.Controls.Add(hBtn);
            tMacro.Controls.Add(hName);
            tMacro.Controls.Add(hText);

            for (int i = 0; i < 8; i++)
            {
                int top = 32 + i * 30;
                var lab = new Label();
                lab.Text = "F" + (i + 1);
                lab.SetBounds(16, top + 3, 35, 15);
                lab.Font = new Font(Font, FontStyle.Bold);

                txtName[i] = new TextBox();
                txtName[i].SetBounds(60, top, 90, 20);
                txtName[i].MaxLength = 10;

                txtText[i] = new TextBox();
                txtText[i].SetBounds(160, top, 300, 20);
                // teks CW selalu huruf kapital
                txtText[i].CharacterCasing = CharacterCasing.Upper;

                var btnM = new Button();
                btnM.Text = "Test";
                btnM.SetBounds(466, top - 1, 50, 23);
                int idx = i;
                // Each button captures its own idx because the for variable i is shared across
                // iterations; the test expands the macro with sample peer call YB1ABC, serial 001
                // and the current cut-zero setting.
                btnM.Click += (s, e) => TestSend(CwKeyer.Expand(
                    txtText[idx].Text, AppSettings.MyCall, "YB1ABC", "001", chkCut.Checked));

                tMacro.Controls.Add(lab);
                tMacro.Controls.Add(txtName[i]);
                tMacro.Controls.Add(txtText[i]);
                tMacro.Controls.Add(btnM);
            }

            var tip = new Label();
            tip.Text = "*  = callsign saya (" + AppSettings.MyCall + ")      " +
                       "!  = callsign lawan (kotak Call)      #  = nomor serial\r\n" +
                       "Esc = stop kirim. F1-F8 aktif saat mode CW. " +
                       "Test: contoh lawan YB1ABC, nomor 001.";
            tip.SetBounds(12, 280, 510, 34);
            tip.ForeColor = Color.DimGray;
            tMacro.Controls.Add(tip);

            var btnDef = new Button();
            btnDef.Text = "Isi bawaan";
            btnDef.SetBounds(12, 318, 90, 24);
            // Resets only the macro rows from a new CwSettings; port settings are untouched and
            // nothing is stored until OK.
            btnDef.Click += (s, e) =>
            {
                var d = new CwSettings();
                for (int i = 0; i < 8; i++)
                {
                    txtName[i].Text = d.MacroNames[i];
                    txtText[i].Text = d.MacroTexts[i];
                }
            };
            tMacro.Controls.Add(btnDef);

            // OK / Cancel
            var ok = new Button();
            ok.Text = "OK"; ok.SetBounds(390, 396, 75, 26);
            // Only OK saves; Cancel just closes through its DialogResult, so edits are discarded.
            ok.Click += (s, e) => { Save(); DialogResult = DialogResult.OK; Close(); };
            var cancel = new Button();
            cancel.Text = "Cancel"; cancel.SetBounds(475, 396, 75, 26);
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;

            // These handlers fire during LoadSettings too, so UpdateInfo can run while the DTR or
            // RTS combo has no selection yet.
            cboPort.SelectedIndexChanged += (s, e) => UpdateInfo();
            cboDtr.SelectedIndexChanged += (s, e) => UpdateInfo();
            cboRts.SelectedIndexChanged += (s, e) => UpdateInfo();

            // Any way of closing the form releases the port a test may still hold.
            FormClosed += (s, e) => StopTest();

            LoadSettings();
            Theme.Apply(this);
        }

        void LoadSettings()
        {
            var c = AppSettings.Cw;

            // Stored "CAT" maps to CatPortText and "" to NoPort; any other value is selected as a
            // port name.
            LoadPorts(c.Port == "CAT" ? CatPortText : (c.Port.Length == 0 ? NoPort : c.Port));
            // An unknown stored code gives IndexOf = -1, which falls back to index 0 (CW).
            cboDtr.SelectedIndex = Math.Max(0, Array.IndexOf(CwLineFunc.Codes, c.Dtr));
            cboRts.SelectedIndex = Math.Max(0, Array.IndexOf(CwLineFunc.Codes, c.Rts));
            // Values are clamped to the control ranges because NumericUpDown throws when Value is
            // set outside Minimum..Maximum.
            numDelay.Value = Math.Max(0, Math.Min(1000, c.PttDelayMs));
            numWpm.Value = Math.Max(5, Math.Min(60, c.Wpm));
            chkCut.Checked = c.CutZero;

            for (int i = 0; i < 8; i++)
            {
                // A null macro entry shows as an empty box.
                txtName[i].Text = c.MacroNames[i] ?? "";
                txtText[i].Text = c.MacroTexts[i] ?? "";
            }
            UpdateInfo();
        }

        CwSettings FromForm()
        {
            var c = new CwSettings();
            string p = cboPort.Text;
            c.Port = p == NoPort ? "" : (p == CatPortText ? "CAT" : p.Trim());
            // SelectedIndex is -1 before a selection exists, for example when UpdateInfo runs from
            // the port combo during LoadSettings; Math.Max turns that into index 0.
            c.Dtr = CwLineFunc.Codes[Math.Max(0, cboDtr.SelectedIndex)];
            c.Rts = CwLineFunc.Codes[Math.Max(0, cboRts.SelectedIndex)];
            c.PttDelayMs = (int)numDelay.Value;
            c.Wpm = (int)numWpm.Value;
            c.CutZero = chkCut.Checked;

            for (int i = 0; i < 8; i++)
            {
                // Names and texts are stored trimmed, so leading and trailing spaces typed in a
                // macro are not kept.
                c.MacroNames[i] = txtName[i].Text.Trim();
                c.MacroTexts[i] = txtText[i].Text.Trim();
            }
            return c;
        }

        void Save()
        {
            // The whole Cw object is replaced by a new one and then persisted.
            AppSettings.Cw = FromForm();
            AppSettings.Save();
        }

        // ---------------- port ----------------
        void LoadPorts(string select)
        {
            string[] ports;
            try
            {
                // Duplicate names are dropped and ports sort by their numeric part, so COM2 comes
                // before COM10; OrderBy is stable, so ports with equal numbers keep their listed
                // order.
                ports = SerialPort.GetPortNames().Distinct()
                          .OrderBy(p => PortOrder(p)).ToArray();
            }
            catch { ports = new string[0]; }

            cboPort.Items.Clear();
            cboPort.Items.Add(NoPort);
            cboPort.Items.Add(CatPortText);
            cboPort.Items.AddRange(ports);
            // A stored port that is not present now (unplugged, for example) is still appended so
            // the saved choice is not lost.
            if (!string.IsNullOrEmpty(select) && cboPort.FindStringExact(select) < 0)
                cboPort.Items.Add(select);

            // A null request selects NoPort; a name still not found falls back to index 0, which
            // is also NoPort.
            int fi = cboPort.FindStringExact(select ?? NoPort);
            cboPort.SelectedIndex = fi >= 0 ? fi : 0;
        }

        static int PortOrder(string p)
        {
            // All digits in the name are joined: COM12 gives 12, and a name with no digits gives
            // 999 so it sorts last.
            string num = new string(p.Where(char.IsDigit).ToArray());
            int n;
            return int.TryParse(num, out n) ? n : 999;
        }

        void UpdateInfo()
        {
            // Checks run in order and the first match sets the message: no port, DTR and RTS with
            // the same function, the CAT-shared cases, then a named port that equals the CAT port.
            var x = FromForm();

            if (x.Port.Length == 0)
            {
                Info("CW tidak dipakai. Tombol F1-F8 tidak mengirim apa-apa.", false);
                return;
            }
            // Both lines set to None is allowed; any other identical pair is flagged.
            if (x.Dtr == x.Rts && x.Dtr != CwLineFunc.None)
            {
                Info("DTR dan RTS sebaiknya tidak sama fungsinya.", true);
                return;
            }

            if (x.Port == "CAT")
            {
                if (!AppSettings.Cat.Enabled)
                {
                    Info("Port CAT belum diatur. Atur dulu di Config > Radio / CAT, atau pilih port COM lain.", true);
                    return;
                }
                // DTR/RTS dipakai CAT sendiri bila "DTR on"/"RTS on" dihidupkan -> bentrok
                if ((AppSettings.Cat.Dtr && x.Dtr != CwLineFunc.None) ||
                    (AppSettings.Cat.Rts && x.Rts != CwLineFunc.None))
                {
                    Info("Matikan centang DTR on / RTS on di Config > Radio / CAT, supaya tidak bentrok dengan CW/PTT.", true);
                    return;
                }
                string model = AppSettings.Cat.Model.Length > 0 ? AppSettings.Cat.Model : AppSettings.Cat.ProtocolName;
                Info("Memakai port CAT " + AppSettings.Cat.Port + " (" + model + "). " +
                     "DTR = " + CwSettings.LineName(x.Dtr) + ", RTS = " + CwSettings.LineName(x.Rts) + ".", false);
                return;
            }

            // Picking the CAT port by its own name while CAT is enabled is flagged; only the
            // shared option is offered for that.
            if (AppSettings.Cat.Enabled && x.Port == AppSettings.Cat.Port)
            {
                Info("Port ini dipakai CAT. Pilih \"(Sama dengan port CAT radio)\" supaya bisa berbagi.", true);
                return;
            }

            Info("Port " + x.Port + ": DTR = " + CwSettings.LineName(x.Dtr) +
                 ", RTS = " + CwSettings.LineName(x.Rts) + ".", false);
        }

        // ---------------- test kirim ----------------
        void TestSend(string text)
        {
            // Any earlier test keyer is disposed first so the port is free to open again.
            StopTest();
            var x = FromForm();
            if (x.Port.Length == 0) { Info("Pilih port dulu.", true); return; }

            try
            {
                // The factory may open the port, which throws UnauthorizedAccessException when
                // another program holds it; both catch blocks dispose whatever keyer was created.
                testKeyer = keyerFactory(x);
                if (testKeyer == null)
                {
                    Info("Port CAT belum terhubung ke radio. Cek Config > Radio / CAT.", true);
                    return;
                }
                // Start comes before Send.
                testKeyer.Start();
                testKeyer.Send(text);
                Info("Mengirim: " + text + "   (" + x.Wpm + " WPM)", false);
            }
            catch (UnauthorizedAccessException)
            {
                Info("Port " + x.Port + " sedang dipakai program lain.", true);
                StopTest();
            }
            catch (Exception ex)
            {
                Info("Gagal membuka " + x.Port + ": " + ex.Message, true);
                StopTest();
            }
        }

        void StopTest()
        {
            // The field is cleared before Dispose, so a second StopTest call cannot dispose the
            // same keyer twice.
            var k = testKeyer;
            testKeyer = null;
            if (k != null) k.Dispose();
        }

        void Info(string text, bool warn)
        {
            lblInfo.Text = text;
            lblInfo.ForeColor = warn ? Color.Firebrick : Color.DarkGreen;
        }

        /// <summary>
        /// Adds a label and a drop-down-only combo at row y, then moves y down 27 for the next row.
        /// </summary>
        static ComboBox Combo(Control parent, string label, ref int y, int w)
        {
            var lab = new Label();
            lab.Text = label;
            lab.SetBounds(12, y + 3, 110, 15);
            var cb = new ComboBox();
            cb.DropDownStyle = ComboBoxStyle.DropDownList;
            cb.SetBounds(125, y, w, 21);
            parent.Controls.Add(lab);
            parent.Controls.Add(cb);
            y += 27;
            return cb;
        }
    }
}
