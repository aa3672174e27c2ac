/*
 * Wraps a SerialPort behind ICatPort and opens it in the constructor with eight data bits, no
 * parity, one or two stop bits, and no handshaking.
 */
using System.IO.Ports;

namespace SelbeNix
{
    public class SerialCatPort : ICatPort
    {
        readonly SerialPort p;

        public SerialCatPort(CatSettings cfg)
        {
            p = new SerialPort(cfg.Port, cfg.Baud, Parity.None, 8, cfg.StopBits == 2 ? StopBits.Two : StopBits.One);
            p.Handshake = Handshake.None;          // Icom/Yaesu TIDAK pakai flow control
            // A read that gets no data within 300 ms throws TimeoutException rather than blocking.
            p.ReadTimeout = 300;
            p.WriteTimeout = 500;
            // Open throws if the port is missing or in use, so construction fails and no object is
            // returned.
            p.Open();

            // DTR/RTS kontrol manual (dipakai Yaesu FIF-232)
            try { if (p.DtrEnable != cfg.Dtr) p.DtrEnable = cfg.Dtr; } catch { }
            // DTR and RTS are set after opening, and errors are ignored so the port stays usable
            // without them.
            try { if (p.RtsEnable != cfg.Rts) p.RtsEnable = cfg.Rts; } catch { }
        }

        public bool IsOpen { get { return p.IsOpen; } }
        public int BytesToRead { get { return p.BytesToRead; } }

        public int Read(byte[] buffer, int offset, int count)
        {
            return p.Read(buffer, offset, count);
        }
        public void Write(byte[] buffer, int offset, int count)
        {
            p.Write(buffer, offset, count);
        }
        public void DiscardInBuffer() { p.DiscardInBuffer(); }
        public void SetDtr(bool on) { if (p.DtrEnable != on) p.DtrEnable = on; }
        public void SetRts(bool on) { if (p.RtsEnable != on) p.RtsEnable = on; }

        public void Close()
        {
            // Errors from closing or disposing are swallowed, so Close does not throw.
            try { if (p.IsOpen) p.Close(); } catch { }
            try { p.Dispose(); } catch { }
        }
    }
}
