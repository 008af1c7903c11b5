using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace JalteTec.RustPlus
{
    /// <summary>
    /// The different ways of pointing at a Steam account. Nothing here needs network access or a Steam API key:
    /// numeric IDs and the Steam2/Steam3 encodings are plain arithmetic, and profile links and vanity names are
    /// only recognised, not resolved.
    /// </summary>
    public static class SteamIds
    {
        /// <summary>Smallest and largest SteamID64 of an individual account (universe 1, instance 1).</summary>
        public const ulong MinId64 = 76561197960265729UL;
        public const ulong MaxId64 = 76561202255233023UL;
        /// <summary>
        /// Base is the SteamID64 of account 0; account N is Base + N, so MinId64 is Base + 1.
        /// </summary>
        private const ulong Base = 76561197960265728UL;

        private static readonly Regex Steam2Re = new Regex(
            @"^STEAM_[0-5]:([01]):(\d{1,10})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex Steam3Re = new Regex(
            @"^\[?U:1:(\d{1,10})\]?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>Custom vanity names: letters, digits, underscore, hyphen, 2–32 characters.</summary>
        private static readonly Regex VanityRe = new Regex(
            @"^[A-Za-z0-9_\-]{2,32}$", RegexOptions.CultureInvariant);

        public static bool IsId64(string s)
        {
            if (s == null || s.Length != 17) return false;
            // Digit check first because NumberStyles.None still accepts some input a plain digit
            // scan rejects, and the length must be exactly 17.
            for (int i = 0; i < 17; i++) if (s[i] < '0' || s[i] > '9') return false;
            ulong v;
            if (!ulong.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out v)) return false;
            return v >= MinId64 && v <= MaxId64;
        }

        /// <summary>"STEAM_0:0:111317290" → SteamID64.</summary>
        public static string FromSteam2(string s)
        {
            if (s == null) return null;
            Match m = Steam2Re.Match(s.Trim());
            if (!m.Success) return null;
            // In Steam2 the middle field is the low bit and the last is the account number halved:
            // STEAM_0:1:5 gives Base + 5*2 + 1 = 76561197960265739.
            ulong y = m.Groups[1].Value == "1" ? 1UL : 0UL;
            ulong accountId;
            if (!ulong.TryParse(m.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out accountId)) return null;
            // Limiting to int.MaxValue keeps accountId*2+1 within the 32-bit account range before
            // the range check.
            if (accountId > (ulong)int.MaxValue) return null;
            string id64 = (Base + accountId * 2UL + y).ToString(CultureInfo.InvariantCulture);
            return IsId64(id64) ? id64 : null;
        }

        /// <summary>"[U:1:111317291]" → SteamID64.</summary>
        public static string FromSteam3(string s)
        {
            if (s == null) return null;
            string t = s.Trim();
            Match m = Steam3Re.Match(t);
            if (!m.Success) return null;
            // "U:1:555[" or "U:1:555]" is not an ID at all — require both brackets or none.
            if (t.StartsWith("[", StringComparison.Ordinal) != t.EndsWith("]", StringComparison.Ordinal)) return null;
            ulong accountId;
            if (!ulong.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out accountId)) return null;
            // Account 0 is not an individual account; values above uint.MaxValue would fall past
            // MaxId64.
            if (accountId == 0 || accountId > uint.MaxValue) return null;
            string id64 = (Base + accountId).ToString(CultureInfo.InvariantCulture);
            return IsId64(id64) ? id64 : null;
        }

        /// <summary>
        /// Figures out what a single token means. Accepts raw IDs in any of the three encodings, profile URLs
        /// ("steamcommunity.com/id/name", "/profiles/7656…"), "id/name", "profiles/7656…" and bare vanity names.
        /// </summary>
        public static SteamInput Parse(string text)
        {
            SteamInput r = new SteamInput();
            r.Raw = text;
            r.Kind = SteamInputKind.Invalid;
            if (text == null) return r;

            // Strips surrounding quotes and angle or guillemet brackets that often come with a
            // pasted link.
            string t = text.Trim().Trim('"', '\'', '<', '>', '«', '»').Trim();
            // Over-long input is rejected before any regex or URL handling runs.
            if (t.Length == 0 || t.Length > 300) return r;

            // Steam2/Steam3 forms are tried first because their colons and brackets would
            // otherwise be read as path or vanity text.
            string numeric = FromSteam2(t) ?? FromSteam3(t);
            if (numeric != null) return Id(r, numeric);

            // Strip scheme, www., query/fragment — keep the path.
            if (t.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) t = t.Substring(8);
            else if (t.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) t = t.Substring(7);
            int q = t.IndexOfAny(new[] { '?', '#' });
            if (q >= 0) t = t.Substring(0, q);
            if (t.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) t = t.Substring(4);

            bool fromProfileUrl = false;
            if (t.StartsWith("steamcommunity.com/", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "steamcommunity.com", StringComparison.OrdinalIgnoreCase))
            {
                // 18 is the length of "steamcommunity.com", leaving the path with its leading
                // slash, or empty for the bare host.
                t = t.Substring(18);
                fromProfileUrl = true;
            }

            string[] parts = t.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return r;
            // A path that still looks like another site ("example.com/…") is not ours.
            if (!fromProfileUrl && parts[0].IndexOf('.') >= 0) return r;

            string head = parts[0].ToLowerInvariant();
            if ((head == "profiles" || head == "id") && parts.Length >= 2)
            {
                // Percent-decoding lets links copied with escaped characters still match.
                string value = Uri.UnescapeDataString(parts[1]).Trim();
                if (head == "profiles")
                {
                    if (IsId64(value)) return Id(r, value);
                    string via64 = FromSteam3(value);
                    // A /profiles/ value that is neither a SteamID64 nor a Steam3 ID gives
                    // Invalid, not a vanity name.
                    return via64 != null ? Id(r, via64) : r;
                }
                if (!VanityRe.IsMatch(value)) return r;
                r.Kind = SteamInputKind.Vanity;
                r.Value = value;
                return r;
            }

            // A bare token. A long digit string counts only when it is a valid SteamID64; anything else is
            // taken as a vanity name if it looks like one.
            if (fromProfileUrl || parts.Length != 1) return r;
            string token = parts[0];
            bool allDigits = true;
            foreach (char c in token) if (c < '0' || c > '9') { allDigits = false; break; }
            // Long digit strings that fail the range check are rejected instead of being taken as
            // vanity names.
            if (allDigits && token.Length >= 15)
                return IsId64(token) ? Id(r, token) : r;
            if (!VanityRe.IsMatch(token)) return r;
            r.Kind = SteamInputKind.Vanity;
            r.Value = token;
            return r;
        }

        private static SteamInput Id(SteamInput r, string id)
        {
            r.Kind = SteamInputKind.Id64;
            r.Value = id;
            return r;
        }

        /// <summary>Splits a free-form list (newlines, commas, spaces, semicolons) into tokens without empties.</summary>
        public static string[] Split(string text)
        {
            if (string.IsNullOrEmpty(text)) return new string[0];
            // The non-breaking space is a separator so lists pasted from web pages split
            // correctly.
            string[] parts = text.Split(new[] { ' ', '\t', '\r', '\n', ',', ';', '|', '\u00A0' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> list = new List<string>();
            foreach (string p in parts) { string x = p.Trim(); if (x.Length > 0) list.Add(x); }
            return list.ToArray();
        }
    }

    public sealed class SteamInput
    {
        public SteamInputKind Kind;
        /// <summary>SteamID64 for <see cref="SteamInputKind.Id64"/>, the vanity name for <see cref="SteamInputKind.Vanity"/>.</summary>
        public string Value;
        public string Raw;
    }
}
