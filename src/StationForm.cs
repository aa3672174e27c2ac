/*
 * Edits the station details and online callsign lookup settings held in AppSettings. The
 * constructor stacks labelled text boxes through Row, which shares a running vertical position,
 * then fills them from the current AppSettings values. OK trims and writes every field back, calls
 * AppSettings.Save and closes with DialogResult.OK. Cancel only sets DialogResult.Cancel and
 * writes nothing. Test Lookup briefly puts the typed URL and token into AppSettings, runs
 * CallsignLookup.OnlineAsync on the test callsign and reports the result in a message box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SelbeNix
{
    public class StationForm : Form
    {
        private TextBox txtCall, txtName, txtGrid, txtAddr, txtEmail, txtUrl, txtToken, txtTest;
        private CheckBox chkAuto;

        public StationForm()
        {
            Text = "Station Data & Callsign Lookup";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 330);
            Font = new Font("Tahoma", 8.25f);

            // y is the top of the next row, and each Row call adds 25. Five rows starting at 12
            // end at 137. The gap makes 145 for the hint, and the URL and token rows sit at 165
            // and 190. The checkbox is at 215 and the test row at 241, which stays above the fixed
            // OK and Cancel buttons at 295.
            int y = 12;
            txtCall = Row("My Callsign", ref y, 120); txtCall.CharacterCasing = CharacterCasing.Upper;
            txtName = Row("Nama", ref y, 250);
            txtGrid = Row("Grid Locator", ref y, 80); txtGrid.CharacterCasing = CharacterCasing.Upper;
            txtAddr = Row("Alamat (Cabrillo)", ref y, 420);
            txtEmail = Row("Email (Cabrillo)", ref y, 250);

            y += 8;
            var hint = new Label();
            hint.Text = "Lookup online — {CALL} diganti callsign. default callbook.example/lookup.php";
            hint.SetBounds(10, y, 540, 15);
            Controls.Add(hint);
            y += 20;
            txtUrl = Row("URL Lookup", ref y, 420);
            txtToken = Row("Token (opsional)", ref y, 250);
            chkAuto = new CheckBox();
            chkAuto.Text = "Lookup otomatis saat mengetik callsign";
            chkAuto.SetBounds(125, y, 300, 20);
            Controls.Add(chkAuto);

            y += 26;
            var tlbl = new Label();
            tlbl.Text = "Test callsign"; tlbl.SetBounds(10, y + 3, 110, 15);
            Controls.Add(tlbl);
            txtTest = new TextBox();
            txtTest.SetBounds(125, y, 100, 20);
            txtTest.CharacterCasing = CharacterCasing.Upper;
            txtTest.Text = "YD2AAA";
            Controls.Add(txtTest);
            var btnTest = new Button();
            btnTest.Text = "Test Lookup"; btnTest.SetBounds(232, y - 1, 90, 23);
            btnTest.Click += async (s, e) =>
            {
                // Keeps the saved URL and token so the test can use the typed values without
                // storing them. The finally block puts them back whether the lookup returns a
                // result, returns null or throws, unless OK has saved new ones meanwhile.
                string oldUrl = AppSettings.LookupUrl, oldTok = AppSettings.LookupToken;
                AppSettings.LookupUrl = txtUrl.Text.Trim();
                AppSettings.LookupToken = txtToken.Text.Trim();
                // Disabling the button blocks a second click while the first lookup is pending. A
                // second test would otherwise capture the already swapped test values as the "old"
                // ones and restore those instead.
                btnTest.Enabled = false;
                try
                {
                    // Execution resumes here on the form's thread after the await, so the message
                    // boxes can use this form as their owner.
                    var r = await CallsignLookup.OnlineAsync(txtTest.Text.Trim());
                    if (r == null)
                        MessageBox.Show(this, "Server merespon, tapi data tidak dikenali / callsign tidak ada.", "Lookup");
                    else
                        MessageBox.Show(this, "Nama: " + r.Name + "\r\nQTH: " + r.Qth + "\r\nNegara: " +
                            r.Country + "\r\nLocator: " + r.Locator, "Lookup OK");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Gagal: " + ex.Message, "Lookup", MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                finally
                {
                    if (DialogResult != DialogResult.OK) { AppSettings.LookupUrl = oldUrl; AppSettings.LookupToken = oldTok; }
                    btnTest.Enabled = true;
                }
            };
            Controls.Add(btnTest);

            var btnOk = new Button();
            btnOk.Text = "OK"; btnOk.SetBounds(400, 295, 70, 25);
            // URL and token are written again here from the boxes, so OK commits the typed values
            // whether or not a test ran.
            btnOk.Click += (s, e) =>
            {
                AppSettings.MyCall = txtCall.Text.Trim();
                AppSettings.MyName = txtName.Text.Trim();
                AppSettings.MyGrid = txtGrid.Text.Trim();
                AppSettings.MyAddress = txtAddr.Text.Trim();
                AppSettings.MyEmail = txtEmail.Text.Trim();
                AppSettings.LookupUrl = txtUrl.Text.Trim();
                AppSettings.LookupToken = txtToken.Text.Trim();
                AppSettings.AutoLookup = chkAuto.Checked;
                AppSettings.Save();
                DialogResult = DialogResult.OK;
                Close();
            };
            var btnCancel = new Button();
            btnCancel.Text = "Cancel"; btnCancel.SetBounds(478, 295, 70, 25);
            btnCancel.DialogResult = DialogResult.Cancel;
            Controls.Add(btnOk); Controls.Add(btnCancel);
            // With these set, Enter runs the OK handler and saves, while Escape acts as Cancel.
            AcceptButton = btnOk; CancelButton = btnCancel;

            txtCall.Text = AppSettings.MyCall;
            txtName.Text = AppSettings.MyName;
            txtGrid.Text = AppSettings.MyGrid;
            txtAddr.Text = AppSettings.MyAddress;
            txtEmail.Text = AppSettings.MyEmail;
            txtUrl.Text = AppSettings.LookupUrl;
            txtToken.Text = AppSettings.LookupToken;
            chkAuto.Checked = AppSettings.AutoLookup;
            Theme.Apply(this);
        }

        /// <summary>
        /// Places a 110-wide label at x 10, set 3 pixels lower so its text lines up with the box. A
        /// text box of width w goes at x 125 on the same row. Then y moves down 25 and the box is
        /// returned to the caller.
        /// </summary>
        private TextBox Row(string label, ref int y, int w)
        {
            var l = new Label();
            l.Text = label; l.SetBounds(10, y + 3, 110, 15);
            var t = new TextBox();
            t.SetBounds(125, y, w, 20);
            Controls.Add(l); Controls.Add(t);
            y += 25;
            return t;
        }
    }
}
