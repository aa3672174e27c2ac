/*
 * Scores a contest log and converts it to and from Cabrillo and ADIF text. The UdcContest given at
 * construction supplies every rule: DupeKey and MultValue turn a QSO into a duplicate key and
 * multiplier values, and QsoPoints picks base points (distance, rule list, mode table or
 * country/continent overrides) plus a per-call bonus. Recalc walks the log in time order,
 * rewriting each QSO's IsDupe, Points and multiplier flags and filling the totals and per-band
 * Summary that Score reads. IsDupe and WouldBeNewMult test a tentative QSO without changing
 * anything; WouldBeNewMult relies on the IsDupe flags left by the last Recalc. ExportCabrillo runs
 * Recalc before writing, while the ADIF export and import are static and ignore the contest rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SelbeNix
{
    /// <summary>Skor + multiplier + cek dupe, dihitung ulang atas seluruh log.</summary>
    public class ContestEngine
    {
        public UdcContest Udc;
        /// <summary>
        /// A null contest is replaced by UdcContest.General(), so every method can read Udc without
        /// a null check.
        /// </summary>
        public ContestEngine(UdcContest udc) { Udc = udc ?? UdcContest.General(); }

        // ---------------- dupe ----------------
        public string DupeKey(string call, string band, string mode)
        {
            // Only the call is upper-cased; band and mode go into the key as given. Examples for
            // call "YB1ABC" on 40M CW: ONCE gives "YB1ABC", BAND gives "YB1ABC|40M", and any other
            // DupeType gives "YB1ABC|40M|CW".
            string c = (call ?? "").ToUpperInvariant();
            switch (Udc.DupeType)
            {
                case "ONCE": return c;
                case "BAND": return c + "|" + band;
                case "MODE": return c + "|" + mode;
                default:     return c + "|" + band + "|" + mode;
            }
        }
        public bool IsDupe(IEnumerable<Qso> log, string call, string band, string mode, Qso except)
        {
            string key = DupeKey(call, band, mode);
            // The except argument lets a QSO being edited skip matching itself; the match is by
            // reference, so an equal copy still counts as a dupe.
            foreach (Qso q in log) if (!ReferenceEquals(q, except) && DupeKey(q.Call, q.Band, q.Mode) == key) return true;
            return false;
        }

        // ---------------- multiplier ----------------
        /// <summary>Nilai multiplier untuk satu tipe (DXCC/PREFIX/ZONE/FIELD/GRID) atau nilai exchange.</summary>
        public string MultValue(Qso q, string type, int field)
        {
            // An empty type means no multiplier of that kind, and the empty result is what Recalc
            // and IsNewMult treat as "not a multiplier".
            if (type.Length == 0) return "";
            // The checks run in this order and use Contains, so a type such as "GRIDFIELD" is
            // caught by the FIELD branch before the GRID one.
            string t = type.ToUpperInvariant();
            if (t.Contains("DXCC") || t.Contains("COUNTRY") || t.Contains("NEGARA"))
            {
                CountryInfo c = PrefixTable.Lookup(q.Call);
                // When the prefix table has no match, the country text stored on the QSO is used
                // instead.
                return c == null ? q.Country : c.Country;
            }
            if (t.Contains("PREFIX") || t.Contains("WPX"))
                return PrefixTable.WpxPrefix(q.Call);
            if (t.Contains("FIELD"))
            {
                // Grid Field: 2 huruf pertama grid penerima
                string g = ReceivedGrid(q, field);
                return g.Length < 2 ? "" : g.Substring(0, 2);
            }
            if (t.Contains("ZONE"))
            {
                // zona: angka dari Exch
                string z = ExchToken(q.ExchRcvd, field);
                int n;
                // A zone in 1..90 is normalised through int, so "028" and "28" give the same
                // multiplier "28"; anything else, such as "0" or "ABC", is kept as upper-cased
                // text.
                return int.TryParse(z, out n) && n > 0 && n <= 90 ? n.ToString() : z.ToUpperInvariant();
            }
            if (t.Contains("GRID") || t.Contains("LOCATOR"))
            {
                // Grid square: 4 karakter pertama grid penerima
                string g = ReceivedGrid(q, field);
                return g.Length < 4 ? "" : g.Substring(0, 4);
            }
            // Placed after the COUNTRY test, so only types like "CONTINENT" reach it; an unknown
            // call yields "" and so no multiplier.
            if (t.Contains("CONT"))
            {
                CountryInfo c = PrefixTable.Lookup(q.Call);
                return c == null ? "" : c.Continent;
            }
            // exchange apa saja (negara bagian, IOTA, distrik...)
            return ExchToken(q.ExchRcvd, field).ToUpperInvariant();
        }

        /// <summary>
        /// Accepts a 4-character square such as "OI33" or a 6-character subsquare such as "OI33JT",
        /// in either case.
        /// </summary>
        static readonly Regex GridRe = new Regex(@"^[A-R]{2}[0-9]{2}([A-X]{2})?$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Locator penerima untuk kontes Grid Field dan jarak. Dicari dulu di exchange
        /// (token yang diminta, lalu token mana saja yang berupa grid); kalau tidak ada,
        /// baru pakai grid yang dicatat di QSO.
        /// </summary>
        public static string ReceivedGrid(Qso q, int field)
        {
            // ExchToken falls back to the last token when field is 0 or out of range, so "field"
            // is only a first guess before the scan below.
            string g = ExchToken(q.ExchRcvd, field).ToUpperInvariant();
            if (!GridRe.IsMatch(g))
            {
                g = "";
                foreach (string tok in (q.ExchRcvd ?? "")
                    .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    if (GridRe.IsMatch(tok)) { g = tok.ToUpperInvariant(); break; }
            }
            // The QSO's own Locator is only a last resort, used when no exchange token looks like
            // a grid.
            if (g.Length == 0 && GridRe.IsMatch((q.Locator ?? "").Trim()))
                g = q.Locator.Trim().ToUpperInvariant();
            return g;
        }

        public static bool GridSquareCenter(string grid, out double lat, out double lon)
        {
            lat = lon = 0;
            grid = (grid ?? "").Trim().ToUpperInvariant();
            // Only the first four or six characters are validated, and only the first four feed
            // the arithmetic, so "OI33JT" gets the same centre as "OI33".
            if (grid.Length < 4 || !GridRe.IsMatch(grid.Length >= 6 ? grid.Substring(0, 6) : grid.Substring(0, 4)))
                return false;
            // Worked example for "OI33": lon = 14*20 - 180 + 3*2 + 1 = 107 and lat = 8*10 - 90 + 3
            // + 0.5 = -6.5, the middle of a 2° by 1° square.
            lon = (grid[0] - 'A') * 20 - 180 + (grid[2] - '0') * 2 + 1;
            lat = (grid[1] - 'A') * 10 - 90 + (grid[3] - '0') + 0.5;
            return true;
        }

        /// <summary>Jarak antar pusat petak grid, km (-1 bila salah satu grid tak valid).</summary>
        public static double GridKm(string a, string b)
        {
            double latA, lonA, latB, lonB;
            // Either invalid grid returns -1, which BasePoints turns into a flat 1 point.
            if (!GridSquareCenter(a, out latA, out lonA) || !GridSquareCenter(b, out latB, out lonB)) return -1;
            const double R = 6371.0, rad = Math.PI / 180;
            // Spherical law of cosines on a 6371 km sphere; the result is the cosine of the
            // central angle.
            double c = Math.Sin(latA * rad) * Math.Sin(latB * rad)
                     + Math.Cos(latA * rad) * Math.Cos(latB * rad) * Math.Cos((lonB - lonA) * rad);
            // Rounding can push the cosine just outside [-1, 1], where Math.Acos returns NaN,
            // hence the clamp.
            return Math.Acos(Math.Max(-1, Math.Min(1, c))) * R;
        }

        /// <summary>Token exchange ke-<paramref name="field"/> (1-based; 0/luar = token terakhir).</summary>
        public static string ExchToken(string exch, int field)
        {
            string[] t = (exch ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length == 0) return "";
            // With exch "599 28": field 1 gives "599", field 2 gives "28", and field 0 or 5 also
            // gives "28".
            return field > 0 && field <= t.Length ? t[field - 1] : t[t.Length - 1];
        }

        // ---------------- poin ----------------
        public int QsoPoints(Qso q)
        {
            return BasePoints(q) + Bonus(q);
        }
        int Bonus(Qso q)
        {
            // An exact match on the whole call wins; otherwise each '/'-separated part is tried in
            // order, so "YB1ABC/P" can match a bonus listed for "YB1ABC".
            if (Udc.BonusPoints.Count == 0) return 0;
            string c = (q.Call ?? "").ToUpperInvariant();
            int v;
            if (Udc.BonusPoints.TryGetValue(c, out v)) return v;
            int slash = c.IndexOf('/');
            if (slash > 0) foreach (string part in c.Split('/'))
                if (Udc.BonusPoints.TryGetValue(part, out v)) return v;
            return 0;
        }
        int? PointsFromRules(Qso q)
        {
            if (Udc.PointRules.Count == 0) return null;
            // Both stations are resolved through the prefix table; the country and continent rules
            // never hit when either call is unknown.
            CountryInfo me = PrefixTable.Lookup(AppSettings.MyCall), c = PrefixTable.Lookup(q.Call);
            string call = (q.Call ?? "").ToUpperInvariant();
            foreach (KeyValuePair<string, int> rule in Udc.PointRules)
            {
                // Spaces are removed for the keyword match ("Same Country" becomes "SAMECOUNTRY"),
                // while the country-name test below uses the key only trimmed, so multi-word
                // country names still compare.
                string key = rule.Key.Replace(" ", "").ToUpperInvariant();
                bool hit;
                switch (key)
                {
                    case "SAMECOUNTRY": case "MYCOUNTRY": case "OWNCOUNTRY":
                        hit = me != null && c != null && me.Country == c.Country; break;
                    case "OTHERCOUNTRY": case "DIFFCOUNTRY": case "DIFFERENTCOUNTRY": case "DX":
                        hit = me != null && c != null && me.Country != c.Country; break;
                    case "SAMECONTINENT": case "MYCONTINENT": case "OWNCONTINENT":
                        hit = me != null && c != null && me.Continent == c.Continent; break;
                    case "OTHERCONTINENT": case "DIFFCONTINENT": case "DIFFERENTCONTINENT":
                        hit = me != null && c != null && me.Continent != c.Continent; break;
                    case "ANY": case "ALL": case "DEFAULT": case "OTHER": case "OTHERS":
                        hit = true; break;
                    case "CW": hit = q.Mode == "CW"; break;
                    case "SSB": case "PH": case "PHONE":
                        hit = q.Mode == "SSB" || q.Mode == "AM" || q.Mode == "FM"; break;
                    case "DIGI": case "RTTY": case "RY": case "DG":
                        // Any mode that is not CW or a phone mode counts as digital, including FT8
                        // and PSK31.
                        hit = q.Mode != "CW" && q.Mode != "SSB" && q.Mode != "AM" && q.Mode != "FM"; break;
                    default: // prefiks awalan atau nama negara/DXCC
                        // An unrecognised key hits when it equals the DXCC prefix, equals the
                        // country name, or is the start of the worked call.
                        hit = (c != null && (string.Equals(c.Prefix, key, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(c.Country, rule.Key.Trim(), StringComparison.OrdinalIgnoreCase)))
                              || call.StartsWith(key);
                        break;
                }
                // The first rule that hits, in the order PointRules enumerates, decides the
                // points.
                if (hit) return rule.Value;
            }
            // When rules exist but none hit, PointsDefault is returned, so the mode table and
            // country overrides in BasePoints are never consulted.
            return Udc.PointsDefault;
        }
        int BasePoints(Qso q)
        {
            // Distance scoring overrides every other point scheme. Example with PointsDistanceKm
            // 500 and 1234 km: 1 + floor(2.468) = 3 points.
            if (Udc.PointsDistanceKm > 0)
            {
                // poin = 1 + tiap kelipatan jarak; jarak diukur antar grid (grid stasiun → grid penerima)
                string myg = (AppSettings.MyGrid ?? "").Trim();
                // A station grid shorter than four characters falls back to whatever
                // PetaGeo.GridStasiun supplies.
                if (myg.Length < 4) myg = PetaGeo.GridStasiun();
                double km = GridKm(myg, ReceivedGrid(q, Udc.Mult1Field));
                return km < 0 ? 1 : 1 + (int)Math.Floor(km / Udc.PointsDistanceKm);
            }
            int? byRules = PointsFromRules(q);
            if (byRules != null) return byRules.Value;
            string mk = q.Mode;
            // FT8, FT4 and PSK31 use their own PointsByMode entry if there is one, otherwise the
            // "DIGI" entry; if neither exists, PointsDefault applies.
            if (mk == "FT8" || mk == "FT4" || mk == "PSK31") mk = Udc.PointsByMode.ContainsKey(mk) ? mk : "DIGI";
            int basePts;
            int p = Udc.PointsByMode.TryGetValue(mk, out basePts) ? basePts : Udc.PointsDefault;

            // A negative value disables an override. Same country is tested before same continent,
            // so a domestic QSO falls through to the continent value only when PointsSameCountry
            // is off.
            if (Udc.PointsSameCountry >= 0 || Udc.PointsSameContinent >= 0 || Udc.PointsDiffContinent >= 0)
            {
                CountryInfo me = PrefixTable.Lookup(AppSettings.MyCall);
                CountryInfo c = PrefixTable.Lookup(q.Call);
                if (me != null && c != null)
                {
                    if (me.Country == c.Country && Udc.PointsSameCountry >= 0) return Udc.PointsSameCountry;
                    if (me.Continent == c.Continent && Udc.PointsSameContinent >= 0) return Udc.PointsSameContinent;
                    if (me.Continent != c.Continent && Udc.PointsDiffContinent >= 0) return Udc.PointsDiffContinent;
                }
            }
            return p;
        }

        // ---------------- hitung ----------------
        public int TotalQsos, TotalPoints, TotalMult1, TotalMult2;
        public List<BandScore> Summary = new List<BandScore>();
        /// <summary>
        /// Score multiplies points by this sum, so Mult1 and Mult2 count equally.
        /// </summary>
        public int TotalMults { get { return TotalMult1 + TotalMult2; } }

        /// <summary>Skor klaim: poin × multiplier, atau poin saja bila kontes tanpa multiplier.</summary>
        public long Score
        {
            get
            {
                // A contest with no multiplier types scores points only, instead of multiplying by
                // zero.
                if (Udc.Mult1Type.Length == 0 && Udc.Mult2Type.Length == 0) return TotalPoints;
                // The cast to long avoids int overflow in the product; for example, 1200 points
                // times 85 multipliers gives 102000.
                return (long)TotalPoints * TotalMults;
            }
        }

        /// <summary>
        /// Urutkan kronologis, hitung dupe + multiplier. IsDupe/Points/IsMult1/IsMult2 di tiap QSO ditulis ulang.
        /// </summary>
        public void Recalc(List<Qso> log)
        {
            HashSet<string> dupe = new HashSet<string>();
            HashSet<string> mult1 = new HashSet<string>(), mult2 = new HashSet<string>();
            Dictionary<string, BandScore> per = new Dictionary<string, BandScore>();
            TotalQsos = TotalPoints = TotalMult1 = TotalMult2 = 0;

            // Sorting by time and then Nr makes the earliest contact the valid one and the later
            // ones the dupes, whatever order the list is stored in.
            foreach (Qso q in log.OrderBy(x => x.TimeUtc).ThenBy(x => x.Nr))
            {
                BandScore bs;
                // Band totals are created lazily, so Summary lists only bands that appear in the
                // log.
                if (!per.TryGetValue(q.Band, out bs)) { bs = new BandScore(); bs.Band = q.Band; per[q.Band] = bs; }

                // dupe
                string key = DupeKey(q.Call, q.Band, q.Mode);
                q.IsDupe = dupe.Contains(key);
                // The key is added even for a dupe, which is harmless because the set already
                // holds it.
                dupe.Add(key);
                // Flags are cleared first so a QSO that lost its multiplier since the last Recalc
                // does not keep a stale flag.
                q.IsMult1 = q.IsMult2 = false;

                // Dupes score nothing, are not counted in TotalQsos and never claim a multiplier.
                if (q.IsDupe) { q.Points = 0; bs.Dupes++; continue; }

                q.Points = QsoPoints(q);
                bs.Qsos++;
                bs.Points += q.Points;
                TotalQsos++;
                TotalPoints += q.Points;

                // multiplier pertama (dengan aturan "per")
                string m1 = MultValue(q, Udc.Mult1Type, Udc.Mult1Field);
                if (m1.Length > 0 && Mult1Listed(m1))
                {
                    // The per-key prefix makes the same value count again in another bucket; with
                    // Mult1Per "BAND", "40M|JA" and "20M|JA" are separate multipliers.
                    string k = PerKey(Udc.Mult1Per, q) + m1;
                    if (mult1.Add(k)) { q.IsMult1 = true; bs.Mult1++; TotalMult1++; }
                }
                // The second multiplier always reads field 0, which means the last exchange token,
                // and it is not filtered by ValidMults.
                string m2 = MultValue(q, Udc.Mult2Type, 0);
                if (m2.Length > 0)
                {
                    string k = PerKey(Udc.Mult2Per, q) + m2;
                    if (mult2.Add(k)) { q.IsMult2 = true; bs.Mult2++; TotalMult2++; }
                }
            }
            // Bands are ordered by their position in Bands.Names; a band missing from that list
            // gets index -1 and sorts first.
            Summary = per.Values.OrderBy(x => Array.IndexOf(Bands.Names, x.Band)).ToList();
        }
        static string PerKey(string per, Qso q)
        {
            switch (per) { case "BAND": return q.Band + "|"; case "MODE": return q.Mode + "|"; case "BANDMODE": return q.Band + "|" + q.Mode + "|"; }
            return "";
        }
        bool Mult1Listed(string v)
        {
            // A value passes when there is no list, when it is listed, or when Mult1Type is not an
            // exchange type (country, prefix, grid, continent), so the list only restricts
            // exchange values.
            return Udc.ValidMults.Count == 0 || Udc.ValidMults.Contains(v) || !IsExchType(Udc.Mult1Type);
        }
        /// <summary>Tipe yang benar-benar berupa exchange → nilainya harus ada di daftar ValidMults.</summary>
        static bool IsExchType(string t)
        {
            t = t.ToUpperInvariant();
            // ZONE and FIELD are not excluded here, so with a non-empty ValidMults their values
            // must be listed to count.
            return !t.Contains("DXCC") && !t.Contains("COUNTRY") && !t.Contains("PREFIX") && !t.Contains("WPX")
                && !t.Contains("GRID") && !t.Contains("CONT") && !t.Contains("NEGARA") && !t.Contains("LOCATOR");
        }

        /// <summary>Apakah <paramref name="candidate"/> (QSO tentatif yg belum ada di log) akan jadi multiplier baru?</summary>
        public bool WouldBeNewMult(List<Qso> log, Qso candidate)
        {
            // Mult1 uses its configured field and the ValidMults filter; Mult2 uses the last token
            // and no filter, matching Recalc.
            return IsNewMult(log, candidate, Udc.Mult1Type, Udc.Mult1Per, Udc.Mult1Field, true)
                || IsNewMult(log, candidate, Udc.Mult2Type, Udc.Mult2Per, 0, false);
        }
        bool IsNewMult(List<Qso> log, Qso candidate, string type, string per, int field, bool listed)
        {
            string v = MultValue(candidate, type, field);
            if (v.Length == 0) return false;
            // As in Recalc, a Mult1 exchange value counts only when ValidMults lists it.
            if (listed && !Mult1Listed(v)) return false;
            foreach (Qso q in log)
                if (!q.IsDupe && PerKey(per, q) == PerKey(per, candidate) && MultValue(q, type, field) == v) return false;
            return true;
        }

        // ================================================================
        // Ekspor Cabrillo 3.0
        // ================================================================
        public void ExportCabrillo(string path, LogFile log)
        {
            LogHeader h = log.Header;
            // Recalc runs first so CLAIMED-SCORE and the flags reflect the log exactly as
            // exported.
            Recalc(log.Qsos);

            StringBuilder s = new StringBuilder();
            s.AppendLine("START-OF-LOG: 3.0");
            // The Cabrillo contest name is preferred; the log type is the fallback when it is
            // empty.
            s.AppendLine("CONTEST: " + (h.CabrilloName.Length > 0 ? h.CabrilloName : h.LogType));
            s.AppendLine("CALLSIGN: " + AppSettings.MyCall);
            if (AppSettings.MyGrid.Length > 0) s.AppendLine("GRID-LOCATOR: " + AppSettings.MyGrid);
            s.AppendLine("CATEGORY-OPERATOR: " + h.CatOperator);
            s.AppendLine("CATEGORY-ASSISTED: " + h.CatAssisted);
            s.AppendLine("CATEGORY-BAND: " + h.CatBand);
            s.AppendLine("CATEGORY-MODE: " + h.CatMode);
            s.AppendLine("CATEGORY-POWER: " + h.CatPower);
            s.AppendLine("CATEGORY-STATION: " + h.CatStation);
            s.AppendLine("CATEGORY-TRANSMITTER: " + h.CatTransmitter);
            if (h.CatTime != "N/A" && h.CatTime.Length > 0) s.AppendLine("CATEGORY-TIME: " + h.CatTime);
            if (h.CatOverlay != "N/A" && h.CatOverlay.Length > 0) s.AppendLine("CATEGORY-OVERLAY: " + h.CatOverlay);
            s.AppendLine("CLAIMED-SCORE: " + Score);
            if (h.Operators.Length > 0) s.AppendLine("OPERATORS: " + h.Operators);
            if (AppSettings.MyName.Length > 0) s.AppendLine("NAME: " + AppSettings.MyName);
            if (AppSettings.MyAddress.Length > 0) s.AppendLine("ADDRESS: " + AppSettings.MyAddress);
            if (AppSettings.MyEmail.Length > 0) s.AppendLine("EMAIL: " + AppSettings.MyEmail);
            s.AppendLine("CREATED-BY: SYRENIX Contest Logger 1.0");
            // A multi-line soapbox becomes one SOAPBOX line per non-blank line, with carriage
            // returns stripped first.
            foreach (string line in (h.Soapbox ?? "").Replace("\r", "").Split('\n'))
                if (line.Trim().Length > 0) s.AppendLine("SOAPBOX: " + line.Trim());

            foreach (Qso q in log.Qsos.OrderBy(x => x.TimeUtc).ThenBy(x => x.Nr))
            {
                // A QSO without a stored frequency uses the band and mode default from
                // Bands.DefaultFreq.
                double khz = q.FreqKhz > 0 ? q.FreqKhz : Bands.DefaultFreq(q.Band, q.Mode);
                // From 30000 kHz up the band code is written instead of kHz; otherwise kHz is
                // rounded, so 7025.6 becomes "7026".
                string fr = khz >= 30000 ? BandCab(q.Band) : ((int)Math.Round(khz)).ToString(System.Globalization.CultureInfo.InvariantCulture);
                // With CabrilloFields configured, columns follow that list in order; otherwise the
                // fixed layout of RST sent, exchange sent, call, RST received and exchange
                // received is used.
                if (Udc.CabrilloFields.Count > 0)
                {
                    StringBuilder n = new StringBuilder();
                    n.Append(string.Format("QSO: {0,5} {1} {2} {3} {4,-13} ",
                        fr, Modes.Cabrillo(q.Mode), q.TimeUtc.ToString("yyyy-MM-dd"), q.TimeUtc.ToString("HHmm"), AppSettings.MyCall));
                    foreach (KeyValuePair<string, int> f in Udc.CabrilloFields)
                    {
                        string v = Dash(CabValue(q, f.Key));
                        // A width of 0 writes the value unpadded, followed by a single space.
                        n.Append(f.Value > 0 ? v.PadRight(f.Value) : v).Append(' ');
                    }
                    s.AppendLine(n.ToString().TrimEnd());
                }
                else
                    s.AppendLine(string.Format("QSO: {0,5} {1} {2} {3} {4,-13} {5,-3} {6,-6} {7,-13} {8,-3} {9}",
                        fr, Modes.Cabrillo(q.Mode), q.TimeUtc.ToString("yyyy-MM-dd"), q.TimeUtc.ToString("HHmm"), AppSettings.MyCall,
                        Dash(q.RstSent), Dash(q.ExchSent), q.Call, Dash(q.RstRcvd), Dash(q.ExchRcvd)).TrimEnd());
            }
            s.AppendLine("END-OF-LOG:");
            // UTF-8 without a byte-order mark, so the file starts directly with "START-OF-LOG".
            File.WriteAllText(path, s.ToString(), new UTF8Encoding(false));
        }
        static string CabValue(Qso q, string field)
        {
            switch (field)
            {
                case "SNT": case "SENTRST": case "SNTRST": case "SENTREPORT": case "RST_SENT": return q.RstSent;
                case "SENTNR": case "SNTNR": case "SENTEXCHANGE": case "SENTEXCH": return q.ExchSent;
                case "CALLSIGN": case "CALL": return q.Call;
                case "RCV": case "RCVRST": case "RECEIVEREPORT": case "RST_RCVD": return q.RstRcvd;
                case "NAME": return q.Name;
                case "QTH": return q.Qth;
                case "GRID": case "GRIDSQUARE": return q.Locator;
                // Any unrecognised field name writes the whole received exchange.
                default: return q.ExchRcvd;
            }
        }
        static string BandCab(string band)
        {
            // 6m/2m/70cm dalam Cabrillo ditulis frekuensi-nya
            switch (band) { case "6M": return "50"; case "2M": return "144"; case "70CM": return "432"; }
            return band;
        }
        static string Dash(string s) { return string.IsNullOrEmpty(s) ? "-" : s.Trim(); }

        // ================================================================
        // ADIF 3.1
        // ================================================================
        public static void ExportAdif(string path, LogFile log)
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine("SYRENIX Contest Logger ADIF export");
            s.AppendLine(A("ADIF_VER", "3.1.0") + A("PROGRAMID", "SelbeNix") + "<EOH>");
            // Unlike the Cabrillo export, this does not call Recalc and sorts by time only.
            foreach (Qso q in log.Qsos.OrderBy(x => x.TimeUtc))
            {
                double khz = q.FreqKhz > 0 ? q.FreqKhz : Bands.DefaultFreq(q.Band, q.Mode);
                s.Append(A("CALL", q.Call));
                s.Append(A("QSO_DATE", q.TimeUtc.ToString("yyyyMMdd")));
                s.Append(A("TIME_ON", q.TimeUtc.ToString("HHmmss")));
                s.Append(A("BAND", q.Band.ToLowerInvariant()));
                // FT4 is written as MODE MFSK with SUBMODE FT4, and PSK31 as PSK with SUBMODE
                // PSK31; ImportAdif's AdifMode maps both back.
                s.Append(A("MODE", q.Mode == "FT4" ? "MFSK" : q.Mode == "PSK31" ? "PSK" : q.Mode));
                if (q.Mode == "FT4") s.Append(A("SUBMODE", "FT4"));
                if (q.Mode == "PSK31") s.Append(A("SUBMODE", "PSK31"));
                // 14025 kHz becomes "14.025"; the format keeps at least three and at most six
                // decimals.
                s.Append(A("FREQ", (khz / 1000.0).ToString("0.000###", System.Globalization.CultureInfo.InvariantCulture)));
                s.Append(A("RST_SENT", q.RstSent));
                s.Append(A("RST_RCVD", q.RstRcvd));
                s.Append(A("STX_STRING", q.ExchSent));
                s.Append(A("SRX_STRING", q.ExchRcvd));
                s.Append(A("NAME", q.Name));
                s.Append(A("QTH", q.Qth));
                s.Append(A("COUNTRY", q.Country));
                s.Append(A("GRIDSQUARE", q.Locator));
                s.Append(A("CONTEST_ID", log.Header.CabrilloName.Length > 0 ? log.Header.CabrilloName : log.Header.LogType));
                s.Append(A("STATION_CALLSIGN", AppSettings.MyCall));
                s.Append(A("COMMENT", q.Comment));
                s.AppendLine("<EOR>");
            }
            File.WriteAllText(path, s.ToString(), new UTF8Encoding(false));
        }
        public static List<Qso> ImportAdif(string path, out int skipped)
        {
            skipped = 0;
            byte[] bytes = File.ReadAllBytes(path);
            string txt;
            // The strict decoder throws on invalid UTF-8, which triggers the fallback to the
            // system's default code page.
            try { txt = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { txt = Encoding.Default.GetString(bytes); }
            if (txt.Length > 0 && txt[0] == '\uFEFF') txt = txt.Substring(1);

            int p = 0, eoh = txt.IndexOf("<EOH>", StringComparison.OrdinalIgnoreCase);
            // Everything before EOH is header text and is skipped; without EOH the file must begin
            // with '<' or it is rejected as not ADIF.
            if (eoh >= 0) p = eoh + "<EOH>".Length;
            else if (txt.TrimStart().Length > 0 && txt.TrimStart()[0] != '<')
                return new List<Qso>(); // bukan ADIF

            List<Qso> outQ = new List<Qso>();
            Dictionary<string, string> f = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            while (p < txt.Length)
            {
                int lt = txt.IndexOf('<', p); if (lt < 0) break;
                int gt = txt.IndexOf('>', lt + 1); if (gt < 0) break;
                string tag = txt.Substring(lt + 1, gt - lt - 1);
                p = gt + 1;
                // Tags read as name:length[:type], so "<FREQ:6:N>" gives name FREQ and length 6.
                string[] tp = tag.Split(':');
                string name = tp[0].Trim().ToUpperInvariant();
                if (name == "EOR")
                {
                    // A record missing a usable call, date or time is dropped, and counted in
                    // skipped only when it carried fields.
                    Qso q = AdifToQso(f); if (q != null) outQ.Add(q); else if (f.Count > 0) skipped++;
                    f.Clear();
                    continue;
                }
                int len;
                // Tags without a numeric length, such as EOH, are ignored, and the scan resumes at
                // the next '<'.
                if (tp.Length < 2 || !int.TryParse(tp[1].Trim(), out len) || len < 0) continue;
                // A declared length running past the end of the text is cut to what remains.
                if (p + len > txt.Length) len = txt.Length - p;
                // Field names are case-insensitive, and a repeated tag within one record
                // overwrites the earlier value.
                f[name] = txt.Substring(p, len).Trim();
                p += len;
            }
            return outQ;
        }
        static string F(Dictionary<string, string> f, params string[] tags)
        {
            // Tags are tried in order and the first non-empty value wins, so STX_STRING is
            // preferred over STX.
            foreach (string t in tags) { string v; if (f.TryGetValue(t, out v) && v.Length > 0) return v; }
            return "";
        }
        static Qso AdifToQso(Dictionary<string, string> f)
        {
            string call = F(f, "CALL").ToUpperInvariant();
            // Only digits are kept, so "12:34" becomes "1234"; TIME_ON is used before TIME_OFF.
            string date = F(f, "QSO_DATE"), time = new string(F(f, "TIME_ON", "TIME_OFF").Where(char.IsDigit).ToArray());
            if (call.Length < 3 || date.Length < 8) return null;
            // "1234" becomes "123400" and a shorter value such as "12" is padded to "120000".
            if (time.Length == 4) time += "00"; if (time.Length < 6) time = time.PadRight(6, '0');
            DateTime dt;
            // AssumeUniversal with AdjustToUniversal keeps the parsed clock time as UTC instead of
            // shifting it by the local offset.
            if (!DateTime.TryParseExact(date.Substring(0, 8) + time.Substring(0, 6), "yyyyMMddHHmmss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out dt))
                return null;
            Qso q = new Qso();
            q.Call = call;
            q.TimeUtc = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            double mhz;
            // A comma decimal is accepted, and "14.025" MHz becomes 14025 kHz, rounded to two
            // decimals.
            if (double.TryParse(F(f, "FREQ").Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out mhz) && mhz > 0)
                q.FreqKhz = Math.Round(mhz * 1000.0, 2);
            string band = F(f, "BAND").ToUpperInvariant();
            // When BAND is missing or not in Bands.Names, the band is derived from the frequency,
            // keeping the original text if no band is found.
            if (Array.IndexOf(Bands.Names, band) < 0 && q.FreqKhz > 0) band = Bands.FromFreq(q.FreqKhz) ?? band;
            q.Band = band;
            string mode = F(f, "MODE").ToUpperInvariant(); string sub = F(f, "SUBMODE").ToUpperInvariant();
            q.Mode = AdifMode(mode, sub);
            q.RstSent = F(f, "RST_SENT"); q.RstRcvd = F(f, "RST_RCVD");
            q.ExchSent = F(f, "STX_STRING", "STX"); q.ExchRcvd = F(f, "SRX_STRING", "SRX");
            // With no serial exchange, the first of several common exchange fields (state,
            // section, province, zones) becomes the received exchange.
            if (q.ExchRcvd.Length == 0) q.ExchRcvd = F(f, "STATE", "ARRL_SECT", "VE_PROV", "CQZ", "ITUZ");
            q.Name = F(f, "NAME"); q.Qth = F(f, "QTH"); q.Locator = F(f, "GRIDSQUARE").ToUpperInvariant();
            q.Comment = F(f, "COMMENT", "NOTES"); q.Country = F(f, "COUNTRY");
            // When the file has no COUNTRY, it is filled from the prefix table when the call
            // resolves.
            if (q.Country.Length == 0) { CountryInfo c = PrefixTable.Lookup(q.Call); if (c != null) q.Country = c.Country; }
            return q;
        }
        static string AdifMode(string mode, string sub)
        {
            switch (mode)
            {
                case "USB": case "LSB": case "SSB": return "SSB";
                case "CW": return "CW";
                case "RTTY": return "RTTY";
                case "FM": return "FM";
                case "AM": return "AM";
                case "FT8": return "FT8";
                case "FT4": return "FT4";
                // An MFSK record takes its submode as the mode, so MFSK with SUBMODE FT4 reads
                // back as "FT4".
                case "MFSK": return sub == "FT4" ? "FT4" : (sub.Length > 0 ? sub : "MFSK");
                case "PSK": return "PSK31";
                case "PSK31": return "PSK31";
                // Unknown modes pass through upper-cased, and an empty mode defaults to SSB.
                default: return mode.Length > 0 ? mode : "SSB";
            }
        }
        static string A(string tag, string val)
        {
            if (string.IsNullOrEmpty(val)) return "";
            // Produces ADIF's length-prefixed field, for example "<CALL:6>YB1ABC ". The length is
            // the .NET character count, and empty values are omitted entirely.
            return "<" + tag + ":" + val.Length + ">" + val + " ";
        }
    }
}
