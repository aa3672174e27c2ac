/*
 * Holds the data model of a log file, which is an XML document with one LogHeader of contest and
 * Cabrillo category settings and a list of Qso records. Save serializes the whole LogFile to a
 * sibling ".tmp" file and then puts it in place of the target. Load deserializes it and replaces a
 * null Header or Qsos with fresh objects, so callers can use both without checks. The Category,
 * DisplayName and Browsable attributes only shape how a Qso appears in a property grid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace SelbeNix
{
    /// <summary>Satu QSO di dalam log.</summary>
    public class Qso
    {
        [Category("QSO")] public int Nr { get; set; }
        [Category("QSO")] public DateTime TimeUtc { get; set; }
        [Category("QSO")] public string Call { get; set; }
        [Category("QSO")] public string Band { get; set; }
        [Category("QSO")] public string Mode { get; set; }
        [Category("QSO"), DisplayName("Freq (kHz)")] public double FreqKhz { get; set; }
        [Category("Exchange")] public string RstSent { get; set; }
        [Category("Exchange")] public string RstRcvd { get; set; }
        [Category("Exchange")] public string ExchSent { get; set; }
        [Category("Exchange")] public string ExchRcvd { get; set; }
        [Category("Info")] public string Name { get; set; }
        [Category("Info")] public string Qth { get; set; }
        [Category("Info")] public string Country { get; set; }
        [Category("Info")] public string Locator { get; set; }
        [Category("Info")] public string Comment { get; set; }

        /// <summary>
        /// Browsable(false) hides these scoring flags from a property grid, but as public
        /// read/write properties XmlSerializer still writes them into the log file.
        /// </summary>
        [Browsable(false)] public int Points { get; set; }
        [Browsable(false)] public bool IsDupe { get; set; }
        [Browsable(false)] public bool IsMult1 { get; set; }
        [Browsable(false)] public bool IsMult2 { get; set; }

        public Qso()
        {
            // Strings start as "" rather than null, so callers can use .Length or Trim directly.
            // XmlSerializer calls this constructor first, so elements absent from a file keep "".
            Call = Band = Mode = RstSent = RstRcvd = ExchSent = ExchRcvd = "";
            Name = Qth = Country = Locator = Comment = "";
        }

        public Qso Clone()
        {
            // The copy is shallow, but every property is a value type or an immutable string, so
            // editing the clone never changes the original.
            return (Qso)MemberwiseClone();
        }
    }

    /// <summary>
    /// Header log sekaligus permintaan Cabrillo. Field nilai tetap mengikuti
    /// nilai yang diminta daftar values.
    /// </summary>
    public class LogHeader
    {
        public string LogType { get; set; }        // kolom values (mis. GENERAL)
        public string DisplayName { get; set; }    // judul log
        public string CabrilloName { get; set; }   // kategori resmi (N1MM "Cabrillo Name")
        public string UdcFile { get; set; }        // path file .udc
        public DateTime StartDate { get; set; }

        public string CatOperator { get; set; }
        public string CatBand { get; set; }
        public string CatPower { get; set; }
        public string CatMode { get; set; }
        public string CatOverlay { get; set; }
        public string CatStation { get; set; }
        public string CatAssisted { get; set; }
        public string CatTransmitter { get; set; }
        public string CatTime { get; set; }

        public string SentExchange { get; set; }
        public string Operators { get; set; }
        public string Soapbox { get; set; }

        public LogHeader()
        {
            // These defaults also fill any element missing from an older file, because
            // XmlSerializer builds the object with this constructor before reading. NewLogForm
            // calls .Length on Operators, SentExchange and UdcFile, so they must not be null.
            LogType = "GENERAL";
            DisplayName = "General QSO";
            CabrilloName = "";
            UdcFile = "";
            // Today's date in UTC at midnight, with no time part.
            StartDate = DateTime.UtcNow.Date;
            CatOperator = "SINGLE-OP";
            CatBand = "ALL";
            CatPower = "HIGH";
            CatMode = "SSB";
            CatOverlay = "N/A";
            CatStation = "FIXED";
            CatAssisted = "NON-ASSISTED";
            CatTransmitter = "ONE";
            CatTime = "N/A";
            SentExchange = "001";
            Operators = "";
            Soapbox = "";
        }
    }

    /// <summary>Isi satu file log (.log).</summary>
    public class LogFile
    {
        public LogHeader Header { get; set; }
        public List<Qso> Qsos { get; set; }

        public LogFile()
        {
            Header = new LogHeader();
            Qsos = new List<Qso>();
        }

        public void Save(string path)
        {
            // Serializing into path + ".tmp" first means an exception during writing leaves the
            // existing log file untouched. The old file is replaced only after the writer has been
            // closed. A leftover .tmp is overwritten, because append is false.
            string tmp = path + ".tmp";
            var ser = new XmlSerializer(typeof(LogFile));
            using (var sw = new StreamWriter(tmp, false, Encoding.UTF8))
            {
                ser.Serialize(sw, this);
            }
            // File.Move fails if the destination exists, so the old log is deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>
        /// Errors from opening or parsing the file are not caught here and reach the caller.
        /// </summary>
        public static LogFile Load(string path)
        {
            var ser = new XmlSerializer(typeof(LogFile));
            using (var sr = new StreamReader(path, Encoding.UTF8))
            {
                LogFile lf = (LogFile)ser.Deserialize(sr);
                // A file can still deserialize with these properties null, for example through an
                // explicit nil element, so they are rebuilt to keep the non-null rule.
                if (lf.Header == null) lf.Header = new LogHeader();
                if (lf.Qsos == null) lf.Qsos = new List<Qso>();
                return lf;
            }
        }
    }
}
