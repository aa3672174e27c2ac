/*
 * Looks up a callsign through a configurable online service and turns the JSON or markup reply
 * into a LookupResult. OnlineAsync builds the request from AppSettings.LookupUrl, downloads the
 * body, passes it to Parse, and records the outcome in one of two shared case-insensitive
 * collections guarded by a single lock: hits go in onlineCache and misses in notFound. Parse picks
 * the matching record with FindRecord and reads fields through Get for JSON or Tag for markup,
 * each trying a list of alternative key names in priority order. Cached reads the hit cache
 * without using the network.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SelbeNix
{
    public static class CallsignLookup
    {
        /// <summary>
        /// Successful results per callsign; nothing in this class removes entries, so they last for
        /// the life of the process.
        /// </summary>
        static Dictionary<string, LookupResult> onlineCache =
            new Dictionary<string, LookupResult>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Callsigns whose reply held no usable record; OnlineAsync checks this set before any
        /// request so a miss is not fetched again.
        /// </summary>
        static HashSet<string> notFound =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly object locker = new object();

        /// <summary>
        /// Alternative field names, tried in array order by Get and Tag; the first key with a
        /// non-empty value wins.
        /// </summary>
        static readonly string[] KeyName = { "name", "nama", "fname", "operator", "op_name", "nama_operator", "op" };
        static readonly string[] KeyQth = { "kota", "city", "adr_city", "qth", "addr2", "provinsi", "location", "alamat", "address" };
        static readonly string[] KeyCountry = { "country", "negara", "dxcc_name", "land" };
        static readonly string[] KeyLoc = { "locator", "grid", "gridsquare", "grid_locator", "loc", "qth_locator" };
        static readonly string[] KeyCall = { "callsign", "call", "cs" };

        // hasil yang sudah pernah diperoleh (tanpa jaringan)
        public static LookupResult Cached(string call)
        {
            lock (locker)
            {
                LookupResult r;
                return onlineCache.TryGetValue(call, out r) ? r : null;
            }
        }

        // query ke server; null bila tidak ada
        public static async Task<LookupResult> OnlineAsync(string call)
        {
            if (string.IsNullOrEmpty(AppSettings.LookupUrl)) return null;
            // Calls shorter than 3 characters return null without a request and without being
            // recorded as not found.
            if (call.Length < 3) return null;

            lock (locker)
            {
                LookupResult r;
                if (onlineCache.TryGetValue(call, out r)) return r;
                if (notFound.Contains(call)) return null;
            }

            // {CALL} receives the callsign as passed in and {call} its lower-case form, both
            // URL-escaped; a template may use either or both.
            string url = AppSettings.LookupUrl
                .Replace("{CALL}", Uri.EscapeDataString(call))
                .Replace("{call}", Uri.EscapeDataString(call.ToLowerInvariant()));

            using (var wc = new WebClient())
            {
                wc.Encoding = System.Text.Encoding.UTF8;
                wc.Headers[HttpRequestHeader.UserAgent] = "SelbeNix/1.0";
                wc.Headers[HttpRequestHeader.Accept] = "application/json, text/plain, */*";
                if (AppSettings.LookupToken.Length > 0)
                    wc.Headers[HttpRequestHeader.Authorization] = "Bearer " + AppSettings.LookupToken;

                // The lock is not held during the download, so two lookups of the same call at
                // once may both fetch, and the later store overwrites the earlier one. A network
                // or HTTP error throws out of this method and nothing is cached.
                var body = await wc.DownloadStringTaskAsync(new Uri(url));
                var r = Parse(body, call);

                lock (locker)
                {
                    // A null parse result marks the call as not found, so later OnlineAsync calls
                    // for it return null at once.
                    if (r != null) onlineCache[call] = r; else notFound.Add(call);
                }
                return r;
            }
        }

        // ---- penguraian respon -------------------------------------------------
        public static LookupResult Parse(string body, string call)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            var t = body.Trim();

            // Bodies starting with { or [ are treated as JSON; a deserialization error yields null
            // instead of an exception.
            if (t.StartsWith("{") || t.StartsWith("["))
            {
                object root;
                try { root = new JavaScriptSerializer().DeserializeObject(t); }
                catch { return null; }

                var rec = FindRecord(root, call);
                if (rec == null) return null;

                var r = new LookupResult();
                r.Call = call;
                r.Name = Get(rec, KeyName);
                r.Qth = Get(rec, KeyQth);
                r.Country = Get(rec, KeyCountry);
                r.Locator = Get(rec, KeyLoc).ToUpperInvariant();
                r.Source = Get(rec, new[] { "source" });
                if (r.Source.Length == 0) r.Source = "online";
                // A record whose Found is false is still kept when it at least carries a country.
                if (!r.Found && r.Country.Length == 0) return null;
                return r;
            }

            // Markup replies are scanned with Tag instead of a parser, and here Found alone
            // decides whether a result is returned.
            if (t.StartsWith("<"))
            {
                var r = new LookupResult();
                r.Call = call;
                r.Name = Tag(t, KeyName);
                r.Qth = Tag(t, KeyQth);
                r.Country = Tag(t, KeyCountry);
                r.Locator = Tag(t, KeyLoc).ToUpperInvariant();
                r.Source = "online";
                return r.Found ? r : null;
            }
            return null;
        }

        // cari objek berisi field identitas (nama/kota/lokator); cocokkan callsign jika ada
        static IDictionary<string, object> FindRecord(object node, string call)
        {
            // Depth-first search: a dictionary holding a name, QTH or locator is returned when it
            // has no callsign field or its callsign matches ignoring case; otherwise its values
            // are searched in order. For YB1ABC,
            // {"data":[{"call":<other>,"name":"A"},{"call":"YB1ABC","name":"B"}]} skips the root
            // (no identity fields) and the first item (call differs), and returns the second.
            var dict = node as IDictionary<string, object>;
            if (dict != null)
            {
                object found;
                // An explicit boolean found:false ends the search of this whole subtree, nested
                // children included.
                if (dict.TryGetValue("found", out found) && found is bool && !(bool)found) return null;

                // Country is not an identity field here, so a dictionary holding only a country is
                // passed over.
                bool hasIdent = Get(dict, KeyName).Length > 0 ||
                                Get(dict, KeyQth).Length > 0 ||
                                Get(dict, KeyLoc).Length > 0;
                string c = Get(dict, KeyCall);

                if (hasIdent)
                {
                    if (c.Length == 0 || string.Equals(c, call, StringComparison.OrdinalIgnoreCase))
                        return dict;
                }
                foreach (var v in dict.Values)
                {
                    var f = FindRecord(v, call);
                    if (f != null) return f;
                }
                return null;
            }

            var arr = node as System.Collections.IEnumerable;
            // Strings are excluded because they enumerate as characters and would otherwise be
            // walked.
            if (arr != null && !(node is string))
            {
                foreach (var v in arr)
                {
                    var f = FindRecord(v, call);
                    if (f != null) return f;
                }
            }
            return null;
        }

        static string Get(IDictionary<string, object> d, string[] keys)
        {
            // Keys form the outer loop, so priority follows the key array and not the dictionary's
            // order: with KeyQth, {"city":"Bandung","kota":"Bogor"} gives Bogor. Null,
            // nested-object and blank values are skipped so the next candidate is tried.
            foreach (string k in keys)
            foreach (var kv in d)
            {
                if (!string.Equals(kv.Key, k, StringComparison.OrdinalIgnoreCase)) continue;
                if (kv.Value == null || kv.Value is IDictionary<string, object>) continue;
                string s = Convert.ToString(kv.Value).Trim();
                if (s.Length > 0) return s;
            }
            return "";
        }

        static string Tag(string xml, string[] keys)
        {
            foreach (string k in keys)
            {
                // The key is put into the pattern as it is; [^<]* matches only plain text, so an
                // element with child tags does not match. The captured text is trimmed and its
                // HTML entities are decoded.
                var m = Regex.Match(xml, "<" + k + ">([^<]*)</" + k + ">", RegexOptions.IgnoreCase);
                if (m.Success && m.Groups[1].Value.Trim().Length > 0)
                    return WebUtility.HtmlDecode(m.Groups[1].Value.Trim());
            }
            return "";
        }
    }
}
