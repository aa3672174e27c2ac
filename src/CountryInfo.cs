namespace SelbeNix
{
    /// <summary>Entitas negara (DXCC) hasil lookup prefix callsign.</summary>
    public class CountryInfo
    {
        public string Country = "";    // nama entitas seperti di file negara, mis. "Indonesia"
        public string Continent = "";  // dua huruf: AS, EU, AF, NA, SA, OC, AN
        public string Prefix = "";     // prefix utama entitas, mis. "YB"
    }
}
