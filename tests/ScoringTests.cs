/*
 * Exercises ContestEngine scoring against small contest definitions written to temporary udc
 * files. It covers dupe rules, multiplier counting and list filtering, grid and country
 * multipliers, per-QSO points from rules, modes, distance and bonuses, and the final score. Each
 * test builds an engine, runs Recalc over a hand-made log, and reads the flags and totals written
 * onto the QSOs and the engine.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace SelbeNix.Tests
{
    public class ScoringTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts from default settings,
        /// which matters because MyCall and MyGrid feed the points rules.
        /// </summary>
        public ScoringTests() { H.ResetSettings(); }

        static List<bool> Dupes(string dupeType)
        {
            var e = new ContestEngine(H.Udc("Name=D\nDupeType=" + dupeType + "\n"));
            // Five contacts with the same call, the second in lower case, vary band and mode so
            // that each DupeType marks a different pattern.
            var log = new List<Qso> { H.Q("YC2AA"), H.Q("yc2aa", "40M", "CW", min: 1), H.Q("YC2AA", "20M", "SSB", min: 2), H.Q("YC2AA", "20M", "CW", min: 3), H.Q("YC2AA", min: 4) };
            e.Recalc(log);
            return log.Select(q => q.IsDupe).ToList();
        }

        [Fact]
        public void DupeTypesDecideWhatRepeats()
        {
            // ONCE allows one contact in all and Each Band allows one per band. Type 4 allows one
            // per mode, so 20M SSB repeats 40M SSB. Type 3 allows one per band and mode, so only
            // the last contact is a dupe.
            Assert.Equal(new[] { false, true, true, true, true }, Dupes("ONCE"));
            Assert.Equal(new[] { false, true, false, true, true }, Dupes("Each Band"));
            Assert.Equal(new[] { false, false, true, true, true }, Dupes("4"));
            Assert.Equal(new[] { false, false, false, false, true }, Dupes("3"));
            var e = new ContestEngine(UdcContest.General());
            var log = new List<Qso> { H.Q("YC2AA") };
            // Passing null checks a new contact, while passing the logged QSO excludes it, so a
            // contact is never a dupe of itself.
            Assert.True(e.IsDupe(log, "yc2aa", "40M", "SSB", null));
            Assert.False(e.IsDupe(log, "YC2AA", "40M", "SSB", log[0]));
        }

        [Fact]
        public void MultipliersCountPerBandModeOrContestAndValidListFiltersExchangeOnly()
        {
            string udc = "Name=M\nMultiplier1Name=Prov\nMultiplier1Type=PROV\nMultiplier2Name=WPX\nMultiplier2Type=WPX\n";
            string mults = "[MULTS]\nJB,JT\n";
            // Three SSB contacts carry JB in mixed case, and two 40M CW contacts carry XX, which
            // is missing from [MULTS], and JT.
            var log = new List<Qso> { H.Q("YC2AA", exch: "JB"), H.Q("YC2AB", exch: "jb", min: 1), H.Q("YC2AC", "20M", exch: "JB", min: 2),
                                      H.Q("YD3AA", "40M", "CW", "XX", 3), H.Q("YD3AB", "40M", "CW", "JT", 4) };
            // IsMultPer=1 counts per band, so JB is new again on 20M, while the second JB on 40M
            // repeats.
            var e = new ContestEngine(H.Udc(udc + "IsMultPer=1\n" + mults));
            e.Recalc(log);
            Assert.Equal(new[] { true, false, true, false, true }, log.Select(q => q.IsMult1));
            // WPX is no exchange type: YD3 counts although it is not in the list.
            Assert.Equal(new[] { true, false, true, true, false }, log.Select(q => q.IsMult2));
            // On 40M, JB and JT give two Mult1, and the prefixes YC2 and YD3 give two Mult2, so
            // the sum is 4.
            Assert.Equal(4, e.Summary.First(b => b.Band == "40M").Mult1 + e.Summary.First(b => b.Band == "40M").Mult2);
            // IsMultPer=2 counts per mode, so JB on 20M SSB repeats and JT on CW is new.
            e = new ContestEngine(H.Udc(udc + "IsMultPer=2\n" + mults));
            e.Recalc(log);
            Assert.Equal(new[] { true, false, false, false, true }, log.Select(q => q.IsMult1));
            // Counting once per contest gives two provinces and two prefixes. Five QSOs scoring 5
            // points in all times 4 mults gives 20.
            e = new ContestEngine(H.Udc(udc + "IsMultPer=4\n" + mults));
            e.Recalc(log);
            Assert.Equal(2, e.TotalMult1);
            Assert.Equal(2, e.TotalMult2);
            Assert.Equal(5L * 4, e.Score);
            // A YE9 prefix is new even with a known province, while YC2 with JB repeats both
            // multipliers.
            Assert.True(e.WouldBeNewMult(log, H.Q("YE9ZZ", exch: "JB")));
            Assert.False(e.WouldBeNewMult(log, H.Q("YC2ZZ", exch: "JB")));
            // With only the list-checked type, a value that is not in [MULTS] is never a new
            // multiplier.
            Assert.False(new ContestEngine(H.Udc("Name=M\nMultiplier1Type=PROV\n" + mults)).WouldBeNewMult(log, H.Q("YE9ZZ", exch: "ZZ")));
        }

        [Fact]
        public void GridAndCountryMultipliersAreNoExchangeTypes()
        {
            var grid = new ContestEngine(H.Udc("Name=G\nMultiplier1Type=GRID\n"));
            // A four-character locator is taken from the exchange wherever it stands, ahead of the
            // QSO's own Locator field.
            var q = H.Q("YC2AA", exch: "59 OJ11"); q.Locator = "OI33JD";
            Assert.Equal("OJ11", grid.MultValue(q, "GRID", 0));
            Assert.Equal("OJ11", grid.MultValue(H.Q("YC2AA", exch: "OJ11 59"), "GRID", 0));
            // With no grid in the exchange and a malformed Locator, the value is empty.
            q = H.Q("YC2AA"); q.Locator = "ABCD";
            Assert.Equal("", grid.MultValue(q, "GRID", 0));
            var log = new List<Qso> { H.Q("YC2AA"), H.Q("JA1AA", min: 1) };
            // The list does not filter countries, so two different countries count as two
            // multipliers.
            var e = new ContestEngine(H.Udc("Name=N\nMultiplier1Type=NEGARA\n[MULTS]\nPTK,SKW\n"));
            e.Recalc(log);
            Assert.Equal(2, e.TotalMult1);
        }

        [Fact]
        public void PointsFromRulesModesOverridesDistanceAndBonus()
        {
            AppSettings.MyCall = "YB1XYZ";
            // The first matching rule wins, in the order written: same country as MyCall, an
            // entity prefix, an entity name, a mode, then ANY. The bonus is added on top, even for
            // a call with /P.
            var rules = new ContestEngine(H.Udc("Name=P\nPointsPerContact=SAME COUNTRY,1,VK,2,Japan,3,CW,4,ANY,9\nBonusPoints=YB0ZZZ,10\n"));
            Assert.Equal(1, rules.QsoPoints(H.Q("YC2AA")));
            Assert.Equal(2, rules.QsoPoints(H.Q("AX2AA")));     // the entity's main prefix
            Assert.Equal(3, rules.QsoPoints(H.Q("JA1AA", "20M", "CW")));
            // On CW, W1AW matches the CW rule. On SSB, only ANY is left.
            Assert.Equal(4, rules.QsoPoints(H.Q("W1AW", "20M", "CW")));
            Assert.Equal(9, rules.QsoPoints(H.Q("W1AW")));
            Assert.Equal(11, rules.QsoPoints(H.Q("YB0ZZZ/P")));

            // Mode points replace the base Points, and same-continent points take precedence over
            // both.
            var modes = new ContestEngine(H.Udc("Name=P\nPoints=1\nPointsCW=3\nDIGIPoints=2\nPointsSameContinent=5\n"));
            Assert.Equal(3, modes.QsoPoints(H.Q("JA1AA", "20M", "CW")));
            Assert.Equal(2, modes.QsoPoints(H.Q("JA1AA", "20M", "FT8")));
            Assert.Equal(1, modes.QsoPoints(H.Q("JA1AA")));
            Assert.Equal(5, modes.QsoPoints(H.Q("VK2AA")));

            AppSettings.MyGrid = "OI33";
            // With PointsDistanceKm=500, a contact in the same square scores 1 and one about 660
            // km away scores 2. An exchange with no grid falls back to 1.
            var dist = new ContestEngine(H.Udc("Name=G\nPointsDistanceKm=500\n"));
            Assert.Equal(1, dist.QsoPoints(H.Q("YC2AA", exch: "59 OI33")));
            Assert.Equal(2, dist.QsoPoints(H.Q("YC2AA", exch: "OI63")));         // about 660 km
            Assert.Equal(1, dist.QsoPoints(H.Q("YC2AA", exch: "JB")));
        }

        [Fact]
        public void ScoreIsPointsTimesMultsOnlyWhenTheContestHasMults()
        {
            // The repeated contact is a dupe and scores 0, so the score is 2 + 2 = 4 when the
            // definition has no multiplier.
            var log = new List<Qso> { H.Q("YC2AA"), H.Q("YC2AA", min: 1), H.Q("YD3AA", min: 2) };
            var e = new ContestEngine(H.Udc("Name=S\nPoints=2\n"));
            e.Recalc(log);
            Assert.Equal(4L, e.Score);
            Assert.Equal(1, e.Summary.Single().Dupes);
            Assert.Equal(0, log[1].Points);
            // Once a multiplier type is defined, the score is points times mults, and these
            // exchanges give no zone, so the score becomes 0.
            e = new ContestEngine(H.Udc("Name=S\nPoints=2\nMultiplier1Type=ZONE\n"));
            e.Recalc(log);
            Assert.Equal(0L, e.Score);
        }
    }
}
