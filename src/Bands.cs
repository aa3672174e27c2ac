/*
 * Maps a frequency in kHz to an amateur band name, and gives each band a default calling frequency
 * for CW and for other modes. Modes supplies a default signal report and a Cabrillo mode token for
 * each mode string.
 */
using System;

namespace SelbeNix
{
    public static class Bands
    {
        /// <summary>
        /// Names, Lo, Hi, DefSsb and DefCw are parallel arrays, so index i in each describes the
        /// same band. A band added or removed in one must change at the same position in all five.
        /// </summary>
        public static readonly string[] Names = new string[]
        { "160M", "80M", "40M", "30M", "20M", "17M", "15M", "12M", "10M", "6M", "2M", "70CM" };

        private static readonly double[] Lo = new double[]
        { 1800, 3500, 7000, 10100, 14000, 18068, 21000, 24890, 28000, 50000, 144000, 430000 };
        private static readonly double[] Hi = new double[]
        { 2000, 4000, 7300, 10150, 14350, 18168, 21450, 24990, 29700, 54000, 148000, 440000 };
        private static readonly double[] DefSsb = new double[]
        { 1840, 3750, 7100, 10120, 14200, 18130, 21250, 24950, 28500, 50150, 144300, 432200 };
        private static readonly double[] DefCw = new double[]
        { 1820, 3520, 7020, 10110, 14020, 18080, 21020, 24900, 28020, 50090, 144050, 432050 };

        public static string FromFreq(double khz)
        {
            // Linear scan with inclusive edges. For example, 14200 falls in 14000..14350 and gives
            // "20M", while 14400 matches no band and returns null, which callers must handle.
            for (int i = 0; i < Names.Length; i++)
                if (khz >= Lo[i] && khz <= Hi[i]) return Names[i];
            return null;
        }

        public static double DefaultFreq(string band, string mode)
        {
            // Array.IndexOf matches the band name exactly and with case, so an unknown band gives
            // 0.
            int i = Array.IndexOf(Names, band);
            if (i < 0) return 0;
            // Every mode other than "CW" uses the SSB default, so DefaultFreq("40M", "FT8")
            // returns 7100.
            return mode == "CW" ? DefCw[i] : DefSsb[i];
        }
    }

    public static class Modes
    {
        public static readonly string[] Names = new string[]
        { "SSB", "CW", "RTTY", "FM", "AM", "FT8", "FT4", "PSK31" };

        /// <summary>
        /// Voice modes get a two-digit report and FT8/FT4 a signed dB value. Every other mode,
        /// including null or an unknown string, gets "599".
        /// </summary>
        public static string DefaultRst(string mode)
        {
            if (mode == "SSB" || mode == "FM" || mode == "AM") return "59";
            if (mode == "FT8" || mode == "FT4") return "-10";
            return "599";
        }

        public static string Cabrillo(string mode)
        {
            switch (mode)
            {
                case "SSB": case "AM": return "PH";
                case "FM": return "FM";
                case "CW": return "CW";
                case "RTTY": case "PSK31": return "RY";
                // FT8, FT4 and any unlisted or null mode fall through to the digital token.
                default: return "DG";
            }
        }
    }
}
