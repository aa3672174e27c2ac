/*
 * Turns logged contacts into map points and supplies the geographic helpers the map needs.
 * QsoPeta.Dari copies a Qso into upper-cased text fields and fills a missing city or grid, and the
 * province, from CallsignDb. PetaGeo turns a Maidenhead locator, or else a callsign prefix, into
 * latitude and longitude, computes great-circle distance and bearing, and orders and colours
 * bands. Coastline shapes are read once from an embedded gzip resource and cached, with longitude
 * as x and Mercator-projected latitude as y, so drawing code can use Merc and IMerc on the same
 * scale. The station's own grid comes from settings or from the callsign database.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SelbeNix
{
    /// <summary>Satu QSO pada peta: posisinya diketahui atau diperkirakan.</summary>
    public class QsoPeta
    {
        public double Lat, Lon;              // (perkiraan jika tak punya grid)
        public bool Perkiraan;
        public int Km;                       // jarak dari lokasi stasiun
        public int Arah;                     // azimut / arah dari stasiun (derajat, 0 = utara)

        // proyeksi + animasi
        internal PointF Px;
        internal bool AdaPx;
        internal double AnimMulai = -1, AnimLama;
        internal bool Selesai = true, AnimPuncak;

        /// <summary>
        /// Null text becomes "" and Freq turns kHz into MHz with three decimals in invariant
        /// culture: 14074 kHz gives "14.074", while zero or negative gives "".
        /// </summary>
        public static QsoPeta Dari(Qso q)
        {
            var p = new QsoPeta
            {
                Callsign = (q.Call ?? "").ToUpperInvariant(),
                Tanggal = q.TimeUtc.ToString("yyyyMMdd"), Jam = q.TimeUtc.ToString("HHmmss"),
                Band = (q.Band ?? "").ToUpperInvariant(), Mode = (q.Mode ?? "").ToUpperInvariant(),
                Freq = q.FreqKhz > 0 ? (q.FreqKhz / 1000.0).ToString("0.000", CultureInfo.InvariantCulture) : "",
                Nama = q.Name ?? "", Kota = q.Qth ?? "", Grid = (q.Locator ?? "").ToUpperInvariant(),
                Waktu = q.TimeUtc,
            };
            // The lookup uses the base call, so "YB1ABC/P" is looked up as "YB1ABC".
            var d = CallsignDb.Find(PetaGeo.CallDasar(p.Callsign));
            if (d != null)
            {
                // City and grid are only filled when the log left them empty, so logged values win
                // over the database.
                if (p.Kota.Length == 0) p.Kota = d.Qth;
                p.Provinsi = d.Province;              // provinsi selalu dari database call sign
                if (p.Grid.Length == 0) p.Grid = d.Locator;
            }
            return p;
        }

        public string Callsign = "", Tanggal = "", Jam = "", Band = "", Mode = "", Freq = "";
        public string Nama = "", Kota = "", Provinsi = "", Grid = "";
        public DateTime Waktu = DateTime.MinValue;
        public Color Warna = Color.White;
    }
    public static class PetaGeo
    {
        internal const double D2R = Math.PI / 180.0;

        /// <summary>Locator Maidenhead → koordinat (4-char jika 6-char kosong).</summary>
        public static bool GridKeLL(string grid, out double lat, out double lon)
        {
            // Both outputs stay 0 when the text is rejected.
            lat = lon = 0;
            string g = (grid ?? "").Trim().ToUpperInvariant();
            // Only 4 or 6 characters pass; a 5- or 8-character locator returns false.
            if (!Regex.IsMatch(g, "^[A-R]{2}[0-9]{2}([A-X]{2})?$")) return false;
            // Example "OI33": lon = 14*20 - 180 + 3*2 = 106 and lat = 8*10 - 90 + 3 = -7, and the
            // 4-character centre adds 1 and 0.5 to give 107, -6.5.
            lon = (g[0] - 'A') * 20 - 180 + (g[2] - '0') * 2;
            lat = (g[1] - 'A') * 10 - 90 + (g[3] - '0');
            if (g.Length >= 6)
            {
                // For "OI33JR" the subsquare adds 9.5/12 ≈ 0.79 to lon and 17.5/24 ≈ 0.73 to lat,
                // giving about 106.79, -6.27.
                lon += (g[4] - 'A' + 0.5) * (2.0 / 24);          // 1/12 derajat = 5'
                lat += (g[5] - 'A' + 0.5) * (1.0 / 24);           // 1/24 derajat = 2.5'
            }
            else { lon += 1.0; lat += 0.5; }                     // pusat kotak
            return true;
        }

        public static string CallDasar(string c)
        {
            // Picks the longest slash segment holding both a digit and a letter, the first one on
            // a tie: "EA8/YB1ABC/P" gives "YB1ABC". If no segment qualifies, the whole trimmed,
            // upper-cased input is returned, and null gives "".
            string best = "";
            string[] seg = (c ?? "").ToUpperInvariant().Trim().Split('/');
            foreach (string s in seg) if (s.Any(char.IsDigit) && s.Any(char.IsLetter) && s.Length > best.Length) best = s;
            return best.Length > 0 ? best : (c ?? "").ToUpperInvariant().Trim();
        }

        /// <summary>Prefix negara → koordinat titik acuan.</summary>
        public static bool PrefixKeLL(string callsign, out double lat, out double lon)
        {
            lat = lon = 0;
            string C = (callsign ?? "").ToUpperInvariant().Trim();
            string d = CallDasar(C);
            // The regex needs two characters, so d.Substring(2) below cannot go out of range.
            if (Regex.IsMatch(d, "^(Y[B-H]|7[A-I]|8[A-I]|P[K-O])"))
            {
                // The area is the first digit after the two-character prefix (8A1ABC: 1); a trailing
                // "/digit" overrides it: YB1ABC/9 uses area row 9. Any digit 0–9 has a row in AREA_YB.
                var ms = Regex.Match(C, @"/(\d)$"); var md = Regex.Match(d.Substring(2), @"\d");
                // The suffix is read from the full call C, since CallDasar has already dropped it
                // from d.
                int zon = ms.Success ? int.Parse(ms.Groups[1].Value) : (md.Success ? int.Parse(md.Value) : -1);
                // Without any area digit, one fixed reference point is used.
                if (zon >= 0) { lat = AREA_YB[zon, 0]; lon = AREA_YB[zon, 1]; } else { lat = -2.5; lon = 118; }
                return true;
            }
            // The first matching row wins, so longer prefixes such as "9M6" and "VK8" must stay
            // above "9M" and "VK".
            for (int i = 0; i < PFX_LL.GetLength(0); i++)
                if (d.StartsWith((string)PFX_LL[i, 0])) { lat = (double)PFX_LL[i, 1]; lon = (double)PFX_LL[i, 2]; return true; }
            return false;
        }
        /// <summary>
        /// Row index is the area digit 0–9, and each row holds latitude, longitude.
        /// </summary>
        private static readonly double[,] AREA_YB = {
            {-6.2,106.8},{-6.9,107.6},{-7.2,110.4},{-7.5,112.7},{-3.0,104.7},{0.5,101.4},{3.6,98.7},
            {-1.0,114.0},{-2.0,121.0},{-8.6,116.1}};
        /// <summary>
        /// Each row is prefix, latitude, longitude. Numbers are boxed and read back with a (double)
        /// cast, so each must be written as a double literal; an integer literal would box as int
        /// and the cast would throw.
        /// </summary>
        private static readonly object[,] PFX_LL = {
            {"9M6",5.4,116.5},{"9M8",2.5,112.5},{"VK8",-12.5,130.8},{"VK6",-31.9,115.9},{"VK4",-27.5,153.0},
            {"9V",1.35,103.8},{"9M",3.1,101.7},{"9W",3.1,101.7},{"V8",4.9,114.9},{"4W",-8.6,125.6},
            {"DU",13.0,122.0},{"HS",13.7,100.5},{"E2",13.7,100.5},{"XV",16.0,107.0},{"XU",11.5,104.9},
            {"P2",-9.4,147.2},{"VK",-33.9,151.2},{"ZL",-41.3,174.8},{"JA",36.0,138.0},{"HL",36.5,127.8},
            {"BV",23.7,121.0},{"BY",35.0,105.0},{"VU",21.0,78.0}};

        /// <summary>Jarak dua titik, km.</summary>
        public static int JarakKm(double lat1, double lon1, double lat2, double lon2)
        {
            // Haversine formula. 12742 is twice the 6371 km mean Earth radius, and Min(1, a) keeps
            // Asin in range when rounding pushes a just above 1. One degree of longitude on the
            // equator gives about 111 km.
            double dLat = (lat2 - lat1) * D2R, dLon = (lon2 - lon1) * D2R;
            double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat1 * D2R) * Math.Cos(lat2 * D2R) * Math.Pow(Math.Sin(dLon / 2), 2);
            return (int)Math.Round(12742.0 * Math.Asin(Math.Sqrt(Math.Min(1, a))));
        }

        /// <summary>Arah (azimut) dua titik, derajat 0–360 (0=utara, CW), rute lingkaran besar.</summary>
        public static int Arah(double lat1, double lon1, double lat2, double lon2)
        {
            // Initial great-circle bearing; for example, lat1 = lat2 = 0 with 90° of longitude
            // between them gives y = 1, x = 0, so 90 (east).
            double a = lat1 * D2R, b = lat2 * D2R, dl = (lon2 - lon1) * D2R;
            double y = Math.Sin(dl) * Math.Cos(b);
            double x = Math.Cos(a) * Math.Sin(b) - Math.Sin(a) * Math.Cos(b) * Math.Cos(dl);
            // Atan2 returns −180..180. Adding 360 makes it non-negative, and the remainder after
            // rounding keeps 359.6 at 0.
            return (int)Math.Round((Math.Atan2(y, x) / D2R) + 360.0) % 360;
        }

        /// <summary>
        /// The array index is the sort key, ordered from the lowest frequency to the highest.
        /// </summary>
        internal static readonly string[] URUT_BAND = {
            "2190M","630M","160M","80M","60M","40M","30M","20M","17M","15M","12M","10M","6M","4M","2M","1.25M","70CM","23CM","13CM","3CM"};

        public static int UrutBand(string b)
        {
            // Matching ignores case; an unknown or null band gets 99 and sorts after every listed
            // band.
            int i = Array.IndexOf(URUT_BAND, (b ?? "").ToUpperInvariant()); return i < 0 ? 99 : i;
        }

        public static Color WarnaBand(string b)
        {
            switch ((b ?? "").ToUpperInvariant())
            {
                case "160M": return ColorTranslator.FromHtml("#a78bfa");
                case "80M": return ColorTranslator.FromHtml("#818cf8");
                case "60M": return ColorTranslator.FromHtml("#38bdf8");
                case "40M": return ColorTranslator.FromHtml("#22d3ee");
                case "30M": return ColorTranslator.FromHtml("#2dd4bf");
                case "20M": return ColorTranslator.FromHtml("#4ade80");
                case "17M": return ColorTranslator.FromHtml("#a3e635");
                case "15M": return ColorTranslator.FromHtml("#facc15");
                case "12M": return ColorTranslator.FromHtml("#fb923c");
                case "10M": return ColorTranslator.FromHtml("#f87171");
                case "6M": return ColorTranslator.FromHtml("#f472b6");
                case "2M": return ColorTranslator.FromHtml("#e879f9");
                case "70CM": return ColorTranslator.FromHtml("#c084fc");
                // Bands without a case, such as 2190M or 4M, share the default colour.
                default: return ColorTranslator.FromHtml("#e2e8f0");
            }
        }

        // ---------------- proyeksi Mercator ----------------
        public static double Merc(double lat) { double l = Math.Max(-85, Math.Min(85, lat)); return Math.Log(Math.Tan(Math.PI / 4 + l * D2R / 2)) / D2R; }
        /// <summary>
        /// Inverse of Merc for latitudes inside ±85°.
        /// </summary>
        public static double IMerc(double y) { return (2 * Math.Atan(Math.Exp(y * D2R)) - Math.PI / 2) / D2R; }

        // ---------------- garis pantai ----------------
        /// <summary>Bentuk tepi daratan (x=bujur°, y=Mercator°).</summary>
        internal class Daratan { public int Kelas; public double[] X, Y; public double MinX, MaxX, MinY, MaxY; }
        /// <summary>
        /// Cache filled by the first AmbilDaratan call.
        /// </summary>
        private static List<Daratan> daratan;
        internal static List<Daratan> AmbilDaratan()
        {
            // The list is cached even when loading failed, so a failed read is not retried.
            if (daratan != null) return daratan;
            var hasil = new List<Daratan>();
            // Any exception, such as a missing resource or data ending early, is swallowed, and
            // shapes decoded before it are kept.
            try
            {
                byte[] mentah;
                using (var st = Assembly.GetExecutingAssembly().GetManifestResourceStream("SelbeNix.pantai.gz"))
                using (var g = new GZipStream(st, CompressionMode.Decompress))
                using (var m = new MemoryStream()) { g.CopyTo(m); mentah = m.ToArray(); }
                int pos = 0;
                // Little-endian base-128 varint: each byte gives 7 bits and a set high bit means
                // more follow; bytes 0xAC 0x02 give 44 + (2 << 7) = 300.
                Func<long> varint = delegate { long v = 0; int s = 0; while (true) { byte b = mentah[pos++]; v |= (long)(b & 127) << s; if ((b & 128) == 0) break; s += 7; } return v; };
                // Zigzag decoding: 0, 1, 2, 3 become 0, -1, 1, -2.
                Func<long, int> uzig = v => (int)((v & 1) == 0 ? v >> 1 : -((v + 1) >> 1));
                // Layout: shape count, then per shape one class byte, a point count and that many
                // x,y delta pairs.
                int jumlahBentuk = (int)varint();
                for (int f = 0; f < jumlahBentuk; f++)
                {
                    var d = new Daratan(); d.Kelas = mentah[pos++];
                    int n = (int)varint(); d.X = new double[n]; d.Y = new double[n];
                    // The ±999 starting bounds are replaced by the first point; a shape with no
                    // points keeps them.
                    long jx = 0, jy = 0; d.MinX = 999; d.MaxX = -999; d.MinY = 999; d.MaxY = -999;
                    for (int i = 0; i < n; i++)
                    {
                        // Coordinates are stored as deltas in hundredths of a degree, so running
                        // sums rebuild them: deltas 10650 then -5 give 106.50 then 106.45.
                        jx += uzig(varint()); jy += uzig(varint());
                        d.X[i] = jx / 100.0; d.Y[i] = Merc(jy / 100.0);
                        d.MinX = Math.Min(d.MinX, d.X[i]); d.MaxX = Math.Max(d.MaxX, d.X[i]);
                        d.MinY = Math.Min(d.MinY, d.Y[i]); d.MaxY = Math.Max(d.MaxY, d.Y[i]);
                    }
                    hasil.Add(d);
                }
            }
            catch { }
            daratan = hasil;
            return hasil;
        }

        // ---------------- grid stasiun sendiri ----------------
        /// <summary>Grid stasiun, diisi otomatis dari database call sign jika grid di pengaturan tidak valid.</summary>
        public static string GridStasiun()
        {
            double a, b;
            // A valid settings grid is returned trimmed and upper-cased; otherwise the database
            // locator for the base of the own call is tried, and "" means neither is usable.
            if (GridKeLL(AppSettings.MyGrid, out a, out b)) return AppSettings.MyGrid.Trim().ToUpperInvariant();
            var d = CallsignDb.Find(CallDasar(AppSettings.MyCall));
            if (d != null && GridKeLL(d.Locator, out a, out b)) return d.Locator.ToUpperInvariant();
            return "";
        }

        // koordinat kota (kasar)
        internal static readonly object[,] KOTA = {
            {"Banda Aceh",5.55,95.32},{"Medan",3.59,98.67},{"Padang",-0.95,100.35},{"Pekanbaru",0.51,101.45},
            {"Jambi",-1.61,103.61},{"Palembang",-2.98,104.76},{"Bengkulu",-3.80,102.26},{"Bandar Lampung",-5.43,105.26},
            {"Pangkalpinang",-2.13,106.11},{"Tanjungpinang",0.92,104.45},{"Jakarta",-6.20,106.82},{"Serang",-6.12,106.15},
            {"Bandung",-6.91,107.61},{"Semarang",-6.97,110.42},{"Yogyakarta",-7.80,110.36},{"Surabaya",-7.25,112.75},
            {"Denpasar",-8.65,115.22},{"Mataram",-8.58,116.12},{"Kupang",-10.18,123.60},{"Pontianak",-0.03,109.33},
            {"Palangkaraya",-2.21,113.92},{"Banjarmasin",-3.32,114.59},{"Samarinda",-0.50,117.15},{"Balikpapan",-1.27,116.83},
            {"Tarakan",3.30,117.63},{"Makassar",-5.15,119.43},{"Palu",-0.90,119.87},{"Kendari",-3.97,122.51},
            {"Gorontalo",0.54,123.06},{"Manado",1.47,124.84},{"Mamuju",-2.68,118.89},{"Ternate",0.79,127.38},
            {"Ambon",-3.70,128.18},{"Sorong",-0.88,131.25},{"Manokwari",-0.86,134.08},{"Jayapura",-2.53,140.72},
            {"Merauke",-8.49,140.40},{"Timika",-4.55,136.89}};
    }
}
