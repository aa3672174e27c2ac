/*
 * Covers the file formats: UDC contest definitions with their multiplier lists, Cabrillo output,
 * and ADIF round trip and tolerant import. It also covers saving and loading the XML log, ini
 * settings with their clamps, and the band and mode tables. xUnit builds a new instance per test,
 * so the constructor resets the shared static settings before every test. Files go into
 * directories from H.Tmp, except the ini, which lives in AppSettings.AppDir and is rewritten
 * directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SelbeNix.Tests
{
    public class FileTests
    {
        public FileTests() { H.ResetSettings(); }

        /// <summary>
        /// Each key is chosen to hit a mapping. DupeType 2 reads as BAND, IsMultPer 3 as BANDMODE,
        /// and EntryWindowInfo and FrameText give five entry fields with one label each. FooKey is
        /// unknown and must be reported. The [RULES] text and [SECTIONS] list follow the key
        /// section.
        /// </summary>
        const string Kalbar =
            "[CONTEST]\nName=KALBAR\nDisplayName=Kalbar Contest\nCabrilloName=KALBAR-CONTEST\nDupeType=2\n" +
            "EntryWindowInfo=SntText,1,SntNrText,1,RcvText,1,RcvNrText,1,ExchText,1\nFrameText=RST NR RST NR KAB\n" +
            "IsMultPer=3\nNumMults=1\nMultSqlString=EXCH ; kabupaten\nMultSqlString2=PREFIX\n" +
            "CabrilloString=RCV,3,SNTNR,4,CALL,13,NAME\nDefaultContestExchange=001\nMultiplier1Filename=kalbar.sec\n" +
            "ScoreSummaryMultNames=Kab, -\nFooKey=bar\n[RULES]\n; semua QSO 1 poin\nKirim RST + nomor\n[SECTIONS]\nMPW,KKR=Mempawah\n";

        /// <summary>
        /// Writes kalbar.sec next to the UDC because Multiplier1Filename is resolved from the UDC's
        /// directory. In that file, # starts a comment, and a code may be followed by a space or a
        /// comma.
        /// </summary>
        static UdcContest LoadKalbar()
        {
            string d = H.Tmp();
            File.WriteAllText(Path.Combine(d, "kalbar.sec"), "# kabupaten\nPTK Pontianak\nSKW,Singkawang\n");
            File.WriteAllText(Path.Combine(d, "kalbar.udc"), Kalbar);
            return UdcContest.Load(Path.Combine(d, "kalbar.udc"));
        }

        [Fact]
        public void UdcFileReadsN1mmKeysRulesAndMultiplierLists()
        {
            var u = LoadKalbar();
            Assert.Equal("KALBAR", u.Name);
            Assert.Equal("Kalbar Contest", u.DisplayName);
            Assert.Equal("BAND", u.DupeType);
            // Entry window names map to field codes; the ,1 flags after each name are not part of
            // the list.
            Assert.Equal(new[] { "SNT", "SNTNR", "RCV", "RCVNR", "EXCH" }, u.EntryFields);
            // Only the received number and the exchange count as exchange fields; the RST fields
            // do not.
            Assert.Equal(new[] { "NR", "EXCH" }, u.ExchangeFields);
            Assert.True(u.HasRst && u.HasSentNr && u.IsSerialExchange);
            Assert.Equal("KAB", u.FrameLabels[4]);
            Assert.Equal("EXCH", u.Mult1Type);
            Assert.Equal("", u.Mult2Type);
            Assert.Equal("BANDMODE", u.Mult1Per);
            Assert.Equal("001", u.DefaultExchange);
            // CabrilloString pairs each field with a width, and NAME without a width reads as 0.
            Assert.Equal(new[] { "RCV:3", "SNTNR:4", "CALL:13", "NAME:0" }, u.CabrilloFields.Select(f => f.Key + ":" + f.Value));
            Assert.Equal(new[] { "Kab", "-" }, u.ScoreMultNames);
            // Valid multipliers come from both the sec file (PTK, SKW) and the [SECTIONS] line,
            // where MPW,KKR= adds two codes, for four in total.
            Assert.True(new[] { "PTK", "SKW", "MPW", "KKR" }.All(u.ValidMults.Contains));
            Assert.Equal(4, u.ValidMults.Count);
            // The rules text is kept verbatim, including its leading ; line.
            Assert.StartsWith("; semua QSO 1 poin", u.RulesText);
            Assert.Contains("FooKey = bar", u.UnsupportedKeys);
            // SetupText marks unsupported keys with !!.
            Assert.Contains("!! Key", u.SetupText());
            // These alternative key spellings are all recognised, so nothing is marked.
            u = H.Udc("ContestName=X\nMultiplier1Field=2\nMult1Type=EXCH\nModes=CW\nQsoPoints=2\nCWPoints=3\n");
            Assert.DoesNotContain("!!", u.SetupText());
        }

        [Fact]
        public void CabrilloHasHeaderAndQsoColumns()
        {
            AppSettings.MyCall = "YB1XYZ"; AppSettings.MyGrid = "OI33"; AppSettings.MyName = "Budi"; AppSettings.MyEmail = "b@x.id";
            var log = new LogFile();
            // The blank line inside the soapbox is dropped, and each remaining line gets its own
            // SOAPBOX tag.
            log.Header.CabrilloName = "KALBAR-CONTEST"; log.Header.Operators = "YB1XYZ"; log.Header.Soapbox = "baris 1\r\n\r\nbaris 2";
            log.Header.CatTime = "6-HOURS";
            log.Qsos.Add(new Qso { Nr = 1, Call = "YC2AA", Band = "40M", Mode = "SSB", FreqKhz = 7085.4, RstSent = "59", RstRcvd = "59",
                                   ExchSent = "001", ExchRcvd = "PTK", TimeUtc = new DateTime(2026, 8, 1, 10, 5, 0), Name = "Siti" });
            log.Qsos.Add(new Qso { Nr = 2, Call = "YD3AA", Band = "2M", Mode = "FM", ExchSent = "002", TimeUtc = new DateTime(2026, 8, 1, 10, 6, 0) });
            string p = Path.Combine(H.Tmp(), "c.log");
            // The general contest supplies no Cabrillo columns, so the default layout of RSTs and
            // exchanges applies.
            new ContestEngine(UdcContest.General()).ExportCabrillo(p, log);
            var lines = File.ReadAllLines(p);
            Assert.Equal("START-OF-LOG: 3.0", lines[0]);
            Assert.Contains("CONTEST: KALBAR-CONTEST", lines);
            Assert.Contains("GRID-LOCATOR: OI33", lines);
            Assert.Contains("CATEGORY-TIME: 6-HOURS", lines);
            Assert.DoesNotContain(lines, l => l.StartsWith("CATEGORY-OVERLAY"));
            // Two QSOs give a claimed score of 2.
            Assert.Contains("CLAIMED-SCORE: 2", lines);
            Assert.Contains("NAME: Budi", lines);
            Assert.Equal(new[] { "SOAPBOX: baris 1", "SOAPBOX: baris 2" }, lines.Where(l => l.StartsWith("SOAPBOX")));
            // 7085.4 kHz is written as 7085, SSB as PH and the time as HHMM, in fixed-width padded
            // columns.
            Assert.Contains("QSO:  7085 PH 2026-08-01 1005 YB1XYZ        59  001    YC2AA         59  PTK", lines);
            // Without a frequency, the band's value is written (144 for 2M), and empty RSTs and
            // the empty received exchange become -.
            Assert.Contains("QSO:   144 FM 2026-08-01 1006 YB1XYZ        -   002    YD3AA         -   -", lines);
            Assert.Equal("END-OF-LOG:", lines.Last());

            // Kalbar's CabrilloString replaces the layout, so the received RST and exchange
            // columns go and the name follows the call.
            new ContestEngine(LoadKalbar()).ExportCabrillo(p, log);
            Assert.Contains("QSO:  7085 PH 2026-08-01 1005 YB1XYZ        59  001  YC2AA         Siti", File.ReadAllLines(p));
            log.Qsos[0].RstRcvd = "57";
            // RST_SENT, SENTNR, RST_RCVD and EXCH are accepted as field names. The received RST
            // was set to 57 so the sent and received columns can be told apart.
            new ContestEngine(H.Udc("Name=R\nCabrilloString=RST_SENT,3,SENTNR,4,CALL,13,RST_RCVD,3,EXCH,6\n")).ExportCabrillo(p, log);
            Assert.Contains("QSO:  7085 PH 2026-08-01 1005 YB1XYZ        59  001  YC2AA         57  PTK", File.ReadAllLines(p));
        }

        [Fact]
        public void AdifExportThenImportKeepsTheQsos()
        {
            var log = new LogFile();
            // Negative digital reports, the seconds in the time and every text field are set so
            // the round trip can check each one.
            log.Qsos.Add(new Qso { Call = "YC2AA", Band = "40M", Mode = "FT4", FreqKhz = 7047.5, RstSent = "-10", RstRcvd = "-12", ExchSent = "001",
                                   ExchRcvd = "PTK", Name = "Siti", Qth = "Semarang", Locator = "OI22", Country = "Indonesia", TimeUtc = new DateTime(2026, 8, 1, 10, 5, 7) });
            log.Qsos.Add(new Qso { Call = "JA1AA", Band = "20M", Mode = "PSK31", TimeUtc = new DateTime(2026, 8, 1, 11, 0, 0) });
            string p = Path.Combine(H.Tmp(), "a.adi");
            ContestEngine.ExportAdif(p, log);
            int skipped;
            var back = ContestEngine.ImportAdif(p, out skipped);
            Assert.Equal(0, skipped);
            Assert.Equal(2, back.Count);
            var a = back[0];
            Assert.Equal(new object[] { "YC2AA", "40M", "FT4", 7047.5, "-10", "-12", "001", "PTK", "Siti", "Semarang", "OI22", "Indonesia", new DateTime(2026, 8, 1, 10, 5, 7) },
                         new object[] { a.Call, a.Band, a.Mode, a.FreqKhz, a.RstSent, a.RstRcvd, a.ExchSent, a.ExchRcvd, a.Name, a.Qth, a.Locator, a.Country, a.TimeUtc });
            Assert.Equal("PSK31", back[1].Mode);
            // The frequency was not set, so the band default for 20M comes back.
            Assert.Equal(14200, back[1].FreqKhz);   // no frequency: the band's default goes out
            // The country is filled from the call, even though this QSO carried none.
            Assert.Equal("Japan", back[1].Country);
        }

        [Fact]
        public void AdifImportCopesWithBomMissingHeaderAndShortRecords()
        {
            string d = H.Tmp();
            string p = Path.Combine(d, "b.adi");
            // The file is written with a BOM. The first record has a lower-case call, frequency in
            // MHz, an invalid band, MFSK with an FT8 submode, and a STATE field. The other two
            // records are expected to be skipped.
            File.WriteAllText(p, "<call:5>yc2aa<qso_date:8>20260801<time_on:4>1005<freq:6>14.074<band:3>xxm<mode:4>MFSK<submode:3>FT8<state:2>JB<eor>\n" +
                                 "<call:2>YC<qso_date:8>20260801<eor>\n<call:5>YD3AA<qso_date:6>202608<eor>\n", new UTF8Encoding(true));
            int skipped;
            var q = ContestEngine.ImportAdif(p, out skipped);
            Assert.Equal(2, skipped);
            Assert.Single(q);
            Assert.Equal("YC2AA", q[0].Call);
            // The band comes from 14.074 MHz and replaces the invalid xxm.
            Assert.Equal("20M", q[0].Band);
            // The submode wins over the MFSK mode.
            Assert.Equal("FT8", q[0].Mode);
            // STATE lands in the received exchange.
            Assert.Equal("JB", q[0].ExchRcvd);
            Assert.Equal(new DateTime(2026, 8, 1, 10, 5, 0), q[0].TimeUtc);
            // The time must be marked as UTC, not left Unspecified.
            Assert.Equal(DateTimeKind.Utc, q[0].TimeUtc.Kind);
            File.WriteAllText(p, "just some text");
            // Text with no ADIF records gives an empty list rather than an error.
            Assert.Empty(ContestEngine.ImportAdif(p, out skipped));
        }

        [Fact]
        public void LogFileSavesAndLoadsAndOldFilesGetDefaults()
        {
            string p = Path.Combine(H.Tmp(), "l.syrenix");
            var log = new LogFile();
            log.Header.DisplayName = "Kalbar"; log.Header.SentExchange = "005";
            log.Qsos.Add(H.Q("YC2AA", exch: "PTK"));
            // Saving twice over an existing file must work and must leave no .tmp file beside it.
            log.Save(p);
            log.Save(p);
            var back = LogFile.Load(p);
            Assert.Equal("Kalbar", back.Header.DisplayName);
            Assert.Equal("005", back.Header.SentExchange);
            Assert.Equal("PTK", back.Qsos.Single().ExchRcvd);
            Assert.False(File.Exists(p + ".tmp"));

            // A file without newer elements must load with defaults filled in: GENERAL log type,
            // 001 sent exchange and an empty name instead of null.
            File.WriteAllText(p, "<?xml version=\"1.0\"?><LogFile><Header><DisplayName>Lama</DisplayName></Header>" +
                                 "<Qsos><Qso><Nr>1</Nr><Call>YD3AA</Call></Qso></Qsos></LogFile>");
            back = LogFile.Load(p);
            Assert.Equal("Lama", back.Header.DisplayName);
            Assert.Equal("GENERAL", back.Header.LogType);
            Assert.Equal("001", back.Header.SentExchange);
            Assert.Equal("", back.Qsos.Single().Name);
            // An empty root gives an empty QSO list, not null.
            File.WriteAllText(p, "<?xml version=\"1.0\"?><LogFile />");
            Assert.Empty(LogFile.Load(p).Qsos);
        }

        [Fact]
        public void SettingsSaveAndLoadWithClamps()
        {
            AppSettings.MyCall = "YB9ABC";
            // The URL's & and = sit inside the value and must survive the ini's key=value format.
            AppSettings.LookupUrl = "http://x/l.php?callsign={CALL}&a=b";
            AppSettings.ServerToken = "tok123";
            AppSettings.Cat = new CatSettings { Protocol = CatProtocols.Icom, Port = "/dev/ttyUSB0", CivAddress = 0xA4, Baud = 19200, StopBits = 2, PollMs = 250 };
            AppSettings.Cw = new CwSettings { Port = "CAT", Dtr = "ON", Wpm = 31 };
            // A | in a macro name comes back as /, while a | in the macro text is kept.
            AppSettings.Cw.MacroNames[0] = "C|Q"; AppSettings.Cw.MacroTexts[0] = "CQ|TEST";
            AppSettings.Save();
            // These values are cleared before Load, so the asserts prove they came back from the
            // file.
            AppSettings.MyCall = ""; AppSettings.Cat = new CatSettings(); AppSettings.Cw = new CwSettings(); AppSettings.ServerToken = "";
            AppSettings.Load();
            string ini = Path.Combine(AppSettings.AppDir, "SelbeNix.ini");
            Assert.Equal("YB9ABC", AppSettings.MyCall);
            Assert.Equal("http://x/l.php?callsign={CALL}&a=b", AppSettings.LookupUrl);
            Assert.Equal("tok123", AppSettings.ServerToken);
            Assert.Equal(0xA4, AppSettings.Cat.CivAddress);
            Assert.Equal(2, AppSettings.Cat.StopBits);
            Assert.Equal(250, AppSettings.Cat.PollMs);
            Assert.Equal("CAT", AppSettings.Cw.Port);
            Assert.Equal("ON", AppSettings.Cw.Dtr);
            Assert.Equal(31, AppSettings.Cw.Wpm);
            Assert.Equal("C/Q", AppSettings.Cw.MacroNames[0]);
            Assert.Equal("CQ|TEST", AppSettings.Cw.MacroTexts[0]);

            // Every value here is out of range or outdated. Poll 50 rises to 100, stop bits 3
            // falls to 1, PTT delay 1500 to 1000 and WPM 2 to 5. Civ address F0 becomes 0x94, an
            // empty MyCall gets a default, the old lookup URL is replaced, and this token is
            // discarded.
            File.WriteAllText(ini, "MyCall=\nLookupUrl=https://old/api.php?action=lookup&c={CALL}\nCatPollMs=50\nCatCivAddress=F0\n" +
                                   "CatStopBits=3\nCwPttDelay=1500\nCwWpm=2\nCwF2=plain text\nServerToken=garbage\n");
            AppSettings.Load();
            Assert.Equal("SOLRITIA", AppSettings.MyCall);
            Assert.Equal(AppSettings.DefaultLookupUrl, AppSettings.LookupUrl);
            Assert.Equal(100, AppSettings.Cat.PollMs);
            Assert.Equal(0x94, AppSettings.Cat.CivAddress);
            Assert.Equal(1, AppSettings.Cat.StopBits);
            Assert.Equal(1000, AppSettings.Cw.PttDelayMs);
            Assert.Equal(5, AppSettings.Cw.Wpm);
            Assert.Equal("", AppSettings.Cw.MacroNames[1]);
            Assert.Equal("plain text", AppSettings.Cw.MacroTexts[1]);
            Assert.Equal("", AppSettings.ServerToken);

            // An ini that cannot be written is reported to the user.
            File.Delete(ini);
            // A directory at the ini's path makes the write fail, and the dialog that reports it
            // must carry the file name as its text.
            Directory.CreateDirectory(ini);
            string msg = null;
            try { H.OnDialog(d => { msg = d.Text; d.Close(); }, AppSettings.Save); }
            finally { Directory.Delete(ini); }
            Assert.Equal("SelbeNix.ini", msg);
            // Resets again because this test rewrote the ini.
            H.ResetSettings();
        }

        [Fact]
        public void BandAndModeTables()
        {
            // 14350 kHz, the top edge of 20M, still counts as 20M; 5000 lies in no band.
            Assert.Equal("20M", Bands.FromFreq(14350));
            Assert.Null(Bands.FromFreq(5000));
            Assert.Equal(7020, Bands.DefaultFreq("40M", "CW"));
            // The default frequency depends on the mode: 7020 for CW but 7100 for FT8 on 40M.
            Assert.Equal(7100, Bands.DefaultFreq("40M", "FT8"));
            // Band names are case-sensitive, so 40m gives 0.
            Assert.Equal(0, Bands.DefaultFreq("40m", "CW"));
            Assert.Equal("-10", Modes.DefaultRst("FT4"));
            Assert.Equal("599", Modes.DefaultRst("RTTY"));
            Assert.Equal("59", Modes.DefaultRst("AM"));
            // For Cabrillo, AM maps to PH, PSK31 shares RY with RTTY, and FT8 becomes DG.
            Assert.Equal(new[] { "PH", "FM", "CW", "RY", "RY", "DG" }, new[] { "AM", "FM", "CW", "RTTY", "PSK31", "FT8" }.Select(Modes.Cabrillo));
        }
    }
}
