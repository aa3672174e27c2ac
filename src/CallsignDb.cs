/*
 * Keeps an in-memory callsign dictionary that is filled from a local encrypted file or from a
 * server, and answers lookups against it. On disk the data is tab-separated text with a #WDLCALL
 * header, gzipped and then sealed with DPAPI for the current Windows user. Load undoes that chain,
 * and Save writes it again through a temporary file. LoginAsync stores a bearer token in
 * AppSettings that authenticated requests send. UpdateAsync needs that token: it downloads all
 * records or only those since the last server timestamp, merges them and saves. The dictionary and
 * ServerTime are shared state guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SelbeNix
{
    /// <summary>Database callsign offline: disimpan terenkripsi di folder data aplikasi.</summary>
    public static class CallsignDb
    {
        // Entropy tetap. Kuncinya DPAPI (terikat ke Windows user), jadi file tidak bisa
        // dibuka di mesin lain maupun akun yang berbeda.
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SelbeNix|callsign.dat|v1");

        /// <summary>
        /// Keys compare case-insensitively. Load and full updates replace the whole map, while
        /// delta updates edit it in place, always under locker.
        /// </summary>
        static Dictionary<string, LookupResult> data = new Dictionary<string, LookupResult>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every read or write of data, and the ServerTime update that goes with it, takes this
        /// lock.
        /// </summary>
        static readonly object locker = new object();

        /// <summary>
        /// Holds Unix seconds from the #WDLCALL header, with 0 meaning no data yet. A delta update
        /// sends it as the since value.
        /// </summary>
        public static long ServerTime { get; private set; }        // epoch terakhir dari server
        public static string LastError { get; private set; }

        public static string DatPath { get { return Path.Combine(AppSettings.AppDir, "callsign.dat"); } }

        public static int Count { get { lock (locker) return data.Count; } }
        public static DateTime? LastUpdateLocal
        {
            get
            {
                // Zero or less means no header timestamp has been loaded, so there is no date to
                // show.
                if (ServerTime <= 0) return null;
                // For example, ServerTime 86400 becomes 2 January 1970 00:00 UTC, which is then
                // shown in local time.
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(ServerTime).ToLocalTime();
            }
        }

        public static LookupResult Find(string call)
        {
            // Null or empty input returns null without taking the lock.
            if (string.IsNullOrEmpty(call)) return null;
            call = call.Trim().ToUpperInvariant();
            LookupResult r;
            lock (locker)
            {
                // An exact match is tried first, and only on a miss are slash-separated parts
                // considered.
                if (data.TryGetValue(call, out r)) return r;
                // Callsign /R, /P, /M, /QRP -> coba inti callsign (segmen terpanjang)
                if (call.IndexOf('/') >= 0)
                {
                    string best = "";
                    // The longest segment wins, and on a tie the first one is kept. For
                    // "abc123/p", the call is first uppercased to "ABC123/P", which misses, and
                    // then "ABC123" is looked up.
                    foreach (string s in call.Split('/')) if (s.Length > best.Length) best = s;
                    // Segments shorter than three characters, such as P or M, are never looked up
                    // on their own.
                    if (best.Length >= 3 && data.TryGetValue(best, out r)) return r;
                }
            }
            return null;
        }

        public static void Load()
        {
            // A missing file returns here with no error and leaves the current data in memory.
            LastError = null;
            if (!File.Exists(DatPath)) return;
            try
            {
                // Unprotect only works for the same Windows user and the same entropy bytes. A
                // file copied from another account fails here with CryptographicException.
                byte[] sealedBytes = ProtectedData.Unprotect(File.ReadAllBytes(DatPath), Entropy, DataProtectionScope.CurrentUser);
                string tsv = Gunzip(sealedBytes);
                // Parsing goes into a fresh map that is swapped in under the lock. If decryption
                // or parsing throws, the previous data and ServerTime stay unchanged and only
                // LastError is set.
                var tmp = new Dictionary<string, LookupResult>(StringComparer.OrdinalIgnoreCase);
                long ts;
                Parse(tsv, tmp, out ts);
                lock (locker) { data = tmp; ServerTime = ts; }
            }
            catch (CryptographicException) { LastError = "Data callsign perlu diunduh ulang (Config > Update Data Callsign)."; }
            catch (Exception) { LastError = "Data callsign perlu diunduh ulang (Config > Update Data Callsign)."; }
        }

        static void Save()
        {
            // Writes the layout Parse reads: a header carrying ServerTime and the record count,
            // then five fields per record plus a trailing 0 column. Country and Source are not
            // stored, because Parse sets them again on load.
            StringBuilder sb = new StringBuilder();
            lock (locker)
            {
                sb.Append("#WDLCALL\t1\t").Append(ServerTime).Append('\t').Append(data.Count).Append("\tlocal\n");
                foreach (var r in data.Values)
                {
                    // call name qth province locator
                    sb.Append(r.Call).Append('\t').Append(r.Name).Append('\t')
                      .Append(r.Qth).Append('\t').Append(r.Province).Append('\t')
                      .Append(r.Locator).Append("\t0\n");
                }
            }
            // Gzip is applied before DPAPI, which is the reverse of the order Load uses.
            byte[] sealedBytes = ProtectedData.Protect(Gzip(sb.ToString()), Entropy, DataProtectionScope.CurrentUser);
            string tmp = DatPath + ".tmp";
            // The sealed bytes go to a .tmp file first, so if this write throws the previous
            // callsign.dat is left in place.
            File.WriteAllBytes(tmp, sealedBytes);
            if (File.Exists(DatPath)) File.Delete(DatPath);
            File.Move(tmp, DatPath);
        }

        public static void DeleteLocal()
        {
            // Resetting ServerTime to 0 makes the next delta update send since=0, which fetches
            // everything.
            lock (locker) { data.Clear(); ServerTime = 0; }
            try { if (File.Exists(DatPath)) File.Delete(DatPath); } catch { }
        }

        // ------------------------------------------------------------------
        //  Parser (format TSV kompak)
        // ------------------------------------------------------------------
        public static int Parse(string tsv, Dictionary<string, LookupResult> target, out long serverTime)
        {
            // Returns how many record lines were written into target. A call that appears twice
            // counts twice, and the last line wins. A missing or unparsable header timestamp
            // leaves serverTime at 0.
            serverTime = 0;
            int n = 0;
            using (StringReader sr = new StringReader(tsv))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (line.Length == 0) continue;
                    string[] f = line.Split('\t');
                    if (line.StartsWith("#WDLCALL"))
                    {
                        // A header line can appear anywhere in the text, and a later header
                        // overrides the timestamp of an earlier one.
                        if (f.Length > 2) long.TryParse(f[2], System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out serverTime);
                        continue;
                    }
                    // Blank-keyed lines and any line whose first column is shorter than three
                    // characters are skipped.
                    if (f[0].Length < 3) continue;      // format lama / header tidak dikenal
                    LookupResult r = new LookupResult();
                    r.Call = f[0].ToUpperInvariant();
                    r.Name = Col(f, 1);
                    r.Qth = Col(f, 2);
                    r.Province = Col(f, 3);
                    r.Locator = Col(f, 4).ToUpperInvariant();
                    // An empty QTH falls back to the province text, so a location is still shown.
                    if (r.Qth.Length == 0) r.Qth = r.Province;
                    r.Country = "Indonesia";
                    r.Source = "ORARI (lokal)";
                    // Assigning through the indexer is an upsert, so a delta record replaces the
                    // stored entry with the same call.
                    target[r.Call] = r;
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Missing trailing columns come back as empty strings, never null, so the Length and
        /// ToUpperInvariant calls in Parse always have a string.
        /// </summary>
        static string Col(string[] f, int i) { return i < f.Length ? f[i].Trim() : ""; }

        // ------------------------------------------------------------------
        //  Login & update data callsign dari server
        // ------------------------------------------------------------------
        static string Url(string path)
        {
            string baseUrl = AppSettings.ServerUrl.Trim();
            // A base URL with or without a trailing slash yields the same joined path.
            if (!baseUrl.EndsWith("/")) baseUrl += "/";
            return baseUrl + path;
        }

        public static async Task LoginAsync(string callsign, string password)
        {
            // Posts the callsign and password as JSON without an Authorization header. Success
            // needs ok to be true and data.token to be non-empty, and every failure throws with a
            // readable message.
            JavaScriptSerializer js = new JavaScriptSerializer();
            string body = js.Serialize(new Dictionary<string, string>
            {
                { "callsign", callsign.Trim().ToUpperInvariant() },
                { "password", password }
            });
            using (WebClient wc = NewClient(false))
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                string resp;
                // HTTP error statuses arrive as WebException, and ReadError turns the response
                // body into the message.
                try { resp = await wc.UploadStringTaskAsync(new Uri(Url("auth.php?action=login")), "POST", body); }
                catch (WebException ex) { throw new Exception(ReadError(ex, "Login gagal")); }

                var r = js.DeserializeObject(resp) as Dictionary<string, object>;
                object ok;
                // ok must be a JSON boolean, so a string "true" or the number 1 counts as failure.
                if (r == null || !r.TryGetValue("ok", out ok) || !(ok is bool) || !(bool)ok)
                    throw new Exception("Login gagal: " + Msg(r));

                object d;
                var dd = r.TryGetValue("data", out d) ? d as Dictionary<string, object> : null;
                object token;
                if (dd == null || !dd.TryGetValue("token", out token) || Convert.ToString(token).Length == 0)
                    throw new Exception("Login berhasil tapi token tidak ada di respon server.");

                // The token and the uppercased callsign are persisted together, and later
                // authenticated clients read the token from AppSettings.
                AppSettings.ServerToken = Convert.ToString(token);
                AppSettings.ServerUser = callsign.Trim().ToUpperInvariant();
                AppSettings.Save();
            }
        }

        /// <summary>Cek sesi login: true = valid, false = tidak login / login habis, null = gagal (offline).</summary>
        public static async Task<bool?> CheckLoginAsync()
        {
            // Without a token the result is false and no request is made.
            if (AppSettings.ServerToken.Length == 0) return false;
            using (WebClient wc = NewClient(true))
            {
                string resp;
                try { resp = await wc.DownloadStringTaskAsync(new Uri(Url("auth.php?action=me"))); }
                catch (WebException ex)
                {
                    using (var hr = ex.Response as HttpWebResponse)
                    {
                        // Only 401 or 403 clear the token. Every other failure returns null, so an
                        // offline check keeps the stored login.
                        if (hr != null && (hr.StatusCode == HttpStatusCode.Unauthorized || hr.StatusCode == HttpStatusCode.Forbidden))
                        { Logout(); return false; }
                        return null;   // gagal jaringan / error lain
                    }
                }
                Dictionary<string, object> r = null;
                try { r = new JavaScriptSerializer().DeserializeObject(resp) as Dictionary<string, object>; }
                catch { }
                object ok;
                // A body that fails to parse, or has no boolean ok, gives null rather than false.
                if (r != null && r.TryGetValue("ok", out ok) && ok is bool)
                {
                    if ((bool)ok) return true;
                    Logout(); return false;
                }
                return null;
            }
        }

        public static void Logout()
        {
            // Only the token is cleared, while ServerUser and the local callsign data stay.
            AppSettings.ServerToken = "";
            AppSettings.Save();
        }

        /// <summary>
        /// Download data terbaru dari server (delta atau lengkap) dan digabung ke database lokal.
        /// </summary>
        public static async Task<int> UpdateAsync(bool full)
        {
            // Returns the number of records parsed from the response, and the new state is saved
            // to disk before returning.
            if (AppSettings.ServerToken.Length == 0)
                throw new Exception("Belum login.");

            // For example, with ServerTime 1000 a delta asks for since=1000, while a full update
            // or an empty state asks for since=0.
            long since = full ? 0 : ServerTime;
            using (WebClient wc = NewClient(true))
            {
                byte[] body;
                try { body = await wc.DownloadDataTaskAsync(new Uri(Url("callsign_export.php?since=" + since.ToString(System.Globalization.CultureInfo.InvariantCulture)))); }
                catch (WebException ex)
                {
                    using (var hr = ex.Response as HttpWebResponse)
                    {
                        if (hr != null && (hr.StatusCode == HttpStatusCode.Unauthorized || hr.StatusCode == HttpStatusCode.Forbidden))
                        { Logout(); throw new Exception("Sesi login habis. Silakan login lagi."); }
                        if (hr != null && hr.StatusCode == HttpStatusCode.NotFound)
                            throw new Exception("File callsign_export.php belum ada di " + Url("") + " (upload ke folder yang sama dengan auth.php).");
                        throw new Exception(ReadError(ex, "Download gagal"));
                    }
                }

                // DecodeResponse returns null when no header is found, even after unzipping.
                string tsv = DecodeResponse(body);
                if (tsv == null)
                {
                    // If the body is a JSON error, its message is shown, and otherwise a cleaned
                    // snippet of at most 300 characters.
                    string txt = Encoding.UTF8.GetString(body).Trim();
                    // kalau server balas JSON berupa pesan error, tampilkan pesannya
                    if (txt.StartsWith("{"))
                    {
                        Dictionary<string, object> jr = null;
                        try { jr = new JavaScriptSerializer().DeserializeObject(txt) as Dictionary<string, object>; } catch { }
                        if (jr != null) throw new Exception(Msg(jr));
                    }
                    throw new Exception("Respon server tidak dikenali:\r\n" + Snippet(txt));
                }

                int n;
                lock (locker)
                {
                    // delta = upsert ke peta lama; full = bangun peta baru dan ganti seluruhnya
                    Dictionary<string, LookupResult> target = full
                        ? new Dictionary<string, LookupResult>(StringComparer.OrdinalIgnoreCase)
                        : data;
                    long ts;
                    // In a full update target is a new map, so calls the server no longer sends
                    // are dropped once it is assigned. In a delta update target is data itself and
                    // is modified in place.
                    n = Parse(tsv, target, out ts);
                    data = target;
                    // A response without a usable header timestamp keeps the previous ServerTime,
                    // so the next delta does not restart from 0.
                    if (ts > 0) ServerTime = ts;
                }
                // Save runs after the lock is released and takes the lock itself.
                Save();
                return n;
            }
        }

        // Mencari header #WDLCALL di respon; bila respon dibungkus sampah (mis. HTML)
        // atau masih gzip, potong sampahnya dan buka ulang gzip (maks. 3 kali).
        static string DecodeResponse(byte[] body)
        {
            // As an example, take HTML text followed by gzip(gzip(tsv)). Pass 0 finds no header,
            // unzips from the magic bytes and gets gzip(tsv), pass 1 unzips that to tsv, and pass
            // 2 returns the text from #WDLCALL onward.
            byte[] cur = body;
            // The text is checked before each of up to three unzips and after the last one.
            for (int pass = 0; pass <= 3; pass++)
            {
                string txt = Encoding.UTF8.GetString(cur);
                int m = txt.IndexOf("#WDLCALL", StringComparison.Ordinal);
                if (m >= 0) return txt.Substring(m);

                int g = IndexOfGzip(cur);
                if (g < 0 || pass == 3) return null;
                try
                {
                    // Each layer is unzipped to bytes, so an inner gzip layer stays intact.
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // Decompressing from offset g skips any bytes before the gzip magic, and
                        // any decompression error gives null.
                        using (GZipStream gz = new GZipStream(new MemoryStream(cur, g, cur.Length - g), CompressionMode.Decompress))
                            gz.CopyTo(ms);
                        cur = ms.ToArray();
                    }
                }
                catch { return null; }
            }
            return null;
        }

        static int IndexOfGzip(byte[] b)
        {
            // Matches the gzip magic bytes 1F 8B followed by the deflate method byte 08. The bound
            // keeps b[i + 2] inside the array, and the first match is returned.
            for (int i = 0; i + 2 < b.Length; i++)
                if (b[i] == 0x1F && b[i + 1] == 0x8B && b[i + 2] == 0x08) return i;
            return -1;
        }

        static string Snippet(string text)
        {
            // For example, "<h1>Error</h1>" becomes " Error ", which the later steps turn into
            // "Error".
            string s = Regex.Replace(text, "<[^>]+>", " ");         // buang tag HTML (<html>, <body>...)
            // Every non-ASCII character is removed, so text in other scripts disappears from the
            // snippet.
            s = Regex.Replace(s, @"[^\x20-\x7E\r\n]", "");          // buang karakter non-cetak
            // \s also matches the CR and LF kept above, so the result is always one line.
            s = Regex.Replace(s, @"\s+", " ").Trim();
            if (s.Length == 0) return "(kosong / data biner)";
            return s.Length <= 300 ? s : s.Substring(0, 300) + "...";
        }

        static WebClient NewClient(bool auth)
        {
            // The caller disposes the client. The bearer token is read when the client is created,
            // so a token changed afterwards is not seen by this client.
            WebClient wc = new WebClient();
            wc.Encoding = Encoding.UTF8;
            wc.Headers[HttpRequestHeader.UserAgent] = "SelbeNix/1.0";
            if (auth) wc.Headers[HttpRequestHeader.Authorization] = "Bearer " + AppSettings.ServerToken;
            return wc;
        }

        static string ReadError(WebException ex, string prefix)
        {
            HttpWebResponse hr = ex.Response as HttpWebResponse;
            // A missing response, as with DNS failures or timeouts, gives just the prefix and the
            // exception text.
            if (hr == null) return prefix + ": " + ex.Message;

            string desc = "HTTP " + (int)hr.StatusCode + " " + hr.StatusDescription;
            try
            {
                byte[] body;
                using (var s = hr.GetResponseStream())
                using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); body = ms.ToArray(); }

                string txt = Encoding.UTF8.GetString(body).Trim();
                // server membalas JSON dengan HTTP error (400/401/403/429) -> ambil pesannya
                if (txt.StartsWith("{"))
                {
                    Dictionary<string, object> r = null;
                    try { r = new JavaScriptSerializer().DeserializeObject(txt) as Dictionary<string, object>; } catch { }
                    if (r != null) return prefix + " (" + desc + "): " + Msg(r);
                }
                // An empty 500 body gets a fixed hint in place of an empty snippet.
                if (hr.StatusCode == HttpStatusCode.InternalServerError && txt.Length == 0)
                    return prefix + " (" + desc + "): PHP error di server. Lihat error_log di cPanel (folder dx.example).";
                return prefix + " (" + desc + "):\r\n" + Snippet(txt);
            }
            catch { return prefix + " (" + desc + ")"; }
        }

        static string Msg(Dictionary<string, object> r)
        {
            if (r == null) return "respon server tidak dikenali";
            // The first non-empty value among error, message and msg is used. For example,
            // {"error":"","message":"x"} gives "x".
            foreach (string key in new[] { "error", "message", "msg" })
            {
                object v;
                if (r.TryGetValue(key, out v) && v != null && Convert.ToString(v).Length > 0)
                    return Convert.ToString(v);
            }
            return "tidak ada keterangan dari server";
        }

        static string Gunzip(byte[] gz)
        {
            using (MemoryStream ms = new MemoryStream(gz))
            using (GZipStream gz2 = new GZipStream(ms, CompressionMode.Decompress))
            using (StreamReader sr = new StreamReader(gz2, Encoding.UTF8))
                return sr.ReadToEnd();
        }

        static byte[] Gzip(string text)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress))
                {
                    byte[] b = Encoding.UTF8.GetBytes(text);
                    gz.Write(b, 0, b.Length);
                }
                // ToArray runs after the GZipStream is disposed, so the gzip footer is already
                // flushed. The MemoryStream buffer can still be read by ToArray after the wrapper
                // closes it.
                return ms.ToArray();
            }
        }
    }
}
