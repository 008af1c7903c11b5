/*
 * Turns Steam community profile XML and Steam Web API JSON into PlayerObservation records, along
 * with the small helpers both paths share. TrackerUtil supplies time conversion, number and IPv4
 * parsing, text redaction and tolerant JSON lookups. MiniXml builds a MiniXmlNode tree, which
 * SteamXml.ParseProfile reads into a SteamXmlProfile; SteamApi reads summaries, vanity lookups,
 * stats, owned games and ban records from JSON. PlayerObservation.FromXml and FromSummary fold
 * either source into one shape, mapping the XML online state onto persona-state numbers so that
 * MapStatus yields the same status words for both. Most failures come back as null, MinValue, -1
 * or an Ok=false record rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace JalteTec.RustPlus
{
    // ------------------------------------------------------------------
    // Маленький разбор Steam XML. Это не универсальный XML-парсер:
    // атрибуты пропускаются, текст внутри — либо обычный,
    // либо завёрнут в CDATA.
    // ------------------------------------------------------------------

    public static class TrackerUtil
    {
        /// <summary>
        /// The Unix epoch in UTC; UnixToUtc and UtcToUnix both measure from it.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly Regex UrlQueryRe = new Regex(@"(https?://[^\s?#""'<>]*)[?#][^\s""'<>]*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches key=, access_token= and token= anywhere, ending at &amp;, whitespace or a quote.
        /// The \b stops a match inside a longer word such as "monkey=", because there is no word
        /// boundary between "n" and "k".
        /// </summary>
        private static readonly Regex ParamRe = new Regex(@"\b(key|access_token|token)=[^&\s""'<>]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Accepts only dotted IPv4 with a port. The pattern allows octets up to 999 and ports up
        /// to 99999, so NormalizeAddress checks the real ranges itself.
        /// </summary>
        private static readonly Regex AddrRe = new Regex(@"^(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3}):(\d{1,5})$", RegexOptions.CultureInvariant);

        public static DateTime UnixToUtc(double seconds)
        {
            // NaN, zero, negative values and values above the fixed upper limit all give MinValue,
            // which the rest of the code treats as "unknown". UtcToUnix maps MinValue back to 0.
            if (double.IsNaN(seconds) || seconds <= 0 || seconds > 253402300799d) return DateTime.MinValue;
            // Fractions are floored: 1.9 seconds gives one second past the epoch.
            return Epoch.AddSeconds(Math.Floor(seconds));
        }

        public static long UtcToUnix(DateTime utc)
        {
            // Inverse of UnixToUtc's "unknown": MinValue becomes 0, and UnixToUtc(0) gives
            // MinValue again, so the sentinel survives a round trip.
            if (utc == DateTime.MinValue) return 0;
            // Floor rounds toward negative infinity, so a time half a second before the epoch
            // gives -1. The DateTime Kind is not checked; the value is taken as UTC.
            return (long)Math.Floor((utc - Epoch).TotalSeconds);
        }

        public static DateTime ParseIsoUtc(string s)
        {
            // Null or empty input gives MinValue, the same "unknown" value UnixToUtc uses.
            if (string.IsNullOrEmpty(s)) return DateTime.MinValue;
            DateTime dt;
            // AssumeUniversal reads a string with no offset as UTC, and AdjustToUniversal converts
            // one that has an offset. For example, 03:00 with +03:00 becomes 00:00 UTC.
            if (DateTime.TryParse(s.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt))
                return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            return DateTime.MinValue;
        }

        // "46 311.4" / "46,311.4" — время бывает записано с разделителем разрядов.
        public static double ParseHours(string s)
        {
            // -1 means "unknown", which matches the -1 defaults of the Rust hours fields in
            // SteamXmlProfile.
            if (string.IsNullOrEmpty(s)) return -1;
            // Commas, spaces and no-break spaces are removed before parsing, so "46,311.4" and "46
            // 311.4" both become 46311.4.
            string t = s.Replace(",", "").Replace(" ", "").Replace("\u00A0", "").Trim();
            double v;
            if (t.Length == 0 || !double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return -1;
            // Negative results and NaN are rejected, so any valid return is zero or more.
            if (double.IsNaN(v) || v < 0) return -1;
            return v;
        }

        // Канонический вид адреса IPv4: октеты и порт без ведущих нулей.
        // null — не корректный адрес. Имена не принимаются, адрес 0.0.0.0
        // и порт 0 тоже.
        public static string NormalizeAddress(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            Match m = AddrRe.Match(s.Trim());
            if (!m.Success) return null;
            int sum = 0;
            for (int i = 1; i <= 4; i++)
            {
                // Each group has at most three digits, so int.Parse cannot overflow here; the
                // range check follows.
                int o = int.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
                if (o > 255) return null;
                sum += o;
            }
            // The port group has at most five digits (up to 99999), so the 1..65535 check below is
            // needed.
            int port = int.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture);
            if (sum == 0 || port <= 0 || port > 65535) return null;
            return int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) + "." +
                   int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) + "." +
                   int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) + "." +
                   int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture) + ":" +
                   port.ToString(CultureInfo.InvariantCulture);
        }

        public static bool SplitAddress(string addr, out string ip, out int port)
        {
            // The outputs are reset first, so on failure the caller gets ip null and port 0.
            ip = null;
            port = 0;
            string n = NormalizeAddress(addr);
            if (n == null) return false;
            // A normalized address contains exactly one colon, so this split always yields a
            // dotted IP and a numeric port.
            int c = n.LastIndexOf(':');
            ip = n.Substring(0, c);
            port = int.Parse(n.Substring(c + 1), CultureInfo.InvariantCulture);
            return true;
        }

        // Чистит произвольную строку (тело ответа, стек исключения) от ключей и секретов.
        // Ключи Steam в URL: key=XXXX. Секреты — прямые вхождения подстроки ключа
        // либо его URL-кодированная форма.
        public static string Scrub(string text, params string[] secrets)
        {
            // Null or empty text is returned unchanged.
            if (string.IsNullOrEmpty(text)) return text;
            // URL queries are stripped first. ParamRe then masks only the assignments that remain
            // outside URLs, and the explicit secrets are masked last.
            string r = UrlQueryRe.Replace(text, "$1");
            r = ParamRe.Replace(r, "$1=***");
            if (secrets != null)
            {
                foreach (string s in secrets)
                {
                    // Secrets shorter than four characters after trimming are skipped, so tiny
                    // values do not mask ordinary text.
                    if (string.IsNullOrEmpty(s) || s.Trim().Length < 4) continue;
                    string k = s.Trim();
                    int i;
                    // Matching ignores case and replaces every occurrence. Each replacement
                    // shortens r by at least one character (the key is 4+ characters, "***" is 3),
                    // so the loop ends even if a replacement joins its neighbours into a new
                    // match.
                    while ((i = r.IndexOf(k, StringComparison.OrdinalIgnoreCase)) >= 0)
                        r = r.Substring(0, i) + "***" + r.Substring(i + k.Length);
                    // The URL-encoded form is masked too, for secrets with characters that
                    // Uri.EscapeDataString changes; the enc != k check skips a redundant second
                    // pass.
                    string enc = Uri.EscapeDataString(k);
                    if (enc != k)
                        while ((i = r.IndexOf(enc, StringComparison.OrdinalIgnoreCase)) >= 0)
                            r = r.Substring(0, i) + "***" + r.Substring(i + enc.Length);
                }
            }
            return r;
        }

        // --- JSON-помощники с безопасными значениями по умолчанию ---

        public static double JNum(Dictionary<string, object> d, string key, double def)
        {
            object o;
            // A null dictionary, null key, absent key or null value all give def.
            if (d == null || key == null || !d.TryGetValue(key, out o) || o == null) return def;
            // Only a boxed double is read as a number. A bool becomes 1 or 0, and a string is
            // parsed with the invariant culture ("3.5" gives 3.5). Any other type gives def.
            if (o is double) return (double)o;
            if (o is bool) return (bool)o ? 1 : 0;
            var s = o as string;
            double v;
            if (s != null && double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
            return def;
        }

        // Значение вне диапазона int даёт значение по умолчанию.
        public static int JInt(Dictionary<string, object> d, string key, int def)
        {
            // NaN as the inner default lets a missing value be told apart from a real 0.
            double v = JNum(d, key, double.NaN);
            // The range check comes before the cast. Inside the range, the cast truncates toward
            // zero: 3.9 gives 3 and -1.5 gives -1.
            if (double.IsNaN(v) || double.IsInfinity(v) || v > int.MaxValue || v < int.MinValue) return def;
            return (int)v;
        }

        public static bool JBool(Dictionary<string, object> d, string key)
        {
            object o;
            // A null dictionary, absent key or null value is false.
            if (d == null || !d.TryGetValue(key, out o) || o == null) return false;
            if (o is bool) return (bool)o;
            var s = o as string;
            // For strings, only "1" or "true" in any case count as true, so "yes" is false.
            if (s != null) return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            // Other types go through JNum: a double 2 gives true, and an unparseable value gives
            // the default 0, so false.
            return JNum(d, key, 0) != 0;
        }

        public static string JStr(Dictionary<string, object> d, string key)
        {
            string s = Json.GetString(d, key);
            // An empty string is reported as null too, so callers can use ?? fallbacks, as the
            // avatar lookups do.
            return (s == null || s.Length == 0) ? null : s;
        }

        public static List<object> JArr(Dictionary<string, object> d, string key)
        {
            object o;
            if (d == null || !d.TryGetValue(key, out o)) return null;
            // A value that is present but not a list gives null, the same as an absent key.
            return o as List<object>;
        }

        // Не-JSON (HTML-заглушка, мусор) -> null, не исключение.
        public static Dictionary<string, object> TryParseObject(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            // Any parser exception becomes null. Valid JSON whose top level is not an object, such
            // as an array, also gives null through the as cast.
            try { return Json.Parse(json) as Dictionary<string, object>; }
            catch (Exception) { return null; }
        }

        public static string Cap(string s, int max)
        {
            if (s == null) return null;
            // Strings of max characters or fewer are returned unchanged; longer ones keep their
            // first max characters.
            return s.Length <= max ? s : s.Substring(0, max);
        }
    }

    /// <summary>
    /// One parsed element, with children in document order. Buf collects the element's direct text
    /// during parsing, and Text is filled only when MiniXml.Close pops the node, so Text stays
    /// empty until then.
    /// </summary>
    public sealed class MiniXmlNode
    {
        public string Name = string.Empty;
        public string Text = string.Empty;
        public List<MiniXmlNode> Children = new List<MiniXmlNode>();
        internal System.Text.StringBuilder Buf = new System.Text.StringBuilder();

        public MiniXmlNode Child(string name)
        {
            // Returns the first child whose name matches exactly (case-sensitive); later children
            // with the same name are never returned.
            foreach (var c in Children) if (c.Name == name) return c;
            return null;
        }

        /// <summary>
        /// Keeps the text exactly as decoded, surrounding whitespace included. ParseProfile uses it
        /// for the display name.
        /// </summary>
        public string ChildRaw(string name)
        {
            var c = Child(name);
            return c == null ? null : c.Text;
        }

        /// <summary>
        /// Trims the text and reports blank text as null, so absent and empty tags look the same to
        /// callers.
        /// </summary>
        public string ChildText(string name)
        {
            var c = Child(name);
            if (c == null) return null;
            string t = c.Text.Trim();
            return t.Length == 0 ? null : t;
        }
    }

    public static class MiniXml
    {
        // Намеренно терпимый разбор: закрывающих тегов может не хватать —
        // всё равно достаём известные поля. Атрибуты пропускаются,
        // регистр учитывается.
        public static MiniXmlNode Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            MiniXmlNode root = null;
            // Open elements, innermost last. Text always goes to the last entry.
            var stack = new List<MiniXmlNode>();
            int i = 0, n = s.Length;
            while (i < n)
            {
                // A text run up to the next '<' is entity-decoded and added to the innermost open
                // element. Text outside any element is dropped.
                if (s[i] != '<')
                {
                    int lt = s.IndexOf('<', i);
                    if (lt < 0) lt = n;
                    if (stack.Count > 0)
                        stack[stack.Count - 1].Buf.Append(DecodeEntities(s.Substring(i, lt - i)));
                    i = lt;
                    continue;
                }
                // CDATA content is added raw, with no entity decoding. An unterminated CDATA takes
                // the rest of the input, and Math.Min keeps i at n in that case.
                if (String.CompareOrdinal(s, i, "<![CDATA[", 0, 9) == 0)
                {
                    int end = s.IndexOf("]]>", i + 9, StringComparison.Ordinal);
                    if (end < 0) end = n;
                    if (stack.Count > 0)
                        stack[stack.Count - 1].Buf.Append(s, i + 9, end - (i + 9));
                    i = Math.Min(n, end + 3);
                    continue;
                }
                // The CDATA and comment checks must come before the general "<!" branch, because
                // both also start with "<!".
                if (String.CompareOrdinal(s, i, "<!--", 0, 4) == 0)
                {
                    int end = s.IndexOf("-->", i + 4, StringComparison.Ordinal);
                    i = end < 0 ? n : end + 3;
                    continue;
                }
                if (String.CompareOrdinal(s, i, "<?", 0, 2) == 0)
                {
                    // A processing instruction such as the XML declaration is skipped up to "?>".
                    int end = s.IndexOf("?>", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? n : end + 2;
                    continue;
                }
                if (String.CompareOrdinal(s, i, "<!", 0, 2) == 0)
                {
                    // Other declarations, such as a DOCTYPE, are skipped up to the first '>'.
                    int end = s.IndexOf('>', i + 2);
                    i = end < 0 ? n : end + 1;
                    continue;
                }
                // For a closing tag, the stack is searched from the innermost entry for the same
                // name. That element and everything opened inside it are closed, so "<a><b>x</a>"
                // closes both b and a. A closing tag with no open match is ignored.
                if (i + 1 < n && s[i + 1] == '/')
                {
                    int gt = s.IndexOf('>', i + 2);
                    if (gt < 0) gt = n;
                    var closeName = s.Substring(i + 2, gt - (i + 2)).Trim();
                    int k = stack.Count - 1;
                    while (k >= 0 && stack[k].Name != closeName) k--;
                    if (k >= 0)
                        while (stack.Count > k) Close(stack);
                    i = Math.Min(n, gt + 1);
                    continue;
                }
                // The tag name ends at whitespace, '>' or '/'.
                int p = i + 1;
                while (p < n && !char.IsWhiteSpace(s[p]) && s[p] != '>' && s[p] != '/') p++;
                var name = s.Substring(i + 1, p - (i + 1));
                char quote = '\0';
                // Attributes are skipped. Quote tracking keeps a '>' inside a quoted value from
                // ending the tag early.
                while (p < n)
                {
                    char c = s[p];
                    if (quote != '\0') { if (c == quote) quote = '\0'; }
                    else if (c == '"' || c == '\'') quote = c;
                    else if (c == '>') break;
                    p++;
                }
                // The tag is self-closing when the character before '>' is '/'. An unterminated
                // tag (p reached n) is never self-closing.
                bool selfClosing = p < n && s[p - 1] == '/';
                i = p < n ? p + 1 : n;
                // Elements with an empty name, and new elements when more than 64 are already
                // open, are dropped. Their text then goes to the innermost element that is open.
                if (name.Length == 0 || stack.Count > 64) continue;
                var node = new MiniXmlNode { Name = name };
                // Only the first top-level element becomes root. Later top-level elements are
                // still parsed but cannot be reached from root.
                if (stack.Count > 0) stack[stack.Count - 1].Children.Add(node);
                else if (root == null) root = node;
                if (!selfClosing) stack.Add(node);
            }
            while (stack.Count > 0) Close(stack);
            return root;
        }

        private static void Close(List<MiniXmlNode> stack)
        {
            var node = stack[stack.Count - 1];
            stack.RemoveAt(stack.Count - 1);
            // Freezes the collected text. Text from nested children went to those children, so
            // this holds only the element's own direct text.
            node.Text = node.Buf.ToString();
        }

        public static string DecodeEntities(string s)
        {
            // Text with no '&' comes back unchanged, and null becomes an empty string.
            if (string.IsNullOrEmpty(s) || s.IndexOf('&') < 0) return s ?? string.Empty;
            var sb = new System.Text.StringBuilder(s.Length);
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (c == '&')
                {
                    int semi = s.IndexOf(';', i + 1);
                    // The name between '&' and ';' must be 1 to 11 characters. Anything else, or
                    // an unknown name, is copied literally, so "&foo;" stays "&foo;".
                    if (semi > i + 1 && semi - i <= 12)
                    {
                        // On success the whole entity, including ';', is consumed.
                        string ent = Entity(s.Substring(i + 1, semi - i - 1));
                        if (ent != null) { sb.Append(ent); i = semi + 1; continue; }
                    }
                }
                sb.Append(c);
                i++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Resolves the five XML named entities plus nbsp, and decimal or hex character references.
        /// </summary>
        private static string Entity(string e)
        {
            switch (e)
            {
                case "amp": return "&";
                case "lt": return "<";
                case "gt": return ">";
                case "quot": return "\"";
                case "apos": return "'";
                case "nbsp": return "\u00A0";
            }
            // A bare "#" or "#x" leaves nothing to parse, so TryParse fails and the entity is kept
            // literally.
            if (e.Length > 1 && e[0] == '#')
            {
                int code;
                // NumberStyles.None accepts digits only, with no sign. "&#x41;" gives "A". code >
                // 0 excludes NUL.
                bool ok = (e[1] == 'x' || e[1] == 'X')
                    ? Int32.TryParse(e.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code)
                    : Int32.TryParse(e.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out code);
                // Суррогат — не символ; из одного суррогата ConvertFromUtf32 даст исключение.
                if (ok && code > 0 && code <= 0x10FFFF && (code < 0xD800 || code > 0xDFFF))
                    return Char.ConvertFromUtf32(code);
            }
            // Null tells DecodeEntities to keep the original text.
            return null;
        }
    }

    /// <summary>
    /// Result of SteamXml.ParseProfile. Ok is set only after the profile has been fully read;
    /// otherwise Error holds a user-facing message.
    /// </summary>
    public sealed class SteamXmlProfile
    {
        public bool Ok;
        public string Error;
        public bool NotFound;            // профиль реально не существует (а не сбой сети)
        public string SteamId64;
        public string Name;
        public int VisibilityState = -1; // 1 скрыт, 3 открыт, -1 неизвестно
        public string OnlineState;       // online / offline / in-game (нижний регистр)
        public string StateMessage;
        public string PrivacyState;      // public / privacyfriends / privacyprivate
        public string AvatarMedium;
        public string InGameServerIP;    // нормализованный host:port
        public string GameName;
        public string GameLink;
        public bool VacKnown;            // Steam сообщил vacBanned — факт, а не пробел
        public bool VacBanned;
        public DateTime MemberSinceUtc;  // UTC, 00:00
        /// <summary>
        /// Both hours fields stay -1 when no Rust row exists or its number cannot be parsed.
        /// </summary>
        public double RustHoursOnRecord = -1;
        public double RustHoursTwoWeeks = -1;

        /// <summary>
        /// Either signal is enough: a "public" privacy state or visibility 3.
        /// </summary>
        public bool ProfilePublic { get { return PrivacyState == "public" || VisibilityState == 3; } }
        public bool InGame { get { return OnlineState == "in-game"; } }
        /// <summary>
        /// Requires in-game state plus a Rust match on the game name or link.
        /// </summary>
        public bool InRust { get { return InGame && SteamXml.IsRustGame(GameName, GameLink); } }
    }

    public static class SteamXml
    {
        public const string RustAppId = "252490";

        public static bool IsRustGame(string name, string link)
        {
            // "/app/252490" must be followed by a non-digit or the end, so "/app/2524901" does not
            // match.
            if (!string.IsNullOrEmpty(link) && Regex.IsMatch(link, @"/app/252490(\D|$)")) return true;
            // As a fallback, the game name must be exactly "Rust", ignoring case and surrounding
            // whitespace.
            return name != null && string.Equals(name.Trim(), "Rust", StringComparison.OrdinalIgnoreCase);
        }

        public static SteamXmlProfile ParseProfile(string xml)
        {
            var r = new SteamXmlProfile();
            MiniXmlNode root;
            // Parser exceptions are caught, and a null root gets the generic error below.
            try { root = MiniXml.Parse(xml); } catch (Exception) { root = null; }
            if (root == null)
            {
                r.Error = "Steam прислал непонятный ответ";
                return r;
            }
            // A "response" root carries an error text. Substring checks separate a missing profile
            // (NotFound) from one that is not set up and from other failures.
            if (root.Name == "response")
            {
                string err = root.ChildText("error") ?? string.Empty;
                r.NotFound = err.IndexOf("not be found", StringComparison.OrdinalIgnoreCase) >= 0
                          || err.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0;
                r.Error = r.NotFound ? "Такого профиля нет"
                        : err.IndexOf("set up", StringComparison.OrdinalIgnoreCase) >= 0 ? "Профиль Steam ещё не настроен"
                        : "Steam не отдал профиль";
                return r;
            }
            if (root.Name != "profile")
            {
                r.Error = "Steam прислал непонятный ответ";
                return r;
            }
            // The profile is rejected unless steamID64 passes SteamIds.IsId64.
            string sid = root.ChildText("steamID64");
            if (!SteamIds.IsId64(sid))
            {
                r.Error = "Steam прислал профиль без Steam ID";
                return r;
            }
            r.SteamId64 = sid;
            // The raw text keeps spaces in the display name, and an empty name becomes null.
            string nm = root.ChildRaw("steamID");
            r.Name = string.IsNullOrEmpty(nm) ? null : nm;
            // State strings are lower-cased, because InGame and FromXml compare against lower-case
            // literals.
            r.OnlineState = Lower(root.ChildText("onlineState"));
            r.StateMessage = root.ChildText("stateMessage");
            r.PrivacyState = Lower(root.ChildText("privacyState"));
            int vis;
            // VisibilityState stays -1 when the tag is absent or not an integer.
            if (int.TryParse(root.ChildText("visibilityState") ?? string.Empty, NumberStyles.Integer, CultureInfo.InvariantCulture, out vis))
                r.VisibilityState = vis;
            // Avatar fallback order: medium, then full, then icon.
            r.AvatarMedium = root.ChildText("avatarMedium") ?? root.ChildText("avatarFull") ?? root.ChildText("avatarIcon");
            string vb = root.ChildText("vacBanned");
            // Only the literal "0" or "1" counts as known. Anything else leaves VacKnown false, so
            // an absent tag is not read as "not banned".
            if (vb == "0" || vb == "1") { r.VacKnown = true; r.VacBanned = vb == "1"; }
            // Hostnames or malformed values become null, so only canonical IPv4 host:port strings
            // are stored.
            r.InGameServerIP = TrackerUtil.NormalizeAddress(root.ChildText("inGameServerIP"));
            var gi = root.Child("inGameInfo");
            if (gi != null)
            {
                r.GameName = gi.ChildText("gameName");
                r.GameLink = gi.ChildText("gameLink");
            }
            // When the profile is in-game but gives no gameName, the text after the first
            // "<br...>" tag of the state message is used: "In-Game<br/>Rust" gives "Rust".
            if (r.InGame && string.IsNullOrEmpty(r.GameName) && r.StateMessage != null)
            {
                int brk = r.StateMessage.IndexOf("<br", StringComparison.OrdinalIgnoreCase);
                int gt = brk < 0 ? -1 : r.StateMessage.IndexOf('>', brk);
                // gt > 0 requires a closing '>', and gt + 1 < Length requires some text after it.
                if (gt > 0 && gt + 1 < r.StateMessage.Length)
                    r.GameName = r.StateMessage.Substring(gt + 1).Trim();
            }
            r.MemberSinceUtc = ParseMemberSince(root.ChildText("memberSince"));
            var most = root.Child("mostPlayedGames");
            if (most != null)
            {
                // The first mostPlayedGame row that matches Rust is used, and break ignores any
                // later ones. hoursOnRecord fills the total and hoursPlayed fills the two-week
                // figure.
                foreach (var g in most.Children)
                {
                    if (g.Name != "mostPlayedGame") continue;
                    if (!IsRustGame(g.ChildText("gameName"), g.ChildText("gameLink"))) continue;
                    r.RustHoursOnRecord = TrackerUtil.ParseHours(g.ChildText("hoursOnRecord"));
                    r.RustHoursTwoWeeks = TrackerUtil.ParseHours(g.ChildText("hoursPlayed"));
                    break;
                }
            }
            // Ok is set only here, after every earlier check has passed.
            r.Ok = true;
            return r;
        }

        private static string Lower(string s)
        {
            return s == null ? null : s.ToLowerInvariant();
        }

        // "February 13, 2013", "Nov 6, 2016", "13 February 2013".
        // Год отсутствует: "January 22". Дату без года относим к этому году,
        // а если она ещё не наступила — к прошлому.
        public static DateTime ParseMemberSince(string s)
        {
            if (string.IsNullOrEmpty(s)) return DateTime.MinValue;
            // Runs of whitespace collapse to single spaces, so "Nov  6, 2016" still matches "MMM
            // d, yyyy".
            string t = Regex.Replace(s.Trim(), "\\s+", " ");
            DateTime dt;
            // Month names are matched with the invariant (English) culture.
            string[] full = { "MMMM d, yyyy", "MMMM dd, yyyy", "MMM d, yyyy", "d MMMM, yyyy", "d MMMM yyyy", "MMMM d yyyy" };
            if (DateTime.TryParseExact(t, full, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dt))
                return DateTime.SpecifyKind(dt.Date, DateTimeKind.Utc);
            if (DateTime.TryParseExact(t, new[] { "MMMM d", "d MMMM" }, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dt))
            {
                // The current UTC year is used. If that month and day is still in the future, the
                // previous year is returned instead.
                var near = new DateTime(DateTime.UtcNow.Year, dt.Month, dt.Day, 0, 0, 0, DateTimeKind.Utc);
                return near > DateTime.UtcNow ? near.AddYears(-1) : near;
            }
            // Null, empty or unmatched text gives MinValue.
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// One player summary from the JSON API. -1 marks an unknown state or visibility, and MinValue
    /// marks an unknown time.
    /// </summary>
    public sealed class SteamSummary
    {
        public string SteamId;
        public string Name;
        public string AvatarUrl;
        public string ProfileUrl;
        public int PersonaState = -1;
        public int Visibility = -1;
        public DateTime LastLogoffUtc;
        public DateTime TimeCreatedUtc;
        public string GameId;
        public string GameExtraInfo;
        public string GameServerIp;      // нормализованный host:port или null
    }

    public static class SteamApi
    {
        public static List<SteamSummary> ParseSummaries(string json)
        {
            // Null comes back when the body is not a JSON object or has no "response" object. A
            // response without a "players" array gives an empty list.
            var root = TrackerUtil.TryParseObject(json);
            var resp = Json.GetObject(root, "response");
            if (resp == null) return null;
            var result = new List<SteamSummary>();
            var players = TrackerUtil.JArr(resp, "players");
            if (players == null) return result;
            foreach (var o in players)
            {
                // Entries that are not objects, or that lack a valid Steam ID, are skipped without
                // failing the list.
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                var s = new SteamSummary();
                s.SteamId = TrackerUtil.JStr(d, "steamid");
                if (!SteamIds.IsId64(s.SteamId)) continue;
                s.Name = TrackerUtil.JStr(d, "personaname");
                // Avatar fallback order: medium, full, plain.
                s.AvatarUrl = TrackerUtil.JStr(d, "avatarmedium") ?? TrackerUtil.JStr(d, "avatarfull") ?? TrackerUtil.JStr(d, "avatar");
                s.ProfileUrl = TrackerUtil.JStr(d, "profileurl");
                s.PersonaState = TrackerUtil.JInt(d, "personastate", -1);
                s.Visibility = TrackerUtil.JInt(d, "communityvisibilitystate", -1);
                // A missing time becomes 0 through JNum, and UnixToUtc turns 0 into MinValue.
                s.LastLogoffUtc = TrackerUtil.UnixToUtc(TrackerUtil.JNum(d, "lastlogoff", 0));
                s.TimeCreatedUtc = TrackerUtil.UnixToUtc(TrackerUtil.JNum(d, "timecreated", 0));
                s.GameId = TrackerUtil.JStr(d, "gameid");
                s.GameExtraInfo = TrackerUtil.JStr(d, "gameextrainfo");
                // Normalized, so a hostname or malformed value becomes null.
                s.GameServerIp = TrackerUtil.NormalizeAddress(TrackerUtil.JStr(d, "gameserverip"));
                result.Add(s);
            }
            return result;
        }

        public static string ParseResolveVanity(string json, out bool notFound)
        {
            notFound = false;
            var resp = Json.GetObject(TrackerUtil.TryParseObject(json), "response");
            if (resp == null) return null;
            int success = TrackerUtil.JInt(resp, "success", 0);
            string id = TrackerUtil.JStr(resp, "steamid");
            // An ID is returned only when success is 1 and the ID is valid.
            if (success == 1 && SteamIds.IsId64(id)) return id;
            // notFound is true only for code 42. Other failures leave it false, so callers can
            // tell "no such name" from other errors.
            notFound = success == 42; // No match
            return null;
        }

        public static Dictionary<string, double> ParseStats(string json)
        {
            var ps = Json.GetObject(TrackerUtil.TryParseObject(json), "playerstats");
            var stats = TrackerUtil.JArr(ps, "stats");
            // A missing or empty stats array gives null, not an empty dictionary.
            if (stats == null || stats.Count == 0) return null;
            // Names are compared case-sensitively. A repeated name keeps its last value.
            var d = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var o in stats)
            {
                var row = o as Dictionary<string, object>;
                string name = TrackerUtil.JStr(row, "name");
                double v = TrackerUtil.JNum(row, "value", double.NaN);
                // Rows without a name or a numeric value are skipped. If no rows survive, the
                // result is null.
                if (name == null || double.IsNaN(v)) continue;
                d[name] = v;
            }
            return d.Count == 0 ? null : d;
        }

        public static bool ParseOwnedRust(string json, out int forever, out int twoWeeks)
        {
            // Both outputs stay -1 unless a Rust row is found.
            forever = -1;
            twoWeeks = -1;
            var r = Json.GetObject(TrackerUtil.TryParseObject(json), "response");
            var games = TrackerUtil.JArr(r, "games");
            if (games == null) return false;
            foreach (var o in games)
            {
                var g = o as Dictionary<string, object>;
                if (g == null || TrackerUtil.JInt(g, "appid", 0) != 252490) continue;
                // Negative playtimes are clamped to 0, and a missing playtime becomes 0, not -1.
                forever = Math.Max(0, TrackerUtil.JInt(g, "playtime_forever", 0));
                twoWeeks = Math.Max(0, TrackerUtil.JInt(g, "playtime_2weeks", 0));
                return true;
            }
            return false;
        }

        // Запись игрока из ответа о банах: первая с нужным Steam ID
        // (или без Steam ID вовсе).
        public static Dictionary<string, object> ParseBans(string json, string steamId)
        {
            var list = TrackerUtil.JArr(TrackerUtil.TryParseObject(json), "players");
            if (list == null) return null;
            foreach (var o in list)
            {
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                string id = TrackerUtil.JStr(d, "SteamId") ?? TrackerUtil.JStr(d, "steamid");
                // The Steam ID must match exactly (ordinal). The key is looked up as "SteamId"
                // first, then "steamid".
                if (id == null || id == steamId) return d;
            }
            return null;
        }
    }

    /// <summary>
    /// Merged view of one player from either source. Ok=false records come from Failed and carry
    /// only the ID and the error.
    /// </summary>
    public sealed class PlayerObservation
    {
        public string SteamId;
        public bool Ok;
        public string Error;
        public string Name;
        public string AvatarUrl;
        public string ProfileUrl;
        public bool ProfilePublic;
        public int PersonaState = -1;
        public bool InGame;
        public bool InRust;
        public string GameName;
        public string ServerAddress;    // канонический host:port, только если InRust
        public bool Guess;
        public string ServerName;
        public string BmServerId;
        public string ServerMap;
        public DateTime ServerWipeUtc;   // UTC или MinValue
        public DateTime LastLogoffUtc;
        public DateTime TimeCreatedUtc;
        public int ServerPlayers = -1;
        public int ServerMaxPlayers = -1;
        public int SessionSeconds = -1;
        public string Status = "unknown"; // rust, game, online, away, offline, unknown

        public static PlayerObservation Failed(string steamId, string error)
        {
            var p = new PlayerObservation();
            p.SteamId = steamId;
            p.Ok = false;
            p.Error = error;
            // Other fields keep their defaults (-1 counts, MinValue times, null strings).
            p.Status = "unknown";
            return p;
        }

        public static string MapStatus(bool inRust, bool inGame, int personaState)
        {
            // Precedence: Rust beats any other game, and any game beats persona state.
            if (inRust) return "rust";
            if (inGame) return "game";
            switch (personaState)
            {
                case 0: return "offline";
                case 1: case 2: case 5: case 6: return "online";
                case 3: case 4: return "away";
                // Persona states above 6 count as online. Negative values, including the -1
                // default, give "unknown".
                default: return personaState > 6 ? "online" : "unknown";
            }
        }

        public static PlayerObservation FromSummary(SteamSummary s)
        {
            var p = new PlayerObservation();
            p.SteamId = s.SteamId;
            p.Ok = true;
            p.Name = s.Name;
            p.AvatarUrl = s.AvatarUrl;
            p.ProfileUrl = s.ProfileUrl;
            p.PersonaState = s.PersonaState;
            // communityvisibilitystate: 1 — скрыт, 3 — открыт.
            p.ProfilePublic = s.Visibility == 3;
            // A non-empty game id or game extra info marks the player as in a game.
            p.InGame = !string.IsNullOrEmpty(s.GameId) || !string.IsNullOrEmpty(s.GameExtraInfo);
            // Rust is detected only by the game id string, not by the game's name.
            p.InRust = s.GameId == SteamXml.RustAppId;
            // The extra info text is preferred; for Rust without it, the name falls back to
            // "Rust".
            p.GameName = s.GameExtraInfo != null ? s.GameExtraInfo : (p.InRust ? "Rust" : null);
            // A server address is kept only while in Rust; otherwise it is null even if the
            // summary carried one.
            p.ServerAddress = p.InRust ? s.GameServerIp : null;
            p.LastLogoffUtc = s.LastLogoffUtc;
            p.TimeCreatedUtc = s.TimeCreatedUtc;
            p.Status = MapStatus(p.InRust, p.InGame, p.PersonaState);
            return p;
        }

        public static PlayerObservation FromXml(SteamXmlProfile x)
        {
            // A null profile gets a fixed message; a failed profile carries its own ID and Error.
            if (x == null || !x.Ok) return Failed(x == null ? null : x.SteamId64, x == null ? "нет данных" : x.Error);
            var p = new PlayerObservation();
            p.SteamId = x.SteamId64;
            p.Ok = true;
            p.Name = x.Name;
            p.AvatarUrl = x.AvatarMedium;
            p.ProfileUrl = "https://steamcommunity.com/profiles/" + x.SteamId64 + "/";
            p.ProfilePublic = x.ProfilePublic;
            p.InGame = x.InGame;
            p.InRust = x.InRust;
            // GameName is null unless in a game. Rust without a parsed name falls back to "Rust".
            p.GameName = x.InGame ? (x.GameName ?? (p.InRust ? "Rust" : null)) : null;
            p.ServerAddress = p.InRust ? x.InGameServerIP : null;
            p.TimeCreatedUtc = x.MemberSinceUtc;
            // The XML online state is translated into the JSON persona numbers so that MapStatus
            // serves both sources. An unrecognized state leaves -1, which maps to "unknown" unless
            // the player is in a game.
            if (x.OnlineState == "in-game") p.PersonaState = 1;
            else if (x.OnlineState == "offline") p.PersonaState = 0;
            else if (x.OnlineState == "online")
            {
                // Prefixes of the lower-cased state message pick away (3), snooze (4), busy (2),
                // trade (5) or play (6). Any other message means plain online (1).
                string m = (x.StateMessage ?? string.Empty).Trim().ToLowerInvariant();
                if (m.StartsWith("away", StringComparison.Ordinal)) p.PersonaState = 3;
                else if (m.StartsWith("snooze", StringComparison.Ordinal)) p.PersonaState = 4;
                else if (m.StartsWith("busy", StringComparison.Ordinal)) p.PersonaState = 2;
                else if (m.StartsWith("looking to trade", StringComparison.Ordinal)) p.PersonaState = 5;
                else if (m.StartsWith("looking to play", StringComparison.Ordinal)) p.PersonaState = 6;
                else p.PersonaState = 1;
            }
            p.Status = MapStatus(p.InRust, p.InGame, p.PersonaState);
            return p;
        }
    }

    /// <summary>
    /// Server record keyed by Id. -1 marks unknown counts and ports.
    /// </summary>
    public sealed class BmServer
    {
        public string Id;
        public string Name;
        public string Ip;
        public int Port = -1;
        public int QueryPort = -1;
        public int Players = -1;
        public int MaxPlayers = -1;
        public string Status;            // online / offline
        public string Map;
        public DateTime WipeUtc;
        public double TimePlayedSeconds = -1;
        public bool HasMeta;
        public bool MetaOnline;
        public DateTime FirstSeenUtc;
        public DateTime LastSeenUtc;

        public string Address
        {
            // Requires an IP and a positive port, and then normalizes them, so a hostname in Ip or
            // a port above 65535 gives null.
            get { return (Ip != null && Port > 0) ? TrackerUtil.NormalizeAddress(Ip + ":" + Port.ToString(CultureInfo.InvariantCulture)) : null; }
        }

        public BmServer Copy()
        {
            // A shallow copy is enough because every field is a string or a value type, so the
            // copy shares nothing that can be changed.
            return (BmServer)MemberwiseClone();
        }
    }

    /// <summary>
    /// Player record. Servers and Names start as empty lists, never null; Names pairs each name
    /// with a time.
    /// </summary>
    public sealed class BmPlayer
    {
        public string Id;
        public string Name;
        public string SteamId;
        public List<BmServer> Servers = new List<BmServer>();
        public List<KeyValuePair<string, DateTime>> Names = new List<KeyValuePair<string, DateTime>>();
    }
}
