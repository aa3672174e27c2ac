using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Xunit;

namespace SelbeNix.Tests
{
    public class CallsignTests
    {
        [Fact]
        public void LookupParseReadsJsonKeysNestedRecordsAndXml()
        {
            var r = CallsignLookup.Parse("{\"city\":\"A\",\"kota\":\"Bandung\",\"nama\":\"Budi\",\"grid\":\"oi33\",\"negara\":\"Indonesia\"}", "YB1ABC");
            Assert.Equal(new[] { "Budi", "Bandung", "OI33", "Indonesia", "online" }, new[] { r.Name, r.Qth, r.Locator, r.Country, r.Source });
            r = CallsignLookup.Parse("{\"data\":{\"list\":[{\"callsign\":\"YC2AA\",\"name\":\"Lain\"},{\"call\":\"yb1abc\",\"name\":\"Budi\",\"source\":\"db\"}]}}", "YB1ABC");
            Assert.Equal("Budi", r.Name); Assert.Equal("db", r.Source);
            Assert.Null(CallsignLookup.Parse("{\"found\":false,\"name\":\"x\"}", "YB1ABC"));
            Assert.Null(CallsignLookup.Parse("{\"country\":\"Indonesia\"}", "YB1ABC"));
            r = CallsignLookup.Parse("<r><name>Budi &amp; Co</name><qth>Bandung</qth></r>", "YB1ABC");
            Assert.Equal("Budi & Co", r.Name);
            Assert.Equal("online", r.Source);
            Assert.Null(CallsignLookup.Parse("not found", "YB1ABC"));
            Assert.Null(CallsignLookup.Parse("{bad json", "YB1ABC"));
        }

        [Fact]
        public void DataParseReadsHeaderAndRecords()
        {
            var d = new Dictionary<string, LookupResult>(StringComparer.OrdinalIgnoreCase);
            long ts;
            int n = CallsignDb.Parse("#WDLCALL\t1\t1765000000\t3\tserver\nyb1abc\tBudi\t\tJawa Barat\toi33jd\nAB\tx\nYC2AA\tSiti\tSemarang\nYB1ABC\tBudi S\tBandung\n", d, out ts);
            Assert.Equal(1765000000, ts);
            Assert.Equal(3, n);
            Assert.Equal(2, d.Count);
            Assert.Equal("Bandung", d["YB1ABC"].Qth);
            Assert.Equal("", d["YB1ABC"].Locator);
            Assert.Equal("Semarang", d["yc2aa"].Qth);
            n = CallsignDb.Parse("#WDLCALL\t1\t1765000000\nYD3AA\tAgus\t\tJawa Timur\toi52\n", d, out ts);
            Assert.Equal("Jawa Timur", d["YD3AA"].Qth);
            Assert.Equal("OI52", d["YD3AA"].Locator);
        }

        [Fact]
        public void ExportInsideTwoGzipLayersIsRead()
        {
            byte[] body = Encoding.UTF8.GetBytes("#WDLCALL\t1\t5\nYB1ABC\tBudi\n");
            for (int i = 0; i < 2; i++)
                using (var ms = new MemoryStream())
                {
                    using (var gz = new GZipStream(ms, CompressionMode.Compress)) gz.Write(body, 0, body.Length);
                    body = ms.ToArray();
                }
            var decode = typeof(CallsignDb).GetMethod("DecodeResponse", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.StartsWith("#WDLCALL\t1\t5\nYB1ABC", (string)decode.Invoke(null, new object[] { body }));
        }

        static string Error(Func<System.Threading.Tasks.Task> f)
        {
            return Assert.ThrowsAny<Exception>(() => f().GetAwaiter().GetResult()).Message;
        }

        [Fact]
        public void LoginUpdateAndSessionAgainstTheServer()
        {
            H.ResetSettings();
            CallsignDb.DeleteLocal();
            using (var s = new Server())
            {
                Assert.Contains("password salah", Error(() => CallsignDb.LoginAsync("yb1xyz", "salah")));
                Assert.Equal("", AppSettings.ServerToken);
                Assert.False(CallsignDb.CheckLoginAsync().Result);
                CallsignDb.LoginAsync("yb1xyz", "rahasia").Wait();
                Assert.Equal("YB1XYZ", AppSettings.ServerUser);
                Assert.True(CallsignDb.CheckLoginAsync().Result);

                Assert.Equal(2, CallsignDb.UpdateAsync(true).Result);
                Assert.Equal("Budi", CallsignDb.Find("yb1abc/p").Name);
                Assert.True(CallsignDb.ServerTime > 0);
                s.Records("YB1ABC\tBudi Santoso\tBandung\tJawa Barat\tOI33JD\t" + (CallsignDb.ServerTime + 5) + "\nYC2AA\tSiti\tSemarang\tJawa Tengah\tOI22\t200\n");
                Assert.Equal(1, CallsignDb.UpdateAsync(false).Result);
                Assert.Equal("Budi Santoso", CallsignDb.Find("YB1ABC").Name);
                Assert.Equal(2, CallsignDb.Count);

                // The saved file reloads.
                CallsignDb.Load();
                Assert.Null(CallsignDb.LastError);
                Assert.Equal(2, CallsignDb.Count);
                Assert.Equal("Budi Santoso", CallsignDb.Find("YB1ABC").Name);

                CallsignDb.UpdateAsync(true).Wait();
                CallsignDb.UpdateAsync(true).Wait();
                Assert.Contains("Download semua", Error(() => CallsignDb.UpdateAsync(true)));

                AppSettings.ServerToken = "expired";
                Assert.Contains("Sesi login habis", Error(() => CallsignDb.UpdateAsync(false)));
                Assert.Equal("", AppSettings.ServerToken);
                AppSettings.ServerToken = "expired";
                Assert.False(CallsignDb.CheckLoginAsync().Result);
                Assert.Equal("", AppSettings.ServerToken);
                Assert.Contains("Belum login", Error(() => CallsignDb.UpdateAsync(false)));
            }
            CallsignDb.DeleteLocal();
            Assert.False(File.Exists(CallsignDb.DatPath));
            H.ResetSettings();
        }

        [Fact]
        public void OnlineLookupAsksTheServerOnceAndCaches()
        {
            H.ResetSettings();
            using (var s = new Server())
            {
                var r = CallsignLookup.OnlineAsync("YC2AA").Result;
                Assert.Equal("Siti", r.Name); Assert.Equal("OI22", r.Locator); Assert.Equal("Indonesia", r.Country);
                Assert.Same(r, CallsignLookup.Cached("yc2aa"));
                Assert.Null(CallsignLookup.OnlineAsync("YH9NONE").Result);
                s.Records("YH9NONE\tBaru\tJayapura\tPapua\tQI07\t1\n");
                Assert.Null(CallsignLookup.OnlineAsync("YH9NONE").Result);   // remembered as not found
            }
            H.ResetSettings();
        }
    }
}
