/*
 * Tests the prefix table that maps callsigns to countries, the WPX prefix rule, and how the
 * contest engine scores from country data. Each test first clears the table's cached static field
 * by reflection, so the next lookup rebuilds the table. That rebuild uses either the built-in
 * table or a cty.dat file written into the application directory. The file test always deletes
 * that file and clears the cache again in a finally block, so later tests see the built-in table.
 */
using System.IO;
using System.Reflection;
using Xunit;

namespace SelbeNix.Tests
{
    public class CountryTests
    {
        /// <summary>
        /// Sets the private static prefixes field to null by reflection. The Source asserts show
        /// that the next Lookup then reloads, so a test must call this before relying on which
        /// table is active.
        /// </summary>
        static void Reload()
        {
            typeof(PrefixTable).GetField("prefixes", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        [Fact]
        public void BuiltinTableFindsLongestPrefixAndPortableParts()
        {
            Reload();
            Assert.Equal("tabel bawaan", PrefixTable.Source);
            // Lower-case input still resolves, and the reported prefix comes back upper-case as
            // YB.
            var yb = PrefixTable.Lookup("yb1abc");
            Assert.Equal("Indonesia", yb.Country); Assert.Equal("OC", yb.Continent); Assert.Equal("YB", yb.Prefix);
            // 9M6 and 9M2 share the 9M stem but give different entities, so the longest matching
            // prefix has to win over a shorter one.
            Assert.Equal("East Malaysia", PrefixTable.Lookup("9M6XX").Country);
            Assert.Equal("West Malaysia", PrefixTable.Lookup("9M2XX").Country);
            Assert.Equal("Asiatic Russia", PrefixTable.Lookup("UA9ABC").Country);
            Assert.Equal("European Russia", PrefixTable.Lookup("UA3ABC").Country);
            // With a prefix before the slash, the country comes from that prefix and not from the
            // home call.
            Assert.Equal("Australia", PrefixTable.Lookup("VK/YB1ABC").Country);
            // Suffixes such as /P, /M, /MM, /QRP and a lone call-area digit leave the country
            // unchanged.
            foreach (var c in new[] { "YB1ABC/P", "YB1ABC/M", "YB1ABC/MM", "YB1ABC/QRP", "YB1ABC/8" })
                Assert.Equal("Indonesia", PrefixTable.Lookup(c).Country);
            // An unknown prefix, an empty string and null all give null rather than throwing.
            Assert.Null(PrefixTable.Lookup("QQ1AA"));
            Assert.Null(PrefixTable.Lookup(""));
            Assert.Null(PrefixTable.Lookup(null));
        }

        /// <summary>
        /// The cases trace the WPX rules. A plain call keeps everything up to its last digit, so
        /// N8BJQ gives N8. A call without digits gets 0 after its first two letters, so RAEM gives
        /// RA0. A trailing area digit replaces the home digit, so YB1ABC/8 gives YB8. A digitless
        /// portable prefix gets 0, so VK/ gives VK0. /QRP is ignored, and empty stays empty.
        /// </summary>
        [Theory]
        [InlineData("YB1ABC", "YB1")]
        [InlineData("N8BJQ", "N8")]
        [InlineData("9M2AB", "9M2")]
        [InlineData("RAEM", "RA0")]
        [InlineData("YB1ABC/8", "YB8")]
        [InlineData("VK/YB1ABC", "VK0")]
        [InlineData("KH6/N8BJQ", "KH6")]
        [InlineData("YB1ABC/QRP", "YB1")]
        [InlineData("", "")]
        public void WpxPrefixFollowsTheContestRules(string call, string wpx)
        {
            Assert.Equal(wpx, PrefixTable.WpxPrefix(call));
        }

        [Fact]
        public void CountryFileIsReadWithOverridesAndExactCalls()
        {
            // The file goes into AppDir because the table reads it from there. The finally block
            // must remove it, or every later test would see this tiny table.
            string path = Path.Combine(AppSettings.AppDir, "cty.dat");
            // The layout is a header line per entity (name, zones, continent, coordinates, time
            // offset, main prefix), then comma-separated aliases ending in a semicolon. Bracketed
            // parts of an alias hold overrides, and = marks a whole callsign.
            File.WriteAllText(path,
                "Indonesia:                28:  51:  OC:   -7.30:  -109.88:    -7.0:  YB:\n" +
                "    7A,7B,8A(28)[54],PK,YB,YC,YD,YE,YF,YG,YH,=YB0XMAS;\n" +
                "Sicily:                   15:  28:  EU:   37.50:   -14.00:    -1.0:  *IT9:\n" +
                "    IT9,IB9{EU},IT9A<37.5/-14.0>~-1.0~;\n" +
                "Italy:                    15:  28:  EU:   42.82:   -12.58:    -1.0:  I:\n" +
                "    I,=YB0XMAS/P;\n");
            try
            {
                Reload();
                Assert.Equal("cty.dat", PrefixTable.Source);
                // The reported prefix is IT9, without the asterisk that the header's main prefix
                // carries.
                Assert.Equal("IT9", PrefixTable.Lookup("IT9ABC").Prefix);
                Assert.Equal("Sicily", PrefixTable.Lookup("IB9XX").Country);
                // 8A carries zone overrides in parentheses and brackets and must still resolve to
                // its entity.
                Assert.Equal("Indonesia", PrefixTable.Lookup("8A1A").Country);
                Assert.Equal("Italy", PrefixTable.Lookup("I2ABC").Country);
                // The exact entry wins over the prefix of the portable call's parts.
                Assert.Equal("Italy", PrefixTable.Lookup("YB0XMAS/P").Country);
                // Once the file is loaded, only its entries exist; the built-in table is not
                // merged in, so VK finds nothing.
                Assert.Null(PrefixTable.Lookup("VK2AB"));
            }
            finally { File.Delete(path); Reload(); }
        }

        [Fact]
        public void ContestRulesUseTheCountryOfTheCall()
        {
            // Settings are reset and the table reloaded, so MyCall and the built-in table decide
            // the home country and continent.
            H.ResetSettings();
            Reload();
            AppSettings.MyCall = "YB1XYZ";
            // A same-country QSO scores 1 and one on a different continent scores 5; everything
            // else falls back to Points=3. A DXCC multiplier counts each country once.
            var udc = H.Udc("Name=DXT\nMultiplier1Name=DXCC\nMultiplier1Type=DXCC\nPointsSameCountry=1\nPointsDiffContinent=5\nPoints=3\n");
            var log = new System.Collections.Generic.List<Qso> { H.Q("YC2AA"), H.Q("YD3BB", min: 1), H.Q("VK2AA", min: 2), H.Q("W1AW", min: 3) };
            var e = new ContestEngine(udc);
            e.Recalc(log);
            // Trace: YC2AA and YD3BB are in Indonesia like YB1XYZ, so they score 1 each. VK2AA is
            // Australia, on the same continent, so it takes the fallback 3. W1AW is on another
            // continent, so it scores 5.
            Assert.Equal(new[] { 1, 1, 3, 5 }, log.ConvertAll(q => q.Points).ToArray());
            // YD3BB repeats Indonesia, so only the first, third and fourth QSOs open a multiplier,
            // which gives TotalMult1 of 3.
            Assert.Equal(new[] { true, false, true, true }, log.ConvertAll(q => q.IsMult1).ToArray());
            Assert.Equal(3, e.TotalMult1);
        }
    }
}
