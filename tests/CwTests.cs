/*
 * Tests the CW keyer: macro expansion, and the timing of key and PTT line changes as seen by
 * RecordingLines. RecordingLines stamps every DTR and RTS call from one shared stopwatch. Each
 * timing test assigns line roles through CwSettings, starts the keyer and sends text. Because
 * sending runs off the test thread, each test then waits on a ManualResetEvent that the
 * SendingChanged handler sets once busy turns false. Timing checks use ranges because thread
 * scheduling adds jitter to every step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace SelbeNix.Tests
{
    /// <summary>Records every line change with its time, as a keying interface would see it.</summary>
    class RecordingLines : IKeyLines
    {
        /// <summary>
        /// Each entry holds elapsed milliseconds, the line name and the new state. Writes and reads
        /// lock the list because the keyer calls in from its own thread.
        /// </summary>
        public readonly List<Tuple<long, string, bool>> Log = new List<Tuple<long, string, bool>>();
        /// <summary>
        /// The stopwatch starts when the recorder is built, so every time is relative to
        /// construction and not to Start.
        /// </summary>
        readonly Stopwatch sw = Stopwatch.StartNew();
        public bool Closed;
        /// <summary>
        /// The keyer sees the lines as usable until Close is called.
        /// </summary>
        public bool Ready { get { return !Closed; } }
        public void SetDtr(bool on) { lock (Log) Log.Add(Tuple.Create(sw.ElapsedMilliseconds, "DTR", on)); }
        public void SetRts(bool on) { lock (Log) Log.Add(Tuple.Create(sw.ElapsedMilliseconds, "RTS", on)); }
        public void Close() { Closed = true; }
        /// <summary>
        /// Returns a copied list, so callers can enumerate it while the keyer thread keeps adding
        /// entries.
        /// </summary>
        public List<Tuple<long, string, bool>> Of(string line) { lock (Log) return Log.Where(x => x.Item2 == line).ToList(); }
    }

    public class CwTests
    {
        [Fact]
        public void ExpandFillsCallsAndCutsLeadingZeros()
        {
            // '*' becomes my call, '!' the other call upper-cased, and '#' the serial. With the
            // last argument true, leading zeros become T, so 001 gives TT1; 105 has no leading
            // zero to cut.
            Assert.Equal("CQ YB1XYZ TEST", CwKeyer.Expand("cq * test", "YB1XYZ", "YC2AA", "001", true));
            Assert.Equal("YC2AA 5NN TT1", CwKeyer.Expand("! 5nn #", "YB1XYZ", "yc2aa", "001", true));
            Assert.Equal("5NN 001", CwKeyer.Expand("5NN #", "YB1XYZ", "YC2AA", "001", false));
            Assert.Equal("5NN 105", CwKeyer.Expand("5NN #", "YB1XYZ", "YC2AA", "105", true));
            Assert.Equal("", CwKeyer.Expand("", "YB1XYZ", "YC2AA", "001", true));
        }

        /// <summary>
        /// Builds a keyer on port X whose DTR and RTS roles come from the arguments. ptt is the
        /// lead in milliseconds between PTT on and the first element.
        /// </summary>
        static CwKeyer Keyer(RecordingLines lines, string dtr, string rts, int wpm = 20, int ptt = 100)
        {
            return new CwKeyer(new CwSettings { Port = "X", Dtr = dtr, Rts = rts, Wpm = wpm, PttDelayMs = ptt }, lines);
        }

        [Fact]
        public void KeysElementsAndGapsInMorseTiming()
        {
            var lines = new RecordingLines();
            // The dit length is 1200 divided by WPM; elements and gaps are whole multiples of it.
            var k = Keyer(lines, CwLineFunc.Cw, CwLineFunc.Ptt);   // 20 WPM: dit 60 ms
            var done = new ManualResetEvent(false);
            var events = new List<string>();
            k.SendingChanged += (busy, text) => { events.Add(busy + " " + text); if (!busy) done.Set(); };
            k.Start();
            k.Send("TE E#");   // # has no Morse code and is skipped
            Assert.True(done.WaitOne(5000));
            k.Dispose();
            // SendingChanged fires once with busy true and once with false, and both calls carry
            // the whole text.
            Assert.Equal(new[] { "True TE E#", "False TE E#" }, events);
            // Drops any RTS-off entry at time zero, so ptt[0] is the PTT key-down.
            var ptt = lines.Of("RTS").Where(x => x.Item1 > 0 || x.Item3).ToList();
            var key = lines.Of("DTR");
            // on/off pairs: T (dah), E (dit) after a letter gap, E after a word gap
            var on = key.Where(x => x.Item3).Select(x => x.Item1).ToList();
            // Take(3) keeps the three element releases and ignores any later off entries.
            var off = key.Where(x => !x.Item3).Select(x => x.Item1).Take(3).ToList();
            Assert.Equal(3, on.Count);
            Assert.True(ptt[0].Item3);
            // The bounds allow jitter around the nominal values at 60 ms per dit: 100 lead, 180
            // dah, 180 letter gap, 60 dit, 420 word gap.
            Assert.InRange(on[0] - ptt[0].Item1, 80, 140);       // PTT lead 100 ms
            Assert.InRange(off[0] - on[0], 150, 215);            // dah = 3 dits
            Assert.InRange(on[1] - off[0], 150, 215);            // letter gap = 3 dits
            Assert.InRange(off[1] - on[1], 40, 95);              // dit
            Assert.InRange(on[2] - off[1], 380, 460);            // word gap = 7 dits
            // PTT release is the first RTS-off at or after the last key-up, and it must follow
            // within 40 ms.
            var pttOff = ptt.First(x => !x.Item3 && x.Item1 >= off[2]);
            Assert.InRange(pttOff.Item1 - off[2], 0, 40);        // PTT released after the last element
            Assert.True(lines.Closed);
        }

        [Fact]
        public void AbortReleasesKeyAndPttAtOnce()
        {
            var lines = new RecordingLines();
            // A zero PTT lead makes keying start at once, so the abort lands in the middle of the
            // text.
            var k = Keyer(lines, CwLineFunc.Cw, CwLineFunc.Ptt, 20, 0);
            var ended = new ManualResetEvent(false);
            k.SendingChanged += (busy, text) => { if (!busy) ended.Set(); };
            k.Start();
            k.Send("PARIS PARIS PARIS");
            // A second Send queues behind the first. Abort must drop it too, since Busy is still
            // expected false 100 ms after the abort.
            k.Send("TEST");
            Assert.True(k.Busy);
            Thread.Sleep(300);
            var sw = Stopwatch.StartNew();
            k.Abort();
            Assert.True(ended.WaitOne(1000));
            // Sending must end within 150 ms of Abort, long before the queued text could finish.
            Assert.InRange(sw.ElapsedMilliseconds, 0, 150);
            Thread.Sleep(100);
            Assert.False(k.Busy);
            Assert.False(lines.Of("DTR").Last().Item3);
            Assert.False(lines.Of("RTS").Last().Item3);
            // Wpm is clamped, so 100 is stored as the 60 maximum.
            k.Wpm = 100;
            Assert.Equal(60, k.Wpm);
            k.Dispose();
        }

        [Fact]
        public void AlwaysOnLineHoldsAndUnusedLineIsNeverTouched()
        {
            var lines = new RecordingLines();
            // With AlwaysOn, DTR is set once at Start and held. With None, RTS is never called,
            // not even at shutdown.
            var k = Keyer(lines, CwLineFunc.AlwaysOn, CwLineFunc.None, 40, 0);
            k.Start();
            Assert.True(lines.Of("DTR").Single().Item3);
            var done = new ManualResetEvent(false);
            k.SendingChanged += (busy, text) => { if (!busy) done.Set(); };
            k.Send("EE");
            Assert.True(done.WaitOne(3000));
            // Still one DTR entry after sending EE, because keying does not toggle the always-on
            // line.
            Assert.Single(lines.Of("DTR"));
            k.Dispose();
            Assert.Empty(lines.Of("RTS"));
            // Dispose releases the held line, so the last DTR entry is off.
            Assert.False(lines.Of("DTR").Last().Item3);
            Assert.True(lines.Closed);
        }
    }
}
