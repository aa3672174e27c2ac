namespace SelbeNix
{
    /// <summary>Ringkasan skor satu band (baris Score Summary).</summary>
    public class BandScore
    {
        public string Band = "";
        public int Qsos, Dupes, Points, Mult1, Mult2;
    }
}
