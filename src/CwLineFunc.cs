/*
 * Holds the stored codes for a serial line's function and, at matching indexes, the display names
 * CwForm's combo boxes show.
 */
namespace SelbeNix
{
    // Fungsi sebuah jalur serial
    public static class CwLineFunc
    {
        public const string None = "NONE";
        public const string Cw = "CW";
        public const string Ptt = "PTT";
        public const string AlwaysOn = "ON";

        public static readonly string[] Codes = { Cw, Ptt, AlwaysOn, None };
        public static readonly string[] Names = { "CW", "PTT", "Selalu ON", "Tidak dipakai" };
    }
}
