using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SelbeNix
{
    // Kontrol CAT transceiver tanpa DLL: protokol CI-V (ICOM), Kenwood, Yaesu
    // tulis lewat COM port (System.IO.Ports) murni C#.
    //  - Baca frekuensi & mode aktif tiap PollMs, perubahan dilaporkan lewat RadioChanged.
    //  - Frekuensi hanya dikirim ke rig bila diminta lewat SetFrequency.
    public class CatRadio : IDisposable
    {
        /// <summary>
        /// Placed in the sender slot of every frame sent here. Frames with this sender are our own
        /// echo, and replies count only when addressed to it or to 0.
        /// </summary>
        const byte IcomPc = 0xE0;
        const int  Ft747StatusLen = 345;     // panjang respon status FT-747 per dokumentasi
        /// <summary>
        /// Yaesu747Poll needs at least 25 bytes so this index exists, even when fewer than 345
        /// arrive.
        /// </summary>
        const int  Ft747ModeOffset = 24;     // offset nilai mode dalam respon itu

        readonly CatSettings cfg;
        /// <summary>
        /// Stop can set this to null from another thread, so SetDtr and SetRts copy it to a local
        /// before use.
        /// </summary>
        ICatPort port;

        // Ekstensi: port CAT bawaan dapat diganti dengan port lain
        // tanpa mengubah alur polling maupun protokolnya.
        public static Func<CatSettings, ICatPort> PortFactory;
        Thread thread;
        volatile bool running;
        /// <summary>
        /// SetFrequency may enqueue from any thread; only Loop dequeues.
        /// </summary>
        readonly ConcurrentQueue<long> qsyQueue = new ConcurrentQueue<long>();

        public bool Connected { get; private set; }
        public long LastHz { get; private set; }
        public string LastMode { get; private set; }

        public event Action<long, string> RadioChanged;      // (Hz, mode) frekuensi aktif berubah
        public event Action<bool, string> StatusChanged;     // (terhubung, pesan)

        public CatRadio(CatSettings settings)
        {
            cfg = settings.Clone();
            LastMode = "";
        }

        // ---------------- siklus hidup thread ----------------
        public void Start()
        {
            // Calling Start while running, or with CAT disabled, does nothing. running is set
            // before the thread starts so Loop does not exit at once.
            if (running || !cfg.Enabled) return;
            running = true;
            thread = new Thread(Loop);
            thread.IsBackground = true;
            thread.Name = "CAT";
            thread.Start();
        }

        public void Stop()
        {
            // Loop and Sleep check this flag about every 50 ms. If the thread is still alive after
            // 2 s, Stop carries on and closes the port anyway.
            running = false;
            if (thread != null && thread.IsAlive) thread.Join(2000);
            thread = null;
            ClosePort();
            Connected = false;
        }

        public void Dispose() { Stop(); }

        public bool SetDtr(bool on)
        {
            var p = port;
            if (p == null) return false;
            // Returns false instead of throwing when no port is open or the port rejects the
            // change.
            try { p.SetDtr(on); return true; } catch { return false; }
        }

        public bool SetRts(bool on)
        {
            var p = port;
            if (p == null) return false;
            try { p.SetRts(on); return true; } catch { return false; }
        }

        // Minta radio beralih ke frekuensi (Hz) — dikerjakan di thread CAT.
        public void SetFrequency(long hz) { if (hz > 0) qsyQueue.Enqueue(hz); }

        // Uji cepat dari dialog konfigurasi: buka port, coba poll 2x, kembalikan pesan error (null = OK).
        public static string Test(CatSettings settings, out long hz, out string mode)
        {
            hz = 0; mode = "";
            // Never started, so Poll runs on the caller's thread and blocks it for up to two polls
            // plus 200 ms.
            CatRadio test = new CatRadio(settings);
            try
            {
                test.OpenPort();
                for (int i = 0; i < 2; i++)
                {
                    if (test.Poll(out hz, out mode)) return null;
                    Thread.Sleep(200);
                }
                // Only ReadUpTo and ReadExact set lastRx, so for ICOM and the ASCII protocols it
                // stays null and Diagnosa adds nothing.
                return "Port terbuka, tapi radio tidak menjawab. " + Diagnosa(test.lastRx) + "\r\nCek: " +
                    "baud rate sama dengan setting di radio, " +
                    (settings.Protocol == "ICOM" ? "alamat CI-V benar, CI-V Transceive ON, " : "") +
                    "kabel CAT/USB terpasang, radio menyala.";
            }
            catch (UnauthorizedAccessException)
            {
                return "Port " + settings.Port + " sedang dipakai program lain (N1MM, WSJT-X, Flrig, dll).\r\nTutup program itu dulu.";
            }
            catch (Exception ex)
            {
                return "Gagal membuka " + settings.Port + ": " + ex.Message;
            }
            finally { test.ClosePort(); }
        }

        void Loop()
        {
            int fail = 0;
            string lastStatus = null;
            while (running)
            {
                try
                {
                    // The failure count restarts with every newly opened port.
                    if (port == null || !port.IsOpen) { OpenPort(); fail = 0; }

                    // Kirim semua permintaan QSY yang antre sebelum polling berikutnya.
                    long want;
                    while (qsyQueue.TryDequeue(out want))
                    {
                        // Each queued QSY is sent in turn, with a 60 ms gap between sends.
                        DoSetFrequency(want);
                        Thread.Sleep(60);
                    }

                    long hz; string mode;
                    if (Poll(out hz, out mode))
                    {
                        fail = 0;
                        // Status is raised once per change of state, not on every poll, including
                        // recovery after busy, err or noreply.
                        if (!Connected || lastStatus != "ok")
                        {
                            Connected = true; lastStatus = "ok";
                            Raise(true, "Terhubung " + cfg.Display);
                        }
                        // LastHz starts at 0 and a successful poll always has hz above 0, so the
                        // first success always fires. The values are not cleared on disconnect.
                        if (hz != LastHz || mode != LastMode)
                        {
                            LastHz = hz; LastMode = mode;
                            var handler = RadioChanged;
                            if (handler != null) handler(hz, mode);
                        }
                    }
                    else
                    {
                        // Three polls in a row must fail before "no reply" is raised. Connected
                        // stays true until then.
                        if (++fail >= 3 && lastStatus != "noreply")
                        {
                            Connected = false; lastStatus = "noreply";
                            Raise(false, cfg.Port + " terbuka, radio tidak menjawab");
                        }
                    }
                    Sleep(cfg.PollMs);
                }
                catch (UnauthorizedAccessException)
                {
                    // Each failure kind has its own code, so repeats of the same error are
                    // reported once.
                    FailAndWait(ref lastStatus, "busy", cfg.Port + " dipakai program lain");
                }
                catch (Exception ex)
                {
                    FailAndWait(ref lastStatus, "err", cfg.Port + ": " + ex.Message);
                }
            }
            ClosePort();
        }

        void FailAndWait(ref string lastStatus, string code, string msg)
        {
            ClosePort(); Connected = false;
            if (lastStatus != code) { lastStatus = code; Raise(false, msg); }
            Sleep(3000);   // jangan retry terlalu rapat
        }

        void Sleep(int ms)
        {
            int spent = 0;
            // Waits in 50 ms steps, so ms is rounded up (120 gives 150), and 0 or less returns at
            // once. Returns early on Stop or a queued QSY.
            while (running && spent < ms) { Thread.Sleep(50); spent += 50; if (!qsyQueue.IsEmpty) return; }
        }

        /// <summary>
        /// Both events fire on the CAT thread, so Windows Forms handlers must marshal to the UI
        /// thread before touching controls.
        /// </summary>
        void Raise(bool ok, string msg) { var handler = StatusChanged; if (handler != null) handler(ok, msg); }

        // ---------------- port serial ----------------
        void OpenPort()
        {
            ClosePort();
            // Any exception from opening reaches Loop's catch, where UnauthorizedAccessException
            // counts as "busy".
            port = PortFactory != null ? PortFactory(cfg) : new SerialCatPort(cfg);
            Thread.Sleep(100);           // beberapa adapter USB butuh waktu setelah DTR
            try { port.DiscardInBuffer(); } catch { }
        }

        void ClosePort()
        {
            var p = port;
            // Cleared before Close so other threads see null instead of a closing port.
            port = null;
            if (p != null) p.Close();
        }

        // ---------------- dispatcher protokol ----------------
        bool Poll(out long hz, out string mode)
        {
            hz = 0; mode = "";
            switch (cfg.Protocol)
            {
                case "ICOM":    return IcomPoll(out hz, out mode);
                case "KENWOOD": return AsciiPoll(false, out hz, out mode);
                case "YAESU":   return AsciiPoll(true, out hz, out mode);
                case "YAESU5":  return Yaesu5Poll(out hz, out mode);
                case "YAESU747": return Yaesu747Poll(out hz, out mode);
            }
            // An unknown protocol fails every poll, and Loop reports it as no reply.
            return false;
        }

        // yaesuDigits: berapa digit FA yang dikirim radio (9 = FT-1000MP/FT-950, 11 = FT-DX5000/101).
        // Kalau radio mengirim 9-digit & kita kirim 11-digit, radio abaikan perintahnya (tidak QSY).
        int yaesuDigits = 9;

        void DoSetFrequency(long hz)
        {
            switch (cfg.Protocol)
            {
                case "ICOM":
                    // CI-V 0x05 = set operating frequency, BCD 5 byte little-endian
                    IcomExchange(0x05, ToBcdLE(hz, 5), 400);
                    break;
                case "KENWOOD":
                    // Always 11 digits: 14,074,000 Hz is sent as FA00014074000;.
                    WriteAscii("FA" + hz.ToString("D11") + ";");
                    break;
                case "YAESU":   // kirim dgn jumlah digit yg sama dengan balasan radio
                    // Uses 9 digits until a YAESU poll has recorded the radio's own width.
                    WriteAscii("FA" + hz.ToString("D" + yaesuDigits) + ";");
                    break;
                case "YAESU747":
                    {
                        // The units digit is dropped. 14,074,000 Hz gives 1,407,400, sent as 00 74
                        // 40 01.
                        byte[] b = ToBcdLE(hz / 10, 4);    // satuan 10 Hz, LSB dulu
                        WriteSlow(new byte[] { b[0], b[1], b[2], b[3], 0x0A });
                        break;
                    }
                case "YAESU5":
                    {
                        // The same 1,407,400 goes out as 01 40 74 00.
                        byte[] b = ToBcdBE(hz / 10, 4);    // 10-Hz, MSB dulu
                        WriteBytes(new byte[] { b[0], b[1], b[2], b[3], 0x01 });
                        break;
                    }
            }
        }

        // ---------------- ICOM CI-V ----------------
        bool IcomPoll(out long hz, out string mode)
        {
            hz = 0; mode = "";
            byte[] resp = IcomExchange(0x03, new byte[0], 400);
            // The reply carries at least 5 BCD bytes, low pair first.
            if (resp == null || resp.Length < 5) return false;
            hz = FromBcdLE(resp, 0, 5);
            byte[] resp4 = IcomExchange(0x04, new byte[0], 400);
            // If the mode query fails, the last known mode is kept so one lost reply does not
            // blank it.
            if (resp4 != null && resp4.Length >= 1) mode = IcomMode(resp4[0]);
            else mode = LastMode ?? "";
            return hz > 0;
        }

        // Pertukaran frame CI-V: kirim, baca sampai balasan untuk cmd ini muncul (atau timeout).
        // Mengembalikan payload sesudah byte cmd (tanpa 0xFD), null kalau NAK / timeout.
        byte[] IcomExchange(byte cmd, byte[] data, int timeoutMs)
        {
            // Frame layout: FE FE, radio address, our address, command, data, FD.
            var frame = new List<byte> { 0xFE, 0xFE, cfg.CivAddress, IcomPc, cmd };
            frame.AddRange(data);
            frame.Add(0xFD);

            // Clears leftover bytes so a late reply to an earlier command is not read as this
            // one's answer.
            try { port.DiscardInBuffer(); } catch { }
            WriteBytes(frame.ToArray());

            var buf = new List<byte>();
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                int n = port.BytesToRead;
                if (n <= 0) { Thread.Sleep(10); continue; }
                var tmp = new byte[n];
                int got = port.Read(tmp, 0, n);
                for (int i = 0; i < got; i++) buf.Add(tmp[i]);

                // Loop: satu buffer bisa berisi frame ECHO kita sendiri diikuti jawaban,
                // kadang terpecah di tengah baca — coba temukan jawaban yg valid dulu sebelum menyerah.
                while (true)
                {
                    int start = IndexOfPreamble(buf);
                    // With no FE FE pair, everything buffered is thrown away but a trailing FE, which
                    // may be the first half of the next preamble.
                    if (start < 0) { buf.RemoveRange(0, buf.Count - (buf.Count > 0 && buf[buf.Count - 1] == 0xFE ? 1 : 0)); break; }
                    // The search starts after the preamble so the terminator is never taken from
                    // it.
                    int end = buf.IndexOf(0xFD, start + 2);
                    if (end < 0) { if (start > 0) buf.RemoveRange(0, start); break; }   // frame terpecah, tunggu lagi
                    var frameBytes = buf.GetRange(start, end - start + 1).ToArray();
                    buf.RemoveRange(0, end + 1);

                    // The shortest frame is FE FE, to, from, cmd, FD, which is 6 bytes.
                    if (frameBytes.Length < 6) continue;
                    byte to = frameBytes[2], from = frameBytes[3], rcmd = frameBytes[4];
                    if (from == IcomPc) continue;                         // echo frame kita sendiri
                    if (to != IcomPc && to != 0) continue;                // bukan untuk kita
                    // A NAK makes the caller's poll fail.
                    if (rcmd == 0xFA) return null;            // NAK — radio menolak perintah ini
                    // 0xFB counts as success only for set-frequency. For other commands it falls
                    // through to the check below.
                    if (rcmd == 0xFB && cmd == 0x05) return new byte[0];   // OK untuk set-frequency
                    bool wanted = (rcmd == cmd) ||
                                  (cmd == 0x03 && rcmd == 0x00) ||        // balasan freq dlm format 0x00
                                  (cmd == 0x04 && rcmd == 0x01);          // balasan mode dlm format 0x01
                    if (!wanted) continue;                               // frame lain (mis sisa polling sebelumnya)

                    // The payload is the frame minus 5 header bytes and FD, so an 11-byte reply
                    // gives 5 bytes.
                    var payload = new byte[frameBytes.Length - 6];
                    Array.Copy(frameBytes, 5, payload, 0, payload.Length);
                    return payload;
                }
            }
            return null;
        }

        static int IndexOfPreamble(List<byte> b)
        {
            for (int i = 0; i + 1 < b.Count; i++)
                if (b[i] == 0xFE && b[i + 1] == 0xFE)
                {
                    while (i + 2 < b.Count && b[i + 2] == 0xFE) i++;   // geser ke kandidat paling belakang
                    return i;
                }
            return -1;
        }

        static string IcomMode(byte m)
        {
            switch (m)
            {
                case 0x00: return "LSB";
                case 0x01: return "USB";
                case 0x02: return "AM";
                case 0x03: return "CW";
                case 0x04: return "RTTY";
                case 0x05: return "FM";
                case 0x06: return "WFM";
                case 0x07: return "CW-R";
                case 0x08: return "RTTY-R";
                case 0x17: return "DV";
                // Codes not listed come back as MODE-xx, which ToLoggerMode turns into null.
                default: return "MODE-" + m.ToString("X2");
            }
        }

        // ---------------- Kenwood / Yaesu (ASCII) ----------------
        // yaesu=true: jumlah digit FA diingat untuk QSY, mode dibaca dengan MD0.
        bool AsciiPoll(bool yaesu, out long hz, out string mode)
        {
            hz = 0; mode = "";
            string fa = AsciiQuery("FA;", "FA", 400);
            if (fa == null) return false;
            // Safe because AsciiQuery only returns replies that start with the prefix.
            string digits = fa.Substring(2).Trim();
            if (digits.Length == 0 || !long.TryParse(digits, out hz)) return false;
            // Ingat format asli radio agar kiriman QSY pakai digit yang sama.
            if (yaesu) yaesuDigits = digits.Length;

            string md = yaesu ? AsciiQuery("MD0;", "MD0", 400) : AsciiQuery("MD;", "MD", 400);
            // Kenwood's MD2 has its mode at index 2. Yaesu's MD02 has it at index 3.
            if (md != null && md.Length >= (yaesu ? 4 : 3))
                mode = yaesu ? YaesuMode(md[3]) : KenwoodMode(md[2]);
            else mode = LastMode ?? "";
            return hz > 0;
        }

        // Kirim perintah ASCII, baca balasan yang diakhiri ';' dan berawalan prefix.
        string AsciiQuery(string cmd, string prefix, int timeoutMs)
        {
            try { port.DiscardInBuffer(); } catch { }
            WriteAscii(cmd);
            var sb = new StringBuilder();
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                string chunk = ReadAvailableAscii();
                if (chunk.Length == 0) { Thread.Sleep(10); continue; }
                sb.Append(chunk);
                string s = sb.ToString();
                int semi;
                // Each ';'-terminated piece is checked in turn. Pieces that don't match are
                // dropped, and an unfinished tail is kept for the next read.
                while ((semi = s.IndexOf(';')) >= 0)
                {
                    string resp = s.Substring(0, semi).Trim('\r', '\n', ' ');
                    s = s.Substring(semi + 1);
                    if (resp == "?") return null;               // radio tdk mengerti
                    if (resp.StartsWith(prefix)) return resp;   // balasan yg kita tunggu (echo/beacon di-skip)
                }
                sb.Clear(); sb.Append(s);
            }
            return null;
        }

        static string KenwoodMode(char c)
        {
            switch (c)
            {
                case '1': return "LSB";
                case '2': return "USB";
                case '3': return "CW";
                case '4': return "FM";
                case '5': return "AM";
                case '6': return "RTTY";
                case '7': return "CW-R";
                case '9': return "RTTY-R";
                default: return "MODE-" + c;
            }
        }

        // Standar Yaesu CAT (FT-950/1000MP/991/857/897 dst).
        static string YaesuMode(char c)
        {
            // Letter codes match in either case.
            switch (char.ToUpperInvariant(c))
            {
                case '1': return "LSB";
                case '2': return "USB";
                case '3': return "CW";
                case '4': return "FM";
                case '5': return "AM";
                case '6': return "RTTY";
                case '7': return "CW-R";
                case '8': return "DATA-L";
                case '9': return "RTTY-R";
                case 'A': return "DATA-FM";
                case 'B': return "FM";
                case 'C': return "DATA-U";
                case 'D': return "AM";      // FT-991 = AM-N (narrow)
                case 'E': return "FM";      // FT-991 = FM-N (narrow)
                default: return "MODE-" + c;
            }
        }

        // ---------------- YAESU CAT-5 — frame 5 byte: [F3][F2][F1][F0][MODE] ----------------
        // Respons status = 5 byte persis: 4 byte BCD (MSB dulu, satuan 10 Hz) + byte mode.
        bool Yaesu5Poll(out long hz, out string mode)
        {
            hz = 0; mode = "";
            try { port.DiscardInBuffer(); } catch { }
            WriteBytes(new byte[] { 0, 0, 0, 0, 0x03 });       // Request Transceiver Status
            byte[] d = ReadExact(5, 500);
            if (d == null) return false;
            // For example, 01 40 74 00 gives 1,407,400 × 10 = 14,074,000 Hz.
            hz = FromBcdBE(d, 0, 4) * 10;                      // 4 byte BE, Hz/10 → *10
            mode = Yaesu5Mode(d[4]);                           // bit 7 diabaikan
            return hz > 0;
        }

        static string Yaesu5Mode(byte b)
        {
            // Bit 7 is masked for matching, but unknown codes show the full byte.
            switch (b & 0x7F)
            {
                case 0: return "LSB";
                case 1: return "USB";
                case 2: return "CW";
                case 3: return "CW-R";
                case 4: return "AM";
                case 6: return "WFM";
                case 8: return "FM";
                case 10: case 12: return "DATA-U";
                default: return "MODE-" + b.ToString("X2");
            }
        }

        // ---------------- YAESU CAT-2 (FT-747GX) — 5 byte perintah, TANPA byte terminator ----------------
        // Status reply = 345 byte. Frekuensi BCD mulai byte 1 (byte 0 = header).
        bool Yaesu747Poll(out long hz, out string mode)
        {
            hz = 0; mode = "";
            try { port.DiscardInBuffer(); } catch { }
            // Kirim 5 byte lalu tunggu balasan status
            WriteSlow(new byte[] { 0, 0, 0, 0, 0x10 });        // Read Operating-Status
            byte[] d = ReadUpTo(Ft747StatusLen, 2500);
            // ReadUpTo may stop short after 300 ms of silence. At least 25 bytes are needed so the
            // mode offset exists.
            if (d.Length <= Ft747ModeOffset) return false;
            hz = FromBcdBE(d, 1, 5);
            // The three decodings are tried in order, and the first that lands within 100 kHz to
            // 60 MHz is kept.
            if (hz < 100000 || hz > 60000000) hz = FromBcdBE(d, 1, 4) * 10;   // jaga2 kalau ada byte berubah
            if (hz < 100000 || hz > 60000000) hz = FromBcdBE(d, 2, 4) * 10;
            if (hz < 100000 || hz > 60000000) { hz = 0; return false; }
            mode = Yaesu747Mode(d[Ft747ModeOffset]);
            return true;
        }

        static string Yaesu747Mode(byte b)
        {
            // The highest set bit wins, so 0x18 reads as LSB.
            if ((b & 0x10) != 0) return "LSB";
            if ((b & 0x08) != 0) return "USB";
            if ((b & 0x04) != 0) return "CW";
            if ((b & 0x02) != 0) return "AM";
            if ((b & 0x01) != 0) return "FM";
            return "MODE-" + b.ToString("X2");
        }

        // FT-747 CAT-2: byte yang datang terlalu rapat bisa tidak diterima → kirim satu per satu dgn jeda.
        public static int Ft747ByteDelayMs = 5;

        void WriteSlow(byte[] b)
        {
            for (int i = 0; i < b.Length; i++)
            {
                port.Write(b, i, 1);
                if (i < b.Length - 1 && Ft747ByteDelayMs > 0) Thread.Sleep(Ft747ByteDelayMs);
            }
        }

        // Baca sampai n byte terkumpul atau timeout.
        // Kalau radio diam >300 ms setelah ada data, pakai apa adanya.
        byte[] ReadUpTo(int count, int timeoutMs)
        {
            var buf = new List<byte>();
            var sw = Stopwatch.StartNew();
            var idle = Stopwatch.StartNew();
            var tmp = new byte[512];
            while (buf.Count < count && sw.ElapsedMilliseconds < timeoutMs)
            {
                int n = port.BytesToRead;
                if (n <= 0)
                {
                    // The idle break needs some data first. If nothing ever arrives, the full
                    // timeout runs.
                    if (buf.Count > 0 && idle.ElapsedMilliseconds > 300) break;   // data sudah berhenti: cukup
                    Thread.Sleep(10); continue;
                }
                // Capped by the 512-byte buffer and the remaining count, so no more than count
                // bytes are ever taken.
                int got = port.Read(tmp, 0, Math.Min(n, Math.Min(tmp.Length, count - buf.Count)));
                for (int i = 0; i < got; i++) buf.Add(tmp[i]);
                idle.Restart();
            }
            // Kept for Diagnosa in the test message.
            lastRx = buf.ToArray();
            return lastRx;
        }

        // Ringkasan data yang diterima (kosong / nyangkut) untuk pesan uji.
        static string Diagnosa(byte[] rx)
        {
            if (rx == null) return "";
            if (rx.Length == 0) return "Tidak ada 1 byte pun yang diterima dari radio.";
            var hex = new StringBuilder();
            // At most 16 bytes are shown, followed by "..." when more arrived.
            for (int i = 0; i < rx.Length && i < 16; i++) hex.Append(rx[i].ToString("X2")).Append(' ');
            if (rx.Length > 16) hex.Append("...");
            return "Diterima " + rx.Length + " byte: " + hex.ToString().Trim() + " (data ada tapi tidak bisa dibaca).";
        }

        // Baca TEPAT count byte (atau null jika timeout) — untuk balasan biner CAT-5.
        byte[] lastRx;
        byte[] ReadExact(int count, int timeoutMs)
        {
            var buf = new byte[count];
            int got = 0;
            var sw = Stopwatch.StartNew();
            while (got < count && sw.ElapsedMilliseconds < timeoutMs)
            {
                int n = port.BytesToRead;
                if (n <= 0) { Thread.Sleep(10); continue; }
                got += port.Read(buf, got, Math.Min(count - got, n));
            }
            // Partial data is recorded even on timeout, for Diagnosa.
            lastRx = new byte[got];
            Array.Copy(buf, lastRx, got);
            if (got != count) return null;
            return buf;
        }

        string ReadAvailableAscii()
        {
            int n = port.BytesToRead;
            if (n <= 0) return "";
            var tmp = new byte[n];
            int got = port.Read(tmp, 0, n);
            return Encoding.ASCII.GetString(tmp, 0, got);
        }

        void WriteAscii(string s) { var b = Encoding.ASCII.GetBytes(s); port.Write(b, 0, b.Length); }
        void WriteBytes(byte[] b) { port.Write(b, 0, b.Length); }

        // ---------------- konversi frekuensi ----------------
        public static long FromBcdLE(byte[] b, int start, int len)
        {
            long v = 0, mult = 1;
            for (int i = 0; i < len; i++)
            {
                byte c = b[start + i];
                // For example, 00 40 07 14 00 decodes to 14,074,000.
                v += ((c & 0x0F) + 10 * (c >> 4)) * mult;
                mult *= 100;
            }
            return v;
        }

        public static byte[] ToBcdLE(long v, int len)
        {
            var r = new byte[len];
            for (int i = 0; i < len; i++)
            {
                // Only the lowest 2×len digits are kept. With len 4, anything above 99,999,999 is
                // cut off.
                int two = (int)(v % 100);
                r[i] = (byte)(((two / 10) << 4) | (two % 10));
                v /= 100;
            }
            return r;
        }

        // BCD big-endian: byte pertama = dua digit paling tinggi
        public static long FromBcdBE(byte[] b, int start, int len)
        {
            long v = 0;
            for (int i = 0; i < len; i++)
            {
                byte c = b[start + i];
                // For example, 01 40 74 00 decodes to 1,407,400.
                v = v * 100 + ((c >> 4) & 0x0F) * 10 + (c & 0x0F);
            }
            return v;
        }

        public static byte[] ToBcdBE(long v, int len)
        {
            var r = ToBcdLE(v, len);     // LE lalu balik = BE
            Array.Reverse(r);
            return r;
        }

        // Petakan mode radio ke mode logger. Mengembalikan null kalau tidak dikenal
        // (biarkan mode logger tetap). USB/LSB → SSB kecuali logger
        // sedang FT8/FT4/PSK31 (mode digital dibiarkan).
        public static string ToLoggerMode(string radioMode, string currentLoggerMode)
        {
            // Returning null leaves the logger mode as it is. That covers DATA modes, WFM, DV and
            // MODE-xx.
            switch (radioMode)
            {
                case "USB":
                case "LSB":
                    // The match is exact and case-sensitive.
                    if (currentLoggerMode == "FT8" || currentLoggerMode == "FT4" || currentLoggerMode == "PSK31") return null;
                    return "SSB";
                case "CW":
                case "CW-R":
                    return "CW";
                case "RTTY":
                case "RTTY-R":
                    return "RTTY";
                case "FM":
                    return "FM";
                case "AM":
                    return "AM";
                default:
                    return null;
            }
        }
    }
}
