using System;

namespace SelbeNix
{
    /// <summary>
    /// Konfigurasi CAT per transceiver.
    /// </summary>
    public class CatSettings
    {
        public string Protocol = CatProtocols.None;   // NONE / ICOM / KENWOOD / YAESU / YAESU5 / YAESU747
        public string Model = "";                     // teks bebas saja
        public string Port = "";
        public int Baud = 9600;
        public int StopBits = 1;                      // 1 atau 2 (Yaesu pakai 2)
        public bool Dtr;                              // nyalakan manual (FIF-232 Yaesu 817/857/897)
        public bool Rts;
        public byte CivAddress = 0x94;                // alamat CI-V radio (Icom default 94)
        public int PollMs = 500;

        /// <summary>
        /// CAT counts as enabled only when both a protocol and a port name are set.
        /// </summary>
        public bool Enabled { get { return Protocol != CatProtocols.None && !String.IsNullOrEmpty(Port); } }
        public string Display
        {
            get
            {
                string m = Model.Length > 0 ? Model : ProtocolName;
                return m + " " + Port;
            }
        }
        public string ProtocolName
        {
            get
            {
                int i = Array.IndexOf(CatProtocols.Codes, Protocol);
                // Codes not listed in CatProtocols show as the raw code.
                return i < 0 ? Protocol : CatProtocols.Names[i];
            }
        }

        /// <summary>
        /// A shallow copy is enough because every field is a value type or a string.
        /// </summary>
        public CatSettings Clone() { return (CatSettings)MemberwiseClone(); }
    }
}
