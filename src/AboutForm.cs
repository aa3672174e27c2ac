/*
 * Builds a fixed-size About dialog with a logo, the program name and version, a credit line, a
 * clickable web link and a single OK button. LoadLogo supplies the picture. It prefers an embedded
 * PNG, falls back to a 48×48 drawing of the application icon, and returns null if both fail. The
 * constructor places every control at absolute coordinates, applies the shared theme, and then
 * sets the link colors.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace SelbeNix
{
    // Tentang aplikasi.
    public class AboutForm : Form
    {
        // Website utama pengembang.
        private const string WebUrl = "https://www.logger.example/";

        // Logo:
        //   1) logo .png embedded  (resource SelbeNix.syrenix_logo.png) -> utama
        //   2) ikon aplikasi sebagai cadangan terakhir
        private static Image LoadLogo()
        {
            try
            {
                // The stream is disposed at the end of this block, so the decoded image is copied
                // into a new Bitmap. An Image created by FromStream needs its stream to stay open
                // for its whole lifetime.
                using (Stream s = typeof(AboutForm).Assembly.GetManifestResourceStream(
                           "SelbeNix.syrenix_logo.png"))
                {
                    // A missing resource gives a null stream here. Any decode error is swallowed
                    // by the empty catch, so control falls through to the icon fallback.
                    if (s != null)
                        using (Image im = Image.FromStream(s)) return new Bitmap(im);
                }
            }
            catch { }
            try
            {
                Icon ico = Theme.AppIcon;
                if (ico == null) return null;
                // The icon is drawn onto a transparent 32-bit ARGB canvas so its alpha edges are
                // kept. new Icon(ico, 48, 48) selects the image inside the icon closest to that
                // size.
                Bitmap bmp = new Bitmap(48, 48, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.Transparent);
                    using (Icon sized = new Icon(ico, 48, 48)) g.DrawIcon(sized, new Rectangle(0, 0, 48, 48));
                }
                return bmp;
            }
            catch { return null; }
        }

        public AboutForm()
        {
            Text = "About SYRENIX Contest Logger";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(400, 215);
            Font = new Font("Tahoma", 9f);

            PictureBox pic = new PictureBox();
            pic.SetBounds(20, 22, 64, 64);
            // LoadLogo may return null, in which case the box stays empty and the size-mode test
            // below picks CenterImage.
            pic.Image = LoadLogo();
            // Zoom hanya bila gambar lebih besar dari kotak; gambar kecil
            // ditaruh di tengah tanpa diperbesar.
            pic.SizeMode = (pic.Image != null &&
                            (pic.Image.Width > pic.Width || pic.Image.Height > pic.Height))
                ? PictureBoxSizeMode.Zoom
                : PictureBoxSizeMode.CenterImage;
            Controls.Add(pic);

            Label nm = new Label();
            nm.Text = "SYRENIX Contest Logger";
            nm.Font = new Font("Tahoma", 14f, FontStyle.Bold);
            nm.SetBounds(100, 20, 290, 28);
            Controls.Add(nm);

            Label sub = new Label();
            // The version text comes from Application.ProductVersion, which is read from the
            // assembly's version attributes.
            sub.Text = "dengan UDC (User Defined Contest)\r\nVersi " + Application.ProductVersion;
            sub.SetBounds(100, 50, 290, 36);
            Controls.Add(sub);

            // Label kredit: "Powered by" + URL pengembang.
            Label credit = new Label();
            credit.Text = "Powered by SOLRITIA Ixsanix";
            credit.Font = new Font("Tahoma", 9f, FontStyle.Bold);
            credit.SetBounds(100, 98, 290, 18);
            Controls.Add(credit);

            LinkLabel web = new LinkLabel();
            web.Text = WebUrl;
            web.SetBounds(100, 120, 290, 18);
            // Process.Start is given the URL itself, so the shell opens it. Any failure is shown
            // in a message box owned by this form instead of propagating out of the click handler.
            web.LinkClicked += (s, e) =>
            {
                try { Process.Start(WebUrl); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Tidak bisa membuka browser:\r\n" + ex.Message, "About");
                }
            };
            Controls.Add(web);

            Button ok = new Button();
            ok.Text = "OK";
            ok.SetBounds(305, 172, 80, 28);
            // With DialogResult.OK the button closes the form when it is shown through ShowDialog.
            // Because it is both AcceptButton and CancelButton, Enter and Esc close it the same
            // way.
            ok.DialogResult = DialogResult.OK;
            Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = ok;

            Theme.Apply(this);
            // These colors are assigned after Theme.Apply, so they replace whatever colors Apply
            // gave the link label.
            web.LinkColor = Color.FromArgb(0, 90, 180);     // biru tautan terbaca
            web.ActiveLinkColor = Color.FromArgb(200, 0, 0);
        }
    }
}
