/*
 * A summary dialog for a contest log, built in code as a WinForms form. Muat copies each QSO with
 * a callsign into a sorted list of rows, looking up the city and province through CallsignDb, and
 * fills the band and mode filters. Hitung then applies the date, band and mode filters, marks
 * dupes with the chosen key, sorts each row into DUPE, DX, SAMA or LAIN, refreshes every counter
 * label and chip, and calls Pilih. Pilih fills the grid with the rows that match the clicked
 * counter or chip. SalinRekap and EksporCsv read the counters and rows as they stood after the
 * last recount.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Drawing;

namespace SelbeNix
{
    /// <summary>
    /// Rekap QSO: Jumlah QSO, DUPE dalam QSO, PFX (YB/YC/YD/YH), Jumlah CA 0-9, dan jumlah QSO
    /// "Lokal sama/lain" (kota/kab stasiun lawan dibandingkan dengan [LOKAL SAYA]).
    ///
    /// Dengan [LOKAL SAYA] diisi BENGKALIS, maka QSO dengan KOTA BENGKALIS = LOKAL SAMA, yang lain =
    /// LOKAL LAIN. Klik angka mana saja -> daftar QSO-nya; klik tombol band
    /// atau mode -> tersaring. Bisa disalin untuk WhatsApp, bisa diekspor CSV.
    /// </summary>
    public class RekapForm : Form
    {
        /// <summary>
        /// Set by Muat. An absent log becomes an empty LogFile and an absent contest becomes
        /// UdcContest.General(), so neither is null after loading.
        /// </summary>
        private LogFile log;
        private UdcContest udc;
        private GroupBox grpF;
        /// <summary>
        /// While true, Hitung returns at once. This stops each filter change that Muat or Rentang
        /// makes in code from starting its own recount.
        /// </summary>
        private bool memuat;

        // --- filter ---
        private readonly DateTimePicker dtpDari = new DateTimePicker();
        /// <summary>
        /// Both pickers start unchecked, and an unchecked picker sets no date limit in Hitung.
        /// </summary>
        private readonly DateTimePicker dtpSampai = new DateTimePicker();
        private readonly ComboBox cboBand = new ComboBox();
        private readonly ComboBox cboMode = new ComboBox();
        /// <summary>
        /// The list index selects the dupe key in Hitung: 0 uses the contest engine, 1 Callsign +
        /// Band, 2 adds Mode, 3 Callsign only, 4 Callsign + Date.
        /// </summary>
        private readonly ComboBox cboDupe = new ComboBox();   // patokan dupe-nya
        private readonly TextBox txtLokal = new TextBox();

        // --- angka-angka rekap ---
        private sealed class Baris
        {
            /// <summary>
            /// One log QSO with its derived fields. Muat fills the fields that never change, and
            /// Hitung rewrites Dupe, Pfx, Ca and Status on every recount.
            /// </summary>
            public int Nr;
            public DateTime Waktu;
            public string Tanggal = "", Jam = "", Callsign = "", Dasar = "", Band = "", Mode = "";
            public string Nama = "", Kota = "", Provinsi = "", Pfx = "", Ca = "";
            public bool Dupe;
            /// <summary>
            /// Hitung sets the priority: DUPE wins, then DX when no Indonesian prefix matched, then
            /// SAMA when the normalized city equals LOKAL SAYA, else LAIN.
            /// </summary>
            public string Status = "";     // DUPE / DX / SAMA / LAIN
            public Qso Sumber;
        }
        /// <summary>
        /// Maps each counter key, such as "all", "p:YB" or "ca:3", to the label that shows its
        /// number. Pilih reaches the clickable panel through the label's Parent.
        /// </summary>
        private readonly Dictionary<string, Label> angka = new Dictionary<string, Label>();
        private readonly FlowLayoutPanel chipBand = new FlowLayoutPanel();
        private readonly FlowLayoutPanel chipMode = new FlowLayoutPanel();
        private readonly Label lblLokalInfo = new Label();
        private readonly Label lblDaftar = new Label();
        private readonly DataGridView dgv = new DataGridView();
        private readonly Label lblStatus = new Label();

        /// <summary>
        /// Every loaded QSO, sorted by UTC time and then by number. Hitung never changes its
        /// membership.
        /// </summary>
        private List<Baris> semua = new List<Baris>();
        /// <summary>
        /// The rows from semua that pass the current filters, in time order. Counters, grid, chips
        /// and CSV export all read from this list.
        /// </summary>
        private readonly List<Baris> rows = new List<Baris>();
        private string namaKegiatan = "";
        private string stasiun = "";
        private string pilihan = "all";     // "all"; "dupe"; "same"; "other"; "valid"; "ucall"; "p:YB"; "ca:0"; "b:40M"; "m:SSB"; "dx"; "unk"

        /// <summary>
        /// The status colors are shared by the counter labels and by the Status cells in
        /// DgvCellFormatting.
        /// </summary>
        private readonly Color Tua = Theme.Text;
        private readonly Color WarnaPilih = Color.FromArgb(255, 236, 179);
        private readonly Color WarnaDupe = Color.FromArgb(192, 57, 43);
        private readonly Color WarnaSama = Color.FromArgb(30, 132, 73);
        private readonly Color WarnaLain = Color.FromArgb(202, 111, 30);
        private readonly Color WarnaDx   = Color.FromArgb(125, 60, 152);
        // Dipakai ulang tiap hitung ulang / format sel, bukan dibuat baru.
        private readonly Font FontChip = new Font("Segoe UI", 9f, FontStyle.Bold);
        private readonly Font FontStatus = new Font("Segoe UI", 8.25f, FontStyle.Bold);

        /// <summary>
        /// Builds the layout, styles it and loads the data at once, so the form is filled before it
        /// is shown.
        /// </summary>
        public RekapForm(LogFile logFile, UdcContest contest)
        {
            Text = "Rekap Log";
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(960, 690);
            MinimumSize = new Size(900, 600);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9.75f);

            // GayaTabel runs after Theme.Apply, so its grid colors override anything Theme.Apply
            // sets on the same properties.
            SusunTampilan();
            Theme.Apply(this);
            GayaTabel();
            Muat(logFile, contest);
        }

        /// <summary>
        /// Adds a bold titled group straight to the form. The leading spaces in the title pad it
        /// away from the frame edge.
        /// </summary>
        private GroupBox BuatPanel(string judul, int x, int y, int w, int h)
        {
            var g = new GroupBox { Text = "  " + judul, Location = new Point(x, y), Size = new Size(w, h),
                                   Font = new Font(Font, FontStyle.Bold) };
            Controls.Add(g);
            return g;
        }
        /// <summary>
        /// Places a small bold caption above a filter control inside the given parent.
        /// </summary>
        private void LabelKecil(Control parent, string teks, int x, int y)
        {
            parent.Controls.Add(new Label { Text = teks, Location = new Point(x, y), AutoSize = true,
                Font = new Font("Segoe UI", 8.25f, FontStyle.Bold), ForeColor = Tua });
        }

        /// <summary>
        /// Lays out everything with fixed pixel positions, since AutoScaleMode is None. The
        /// vertical cursor y moves down through the filter, counter, chip and list areas, and
        /// anchors let the wide panels and the grid stretch with the form.
        /// </summary>
        private void SusunTampilan()
        {
            // ---- filter ----
            grpF = BuatPanel("Rekap Log", 12, 8, 936, 96);
            grpF.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            LabelKecil(grpF, "DARI TANGGAL", 10, 24);
            dtpDari.Location = new Point(10, 42); dtpDari.Width = 120; dtpDari.Format = DateTimePickerFormat.Custom;
            // A checkbox on the picker lets the user turn each date limit on and off separately.
            dtpDari.CustomFormat = "yyyy-MM-dd"; dtpDari.ShowCheckBox = true; dtpDari.Checked = false;
            grpF.Controls.Add(dtpDari);

            LabelKecil(grpF, "SAMPAI", 138, 24);
            dtpSampai.Location = new Point(138, 42); dtpSampai.Width = 120; dtpSampai.Format = DateTimePickerFormat.Custom;
            dtpSampai.CustomFormat = "yyyy-MM-dd"; dtpSampai.ShowCheckBox = true; dtpSampai.Checked = false;
            grpF.Controls.Add(dtpSampai);

            LabelKecil(grpF, "BAND", 266, 24);
            cboBand.Location = new Point(266, 42); cboBand.Width = 100; cboBand.DropDownStyle = ComboBoxStyle.DropDownList;
            grpF.Controls.Add(cboBand);

            LabelKecil(grpF, "MODE", 374, 24);
            cboMode.Location = new Point(374, 42); cboMode.Width = 100; cboMode.DropDownStyle = ComboBoxStyle.DropDownList;
            grpF.Controls.Add(cboMode);

            LabelKecil(grpF, "HITUNG DUPE JIKA SAMA", 482, 24);
            cboDupe.Location = new Point(482, 42); cboDupe.Width = 166; cboDupe.DropDownStyle = ComboBoxStyle.DropDownList;
            // The order of these items must match the switch in Hitung, which reads SelectedIndex
            // rather than the text.
            cboDupe.Items.AddRange(new object[] { "Sesuai aturan contest", "Callsign + Band", "Callsign + Band + Mode", "Callsign saja", "Callsign + Tanggal" });
            cboDupe.SelectedIndex = 0;
            grpF.Controls.Add(cboDupe);

            LabelKecil(grpF, "LOKAL SAYA (KOTA/KAB)", 656, 24);
            txtLokal.Location = new Point(656, 42); txtLokal.Width = 142; txtLokal.CharacterCasing = CharacterCasing.Upper;
            grpF.Controls.Add(txtLokal);

            // Gives the input controls a larger font than the bold captions above them.
            foreach (Control c in new Control[] { dtpDari, dtpSampai, cboBand, cboMode, cboDupe, txtLokal })
                c.Font = new Font("Segoe UI", 9.75f);

            // The quick range buttons sit in two rows of two at the right edge of the filter panel
            // and stay there when the form widens.
            int bx = 806;
            var bSemua    = Btn("Semua",     bx,      14, 58);
            var bHari     = Btn("Hari ini",  bx + 62, 14, 62);
            var b7        = Btn("7 hari",    bx,      44, 58);
            var bBulan    = Btn("Bulan ini", bx + 62, 44, 62);
            foreach (var b in new[] { bSemua, bHari, b7, bBulan })
            {
                b.Font = new Font("Segoe UI", 8.25f, FontStyle.Bold);
                b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                grpF.Controls.Add(b);
            }
            bSemua.Click += (s, ev) => Rentang("semua");
            bHari.Click += (s, ev) => Rentang("hari");
            b7.Click += (s, ev) => Rentang("7");
            bBulan.Click += (s, ev) => Rentang("bulan");

            var tip = new ToolTip();
            tip.SetToolTip(dtpDari, "Centang kotak kecil untuk memakai batas tanggal (UTC)");
            tip.SetToolTip(dtpSampai, "Centang kotak kecil untuk memakai batas tanggal (UTC)");
            tip.SetToolTip(txtLokal, "QSO dengan kota/kab yang sama dihitung \"Lokal sama\" (KOTA CILEGON = CILEGON)");
            tip.SetToolTip(cboDupe, "\"Sesuai aturan contest\" = DupeType di file UDC");

            // Each filter change recounts at once, unless memuat is set.
            dtpDari.ValueChanged += (s, ev) => Hitung();
            dtpSampai.ValueChanged += (s, ev) => Hitung();
            cboBand.SelectedIndexChanged += (s, ev) => Hitung();
            cboMode.SelectedIndexChanged += (s, ev) => Hitung();
            cboDupe.SelectedIndexChanged += (s, ev) => Hitung();
            // LOKAL SAYA recounts only when focus leaves the box or Enter is pressed, not on every
            // keystroke. SuppressKeyPress keeps the Enter key from reaching the text box.
            txtLokal.Leave += (s, ev) => Hitung();
            txtLokal.KeyDown += (s, ev) => { if (ev.KeyCode == Keys.Return) { ev.SuppressKeyPress = true; Hitung(); } };

            // ---- angka ----
            int y = 112;
            // Each BarisAngka call adds one clickable row and moves gy down. Large rows step by 28
            // and small rows by 24, with a few extra pixels before the small rows.
            var grp1 = BuatPanel("Jumlah QSO", 12, y, 300, 226);
            int gy = 24;
            BarisAngka(grp1, "all", "Jumlah QSO (Total)", gy, true, Tua); gy += 28;
            BarisAngka(grp1, "dupe", "Jumlah QSO (DUPE)", gy, true, WarnaDupe); gy += 28;
            BarisAngka(grp1, "same", "Jumlah QSO (Lokal sama)", gy, true, WarnaSama); gy += 28;
            BarisAngka(grp1, "other", "Jumlah QSO (Lokal lain)", gy, true, WarnaLain); gy += 30;
            BarisAngka(grp1, "valid", "QSO valid (tanpa dupe)", gy, false, Tua); gy += 24;
            BarisAngka(grp1, "dx", "DX / luar negeri", gy, false, WarnaDx); gy += 24;
            BarisAngka(grp1, "unk", "Kota belum diketahui", gy, false, Tua);

            var grp2 = BuatPanel("Jumlah PFX", 320, y, 250, 226);
            gy = 24;
            BarisAngka(grp2, "p:YB", "Jumlah PFX (YB/YE)", gy, true, Tua); gy += 28;
            BarisAngka(grp2, "p:YC", "(YC/YF)", gy, true, Tua); gy += 28;
            BarisAngka(grp2, "p:YD", "(YD/YG)", gy, true, Tua); gy += 28;
            BarisAngka(grp2, "p:YH", "(YH)", gy, true, Tua); gy += 30;
            BarisAngka(grp2, "ucall", "Callsign unik", gy, false, Tua);

            var grp3 = BuatPanel("Jumlah CA (Call Area)", 578, y, 370, 226);
            grp3.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Two columns of five rows each: the left column holds CA 0 to 4 and the right column
            // CA 5 to 9, side by side at the same height.
            for (int i = 0; i <= 4; i++)
            {
                BarisAngka(grp3, "ca:" + i, i == 0 ? "Jumlah CA 0" : "CA " + i, 24 + i * 28, true, Tua, 10, 165);
                BarisAngka(grp3, "ca:" + (i + 5), "CA " + (i + 5), 24 + i * 28, true, Tua, 190, 165);
            }
            // The info text sits below the fifth CA row (24 + 4*28 + 26 = 162 px).
            lblLokalInfo.Location = new Point(10, 172); lblLokalInfo.Size = new Size(350, 46);
            lblLokalInfo.Font = new Font("Segoe UI", 8.25f); lblLokalInfo.ForeColor = Tua;
            grp3.Controls.Add(lblLokalInfo);

            y += 234;
            // The chip strips do not wrap or scroll, so chips that exceed the 455 px width are cut
            // off.
            var grpB = BuatPanel("Per band  /  per mode (QSO valid)", 12, y, 936, 62);
            grpB.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            chipBand.Location = new Point(10, 22); chipBand.Size = new Size(455, 34);
            chipMode.Location = new Point(470, 22); chipMode.Size = new Size(455, 34);
            chipMode.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            foreach (var f in new[] { chipBand, chipMode })
            {
                f.WrapContents = false; f.AutoScroll = false; f.BackColor = Color.Transparent;
                grpB.Controls.Add(f);
            }

            // ---- daftar QSO ----
            y += 70;
            lblDaftar.Location = new Point(14, y); lblDaftar.AutoSize = true;
            lblDaftar.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            lblDaftar.Cursor = Cursors.Hand;
            lblDaftar.Click += (s, ev) => Pilih("all");
            Controls.Add(lblDaftar);

            // The buttons are placed right to left from the close button, each 6 px from the next,
            // so they keep their spacing when anchored to the right.
            var bTutup = Btn("Tutup", 868, y - 4, 80);
            var bExport = Btn("Ekspor CSV", bTutup.Left - 6 - 100, y - 4, 100);
            var bSalin = Btn("Salin Rekap", bExport.Left - 6 - 105, y - 4, 105);
            foreach (var b in new[] { bSalin, bExport, bTutup })
            {
                b.Height = 28; b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                Controls.Add(b);
            }
            bSalin.Font = new Font(Font, FontStyle.Bold);
            bTutup.Click += (s, ev) => Close();
            bExport.Click += (s, ev) => EksporCsv();
            bSalin.Click += (s, ev) => SalinRekap();
            tip.SetToolTip(bSalin, "Salin rekap untuk WhatsApp / Telegram");

            y += 28;
            // The grid fills the space down to 30 px above the bottom edge and leaves room for the
            // status line below it.
            dgv.Location = new Point(12, y); dgv.Size = new Size(936, ClientSize.Height - y - 30);
            dgv.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            dgv.AutoGenerateColumns = false;
            dgv.Columns.Add(Kol("No", "#", 40, true));
            dgv.Columns.Add(Kol("Tgl", "Tanggal", 90, true));
            dgv.Columns.Add(Kol("Jam", "UTC", 55, true));
            dgv.Columns.Add(Kol("Call", "Callsign", 95, true));
            dgv.Columns.Add(Kol("Band", "Band", 55, true));
            dgv.Columns.Add(Kol("Mode", "Mode", 55, true));
            dgv.Columns.Add(Kol("Nama", "Nama", 0, false));
            dgv.Columns.Add(Kol("Kota", "Kota / Kab", 0, false));
            dgv.Columns.Add(Kol("Pfx", "PFX", 55, true));
            dgv.Columns.Add(Kol("Ca", "CA", 35, true));
            dgv.Columns.Add(Kol("Status", "Status", 95, true));
            dgv.Columns["Call"].DefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            dgv.Columns["Nama"].FillWeight = 160;
            dgv.Columns["Kota"].FillWeight = 110;
            dgv.CellFormatting += DgvCellFormatting;
            Controls.Add(dgv);

            lblStatus.AutoSize = true;
            // The status line doubles as the feedback area for copy and export.
            lblStatus.Location = new Point(14, ClientSize.Height - 22);
            lblStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            lblStatus.Font = new Font("Segoe UI", 8.25f, FontStyle.Italic);
            lblStatus.Text = "Klik angka mana saja untuk melihat daftar QSO-nya. PFX, CA dan lokal dihitung dari QSO valid (tanpa dupe).";
            Controls.Add(lblStatus);
        }

        /// <summary>
        /// A plain button with a fixed height of 26. Callers adjust the font, height and anchor
        /// afterwards.
        /// </summary>
        private static Button Btn(string teks, int x, int y, int w) =>
            new Button { Text = teks, Location = new Point(x, y), Size = new Size(w, 26) };

        /// <summary>
        /// Makes the grid read-only with full-row selection and sets the theme colors for headers,
        /// rows and alternating rows.
        /// </summary>
        private void GayaTabel()
        {
            dgv.AllowUserToAddRows = false;
            dgv.AllowUserToDeleteRows = false;
            dgv.AllowUserToResizeRows = false;
            dgv.ReadOnly = true;
            dgv.RowHeadersVisible = false;
            dgv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgv.BorderStyle = BorderStyle.FixedSingle;
            dgv.BackgroundColor = Theme.BlueList;
            dgv.GridColor = Color.FromArgb(200, 214, 228);
            dgv.EnableHeadersVisualStyles = false;
            dgv.ColumnHeadersDefaultCellStyle.BackColor = Theme.GrayDark;
            dgv.ColumnHeadersDefaultCellStyle.ForeColor = Theme.Text;
            dgv.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            dgv.ColumnHeadersHeight = 28;
            dgv.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            dgv.DefaultCellStyle.BackColor = Theme.BlueList;
            dgv.DefaultCellStyle.ForeColor = Theme.Text;
            dgv.DefaultCellStyle.SelectionBackColor = Color.FromArgb(170, 208, 238);
            dgv.DefaultCellStyle.SelectionForeColor = Theme.Text;
            dgv.AlternatingRowsDefaultCellStyle.BackColor = Theme.BlueAlt;
            dgv.RowTemplate.Height = 24;
            lblDaftar.ForeColor = Theme.Text;
            lblStatus.ForeColor = Color.DimGray;
        }

        /// <summary>
        /// A fixed column (tetap) keeps the given width. Otherwise the column fills the remaining
        /// space, at least 80 px wide, in proportion to its FillWeight.
        /// </summary>
        private static DataGridViewTextBoxColumn Kol(string nama, string judul, int lebar, bool tetap)
        {
            var c = new DataGridViewTextBoxColumn { Name = nama, HeaderText = judul, SortMode = DataGridViewColumnSortMode.NotSortable };
            if (tetap) { c.AutoSizeMode = DataGridViewAutoSizeColumnMode.None; c.Width = lebar; }
            else { c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; c.MinimumWidth = 80; }
            return c;
        }

        /// <summary>Satu baris angka: judul di kiri, nilainya di kanan. Seluruh area bisa diklik.</summary>
        private void BarisAngka(Control parent, string kunci, string judul, int y, bool besar, Color warna, int x = 10, int lebar = 0)
        {
            // A width of 0 means the row spans the parent's width minus a 10 px margin on each
            // side.
            if (lebar == 0) lebar = parent.Width - 20;
            var kot = new Panel
            {
                Location = new Point(x, y), Size = new Size(lebar, besar ? 26 : 22),
                Cursor = Cursors.Hand, BackColor = Color.Transparent, Tag = kunci
            };
            var ket = new Label
            {
                Text = judul, AutoSize = true, Location = new Point(4, besar ? 4 : 3),
                Font = new Font("Segoe UI", besar ? 9.75f : 8.75f), ForeColor = besar ? Tua : Color.FromArgb(90, 105, 125),
                Cursor = Cursors.Hand
            };
            var nilai = new Label
            {
                Text = "0", AutoSize = false, Size = new Size(70, kot.Height),
                Location = new Point(lebar - 74, 0), TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Consolas", besar ? 13f : 10.5f, FontStyle.Bold), ForeColor = warna, Cursor = Cursors.Hand
            };
            kot.Controls.Add(ket);
            kot.Controls.Add(nilai);
            parent.Controls.Add(kot);
            // The key becomes the link between SetAngka, Pilih and SalinRekap. Reusing a key
            // replaces the earlier label in the map.
            angka[kunci] = nilai;
            // A click on the panel, the caption or the number all select the same key, so the
            // whole row acts as one button.
            EventHandler klik = (s, ev) => Pilih(kunci);
            foreach (Control c in new Control[] { kot, ket, nilai }) c.Click += klik;
        }

        // ---- isi data ----
        public void Muat(LogFile logFile, UdcContest contest)
        {
            // Can be called again with another log. The filters are kept, and the band and mode
            // choices are restored by name where they still exist.
            log = logFile ?? new LogFile();
            udc = contest ?? UdcContest.General();
            namaKegiatan = log.Header.DisplayName ?? "";
            stasiun = (AppSettings.MyCall ?? "").ToUpperInvariant();
            Text = "Rekap Log - " + namaKegiatan;
            grpF.Text = "  Rekap Log  -  " + namaKegiatan + "  (" + stasiun + ")";

            // Rows with an empty callsign are skipped. Dasar is the form used for dupe keys, the
            // prefix and callbook lookups.
            semua = new List<Baris>();
            foreach (var q in log.Qsos)
            {
                var b = new Baris();
                b.Callsign = (q.Call ?? "").ToUpperInvariant();
                if (b.Callsign.Length == 0) continue;
                b.Sumber = q;
                b.Nr = q.Nr;
                b.Waktu = q.TimeUtc;
                // The city typed in the log takes precedence. The callbook only fills an empty
                // city and always supplies the province when an entry is found.
                b.Dasar = PetaGeo.CallDasar(b.Callsign);
                b.Tanggal = q.TimeUtc.ToString("yyyy-MM-dd");
                b.Jam = q.TimeUtc.ToString("HH:mm");
                b.Band = q.Band ?? "";
                b.Mode = (q.Mode ?? "").ToUpperInvariant();
                b.Nama = q.Name ?? "";
                b.Kota = q.Qth ?? "";
                var info = CallsignDb.Find(b.Dasar);
                if (info != null)
                {
                    if (b.Kota.Length == 0) b.Kota = info.Qth;   // kota dari callbook kalau log-nya kosong
                    b.Provinsi = info.Province;
                }
                semua.Add(b);
            }
            // The time order is what makes the first QSO of a duplicate pair the valid one in
            // Hitung. When times tie, Nr breaks the tie.
            semua = semua.OrderBy(a => a.Waktu).ThenBy(a => a.Nr).ToList();

            // The combo boxes are cleared and refilled below, which fires SelectedIndexChanged,
            // and memuat keeps those events from recounting halfway.
            memuat = true;
            // Index 0 is the "all" entry, so only a real band or mode choice is remembered, as
            // text.
            string b0 = cboBand.SelectedIndex > 0 ? cboBand.SelectedItem.ToString() : "";
            string m0 = cboMode.SelectedIndex > 0 ? cboMode.SelectedItem.ToString() : "";
            cboBand.Items.Clear(); cboBand.Items.Add("Semua band");
            foreach (var bnd in semua.Select(q => q.Band).Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(PetaGeo.UrutBand))
                cboBand.Items.Add(bnd);
            // IndexOf returns -1 when the old band is no longer in the log, and Math.Max then
            // falls back to "Semua band".
            cboBand.SelectedIndex = Math.Max(0, cboBand.Items.IndexOf(b0));

            cboMode.Items.Clear(); cboMode.Items.Add("Semua mode");
            foreach (var md in semua.Select(q => q.Mode).Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v))
                cboMode.Items.Add(md);
            cboMode.SelectedIndex = Math.Max(0, cboMode.Items.IndexOf(m0));

            // Only an empty box is filled from the station's own callbook entry, so a city the
            // user typed survives a reload.
            if (txtLokal.Text.Trim().Length == 0)   // kota/kab stasiun sendiri dari callbook
            {
                var me = CallsignDb.Find(PetaGeo.CallDasar(stasiun));
                txtLokal.Text = NormKota(me != null ? me.Qth : "");
            }
            // A single recount runs after all filters are rebuilt.
            memuat = false;
            Hitung();
        }

        /// <summary>
        /// Sets both date pickers to a preset range in UTC, with memuat set so the several picker
        /// changes lead to one recount.
        /// </summary>
        private void Rentang(string jenis)
        {
            DateTime hari = DateTime.UtcNow.Date;
            memuat = true;
            switch (jenis)
            {
                case "semua": dtpDari.Checked = false; dtpSampai.Checked = false; break;
                case "hari": dtpDari.Value = hari; dtpSampai.Value = hari; dtpDari.Checked = true; dtpSampai.Checked = true; break;
                // Today plus the six days before it is seven calendar days, both ends included.
                case "7": dtpDari.Value = hari.AddDays(-6); dtpSampai.Value = hari; dtpDari.Checked = true; dtpSampai.Checked = true; break;
                case "bulan": dtpDari.Value = new DateTime(hari.Year, hari.Month, 1); dtpSampai.Value = hari; dtpDari.Checked = true; dtpSampai.Checked = true; break;
            }
            memuat = false;
            Hitung();
        }

        /// <summary>
        /// Recalculates everything for the current filters. The row list is rebuilt and the Dupe
        /// and Status of each row are rewritten, so the results depend on the filters as well as
        /// the log.
        /// </summary>
        private void Hitung()
        {
            // Before Muat the combo boxes are empty. The picker and combo events that fire during
            // the layout build reach this method and stop here.
            if (memuat || cboBand.Items.Count == 0 || cboMode.Items.Count == 0) return;
            // The filter dates use the same yyyy-MM-dd form as Baris.Tanggal, so an ordinal string
            // compare orders them by date.
            string dari = dtpDari.Checked ? dtpDari.Value.ToString("yyyy-MM-dd") : "";
            string sampai = dtpSampai.Checked ? dtpSampai.Value.ToString("yyyy-MM-dd") : "";
            string band = cboBand.SelectedIndex > 0 ? cboBand.SelectedItem.ToString() : "";
            string mode = cboMode.SelectedIndex > 0 ? cboMode.SelectedItem.ToString() : "";
            // Math.Max guards against SelectedIndex being -1 when nothing is chosen, which then
            // counts as index 0, the contest rule.
            int dupeMode = Math.Max(0, cboDupe.SelectedIndex);
            string lokalSaya = NormKota(txtLokal.Text);

            // A new engine on every recount, so its dupe key follows the current contest
            // definition.
            var engine = new ContestEngine(udc);
            rows.Clear();
            // Holds the dupe keys already seen in this pass. Only rows that pass the filters are
            // added, so a QSO hidden by a date or band filter cannot make a later one a dupe.
            var sudah = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var q in semua)
            {
                // Rows outside the date range are dropped before dupe checking. Example: from
                // 2024-01-05, a row dated 2024-01-04 compares below it and is skipped.
                if (dari.Length > 0 && string.CompareOrdinal(q.Tanggal, dari) < 0) continue;
                if (sampai.Length > 0 && string.CompareOrdinal(q.Tanggal, sampai) > 0) continue;
                if (band.Length > 0 && !string.Equals(q.Band, band, StringComparison.OrdinalIgnoreCase)) continue;
                if (mode.Length > 0 && !string.Equals(q.Mode, mode, StringComparison.OrdinalIgnoreCase)) continue;

                string kunci;
                // Index 1, "Callsign + Band", is handled by the default branch. Example with key
                // 1: YB1ABC on 40M at 01:00 and again on 40M SSB at 02:00 gives the same key
                // YB1ABC|40M, so the second is a dupe.
                switch (dupeMode)
                {
                    case 0: kunci = engine.DupeKey(q.Dasar, q.Band.ToUpperInvariant(), q.Mode); break;
                    case 2: kunci = q.Dasar + "|" + q.Band.ToUpperInvariant() + "|" + q.Mode; break;
                    case 3: kunci = q.Dasar; break;
                    case 4: kunci = q.Dasar + "|" + q.Tanggal; break;
                    default: kunci = q.Dasar + "|" + q.Band.ToUpperInvariant(); break;
                }
                // HashSet.Add returns false for a key it already holds, so the first QSO in time
                // order stays valid and each repeat becomes a dupe.
                q.Dupe = !sudah.Add(kunci);

                // The prefix and CA are set for every row, dupes included, and the status test
                // below depends on Pfx.
                InfoIndonesia(q);
                // Dupes never get SAMA, LAIN or DX, so the "same", "other" and "dx" counts below
                // cover only non-dupe rows, even though they are taken from all rows.
                if (q.Dupe) q.Status = "DUPE";
                else if (q.Pfx.Length == 0) q.Status = "DX";           // bukan Indonesia
                else if (lokalSaya.Length > 0 && NormKota(q.Kota) == lokalSaya) q.Status = "SAMA";
                else q.Status = "LAIN";
                rows.Add(q);
            }

            var valid = rows.Where(r => !r.Dupe).ToList();

            // ---- angka ----
            SetAngka("all", rows.Count);
            // The total includes dupes, and the valid count excludes them, so total = dupe +
            // valid.
            SetAngka("dupe", rows.Count(r => r.Dupe));
            SetAngka("same", rows.Count(r => r.Status == "SAMA"));
            SetAngka("other", rows.Count(r => r.Status == "LAIN"));
            SetAngka("valid", valid.Count);
            SetAngka("dx", rows.Count(r => r.Status == "DX"));
            // Only Indonesian rows with no city, either from the log or from the callbook, count
            // as unknown. DX rows are left out.
            SetAngka("unk", valid.Count(r => r.Pfx.Length > 0 && r.Kota.Length == 0));

            foreach (var p in new[] { "YB", "YC", "YD", "YH" })
                SetAngka("p:" + p, valid.Count(r => r.Pfx == p));
            // Unique callsigns are counted by Dasar, so two QSOs whose callsigns reduce to the
            // same Dasar count once.
            SetAngka("ucall", valid.Select(r => r.Dasar).Distinct(StringComparer.OrdinalIgnoreCase).Count());
            // A CA is counted only for rows with a prefix. The ten counts add up to the sum of the
            // PFX counts.
            for (int i = 0; i <= 9; i++)
            {
                string d = i.ToString();
                SetAngka("ca:" + i, valid.Count(r => r.Pfx.Length > 0 && r.Ca == d));
            }

            // Band chips follow the band order from PetaGeo.UrutBand. Mode chips are ordered by
            // QSO count, the busiest first.
            IsiChip(chipBand, "b:", valid.GroupBy(r => r.Band).OrderBy(g => PetaGeo.UrutBand(g.Key)));
            IsiChip(chipMode, "m:", valid.GroupBy(r => r.Mode).OrderByDescending(g => g.Count()));

            lblLokalInfo.Text = lokalSaya.Length > 0
                ? "Lokal saya: " + lokalSaya + "  -  QSO dengan stasiun dari kota/kab yang sama dihitung \"Lokal sama\"."
                : "Isi \"Lokal saya\" supaya Lokal sama / lain bisa dihitung.";

            // The current selection is kept when its counter exists. A band or mode key is kept
            // even if its chip is gone, which then lists 0 QSOs. Any other key resets to "all".
            Pilih(angka.ContainsKey(pilihan) || pilihan.StartsWith("b:") || pilihan.StartsWith("m:") ? pilihan : "all");
        }

        /// <summary>
        /// Keys without a registered label are ignored.
        /// </summary>
        private void SetAngka(string kunci, int n)
        {
            Label lbl;
            if (angka.TryGetValue(kunci, out lbl)) lbl.Text = n.ToString();
        }

        /// <summary>
        /// Rebuilds one strip with one button per group, labelled with the group name and its
        /// number of QSOs. Clicking a button selects "b:" or "m:" plus the group name.
        /// </summary>
        private void IsiChip(FlowLayoutPanel f, string awalan, IEnumerable<IGrouping<string, Baris>> grup)
        {
            f.SuspendLayout();
            // A recount can run inside a chip's own click (LOKAL SAYA's Leave), so old chips are
            // only taken off the strip here and disposed at the following recount.
            foreach (var c in f.Tag as Control[] ?? new Control[0]) c.Dispose();
            // Tag holds the chips removed in this call until the next call disposes them.
            f.Tag = f.Controls.Cast<Control>().ToArray();
            f.Controls.Clear();
            foreach (var g in grup)
            {
                string kunci = awalan + g.Key;
                var b = new Button();
                b.Text = (g.Key.Length == 0 ? "-" : g.Key) + "  " + g.Count();
                b.AutoSize = true;
                b.Height = 26;
                b.Margin = new Padding(0, 0, 6, 0);
                b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderColor = Theme.ButtonBorder;
                b.BackColor = Theme.Button;
                b.ForeColor = Theme.Text;
                b.Font = FontChip;
                b.Click += (s, ev) => Pilih(kunci);
                f.Controls.Add(b);
            }
            // An empty strip gets a "-" label, so the area never looks blank.
            if (f.Controls.Count == 0)
                f.Controls.Add(new Label { Text = "-", AutoSize = true, ForeColor = Tua });
            f.ResumeLayout();
        }

        /// <summary>
        /// Remembers the key, highlights its counter, refills the grid with the matching filtered
        /// rows numbered from 1, and sets the list heading.
        /// </summary>
        private void Pilih(string kunci)
        {
            pilihan = kunci;
            // Only the counter for the chosen key is highlighted, and "all" is never highlighted.
            // Chip keys match no counter, so every counter is cleared for them.
            foreach (var kv in angka)
                kv.Value.Parent.BackColor = (kv.Key == kunci && kunci != "all") ? WarnaPilih : Color.Transparent;

            IEnumerable<Baris> d = rows.Where(r => Cocok(r, kunci));
            if (kunci == "ucall")   // Callsign unik: yang pertama muncul saja
            {
                var sudah = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The HashSet is captured by a lazy filter, so ToList runs it exactly once.
                // Running it again would find every Dasar already in the set and return nothing.
                // Because rows are time sorted, the earliest QSO per Dasar is kept.
                d = d.Where(r => sudah.Add(r.Dasar)).ToList();
            }
            var l = d.ToList();
            dgv.SuspendLayout();
            dgv.Rows.Clear();
            int n = 0;
            foreach (var q in l)
            {
                n++;
                // The city column falls back to the province, then to "?" for an Indonesian
                // station with neither, and stays empty for DX.
                dgv.Rows.Add(n, q.Tanggal, q.Jam, q.Callsign, q.Band, q.Mode, q.Nama,
                    q.Kota.Length > 0 ? q.Kota : (q.Provinsi.Length > 0 ? q.Provinsi : (q.Pfx.Length > 0 ? "?" : "")),
                    NamaPfx(q.Pfx), q.Pfx.Length > 0 ? q.Ca : "", NamaStatus(q.Status));
            }
            dgv.ResumeLayout();
            // The heading doubles as a reset: clicking it selects "all".
            lblDaftar.Text = "DAFTAR QSO  -  " + JudulPilihan(kunci) + ": " + l.Count + " QSO"
                + (kunci != "all" ? "   (klik di sini untuk semua)" : "");
        }

        /// <summary>
        /// Decides whether a row belongs to a counter or chip key. Fixed keys are handled by name,
        /// and prefixed keys are split at the colon into a type and a value.
        /// </summary>
        private static bool Cocok(Baris r, string k)
        {
            switch (k)
            {
                case "all": return true;
                case "dupe": return r.Dupe;
                case "same": return r.Status == "SAMA";
                case "other": return r.Status == "LAIN";
                case "valid": return !r.Dupe;
                // Uniqueness is not decided here. Pilih removes repeat callsigns after this
                // filter.
                case "ucall": return !r.Dupe;
                case "dx": return r.Status == "DX";
                case "unk": return !r.Dupe && r.Pfx.Length > 0 && r.Kota.Length == 0;
                default:
                    if (r.Dupe && k != "all") return false;     // angka PFX/CA/band tidak memuat dupe
                    int tanda = k.IndexOf(':');
                    // A key without a colon, or with an unknown type, matches every non-dupe row.
                    if (tanda < 0) return true;
                    string t1 = k.Substring(0, tanda), t2 = k.Substring(tanda + 1);
                    switch (t1)
                    {
                        case "p": return r.Pfx == t2;
                        case "ca": return r.Pfx.Length > 0 && r.Ca == t2;
                        case "b": return string.Equals(r.Band, t2, StringComparison.OrdinalIgnoreCase);
                        case "m": return string.Equals(r.Mode, t2, StringComparison.OrdinalIgnoreCase);
                    }
                    return true;
            }
        }

        /// <summary>
        /// Turns a key into the heading text, for example "p:YC" into "PFX YC/YF" and "b:40M" into
        /// "Band 40M".
        /// </summary>
        private static string JudulPilihan(string k)
        {
            switch (k)
            {
                case "all": return "Semua QSO";
                case "dupe": return "DUPE";
                case "same": return "Lokal sama";
                case "other": return "Lokal lain";
                case "valid": return "QSO valid";
                case "dx": return "DX";
                case "unk": return "Kota belum diketahui";
                case "ucall": return "Callsign unik";
            }
            int tanda = k.IndexOf(':');
            if (tanda < 0) return k;
            string t1 = k.Substring(0, tanda), t2 = k.Substring(tanda + 1);
            switch (t1)
            {
                case "p": return "PFX " + NamaPfx(t2);
                case "ca": return "CA " + t2;
                case "b": return "Band " + t2;
                case "m": return "Mode " + t2;
            }
            return k;
        }

        /// <summary>
        /// Colors only the Status column, based on the display text from NamaStatus, so it compares
        /// "LOKAL SAMA" rather than "SAMA".
        /// </summary>
        private void DgvCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // A negative row index is the header row.
            if (e.RowIndex < 0 || dgv.Columns[e.ColumnIndex].Name != "Status") return;
            string s = Convert.ToString(e.Value);
            e.CellStyle.Font = FontStatus;
            switch (s)
            {
                case "DUPE": e.CellStyle.ForeColor = WarnaDupe; break;
                case "LOKAL SAMA": e.CellStyle.ForeColor = WarnaSama; break;
                case "LOKAL LAIN": e.CellStyle.ForeColor = WarnaLain; break;
                case "DX": e.CellStyle.ForeColor = WarnaDx; break;
            }
            // A dupe row also gets a muted text color for all its cells, so it stands apart from
            // the valid rows.
            if (s == "DUPE") dgv.Rows[e.RowIndex].DefaultCellStyle.ForeColor = Color.FromArgb(150, 130, 110);
        }

        // ---- aksi ----
        private string Periode()
        {
            // A date limit that is off shows as "...". Equal dates collapse to one date, and
            // otherwise the period reads "from s/d to".
            if (!dtpDari.Checked && !dtpSampai.Checked) return "Semua";
            string a = dtpDari.Checked ? dtpDari.Value.ToString("dd/MM/yyyy") : "...";
            string b = dtpSampai.Checked ? dtpSampai.Value.ToString("dd/MM/yyyy") : "...";
            return a == b ? a : a + " s/d " + b;
        }

        /// <summary>
        /// Builds a plain-text summary from the counter labels as shown, so it reflects the last
        /// recount, and puts it on the clipboard.
        /// </summary>
        private void SalinRekap()
        {
            // A key with no label reads as "0".
            Func<string, string> a = k => angka.ContainsKey(k) ? angka[k].Text : "0";
            var s = new StringBuilder();
            // Asterisks and underscores around text mark bold and italic in WhatsApp.
            s.AppendLine("*REKAP LOG " + stasiun + "*");
            s.AppendLine("Kegiatan: " + namaKegiatan);
            s.AppendLine("Periode : " + Periode() + (cboBand.SelectedIndex > 0 ? " · " + cboBand.SelectedItem : "")
                                                  + (cboMode.SelectedIndex > 0 ? " · " + cboMode.SelectedItem : ""));
            s.AppendLine("Lokal   : " + (NormKota(txtLokal.Text).Length > 0 ? NormKota(txtLokal.Text) : "-"));
            s.AppendLine();
            s.AppendLine("Jumlah QSO (Total)      : " + a("all"));
            s.AppendLine("Jumlah QSO (DUPE)       : " + a("dupe"));
            s.AppendLine("Jumlah QSO (Lokal sama) : " + a("same"));
            s.AppendLine("Jumlah QSO (Lokal lain) : " + a("other"));
            s.AppendLine("DX / luar negeri        : " + a("dx"));
            s.AppendLine();
            s.AppendLine("PFX YB/YE : " + a("p:YB"));
            s.AppendLine("PFX YC/YF : " + a("p:YC"));
            s.AppendLine("PFX YD/YG : " + a("p:YD"));
            s.AppendLine("PFX YH    : " + a("p:YH"));
            s.AppendLine();
            // PadRight(13) lines up the second column. Example: "CA 0: 12" padded to 13
            // characters, then "CA 5: 3".
            for (int i = 0; i <= 4; i++)
                s.AppendLine(("CA " + i + ": " + a("ca:" + i)).PadRight(13) + "CA " + (i + 5) + ": " + a("ca:" + (i + 5)));
            s.AppendLine();
            s.Append("_SYRENIX Contest Logger_");

            // A clipboard error, for example when another program holds the clipboard, is shown as
            // a warning instead of being thrown.
            try { Clipboard.SetText(s.ToString()); lblStatus.Text = "Rekap disalin. Buka chat WhatsApp / Telegram lalu tekan Ctrl+V untuk menempel."; }
            catch (Exception ex) { MessageBox.Show(this, "Gagal menyalin: " + ex.Message, "Rekap Log", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Writes every row that passes the current filters, dupes included, regardless of which
        /// counter is selected in the grid.
        /// </summary>
        private void EksporCsv()
        {
            using (var d = new SaveFileDialog())
            {
                d.Filter = "CSV (Excel) (*.csv)|*.csv";
                // Each run of characters other than letters, digits, _ and - becomes one
                // underscore. Example: "YB1ABC" and "Kontes Harian" give "YB1ABC_Kontes_Harian".
                string nama = Regex.Replace((stasiun.Length > 0 ? stasiun : "rekap") + "_" + namaKegiatan, "[^A-Za-z0-9_\\-]+", "_");
                d.FileName = "rekap_" + nama + ".csv";
                d.InitialDirectory = AppSettings.LogDir;
                if (d.ShowDialog(this) != DialogResult.OK) return;

                // Each text field is put in quotes with inner quotes doubled, so commas and quotes
                // in names or cities do not break the columns.
                Func<string, string> csv = v => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";
                var s = new StringBuilder();
                s.AppendLine("No,Tanggal,UTC,Callsign,Band,Mode,Nama,Kota,Provinsi,PFX,CA,Status");
                int n = 0;
                // The numbers restart from 1 in export order, and the log's own Nr is not written.
                foreach (var q in rows)
                {
                    n++;
                    s.AppendLine(string.Join(",", new[] { n.ToString(), csv(q.Tanggal), csv(q.Jam), csv(q.Callsign),
                        csv(q.Band), csv(q.Mode), csv(q.Nama), csv(q.Kota), csv(q.Provinsi),
                        csv(NamaPfx(q.Pfx)), csv(q.Pfx.Length > 0 ? q.Ca : ""), csv(NamaStatus(q.Status)) }));
                }
                // UTF8Encoding(true) writes a byte order mark, which lets Excel open the file as
                // UTF-8.
                try { File.WriteAllText(d.FileName, s.ToString(), new UTF8Encoding(true)); lblStatus.Text = "CSV disimpan: " + d.FileName; }
                catch (Exception ex) { MessageBox.Show(this, "Gagal menyimpan CSV: " + ex.Message, "Rekap Log", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }

        // ---- data Indonesia ----
        private static void InfoIndonesia(Baris q)
        {
            // Both fields are reset first, so a row that does not match keeps empty values, and
            // Hitung then treats it as DX.
            q.Pfx = "";
            q.Ca = "";
            // The letter after Y gives the prefix group and the first digit is the default CA. A
            // Dasar that does not start with Y, a letter B to H and a digit gets no prefix.
            var m = Regex.Match(q.Dasar, @"^Y([B-H])(\d)");
            if (!m.Success) return;
            // E, F and G join the groups of B, C and D. H is the only letter left for the default
            // branch.
            switch (m.Groups[1].Value)
            {
                case "B": case "E": q.Pfx = "YB"; break;
                case "C": case "F": q.Pfx = "YC"; break;
                case "D": case "G": q.Pfx = "YD"; break;
                default: q.Pfx = "YH"; break;
            }
            // CA = angka terakhir setelah "/" kalau ada (.../4 -> 4), kalau tidak angka pertama nomornya
            var akhir = Regex.Match(q.Callsign, @"/(\d)$");
            // The suffix is read from the full callsign, not from Dasar. Example: Dasar starting
            // with YC2 and callsign ending in /4 gives PFX YC and CA 4, while plain YB1ABC gives
            // CA 1.
            q.Ca = akhir.Success ? akhir.Groups[1].Value : m.Groups[2].Value;
        }

        /// <summary>
        /// Display names for the prefix groups. An empty or unknown group shows as empty.
        /// </summary>
        private static string NamaPfx(string p)
        {
            switch (p) { case "YB": return "YB/YE"; case "YC": return "YC/YF"; case "YD": return "YD/YG"; case "YH": return "YH"; }
            return "";
        }

        /// <summary>
        /// Expands SAMA and LAIN for display. DUPE and DX pass through unchanged.
        /// </summary>
        private static string NamaStatus(string s)
        {
            switch (s) { case "SAMA": return "LOKAL SAMA"; case "LAIN": return "LOKAL LAIN"; }
            return s;
        }

        /// <summary>Bandingkan kota dengan membuang awalan "KOTA", menyeragamkan "KAB." dan spasi.</summary>
        private static string NormKota(string k)
        {
            // Only the text before the first comma is kept. Example: "Kota Cilegon, Banten"
            // becomes "CILEGON" after the steps below.
            string s = (k ?? "").ToUpperInvariant().Split(',')[0];
            // KAB or KAB. followed by whitespace becomes KABUPATEN, so "Kab. Bengkalis" and
            // "Kabupaten Bengkalis" compare equal.
            s = Regex.Replace(s, @"\bKAB\.?\s+", "KABUPATEN ");
            // Only a leading KOTA followed by whitespace is removed, and the whitespace is then
            // squeezed and trimmed so spacing does not matter.
            s = Regex.Replace(s, @"^\s*KOTA\s+", "");
            s = Regex.Replace(s, @"\s+", " ");
            return s.Trim();
        }
    }
}
