/*
 * A fixed-size dialog for logging in to the callsign server and downloading callsign data into
 * CallsignDb. The constructor builds the controls, and its Shown handler starts VerifyLogin.
 * Button handlers call CallsignDb, and each ends by calling RefreshInfo. RefreshInfo derives the
 * labels and the enabled state of the buttons from three things: the stored
 * AppSettings.ServerToken, the loginValid field and the checkingLogin field. Busy turns the wait
 * cursor on and off. It only disables the download buttons, so RefreshInfo must run afterwards to
 * enable them again.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace SelbeNix
{
	/// <summary>Form update data callsign: login akun web + unduh data callsign.</summary>
	public class UpdateDataForm : Form
	{
		public UpdateDataForm()
		{
			Text = "Update Data Callsign";
			FormBorderStyle = FormBorderStyle.FixedSingle;
			MaximizeBox = MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(520, 350);
			Font = new Font("Tahoma", 8.25f);

			GroupBox gbLogin = new GroupBox();
			gbLogin.Text = "Login akun (sama dengan web contest.example)";
			gbLogin.SetBounds(10, 8, 500, 135);
			Controls.Add(gbLogin);
			txtServer = Row(gbLogin, "Server", 22, 300);
			txtUser = Row(gbLogin, "Callsign", 48, 120);
			txtUser.CharacterCasing = CharacterCasing.Upper;
			txtPass = Row(gbLogin, "Password", 74, 180);
			txtPass.UseSystemPasswordChar = true;
			btnLogin = new Button();
			btnLogin.Text = "Login";
			btnLogin.SetBounds(300, 72, 80, 24);
			// The login is rejected unless the trimmed callsign has at least 3 characters and the
			// password is not empty. The edited server URL is saved to AppSettings before
			// LoginAsync runs. The password box is cleared only when the login succeeds.
			btnLogin.Click += async delegate
			{
				if (txtUser.Text.Trim().Length < 3 || txtPass.Text.Length == 0)
				{
					SetStatus("Isi callsign dan password.", true);
					return;
				}
				// The finally block always runs Busy(false) and then RefreshInfo, so a failed
				// login also restores the buttons to match the current token.
				Busy(true);
				SetStatus("Login...", false);
				try
				{
					AppSettings.ServerUrl = txtServer.Text.Trim();
					await CallsignDb.LoginAsync(txtUser.Text, txtPass.Text);
					txtPass.Clear();
					loginValid = true;
					SetStatus("Login berhasil. Klik Download untuk mengambil data.", false);
				}
				catch (Exception ex) { SetStatus(ex.Message, true); }
				finally { Busy(false); RefreshInfo(); }
			};
			gbLogin.Controls.Add(btnLogin);
			btnLogout = new Button();
			btnLogout.Text = "Logout";
			btnLogout.SetBounds(386, 72, 80, 24);
			// After Logout, RefreshInfo checks ServerToken again, which re-enables the login
			// inputs if the token is now gone.
			btnLogout.Click += delegate { CallsignDb.Logout(); loginValid = false; RefreshInfo(); SetStatus("Sudah logout.", false); };
			gbLogin.Controls.Add(btnLogout);
			lblLogin = new Label();
			lblLogin.SetBounds(90, 104, 400, 18);
			lblLogin.Font = new Font("Tahoma", 8.25f, FontStyle.Bold);
			gbLogin.Controls.Add(lblLogin);

			GroupBox gbData = new GroupBox();
			gbData.Text = "";
			gbData.SetBounds(10, 150, 500, 130);
			Controls.Add(gbData);
			lblData = new Label();
			lblData.SetBounds(12, 22, 476, 36);
			gbData.Controls.Add(lblData);
			btnDelta = new Button();
			btnDelta.Text = "Update Perubahan";
			btnDelta.SetBounds(12, 62, 130, 26);
			btnDelta.Click += delegate { DoUpdate(false); };
			btnFull = new Button();
			btnFull.Text = "Download Semua";
			btnFull.SetBounds(148, 62, 130, 26);
			btnFull.Click += delegate { DoUpdate(true); };
			Button del = new Button();
			del.Text = "Hapus Data Lokal";
			del.SetBounds(358, 62, 130, 26);
			del.Click += delegate
			{
				// Nothing is deleted unless the user answers Yes.
				if (MessageBox.Show(this, "Hapus data callsign?", "Hapus", MessageBoxButtons.YesNo,
					MessageBoxIcon.Question) != DialogResult.Yes) return;
				CallsignDb.DeleteLocal();
				RefreshInfo();
				SetStatus("Data lokal dihapus.", false);
			};
			gbData.Controls.Add(btnDelta);
			gbData.Controls.Add(btnFull);
			gbData.Controls.Add(del);
			Label hint = new Label();
			hint.Text = "Download Semua dibatasi beberapa kali per hari. Sesudahnya cukup Update Perubahan (cepat, kecil).";
			hint.SetBounds(12, 96, 476, 28);
			hint.ForeColor = Color.DimGray;
			gbData.Controls.Add(hint);

			lblStatus = new Label();
			lblStatus.SetBounds(12, 286, 410, 58);
			Controls.Add(lblStatus);

			Button close = new Button();
			close.Text = "Tutup";
			close.SetBounds(430, 300, 80, 28);
			close.DialogResult = DialogResult.OK;
			Controls.Add(close);
			CancelButton = close;

			// isi awal
			txtServer.Text = AppSettings.ServerUrl;
			// Uses the saved server user, and falls back to MyCall when that value is empty.
			txtUser.Text = AppSettings.ServerUser.Length > 0 ? AppSettings.ServerUser : AppSettings.MyCall;
			RefreshInfo();
			Theme.Apply(this);
			// Setiap jendela dibuka, cek apakah login tersimpan masih dikenal server.
			Shown += delegate { VerifyLogin(); };
		}

		TextBox txtServer, txtUser, txtPass;
		Label lblLogin, lblData, lblStatus;
		Button btnLogin, btnLogout, btnDelta, btnFull;

		bool? loginValid;   // null = belum dicek/offline, true/false hasil cek
		/// <summary>
		/// Set to true while VerifyLogin waits for the server. While it is true, RefreshInfo shows
		/// the checking message and disables both download buttons.
		/// </summary>
		bool checkingLogin;

		void RefreshInfo()
		{
			// The branch order matters. A missing token takes priority over every other state.
			// When loginValid is false or null, the code falls through to the last branch.
			bool signed = AppSettings.ServerToken.Length > 0;
			if (!signed)
			{
				lblLogin.Text = "Status: belum login - isi password lalu klik Login";
				lblLogin.ForeColor = Color.Firebrick;
			}
			else if (checkingLogin)
			{
				lblLogin.Text = "Memeriksa login tersimpan " + AppSettings.ServerUser + "...";
				lblLogin.ForeColor = Color.DimGray;
			}
			else if (loginValid == true)
			{
				lblLogin.Text = "Status: login sebagai " + AppSettings.ServerUser +
					" (tersimpan, tidak perlu password)";
				lblLogin.ForeColor = Color.DarkGreen;
			}
			else
			{
				lblLogin.Text = "Login tersimpan " + AppSettings.ServerUser + " (belum bisa dicek - offline)";
				lblLogin.ForeColor = Color.DarkOrange;
			}
			// The callsign box, password box and Login button are enabled only when no token is
			// stored.
			txtUser.Enabled = txtPass.Enabled = btnLogin.Enabled = !signed;
			btnLogout.Enabled = signed;
			btnDelta.Enabled = btnFull.Enabled = signed && !checkingLogin;
			DateTime? last = CallsignDb.LastUpdateLocal;
			// If the count is zero, a non-null LastError selects the message asking for a full
			// download instead of the message for an empty database.
			lblData.Text = CallsignDb.Count > 0
				? "Jumlah: " + CallsignDb.Count.ToString("N0") + " callsign\r\nUpdate terakhir: " +
					(last.HasValue ? last.Value.ToString("dd-MM-yyyy HH:mm") : "-")
				: (CallsignDb.LastError != null
						? "Data perlu diunduh ulang. Klik Download Semua."
						: "Belum ada data. Login lalu klik Download Semua.");
		}

		/// <summary>
		/// Periksa ke server apakah login tersimpan masih berlaku.
		/// </summary>
		async void VerifyLogin()
		{
			// If no token is stored there is nothing to check, so only the labels are refreshed.
			if (AppSettings.ServerToken.Length == 0) { RefreshInfo(); return; }
			checkingLogin = true;
			RefreshInfo();
			try
			{
				loginValid = await CallsignDb.CheckLoginAsync();
			}
			catch
			{
				// jaringan bermasalah - biarkan null (belum bisa dicek)
				loginValid = null;
			}
			// The flag is cleared whether the check succeeded or threw, so the next RefreshInfo
			// can enable the download buttons again.
			checkingLogin = false;
			if (loginValid == false)
				SetStatus("Login tersimpan sudah kedaluwarsa. Silakan login lagi.", true);
			RefreshInfo();
		}

		void Busy(bool b)
		{
			UseWaitCursor = b;
			// The Login button stays disabled while a token exists. The delta and full buttons are
			// disabled here but never re-enabled, which is left to RefreshInfo.
			btnLogin.Enabled = !b && AppSettings.ServerToken.Length == 0;
			if (b) btnDelta.Enabled = btnFull.Enabled = false;
		}

		void SetStatus(string text, bool error)
		{
			lblStatus.Text = text;
			lblStatus.ForeColor = error ? Color.Firebrick : Color.DarkGreen;
		}

		async void DoUpdate(bool full)
		{
			Busy(true);
			SetStatus(full ? "Mengunduh semua data..." : "Mengambil perubahan...", false);
			try
			{
				AppSettings.ServerUrl = txtServer.Text.Trim();
				// When ServerTime is 0 a full download is forced. For example, clicking Update
				// Perubahan with ServerTime 0 calls UpdateAsync(true).
				int n = await CallsignDb.UpdateAsync(full || CallsignDb.ServerTime == 0);
				SetStatus("Selesai: " + n.ToString("N0") + " callsign diterima.", false);
			}
			catch (Exception ex)
			{
				SetStatus(ex.Message, true);
			}
			finally
			{
				Busy(false);
				RefreshInfo();
			}
		}

		/// <summary>
		/// Adds a label at x=12 and a text box at x=90 to the parent and returns the text box. The
		/// label sits 3 pixels lower, so y=48 puts it at 51 to line up with the box.
		/// </summary>
		static TextBox Row(Control parent, string label, int y, int w)
		{
			Label l = new Label(); l.Text = label; l.SetBounds(12, y + 3, 75, 15);
			TextBox t = new TextBox(); t.SetBounds(90, y, w, 20);
			parent.Controls.Add(l); parent.Controls.Add(t);
			return t;
		}
	}
}
