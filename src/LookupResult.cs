/*
 * Holds one callsign lookup's text fields, all starting empty rather than null.
 */
namespace SelbeNix
{
    // Hasil pencarian data callsign (nama/QTH/lokasi Maidenhead).
    public class LookupResult
    {
        public string Call = "", Name = "", Qth = "", Province = "", Country = "", Locator = "", Source = "";

        /// <summary>
        /// Province, Country and Source alone never make Found true.
        /// </summary>
        public bool Found { get { return Name.Length > 0 || Qth.Length > 0 || Locator.Length > 0; } }
    }
}
