/*
 * Defines the protocol codes stored in CatSettings.Protocol along with their menu labels. Codes
 * and Names are parallel arrays matched by index, which CatSettings.ProtocolName relies on, so a
 * new protocol needs an entry at the same position in both.
 */
namespace SelbeNix
{
    public static class CatProtocols
    {
        public const string None = "NONE";
        public const string Icom = "ICOM";
        public const string Kenwood = "KENWOOD";
        public const string YaesuNew = "YAESU";   // CAT ASCII model baru (FT-450/DX10, FT-9x1, FT-2xx6, FT-710, FTDX10/101)
        public const string YaesuOld = "YAESU5";  // Yaesu lama FT-817/857/897
        public const string Yaesu747 = "YAESU747";

        public static readonly string[] Codes = { None, Icom, Kenwood, YaesuNew, YaesuOld, Yaesu747 };
        public static readonly string[] Names =
        {
            "(Tidak pakai CAT)",
            "Icom CI-V",
            "Kenwood / Elecraft",
            "Yaesu (FT-450, FT-991, FT-891, FT-710, FTDX10/101...)",
            "Yaesu lama (FT-817/818/857/897)",
            "Yaesu FT-747GX / FT-80C"
        };
    }
}
