using System;

namespace SelbeNix
{
    /// <summary>Pengaturan CW / PTT: port keying, fungsi DTR/RTS, kecepatan dan pesan F1-F8.</summary>
    public class CwSettings
    {
        public string Port = "";                 // "" = tidak pakai CW, "CAT" = port CAT radio
        public string Dtr = CwLineFunc.Cw;       // kode CwLineFunc
        public string Rts = CwLineFunc.Ptt;
        public int PttDelayMs = 30;
        public int Wpm = 25;
        public bool CutZero = true;              // nol di depan nomor serial dikirim T
        public string[] MacroNames = { "CQ", "Exch", "TU", "My", "His", "Nr", "AGN", "?" };
        public string[] MacroTexts = { "CQ TEST * * TEST", "5NN #", "TU * TEST", "*", "!", "#", "AGN", "?" };

        /// <summary>CW dipakai bila port diisi.</summary>
        public bool Enabled { get { return !String.IsNullOrEmpty(Port); } }

        /// <summary>Nama tampilan fungsi jalur (CwLineFunc.Names); kode tak dikenal tampil apa adanya.</summary>
        public static string LineName(string code)
        {
            int i = Array.IndexOf(CwLineFunc.Codes, code);
            return i < 0 ? code : CwLineFunc.Names[i];
        }
    }
}
