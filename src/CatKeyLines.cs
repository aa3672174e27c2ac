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

        /// <summary>
        /// The lines go back to their Radio / CAT settings; the port itself stays with CatRadio.
        /// </summary>
        public void Close()
        {
            cat.SetDtr(AppSettings.Cat.Dtr);
            cat.SetRts(AppSettings.Cat.Rts);
        }
    }
}
