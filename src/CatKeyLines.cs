namespace SelbeNix
{
    /// <summary>Jalur keying lewat DTR/RTS port CAT yang sedang dipakai CatRadio.</summary>
    public class CatKeyLines : IKeyLines
    {
        readonly CatRadio cat;

        public CatKeyLines(CatRadio radio) { cat = radio; }

        public bool Ready { get { return cat.Connected; } }
        public void SetDtr(bool on) { cat.SetDtr(on); }
        public void SetRts(bool on) { cat.SetRts(on); }

        /// <summary>Only the lines are released; the port itself stays with CatRadio.</summary>
        public void Close()
        {
            cat.SetDtr(false);
            cat.SetRts(false);
        }
    }
}
