/*
 * Maps a callsign to its entity (country and continent) and to its CQ WPX prefix. On first use,
 * Load fills two case-insensitive tables from a country file beside the program, or else from the
 * built-in list: one is keyed by leading prefix and one by full callsign. Lookup checks the
 * full-callsign table first, then matches the shortest slash-separated part against prefixes from
 * longest to shortest. WpxPrefix uses no tables and works only on the same parts, which Parts
 * extracts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SelbeNix
{
    /// <summary>
    /// Lookup negara, benua dan prefix WPX dari callsign. Sumbernya cty.dat / wl_cty.dat di
    /// folder program (format country file CT/AD1C), atau tabel bawaan kecil kalau tidak ada.
    /// </summary>
    public static class PrefixTable
    {
        /// <summary>
        /// prefixes maps a leading prefix to its entity, and exact maps a whole callsign from the
        /// '=' entries of a country file. A null prefixes means nothing is loaded yet.
        /// </summary>
        static Dictionary<string, CountryInfo> prefixes, exact;
        /// <summary>
        /// Length of the longest key in prefixes, so Lookup never tries a substring longer than any
        /// key. It is 0 when the table is empty.
        /// </summary>
        static int maxLen;
        static string source;

        /// <summary>Sumber data yang dipakai: nama file negara, atau tabel bawaan.</summary>
        public static string Source { get { Load(); return source; } }

        // Tabel bawaan: nama entitas, benua, prefix utama, daftar prefix.
        static readonly string[,] Builtin = {
            {"Indonesia", "OC", "YB", "YB,YC,YD,YE,YF,YG,YH,7A,7B,7C,7D,7E,7F,7G,7H,7I,8A,8B,8C,8D,8E,8F,8G,8H,8I,PK,PL,PM,PN,PO"},
            {"West Malaysia", "AS", "9M2", "9M2,9M4,9W2,9W4"},
            {"East Malaysia", "OC", "9M6", "9M6,9M8,9W6,9W8"},
            {"Singapore", "AS", "9V", "9V,S6"},
            {"Brunei Darussalam", "OC", "V8", "V8"},
            {"Timor - Leste", "OC", "4W", "4W"},
            {"Philippines", "OC", "DU", "DU,DV,DW,DX,DY,DZ,4D,4E,4F,4G,4H,4I"},
            {"Thailand", "AS", "HS", "HS,E2"},
            {"Vietnam", "AS", "3W", "3W,XV"},
            {"Cambodia", "AS", "XU", "XU"},
            {"Papua New Guinea", "OC", "P2", "P2"},
            {"Australia", "OC", "VK", "VK,AX"},
            {"New Zealand", "OC", "ZL", "ZL,ZM"},
            {"Japan", "AS", "JA", "JA,JE,JF,JG,JH,JI,JJ,JK,JL,JM,JN,JO,JP,JQ,JR,JS,7J,7K,7L,7M,7N,8J,8K,8L,8M,8N"},
            {"Republic of Korea", "AS", "HL", "HL,DS,DT,6K,6L,6M,6N"},
            {"Taiwan", "AS", "BV", "BM,BN,BO,BP,BQ,BU,BV,BW,BX"},
            {"China", "AS", "BY", "B,3H,3I,3J,3K,3L,3M,3N,3O,3P,3Q,3R,3S,3T,3U"},
            {"India", "AS", "VU", "VU,AT,AU,AV,AW,8T,8U,8V,8W,8X,8Y"},
            {"United States", "NA", "K", "K,N,W,AA,AB,AC,AD,AE,AF,AG,AI,AJ,AK"},
            {"Canada", "NA", "VE", "VE,VA,VO,VY,VB,VC,VD,VG,CF,CG,CH,CI,CJ,CK,CY,CZ,XJ,XK,XL,XM,XN,XO"},
            {"England", "EU", "G", "G,M,2E"},
            {"Fed. Rep. of Germany", "EU", "DL", "DA,DB,DC,DD,DE,DF,DG,DH,DI,DJ,DK,DL,DM,DN,DO,DP,DQ,DR"},
            {"France", "EU", "F", "F,TM"},
            {"Italy", "EU", "I", "I"},
            {"Spain", "EU", "EA", "EA,EB,EC,ED,EE,EF,EG,EH,AM,AN,AO"},
            {"European Russia", "EU", "UA", "R,UA,UB,UC,UD,UE,UF,UG,UH,UI"},
            {"Asiatic Russia", "AS", "UA9", "R0,R8,R9,RA0,RA8,RA9,UA0,UA8,UA9,UI0,UI8,UI9"},
            {"Brazil", "SA", "PY", "PP,PQ,PR,PS,PT,PU,PV,PW,PX,PY,ZV,ZW,ZX,ZY,ZZ"},
            {"Argentina", "SA", "LU", "LO,LP,LQ,LR,LS,LT,LU,LV,LW,AY,AZ"},
            {"South Africa", "AF", "ZS", "ZR,ZS,ZT,ZU,S8"}};

        // Bagian override di daftar prefix country file: (CQ) [ITU] <lat/lon> {benua} ~UTC~
        static readonly Regex Override = new Regex(@"\([^)]*\)|\[[^\]]*\]|<[^>]*>|\{[^}]*\}|~[^~]*~");
        /// <summary>
        /// Parts compares these case-sensitively, so callers uppercase the call first; otherwise a
        /// part such as "p" would be kept.
        /// </summary>
        static readonly string[] Suffixes = { "P", "M", "MM", "AM", "QRP" };

        static void Load()
        {
            if (prefixes != null) return;
            var p = new Dictionary<string, CountryInfo>(StringComparer.OrdinalIgnoreCase);
            var x = new Dictionary<string, CountryInfo>(StringComparer.OrdinalIgnoreCase);
            string src = "tabel bawaan";
            // cty.dat is tried before wl_cty.dat. The first file that yields at least one prefix
            // breaks out of the loop before its tables are cleared.
            foreach (string name in new[] { "cty.dat", "wl_cty.dat" })
            {
                string path = Path.Combine(AppSettings.AppDir, name);
                if (!File.Exists(path)) continue;
                try
                {
                    ReadCountryFile(File.ReadAllText(path, Encoding.UTF8), p, x);
                    if (p.Count > 0) { src = name; break; }
                }
                catch { }
                // A file that cannot be read leaves nothing half loaded.
                p.Clear(); x.Clear();
            }
            // The built-in table is used when neither file gave any prefix. It has no
            // full-callsign entries, so exact stays empty.
            if (p.Count == 0)
                for (int i = 0; i < Builtin.GetLength(0); i++)
                {
                    var ci = new CountryInfo { Country = Builtin[i, 0], Continent = Builtin[i, 1], Prefix = Builtin[i, 2] };
                    // All prefixes in one row share a single CountryInfo instance. A prefix listed
                    // under two rows keeps the later one.
                    foreach (string pf in Builtin[i, 3].Split(',')) p[pf] = ci;
                }
            // With the built-in table, the longest keys such as "9M2" and "RA0" make maxLen 3.
            maxLen = p.Keys.Count == 0 ? 0 : p.Keys.Max(k => k.Length);
            exact = x;
            source = src;
            // prefixes is set last because its being non-null is the loaded flag tested at the top
            // of Load.
            prefixes = p;
        }

        static void ReadCountryFile(string text, Dictionary<string, CountryInfo> p, Dictionary<string, CountryInfo> x)
        {
            // Each entity ends with ';': eight colon-ended header fields, then its prefixes.
            foreach (string rec in text.Split(';'))
            {
                string[] f = rec.Split(':');
                // A record with fewer than nine fields has no prefix list, like the whitespace
                // after the final ';', and is skipped.
                if (f.Length < 9) continue;
                // Field 0 is the entity name, field 3 the continent and field 7 the main prefix,
                // with its leading '*' dropped.
                var ci = new CountryInfo { Country = f[0].Trim(), Continent = f[3].Trim().ToUpperInvariant(), Prefix = f[7].Trim().TrimStart('*') };
                // Override groups are removed before splitting, so "YB(28)[54]" becomes "YB".
                foreach (string raw in Override.Replace(f[8], "").Split(','))
                {
                    string t = raw.Trim().ToUpperInvariant();
                    // '=' marks a full callsign for exact, and a lone '=' is ignored. In both
                    // tables a later record overwrites an earlier one with the same key.
                    if (t.StartsWith("=")) { if (t.Length > 1) x[t.Substring(1)] = ci; }
                    else if (t.Length > 0) p[t] = ci;
                }
            }
        }

        /// <summary>Bagian callsign yang menentukan entitas, tanpa /P, /M, /MM, /AM, /QRP dan /angka.</summary>
        static string[] Parts(string call)
        {
            // Empty parts, listed suffixes and single digits are dropped, so "YB1ABC/P" and
            // "YB1ABC/8" both leave only "YB1ABC".
            return call.Split('/').Where(s => s.Length > 0 && Array.IndexOf(Suffixes, s) < 0
                && !(s.Length == 1 && char.IsDigit(s[0]))).ToArray();
        }

        /// <summary>Negara dari callsign: entri =CALL dulu, lalu prefix terpanjang yang cocok.</summary>
        public static CountryInfo Lookup(string call)
        {
            if (string.IsNullOrEmpty(call)) return null;
            Load();
            string c = call.Trim().ToUpperInvariant();
            CountryInfo ci;
            // The full call is tried first, so an exact entry that contains '/' still matches.
            if (exact.TryGetValue(c, out ci)) return ci;
            string[] parts = Parts(c);
            if (parts.Length == 0) return null;
            // A portable call is placed by its shorter part: VK/YB1ABC is in Australia.
            string key = parts.OrderBy(s => s.Length).First();
            // With one part left, the stripped call gets its own exact check: YB1ABC/P finds an
            // exact entry for YB1ABC.
            if (parts.Length == 1 && exact.TryGetValue(key, out ci)) return ci;
            // The longest match wins: with the built-in table, RA9ABC matches RA9 (Asiatic Russia)
            // before R (European Russia) is reached.
            for (int n = Math.Min(key.Length, maxLen); n > 0; n--)
                if (prefixes.TryGetValue(key.Substring(0, n), out ci)) return ci;
            // Reached when no prefix of any length is in the table.
            return null;
        }

        /// <summary>Prefix CQ WPX: YB1ABC → YB1, N8BJQ → N8, YB1ABC/8 → YB8, VK/YB1ABC → VK0.</summary>
        public static string WpxPrefix(string call)
        {
            string c = (call ?? "").Trim().ToUpperInvariant();
            string[] parts = Parts(c);
            if (parts.Length == 0) return "";
            string pfx;
            if (parts.Length > 1)
            {
                // When parts are of equal length, the first one is kept.
                pfx = parts.OrderBy(s => s.Length).First();
                return char.IsDigit(pfx[pfx.Length - 1]) ? pfx : pfx + "0";
            }
            string b = parts[0];
            int last = -1;
            // The prefix runs through the last digit, so 9M2AB gives 9M2 and 2E0ABC gives 2E0.
            for (int i = 0; i < b.Length; i++) if (char.IsDigit(b[i])) last = i;
            // A call with no digit takes its first two characters, or all of them if it is
            // shorter, plus 0: ABCD gives AB0.
            pfx = last < 0 ? (b.Length > 2 ? b.Substring(0, 2) : b) + "0" : b.Substring(0, last + 1);
            // A trailing /digit replaces the call area: YB1ABC/8 → YB8.
            var area = Regex.Match(c, @"/(\d)(/|$)");
            // The final character of pfx is replaced, whether it is the area digit or the appended
            // 0.
            if (area.Success) pfx = pfx.Substring(0, pfx.Length - 1) + area.Groups[1].Value;
            return pfx;
        }
    }
}
