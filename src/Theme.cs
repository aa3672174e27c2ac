/*
 * Holds the app's colour palette and paints a form and its whole control tree with it, choosing
 * colours by control type. Apply colours the top-level form and then hands each child to ApplyOne,
 * which recurses through nested controls. The window icon is loaded lazily on first use of AppIcon
 * and cached, including a failed load.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SelbeNix
{
    /// <summary>
    /// Application theme: light gray + dark blue.
    /// Applied to every window/dialog right after creation.
    /// </summary>
    public static class Theme
    {
        public static readonly Color Gray = Color.FromArgb(226, 229, 233);       // app background
        public static readonly Color GrayDark = Color.FromArgb(196, 202, 210);   // headers / strips
        public static readonly Color Blue = Color.FromArgb(214, 234, 250);       // form areas
        public static readonly Color BlueList = Color.FromArgb(236, 246, 255);   // list/grid rows
        public static readonly Color BlueAlt = Color.FromArgb(222, 238, 252);    // alt rows
        public static readonly Color Button = Color.FromArgb(170, 208, 238);     // buttons
        public static readonly Color ButtonBorder = Color.FromArgb(120, 140, 160);
        public static readonly Color Text = Color.FromArgb(20, 40, 70);          // dark blue text

        // icon
        private static Icon appIcon;
        private static bool iconTried;

        /// <summary>
        /// Tries the embedded resource first, then a file in the app folder. Because iconTried
        /// makes this a one-time attempt, a missing icon stays null without retrying, and any load
        /// exception also yields null.
        /// </summary>
        public static Icon AppIcon
        {
            get
            {
                if (iconTried) return appIcon;
                iconTried = true;
                try
                {
                    // embedded as a resource
                    using (Stream s = typeof(Theme).Assembly.GetManifestResourceStream("SelbeNix.syrenix.ico"))
                    {
                        if (s != null) appIcon = new Icon(s);
                    }
                    if (appIcon == null)
                    {
                        string file = Path.Combine(AppSettings.AppDir, "syrenix.ico"); // fallback: file in the app folder
                        if (File.Exists(file)) appIcon = new Icon(file);
                    }
                }
                catch { appIcon = null; }
                return appIcon;
            }
        }

        public static void Apply(Control root)
        {
            Form f = root as Form;
            // Only a Form gets the background and icon; any other control passed in keeps its own
            // background.
            if (f != null)
            {
                root.BackColor = Gray;
                if (AppIcon != null)
                {
                    f.Icon = AppIcon;          // taskbar + window title bar icon
                    f.ShowIcon = true;
                }
            }
            root.ForeColor = Text;

            foreach (Control c in root.Controls) ApplyOne(c);
        }

        private static void ApplyOne(Control c)
        {
            // The first matching branch wins, so the order matters. TabPage and SplitterPanel
            // derive from Panel, and TabPage is caught by the GroupBox branch before the Panel
            // one.
            if (c is MenuStrip || c is StatusStrip)
            {
                c.BackColor = GrayDark;
            }
            else if (c is Button)
            {
                Button b = (Button)c;
                b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderColor = ButtonBorder;
                b.FlatAppearance.MouseOverBackColor = Color.FromArgb(150, 196, 232);
                b.BackColor = Button;
                b.ForeColor = Text;
            }
            else if (c is ListView || c is ListBox)
            {
                c.BackColor = BlueList;
                c.ForeColor = Text;
            }
            else if (c is TextBox || c is ComboBox || c is DateTimePicker)
            {
                c.ForeColor = Color.Black;
            }
            else if (c is GroupBox || c is TabPage)
            {
                c.BackColor = Blue;
                c.ForeColor = Text;
            }
            else if (c is SplitContainer || c is SplitterPanel || c is TableLayoutPanel || c is Panel || c is TabControl)
            {
                c.BackColor = Gray;
            }
            else if (c is Label && c.ForeColor == SystemColors.ControlText)
            {
                c.ForeColor = Text;
            }

            // Children are visited for every control type, so nested groups and panels are themed
            // too.
            foreach (Control child in c.Controls) ApplyOne(child);
        }
    }
}
