/*
 * Holds the program-wide settings as static fields with built-in defaults, reads them from a
 * key=value INI file beside the executable, and writes them all back. Load parses the lines into a
 * case-insensitive dictionary. It then copies each known key into its field through Get, clamping
 * or validating numbers, and builds new CAT and CW settings objects before swapping them in. Save
 * writes each field under the same key names and formats that Load reads. The server token passes
 * through Protect on the way out and Unprotect on the way in. LogDir separately chooses and caches
 * a writable folder for log files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace SelbeNix
{
    // Konfigurasi disimpan di folder aplikasi:
    //   - SelbeNix.ini    : pengaturan umum (call, lookup, server, CAT/CW)
    // File log .log TIDAK disimpan di folder aplikasi -
    // lokasinya ditentukan oleh LogDir (folder Dokumen pengguna).
    public static class AppSettings
    {
        public static string MyCall = "SOLRITIA";
        public static string MyName = "";         // nama operator (header Cabrillo NAME)
        public static string MyGrid = "";
        public static string MyAddress = "";      // alamat (header Cabrillo ADDRESS)
        public static string MyEmail = "";        // e-mail (header Cabrillo EMAIL)
        // Template endpoint cek CALL, {CALL} diganti callsign.
        public const string DefaultLookupUrl = "https://dx.logger.example/lookup.php?callsign={CALL}";
        /// <summary>
        /// Load resets this to the default when the stored value is empty or still contains the
        /// older query form.
        /// </summary>
        public static string LookupUrl = DefaultLookupUrl;
        public static string LookupToken = "";    // opsional: dikirim sbg X-Token (backend v2+)
        public static bool AutoLookup = true;     // lookup otomatis saat Call selesai diketik
        public static string LastLog = "";

        // Server logging. Base URL + akun + token; token
        // dienkripsi DPAPI (hanya jalan di user ini).
        public static string ServerUrl = "https://dx.logger.example/";
        public static string ServerUser = "";
        public static string ServerToken = "";

        // CAT
        public static CatSettings Cat = new CatSettings();
        public static bool CatFollow = true;

        public static bool CatQsy = true;

        // CW
        public static CwSettings Cw = new CwSettings();

        // ---------------- umum ----------------
        private static string logDir;
        public static string AppDir
        {
            get { return Path.GetDirectoryName(Application.ExecutablePath); }
        }

        // Katalog UDC pada folder "UDC" di bawah instalasi.
        public static string UdcDir
        {
            get { return Path.Combine(AppDir, "UDC"); }
        }

        // Folder tulis untuk log. Diutamakan di Dokumen pengguna (SYRENIX
        // Contest Logs) karena instalasi Program Files terkunci; jika tidak bisa
        // ditulis, otomatis turun ke folder Logs di bawah instalasi, dan terakhir
        // ke folder sementara agar log tidak hilang.
        public static string LogDir
        {
            get
            {
                // The cached folder is reused only while it still exists. If it has been removed,
                // the search below runs again and may pick a different folder.
                if (logDir != null && Directory.Exists(logDir)) return logDir;
                string docs = "";
                try { docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal); }
                catch { }
                // Candidates are tried in order: first a folder under the user's Documents,
                // skipped as null when that path could not be read, then Logs under the install
                // folder.
                foreach (string cand in new string[] { 
                    docs.Length > 0 ? Path.Combine(docs, "SYRENIX Contest Logs") : null,
                    Path.Combine(AppDir, "Logs") })
                {
                    if (cand != null && CanWrite(cand)) { logDir = cand; return cand; }
                }
                // terakhir: folder sementara pengguna, agar log tidak hilang.
                logDir = Path.Combine(Path.GetTempPath(), "SYRENIX Contest Logs");
                // The temp folder is the last resort. A failure to create it is ignored and its
                // path is returned anyway.
                try { Directory.CreateDirectory(logDir); } catch { }
                return logDir;
            }
        }

        private static bool CanWrite(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                // Writability is proven by creating the folder, then writing and deleting a probe
                // file named with 8 hex digits of a new GUID. Any exception, such as access
                // denied, counts as not writable.
                string probe = Path.Combine(dir, ".syrenix_test_" + Guid.NewGuid().ToString("N").Substring(0, 8));
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }

        private static string IniPath
        {
            get { return Path.Combine(AppDir, "SelbeNix.ini"); }
        }

        // ---------------- baca / tulis ----------------
        public static void Load()
        {
            try
            {
                // With no INI file, every field keeps its current value.
                if (!File.Exists(IniPath)) return;
                Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in File.ReadAllLines(IniPath, Encoding.UTF8))
                {
                    int i = line.IndexOf('=');
                    // The line is split at the first '=', so values may themselves contain '='. i
                    // <= 0 skips lines without '=' and lines whose key would be empty. A repeated
                    // key keeps its last value.
                    if (i <= 0) continue;
                    d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
                // A line such as "MyCall=" yields an empty string, which the next check replaces
                // with the default.
                MyCall = Get(d, "MyCall", MyCall);
                // Call kosong atau lama -> kembali ke default
                if (MyCall.Length == 0 || MyCall == "SELLANIX") MyCall = "SOLRITIA";
                MyName = Get(d, "MyName", MyName);
                MyGrid = Get(d, "MyGrid", MyGrid);
                MyAddress = Get(d, "MyAddress", MyAddress);
                MyEmail = Get(d, "MyEmail", MyEmail);
                LookupUrl = Get(d, "LookupUrl", LookupUrl);
                if (LookupUrl.Length == 0 || LookupUrl.Contains("api.php?action=lookup"))
                    LookupUrl = DefaultLookupUrl;   // ubah URL lama yg memakai actions
                LookupToken = Get(d, "LookupToken", LookupToken);
                // Flags read true only for exactly "1". A missing key falls back to the given
                // default string.
                AutoLookup = Get(d, "AutoLookup", "1") == "1";
                LastLog = Get(d, "LastLog", LastLog);
                ServerUrl = Get(d, "ServerUrl", ServerUrl);
                ServerUser = Get(d, "ServerUser", ServerUser);
                // A token that cannot be decrypted, for example under another Windows account,
                // loads as empty.
                ServerToken = Unprotect(Get(d, "ServerToken", ""));

                // CAT and CW values go into new objects that are assigned only at the end. An
                // exception partway therefore keeps the previous Cat and Cw, although fields
                // assigned above have already changed.
                CatSettings c = new CatSettings();
                c.Protocol = Get(d, "CatProtocol", "NONE");
                c.Model = Get(d, "CatModel", "");
                c.Port = Get(d, "CatPort", "");
                int n;
                // An unparseable number leaves the CatSettings default in place.
                if (int.TryParse(Get(d, "CatBaud", "9600"), out n)) c.Baud = n;
                // Any stop-bit value other than 2 becomes 1, e.g. 3 → 1.
                if (int.TryParse(Get(d, "CatStopBits", "1"), out n)) c.StopBits = (n == 2) ? 2 : 1;
                // The poll interval has a floor of 100 ms, so "50" loads as 100.
                if (int.TryParse(Get(d, "CatPollMs", "500"), out n)) c.PollMs = Math.Max(100, n);
                // The address is stored as hex, matching Save's X2 format. For example, "A4"
                // parses to 164 and is kept because it lies in 1..0xDF. A value of 0, or 0xE0 and
                // above, keeps the default.
                if (int.TryParse(Get(d, "CatCivAddress", "94"),
                        System.Globalization.NumberStyles.HexNumber, null, out n) && n > 0 && n < 0xE0)
                    c.CivAddress = (byte)n;
                c.Dtr = Get(d, "CatDtr", "0") == "1";
                c.Rts = Get(d, "CatRts", "0") == "1";
                Cat = c;
                CatFollow = Get(d, "CatFollow", "1") == "1";
                CatQsy = Get(d, "CatQsy", "1") == "1";

                CwSettings w = new CwSettings();
                w.Port = Get(d, "CwPort", "");
                w.Dtr = Get(d, "CwDtr", "CW");
                w.Rts = Get(d, "CwRts", "PTT");
                // The delay is clamped to 0..1000 ms and the speed to 5..60 WPM, so "1500" gives
                // 1000 and "3" gives 5.
                if (int.TryParse(Get(d, "CwPttDelay", "30"), out n)) w.PttDelayMs = Math.Max(0, Math.Min(1000, n));
                if (int.TryParse(Get(d, "CwWpm", "25"), out n)) w.Wpm = Math.Max(5, Math.Min(60, n));
                w.CutZero = Get(d, "CwCutZero", "1") == "1";
                // Macros CwF1..CwF8 are stored as name|text and split at the first '|'. A value
                // without '|' becomes the text with an empty name. A missing key leaves that slot
                // unchanged.
                for (int i = 0; i < 8; i++)
                {
                    string v = Get(d, "CwF" + (i + 1), null);
                    if (v == null) continue;
                    int bar = v.IndexOf('|');
                    w.MacroNames[i] = bar >= 0 ? v.Substring(0, bar) : "";
                    w.MacroTexts[i] = bar >= 0 ? v.Substring(bar + 1) : v;
                }
                Cw = w;
            }
            catch { /* pakai default */ }
        }

        public static void Save()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("MyCall=" + MyCall);
                sb.AppendLine("MyName=" + MyName);
                sb.AppendLine("MyGrid=" + MyGrid);
                sb.AppendLine("MyAddress=" + MyAddress);
                sb.AppendLine("MyEmail=" + MyEmail);
                sb.AppendLine("LookupUrl=" + LookupUrl);
                sb.AppendLine("LookupToken=" + LookupToken);
                sb.AppendLine("AutoLookup=" + (AutoLookup ? "1" : "0"));
                sb.AppendLine("LastLog=" + LastLog);
                sb.AppendLine("ServerUrl=" + ServerUrl);
                sb.AppendLine("ServerUser=" + ServerUser);
                // An empty token, or a failed encryption, writes an empty value, so the token is
                // gone after the next Load.
                sb.AppendLine("ServerToken=" + Protect(ServerToken));
                sb.AppendLine("CatProtocol=" + Cat.Protocol);
                sb.AppendLine("CatModel=" + Cat.Model);
                sb.AppendLine("CatPort=" + Cat.Port);
                sb.AppendLine("CatBaud=" + Cat.Baud);
                sb.AppendLine("CatStopBits=" + Cat.StopBits);
                sb.AppendLine("CatCivAddress=" + Cat.CivAddress.ToString("X2"));
                sb.AppendLine("CatDtr=" + (Cat.Dtr ? "1" : "0"));
                sb.AppendLine("CatRts=" + (Cat.Rts ? "1" : "0"));
                sb.AppendLine("CatPollMs=" + Cat.PollMs);
                sb.AppendLine("CatFollow=" + (CatFollow ? "1" : "0"));
                sb.AppendLine("CatQsy=" + (CatQsy ? "1" : "0"));
                sb.AppendLine("CwPort=" + Cw.Port);
                sb.AppendLine("CwDtr=" + Cw.Dtr);
                sb.AppendLine("CwRts=" + Cw.Rts);
                sb.AppendLine("CwPttDelay=" + Cw.PttDelayMs);
                sb.AppendLine("CwWpm=" + Cw.Wpm);
                sb.AppendLine("CwCutZero=" + (Cw.CutZero ? "1" : "0"));
                // A '|' in a macro name is written as '/' so the first '|' stays the separator. A
                // '|' inside the macro text is kept, because Load splits only at the first one.
                for (int i = 0; i < 8; i++)
                    sb.AppendLine("CwF" + (i + 1) + "=" + ((Cw.MacroNames[i] ?? "").Replace("|", "/")) + "|" + (Cw.MacroTexts[i] ?? ""));
                // The whole file is rewritten. If the install folder is not writable, the user is
                // told that the settings were not saved.
                File.WriteAllText(IniPath, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Pengaturan tidak bisa disimpan ke " + IniPath + ":\r\n" + ex.Message,
                    "SelbeNix.ini", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // Token disimpan DPAPI-protected per user, agar tak tampak
        // sebagai teks biasa di .ini. Gagal enkripsi -> simpan kosong.
        private static readonly byte[] TokenEntropy =
            Encoding.UTF8.GetBytes("SelbeNix|token|v1");

        private static string Protect(string s)
        {
            // Empty input returns empty output without calling DPAPI.
            if (string.IsNullOrEmpty(s)) return "";
            try
            {
                // The token is encrypted with the current user's DPAPI key plus the fixed
                // TokenEntropy bytes and stored as Base64. Decrypting it needs the same user and
                // the same entropy.
                return Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(s), TokenEntropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser));
            }
            catch { return ""; }
        }

        private static string Unprotect(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            try
            {
                // Invalid Base64, a different user or different entropy makes this throw, and the
                // result is then empty.
                return Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                    Convert.FromBase64String(s), TokenEntropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser));
            }
            catch { return ""; }
        }

        private static string Get(Dictionary<string, string> d, string key, string def)
        {
            string v;
            // A key that is present with an empty value returns "" rather than def.
            return d.TryGetValue(key, out v) ? v : def;
        }
    }
}
