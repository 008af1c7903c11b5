/*
 * Queries a game server over UDP with the Source query protocol and turns its answers into an
 * A2sInfo or a list of A2sPlayer rows. Query builds the request with InfoRequest or PlayerRequest
 * and resends it with each challenge that TryChallenge pulls out. ReceiveWhole hands back either
 * one datagram or fragments joined by Reassemble. The raw answer can then be read by ParseInfo or
 * ParsePlayers through the bounds-checked Cur reader, and MatchName joins a name against the
 * parsed rows. The class holds no static state, and each query opens and closes its own UdpClient.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace JalteTec.RustPlus
{
    // Steam Source Query (a2s_info + a2s_player). Responses are untrusted, so
    // every parse is bounds-checked against the datagram and returns null rather
    // than throwing; a declared count that the bytes do not deliver is kept at
    // the players actually parsed.
    public sealed class A2sInfo
    {
        public string Name;
        public string Map;
        public string Folder;
        public string Game;
        public string Version;
        public string Keywords;
        public DateTime WipeUtc;   // "born" keyword, when the server publishes one
        public int Players = -1;
        public int MaxPlayers = -1;
        /// <summary>
        /// Stays -1 when the answer ends right after the max-players byte.
        /// </summary>
        public int Bots = -1;
        public int GamePort = -1; // EDF 0x80 game port, when the server publishes it
    }

    public sealed class A2sPlayer
    {
        public int Index;
        public string Name;
        public int Score;
        public float Duration;
    }

    public static class A2S
    {
        /// <summary>
        /// True only for a datagram of at least five bytes that starts with four 0xFF bytes
        /// followed by the given kind byte; null gives false.
        /// </summary>
        private static bool Head(byte[] p, byte kind)
        {
            return p != null && p.Length >= 5 && p[0] == 0xFF && p[1] == 0xFF &&
                p[2] == 0xFF && p[3] == 0xFF && p[4] == kind;
        }

        /// <summary>
        /// Forward-only reader over one datagram: each read checks the remaining length first and
        /// returns false without moving Pos, so callers can stop at the first short field.
        /// Multi-byte numbers use BitConverter and so follow host byte order.
        /// </summary>
        private sealed class Cur
        {
            private readonly byte[] b;
            public int Pos;
            public Cur(byte[] b, int pos) { this.b = b; Pos = pos; }
            public bool Byte(out int v) { v = 0; if (Pos + 1 > b.Length) return false; v = b[Pos++]; return true; }
            public bool Int16(out int v)
            {
                v = 0;
                if (Pos + 2 > b.Length) return false;
                v = BitConverter.ToInt16(b, Pos); Pos += 2; return true;
            }
            public bool Int32(out int v) { v = 0; if (Pos + 4 > b.Length) return false; v = BitConverter.ToInt32(b, Pos); Pos += 4; return true; }
            public bool Float(out float v) { v = 0; if (Pos + 4 > b.Length) return false; v = BitConverter.ToSingle(b, Pos); Pos += 4; return true; }
            public bool Skip(int n) { if (Pos + n > b.Length) return false; Pos += n; return true; }
            /// <summary>
            /// Reads up to the next zero byte and decodes it as UTF-8; with no terminator left the
            /// read fails, so a string cut off at the datagram's end is never returned in part.
            /// </summary>
            public bool Str(out string s)
            {
                s = null;
                int z = Array.IndexOf(b, (byte)0, Pos);
                if (z < 0) return false;
                s = Encoding.UTF8.GetString(b, Pos, z - Pos);
                Pos = z + 1;
                return true;
            }
        }

        // --- request construction ---

        public static byte[] InfoRequest(byte[] challenge)
        {
            // Header bytes and kind 0x54, then the query text with its zero terminator; a 4-byte
            // challenge is appended only when one is supplied, so the first round sends none.
            List<byte> p = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, 0x54 };
            p.AddRange(Encoding.ASCII.GetBytes("Source Engine Query"));
            p.Add(0);
            if (challenge != null && challenge.Length == 4) p.AddRange(challenge);
            return p.ToArray();
        }

        public static byte[] PlayerRequest(byte[] challenge)
        {
            // Without a 4-byte challenge, bytes 5 to 8 stay 0xFF; with one, it overwrites exactly
            // those four bytes.
            byte[] p = { 0xFF, 0xFF, 0xFF, 0xFF, 0x55, 0xFF, 0xFF, 0xFF, 0xFF };
            if (challenge != null && challenge.Length == 4) Array.Copy(challenge, 0, p, 5, 4);
            return p;
        }

        // --- parsers ---

        // S2C_CHALLENGE: 'A' + 4 challenge bytes.
        public static bool TryChallenge(byte[] p, out byte[] challenge)
        {
            challenge = null;
            // Needs the 5-byte header plus four challenge bytes; any extra bytes are ignored.
            if (!Head(p, 0x41) || p.Length < 9) return false;
            challenge = new byte[4];
            Array.Copy(p, 5, challenge, 0, 4);
            return true;
        }

        // Source-format info answer ('I'); anything else returns null.
        public static A2sInfo ParseInfo(byte[] p)
        {
            if (!Head(p, 0x49)) return null;
            Cur c = new Cur(p, 5);
            A2sInfo i = new A2sInfo();
            int proto; string s;
            // The protocol byte, and the 16-bit app id below, are read only to advance the cursor
            // and are then dropped.
            if (!c.Byte(out proto)) return null;
            if (!c.Str(out s)) return null; i.Name = s;
            if (!c.Str(out s)) return null; i.Map = s;
            if (!c.Str(out s)) return null; i.Folder = s;
            if (!c.Str(out s)) return null; i.Game = s;
            int appid;
            if (!c.Int16(out appid)) return null;
            int n;
            if (!c.Byte(out n)) return null; i.Players = n;
            if (!c.Byte(out n)) return null; i.MaxPlayers = n;
            // A missing bots byte is not fatal: Bots stays -1, and the extension block below then
            // fails its first skip too.
            if (c.Byte(out n)) i.Bots = n;

            // Optional EDF: Version + EDF flags. Values declared by flags that do
            // not fit are dropped, never guessed.
            int flags;
            // Four single-byte fields are skipped before the version string; if any of the three
            // reads fails, Version stays null and no flag is examined.
            if (c.Skip(4) && c.Str(out s) && c.Byte(out flags))
            {
                i.Version = s;
                bool ok = true;
                // Int16 is signed, so the mask recovers the unsigned port: on a little-endian host
                // the bytes 0x50 0xC3 read as -15536 and become 50000. A failed read stops every
                // later flag, because their data follows in this order.
                if ((flags & 0x80) != 0) { ok = c.Int16(out n); if (ok) i.GamePort = n & 0xFFFF; }
                if (ok && (flags & 0x10) != 0) ok = c.Skip(8);
                if (ok && (flags & 0x40) != 0) ok = c.Skip(2) && c.Str(out s);
                // Keywords come last, so a failed read here leaves only Keywords null.
                if (ok && (flags & 0x20) != 0 && c.Str(out s)) i.Keywords = s;
            }

            // Keywords: "cpN" player count, "mpN" max players, "bornN" the
            // wipe timestamp in Unix seconds.
            if (!string.IsNullOrEmpty(i.Keywords))
            {
                // Keyword values override the byte counts read above, and a repeated key keeps its
                // last value. NumberStyles.None rejects signs and spaces, so "cp42" sets Players
                // to 42 while "cp-1" or "cp 42" change nothing. Counts of 100000 or more are
                // ignored.
                foreach (string k in i.Keywords.Split(','))
                {
                    string t = k.Trim();
                    long w;
                    if (t.Length > 2 && t.StartsWith("cp", StringComparison.Ordinal) &&
                        long.TryParse(t.Substring(2), NumberStyles.None, CultureInfo.InvariantCulture, out w) && w < 100000)
                        i.Players = (int)w;
                    else if (t.Length > 2 && t.StartsWith("mp", StringComparison.Ordinal) &&
                        long.TryParse(t.Substring(2), NumberStyles.None, CultureInfo.InvariantCulture, out w) && w < 100000)
                        i.MaxPlayers = (int)w;
                    else if (t.Length > 4 && t.StartsWith("born", StringComparison.Ordinal) &&
                        long.TryParse(t.Substring(4), NumberStyles.None, CultureInfo.InvariantCulture, out w))
                        i.WipeUtc = TrackerUtil.UnixToUtc(w);
                }
            }
            return i;
        }

        // A2S_PLAYER (0x44): count byte, then per row index + name\0 + score +
        // duration. A count of 0xFF reads up to 1000 rows; truncation keeps
        // the rows that arrived whole.
        public static List<A2sPlayer> ParsePlayers(byte[] p, out bool truncated)
        {
            // Null only for a wrong header; a valid header with no count byte gives an empty list
            // marked truncated.
            truncated = false;
            if (!Head(p, 0x44)) return null;
            List<A2sPlayer> list = new List<A2sPlayer>();
            Cur c = new Cur(p, 5);
            int count;
            if (!c.Byte(out count)) { truncated = true; return list; }
            // With count 0xFF up to 1000 rows are read; any other count caps the rows even when
            // more bytes follow.
            int limit = count == 0xFF ? 1000 : count;
            for (int i = 0; i < limit; i++)
            {
                int idx, score; string name; float dur;
                // Restoring Pos on a partial row leaves the cursor after the last whole row, so a
                // cut-off row is dropped rather than half-read.
                int save = c.Pos;
                if (!c.Byte(out idx) || !c.Str(out name) || !c.Int32(out score) || !c.Float(out dur))
                {
                    c.Pos = save;
                    // Short input counts as truncation only below the declared count: with count 3
                    // and two whole rows, two rows return with truncated true; with 0xFF, stopping
                    // after 300 rows is not truncation, but stopping after 200 is.
                    if (i < count) truncated = true;
                    break;
                }
                // Non-finite or negative durations become 0, so rows never carry NaN or a negative
                // play time.
                if (float.IsNaN(dur) || float.IsInfinity(dur) || dur < 0) dur = 0;
                list.Add(new A2sPlayer { Index = idx, Name = name, Score = score, Duration = dur });
            }
            return list;
        }

        // Multi-packet answers: 0xFE-wrapped fragments sharing one id.
        // Compressed answers return null.
        public static byte[] Reassemble(IList<byte[]> packets)
        {
            if (packets == null || packets.Count == 0) return null;
            // Offset 12 skips the 4-byte header, the 4-byte id, the total and number bytes and two
            // more bytes; it drops to 10 below when the first fragment lacks those two bytes.
            int count = -1; int offset = 12;
            byte[][] frags = null;
            int? id = null;
            foreach (byte[] pk in packets)
            {
                // Short or foreign datagrams are skipped rather than failing the whole answer.
                if (pk == null || pk.Length < 10 || pk[0] != 0xFE || pk[1] != 0xFF || pk[2] != 0xFF || pk[3] != 0xFF) continue;
                int pid = BitConverter.ToInt32(pk, 4);
                // A set high bit in any id aborts the whole reassembly, even after other fragments
                // were accepted.
                if ((pid & unchecked((int)0x80000000)) != 0) return null; // compressed
                // The first accepted fragment fixes the id and, below, the fragment total; later
                // fragments that disagree are ignored, and a repeated number overwrites the
                // earlier copy.
                if (id == null) id = pid; else if (id.Value != pid) continue;
                int total = pk[8]; int num = pk[9];
                // Totals outside 1..64 and numbers not below the total are dropped, which also
                // keeps each index inside frags.
                if (total <= 0 || total > 64 || num >= total) continue;
                if (count < 0) { count = total; frags = new byte[total][]; }
                if (total != count) continue;
                frags[num] = pk;
            }
            if (frags == null) return null;
            // Any missing fragment yields null, so ReceiveWhole keeps waiting for more.
            foreach (byte[] f in frags) if (f == null) return null;
            byte[] f0 = frags[0];
            // When the first fragment's bytes 10 to 13 are all 0xFF, its payload header starts at
            // byte 10 and offset becomes 10; the inner test keeps 12 when bytes 10 to 15 are all
            // 0xFF. The chosen offset applies to every fragment.
            if (f0.Length >= 14 && f0[10] == 0xFF && f0[11] == 0xFF && f0[12] == 0xFF && f0[13] == 0xFF)
            {
                if (f0.Length < 16 || f0[12] != 0xFF || f0[13] != 0xFF || f0[14] != 0xFF || f0[15] != 0xFF) offset = 10;
            }
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                foreach (byte[] f in frags)
                {
                    if (f.Length < offset) return null;
                    // Payloads are joined in fragment-number order, not arrival order.
                    ms.Write(f, offset, f.Length - offset);
                }
                return ms.ToArray();
            }
        }

        // --- transport ---

        // Sends the request and answers up to four challenges; all reads are
        // bounded by one overall budget so a dribbling server cannot stall past
        // timeoutMs. Returns the answer or null.
        public static byte[] Query(string host, int port, byte kind, int timeoutMs, Action<UdpClient> created)
        {
            IPAddress addr;
            // Only an IP literal is accepted, so no host name is resolved; an out-of-range port
            // returns null before any socket is made.
            if (string.IsNullOrEmpty(host) || !IPAddress.TryParse(host, out addr) || port <= 0 || port > 65535)
                return null;
            UdpClient u = null;
            try
            {
                u = new UdpClient(addr.AddressFamily);
                // The callback receives the new client before Connect and before any send.
                if (created != null) created(u);
                // Connecting sets the default destination for Send and limits received datagrams
                // to this endpoint.
                u.Connect(addr, port);
                Stopwatch sw = Stopwatch.StartNew();
                // One budget of at least 200 ms covers every round; a timeoutMs of 50 becomes 200,
                // shared by all sends and receives.
                int budget = Math.Max(200, timeoutMs);
                byte[] challenge = null;
                // Each challenge answer replaces the previous challenge and triggers a resend; if
                // the fourth answer is still a challenge, the loop ends and returns null.
                for (int round = 0; round < 4; round++)
                {
                    byte[] req = kind == 0x55 ? PlayerRequest(challenge) : InfoRequest(challenge);
                    u.Send(req, req.Length);
                    byte[] pkt = ReceiveWhole(u, sw, budget);
                    // Null here means the budget was already spent; a receive that times out
                    // throws instead, and the catch below also returns null.
                    if (pkt == null) return null;
                    byte[] ch;
                    if (TryChallenge(pkt, out ch)) { challenge = ch; continue; }
                    return pkt;
                }
                return null;
            }
            catch (Exception) { return null; }
            finally { if (u != null) { try { u.Close(); } catch (Exception) { } } }
        }

        private static byte[] ReceiveWhole(UdpClient u, Stopwatch sw, int budget)
        {
            List<byte[]> frags = new List<byte[]>();
            while (true)
            {
                // The budget is re-measured before every receive, so ignored datagrams or
                // fragments cannot stretch the total wait.
                int left = budget - (int)sw.ElapsedMilliseconds;
                if (left <= 0) return null;
                // At least 1 ms, because a ReceiveTimeout of 0 means waiting without limit.
                u.Client.ReceiveTimeout = Math.Max(1, left);
                IPEndPoint src = null;
                byte[] pkt = u.Receive(ref src);
                if (pkt == null || pkt.Length < 5) continue;
                // A single-packet answer returns at once and drops any fragments collected so far.
                if (pkt[0] == 0xFF && pkt[1] == 0xFF && pkt[2] == 0xFF && pkt[3] == 0xFF) return pkt;
                if (pkt[0] == 0xFE && pkt[1] == 0xFF && pkt[2] == 0xFF && pkt[3] == 0xFF)
                {
                    frags.Add(pkt);
                    byte[] joined = Reassemble(frags);
                    if (joined != null) return joined;
                    // More than 64 fragments without a complete set gives up, matching
                    // Reassemble's cap on the total.
                    if (frags.Count > 64) return null;
                }
            }
        }

        // --- exact one-candidate name join ---

        public static A2sPlayer MatchName(List<A2sPlayer> list, string name)
        {
            if (list == null || string.IsNullOrEmpty(name)) return null;
            A2sPlayer hit = null;
            int n = 0;
            // The exact ordinal match comes first; one hit wins, and two or more return null
            // without trying the looser pass.
            foreach (A2sPlayer p in list) if (p.Name == name) { hit = p; n++; }
            if (n == 1) return hit;
            if (n > 1) return null; // ambiguous exact names stay ambiguous
            // Reached only with n at 0. The looser pass trims both sides and ignores case, and
            // again needs exactly one hit: asking for "bob " against "Bob" and " BOB" matches both
            // and returns null.
            string ask = name.Trim();
            foreach (A2sPlayer p in list)
                if (p.Name != null && string.Equals(p.Name.Trim(), ask, StringComparison.OrdinalIgnoreCase)) { hit = p; n++; }
            return n == 1 ? hit : null;
        }
    }
}
