using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace SelbeNix
{
    /// <summary>
    /// Keyer Morse: teks dikirim di thread latar lewat jalur DTR/RTS (fungsi CW, PTT, ON, NONE).
    /// dit = 1200 / WPM ms, dah = 3 dit; jeda 1 dit antar elemen, 3 antar huruf, 7 antar kata.
    /// </summary>
    public class CwKeyer : IDisposable
    {
        static readonly Dictionary<char, string> Morse = new Dictionary<char, string>
        {
            {'A', ".-"}, {'B', "-..."}, {'C', "-.-."}, {'D', "-.."}, {'E', "."}, {'F', "..-."},
            {'G', "--."}, {'H', "...."}, {'I', ".."}, {'J', ".---"}, {'K', "-.-"}, {'L', ".-.."},
            {'M', "--"}, {'N', "-."}, {'O', "---"}, {'P', ".--."}, {'Q', "--.-"}, {'R', ".-."},
            {'S', "..."}, {'T', "-"}, {'U', "..-"}, {'V', "...-"}, {'W', ".--"}, {'X', "-..-"},
            {'Y', "-.--"}, {'Z', "--.."},
            {'0', "-----"}, {'1', ".----"}, {'2', "..---"}, {'3', "...--"}, {'4', "....-"},
            {'5', "....."}, {'6', "-...."}, {'7', "--..."}, {'8', "---.."}, {'9', "----."},
            {'/', "-..-."}, {'?', "..--.."}, {'.', ".-.-.-"}, {',', "--..--"}, {'=', "-...-"},
            {'+', ".-.-."}, {'-', "-....-"}
        };

        readonly CwSettings cfg;
        readonly IKeyLines lines;
        readonly Queue<string> queue = new Queue<string>();
        readonly object locker = new object();
        readonly AutoResetEvent hasWork = new AutoResetEvent(false);
        readonly ManualResetEvent abort = new ManualResetEvent(false);
        Thread thread;
        volatile bool running, sending;
        int wpm;

        /// <summary>(sibuk, teks): true saat teks mulai dikirim, false saat selesai atau dihentikan.</summary>
        public event Action<bool, string> SendingChanged;

        public CwKeyer(CwSettings settings, IKeyLines keyLines)
        {
            cfg = settings;
            lines = keyLines;
            Wpm = settings.Wpm;
        }

        public int Wpm
        {
            get { return wpm; }
            set { wpm = Math.Max(5, Math.Min(60, value)); }
        }

        public bool Busy { get { lock (locker) return sending || queue.Count > 0; } }
        public bool Ready { get { return lines.Ready; } }

        public void Start()
        {
            if (running) return;
            running = true;
            Line(CwLineFunc.AlwaysOn, true);
            thread = new Thread(Loop);
            thread.IsBackground = true;
            thread.Name = "CW";
            thread.Start();
        }

        public void Send(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            lock (locker) queue.Enqueue(text);
            hasWork.Set();
        }

        /// <summary>Stops at once: the queue is emptied and key and PTT are released.</summary>
        public void Abort()
        {
            lock (locker)
            {
                queue.Clear();
                if (sending) abort.Set();
            }
        }

        public void Dispose()
        {
            Abort();
            running = false;
            hasWork.Set();
            if (thread != null && thread.IsAlive) thread.Join(2000);
            thread = null;
            try
            {
                Line(CwLineFunc.Cw, false);
                Line(CwLineFunc.Ptt, false);
                Line(CwLineFunc.AlwaysOn, false);
            }
            catch { }
            lines.Close();
        }

        /// <summary>
        /// Macro text: * = my call, ! = the other call, # = the number (leading zeros sent as T
        /// when cutZero, 001 → TT1). The result is upper case.
        /// </summary>
        public static string Expand(string text, string myCall, string call, string nr, bool cutZero)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string n = nr ?? "";
            if (cutZero)
            {
                int z = 0;
                while (z < n.Length && n[z] == '0') z++;
                n = new string('T', z) + n.Substring(z);
            }
            var sb = new StringBuilder();
            foreach (char c in text)
            {
                if (c == '*') sb.Append(myCall);
                else if (c == '!') sb.Append(call);
                else if (c == '#') sb.Append(n);
                else sb.Append(c);
            }
            return sb.ToString().ToUpperInvariant();
        }

        void Line(string func, bool on)
        {
            if (cfg.Dtr == func) lines.SetDtr(on);
            if (cfg.Rts == func) lines.SetRts(on);
        }

        void Loop()
        {
            while (running)
            {
                string text = null;
                lock (locker)
                {
                    if (queue.Count > 0)
                    {
                        text = queue.Dequeue();
                        sending = true;
                        abort.Reset();
                    }
                }
                if (text == null) { hasWork.WaitOne(200); continue; }
                Raise(true, text);
                try { Key(text); }
                catch { }
                finally
                {
                    try { Line(CwLineFunc.Cw, false); Line(CwLineFunc.Ptt, false); } catch { }
                    lock (locker) sending = false;
                    Raise(false, text);
                }
            }
        }

        /// <summary>Sends one text; returns early when aborted.</summary>
        void Key(string text)
        {
            bool first = true;
            int gap = 0;   // pending gap in dits, slept before the next element only
            foreach (char ch in text.ToUpperInvariant())
            {
                if (ch == ' ') { if (!first) gap = 7; continue; }
                string code;
                if (!Morse.TryGetValue(ch, out code)) continue;
                foreach (char el in code)
                {
                    if (first)
                    {
                        Line(CwLineFunc.Ptt, true);
                        if (Wait(cfg.PttDelayMs)) return;
                        first = false;
                    }
                    else if (Wait(gap * Dit)) return;
                    Line(CwLineFunc.Cw, true);
                    bool stop = Wait((el == '-' ? 3 : 1) * Dit);
                    Line(CwLineFunc.Cw, false);
                    if (stop) return;
                    gap = 1;
                }
                gap = 3;
            }
        }

        int Dit { get { return 1200 / wpm; } }

        /// <summary>Waits ms; true when aborted meanwhile.</summary>
        bool Wait(int ms) { return abort.WaitOne(Math.Max(0, ms)); }

        void Raise(bool busy, string text)
        {
            var h = SendingChanged;
            if (h != null) h(busy, text);
        }
    }
}
