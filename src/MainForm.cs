/*
 * Runs the main window of a contest logger. It builds the menus, status bar, QSO list, entry
 * fields and score panels in code, and turns what the operator types into QSO records in the
 * active LogFile. Every QSO that is logged, edited, deleted or imported goes through RefreshAll,
 * which rebuilds a ContestEngine from the active UDC contest, repaints the lists and syncs the map
 * and recap windows, and then through SaveLog. The CAT radio and CW keyer raise events that are
 * marshalled onto the UI thread. The keyer may key through CAT, so CAT starts before CW and CW
 * stops first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelbeNix {
/// <summary>
/// The main window keeps the active log, the active contest rules, its scoring engine and the entry
/// state together. RefreshAll is the single point that must run after any change to log or udc.
/// </summary>
public class MainForm : Form {
	static readonly Color NetGreen = Color.FromArgb(0, 200, 60);
	static readonly Color NetGreenDim = Color.FromArgb(150, 210, 165);
	static readonly Color NetRed = Color.FromArgb(220, 30, 30);

	/// <summary>
	/// The active log. It is replaced whole by NewLog and OpenLog. SaveLog writes it to
	/// currentPath.
	/// </summary>
	LogFile log = new LogFile();
	/// <summary>
	/// The scoring rules in force. Any place that swaps this must call RefreshAll afterwards so
	/// that engine and LayoutEntry follow the new rules.
	/// </summary>
	UdcContest udc = UdcContest.General();
	ContestEngine engine;				//engine skor dari log aktif
	/// <summary>
	/// An empty path makes SaveLog pick a file name of its own on the first save that has QSOs.
	/// </summary>
	string currentPath = "";			//"" = log belum disimpan
	bool nameAuto, qthAuto, locAuto;	//field yg diisi dari lookup (auto-clear saat callsign ganti)
	/// <summary>
	/// The callsign whose lookup last filled the entry. OnCallChanged compares against it to decide
	/// whether auto-filled fields belong to the call being typed.
	/// </summary>
	string lastAutoCall = "";
	/// <summary>
	/// The grid locator from the last lookup. It has no text box and is written straight into each
	/// new QSO by BuildQso.
	/// </summary>
	string locator = "";

	//tombol / field entry
	ListView lvLog;
	/// <summary>
	/// The per-band score table, repainted by RefreshAll. Its last row is always the bold Total
	/// row.
	/// </summary>
	ListView lvScore;
	Font boldFont, totalFont;			//font tebal baris mult & baris Total, dibuat sekali
	ComboBox cboBand, cboMode;
	TextBox txtFreq, txtCall, txtSnt, txtSntNr, txtRcv, txtEx1, txtEx2, txtName, txtQth;
	Label lblEx1, lblEx2, lblStatus, lblSentExch, lblClock, lblCountry, lblInfo;
	Label lblLookup;
	Label lblTotal;						//label frame di atas kotak Call
	ListBox lstCheck;

	//pasangan label frame per textbox (label di atas field)
	Dictionary<TextBox, Label> boxLabels = new Dictionary<TextBox, Label>();

	/// <summary>
	/// The status bar cells. stLookup is the general message line that many methods below write
	/// into.
	/// </summary>
	ToolStripStatusLabel stClock, stQsos, stLookup, stNet, stCat;

	//CAT radio (baca/set frekuensi & mode langsung dari radio)
	CatRadio cat;
	/// <summary>
	/// SendQsy checks this flag. It is set while OnRadioChanged updates the band and frequency, so
	/// a radio-driven change is never sent back to the radio as a QSY.
	/// </summary>
	bool updatingFromRadio;	//true saat kita update UI karena info dari radio (cegah loop CAT → UI → CAT)

	//Morse / CW (COM port DTR/RTS)
	CwKeyer cw;
	/// <summary>
	/// F1 to F8 macro buttons. UpdateCwUi shows them only in CW mode with an active keyer.
	/// </summary>
	Button[] fkeyButtons = new Button[8];
	Label lblCw, lblHint;
	Button btnLookup;
	ToolStripMenuItem miShortcutKeys;

	/// <summary>
	/// All four are WinForms timers, so their Tick handlers run on the UI thread and can touch
	/// controls directly.
	/// </summary>
	Timer clockTimer, lookupTimer, netBlinkTimer, netCheckTimer;
	/// <summary>
	/// Tri-state. True makes the dot blink, false shows red, and null (before the first check)
	/// leaves the grey "Cek..." text.
	/// </summary>
	bool? isOnline;				//null = belum cek
	bool netBlinkOn, netChecking;
	/// <summary>
	/// The time of the last finished server check. It is shown in the online indicator's tooltip.
	/// </summary>
	DateTime netLastCheck;

	//peta bunga api (window peta dikelola MainForm biar refresh saat QSO baru)
	FormPeta petaForm;
	/// <summary>
	/// At most one recap window is open. Its FormClosed handler sets this back to null so ShowRekap
	/// creates a new one next time.
	/// </summary>
	RekapForm rekapForm;
	/// <summary>
	/// This is set by LogQso and consumed once by UpdateViews. The map then animates just this QSO
	/// instead of reloading the whole log.
	/// </summary>
	Qso qsoBaru;				//QSO terakhir yg baru di-log (buat animasi bunga api)

	/// <summary>
	/// Builds the whole UI up front. Log loading and the serial devices wait for Load, so the
	/// controls exist before any data or radio event reaches them.
	/// </summary>
	public MainForm() {
		this.Text = "SYRENIX Contest Logger";
		this.Size = new Size(1180, 760);
		this.MinimumSize = new Size(980, 600);
		this.StartPosition = FormStartPosition.CenterScreen;
		this.Font = new Font("Tahoma", 8.25f);
		this.KeyPreview = true;

		BuildMenu();
		BuildStatus();

		var split = new SplitContainer();
		split.Dock = DockStyle.Fill;
		split.Orientation = Orientation.Horizontal;
		split.FixedPanel = FixedPanel.Panel2;
		this.Controls.Add(split);
		// A Fill-docked control must be front-most so it only takes the space left over by the
		// menu strip and status strip that were added before it.
		split.BringToFront();
		BuildLogList(split.Panel1);
		BuildBottom(split.Panel2);

		// The splitter is sized here because the real client height is only known once the form
		// loads. With a 760-pixel window the bottom panel gets about 300 pixels, but the top list
		// never gets less than 150. CAT starts before CW because a keyer on the "CAT" port needs
		// cat to exist.
		this.Load += delegate {
			split.SplitterDistance = Math.Max(150, split.Height - 300);
			OpenStartupLog();
			ShowDataStatus();
			StartCat();
			StartCw();
			txtCall.Focus();
		};
		// CW is stopped before CAT because the keyer may be keying through the CAT link. The log
		// is saved before its path is stored as LastLog for the next start.
		this.FormClosing += delegate {
			StopCw();
			StopCat();
			SaveLog();
			AppSettings.LastLog = currentPath;
			AppSettings.Save();
		};

		Theme.Apply(this);
		// Set after Theme.Apply so that the theme does not overwrite the score list colour.
		lvScore.BackColor = Theme.BlueList;

		// Ticks once a second. It shows UTC both in the entry clock and, with the date, in the
		// status bar.
		clockTimer = new Timer();
		clockTimer.Interval = 1000;
		clockTimer.Tick += delegate {
			string s = DateTime.UtcNow.ToString("HH:mm:ss") + " UTC";
			lblClock.Text = s;
			stClock.Text = DateTime.UtcNow.ToString("yyyy-MM-dd ") + s;
		};
		clockTimer.Start();

		//indikator koneksi: dot hijau berkedip kalau online, merah kalau offline (offline dicek tiap ~8 dtk)
		netBlinkTimer = new Timer();
		// Ticks every 500 ms and toggles between the bright and dim green. The dot therefore only
		// blinks while the last check found the server reachable.
		netBlinkTimer.Interval = 500;
		netBlinkTimer.Tick += delegate {
			if (isOnline != true) return;		//offline / belum cek → tdk kedip
			netBlinkOn = !netBlinkOn;
			stNet.ForeColor = netBlinkOn ? NetGreen : NetGreenDim;
		};
		netBlinkTimer.Start();

		// SetOnline changes this interval after every check. The 20 s value only holds until the
		// first result.
		netCheckTimer = new Timer();
		netCheckTimer.Interval = 20000;		//cek tiap 20 dtk selama online
		netCheckTimer.Tick += delegate { CheckOnline(); };
		netCheckTimer.Start();
		// The system can raise this event off the UI thread. The check is therefore posted through
		// BeginInvoke, and only once the window handle exists.
		NetworkChange.NetworkAvailabilityChanged += delegate {
			try { if (this.IsHandleCreated) this.BeginInvoke((Action)delegate { CheckOnline(); }); } catch { }
		};
		// The first real connectivity check runs once the window is on screen.
		this.Shown += delegate { CheckOnline(); };

		// Debounce for the automatic online lookup. OnCallChanged restarts it on each change of
		// the call box, so it fires 700 ms after typing stops. The Tick handler stops it so it
		// fires only once.
		lookupTimer = new Timer();
		lookupTimer.Interval = 700;			//debounce lookup online saat ketik callsign
		lookupTimer.Tick += delegate { lookupTimer.Stop(); DoOnlineLookup(false); };
	}

	/// <summary>
	/// Builds the menu bar. Each item is a Mi wrapper around a handler that lives further down this
	/// class.
	/// </summary>
	void BuildMenu() {
		var ms = new MenuStrip();

		var fileM = new ToolStripMenuItem("&File");
		fileM.DropDownItems.Add(Mi("&New Log in Database...", Keys.Control | Keys.N, delegate { NewLog(); }));
		fileM.DropDownItems.Add(Mi("&Open Log...", Keys.Control | Keys.O, delegate { OpenLogDialog(); }));
		// Saves right away and shows the path in the status line. An unsaved log with no QSOs is
		// not written, so the path shown can stay empty.
		fileM.DropDownItems.Add(Mi("&Save", Keys.Control | Keys.S, delegate { SaveLog(); stLookup.Text = "Tersimpan: " + currentPath; }));
		fileM.DropDownItems.Add(Mi("Save &As...", Keys.None, delegate { SaveAs(); }));
		fileM.DropDownItems.Add(new ToolStripSeparator());
		fileM.DropDownItems.Add(Mi("&Upload UDC / Ganti Contest...", Keys.None, delegate { EditContestSetup(); }));
		fileM.DropDownItems.Add(Mi("Generate &Cabrillo File...", Keys.None, delegate { ExportCabrillo(); }));
		fileM.DropDownItems.Add(Mi("Export &ADIF...", Keys.None, delegate { ExportAdif(); }));
		fileM.DropDownItems.Add(Mi("&Import ADIF (sambung log)...", Keys.None, delegate { ImportAdif(); }));
		fileM.DropDownItems.Add(new ToolStripSeparator());
		fileM.DropDownItems.Add(Mi("E&xit", Keys.Alt | Keys.X, delegate { this.Close(); }));

		var editM = new ToolStripMenuItem("&Edit");
		editM.DropDownItems.Add(Mi("&Wipe QSO", Keys.Alt | Keys.W, delegate { Wipe(); }));
		editM.DropDownItems.Add(Mi("&Edit QSO terpilih", Keys.Control | Keys.E, delegate { EditSelected(); }));
		editM.DropDownItems.Add(Mi("&Delete QSO terpilih", Keys.None, delegate { DeleteSelected(); }));
		editM.DropDownItems.Add(Mi("&Lookup online (F5)", Keys.F5, delegate { DoOnlineLookup(true); }));
		editM.DropDownItems.Add(Mi("Lengkapi &Nama && Kota yang kosong", Keys.None, delegate { LengkapiLog(); }));

		var viewM = new ToolStripMenuItem("&View");
		viewM.DropDownItems.Add(Mi("&Peta QSO (bunga api)", Keys.Control | Keys.M, delegate { ShowPeta(); }));
		viewM.DropDownItems.Add(Mi("&Rekap Log", Keys.Control | Keys.R, delegate { ShowRekap(); }));

		var cfgM = new ToolStripMenuItem("&Config");
		// Station data can change MyCall and lookup settings. On OK, RefreshAll redraws the title
		// and the status count with the new call.
		cfgM.DropDownItems.Add(Mi("&Station Data && Callsign Lookup...", Keys.None, delegate {
			using (var f = new StationForm()) {
				if (f.ShowDialog(this) == DialogResult.OK) RefreshAll();
			}
		}));
		cfgM.DropDownItems.Add(Mi("&Radio / CAT (Port && Baud Rate)...", Keys.None, delegate { OpenRadioConfig(); }));
		cfgM.DropDownItems.Add(Mi("&CW / PTT (DTR, RTS, F1-F8)...", Keys.None, delegate { OpenCwConfig(); }));
		// After the download dialog closes, the status line shows the new callsign count and data
		// age.
		cfgM.DropDownItems.Add(Mi("&Update Data Callsign (ORARI)...", Keys.None, delegate {
			using (var f = new UpdateDataForm()) {
				f.ShowDialog(this);
			}
			ShowDataStatus();
		}));
		cfgM.DropDownItems.Add(Mi("Show &UDC Setup", Keys.None, delegate {
			MessageBox.Show(this, udc.SetupText(), "UDC " + udc.Name);
		}));

		var helpM = new ToolStripMenuItem("&Help");
		// Kept in miShortcutKeys so UpdateCwUi can remove its F1 shortcut while F1 is a CW macro.
		helpM.DropDownItems.Add(miShortcutKeys = Mi("&Shortcut Keys", Keys.F1, delegate {
			MessageBox.Show(this,
				"Enter (di Call)   : pindah ke Exchange + lookup\r\n" +
				"Enter (di Exch)   : LOG QSO\r\n" +
				"Spasi             : lompat field berikutnya (gaya N1MM)\r\n" +
				"Alt+W / Esc       : Wipe (kosongkan)\r\n" +
				"F5                : Lookup online\r\n" +
				"Ketik frekuensi di Call (mis. 7085) + Enter : QSY / ganti band\r\n" +
				"Ketik SSB / CW / FM di Call + Enter : ganti mode\r\n" +
				"Double-click log  : edit QSO,   Delete : hapus QSO\r\n" +
				"Double-click Check: ambil callsign\r\n\r\n" +
				"Lookup: " + AppSettings.LookupUrl, "Shortcut", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}));
		helpM.DropDownItems.Add(Mi("&About", Keys.None, delegate {
			using (var f = new AboutForm()) {
				f.ShowDialog(this);
			}
		}));

		ms.Items.AddRange(new ToolStripItem[] { fileM, editM, viewM, cfgM, helpM });
		this.MainMenuStrip = ms;
		this.Controls.Add(ms);
	}

	/// <summary>
	/// Wraps menu item creation. ShortcutKeys is left unset for Keys.None, and the display string
	/// is set only for F5 and F1.
	/// </summary>
	static ToolStripMenuItem Mi(string text, Keys keys, EventHandler click) {
		var i = new ToolStripMenuItem(text);
		// F5 is only shown, not registered as a shortcut key: ProcessCmdKey handles it itself.
		// In CW mode F1 sends macro 1, so UpdateCwUi lifts its shortcut there.
		if (keys != Keys.None && keys != Keys.F5) i.ShortcutKeys = keys;
		if (keys == Keys.F5) i.ShortcutKeyDisplayString = "F5";
		if (keys == Keys.F1) i.ShortcutKeyDisplayString = "F1";
		i.Click += click;
		return i;
	}

	/// <summary>
	/// Builds the status strip. The network dot and the CAT cell can both be clicked, to run a
	/// check and to open the radio setup.
	/// </summary>
	void BuildStatus() {
		var st = new StatusStrip();
		stNet = new ToolStripStatusLabel("● Cek...");
		stNet.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
		stNet.ForeColor = Color.Gray;
		stNet.ToolTipText = "Status internet";
		stNet.Click += delegate { CheckOnline(); };
		stClock = new ToolStripStatusLabel("");
		stQsos = new ToolStripStatusLabel("QSO: 0");
		stLookup = new ToolStripStatusLabel("Siap");
		// Spring makes the message cell take all free width, so long lookup and error texts stay
		// readable.
		stLookup.Spring = true;
		stLookup.TextAlign = ContentAlignment.MiddleLeft;
		st.ShowItemToolTips = true;
		stCat = new ToolStripStatusLabel("CAT: off");
		stCat.ForeColor = Color.Gray;
		stCat.ToolTipText = "Klik untuk atur koneksi radio (Config > Radio / CAT)";
		stCat.Click += delegate { OpenRadioConfig(); };
		st.Items.AddRange(new ToolStripItem[] { stNet, new ToolStripSeparator(), stCat, new ToolStripSeparator(), stClock, new ToolStripSeparator(), stQsos, new ToolStripSeparator(), stLookup });
		this.Controls.Add(st);
	}

	/// <summary>
	/// Builds the QSO list in the top panel. Each row's Tag holds its Qso so that editing and
	/// deleting act on the object itself.
	/// </summary>
	void BuildLogList(Control parent) {
		lvLog = new ListView();
		lvLog.Dock = DockStyle.Fill;
		lvLog.View = View.Details;
		lvLog.FullRowSelect = true;
		lvLog.GridLines = true;
		lvLog.HideSelection = false;
		lvLog.Font = new Font("Consolas", 9.5f);
		// The column titles and widths are parallel arrays and must stay the same length.
		// RefreshAll fills each row in this same column order.
		string[] cols = { "Nr", "UTC", "Call", "Band", "Mode", "Freq", "Snt", "Rcv", "Sent", "Rcvd", "Name", "Kota/QTH", "Country", "Loc", "Pts", "Mult" };
		int[] widths = { 40, 125, 65, 45, 45, 60, 35, 35, 50, 50, 211, 130, 105, 50, 35, 50 };
		for (int i = 0; i < cols.Length; i++) lvLog.Columns.Add(cols[i], widths[i]);
		lvLog.DoubleClick += delegate { EditSelected(); };
		lvLog.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Delete) DeleteSelected(); };
		parent.Controls.Add(lvLog);
	}

	/// <summary>
	/// Builds the entry group, the check list and the score panel, and wires up the entry
	/// behaviour. It ends by selecting 40M and the first mode, which starts the band and mode
	/// handlers.
	/// </summary>
	void BuildBottom(Control parent) {
		//--- Entry Window
		var entry = new GroupBox();
		entry.Text = "Entry Window";
		entry.Dock = DockStyle.Left;
		entry.Width = 725;
		entry.BackColor = Theme.Blue;

		cboBand = new ComboBox();
		cboBand.DropDownStyle = ComboBoxStyle.DropDownList;
		cboBand.Items.AddRange(Bands.Names);
		cboBand.SetBounds(10, 20, 70, 21);
		cboMode = new ComboBox();
		cboMode.DropDownStyle = ComboBoxStyle.DropDownList;
		cboMode.Items.AddRange(Modes.Names);
		cboMode.SetBounds(86, 20, 70, 21);
		txtFreq = new TextBox();
		txtFreq.SetBounds(162, 20, 80, 21);
		var lblKhz = new Label(); lblKhz.Text = "kHz"; lblKhz.SetBounds(245, 23, 30, 15);
		lblClock = new Label(); lblClock.SetBounds(285, 21, 110, 18); lblClock.Font = new Font("Consolas", 10, FontStyle.Bold);
		lblStatus = new Label(); lblStatus.SetBounds(400, 18, 225, 24); lblStatus.Font = new Font("Tahoma", 11, FontStyle.Bold);
		lblStatus.TextAlign = ContentAlignment.MiddleCenter;
		var entryFont = new Font("Tahoma", 9.75f, FontStyle.Bold);
		cboBand.Font = entryFont; cboMode.Font = entryFont; txtFreq.Font = entryFont; lblKhz.Font = new Font("Tahoma", 8.25f, FontStyle.Bold);
		entry.Controls.AddRange(new Control[] { cboBand, cboMode, txtFreq, lblKhz, lblClock, lblStatus });

		// EntryBox moves px forward by each field width plus 4 pixels. The first layout is
		// replaced by LayoutEntry on every RefreshAll.
		int fy = 50, ty = fy + 16;			//grid field: label + textbox (label di ATAS)
		int px = 10;
		// The Call field's frame label goes into lblTotal. The other labels are still kept in
		// boxLabels, so Place can move them later.
		txtCall = EntryBox(entry, "Call", ref px, fy, ty, 102, out lblTotal);
		Label dummy;
		txtSnt = EntryBox(entry, "Snt", ref px, fy, ty, 50, out dummy);
		txtSntNr = EntryBox(entry, "SntNr", ref px, fy, ty, 60, out dummy);
		txtRcv = EntryBox(entry, "Rcv", ref px, fy, ty, 50, out dummy);
		txtEx1 = EntryBox(entry, "Exch", ref px, fy, ty, 55, out lblEx1);
		txtEx2 = EntryBox(entry, "Exch2", ref px, fy, ty, 110, out lblEx2);
		txtName = EntryBox(entry, "Name", ref px, fy, ty, 223, out dummy);
		txtQth = EntryBox(entry, "Kota/QTH", ref px, fy, ty, 130, out dummy);
		lblTotal.Text = "Call";

		int by = 106;
		var btnLog = EntryButton(entry, "Log It [Enter]", 10, by, 100);
		btnLog.Click += delegate { LogQso(); };
		var btnWipe = EntryButton(entry, "Wipe [Alt+W]", 115, by, 95);
		btnWipe.Click += delegate { Wipe(); };
		btnLookup = EntryButton(entry, "Lookup [F5]", 215, by, 90);
		btnLookup.Click += delegate { DoOnlineLookup(true); };
		var btnEdit = EntryButton(entry, "Edit Last", 310, by, 75);
		// Edits the QSO with the latest timestamp, not the one with the highest Nr.
		btnEdit.Click += delegate { if (log.Qsos.Count > 0) EditQso(log.Qsos.OrderBy(q => q.TimeUtc).Last()); };
		var btnNew = EntryButton(entry, "New Log / UDC", 390, by, 105);
		btnNew.Click += delegate { NewLog(); };
		// Shows the next sent exchange. LayoutEntry hides it when the contest has its own SntNr
		// box.
		lblSentExch = new Label(); lblSentExch.SetBounds(500, by + 4, 135, 18); lblSentExch.Font = new Font("Consolas", 10, FontStyle.Bold);
		entry.Controls.Add(lblSentExch);

		lblCountry = new Label(); lblCountry.SetBounds(10, 140, 700, 18); lblCountry.Font = new Font("Tahoma", 9, FontStyle.Bold); lblCountry.ForeColor = Color.DarkBlue;
		lblLookup = new Label(); lblLookup.SetBounds(10, 160, 700, 18); lblLookup.ForeColor = Color.DimGray;
		entry.Controls.Add(lblCountry); entry.Controls.Add(lblLookup);

		lblHint = new Label();
		lblHint.Text = "Ketik frekuensi (mis. 7085) atau SSB/CW di kotak Call lalu Enter untuk QSY.  Spasi = pindah field.";
		lblHint.SetBounds(10, 185, 620, 15);
		lblHint.ForeColor = Color.Gray;
		entry.Controls.Add(lblHint);

		//strip tombol pesan (F1–F8) — muncul saat mode CW
		for (int i = 0; i < 8; i++) {
			// Macro button i sends macro i, so button 0 is F1. The loop index is copied into idx
			// so each click handler keeps its own value.
			var b = new Button();
			b.SetBounds(10 + i * 80, 182, 76, 24);
			b.TabStop = false;
			b.Visible = false;
			int idx = i;
			b.Click += delegate { SendMacro(idx); txtCall.Focus(); };
			entry.Controls.Add(b);
			fkeyButtons[i] = b;
		}
		lblCw = new Label();
		lblCw.SetBounds(652, 186, 68, 18);
		lblCw.Font = new Font("Consolas", 9.5f, FontStyle.Bold);
		lblCw.TextAlign = ContentAlignment.MiddleCenter;
		lblCw.Visible = false;
		entry.Controls.Add(lblCw);

		//--- Check + Score (bawah kiri)
		var bottomTable = new TableLayoutPanel();
		// Check list and score panel share the rest of the bottom area in a 40/60 split.
		bottomTable.Dock = DockStyle.Fill;
		bottomTable.ColumnCount = 2;
		bottomTable.RowCount = 1;
		bottomTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
		bottomTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));

		var checkGb = new GroupBox();
		checkGb.Text = "Check (partial)";
		checkGb.Dock = DockStyle.Fill;
		lstCheck = new ListBox();
		lstCheck.Dock = DockStyle.Fill;
		lstCheck.Font = new Font("Consolas", 10);
		// Each check line is the call padded to 11 characters followed by its bands. Splitting on
		// the first space gives back the call alone.
		lstCheck.DoubleClick += delegate {
			if (lstCheck.SelectedItem == null) return;
			string c = lstCheck.SelectedItem.ToString().Split(' ')[0];
			txtCall.Text = c;
			txtCall.Focus();
			txtCall.SelectionStart = c.Length;
		};
		checkGb.Controls.Add(lstCheck);

		var scoreGb = new GroupBox();
		scoreGb.Text = "Score Summary";
		scoreGb.Dock = DockStyle.Fill;
		lvScore = new ListView();
		lvScore.Dock = DockStyle.Fill;
		lvScore.View = View.Details;
		lvScore.GridLines = true;
		lvScore.Font = new Font("Consolas", 9);
		string[] scoreCols = { "Band", "QSO", "Dupe", "Pts", "Mult1", "Mult2" };
		// The Band column is wider. Columns 4 and 5 are renamed by RefreshAll to the contest's
		// mult names.
		foreach (var c in scoreCols) lvScore.Columns.Add(c, c == "Band" ? 60 : 50);
		lblInfo = new Label();
		lblInfo.Dock = DockStyle.Bottom;
		lblInfo.Height = 40;
		lblInfo.Font = new Font("Consolas", 10, FontStyle.Bold);
		lblInfo.ForeColor = Color.DarkGreen;
		scoreGb.Controls.Add(lvScore);
		scoreGb.Controls.Add(lblInfo);

		bottomTable.Controls.Add(checkGb, 0, 0);
		bottomTable.Controls.Add(scoreGb, 1, 0);

		parent.Controls.Add(bottomTable);
		parent.Controls.Add(entry);

		//--- behaviour
		cboBand.SelectedIndexChanged += delegate {
			double khz;
			// If the frequency box already holds a frequency inside the newly chosen band, it is
			// kept. Otherwise the band's default frequency for the current mode is used. The radio
			// is told to QSY only when the operator changed the band combo by hand, not when a
			// radio update or code changed it.
			if (!(double.TryParse(txtFreq.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out khz) && Bands.FromFreq(khz) == cboBand.Text)) {
				khz = Bands.DefaultFreq(cboBand.Text, cboMode.Text);
				txtFreq.Text = khz.ToString(System.Globalization.CultureInfo.InvariantCulture);
				if (!updatingFromRadio && cboBand.Focused) SendQsy(khz);
			}
			UpdateCallStatus();
		};
		// A mode change refreshes the CW controls and resets both RST boxes to that mode's default
		// report.
		cboMode.SelectedIndexChanged += delegate {
			UpdateCwUi();
			string rst = Modes.DefaultRst(cboMode.Text);
			txtSnt.Text = rst; txtRcv.Text = rst;
			UpdateCallStatus();
		};
		// Modified is only set by typing, not by code writing Text. Leaving the box therefore
		// applies and QSYs only after a manual edit.
		txtFreq.Leave += delegate { if (txtFreq.Modified) { ApplyFreq(txtFreq.Text); txtFreq.Modified = false; } };
		foreach (var t in new[] { txtCall, txtEx1, txtEx2 }) t.CharacterCasing = CharacterCasing.Upper;
		txtCall.TextChanged += delegate { OnCallChanged(); };
		txtEx1.TextChanged += delegate { UpdateCallStatus(); };
		txtEx2.TextChanged += delegate { UpdateCallStatus(); };
		// Only typing while the field has focus marks Name or QTH as the operator's own. Lookup
		// fills happen while another box has focus, so they keep the auto flag, and OnCallChanged
		// may clear them.
		txtName.TextChanged += delegate { if (txtName.Focused) nameAuto = false; };
		txtQth.TextChanged += delegate { if (txtQth.Focused) qthAuto = false; };

		// Setting these indexes runs both handlers above. engine is still null here, so
		// UpdateCallStatus returns early.
		cboBand.SelectedIndex = Array.IndexOf(Bands.Names, "40M");
		cboMode.SelectedIndex = 0;
	}

	//susun ulang frame entry sesuai kolom exchange UDC aktif (General/AP/SS/dst)
	void LayoutEntry() {
		// Lays the entry boxes out again from left to right for the active contest. Hidden boxes
		// take no space, so the visible ones close up. ex1Field is the first UDC entry field that
		// is not SNT, SNTNR or RCV, and its frame label titles Exch.
		int x = 10;
		string ex1Field = udc.EntryFields.FirstOrDefault(f => f != "SNT" && f != "SNTNR" && f != "RCV") ?? "";
		Place(txtCall, "Call", 102, true, ref x);
		Place(txtSnt, FrameLabel("SNT", "Snt"), 50, udc.HasRst, ref x);
		Place(txtSntNr, FrameLabel("SNTNR", "SntNr"), 60, udc.HasSentNr, ref x);
		Place(txtRcv, FrameLabel("RCV", "Rcv"), 50, udc.HasRst, ref x);
		Place(txtEx1, FrameLabel(ex1Field, udc.ExchangeFields.Count > 0 ? udc.ExchangeFields[0] : "Exch"), 55, true, ref x);
		bool hasEx2 = udc.ExchangeFields.Count > 1;
		// Exch2 exists only when the contest has more than one exchange field. Its label joins the
		// remaining field names, for example "STATE ZONE".
		Place(txtEx2, hasEx2 ? string.Join(" ", udc.ExchangeFields.Skip(1)) : "", 110, hasEx2, ref x);
		Place(txtName, "Name", 223, true, ref x);
		Place(txtQth, "Kota/QTH", 130, true, ref x);
		lblSentExch.Visible = !udc.HasSentNr;
	}

	//label frame utk field entry tertentu - ikut FrameLabels di UDC atau default
	string FrameLabel(string field, string def) {
		// EntryFields and FrameLabels are read as parallel lists. A field that is missing, or
		// whose index is past the end of FrameLabels, falls back to the default label.
		int i = udc.EntryFields.IndexOf(field);
		return i >= 0 && i < udc.FrameLabels.Count ? udc.FrameLabels[i] : def;
	}

	/// <summary>
	/// Shows or hides a box with its frame label. A visible box moves x forward by its width plus 4
	/// pixels. A hidden box returns before that, so x is unchanged.
	/// </summary>
	void Place(TextBox t, string label, int w, bool visible, ref int x) {
		Label lbl = boxLabels[t];
		t.Visible = lbl.Visible = visible;
		if (!visible) return;
		lbl.Text = label;
		lbl.Left = x; lbl.Width = w;
		t.Left = x; t.Width = w;
		x += w + 4;
	}

	/// <summary>
	/// Creates a frame label above a text box at x and moves x forward by w plus 4 pixels. It
	/// records the pair in boxLabels, which Place needs later.
	/// </summary>
	TextBox EntryBox(Control parent, string label, ref int x, int ly, int ty, int w, out Label lbl) {
		lbl = new Label();
		lbl.Text = label;
		lbl.SetBounds(x, ly, w, 15);
		var t = new TextBox();
		t.Font = EntryFont;				//font entry besar (Consolas bold 14)
		t.SetBounds(x, ty, w, 30);
		parent.Controls.Add(lbl);
		parent.Controls.Add(t);
		boxLabels[t] = lbl;
		x += w + 4;
		return t;
	}

	/// <summary>
	/// Shared by all entry boxes. DupeColor, MultColor and BadExchColor are the backgrounds
	/// UpdateCallStatus uses for the call box, exchange box and status label.
	/// </summary>
	static readonly Font EntryFont = new Font("Consolas", 14, FontStyle.Bold);
	static readonly Color DupeColor = Color.FromArgb(255, 150, 150);
	static readonly Color MultColor = Color.FromArgb(170, 230, 170);
	static readonly Color BadExchColor = Color.FromArgb(255, 240, 150);

	/// <summary>
	/// Entry buttons are left out of the tab order, so Tab and Space move only between the entry
	/// fields.
	/// </summary>
	static Button EntryButton(Control parent, string text, int x, int y, int w) {
		var b = new Button();
		b.Text = text;
		b.SetBounds(x, y, w, 26);
		b.TabStop = false;
		parent.Controls.Add(b);
		return b;
	}

	//--- keyboard
	protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
		// Catches keys before the focused control sees them. Keys are checked in order: Esc, the
		// CW keys, F5, F1, Enter, then Space. A key that returns true here never reaches the text
		// box.
		var order = new[] { txtCall, txtEx1, txtEx2, txtName, txtQth };
		var cur = FocusedControl() as TextBox;

		if (keyData == Keys.Escape) {					//CW aktif: Esc = stop kirim; kalau tdk ada CW → Wipe
			if (cw != null && cw.Busy) { cw.Abort(); return true; }
			Wipe(); return true;
		}

		//shortcut CW: F1–F8 kirim pesan (hanya saat mode CW), PgUp/PgDn atur speed
		bool cwMode = cw != null && cboMode.Text == "CW";
		// F1 to F8 are consecutive Keys values, so F3 gives macro index 2. Outside CW mode these
		// keys fall through, and F1 reaches the menu shortcut.
		if (cwMode && keyData >= Keys.F1 && keyData <= Keys.F8) { SendMacro((int)keyData - (int)Keys.F1); return true; }
		if (cw != null) {
			// Speed changes in steps of 2 WPM whenever a keyer exists, in any mode, and the new
			// speed is written back to the settings.
			if (keyData == Keys.PageUp || keyData == Keys.PageDown) {
				cw.Wpm += (keyData == Keys.PageUp ? 2 : -2);
				AppSettings.Cw.Wpm = cw.Wpm;
				UpdateCwUi();
				return true;
			}
		}
		// F5 is handled here because Mi never registers it as a menu shortcut.
		if (keyData == Keys.F5) { DoOnlineLookup(true); return true; }
		if (keyData == Keys.F1) { return base.ProcessCmdKey(ref msg, keyData); }
		// Enter counts only in an entry box. In Call it first tries a QSY or mode command, ignores
		// an empty call, and moves to Exch with a lookup when the exchange is still empty. Enter
		// in Call with the exchange already filled, or Enter in any other entry box, logs the QSO.
		if (keyData == Keys.Return && IsEntryBox(cur)) {		//Enter di Call = pindah ke Exchange, selain itu = log QSO
			if (cur == txtCall) {
				string c0 = txtCall.Text.Trim();
				if (HandleCommand(c0)) return true;				//ketik frekuensi/mode = perintah radio, bukan callsign
				if (c0.Length == 0) return true;
				if (txtEx1.Text.Trim().Length == 0 && udc.ExchangeFields.Count > 0) {
					DoOnlineLookup(false);						//otomatis lookup callsign
					txtEx1.Focus();
					return true;
				}
			}
			LogQso();
			return true;
		}
		// Space moves on only from Call, Exch and Exch2. In Name and QTH it stays a normal space,
		// so multi-word names can be typed.
		if (keyData == Keys.Space && cur != null && Array.IndexOf(order, cur) >= 0 && cur != txtName && cur != txtQth) {
			int i = Array.IndexOf(order, cur);		//spasi = pindah ke field berikutnya yg terlihat
			// Walks forward through order with wrap-around and stops at the first visible box.
			// From Exch2 it goes to Name, since Name is always placed visible.
			for (int k = 1; k <= order.Length; k++) {
				var nxt = order[(i + k) % order.Length];
				if (nxt.Visible) { nxt.Focus(); nxt.SelectAll(); break; }
			}
			if (cur == txtCall) DoOnlineLookup(false);
			return true;
		}
		return base.ProcessCmdKey(ref msg, keyData);
	}

	/// <summary>
	/// ActiveControl of the form can be a container. The loop follows nested ActiveControl links
	/// down to the control that really has focus.
	/// </summary>
	Control FocusedControl() {
		Control c = this.ActiveControl;
		var cc = c as ContainerControl;
		while (cc != null && cc.ActiveControl != null) {
			c = cc.ActiveControl;
			cc = c as ContainerControl;
		}
		return c;
	}

	/// <summary>
	/// True only for the eight entry text boxes. Enter in any other control, such as the frequency
	/// box, keeps its normal behaviour.
	/// </summary>
	bool IsEntryBox(TextBox t) {
		return t != null && (t == txtCall || t == txtSnt || t == txtSntNr || t == txtRcv || t == txtEx1 || t == txtEx2 || t == txtName || t == txtQth);
	}

	//--- band/mode dari frekuensi / ketik di Call dengan Enter = pindah band atau mode
	bool HandleCommand(string c) {
		double d;
		// Text of four or more characters that parses as a number inside a known band is taken as
		// a frequency, for example 7085. A mode name typed exactly as in Modes.Names switches the
		// mode. Either way the call box is cleared and Enter does nothing else.
		if (c.Length >= 4 && double.TryParse(c, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) && Bands.FromFreq(d) != null) {
			ApplyFreq(c);
			txtCall.Clear();
			return true;
		}
		int mi = Array.IndexOf(Modes.Names, c);
		if (mi >= 0) {
			cboMode.SelectedIndex = mi;
			txtCall.Clear();
			return true;
		}
		return false;
	}

	/// <summary>
	/// Accepts kHz or MHz, with a comma or a dot. For example "14,225" becomes 14.225, and since it
	/// is under 1000 it becomes 14225 kHz. A value outside every band is ignored.
	/// </summary>
	void ApplyFreq(string text) {
		double d;
		if (!double.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) return;
		if (d < 1000) d *= 1000;	//diketik dalam MHz, mis. 14.225
		string b = Bands.FromFreq(d);
		if (b == null) return;
		txtFreq.Text = d.ToString(System.Globalization.CultureInfo.InvariantCulture);
		// The frequency box is filled before the band changes. The band handler then sees a
		// frequency inside the new band and keeps it, instead of putting in the band default.
		if (cboBand.Text != b) cboBand.SelectedIndex = Array.IndexOf(Bands.Names, b);
		txtFreq.Text = d.ToString(System.Globalization.CultureInfo.InvariantCulture);
		SendQsy(d);
	}

	//--- CAT radio (CI-V via serial)
	void OpenRadioConfig() {
		// CW is stopped too, because a keyer on the CAT port holds on to the radio link that is
		// about to be released.
		StopCw();
		StopCat();					//lepas port dulu biar config bisa tes koneksi
		using (var f = new RadioForm())
			f.ShowDialog(this);
		StartCat();
		StartCw();
	}

	//--- CW config: COM port DTR/RTS
	void OpenCwConfig() {
		StopCw();
		// The dialog gets MakeKeyer, so any keyer it builds to test settings follows the same port
		// rules as the real one.
		using (var f = new CwForm(s => MakeKeyer(s)))
			f.ShowDialog(this);
		StartCw();
	}

	//keyer berdasarkan settings: port DTR/RTS (COM fisik) atau jalur CAT (key via CI-V dari radio)
	CwKeyer MakeKeyer(CwSettings s) {
		// The "CAT" port sends CW through the radio link. That gives null when CAT is not running,
		// and StartCw reports it. Any other value is opened as a serial port for DTR/RTS keying.
		if (s.Port == "CAT") {
			return cat == null ? null : new CwKeyer(s, new CatKeyLines(cat));
		}
		return new CwKeyer(s, new SerialKeyLines(s.Port));
	}

	/// <summary>
	/// Creates the keyer from the saved settings. A failure to open the port becomes a status
	/// message instead of an exception. UpdateCwUi runs at the end in every case, so the macro
	/// strip matches whether a keyer exists.
	/// </summary>
	void StartCw() {
		StopCw();
		var s = AppSettings.Cw;
		if (s.Enabled) {
			try {
				cw = MakeKeyer(s);
				if (cw == null) { stLookup.Text = "CW: port CAT belum diatur (Config > Radio / CAT)"; }
			} catch (Exception ex) {
				cw = null;
				stLookup.Text = "CW: gagal membuka " + s.Port + " - " + ex.Message;
			}
			if (cw != null) {
				// SendingChanged may come from the keyer's own thread, so it is marshalled to the
				// UI thread before labels change.
				cw.SendingChanged += (busy, text) => UiInvoke(delegate { OnCwSending(busy, text); });
				cw.Start();
			}
		}
		UpdateCwUi();
	}

	void StopCw() {
		// The field is cleared before Dispose. Callbacks still queued then see cw as null, and
		// OnCwSending ignores them.
		var c = cw;
		cw = null;
		if (c != null) c.Dispose();
	}

	/// <summary>
	/// The macro strip and WPM label show only when a keyer exists and the mode is CW. The hint
	/// line takes their place otherwise. The idle label is not redrawn while the keyer is sending,
	/// so the red TX state stays up.
	/// </summary>
	void UpdateCwUi() {
		bool show = cw != null && cboMode.Text == "CW";
		for (int i = 0; i < 8; i++) {
			string nm = AppSettings.Cw.MacroNames[i];
			fkeyButtons[i].Text = "F" + (i + 1) + " " + (string.IsNullOrEmpty(nm) ? "" : nm);
			fkeyButtons[i].Visible = show;
			fkeyButtons[i].Enabled = !string.IsNullOrEmpty(AppSettings.Cw.MacroTexts[i]);
		}
		lblCw.Visible = show;
		lblHint.Visible = !show;
		btnLookup.Text = show ? "Lookup" : "Lookup [F5]";
		miShortcutKeys.ShortcutKeys = show ? Keys.None : Keys.F1;
		if (cw != null && !cw.Busy) {
			lblCw.Text = cw.Wpm + " WPM";
			lblCw.BackColor = Theme.Blue;
			lblCw.ForeColor = Theme.Text;
		}
	}

	/// <summary>
	/// While sending, the label turns red with "TX" and the speed, and the status line shows the
	/// text. When sending ends, UpdateCwUi puts the idle look back.
	/// </summary>
	void OnCwSending(bool busy, string text) {
		if (cw == null) return;
		if (busy) {
			lblCw.Text = "TX " + cw.Wpm;
			lblCw.BackColor = Color.FromArgb(220, 40, 40);
			lblCw.ForeColor = Color.White;
			stLookup.Text = "CW: " + text;
		} else {
			UpdateCwUi();
		}
	}

	//tekan tombol pesan F(i+1): expand & kirim
	void SendMacro(int i) {
		if (cw == null || i < 0 || i > 7) return;
		// The serial number comes from the SntNr box when it is visible and not empty, and from
		// NextSentExch otherwise. The macro then carries the same number that BuildQso will log.
		string nr = txtSntNr.Visible && txtSntNr.Text.Trim().Length > 0 ? txtSntNr.Text.Trim() : NextSentExch();
		string msg = CwKeyer.Expand(AppSettings.Cw.MacroTexts[i], AppSettings.MyCall, txtCall.Text.Trim(), nr, AppSettings.Cw.CutZero);
		if (msg.Length == 0) return;
		// A keyer that exists but is not ready only gets a status message. The wording depends on
		// whether it uses the CAT port or a serial port.
		if (!cw.Ready) { stLookup.Text = AppSettings.Cw.Port == "CAT" ? "CW: radio belum terhubung (CAT)" : "CW: port belum siap"; return; }
		cw.Send(msg);
	}

	/// <summary>
	/// Starts the radio link from saved settings. When CAT is off, the cell shows grey "CAT: off"
	/// and cat stays null, and SendQsy and OnRadioChanged do nothing.
	/// </summary>
	void StartCat() {
		StopCat();
		var s = AppSettings.Cat;
		if (!s.Enabled) { SetCatStatus(null, "CAT: off"); return; }
		cat = new CatRadio(s);
		// Both events can come from the radio link's own thread, so they are marshalled to the UI
		// thread.
		cat.StatusChanged += (ok, msg) => UiInvoke(delegate { SetCatStatus(ok, ok ? "CAT ● " + s.Display : "CAT ● " + msg); });
		cat.RadioChanged += (hz, mode) => UiInvoke(delegate { OnRadioChanged(hz, mode); });
		// A red "connecting" state is shown until the first StatusChanged reports the real result.
		SetCatStatus(false, "CAT ● menghubungkan " + s.Display + "...");
		cat.Start();
	}

	/// <summary>
	/// Clears the field before Dispose, so UI callbacks still queued from the old link find cat
	/// null and stop.
	/// </summary>
	void StopCat() {
		var c = cat;
		cat = null;
		if (c != null) c.Dispose();
	}

	/// <summary>
	/// Posts the action to the UI thread without waiting. It does nothing before the handle exists
	/// or after the form is disposed. Exceptions from posting during shutdown are swallowed.
	/// </summary>
	void UiInvoke(Action a) {
		try {
			if (this.IsHandleCreated && !this.IsDisposed) this.BeginInvoke(a);
		} catch { }
	}

	void SetCatStatus(bool? ok, string text) {
		stCat.Text = text;
		// Null means not set up and shows grey, true shows green, false shows red.
		stCat.ForeColor = ok == null ? Color.Gray : (ok == true ? Color.FromArgb(0, 140, 50) : Color.FromArgb(200, 30, 30));
		stCat.ToolTipText = (ok == null ? "Radio belum diatur." : text) + "\r\nKlik untuk atur koneksi radio.";
		// A failure message containing "tidak menjawab" also gets a tooltip hint to check baud
		// rate, CI-V address and radio power.
		if (ok == false && cat != null && text.Contains("tidak menjawab"))
			stCat.ToolTipText += "\r\nCek baud rate & alamat CI-V sama dengan menu radio, dan radio menyala.";
	}

	//radio ganti frekuensi/mode sendiri - refleksikan ke entry (Follow Radio)
	void OnRadioChanged(long hz, string radioMode) {
		// The status cell always shows the radio's frequency and mode. The entry only follows the
		// radio when CatFollow is on.
		if (cat == null) return;
		stCat.Text = "CAT ● " + AppSettings.Cat.Display + "  " + RadioForm.FormatHz(hz) + " " + radioMode;
		if (!AppSettings.CatFollow) return;
		// The flag stays set for the whole update, so the band and mode handlers do not send the
		// change back to the radio. The finally block clears it even if an update throws.
		updatingFromRadio = true;
		try {
			double khz = hz / 1000.0;
			// A box the operator is typing in is not overwritten. Hz turns into kHz with at most
			// two decimals, so 14225500 Hz shows as "14225.5".
			if (!txtFreq.Focused) {
				txtFreq.Text = khz.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
				txtFreq.Modified = false;
			}
			string band = Bands.FromFreq(khz);
			if (band != null && cboBand.Text != band)
				cboBand.SelectedIndex = Array.IndexOf(Bands.Names, band);
			// The radio's mode is mapped to a logger mode, with the current mode as context. Null
			// or an unknown name leaves the mode combo unchanged.
			string m = CatRadio.ToLoggerMode(radioMode, cboMode.Text);
			if (m != null && cboMode.Text != m) {
				int mi = Array.IndexOf(Modes.Names, m);
				if (mi >= 0) cboMode.SelectedIndex = mi;
			}
		} finally {
			updatingFromRadio = false;
		}
	}

	//ganti frekuensi di entry = kirim ke radio
	void SendQsy(double khz) {
		// The QSY is skipped while a radio update is running, with no connected link, when CatQsy
		// is off, or for zero and negative values. kHz is rounded to whole Hz, so 7085.1 is sent
		// as 7085100.
		if (updatingFromRadio || cat == null || !cat.Connected || !AppSettings.CatQsy || khz <= 0) return;
		cat.SetFrequency((long)Math.Round(khz * 1000.0));
	}

	/// <summary>
	/// Runs on every change of the call box. It updates the dupe and mult status and the check
	/// list, fills in what is known locally, shows the country, and restarts the online lookup
	/// debounce.
	/// </summary>
	void OnCallChanged() {
		string call = txtCall.Text.Trim();
		UpdateCallStatus();
		UpdateCheckPartial(call);

		//auto-isi Name/QTH/Loc dari lookup - tiap callsign baru, field yg diisi auto dikosongkan dulu
		if (call != lastAutoCall) {
			// Only fields the lookup filled are cleared. Name or QTH typed by the operator stays
			// when the call changes.
			if (nameAuto) { txtName.Text = ""; nameAuto = false; }
			if (qthAuto) { txtQth.Text = ""; qthAuto = false; }
			if (locAuto) { locator = ""; locAuto = false; }
			lblLookup.Text = "";
		}
		// A local result, from the log, the database or the cache, fills the entry right away from
		// the third character onward.
		LookupResult r = call.Length >= 3 ? FromLogOrCache(call) : null;	//langsung, tanpa nunggu debounce
		if (r != null) FillFromLookup(r);

		//country & continent + wpx prefix (lokal, tanpa internet)
		CountryInfo ci = PrefixTable.Lookup(call);
		// Country, continent and WPX prefix come from the local prefix table. They need at least
		// two characters.
		lblCountry.Text = ci == null || call.Length < 2 ? "" : ci.Country + "  [" + ci.Continent + "]   Prefix: " + PrefixTable.WpxPrefix(call);

		//online: ngetik cukup panjang, tanpa menunggu F5 - pakai debounce (cuma kalau aktif di setting)
		lookupTimer.Stop();
		// An automatic online lookup is queued only when AutoLookup is on, with four or more
		// characters, and not for a frequency being typed in.
		if (AppSettings.AutoLookup && call.Length >= 4 && !IsNumeric(call)) lookupTimer.Start();
	}

	//log sendiri dulu, lalu DB lokal, lalu cache - tanpa internet
	LookupResult FromLogOrCache(string call) {
		// The most recent logged QSO with the same call, ignoring case, that has a name or QTH
		// wins. Only after that are the local database and then the cache tried.
		Qso prev = log.Qsos.LastOrDefault(q => string.Equals(q.Call, call, StringComparison.OrdinalIgnoreCase) && (q.Name.Length > 0 || q.Qth.Length > 0));
		if (prev != null) return new LookupResult { Call = call, Name = prev.Name, Qth = prev.Qth, Country = prev.Country, Locator = prev.Locator, Source = "log" };
		return CallsignDb.Find(call) ?? CallsignLookup.Cached(call);
	}

	//--- ping server: bukan cuma tebak koneksi WiFi, tapi coba jangkau server lookup - gagal/timeout 6 dtk = offline
	async void CheckOnline() {
		// netChecking stops a second check from starting while one is still waiting. The ping runs
		// on the thread pool, and the result is applied after the await, back on the UI thread.
		if (netChecking) return;
		netChecking = true;
		bool ok;
		try { ok = await Task.Run(() => PingServer()); } catch { ok = false; }
		netChecking = false;
		netLastCheck = DateTime.Now;
		SetOnline(ok);
	}

	static bool PingServer() {
		// With no network interface up, it reports offline at once instead of waiting up to 6 s
		// for a timeout.
		if (!NetworkInterface.GetIsNetworkAvailable()) return false;	//jelas tdk ada koneksi, hemat timeout
		string url = AppSettings.ServerUrl;
		if (string.IsNullOrEmpty(url)) url = "https://lookup.example/";
		try {
			// A HEAD request with 6 s limits and no redirects. Any response, redirects included,
			// counts as the server being reachable. A built-in default address is used when
			// ServerUrl is empty.
			var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
			req.Method = "HEAD";
			req.Timeout = 6000;
			req.ReadWriteTimeout = 6000;
			req.UserAgent = "SelbeNix/1.0";
			req.AllowAutoRedirect = false;
			using (var resp = req.GetResponse()) return true;		//2xx/3xx = server terjangkau
		} catch (System.Net.WebException ex) {
			//error HTTP (4xx/5xx) = server tetap hidup, itu "online"
			if (ex.Response != null) { ex.Response.Close(); return true; }
			return false;											//timeout/DNS/putus = offline
		} catch {
			return false;
		}
	}

	void SetOnline(bool ok) {
		// changed lets the "Internet OFF" status message appear only when the state switches to
		// offline, not on every failed recheck.
		bool changed = isOnline != ok;
		isOnline = ok;
		string name = AppSettings.ServerUrl;
		// The tooltip names only the server host. If ServerUrl is not a valid URI, the raw setting
		// is shown instead.
		try { name = new Uri(AppSettings.ServerUrl).Host; } catch { }
		if (ok) {
			stNet.Text = "● Online";
			stNet.ForeColor = NetGreen;
			stNet.ToolTipText = "Online - " + name + " terjangkau (cek " + netLastCheck.ToString("HH:mm:ss") + ")";
		} else {
			stNet.Text = "● Offline";
			stNet.ForeColor = NetRed;
			stNet.ToolTipText = "Internet OFF / " + name + " tidak terjangkau (cek " + netLastCheck.ToString("HH:mm:ss") + ")\r\nLookup memakai data callsign lokal. Klik untuk cek ulang.";
			if (changed && isOnline == false) stLookup.Text = "Internet OFF - lookup pakai data lokal saja";
		}
		// This interval change is what makes the check repeat faster while offline: every 8 s
		// instead of 20 s.
		netCheckTimer.Interval = ok ? 20000 : 8000;	//selalu terpantau: offline dicek lebih rapat biar cepat sadar kalau sudah nyambung
	}

	//status data callsign untuk ditampilkan di status bar saat startup
	void ShowDataStatus() {
		// Shows the local callsign data state. A load error goes first, then a missing database,
		// then the count with age in days. For example, data updated 45 days ago gets "45 hari
		// lalu" and the advice to update. With no update date, age is 0 and no advice is added.
		if (CallsignDb.LastError != null) { stLookup.Text = CallsignDb.LastError; return; }
		if (CallsignDb.Count == 0) { stLookup.Text = "Data callsign lokal belum ada (Config > Update Data Callsign)"; return; }
		DateTime? upd = CallsignDb.LastUpdateLocal;
		int age = upd == null ? 0 : (int)(DateTime.Now - upd.Value).TotalDays;
		stLookup.Text = "Data callsign: " + CallsignDb.Count.ToString("N0") + (upd == null ? "" : "  (update " + (age == 0 ? "hari ini" : age + " hari lalu") + ")") + (age >= 30 ? "  - sebaiknya update" : "");
	}

	/// <summary>
	/// Uses invariant culture, so "7085" and "14.225" count as numbers. Callers use this to keep
	/// frequencies typed in the call box out of lookups, status and logging.
	/// </summary>
	static bool IsNumeric(string s) {
		double d;
		return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d);
	}

	/// <summary>
	/// Fills Name, QTH and locator only where they are still empty, and flags each filled field as
	/// auto. The lookup line always shows the full result with its source.
	/// </summary>
	void FillFromLookup(LookupResult r) {
		lastAutoCall = r.Call;
		// lastAutoCall is recorded first, so OnCallChanged knows which call the auto fields belong
		// to.
		if (txtName.Text.Length == 0 && r.Name.Length > 0) { txtName.Text = r.Name; nameAuto = true; }
		if (txtQth.Text.Length == 0 && r.Qth.Length > 0) { txtQth.Text = r.Qth; qthAuto = true; }
		if (locator.Length == 0 && r.Locator.Length > 0) { locator = r.Locator; locAuto = true; }
		lblLookup.Text = r.Source + ": " + r.Name + (r.Qth.Length > 0 ? " - " + r.Qth : "") + (r.Country.Length > 0 ? " (" + r.Country + ")" : "") + (r.Locator.Length > 0 ? "  " + r.Locator : "");
	}

	//lookup callsign online - hasilnya diisi ke entry
	async void DoOnlineLookup(bool manual) {
		// Three-character minimum, and numeric text is rejected. A manual lookup (F5 or the
		// button) skips the other checks. An automatic one is dropped when AutoLookup is off, when
		// the local database already knows the call, or when the last check found the network
		// offline.
		string call = txtCall.Text.Trim();
		if (call.Length < 3 || IsNumeric(call)) return;
		if (!manual && !AppSettings.AutoLookup) return;				//otomatis = cuma lewat debounce, bukan panggilan internet per huruf
		if (!manual && CallsignDb.Find(call) != null) return;		//otomatis: sudah ketemu di DB lokal
		if (!manual && isOnline == false) return;					//otomatis: internet mati = diam
		stLookup.Text = "Lookup " + call + "...";
		try {
			LookupResult r = await CallsignLookup.OnlineAsync(call);
			// The call box may have changed while the request was running. A result for an older
			// call is thrown away so it cannot fill fields that belong to a new call.
			if (txtCall.Text.Trim() != call) return;				//callsign sudah berubah, hasilnya usang
			if (r == null) stLookup.Text = call + ": tidak ditemukan online";
			else { FillFromLookup(r); stLookup.Text = call + ": ditemukan (" + r.Source + ")"; }
		} catch (Exception ex) {
			stLookup.Text = "Lookup gagal: " + ex.Message;
			// A lookup failure starts a fresh connectivity check, so the indicator catches up with
			// a real outage.
			CheckOnline();											//cek ulang status nyata - siapa tau sudah offline
		}
	}

	//--- score berjalan untuk entry sekarang
	void UpdateCallStatus() {
		// engine is null until the first RefreshAll, for example while BuildBottom sets the
		// initial band and mode.
		if (engine == null) return;
		string call = txtCall.Text.Trim();
		lblStatus.Text = "";
		lblStatus.BackColor = Theme.Blue;
		txtCall.BackColor = SystemColors.Window;
		txtEx1.BackColor = SystemColors.Window;
		if (call.Length < 3 || IsNumeric(call)) return;

		// The status has a fixed priority. DUPE returns at once, then NEW MULT, and only otherwise
		// the points this QSO would score. The yellow bad-exchange mark is only checked for calls
		// that are not dupes.
		bool dupe = engine.IsDupe(log.Qsos, call, cboBand.Text, cboMode.Text, null);
		if (dupe) {
			txtCall.BackColor = DupeColor;
			lblStatus.Text = "DUPE";
			lblStatus.BackColor = DupeColor;
			return;
		}
		string ex1 = txtEx1.Text.Trim();
		// When the contest lists valid mults and has a first mult type, an exchange whose mult
		// token is not in that list turns Exch yellow. The QSO can still be logged.
		if (ex1.Length > 0 && udc.ValidMults.Count > 0 && udc.Mult1Type.Length > 0) {		//exchange diisi tapi bukan mult yg dikenal (mis. typo state)
			string key = ContestEngine.ExchToken(BuildExch(), udc.Mult1Field);
			if (!udc.ValidMults.Contains(key)) txtEx1.BackColor = BadExchColor;
		}
		// A trial QSO is built from the current entry, the same way LogQso builds the real one, so
		// the shown points and mult status match what logging would give.
		Qso q = BuildQso();
		if (engine.WouldBeNewMult(log.Qsos, q)) {
			lblStatus.Text = "NEW MULT";
			lblStatus.BackColor = MultColor;
			return;
		}
		lblStatus.Text = engine.QsoPoints(q) + " pts";
	}

	/// <summary>
	/// Lists logged calls that contain the typed text anywhere, ignoring case, once per call with
	/// its bands. For example, typing "DX" lists every call containing DX. Less than two characters
	/// empties the list.
	/// </summary>
	void UpdateCheckPartial(string text) {
		lstCheck.BeginUpdate();
		lstCheck.Items.Clear();
		if (text.Length >= 2) {
			foreach (var g in log.Qsos.Where(q => q.Call.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).GroupBy(q => q.Call)) {
				string bands = string.Join(",", g.Select(q => q.Band).Distinct());
				lstCheck.Items.Add(g.Key.PadRight(11) + " " + bands);
				// At most 40 calls are listed.
				if (lstCheck.Items.Count >= 40) break;
			}
		}
		lstCheck.EndUpdate();
	}

	/// <summary>
	/// A hidden Exch2 box adds nothing. With Exch "12" and Exch2 "CA" the result is "12 CA", and
	/// with an empty Exch2 it is just "12".
	/// </summary>
	string BuildExch() {
		string ex1 = txtEx1.Text.Trim();
		string ex2 = txtEx2.Visible ? txtEx2.Text.Trim() : "";
		return (ex1 + " " + ex2).Trim();
	}

	//kontes dg exchange kirim tetap (bukan nomor urut QSO): CQWW/Zone, WW DIGI/Grid
	bool FixedSentContest() {
		// Joins the contest's names, mult types, exchange fields and Cabrillo keys into one
		// uppercase string. Hyphens and underscores are removed and spaces become '|'. A Mult1Type
		// of "Zone" therefore matches ZONE, and "WW-DIGI" becomes WWDIGI.
		string id = (udc.Name + " " + udc.CabrilloName + " " + udc.Mult1Type + " " + udc.Mult2Type + " " +
			string.Join(" ", udc.ExchangeFields) + " " + string.Join(" ", udc.CabrilloFields.Select(c => c.Key))).ToUpperInvariant().Replace("-", "").Replace("_", "").Replace(" ", "|");
		return id.Contains("CQWW") || id.Contains("WWDIGI") || id.Contains("ZONE") || id.Contains("GRID");
	}

	//sent exchange berikutnya di log ini. Nomor urut mulai dari angka di SentExchange
	//+ jumlah QSO yg sudah di-log, atau nomor numerik terbesar di log + 1.
	string NextSentExch() {
		// The sent exchange is built from the header's SentExchange. A fixed-exchange contest gets
		// it back as it is, with leading zeros stripped if it is numeric. Other contests continue
		// a serial number. Anything else, such as "59" or letters, is returned unchanged.
		string s = log.Header.SentExchange.Trim();
		if (FixedSentContest()) {
			if (s.Length > 0) { int fx; if (s.All(char.IsDigit) && int.TryParse(s, out fx)) return fx.ToString(); }
			return s.ToUpperInvariant();		//exchange tetap (mis. zone/grid) - tidak diberi nomor urut
		}
		// It counts as a serial only when it is all digits and either has a leading zero or is at
		// least three digits long. "001", "0001" and "5001" qualify. "59" and "12" do not.
		if (s.Length > 0 && s.All(char.IsDigit) && (s.StartsWith("0") || s.Length >= 3)) {		//nomor seri: 003, 0001, 5001
			int n;
			if (int.TryParse(s, out n)) {
				//sumber utama: nomor numerik TERBESAR yg sudah ada di log, sambung setelahnya
				int next = n + log.Qsos.Count;
				// The largest number among the first tokens of logged sent exchanges takes over
				// from the count. Tokens longer than five characters are skipped. Example: header
				// "001" with five QSOs sent "001" to "005" gives max(1, 6) = 6, which is returned
				// as "006".
				int maxSeri = 0;
				foreach (var q in log.Qsos) {
					string sq = (q.ExchSent ?? "").Trim(); int sp = sq.IndexOf(' '); if (sp > 0) sq = sq.Substring(0, sp);	//ambil token pertama saja
					int v; if (sq.Length > 0 && sq.Length <= 5 && int.TryParse(sq, out v) && v > maxSeri) maxSeri = v;
				}
				if (maxSeri > 0) next = Math.Max(n, maxSeri + 1);
				// Padding keeps at least three digits, or the header's own width if that is
				// longer. With "0001" the next number after 41 is "0042".
				return next.ToString().PadLeft(Math.Max(3, s.Length), '0');
			}
		}
		return s;
	}

	//exchange kirim yg diketik operator jadi patokan QSO berikutnya (contest exchange tetap, atau exchange berhuruf bukan seri)
	void RememberFixedSent(string sent) {
		// Called by LogQso before the QSO is added. A value equal to the one that would have been
		// suggested is ignored, so only a value the operator changed becomes the new header
		// SentExchange.
		string s = (sent ?? "").Trim().ToUpperInvariant();
		if (s.Length == 0 || s == NextSentExch()) return;
		bool hasLetter = s.Any(char.IsLetter);
		// It is stored for fixed-exchange contests, or when it contains letters and the contest is
		// not a serial exchange. Serial numbers typed by hand are never stored. For fixed contests
		// a numeric value loses its leading zeros first, so "05" is stored as "5".
		if (FixedSentContest() || (hasLetter && !udc.IsSerialExchange)) {
			if (FixedSentContest()) { int fx; if (s.All(char.IsDigit) && int.TryParse(s, out fx)) s = fx.ToString(); }
			log.Header.SentExchange = s;
		}
	}

	/// <summary>
	/// Builds a QSO from the entry boxes, stamped with the current UTC time. Nr is left for LogQso
	/// to set. Both UpdateCallStatus and LogQso use it.
	/// </summary>
	Qso BuildQso() {
		var q = new Qso();
		q.TimeUtc = DateTime.UtcNow;
		q.Call = txtCall.Text.Trim().ToUpperInvariant();
		q.Band = cboBand.Text;
		q.Mode = cboMode.Text;
		double d;
		// A frequency that does not parse leaves FreqKhz at 0, and RefreshAll shows 0 as an empty
		// cell.
		double.TryParse(txtFreq.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d);
		q.FreqKhz = d;
		q.RstSent = txtSnt.Text.Trim();
		q.RstRcvd = txtRcv.Text.Trim();
		// The sent exchange is taken from the visible SntNr box if it is filled, otherwise from
		// NextSentExch. For fixed-exchange contests a numeric value loses its leading zeros.
		q.ExchSent = txtSntNr.Visible && txtSntNr.Text.Trim().Length > 0 ? txtSntNr.Text.Trim().ToUpperInvariant() : NextSentExch();
		int nr;
		if (FixedSentContest() && q.ExchSent.Length > 0 && q.ExchSent.All(char.IsDigit) && int.TryParse(q.ExchSent, out nr)) q.ExchSent = nr.ToString();	//angka: nol di depan dibuang
		q.ExchRcvd = BuildExch();
		q.Name = txtName.Text.Trim();
		q.Qth = txtQth.Text.Trim();
		q.Locator = locator;
		var ci = PrefixTable.Lookup(q.Call);
		q.Country = ci == null ? "" : ci.Country;
		return q;
	}

	/// <summary>
	/// Logging is refused with a beep on a short or numeric call, and on an empty exchange when the
	/// contest has exchange fields and the log type is not GENERAL.
	/// </summary>
	void LogQso() {
		string call = txtCall.Text.Trim();
		if (call.Length < 3 || IsNumeric(call)) {
			System.Media.SystemSounds.Beep.Play();
			txtCall.Focus();
			return;
		}
		if (udc.ExchangeFields.Count > 0 && txtEx1.Text.Trim().Length == 0 && log.Header.LogType != "GENERAL") {
			System.Media.SystemSounds.Beep.Play();
			txtEx1.Focus();
			return;
		}
		Qso q = BuildQso();
		// This must run before the QSO is added. NextSentExch still gives the value suggested for
		// this QSO, which RememberFixedSent compares against.
		RememberFixedSent(q.ExchSent);		//nomor yg diketik jadi patokan QSO berikutnya - Sent Exchange di header ikut berubah
		// One above the highest existing Nr, not the count plus one, so numbers stay unique after
		// QSOs in the middle are deleted.
		q.Nr = log.Qsos.Count == 0 ? 1 : log.Qsos.Max(x => x.Nr) + 1;
		log.Qsos.Add(q);
		qsoBaru = q;
		// Recalculation and saving happen before Wipe, so the wiped entry shows the next sent
		// exchange for the log that now holds this QSO.
		RefreshAll();
		SaveLog();
		stLookup.Text = "Logged: " + q.Call + " " + q.Band + " " + q.Mode;
		Wipe();
	}

	/// <summary>
	/// Resets the entry for the next QSO but keeps band, mode and frequency. Clearing the call box
	/// runs OnCallChanged once more with an empty call.
	/// </summary>
	void Wipe() {
		// Stopping the debounce keeps a pending automatic lookup for the cleared call from firing
		// after the wipe.
		lookupTimer.Stop();
		txtCall.Clear();
		txtEx1.Clear();
		txtEx2.Clear();
		txtName.Clear();
		txtQth.Clear();
		locator = "";
		nameAuto = qthAuto = locAuto = false;
		lastAutoCall = "";
		string rst = Modes.DefaultRst(cboMode.Text);
		txtSnt.Text = rst; txtRcv.Text = rst;
		lblCountry.Text = "";
		lblLookup.Text = "";
		lblSentExch.Text = "Sent: " + NextSentExch();
		txtSntNr.Text = NextSentExch();
		txtCall.Focus();
	}

	/// <summary>
	/// Returns the Qso stored in the Tag of the first selected row, or null when nothing is
	/// selected.
	/// </summary>
	Qso SelectedQso() {
		if (lvLog.SelectedItems.Count == 0) return null;
		return lvLog.SelectedItems[0].Tag as Qso;
	}

	void EditSelected() {
		Qso q = SelectedQso();
		if (q != null) EditQso(q);
	}

	void EditQso(Qso q) {
		// The PropertyGrid edits a copy, so Cancel leaves the logged QSO exactly as it was.
		Qso edit = q.Clone();
		using (var f = new Form()) {
			f.Text = "Edit QSO #" + q.Nr + " - " + q.Call;
			f.Size = new Size(420, 520);
			f.StartPosition = FormStartPosition.CenterParent;
			var grid = new PropertyGrid();
			grid.Dock = DockStyle.Fill;
			grid.SelectedObject = edit;
			grid.ToolbarVisible = false;
			var pnl = new Panel();
			pnl.Dock = DockStyle.Bottom;
			pnl.Height = 40;
			var btnOk = new Button();
			btnOk.Text = "Simpan";
			btnOk.SetBounds(220, 8, 80, 25);
			btnOk.DialogResult = DialogResult.OK;
			var btnCancel = new Button();
			btnCancel.Text = "Batal";
			btnCancel.SetBounds(310, 8, 80, 25);
			btnCancel.DialogResult = DialogResult.Cancel;
			pnl.Controls.Add(btnOk);
			pnl.Controls.Add(btnCancel);
			f.Controls.Add(grid);
			f.Controls.Add(pnl);
			Theme.Apply(f);
			f.AcceptButton = btnOk;
			f.CancelButton = btnCancel;
			// Leaving the using block disposes the dialog. The copy stays valid afterwards and is
			// applied below.
			if (f.ShowDialog(this) != DialogResult.OK) return;
		}
		edit.Call = (edit.Call ?? "").ToUpperInvariant().Trim();
		// The copy replaces the original at the same position in the list. If the original is no
		// longer in the log, the edit is dropped.
		int i = log.Qsos.IndexOf(q);
		if (i >= 0) log.Qsos[i] = edit;
		RefreshAll();
		SaveLog();
	}

	void DeleteSelected() {
		Qso q = SelectedQso();
		if (q == null) return;
		// Asks Yes/No first. Any answer other than Yes leaves the log unchanged.
		if (MessageBox.Show(this, "Hapus QSO #" + q.Nr + " " + q.Call + " ?", "Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
		log.Qsos.Remove(q);
		RefreshAll();
		SaveLog();
	}

	//peta bunga api: tarik data terbaru dari log aktif, sekalian refresh window rekap (kalau terbuka)
	void ShowPeta() {
		// At most one map window is open. An open one is restored and brought forward instead of
		// being created again. A new one gets the current log, the log name, MyCall and the
		// station grid.
		if (petaForm != null && !petaForm.IsDisposed) {
			if (petaForm.WindowState == FormWindowState.Minimized) petaForm.WindowState = FormWindowState.Normal;
			petaForm.Activate();
		} else {
			petaForm = new FormPeta(DataPeta(), log.Header.DisplayName, AppSettings.MyCall, PetaGeo.GridStasiun());
			// Clearing the field on close is what lets UpdateViews and ShowPeta tell that no map
			// window is open.
			petaForm.FormClosed += delegate { petaForm = null; txtCall.Focus(); };
			petaForm.Show(this);
		}
	}

	/// <summary>
	/// Like ShowPeta. The recap window gets the live log and contest, and UpdateViews reloads it
	/// after each RefreshAll.
	/// </summary>
	void ShowRekap() {
		if (rekapForm != null && !rekapForm.IsDisposed) {
			if (rekapForm.WindowState == FormWindowState.Minimized) rekapForm.WindowState = FormWindowState.Normal;
			rekapForm.Activate();
		} else {
			rekapForm = new RekapForm(log, udc);
			rekapForm.FormClosed += delegate { rekapForm = null; txtCall.Focus(); };
			rekapForm.Show(this);
		}
	}

	List<QsoPeta> DataPeta() {
		// The map data is in logging time order, with Nr breaking ties, which is the same order as
		// the QSO list.
		return log.Qsos.OrderBy(x => x.TimeUtc).ThenBy(x => x.Nr).Select(QsoPeta.Dari).ToList();
	}

	//sinkronisasi peta & rekap ke log aktif - dipanggil setelah tiap RefreshAll
	void UpdateViews() {
		// qsoBaru is read and cleared together. Only the RefreshAll right after LogQso adds a
		// single animated QSO; an edit, delete or import reloads the whole map instead.
		var baru = qsoBaru;
		qsoBaru = null;
		try {
			if (petaForm != null && !petaForm.IsDisposed) {
				// Errors in the map or recap windows are swallowed, so they cannot break logging.
				if (baru != null) petaForm.TambahQso(QsoPeta.Dari(baru));
				else petaForm.Muat(DataPeta(), false);
			}
			if (rekapForm != null && !rekapForm.IsDisposed) rekapForm.Muat(log, udc);
		} catch { }
	}

	//--- perhitungan utama ulang
	void RefreshAll() {
		// Scoring is always rebuilt from scratch with a fresh engine for the current udc. Recalc
		// sets the dupe, mult and point values that the rows below show on each QSO.
		engine = new ContestEngine(udc);
		engine.Recalc(log.Qsos);

		//log list
		lvLog.BeginUpdate();
		lvLog.Items.Clear();
		// The bold font is created once and then reused for every mult row on each refresh.
		boldFont = boldFont ?? new Font(lvLog.Font, FontStyle.Bold);
		// Rows are in time order with Nr breaking ties. Dupes are red, and rows with a first or
		// second mult are bold blue. The Mult column shows DUPE instead of mult tags for a dupe.
		foreach (var q in log.Qsos.OrderBy(x => x.TimeUtc).ThenBy(x => x.Nr)) {
			string multTag = (q.IsMult1 ? "M1 " : "") + (q.IsMult2 ? "M2" : "");
			var item = new ListViewItem(new[] { q.Nr.ToString(), q.TimeUtc.ToString("yyyy-MM-dd HH:mm"), q.Call, q.Band, q.Mode,
				q.FreqKhz > 0 ? q.FreqKhz.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) : "",
				q.RstSent, q.RstRcvd, q.ExchSent, q.ExchRcvd, q.Name, q.Qth, q.Country, q.Locator, q.Points.ToString(), q.IsDupe ? "DUPE" : multTag.Trim() });
			item.Tag = q;
			// Items.Count before the Add is the row index, so even and odd rows alternate between
			// the two list colours.
			item.BackColor = lvLog.Items.Count % 2 == 0 ? Theme.BlueList : Theme.BlueAlt;
			if (q.IsDupe) item.ForeColor = Color.Red;
			else if (q.IsMult1 || q.IsMult2) { item.ForeColor = Color.Blue; item.Font = boldFont; }
			lvLog.Items.Add(item);
		}
		lvLog.EndUpdate();
		// Scrolls to the last row, which is the newest QSO by time.
		if (lvLog.Items.Count > 0) lvLog.EnsureVisible(lvLog.Items.Count - 1);

		//score summary per band
		lvScore.BeginUpdate();
		lvScore.Items.Clear();
		foreach (var b in engine.Summary) {
			lvScore.Items.Add(new ListViewItem(new[] { b.Band, b.Qsos.ToString(), b.Dupes.ToString(), b.Points.ToString(), b.Mult1.ToString(), b.Mult2.ToString() }));
		}
		// The Total row takes QSOs, points and mults from the engine totals, but its dupe count is
		// the sum over the band rows.
		var total = new ListViewItem(new[] { "Total", engine.TotalQsos.ToString(), engine.Summary.Sum(b => b.Dupes).ToString(), engine.TotalPoints.ToString(), engine.TotalMult1.ToString(), engine.TotalMult2.ToString() });
		total.Font = totalFont = totalFont ?? new Font(lvScore.Font, FontStyle.Bold);
		lvScore.Items.Add(total);
		lvScore.EndUpdate();

		// Shows the score, plus a points-times-mults breakdown when the contest has any mult type.
		lblInfo.Text = "Score: " + engine.Score.ToString("N0")
			+ (udc.Mult1Type.Length > 0 || udc.Mult2Type.Length > 0 ? "   (" + engine.TotalPoints + " pts x " + engine.TotalMults + " mult)" : "");

		stQsos.Text = "QSO: " + log.Qsos.Count + "  |  " + udc.Name + "  |  " + AppSettings.MyCall;
		// The entry layout and labels are rebuilt on every refresh, so a contest change made
		// through NewLog or EditContestSetup shows at once.
		LayoutEntry();
		lblSentExch.Text = "Sent: " + NextSentExch();
		// A SntNr box the operator is editing keeps its text unless it is empty.
		if (txtSntNr.Text.Trim().Length == 0 || !txtSntNr.Focused) txtSntNr.Text = NextSentExch();
		lvScore.Columns[4].Text = udc.ScoreMultNames.Length > 0 ? udc.ScoreMultNames[0] : "Mult1";
		lvScore.Columns[5].Text = udc.ScoreMultNames.Length > 1 ? udc.ScoreMultNames[1] : "Mult2";
		this.Text = "SYRENIX Contest Logger  -  " + log.Header.DisplayName + "  -  " + AppSettings.MyCall + (currentPath.Length > 0 ? "  [" + Path.GetFileName(currentPath) + "]" : "");
		UpdateCallStatus();
		UpdateViews();
	}

	//--- file handling
	void OpenStartupLog() {
		// Opens the last used log if it still exists. If it fails to open, the start continues
		// silently with a new General log.
		if (AppSettings.LastLog.Length > 0 && File.Exists(AppSettings.LastLog)) {
			try { OpenLog(AppSettings.LastLog); return; } catch { }
		}
		log = new LogFile();
		udc = UdcContest.General();
		RefreshAll();
		Wipe();
		// The new-log dialog is posted instead of shown here, so it opens after the Load handler
		// has finished and the main window is up.
		this.BeginInvoke((Action)NewLog);		//prompt new log
	}

	/// <summary>
	/// Saves the current log first, then replaces log, header and contest with the dialog's result.
	/// The new file is named from the contest and UTC time, for example
	/// Test_Contest_20240101_1200.syrenix. It is written right away, even with no QSOs, and
	/// remembered as LastLog.
	/// </summary>
	void NewLog() {
		using (var f = new NewLogForm(log.Header, log.Qsos.Count, null)) {
			if (f.ShowDialog(this) != DialogResult.OK) return;
			SaveLog();
			log = new LogFile();
			log.Header = f.Header;
			udc = f.Contest;
			ApplyUdcMode();
			currentPath = Path.Combine(AppSettings.LogDir, MakeSafe(udc.Name) + "_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmm") + ".syrenix");
			SaveLog();
			AppSettings.LastLog = currentPath;
			AppSettings.Save();
			RefreshAll();
			Wipe();
		}
	}

	/// <summary>
	/// Changes header and contest rules on the current log and keeps its QSOs. RefreshAll then
	/// rescores every QSO under the new rules.
	/// </summary>
	void EditContestSetup() {
		using (var f = new NewLogForm(log.Header, log.Qsos.Count, null)) {
			f.Text = "SYRENIX Contest Logger - Contest Setup (log sekarang)";
			if (f.ShowDialog(this) != DialogResult.OK) return;
			log.Header = f.Header;
			udc = f.Contest;
			ApplyUdcMode();
			RefreshAll();
			SaveLog();
		}
	}

	/// <summary>
	/// Replaces every character that is invalid in a file name, and every space, with '_'. "My
	/// Test/1" becomes "My_Test_1".
	/// </summary>
	static string MakeSafe(string s) {
		foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
		return s.Replace(' ', '_');
	}

	/// <summary>
	/// The current log is saved before another one is opened. A load failure is shown as a message,
	/// and the current log stays.
	/// </summary>
	void OpenLogDialog() {
		using (var dlg = new OpenFileDialog()) {
			dlg.Filter = "SYRENIX log (*.syrenix)|*.syrenix|Semua file|*.*";
			dlg.InitialDirectory = AppSettings.LogDir;
			if (dlg.ShowDialog(this) != DialogResult.OK) return;
			SaveLog();
			try { OpenLog(dlg.FileName); }
			catch (Exception ex) { MessageBox.Show(this, "Gagal membuka log:\r\n" + ex.Message, "Open", MessageBoxButtons.OK, MessageBoxIcon.Error); }
		}
	}

	/// <summary>
	/// LogFile.Load throws on failure, before log or currentPath are changed. Callers catch it.
	/// </summary>
	void OpenLog(string path) {
		log = LogFile.Load(path);
		currentPath = path;
		udc = UdcContest.General();
		string f = log.Header.UdcFile;
		if (f.Length > 0) {
			if (!File.Exists(f)) {
				// A UDC path that is gone is retried as the same file name inside UdcDir, so logs
				// moved between machines still find their contest file.
				string alt = Path.Combine(AppSettings.UdcDir, Path.GetFileName(f));
				if (File.Exists(alt)) f = alt;
			}
			if (File.Exists(f)) {
				// If the UDC file fails to load, scoring stays on the General contest and the
				// operator is told.
				try { udc = UdcContest.Load(f); ApplyUdcMode(); }
				catch (Exception ex) { MessageBox.Show(this, "Gagal membaca UDC:\r\n" + f + "\r\n" + ex.Message + "\r\nScoring pakai mode umum.", "UDC"); }
			} else {
				// A missing UDC file leaves the General contest in place and tells the operator
				// so.
				MessageBox.Show(this, "File UDC tidak ditemukan:\r\n" + log.Header.UdcFile + "\r\nScoring pakai mode umum.", "UDC");
			}
		}
		// Only a log that opened is remembered as LastLog.
		AppSettings.LastLog = path;
		AppSettings.Save();
		RefreshAll();
		Wipe();
	}

	void ApplyUdcMode() {
		//mode UDC "PH" = SSB di entry
		int i = Array.IndexOf(Modes.Names, udc.Mode == "PH" ? "SSB" : udc.Mode);
		// UDC mode "PH" maps to SSB. A mode name that Modes.Names does not contain leaves the
		// combo unchanged. Setting the index runs the mode handler, which resets the RSTs and the
		// CW controls.
		if (i >= 0) cboMode.SelectedIndex = i;
	}

	/// <summary>
	/// Write errors only show in the status line and are not thrown, so saving from FormClosing
	/// cannot block the window from closing.
	/// </summary>
	void SaveLog() {
		if (log == null) return;
		// An unsaved log with no QSOs is not written. The first save that has QSOs picks a file
		// name from the contest name and UTC time.
		if (currentPath.Length == 0) {
			if (log.Qsos.Count == 0) return;
			currentPath = Path.Combine(AppSettings.LogDir, MakeSafe(udc.Name) + "_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmm") + ".syrenix");
		}
		try { log.Save(currentPath); }
		catch (Exception ex) { stLookup.Text = "GAGAL SIMPAN: " + ex.Message; }
	}

	void SaveAs() {
		using (var dlg = new SaveFileDialog()) {
			dlg.Filter = "SYRENIX log (*.syrenix)|*.syrenix";
			dlg.InitialDirectory = AppSettings.LogDir;
			dlg.FileName = Path.GetFileName(currentPath);
			if (dlg.ShowDialog(this) != DialogResult.OK) return;
			// The new path is used for this save and for every later save.
			currentPath = dlg.FileName;
			SaveLog();
			// RefreshAll runs so the window title shows the new file name.
			RefreshAll();
		}
	}

	/// <summary>
	/// Exporting requires MyCall. The suggested file name replaces '/' in the call with '-', so for
	/// example "XX1/P" gives XX1-P.
	/// </summary>
	void ExportCabrillo() {
		if (AppSettings.MyCall.Length == 0) {
			MessageBox.Show(this, "Isi dulu My Callsign di Config > Station Data.");
			return;
		}
		using (var dlg = new SaveFileDialog()) {
			dlg.Filter = "Cabrillo (*.log)|*.log|Text (*.txt)|*.txt";
			dlg.FileName = MakeSafe(AppSettings.MyCall.Replace('/', '-')) + "_" + MakeSafe(udc.Name) + ".log";
			dlg.InitialDirectory = AppSettings.LogDir;
			if (dlg.ShowDialog(this) != DialogResult.OK) return;
			try {
				// Export uses a fresh engine for the current contest rules.
				new ContestEngine(udc).ExportCabrillo(dlg.FileName, log);
				if (MessageBox.Show(this, "Cabrillo dibuat:\r\n" + dlg.FileName + "\r\n\r\nBuka filenya?", "Cabrillo", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
					System.Diagnostics.Process.Start("notepad.exe", "\"" + dlg.FileName + "\"");
			} catch (Exception ex) {
				MessageBox.Show(this, ex.Message, "Cabrillo", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
	}

	//isi Name & Kota yg kosong dari data callsign lokal / cache
	int LengkapiQso(IEnumerable<Qso> qsos) {
		// Fills empty Name, QTH and locator on the given QSOs in place, from the local database
		// and then the cache. Existing values are never overwritten. The return value counts QSOs
		// that got at least one field.
		int dilengkapi = 0;
		foreach (var q in qsos) {
			// QSOs that already have both Name and QTH are skipped whole, so their locator is
			// never filled here.
			if ((q.Name ?? "").Length > 0 && (q.Qth ?? "").Length > 0) continue;
			// The call goes through PetaGeo.CallDasar before the lookup. Results shorter than
			// three characters are skipped.
			string c = PetaGeo.CallDasar(q.Call ?? "");
			if (c.Length < 3) continue;
			LookupResult r = CallsignDb.Find(c) ?? CallsignLookup.Cached(c);
			if (r == null) continue;
			bool ok = false;
			if ((q.Name ?? "").Length == 0 && !string.IsNullOrEmpty(r.Name)) { q.Name = r.Name; ok = true; }
			if ((q.Qth ?? "").Length == 0 && !string.IsNullOrEmpty(r.Qth)) { q.Qth = r.Qth; ok = true; }
			if ((q.Locator ?? "").Length == 0 && !string.IsNullOrEmpty(r.Locator)) { q.Locator = r.Locator; ok = true; }
			if (ok) dilengkapi++;
		}
		return dilengkapi;
	}

	void LengkapiLog() {
		// kosong counts QSOs missing a name or a QTH. The message then reports how many of those
		// were filled, for example "3 dari 10".
		int kosong = log.Qsos.Count(q => (q.Name ?? "").Length == 0 || (q.Qth ?? "").Length == 0);
		if (kosong == 0) {
			MessageBox.Show(this, "Semua QSO sudah punya Nama dan Kota.", "Lengkapi Nama & Kota", MessageBoxButtons.OK, MessageBoxIcon.Information);
			return;
		}
		// Refresh and save happen only when something changed.
		int dilengkapi = LengkapiQso(log.Qsos);
		if (dilengkapi > 0) { RefreshAll(); SaveLog(); }
		MessageBox.Show(this, dilengkapi + " dari " + kosong + " QSO dilengkapi dari data callsign." + (dilengkapi < kosong ? "\r\n\r\nSisanya tidak ada di data callsign (stasiun DX / callsign baru), atau data callsign belum diunduh (Config > Update Data Callsign)." : ""), "Lengkapi Nama & Kota", MessageBoxButtons.OK, MessageBoxIcon.Information);
	}

	//sambungkan log ADIF dari sumber lain ke log sekarang
	void ImportAdif() {
		// Merges QSOs from an ADIF file into the current log, after a confirmation that lists
		// total, skipped and new counts.
		using (var dlg = new OpenFileDialog()) {
			dlg.Title = "Import ADIF ke log " + log.Header.DisplayName;
			dlg.Filter = "ADIF (*.adi;*.adif)|*.adi;*.adif|Semua file|*.*";
			dlg.InitialDirectory = AppSettings.LogDir;
			if (dlg.ShowDialog(this) != DialogResult.OK) return;
			List<Qso> baca;
			int invalid;
			try {
				// ImportAdif reports how many records it skipped as incomplete through invalid. A
				// read error stops the import before the log changes.
				baca = ContestEngine.ImportAdif(dlg.FileName, out invalid);
			} catch (Exception ex) {
				MessageBox.Show(this, "Gagal membaca file ADIF:\r\n" + ex.Message, "Import ADIF", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			if (baca.Count == 0) {
				MessageBox.Show(this, "Tidak ada QSO yang bisa dibaca di file ini.", "Import ADIF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			//buang yang sudah ada di log sekarang (anggap sama kalau callsign + band + mode sama dan selisih waktu <= 2 menit)
			var tambah = new List<Qso>();
			int duplikat = 0;
			foreach (var q in baca) {
				// The check also runs against QSOs already accepted from this file, so duplicates
				// inside the file are dropped too. Example: same call, band and mode at 12:00 and
				// 12:02 makes the second a duplicate. At 12:03 it would be added.
				bool ada = log.Qsos.Concat(tambah).Any(x => string.Equals(x.Call, q.Call, StringComparison.OrdinalIgnoreCase)
					&& x.Band == q.Band && x.Mode == q.Mode && Math.Abs((x.TimeUtc - q.TimeUtc).TotalMinutes) <= 2);
				if (ada) duplikat++; else tambah.Add(q);
			}
			// Min and Max are only taken after an empty result has already returned.
			var dari = baca.Min(q => q.TimeUtc);
			var sampai = baca.Max(q => q.TimeUtc);
			string msg = "File: " + Path.GetFileName(dlg.FileName) + "\r\n"
				+ "QSO di file: " + baca.Count + "  (" + dari.ToString("yyyy-MM-dd HH:mm") + " s/d " + sampai.ToString("yyyy-MM-dd HH:mm") + " UTC)\r\n"
				+ (duplikat > 0 ? "Sudah ada di log (dilewati): " + duplikat + "\r\n" : "")
				+ (invalid > 0 ? "Tidak lengkap (dilewati): " + invalid + "\r\n" : "")
				+ "\r\nTambahkan " + tambah.Count + " QSO ke log \"" + log.Header.DisplayName + "\"?";
			if (tambah.Count == 0) {
				// When nothing is new, the message is cut before its last blank line, which drops
				// the closing question.
				MessageBox.Show(this, msg.Substring(0, msg.LastIndexOf("\r\n\r\n")) + "\r\n\r\nSemua QSO sudah ada di log.", "Import ADIF", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			if (MessageBox.Show(this, msg, "Import ADIF", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

			// Imported QSOs get numbers after the current highest Nr, in time order. An empty log
			// starts at 1.
			int nr = log.Qsos.Count == 0 ? 0 : log.Qsos.Max(x => x.Nr);
			foreach (var q in tambah.OrderBy(x => x.TimeUtc)) { q.Nr = ++nr; log.Qsos.Add(q); }
			// Only the imported QSOs are filled in from callsign data. QSOs already in the log are
			// left alone.
			int dilengkapi = LengkapiQso(tambah);
			RefreshAll();
			SaveLog();
			Wipe();
			stLookup.Text = "Import ADIF: " + tambah.Count + " QSO ditambahkan"
				+ (dilengkapi > 0 ? ", " + dilengkapi + " nama/kota dilengkapi dari data callsign" : "")
				+ ". Nomor kirim berikutnya: " + NextSentExch();
		}
	}

	/// <summary>
	/// Writes the whole log as ADIF under the contest name. Success and failure are both reported
	/// in a message box.
	/// </summary>
	void ExportAdif() {
		using (var dlg = new SaveFileDialog()) {
			dlg.Filter = "ADIF (*.adi)|*.adi";
			dlg.FileName = MakeSafe(udc.Name) + ".adi";
			dlg.InitialDirectory = AppSettings.LogDir;
			if (dlg.ShowDialog(this) != DialogResult.OK) return;
			try {
				ContestEngine.ExportAdif(dlg.FileName, log);
				MessageBox.Show(this, "ADIF dibuat: " + log.Qsos.Count + " QSO", "ADIF");
			} catch (Exception ex) {
				MessageBox.Show(this, ex.Message, "ADIF", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
	}
}
}
