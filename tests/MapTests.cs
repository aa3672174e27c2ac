/*
 * Checks the map form and the geo helpers behind it: where FormPeta places each QSO, how the
 * new-QSO animation advances, that the coastline data decodes to sane shapes, and the grid,
 * distance, bearing, prefix and band helpers. The form tests show the window so its messages run,
 * and then read the state the form wrote back onto each QsoPeta.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SelbeNix.Tests
{
    public class MapTests
    {
        static QsoPeta P(string call, string grid = "", string kota = "", string prov = "")
        {
            // Band and mode are fixed, so every point expects the same band colour.
            return new QsoPeta { Callsign = call, Grid = grid, Kota = kota, Provinsi = prov, Band = "40M", Mode = "SSB" };
        }

        [Fact]
        public void PlacesQsosByGridThenCityThenPrefix()
        {
            // The five QSOs cover each fallback in turn: a full locator, only a city, only a
            // province written in lower case with a leading word, only a callsign prefix, and a
            // callsign that matches nothing.
            var grid = P("YB1ABC", "OI33JX");
            var city = P("YD3AA", "", "Kota Surabaya");
            var prov = P("YC9AA", "", "", "kab. denpasar");
            var pfx = P("VK2AB");
            var none = P("W1AW");
            using (var f = new FormPeta(new List<QsoPeta> { grid, city, prov, pfx, none }, "Tes", "YB1XYZ", "OI33"))
            {
                f.Show();
                // A single DoEvents after Show lets the form process its pending messages before
                // the fields are read.
                Application.DoEvents();
                Assert.Equal("Peta QSO - Tes", f.Text);
                // A six-character locator gives an exact position, so Perkiraan stays false. Every
                // fallback sets it to true.
                Assert.False(grid.Perkiraan);
                Assert.InRange(grid.Lon, 106.78, 106.80); Assert.InRange(grid.Lat, -6.03, -6.01);
                Assert.True(city.Perkiraan); Assert.Equal(-7.25, city.Lat); Assert.Equal(112.75, city.Lon);
                Assert.True(prov.Perkiraan); Assert.Equal(115.22, prov.Lon);
                Assert.True(pfx.Perkiraan); Assert.Equal(-33.9, pfx.Lat);
                double la, lo;
                // Distance and bearing are measured from the station grid given to the form, so
                // the test recomputes them from that same grid.
                PetaGeo.GridKeLL("OI33", out la, out lo);
                Assert.Equal(PetaGeo.JarakKm(la, lo, city.Lat, city.Lon), city.Km);
                Assert.Equal(PetaGeo.Arah(la, lo, pfx.Lat, pfx.Lon), pfx.Arah);
                Assert.Equal(PetaGeo.WarnaBand("40M"), grid.Warna);
                // Four of the five QSOs get a position, and the one matching nothing is counted as
                // having none.
                Assert.Contains(H.All(f).OfType<Label>(), l => l.Text.Contains("4 QSO di peta") && l.Text.Contains("1 QSO tanpa posisi"));
            }
            double lat, lon;
            // PrefixKeLL also resolves these prefixes to fixed points directly, outside the form.
            Assert.True(PetaGeo.PrefixKeLL("8A1ABC", out lat, out lon));
            Assert.Equal(new[] { -6.9, 107.6 }, new[] { lat, lon });
            PetaGeo.PrefixKeLL("7A3XYZ", out lat, out lon);
            Assert.Equal(new[] { -7.5, 112.7 }, new[] { lat, lon });
        }

        [Fact]
        public void NewQsoFireworkRunsToTheEnd()
        {
            // With an empty starting list, the animated QSO is the only one on the map.
            using (var f = new FormPeta(new List<QsoPeta>(), "Tes", "YB1XYZ", "OI33"))
            {
                f.Show();
                var q = P("YC2AA", "OI22");
                f.TambahQso(q);
                // TambahQso only starts the animation. The flags change later as messages run:
                // first AnimPuncak, then Selesai, then AdaPx, each with its own timeout.
                Assert.False(q.Selesai);
                Assert.True(H.Pump(() => q.AnimPuncak, 3000));
                Assert.True(H.Pump(() => q.Selesai, 3000));
                Assert.True(H.Pump(() => q.AdaPx, 1000));
            }
        }

        [Fact]
        public void CoastlineResourceDecodesToLandShapes()
        {
            // Only the shape of the decoded data is checked: enough polygons and points, at least
            // three points per polygon, and longitudes within ±180.
            var land = PetaGeo.AmbilDaratan();
            Assert.True(land.Count > 100);
            Assert.True(land.Sum(d => d.X.Length) > 4000);
            foreach (var d in land)
            {
                Assert.True(d.X.Length >= 3);
                Assert.All(d.X, x => Assert.InRange(x, -180, 180));
                // Y is stored in Mercator form, so IMerc turns it back into latitude, which must
                // stay within the ±85 degree limit plus a little rounding.
                Assert.All(d.Y, y => Assert.InRange(PetaGeo.IMerc(y), -85.0001, 85.0001));
            }
        }

        [Fact]
        public void GridDistanceAndAzimuth()
        {
            double lat, lon;
            // A four-character grid gives its centre, lower case is accepted, and OI33 comes out
            // at longitude 107 and latitude -6.5.
            Assert.True(PetaGeo.GridKeLL("oi33", out lat, out lon));
            Assert.Equal(107, lon); Assert.Equal(-6.5, lat);
            // Eight characters are rejected.
            Assert.False(PetaGeo.GridKeLL("OI33JX12", out lat, out lon));
            Assert.Equal(0, PetaGeo.JarakKm(1, 2, 1, 2));
            // A quarter of the equator is about 10,008 km on a sphere, hence this window.
            Assert.InRange(PetaGeo.JarakKm(0, 0, 0, 90), 10000, 10020);
            Assert.Equal(90, PetaGeo.Arah(0, 0, 0, 10));
            Assert.Equal(270, PetaGeo.Arah(0, 0, 0, -10));
            Assert.Equal(0, PetaGeo.Arah(0, 0, 10, 0));
            // A target just west of north still reads 0, so the bearing is rounded to whole
            // degrees and 360 wraps to 0.
            Assert.Equal(0, PetaGeo.Arah(0, 0, 10, -0.07));
            // Two grid squares one degree of latitude apart give about 111 km, and an invalid grid
            // gives -1.
            Assert.Equal(111, (int)ContestEngine.GridKm("JJ00", "JJ01"));
            Assert.Equal(-1, ContestEngine.GridKm("JJ00", "ZZ99"));
            // The prefix and the portable suffix are dropped, and the call is upper-cased.
            Assert.Equal("YB1XYZ", PetaGeo.CallDasar("VK/yb1xyz/P"));
            Assert.True(PetaGeo.UrutBand("40M") < PetaGeo.UrutBand("20M"));
            // Unknown bands sort last, with 99.
            Assert.Equal(99, PetaGeo.UrutBand("XX"));
        }
    }
}
