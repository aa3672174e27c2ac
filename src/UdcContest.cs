/*
 * Reads a contest definition text file of KEY=value lines into a UdcContest and produces a
 * readable summary of the resulting settings. Load reads the file line by line and tracks the
 * current [section]. Lines in free-text sections become RulesText, lines in multiplier-list
 * sections fill ValidMults, and all other KEY=value lines go into a case-insensitive dictionary
 * where a later duplicate key overwrites an earlier one. Alias keys are then resolved through Pick
 * and PickInt, where the first non-empty alias wins. ParseN1mm runs after that and can override
 * earlier results such as Mult1Type, HasRst, ExchangeFields and PointsDefault. SetupText only
 * reads the finished fields, and General builds a default contest without reading any file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SelbeNix
{
    /// <summary>
    ///  Loader & runtime konfigurasi lomba dari file UDC.
    ///
    ///  File berisi pasangan KEY=nilai; bagian [RULES]/[DESCRIPTION] adalah teks bebas,
    ///  bagian [SECTIONS]/[MULTIPLIERS]/[MULTS] berisi daftar multiplier yang valid.
    ///  Key N1MM (MultSqlString, IsMultPer, PointsPerContact, EntryWindowInfo, ...) ikut dibaca.
    /// </summary>
    public class UdcContest
    {
        /// <summary>
        /// Stays empty for the object built by General, which SetupText shows as the built-in
        /// setup.
        /// </summary>
        public string FilePath = "";
        public string Name = "GENERAL";
        public string DisplayName = "General QSO";
        public string CabrilloName = "";
        public string Mode = "SSBCW";          // SSB, CW, SSBCW, RTTY, DIGI, SSBCWRTTY, ...
        /// <summary>
        /// Load always sets this through NormalizeDupe, so a missing or unrecognized value becomes
        /// BANDMODE.
        /// </summary>
        public string DupeType = "BANDMODE";   // ONCE, BAND, BANDMODE, MODE
        /// <summary>
        /// Load always leaves at least one entry here ("EXCH" as fallback), but ParseN1mm may
        /// replace the whole list with fields from EntryWindowInfo.
        /// </summary>
        public List<string> ExchangeFields = new List<string>(); // diurutkan sesuai exchange
        public bool HasRst = true;            // N1MM: Exchange1 biasanya dimulai RST
        public string Mult1Name = "";
        public string Mult1Type = "";
        public string Mult2Name = "";
        public string Mult2Type = "";
        public bool Mult1PerBand = true;
        public bool Mult2PerBand = true;
        /// <summary>
        /// Case-insensitive, so "rda11" and "RDA11" count as one entry; when the set is empty,
        /// SetupText reports the multiplier as unrestricted.
        /// </summary>
        public HashSet<string> ValidMults = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public int PointsDefault = 1;
        /// <summary>
        /// Load clamps this to zero or more, and SetupText treats any value above zero as
        /// distance-based scoring.
        /// </summary>
        public int PointsDistanceKm = 0;
        /// <summary>
        /// -1 means the key was not given; SetupText prints these only when they are zero or more.
        /// </summary>
        public int PointsSameCountry = -1, PointsSameContinent = -1, PointsDiffContinent = -1;
        /// <summary>
        /// Holds only modes whose points key parsed to a value of zero or more.
        /// </summary>
        public Dictionary<string, int> PointsByMode = new Dictionary<string, int>(
            StringComparer.OrdinalIgnoreCase);

        // key N1MM
        public string Mult1Per = "BAND";       // BAND, MODE, BANDMODE, CONTEST (1=BAND .. 4=CONTEST)
        public string Mult2Per = "BAND";
        /// <summary>
        /// Stays 0 when the key is missing or not an integer, because int.TryParse writes 0 on
        /// failure.
        /// </summary>
        public int Mult1Field = 0;
        /// <summary>
        /// Mode/points pairs from PointsPerContact, kept in the order they appear in the file.
        /// </summary>
        public List<KeyValuePair<string, int>> PointRules = new List<KeyValuePair<string, int>>();
        /// <summary>
        /// Keys are uppercased on insert, and a later BonusPoints key with the same callsign
        /// overwrites the earlier value.
        /// </summary>
        public Dictionary<string, int> BonusPoints = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public string DefaultExchange = "";    // mis. "59B SYRENIX"
        public List<string> EntryFields = new List<string>();   // urutan input di window entry
        public List<string> FrameLabels = new List<string>();
        /// <summary>
        /// Each entry is a Cabrillo field name with its width, and the width is 0 when no number
        /// follows the name.
        /// </summary>
        public List<KeyValuePair<string, int>> CabrilloFields = new List<KeyValuePair<string, int>>();
        public string[] ScoreMultNames = new string[0];
        /// <summary>
        /// -1 means absent or not an integer; 0 clears both multiplier types, and 1 clears only the
        /// second.
        /// </summary>
        public int NumMults = -1;
        public string Author = "";
        public string Description = "";
        public string SpecialInstructions = "";
        public string Revision = "";
        public List<string> UnsupportedKeys = new List<string>();  // key file .UDC yang belum diproses

        /// <summary>
        /// True when the entry window has a sent-serial field or the received exchange is
        /// serial-based.
        /// </summary>
        public bool HasSentNr
        {
            get
            {
                return EntryFields.Contains("SNTNR") || IsSerialExchange;
            }
        }

        public bool IsSerialExchange
        {
            get
            {
                // Matches any field starting with SER in any case (for example SERIAL), or exactly
                // NR or NUMBER; Load and ParseN1mm store these fields uppercased.
                foreach (string field in ExchangeFields)
                {
                    if (field.StartsWith("SER", StringComparison.OrdinalIgnoreCase) ||
                        field == "NR" || field == "NUMBER")
                        return true;
                }
                return false;
            }
        }

        public string RulesText = "";
        public string RawText = "";
        /// <summary>
        /// Unlike the dictionary used inside Load, this keeps every KEY=value line in file order,
        /// including duplicates, with its section name as a prefix.
        /// </summary>
        public List<KeyValuePair<string, string>> AllKeys =
            new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Relies on the field initializers: BANDMODE dupes, 1 point per QSO and no multiplier
        /// types, so SetupText shows "-" for both multipliers.
        /// </summary>
        public static UdcContest General()
        {
            UdcContest c = new UdcContest();
            c.ExchangeFields.Add("EXCH");
            c.RulesText = "Log umum: dupe per band & mode, 1 poin per QSO, tanpa multiplier.";
            return c;
        }

        public static UdcContest Load(string path)
        {
            UdcContest c = new UdcContest();
            c.FilePath = path;
            // Encoding.Default is the system ANSI code page on .NET Framework.
            c.RawText = File.ReadAllText(path, System.Text.Encoding.Default);

            Dictionary<string, string> kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            System.Text.StringBuilder freeText = new System.Text.StringBuilder();
            string section = "";
            // Removing '\r' before splitting on '\n' lets CRLF and LF files parse the same way.
            string[] lines = c.RawText.Replace("\r", "").Split('\n');
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                // Headers are checked before the free-text test, so any [..] line ends a RULES or
                // DESCRIPTION block.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim().ToUpperInvariant();
                    continue;
                }
                // Free text is checked before comment markers, so lines starting with ';' or '#'
                // inside rules are kept, and leading indentation is kept because raw is only
                // trimmed at the end.
                if (section == "RULES" || section == "DESCRIPTION")
                {
                    freeText.AppendLine(raw.TrimEnd()); // [rules] = teks bebas
                    continue;
                }
                // Comment lines are skipped only outside the free-text sections.
                if (line.StartsWith(";") || line.StartsWith("#") || line.StartsWith("//") ) continue;
                if (section == "SECTIONS" || section == "MULTIPLIERS" || section == "MULTS")
                {
                    // baris multiplier: "RDA11,RDA12"; bagian setelah '=' diabaikan
                    string mults = line;
                    // Text after '=' is dropped: "RDA11,RDA12=Moscow" gives RDA11 and RDA12. A
                    // line that starts with '=' is kept whole because cut must be greater than 0.
                    int cut = mults.IndexOf('=');
                    if (cut > 0) mults = mults.Substring(0, cut);
                    // Spaces, tabs and commas all separate entries, so "RDA11 RDA12,RDA13" adds
                    // three entries, and repeated entries collapse in the set.
                    foreach (string m in mults.Split(new char[] { ',', ' ', '\t' },
                             StringSplitOptions.RemoveEmptyEntries))
                        c.ValidMults.Add(m.Trim());
                    continue;
                }
                int eq = line.IndexOf('=');
                // Skips lines with no '=' and lines whose key would be empty because they start
                // with '='.
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                string val = line.Substring(eq + 1).Trim();
                // An inline comment needs a space before the semicolon: "Mode=CW ;note" gives
                // "CW", but "Mode=CW;note" keeps the whole text.
                int cmt = val.IndexOf(" ;");
                if (cmt >= 0) val = val.Substring(0, cmt).Trim();
                // Keys are case-insensitive, so "mode=" on a later line replaces "Mode=" here
                // while AllKeys keeps both.
                kv[key] = val;
                c.AllKeys.Add(new KeyValuePair<string, string>(
                    (section.Length > 0 ? "[" + section + "] " : "") + key, val));
            }

            // ---- nama ----
            c.Name = Pick(kv, c.Name, "Name", "ContestName");
            // Falls back to the Name value resolved just above, not to the initial "GENERAL"
            // unless no name key exists.
            c.DisplayName = Pick(kv, c.Name, "DisplayName", "Description", "LongName");
            c.CabrilloName = Pick(kv, c.Name, "CabrilloName", "Cabrillo");

            // ---- mode: daftar spasi/koma ----
            c.Mode = Pick(kv, c.Mode, "Mode", "Modes").ToUpperInvariant();

            // ---- dupe ----
            c.DupeType = NormalizeDupe(Pick(kv, "", "DupeType", "Dupe", "Dupes"));

            // ---- exchange ----
            {
                // HasRst becomes false only when an exchange key exists. For example, "RST SERIAL"
                // gives HasRst true with fields [SERIAL], and "NAME+QTH" gives HasRst false with
                // fields [NAME, QTH].
                string ex = Pick(kv, "", "Exchange1", "Exchange", "ExchangeFields", "Exch");
                if (ex.Length > 0)
                {
                    c.HasRst = false;
                    foreach (string tok in ex.Split(new char[] { ',', ' ', '+', ';' },
                             StringSplitOptions.RemoveEmptyEntries))
                    {
                        string t = tok.Trim().ToUpperInvariant();
                        // RST/RS diperlakukan sebagai exchange standar 5nn/59, bukan field input.
                        if (t == "RST" || t == "RS") c.HasRst = true;
                        else c.ExchangeFields.Add(t);
                    }
                }
                if (c.ExchangeFields.Count == 0) c.ExchangeFields.Add("EXCH");
            }

            // ---- multiplier 1 & 2 ----
            c.Mult1Name = Pick(kv, "", "Multiplier1Name", "Mult1Name", "Multiplier1");
            // When no type key is given, the multiplier name is used as the type, in uppercase.
            c.Mult1Type = Pick(kv, c.Mult1Name, "Multiplier1Type", "Mult1Type").ToUpperInvariant();
            c.Mult2Name = Pick(kv, "", "Multiplier2Name", "Mult2Name", "Multiplier2");
            c.Mult2Type = Pick(kv, c.Mult2Name, "Multiplier2Type", "Mult2Type").ToUpperInvariant();
            // MultipliersPerBand is the last alias for both multipliers, so one such line sets
            // both unless a specific key is present.
            c.Mult1PerBand = IsPerBand(Pick(kv, "", "Multiplier1PerBand", "Mult1PerBand",
                                            "Multiplier1Count", "MultipliersPerBand"), true);
            c.Mult2PerBand = IsPerBand(Pick(kv, "", "Multiplier2PerBand", "Mult2PerBand",
                                            "Multiplier2Count", "MultipliersPerBand"), true);
            int.TryParse(Pick(kv, "0", "Multiplier1Field", "Mult1Field"), out c.Mult1Field);

            {
                // ---- file daftar multiplier (.RDAMULT, .SEC, .DX dst) ----
                string multfile = Pick(kv, "", "Multiplier1Filename", "Mult1File", "SectionFile");
                if (multfile.Length > 0)
                {
                    // A relative file name is resolved against the folder of the UDC file; if that
                    // file does not exist, nothing is added.
                    string p = Path.IsPathRooted(multfile)
                        ? multfile
                        : Path.Combine(Path.GetDirectoryName(path), multfile);
                    if (File.Exists(p))
                    {
                        foreach (string l in File.ReadAllLines(p, System.Text.Encoding.Default))
                        {
                            string t = l.Trim();
                            if (t.Length == 0 || t.StartsWith("#") || t.StartsWith(";")) continue;
                            // kolom pertama; kemungkinan ada deskripsi setelah spasi
                            string key = t.Split(new char[] { ',', ' ', '\t', '=' },
                                                 StringSplitOptions.RemoveEmptyEntries)[0];
                            c.ValidMults.Add(key);
                        }
                    }
                }

                // ---- poin ----
                c.PointsDefault = PickInt(kv, 1, "Points", "PointsPerQso", "QsoPoints", "PointsDefault");
                c.PointsDistanceKm = Math.Max(0, PickInt(kv, 0, "PointsDistanceKm", "DistancePointsKm"));
                c.PointsSameCountry = PickInt(kv, -1, "PointsSameCountry", "PointsOwnCountry");
                c.PointsSameContinent = PickInt(kv, -1, "PointsSameContinent", "PointsOwnContinent");
                c.PointsDiffContinent = PickInt(kv, -1, "PointsDiffContinent",
                    "PointsDifferentContinent", "PointsOtherContinent");
                // Both spellings are tried for each mode; for example, "PointsCW=3" or
                // "CWPoints=3" gives PointsByMode["CW"] = 3.
                foreach (string m in new string[] { "SSB", "CW", "RTTY", "DIGI", "FM", "FT8", "FT4" })
                {
                    int v = PickInt(kv, -1, "Points" + m, m + "Points");
                    if (v >= 0) c.PointsByMode[m] = v;
                }

                // ---- key N1MM ----
                ParseN1mm(c, kv);

                c.RulesText = freeText.ToString().Trim();
                // The summary is used only when the file has no RULES or DESCRIPTION text.
                if (c.RulesText.Length == 0)
                {
                    // Ringkasan otomatis agar text box tidak kosong
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    if (c.Description.Length > 0) sb.AppendLine(c.Description).AppendLine();
                    if (c.SpecialInstructions.Length > 0)
                        sb.AppendLine(c.SpecialInstructions).AppendLine();
                    string url = Pick(kv, "", "WebAddress", "Rules", "RulesUrl", "Url");
                    if (url.Length > 0)
                        sb.AppendLine(url);
                    if (c.Author.Length > 0)
                        sb.AppendLine().AppendLine("UDC oleh: " + c.Author +
                            (c.Revision.Length > 0 ? "  (rev " + c.Revision + ")" : ""));
                    c.RulesText = sb.ToString().Trim();
                }
                return c;
            }
        }

        /// <summary>
        ///  Membaca key N1MM (KEY = "Nilai ; komentar") ke sifat kontes.
        /// </summary>
        private static void ParseN1mm(UdcContest u, Dictionary<string, string> kv)
        {
            // Trim removes the joining space when either the author name or the callsign is
            // missing.
            u.Author = (Pick(kv, "", "AuthorName") + " " + Pick(kv, "", "Callsign")).Trim();
            u.Description = Pick(kv, "", "Description");
            u.SpecialInstructions = Pick(kv, "", "SpecialInstructions");
            u.Revision = Pick(kv, "", "Revision");
            if (u.DisplayName == u.Name && u.Description.Length > 0)
                u.DisplayName = u.Description;
            // MultSqlStringN yang dikosongkan berarti multiplier itu tidak dipakai.
            string msql1 = Pick(kv, "", "MultSqlString", "MultSqlString1");
            string msql2 = Pick(kv, "", "MultSqlString2");
            if (msql1.Length > 0) u.Mult1Type = msql1.ToUpperInvariant();
            if (msql2.Length > 0) u.Mult2Type = msql2.ToUpperInvariant();
            if (u.Mult1Name.Length == 0) u.Mult1Name = msql1;
            if (u.Mult2Name.Length == 0) u.Mult2Name = msql2;
            u.NumMults = PickInt(kv, -1, "NumMults");
            if (u.NumMults == 0) { u.Mult1Type = ""; u.Mult2Type = ""; }
            if (u.NumMults == 1) { u.Mult2Type = ""; }
            // MULT_PER N1MM: 1 = band, 2 = mode, 3 = band+mode, 4 = contest (per kontes).
            // IsMultPer berlaku untuk semua multiplier; IsMult1Per/IsMult2Per menimpanya.
            string isMultPer = Pick(kv, "", "IsMultPer");
            // The ContainsKey test matters because Pick treats an empty value as missing: an empty
            // "IsMultPer=" still takes this branch, where NormalizePer("") gives CONTEST.
            if (isMultPer.Length > 0 || kv.ContainsKey("IsMultPer"))
            {
                // A specific key wins over the shared one; for example, IsMultPer=1 with
                // IsMult2Per=4 gives BAND for Mult1Per and CONTEST for Mult2Per.
                u.Mult1Per = NormalizePer(Pick(kv, isMultPer, "IsMult1Per"));
                u.Mult2Per = NormalizePer(Pick(kv, isMultPer, "IsMult2Per"));
            }
            else
            {
                // Without any IsMultPer key, the per-band flags resolved in Load decide the scope.
                u.Mult1Per = u.Mult1PerBand ? "BAND" : "CONTEST";
                u.Mult2Per = u.Mult2PerBand ? "BAND" : "CONTEST";
            }
            string ppc = Pick(kv, "", "PointsPerContact");
            if (ppc.Length > 0)
            {
                string[] toks = ppc.Split(',');
                // Tokens are read as name/value pairs: "CW,3,SSB,2" gives (CW,3) and (SSB,2). A
                // trailing odd token is dropped, and a pair whose value is not an integer is
                // skipped.
                for (int i = 0; i + 1 < toks.Length; i += 2)
                {
                    int v;
                    if (int.TryParse(toks[i + 1].Trim(), out v))
                        u.PointRules.Add(new KeyValuePair<string, int>(toks[i].Trim(), v));
                }
                // A lone number such as "2" is a flat score per QSO and replaces PointsDefault.
                if (toks.Length == 1)
                {
                    int v;
                    if (int.TryParse(toks[0].Trim(), out v)) u.PointsDefault = v;
                }
            }
            // BonusPoints="CALL,JUMLAH,...": poin tambahan untuk QSO dengan callsign tersebut.
            foreach (string key in new string[] { "BonusPoints", "BonusPoints2", "BonusPoints3" })
            {
                string value = Pick(kv, "", key);
                string[] toks = value.Split(',');
                // Same pairing as above; for example, "ABC,5" stores BonusPoints["ABC"] = 5, and
                // pairs with an empty callsign are ignored.
                for (int i = 0; i + 1 < toks.Length; i += 2)
                {
                    int v;
                    if (toks[i].Trim().Length > 0 && int.TryParse(toks[i + 1].Trim(), out v))
                        u.BonusPoints[toks[i].Trim().ToUpperInvariant()] = v;
                }
            }
            u.DefaultExchange = Pick(kv, "", "DefaultContestExchange");
            // ---- Input Setup (EntryWindowInfo) ----
            string ewin = Pick(kv, "", "EntryWindowInfo");
            if (ewin.Length > 0)
            {
                // For example, "SNT,RCV,RCVNRText,1" gives entries SNT, RCV and RCVNR, because the
                // numeric token is skipped and the "Text" suffix is removed.
                foreach (string raw in ewin.Split(','))
                {
                    string t = raw.Trim();
                    if (t.Length == 0) continue;
                    int ignored;
                    if (int.TryParse(t, out ignored)) continue; // angka = ukuran on/off, bukan field
                    if (t.EndsWith("Text", StringComparison.OrdinalIgnoreCase))
                        t = t.Substring(0, t.Length - 4);
                    u.EntryFields.Add(t.ToUpperInvariant());
                }
                // This overwrites the HasRst value set from Exchange1 whenever EntryWindowInfo is
                // present.
                u.HasRst = u.EntryFields.Contains("SNT") || u.EntryFields.Contains("RCV");
                // exchange penerima = field input di luar RST
                List<string> peer = u.EntryFields.Where(x => x != "SNT" && x != "SNTNR" && x != "RCV")
                                                 .ToList();
                // For example, [SNT, SNTNR, RCV, RCVNR, NAME] gives ExchangeFields [NR, NAME]; if
                // only RST and sent-number fields remain, ExchangeFields keeps its earlier value.
                if (peer.Count > 0)
                    u.ExchangeFields = peer.Select(x => x == "RCVNR" ? "NR" : x).ToList();
            }
            string frame = Pick(kv, "", "FrameText");
            if (frame.Length > 0)
                u.FrameLabels = frame.Split(new char[] { ' ', '\t' },
                                            StringSplitOptions.RemoveEmptyEntries).ToList();
            // break-down Cabrillo: "CALL,13,RST_SENT,3,..."
            string cab = Pick(kv, "", "CabrilloString");
            if (cab.Length > 0)
            {
                string[] toks = cab.Split(',');
                // A number after a name is taken as its width and skipped with i++; for example,
                // "CALL,13,RST_SENT,3,NAME" gives CALL(13), RST_SENT(3) and NAME(0).
                for (int i = 0; i < toks.Length; i++)
                {
                    string name = toks[i].Trim();
                    if (name.Length == 0) continue;
                    int w = 0;
                    if (i + 1 < toks.Length && int.TryParse(toks[i + 1].Trim(), out w)) i++;
                    u.CabrilloFields.Add(new KeyValuePair<string, int>(name.ToUpperInvariant(), w));
                }
            }
            string sum = Pick(kv, "", "ScoreSummaryMultNames");
            if (sum.Length > 0)
                u.ScoreMultNames = sum.Split(',').Select(x => x.Trim()).ToArray();

            // key bernilai yang belum diproses dicatat; SetupText menandainya dengan !!.
            string[] known = new string[] {
                "AuthorName", "Callsign", "Email", "Revision", "LastUpdate", "Description",
                "Name", "DisplayName", "CabrilloName", "Mode", "DupeType",
                "Multiplier1Name", "Multiplier2Name", "Multiplier3Name", "PointsPerContact",
                "MultSqlString", "MultSqlString2", "IsMultPer", "IsMult1Per", "IsMult2Per", "NumMults",
                "BonusPoints", "BonusPoints2", "BonusPoints3", "EntryWindowInfo", "FrameText",
                "LogInfo", "DefaultContestExchange", "CabrilloVersion", "CabrilloFormat", "CabrilloString",
                "GenericPrintStringHeader", "SpecialInstructions", "ScoreSummaryMultNames",
                "QsoErrorString", "IsWorkable", "WebAddress", "Exchange1", "Multiplier1Type",
                "Multiplier2Type", "Multiplier1PerBand", "Multiplier2PerBand", "Multiplier1Filename",
                "Points", "PointsDistanceKm", "ContestName", "LongName", "Cabrillo", "Modes", "Dupe", "Dupes",
                "Exchange", "ExchangeFields", "Exch", "Mult1Name", "Multiplier1", "Mult1Type", "Mult2Name",
                "Multiplier2", "Mult2Type", "Mult1PerBand", "Mult2PerBand", "Multiplier1Count", "Multiplier2Count",
                "MultipliersPerBand", "Multiplier1Field", "Mult1Field", "Mult1File", "SectionFile", "PointsPerQso",
                "QsoPoints", "PointsDefault", "DistancePointsKm", "PointsSameCountry", "PointsOwnCountry",
                "PointsSameContinent", "PointsOwnContinent", "PointsDiffContinent", "PointsDifferentContinent",
                "PointsOtherContinent", "PointsSSB", "PointsCW", "PointsRTTY", "PointsDIGI", "PointsFM", "PointsFT8",
                "PointsFT4", "SSBPoints", "CWPoints", "RTTYPoints", "DIGIPoints", "FMPoints", "FT8Points", "FT4Points",
                "Rules", "RulesUrl", "Url", "MultSqlString1"
            };
            // Keys with empty values, keys in the known list, and any key starting with "Points"
            // are never reported, even when this method does not read them.
            foreach (KeyValuePair<string, string> kvp in kv)
            {
                if (kvp.Value.Length == 0) continue;
                if (Array.Exists(known, delegate(string k)
                        { return string.Equals(kvp.Key, k, StringComparison.OrdinalIgnoreCase); })) continue;
                if (!kvp.Key.StartsWith("Points", StringComparison.OrdinalIgnoreCase))
                    u.UnsupportedKeys.Add(kvp.Key + " = " + kvp.Value);
            }
        }

        /// <summary>
        /// Any value other than 1, 2 or 3, including "4", an empty string or text, gives CONTEST.
        /// </summary>
        private static string NormalizePer(string v)
        {
            switch (v.Trim())
            {
                case "1": return "BAND";
                case "2": return "MODE";
                case "3": return "BANDMODE";
                default: return "CONTEST";
            }
        }

        /// <summary>
        /// Spaces, underscores and '&amp;' are removed before matching, so "Each Band &amp; Mode"
        /// becomes EACHBANDMODE and then BANDMODE; anything unrecognized also gives BANDMODE.
        /// </summary>
        private static string NormalizeDupe(string v)
        {
            string t = v.Trim().ToUpperInvariant().Replace(" ", "").Replace("_", "").Replace("&", "");
            switch (t)
            {
                case "1":
                case "ONCE":
                case "CONTEST": return "ONCE";
                case "2":
                case "BAND":
                case "EACHBAND": return "BAND";
                case "3":
                case "BANDMODE":
                case "EACHBANDMODE": return "BANDMODE";
                case "4":
                case "MODE":
                case "EACHMODE": return "MODE";
                default: return "BANDMODE";
            }
        }

        /// <summary>
        /// Returns def only for an empty value; any other value not in the list, such as "0", "NO"
        /// or "2", gives false.
        /// </summary>
        private static bool IsPerBand(string v, bool def)
        {
            if (v.Length == 0) return def;
            string t = v.ToUpperInvariant();
            return t == "1" || t == "TRUE" || t == "YES" || t == "BAND" || t == "PERBAND";
        }

        /// <summary>
        /// Empty values count as absent, so the next alias is tried; def is returned only when no
        /// alias has a non-empty value.
        /// </summary>
        private static string Pick(Dictionary<string, string> kv, string def, params string[] keys)
        {
            foreach (string k in keys)
            {
                string v;
                if (kv.TryGetValue(k, out v) && v.Length > 0) return v;
            }
            return def;
        }

        /// <summary>
        /// Only the first non-empty alias is parsed: with "Points=abc" and "QsoPoints=2", the
        /// result is def, not 2.
        /// </summary>
        private static int PickInt(Dictionary<string, string> kv, int def, params string[] keys)
        {
            int v;
            string s = Pick(kv, "", keys);
            return int.TryParse(s, out v) ? v : def;
        }

        /// <summary>Ringkasan pengaturan untuk evaluasi / troubleshooting.</summary>
        public string SetupText()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("File UDC     : " + (FilePath.Length > 0 ? FilePath : "(bawaan)"));
            sb.AppendLine("Name         : " + Name);
            sb.AppendLine("DisplayName  : " + DisplayName);
            sb.AppendLine("CabrilloName : " + CabrilloName);
            sb.AppendLine("Mode         : " + Mode);
            sb.AppendLine("Dupe         : " + DupeType);
            // For example, HasRst with fields [SERIAL, NAME] prints "RST + SERIAL + NAME".
            sb.AppendLine("Exchange     : " + (HasRst ? "RST + " : "") +
                          string.Join(" + ", ExchangeFields.ToArray()));
            sb.AppendLine("Entry Window : " + (EntryFields.Count > 0
                ? string.Join(" ", EntryFields.ToArray()) : "(standar)"));
            sb.AppendLine("Mult 1       : " + (Mult1Type.Length > 0
                ? Mult1Name + " (" + Mult1Type + ", per " + Mult1Per + ")" : "-"));
            sb.AppendLine("Mult 2       : " + (Mult2Type.Length > 0
                ? Mult2Name + " (" + Mult2Type + ", per " + Mult2Per + ")" : "-"));
            if (PointRules.Count > 0)
                sb.AppendLine("Poin/QSO     : " + string.Join(", ",
                    PointRules.Select(r => r.Key + "=" + r.Value).ToArray()));
            foreach (KeyValuePair<string, int> bp in BonusPoints)
                sb.AppendLine("Bonus        : " + bp.Key + " = " + bp.Value + " poin");
            if (DefaultExchange.Length > 0)
                sb.AppendLine("Sent default : " + DefaultExchange);
            if (CabrilloFields.Count > 0)
                sb.AppendLine("Cabrillo QSO : " + string.Join(" ",
                    CabrilloFields.Select(c => c.Key + "(" + c.Value + ")").ToArray()));
            if (UnsupportedKeys.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("!! Key berisi nilai yang belum diproses program ini:");
                foreach (string s in UnsupportedKeys) sb.AppendLine("   " + s);
            }
            sb.AppendLine("Mult valid   : " + (ValidMults.Count > 0 ? ValidMults.Count + " entri" : "(tidak dibatasi)"));
            // Distance scoring hides the default-points line, and that line is also hidden when
            // PointsPerContact gave mode rules.
            if (PointsDistanceKm > 0)
                sb.AppendLine("Poin jarak   : 1 + 1 tiap " + PointsDistanceKm + " km antar grid square");
            else if (PointRules.Count == 0)
                sb.AppendLine("Poin default : " + PointsDefault);
            if (PointsSameCountry >= 0)
                sb.AppendLine("Poin 1 negara    : " + PointsSameCountry);
            if (PointsSameContinent >= 0)
                sb.AppendLine("Poin 1 benua     : " + PointsSameContinent);
            if (PointsDiffContinent >= 0)
                sb.AppendLine("Poin beda benua  : " + PointsDiffContinent);
            foreach (KeyValuePair<string, int> kvp in PointsByMode)
                sb.AppendLine("Poin " + kvp.Key + " : " + kvp.Value);
            sb.AppendLine();
            sb.AppendLine("--- Semua key di file ---");
            // Lists every key line read, including duplicates and values that a later line or an
            // alias overrode.
            foreach (KeyValuePair<string, string> kvp in AllKeys)
                sb.AppendLine(kvp.Key + " = " + kvp.Value);
            return sb.ToString();
        }

        /// <summary>
        /// Returns only Name, so any place that turns the object into text shows that short name
        /// rather than DisplayName.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
