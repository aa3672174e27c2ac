/*
 * Edits the CAT serial-link settings in a modal dialog. The constructor lays out the controls,
 * LoadSettings fills them from AppSettings.Cat, and picking a model copies that preset's protocol,
 * address, baud and stop bits into the other fields. FromForm is the single place that turns
 * control contents into a CatSettings, and ValidateInput, Save and TestConnection all build on it.
 * OK saves only after validation passes, while Cancel closes without touching AppSettings. The
 * loading flag shared by LoadSettings and ApplyPreset keeps presets from overwriting stored values
 * while the form is being filled.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace SelbeNix
{
    /// <summary>Radio / CAT setup dialog.</summary>
    public class RadioForm : Form
    {
        // model presets: name, protocol, CI-V address (Icom, 0 = no change), baud
        static readonly object[][] Presets =
        {
            new object[] {"IC-7300",            "ICOM",    0x94, 19200},
            new object[] {"IC-705",             "ICOM",    0xA4, 19200},
            new object[] {"IC-7610",            "ICOM",    0x98, 19200},
            new object[] {"IC-9700",            "ICOM",    0xA2, 19200},
            new object[] {"IC-7100",            "ICOM",    0x88, 19200},
            new object[] {"IC-7000",            "ICOM",    0x70, 19200},
            new object[] {"IC-7200",            "ICOM",    0x76, 19200},
            new object[] {"IC-7410",            "ICOM",    0x80, 19200},
            new object[] {"IC-7600",            "ICOM",    0x7A, 19200},
            new object[] {"IC-7851",            "ICOM",    0x8E, 19200},
            new object[] {"IC-746PRO",          "ICOM",    0x66,  9600},
            new object[] {"IC-756PRO III",      "ICOM",    0x6E,  9600},
            new object[] {"IC-718",             "ICOM",    0x5E,  9600},
            new object[] {"FT-991 / FT-991A",   "YAESU",      0, 38400},
            new object[] {"FT-891",             "YAESU",      0, 38400},
            new object[] {"FT-710",             "YAESU",      0, 38400},
            new object[] {"FTDX10",             "YAESU",      0, 38400},
            new object[] {"FTDX101",            "YAESU",      0, 38400},
            new object[] {"FTDX3000",           "YAESU",      0, 38400},
            new object[] {"FT-450 / FT-450D",   "YAESU",      0,  4800},
            new object[] {"FT-817 / FT-818",    "YAESU5",     0,  9600},
            new object[] {"FT-857 / FT-897",    "YAESU5",     0,  9600},
            new object[] {"FT-80C",             "YAESU747",   0,  4800},
            new object[] {"FT-747GX",           "YAESU747",   0,  4800},
            new object[] {"TS-590S / SG",       "KENWOOD",    0,115200},
            new object[] {"TS-890 / TS-990",    "KENWOOD",    0,115200},
            new object[] {"TS-480",             "KENWOOD",    0, 57600},
            new object[] {"TS-2000",            "KENWOOD",    0, 57600},
            new object[] {"Elecraft K3 / KX3 / KX2", "KENWOOD", 0, 38400},
            new object[] {"Lainnya (atur manual)","",         0,     0}
        };

        /// <summary>
        /// These are the only values cboBaud offers, so SelectText falls back to 9600 when a stored
        /// or preset baud is not in this list.
        /// </summary>
        static readonly int[] BaudRates = { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };

        // ----- controls -----
        private ComboBox cboModel, cboProtocol, cboPort, cboBaud, cboStop, cboPoll;
        private TextBox txtCiv;
        private Label lblCiv, lblResult;
        private CheckBox chkDtr, chkRts, chkFollow, chkQsy;
        private Button btnTest;
        /// <summary>
        /// Set while LoadSettings fills the controls, so ApplyPreset, fired by the model combo's
        /// SelectedIndexChanged, does not replace stored values with preset defaults.
        /// </summary>
        private bool loading;

        /// <summary>
        /// Builds every control at absolute positions, using the running y to stack labelled combos
        /// 26 pixels apart. LoadSettings must run after all controls exist, and Theme.Apply runs
        /// last so it reaches every control created here.
        /// </summary>
        public RadioForm()
        {
            Text = "Radio / CAT";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(520, 430);
            Font = new Font("Tahoma", 8.25f);

            // ----- Connection -----
            GroupBox grp = new GroupBox();
            grp.Text = "Koneksi radio ke komputer (CAT / CI-V)";
            grp.SetBounds(10, 8, 500, 250);
            Controls.Add(grp);

            int y = 24;
            cboModel = Combo(grp, "Model radio", ref y, 220);
            // Items are added in Presets order, so a combo index is also a Presets index.
            // ApplyPreset, LoadSettings and FromForm rely on this and on the free-setting entry
            // staying last.
            foreach (object[] p in Presets) cboModel.Items.Add(p[0]);
            cboModel.SelectedIndexChanged += delegate { ApplyPreset(); };

            cboProtocol = Combo(grp, "Protokol", ref y, 300);
            cboProtocol.Items.AddRange(CatProtocols.Names);
            cboProtocol.SelectedIndexChanged += delegate { UpdateVisibility(); };

            // Remembers the Port row's y before Combo advances it, so the Refresh button lines up
            // beside the port combo.
            int row = y;
            cboPort = Combo(grp, "Port", ref y, 110);
            Button refresh = new Button();
            refresh.Text = "Refresh";
            refresh.SetBounds(230, row - 1, 70, 23);
            // Refresh passes the current port text, so a chosen port survives a rescan even if it
            // is no longer detected.
            refresh.Click += delegate { LoadPorts(cboPort.Text); };
            grp.Controls.Add(refresh);

            cboBaud = Combo(grp, "Baud rate", ref y, 110);
            foreach (int b in BaudRates) cboBaud.Items.Add(b.ToString());

            int row2 = y;
            cboStop = Combo(grp, "Stop bit", ref y, 60);
            cboStop.Items.AddRange(new object[] { "1", "2" });
            Label lblD = new Label();
            lblD.Text = "Data bit 8, Parity None";
            lblD.SetBounds(180, row2 + 3, 200, 15);
            lblD.ForeColor = Color.DimGray;
            grp.Controls.Add(lblD);

            // The CI-V label and box are built directly rather than through Combo, because
            // UpdateVisibility hides them for every protocol except ICOM.
            lblCiv = new Label();
            lblCiv.Text = "Alamat CI-V (hex)";
            lblCiv.SetBounds(12, y + 3, 105, 15);
            txtCiv = new TextBox();
            txtCiv.SetBounds(120, y, 60, 20);
            txtCiv.CharacterCasing = CharacterCasing.Upper;
            // Holds two upper-case hex digits, e.g. "94". The 01-DF range is checked only in
            // FromForm and ValidateInput.
            txtCiv.MaxLength = 2;
            grp.Controls.Add(lblCiv);
            grp.Controls.Add(txtCiv);
            y += 26;

            chkDtr = new CheckBox();
            chkDtr.Text = "DTR on";
            chkDtr.SetBounds(120, y, 80, 20);
            chkRts = new CheckBox();
            chkRts.Text = "RTS on";
            chkRts.SetBounds(205, y, 80, 20);
            Label lblDr = new Label();
            lblDr.Text = "Biasanya OFF. Kalau ON bisa memicu PTT/CW pada sebagian radio.";
            lblDr.SetBounds(120, y + 22, 370, 15);
            lblDr.ForeColor = Color.DimGray;
            grp.Controls.Add(chkDtr);
            grp.Controls.Add(chkRts);
            grp.Controls.Add(lblDr);

            // ----- Usage -----
            GroupBox grp2 = new GroupBox();
            grp2.Text = "Pemakaian";
            grp2.SetBounds(10, 264, 500, 92);
            Controls.Add(grp2);

            chkFollow = new CheckBox();
            chkFollow.Text = "Frekuensi, band && mode logger mengikuti radio";
            chkFollow.SetBounds(12, 20, 400, 20);
            chkQsy = new CheckBox();
            chkQsy.Text = "Ketik frekuensi di logger (mis. 7085 + Enter) = radio ikut pindah (QSY)";
            chkQsy.SetBounds(12, 42, 470, 20);
            grp2.Controls.Add(chkFollow);
            grp2.Controls.Add(chkQsy);

            Label lblP = new Label();
            lblP.Text = "Baca radio tiap";
            lblP.SetBounds(12, 67, 90, 15);
            cboPoll = new ComboBox();
            cboPoll.DropDownStyle = ComboBoxStyle.DropDownList;
            cboPoll.SetBounds(105, 64, 80, 21);
            cboPoll.Items.AddRange(new object[] { "250", "500", "1000", "2000" });
            Label lblPm = new Label();
            lblPm.Text = "milidetik";
            lblPm.SetBounds(190, 67, 80, 15);
            grp2.Controls.Add(lblP);
            grp2.Controls.Add(cboPoll);
            grp2.Controls.Add(lblPm);

            // ----- Test / buttons -----
            btnTest = new Button();
            btnTest.Text = "Test Koneksi";
            btnTest.SetBounds(10, 366, 100, 26);
            btnTest.Click += delegate { TestConnection(); };
            Controls.Add(btnTest);

            lblResult = new Label();
            lblResult.SetBounds(118, 362, 392, 34);
            Controls.Add(lblResult);

            Button btnOk = new Button();
            btnOk.Text = "OK";
            btnOk.SetBounds(350, 398, 75, 26);
            // Enter also triggers this through AcceptButton. An invalid form leaves its message in
            // lblResult, and nothing is saved.
            btnOk.Click += delegate
            {
                if (!ValidateInput(true)) return;          // stay open on error
                Save();
                DialogResult = DialogResult.OK;
                Close();
            };
            Button btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.SetBounds(435, 398, 75, 26);
            // Cancel closes through its DialogResult alone, so AppSettings is left unchanged.
            btnCancel.DialogResult = DialogResult.Cancel;

            Controls.Add(btnOk);
            Controls.Add(btnCancel);
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            LoadSettings();
            // This runs after LoadSettings, so a red or green message already placed in lblResult
            // keeps its colour; Theme only recolours labels still at ControlText.
            Theme.Apply(this);
        }

        // ---------------------------------------------------------------
        // Load / save
        // ---------------------------------------------------------------
        private void LoadSettings()
        {
            // Setting cboModel.SelectedIndex below fires ApplyPreset, which returns at once while
            // loading is true, so the stored protocol, baud and address win over the preset.
            loading = true;
            CatSettings c = AppSettings.Cat;

            // A model name not found in Presets, including the empty name FromForm saves for the
            // free entry, falls back to the last item.
            int mi = cboModel.FindStringExact(c.Model);
            cboModel.SelectedIndex = mi >= 0 ? mi : cboModel.Items.Count - 1; // "Lainnya"

            // Settings hold protocol codes while the combo shows CatProtocols.Names; the two
            // arrays are matched by index.
            int pi = Array.IndexOf(CatProtocols.Codes, c.Protocol);
            cboProtocol.SelectedIndex = pi >= 0 ? pi : 0;

            LoadPorts(c.Port);

            SelectText(cboBaud, c.Baud.ToString(), "9600");
            SelectText(cboStop, c.StopBits.ToString(), "1");
            // Shown as two hex digits, e.g. 148 becomes "94".
            txtCiv.Text = c.CivAddress.ToString("X2");
            chkDtr.Checked = c.Dtr;
            chkRts.Checked = c.Rts;
            SelectText(cboPoll, c.PollMs.ToString(), "500");

            chkFollow.Checked = AppSettings.CatFollow;
            chkQsy.Checked = AppSettings.CatQsy;

            loading = false;
            UpdateVisibility();
        }

        /// <summary>
        /// Reads the controls into a new CatSettings without rejecting anything. Bad entries fall
        /// back instead: no protocol selection maps to the first code, an unparsable baud stays 0
        /// for ValidateInput to reject, and the poll interval defaults to 500 ms.
        /// </summary>
        private CatSettings FromForm()
        {
            CatSettings c = new CatSettings();
            c.Protocol = CatProtocols.Codes[Math.Max(0, cboProtocol.SelectedIndex)];
            // The last preset is the free entry, so its caption is stored as an empty model name
            // rather than saved.
            c.Model = (cboModel.SelectedIndex >= 0 && cboModel.SelectedIndex < Presets.Length - 1) ? cboModel.Text : "";
            c.Port = cboPort.Text.Trim();
            int.TryParse(cboBaud.Text, out c.Baud);
            c.StopBits = (cboStop.Text == "2") ? 2 : 1;
            c.Dtr = chkDtr.Checked;
            c.Rts = chkRts.Checked;

            int civ;
            // Only 0x01 to 0xDF is taken. Otherwise, e.g. for "E0" or "ZZ", CivAddress keeps
            // whatever value a new CatSettings starts with.
            if (int.TryParse(txtCiv.Text.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out civ)
                && civ > 0 && civ < 0xE0)
            {
                c.CivAddress = (byte)civ;
            }
            int poll;
            c.PollMs = int.TryParse(cboPoll.Text, out poll) ? poll : 500;
            return c;
        }

        // returns false (and shows an error) if settings can't work
        private bool ValidateInput(bool forSave)
        {
            // Builds a fresh CatSettings, so the checks see exactly what Save or TestConnection
            // would use. Checking stops at the first problem, which is shown in red in lblResult.
            CatSettings c = FromForm();
            if (c.Protocol == "NONE") return true; // CAT optional

            if (c.Port.Length == 0)
            {
                Result("Pilih Port COM radio dulu.", true);
                return false;
            }
            if (c.Baud <= 0)
            {
                Result("Pilih baud rate.", true);
                return false;
            }
            if (c.Protocol == "ICOM")
            {
                int civ;
                // The text is parsed again because FromForm silently keeps the default address on
                // bad input. For example, "E0" or an empty box fails here.
                if (!int.TryParse(txtCiv.Text.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out civ)
                    || civ <= 0 || civ >= 0xE0)
                {
                    Result("Alamat CI-V harus hex 01-DF, mis. 94 untuk IC-7300.", true);
                    return false;
                }
            }
            return true; // comm problems are reported by Test Connection, not blocked here
        }

        private void Save()
        {
            // The follow and QSY options live in AppSettings beside Cat, not inside CatSettings,
            // so they are stored separately before one AppSettings.Save writes everything.
            AppSettings.Cat = FromForm();
            AppSettings.CatFollow = chkFollow.Checked;
            AppSettings.CatQsy = chkQsy.Checked;
            AppSettings.Save();
        }

        private void ApplyPreset()
        {
            if (loading) return;
            int mi = cboModel.SelectedIndex;
            // Guards against the -1 index the combo reports when nothing is selected.
            if (mi < 0 || mi >= Presets.Length) return;
            object[] p = Presets[mi];
            string proto = (string)p[1];
            // The free entry leaves every field as the user set it.
            if (proto.Length == 0) return; // "Lainnya"

            // A preset protocol must exist in CatProtocols.Codes for the combo to land on it.
            cboProtocol.SelectedIndex = Array.IndexOf(CatProtocols.Codes, proto);
            // Only Icom presets carry a nonzero address, so other models keep whatever address is
            // already typed.
            if ((int)p[2] > 0) txtCiv.Text = ((int)p[2]).ToString("X2");
            SelectText(cboBaud, p[3].ToString(), "9600");
            // older Yaesu CAT uses 2 stop bits
            bool yaesu = (proto == "YAESU5" || proto == "YAESU747" || cboModel.Text.StartsWith("FT-450"));
            SelectText(cboStop, yaesu ? "2" : "1", "1");

            if (proto == "YAESU747")
                Result("4800 baud tetap (tidak bisa diubah di radio). Perlu kabel USB-TTL 5V ke colokan CAT 6-pin DIN.", false);
            else
                Result("Baud rate & alamat di atas = setelan pabrik. Samakan dengan menu radio.", false);
        }

        /// <summary>
        /// With protocol NONE, every connection and usage control is disabled, but their values
        /// remain and are still saved. The CI-V address is shown only for ICOM.
        /// </summary>
        private void UpdateVisibility()
        {
            string proto = CatProtocols.Codes[Math.Max(0, cboProtocol.SelectedIndex)];
            bool on = proto != "NONE";
            lblCiv.Visible = txtCiv.Visible = (proto == "ICOM");
            foreach (Control ctl in new Control[] { cboPort, cboBaud, cboStop, chkDtr, chkRts, chkFollow, chkQsy, cboPoll, btnTest })
                ctl.Enabled = on;
            // The wait cursor marks a connection test still running; its button stays disabled.
            if (UseWaitCursor) btnTest.Enabled = false;
        }

        // ---------------------------------------------------------------
        // Ports / test
        // ---------------------------------------------------------------
        private void LoadPorts(string select)
        {
            string[] ports;
            // Any failure while listing ports yields an empty list. Distinct drops repeated names,
            // and PortOrder sorts them numerically.
            try { ports = SerialPort.GetPortNames().Distinct().OrderBy(PortOrder).ToArray(); }
            catch { ports = new string[0]; }

            cboPort.Items.Clear();
            cboPort.Items.AddRange(ports);
            if (!String.IsNullOrEmpty(select))
            {
                // A saved port that is not attached right now is put at the top, so the setting
                // stays visible and is not lost.
                if (cboPort.FindStringExact(select) < 0) cboPort.Items.Insert(0, select);
                cboPort.Text = select;
            }
            else if (ports.Length > 0) cboPort.SelectedIndex = 0;

            // The warning appears whenever no port is detected, even if a saved port was restored
            // above.
            if (ports.Length == 0)
                Result("Tidak ada port COM. Pasang kabel USB radio & driver-nya, lalu klik Refresh.", true);
        }

        /// <summary>
        /// Builds a sort key from all digits in the name: "COM3" gives 3 and "COM10" gives 10, so
        /// COM3 comes before COM10 instead of after it as plain text ordering would place it. A
        /// name with no digits, or with too many to fit an int, gets 999 and sorts late.
        /// </summary>
        private static int PortOrder(string p)
        {
            int n;
            string digits = new string(p.Where(char.IsDigit).ToArray());
            return int.TryParse(digits, out n) ? n : 999;
        }

        // the connection attempt runs on a worker thread while a message
        // pump keeps our own window responsive.
        private void TestConnection()
        {
            // Tests the current form values, not the saved ones, and stores nothing.
            if (!ValidateInput(false)) return;
            CatSettings c = FromForm();
            if (c.Protocol == "NONE") return;

            Result("Menghubungi radio di " + c.Port + "...", false);
            // The button is disabled and the wait cursor set before pumping starts;
            // UpdateVisibility checks UseWaitCursor, so changing the protocol mid-test cannot
            // re-enable the button.
            btnTest.Enabled = false;
            UseWaitCursor = true;
            // Paints the status text before the long wait begins.
            Application.DoEvents();

            long hz = 0;
            string mode = "";
            string err = null;
            // The worker writes hz, mode and err through captured locals, which are read only
            // after the loop sees the thread has finished. A null err means success.
            Thread worker = new Thread(new ThreadStart(delegate
            {
                err = CatRadio.Test(c, out hz, out mode);
            }));
            // A background thread does not keep the process alive if the app exits during a test.
            worker.IsBackground = true;
            worker.Start();
            // Checks every 30 ms while pumping messages, so the dialog keeps repainting and
            // responding until CatRadio.Test returns.
            while (worker.IsAlive)
            {
                Application.DoEvents();
                Thread.Sleep(30);
            }

            UseWaitCursor = false;
            btnTest.Enabled = true;
            if (err == null)
            {
                Result("✔ Terhubung: " + FormatHz(hz) + "  " + mode, false);
            }
            else
            {
                Result(err, true);
                MessageBox.Show(this, err, "Test Koneksi " + c.Port, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ---------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------
        public static string FormatHz(long hz)
        {
            // Invariant culture forces a dot as the separator; e.g. 7085000 Hz gives "7.08500
            // MHz".
            return (hz / 1000000.0).ToString("0.00000", System.Globalization.CultureInfo.InvariantCulture) + " MHz";
        }

        private void Result(string text, bool error)
        {
            lblResult.Text = text;
            lblResult.ForeColor = error ? Color.Firebrick : Color.DarkGreen;
        }

        /// <summary>
        /// Adds a caption at x 12 and a drop-down-only combo of width w at x 120 on one row, then
        /// moves y down 26 so the next call stacks below it.
        /// </summary>
        private static ComboBox Combo(Control parent, string label, ref int y, int w)
        {
            Label l = new Label();
            l.Text = label;
            l.SetBounds(12, y + 3, 105, 15);
            ComboBox c = new ComboBox();
            c.DropDownStyle = ComboBoxStyle.DropDownList;
            c.SetBounds(120, y, w, 21);
            parent.Controls.Add(l);
            parent.Controls.Add(c);
            y += 26;
            return c;
        }

        /// <summary>
        /// Selects value if it is listed, otherwise def. If neither is present, the current
        /// selection is left alone. For example, a stored baud of 14400 is not offered, so 9600 is
        /// selected.
        /// </summary>
        private static void SelectText(ComboBox c, string value, string def)
        {
            int i = c.FindStringExact(value);
            if (i < 0) i = c.FindStringExact(def);
            if (i >= 0) c.SelectedIndex = i;
        }
    }
}
