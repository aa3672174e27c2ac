using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace SelbeNix.Tests
{
    /// <summary>A CAT port of the test's own that answers like a radio of the chosen protocol.</summary>
    class FakeRadio : ICatPort
    {
        public long Hz = 7085000;
        public string Proto;
        public bool Nak, Mute, Dtr;
        public int DtrChanges, Chunk = int.MaxValue;
        public readonly List<string> Commands = new List<string>();
        readonly List<byte> rx = new List<byte>(), tx = new List<byte>();
        public FakeRadio(string proto) { Proto = proto; }

        public bool IsOpen { get { return true; } }
        public int BytesToRead { get { lock (tx) return Math.Min(Chunk, tx.Count); } }
        public int Read(byte[] b, int o, int n)
        {
            lock (tx) { n = Math.Min(n, tx.Count); tx.CopyTo(0, b, o, n); tx.RemoveRange(0, n); return n; }
        }
        public void DiscardInBuffer() { lock (tx) tx.Clear(); }
        public void SetDtr(bool on) { DtrChanges++; Dtr = on; }
        public void SetRts(bool on) { }
        public void Close() { }

        static byte[] Bcd(long v, int n, bool bigEndian)
        {
            var r = CatRadio.ToBcdLE(v, n);
            if (bigEndian) Array.Reverse(r);
            return r;
        }

        public void Write(byte[] b, int o, int n)
        {
            rx.AddRange(b.Skip(o).Take(n));
            byte[] reply = null;
            if (Proto == "ICOM")
            {
                int end = rx.IndexOf(0xFD);
                if (end < 0) return;
                var f = rx.Take(end + 1).ToArray(); rx.Clear();
                Commands.Add(BitConverter.ToString(f));
                var head = new List<byte> { 0xFE, 0xFE, 0xE0, f[2] };
                if (Nak) head.Add(0xFA);
                else if (f[4] == 3) { head.Add(3); head.AddRange(Bcd(Hz, 5, false)); }
                else if (f[4] == 4) head.AddRange(new byte[] { 4, 3, 1 });
                else if (f[4] == 5) { Hz = CatRadio.FromBcdLE(f, 5, 5); head.Add(0xFB); }
                head.Add(0xFD);
                // the radio's own echo comes first on the bus
                reply = f.Concat(head).ToArray();
            }
            else if (Proto == "KENWOOD" || Proto == "YAESU")
            {
                string s = Encoding.ASCII.GetString(rx.ToArray());
                if (!s.EndsWith(";")) return;
                rx.Clear(); s = s.TrimEnd(';');
                Commands.Add(s);
                if (s == "FA") reply = Encoding.ASCII.GetBytes("FA" + Hz.ToString(Proto == "YAESU" ? "D9" : "D11") + ";");
                else if (s.StartsWith("FA")) Hz = long.Parse(s.Substring(2));
                else if (s == "MD" || s == "MD0") reply = Encoding.ASCII.GetBytes(s + "3;");
                else reply = Encoding.ASCII.GetBytes("?;");
            }
            else
            {
                if (rx.Count < 5) return;
                var f = rx.ToArray(); rx.Clear();
                Commands.Add(BitConverter.ToString(f));
                if (Proto == "YAESU5" && f[4] == 3) reply = Bcd(Hz / 10, 4, true).Concat(new byte[] { 2 }).ToArray();
                else if (Proto == "YAESU5" && f[4] == 1) Hz = CatRadio.FromBcdBE(f, 0, 4) * 10;
                else if (f[4] == 0x10) { reply = new byte[345]; Array.Copy(Bcd(Hz, 5, true), 0, reply, 1, 5); reply[24] = 0x04; }
                else if (f[4] == 0x0A) Hz = CatRadio.FromBcdLE(f, 0, 4) * 10;
            }
            if (reply != null && !Mute) lock (tx) tx.AddRange(reply);
        }
    }

    public class CatTests : IDisposable
    {
        public void Dispose() { CatRadio.PortFactory = null; }

        static CatSettings S(string proto) { return new CatSettings { Protocol = proto, Port = "FAKE", PollMs = 100 }; }

        [Theory]
        [InlineData("ICOM")]
        [InlineData("KENWOOD")]
        [InlineData("YAESU")]
        [InlineData("YAESU5")]
        [InlineData("YAESU747")]
        public void PollsFrequencyAndModeAndQsys(string proto)
        {
            var radio = new FakeRadio(proto);
            CatRadio.PortFactory = s => radio;
            long hz; string mode;
            Assert.Null(CatRadio.Test(S(proto), out hz, out mode));
            Assert.Equal(7085000, hz);
            Assert.Equal("CW", mode);

            var changes = new List<long>();
            using (var cat = new CatRadio(S(proto)))
            {
                cat.RadioChanged += (h, m) => { lock (changes) changes.Add(h); };
                bool? up = null;
                cat.StatusChanged += (ok, msg) => up = ok;
                cat.Start();
                Assert.True(H.Pump(() => cat.Connected && up == true, 3000));
                cat.SetFrequency(14025000);
                Assert.True(H.Pump(() => { lock (changes) return changes.Contains(14025000); }, 3000));
                Assert.Equal(14025000, radio.Hz);
                Assert.Equal(7085000, changes[0]);
            }
        }

        [Fact]
        public void NakOrSilenceIsReportedAsNoAnswer()
        {
            var radio = new FakeRadio("ICOM") { Nak = true };
            CatRadio.PortFactory = s => radio;
            long hz; string mode;
            Assert.Contains("tidak menjawab", CatRadio.Test(S("ICOM"), out hz, out mode));
            Assert.Contains("alamat CI-V", CatRadio.Test(S("ICOM"), out hz, out mode));
            radio = new FakeRadio("YAESU747") { Mute = true };
            Assert.Contains("Tidak ada 1 byte", CatRadio.Test(S("YAESU747"), out hz, out mode));
            // Frames go to the CI-V address of the settings.
            radio = new FakeRadio("ICOM");
            var s2 = S("ICOM"); s2.CivAddress = 0x70;
            Assert.Null(CatRadio.Test(s2, out hz, out mode));
            Assert.StartsWith("FE-FE-70-E0-03", radio.Commands[0]);
            // A reply read one byte at a time.
            radio = new FakeRadio("ICOM") { Chunk = 1 };
            Assert.Null(CatRadio.Test(S("ICOM"), out hz, out mode));
            CatRadio.PortFactory = s => { throw new UnauthorizedAccessException(); };
            Assert.Contains("sedang dipakai", CatRadio.Test(S("ICOM"), out hz, out mode));
        }

        [Fact]
        public void CwOnTheCatPortGivesItsDtrBack()
        {
            var radio = new FakeRadio("ICOM");
            CatRadio.PortFactory = s => radio;
            AppSettings.Cat = new CatSettings { Dtr = true };
            using (var cat = new CatRadio(S("ICOM")))
            {
                cat.Start();
                Assert.True(H.Pump(() => cat.Connected, 3000));
                new CatKeyLines(cat).Close();
                Assert.True(radio.Dtr);
            }
            H.ResetSettings();
        }

        [Fact]
        public void RadioModesMapToLoggerModes()
        {
            Assert.Equal("SSB", CatRadio.ToLoggerMode("USB", "CW"));
            Assert.Null(CatRadio.ToLoggerMode("USB", "FT8"));
            Assert.Equal("CW", CatRadio.ToLoggerMode("CW-R", "SSB"));
            Assert.Equal("RTTY", CatRadio.ToLoggerMode("RTTY-R", "SSB"));
            Assert.Null(CatRadio.ToLoggerMode("DATA-U", "SSB"));
            Assert.Equal(14074000, CatRadio.FromBcdBE(new byte[] { 0x01, 0x40, 0x74, 0x00 }, 0, 4) * 10);
            Assert.Equal(new byte[] { 0x00, 0x40, 0x07, 0x14, 0x00 }, CatRadio.ToBcdLE(14074000, 5));
        }
    }
}
