using System.IO.Ports;

namespace SelbeNix
{
    /// <summary>Jalur keying DTR/RTS pada port serial tersendiri (interface keying / USB).</summary>
    public class SerialKeyLines : IKeyLines
    {
        readonly SerialPort p;

        public SerialKeyLines(string portName)
        {
            p = new SerialPort(portName);
            p.Handshake = Handshake.None;
            p.DtrEnable = false;
            p.RtsEnable = false;
            // A missing or busy port throws here (UnauthorizedAccessException when busy), so the
            // caller can report it.
            p.Open();
        }

        public bool Ready { get { return p.IsOpen; } }
        public void SetDtr(bool on) { if (p.DtrEnable != on) p.DtrEnable = on; }
        public void SetRts(bool on) { if (p.RtsEnable != on) p.RtsEnable = on; }

        public void Close()
        {
            try { if (p.IsOpen) { p.DtrEnable = false; p.RtsEnable = false; p.Close(); } } catch { }
            try { p.Dispose(); } catch { }
        }
    }
}
