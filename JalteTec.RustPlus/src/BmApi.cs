using System;
using System.Collections.Generic;

namespace JalteTec.RustPlus
{
    // BattleMetrics API v1 (api.battlemetrics.com) document parsing. Per-server
    // pair meta (firstSeen / lastSeen / timePlayed in seconds / online) gives the
    // lifetime counters BattleMetrics keeps for each (player, server) pair.
    //
    // Design: PARSE / PICK / MAP only. No networking, no disk, no global state.
    // Every parser returns null on non-conformant input, and every per-resource
    // step tolerates missing or null attributes by dropping the resource rather
    // than guessing.
    public static class BmApi
    {
        /// <summary>
        /// Orders name entries newest lastSeen first, so the first copy of a duplicated name kept
        /// later is its most recent sighting.
        /// </summary>
        private static readonly Comparison<KeyValuePair<string, DateTime>> byLastSeenDesc =
            (x, y) => y.Value.CompareTo(x.Value);
        /// <summary>
        /// Newest session first; the sort compares start times only, so sessions sharing a start
        /// keep no fixed order.
        /// </summary>
        private static readonly Comparison<PlayerSession> byStartDesc =
            (x, y) => y.StartUtc.CompareTo(x.StartUtc);

        /// <summary>
        /// Index key for side-loaded resources; a null part becomes empty, so ("server", "7") gives
        /// "server:7".
        /// </summary>
        public static string Key(string type, string id)
        {
            return (type ?? string.Empty) + ":" + (id ?? string.Empty);
        }

        // ---- documents ----

        // data = {type:"server", id}; attributes = {name, ip, port, portQuery,
        // players, maxPlayers, status, details{map, rust_last_wipe}}. A resource
        // of a foreign type is rejected.
        public static BmServer ServerFrom(Dictionary<string, object> o)
        {
            if (o == null) return null;
            string t = TrackerUtil.JStr(o, "type");
            // A missing type is accepted and only a different type is rejected, so bare
            // relationship objects still parse.
            if (t != null && t != "server") return null;
            BmServer s = new BmServer();
            s.Id = TrackerUtil.JStr(o, "id");
            Dictionary<string, object> a = Json.GetObject(o, "attributes");
            if (a != null)
            {
                // Falls back to an id inside attributes when the resource carries none at the top
                // level.
                if (s.Id == null) s.Id = TrackerUtil.JStr(a, "id");
                s.Name = TrackerUtil.JStr(a, "name");
                s.Ip = TrackerUtil.JStr(a, "ip");
                // -1 marks a numeric field that was absent or not a number, so it stays distinct
                // from a real zero.
                s.Port = TrackerUtil.JInt(a, "port", -1);
                s.QueryPort = TrackerUtil.JInt(a, "portQuery", -1);
                s.Players = TrackerUtil.JInt(a, "players", -1);
                s.MaxPlayers = TrackerUtil.JInt(a, "maxPlayers", -1);
                s.Status = TrackerUtil.JStr(a, "status");
                Dictionary<string, object> d = Json.GetObject(a, "details");
                if (d != null)
                {
                    s.Map = TrackerUtil.JStr(d, "map");
                    // A missing or unparseable wipe date leaves WipeUtc at the MinValue that
                    // ParseIsoUtc returns.
                    s.WipeUtc = TrackerUtil.ParseIsoUtc(TrackerUtil.JStr(d, "rust_last_wipe"));
                }
            }
            // Meta is applied after attributes, so pair data from the same object fills the
            // per-player counters.
            ApplyMeta(s, Json.GetObject(o, "meta"));
            // A server without any id is dropped rather than kept unidentifiable.
            return s.Id == null ? null : s;
        }

        // meta = pair data {firstSeen, lastSeen, timePlayed(s), online}; any
        // field missing or type-mismatched leaves the default untouched.
        private static void ApplyMeta(BmServer s, Dictionary<string, object> meta)
        {
            if (s == null || meta == null) return;
            // HasMeta is set even when every field inside is missing, so it means a meta object
            // was present, not that it was usable.
            s.HasMeta = true;
            object ov;
            if (meta.TryGetValue("online", out ov) && ov is bool) s.MetaOnline = (bool)ov;
            DateTime fs = TrackerUtil.ParseIsoUtc(TrackerUtil.JStr(meta, "firstSeen"));
            DateTime ls = TrackerUtil.ParseIsoUtc(TrackerUtil.JStr(meta, "lastSeen"));
            // MinValue means unparsed, so an earlier good value is never overwritten by a bad one.
            if (fs != DateTime.MinValue) s.FirstSeenUtc = fs;
            if (ls != DateTime.MinValue) s.LastSeenUtc = ls;
            double tp = TrackerUtil.JNum(meta, "timePlayed", -1);
            // A negative or missing timePlayed keeps the prior value; zero is accepted as a real
            // count.
            if (tp >= 0) s.TimePlayedSeconds = tp;
        }

        // Top-level {data: [servers...]}; null when `data` is not an array
        // (a non-conformant document is not an empty answer).
        public static List<BmServer> ParseServers(string json)
        {
            Dictionary<string, object> root = TrackerUtil.TryParseObject(json);
            List<object> data = TrackerUtil.JArr(root, "data");
            if (data == null) return null;
            List<BmServer> list = new List<BmServer>();
            foreach (object o in data)
            {
                BmServer s = ServerFrom(o as Dictionary<string, object>);
                if (s != null) list.Add(s);
            }
            return list;
        }

        // First pass matches ip:port against the game port; second pass matches
        // ip:portQuery. Null when nothing matches.
        public static BmServer FindServer(List<BmServer> list, string ip, int port)
        {
            if (list == null) return null;
            // A game-port match takes precedence even if another server's query port equals the
            // same number.
            foreach (BmServer s in list) if (s.Ip == ip && s.Port == port) return s;
            foreach (BmServer s in list) if (s.Ip == ip && s.QueryPort == port) return s;
            return null;
        }

        // ---- players / sessions (relationships + included) ----

        // {"type"+"id"} -> resource for the side-loaded `included` array.
        private static Dictionary<string, Dictionary<string, object>> Included(
            Dictionary<string, object> root)
        {
            Dictionary<string, Dictionary<string, object>> idx =
                new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
            List<object> inc = TrackerUtil.JArr(root, "included");
            // No included array yields an empty index, so later lookups simply miss instead of
            // failing.
            if (inc == null) return idx;
            foreach (object o in inc)
            {
                Dictionary<string, object> r = o as Dictionary<string, object>;
                if (r == null) continue;
                string t = TrackerUtil.JStr(r, "type");
                string i = TrackerUtil.JStr(r, "id");
                // A later resource with the same type and id replaces the earlier one.
                if (t != null && i != null) idx[Key(t, i)] = r;
            }
            return idx;
        }

        private static List<object> RelData(Dictionary<string, object> o, string rel)
        {
            return TrackerUtil.JArr(Json.GetObject(Json.GetObject(o, "relationships"),
                rel), "data");
        }

        private static string RelPlayerId(Dictionary<string, object> o)
        {
            return TrackerUtil.JStr(Json.GetObject(Json.GetObject(Json.GetObject(o,
                "relationships"), "player"), "data"), "id");
        }

        // One player document. relationships.servers entries resolve into the
        // side-loaded server resources (or a bare server carrying only the id)
        // and take the entry's pair meta. With `single`, every included server
        // belongs to this player too. Included identifiers bind when their
        // player relationship names this player, or, with `single`, when they
        // carry no player relationship at all. Names are kept newest first,
        // one per distinct name.
        private static BmPlayer PlayerFrom(Dictionary<string, object> o,
            Dictionary<string, Dictionary<string, object>> inc, bool single)
        {
            if (o == null) return null;
            string t = TrackerUtil.JStr(o, "type");
            if (t != null && t != "player") return null;
            BmPlayer p = new BmPlayer();
            p.Id = TrackerUtil.JStr(o, "id");
            // A player without an id is dropped.
            if (p.Id == null) return null;
            p.Name = TrackerUtil.JStr(Json.GetObject(o, "attributes"), "name");
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            List<object> serverRels = RelData(o, "servers");
            if (serverRels != null)
            {
                foreach (object ro in serverRels)
                {
                    Dictionary<string, object> rel = ro as Dictionary<string, object>;
                    string sid = TrackerUtil.JStr(rel, "id");
                    // The seen set drops repeated server ids so each server appears once, with the
                    // first entry's meta.
                    if (sid == null || !seen.Add(sid)) continue;
                    Dictionary<string, object> resObj;
                    BmServer s = inc.TryGetValue(Key("server", sid), out resObj)
                        ? ServerFrom(resObj) : null;
                    // With no included resource the server keeps only its id, yet can still take
                    // pair meta below.
                    if (s == null) { s = new BmServer(); s.Id = sid; }
                    ApplyMeta(s, Json.GetObject(rel, "meta"));
                    p.Servers.Add(s);
                }
            }
            // Only valid when the document holds one player; with several, included servers cannot
            // be attributed.
            if (single)
                foreach (KeyValuePair<string, Dictionary<string, object>> kv in inc)
                {
                    if (!kv.Key.StartsWith("server:", StringComparison.Ordinal)) continue;
                    BmServer s = ServerFrom(kv.Value);
                    // Servers already listed through relationships are skipped, so their pair meta
                    // is not lost to a duplicate.
                    if (s != null && seen.Add(s.Id)) p.Servers.Add(s);
                }
            List<KeyValuePair<string, DateTime>> names = new List<KeyValuePair<string, DateTime>>();
            foreach (KeyValuePair<string, Dictionary<string, object>> kv in inc)
            {
                if (!kv.Key.StartsWith("identifier:", StringComparison.Ordinal)) continue;
                string owner = RelPlayerId(kv.Value);
                // An explicit owner must equal this player; an ownerless identifier is accepted
                // only in single mode.
                if (owner != null ? owner != p.Id : !single) continue;
                Dictionary<string, object> a = Json.GetObject(kv.Value, "attributes");
                string type = TrackerUtil.JStr(a, "type");
                string idf = TrackerUtil.JStr(a, "identifier");
                if (idf == null) continue;
                if (type == "name")
                    names.Add(new KeyValuePair<string, DateTime>(idf,
                        TrackerUtil.ParseIsoUtc(TrackerUtil.JStr(a, "lastSeen"))));
                else if (type == "steamID" && SteamIds.IsId64(idf))
                    p.SteamId = idf;
            }
            names.Sort(byLastSeenDesc);
            HashSet<string> distinct = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, DateTime> nm in names)
                if (distinct.Add(nm.Key)) p.Names.Add(nm);
            return p;
        }

        public static List<BmPlayer> ParsePlayers(string json)
        {
            Dictionary<string, object> root = TrackerUtil.TryParseObject(json);
            List<object> data = TrackerUtil.JArr(root, "data");
            if (data == null) return null;
            Dictionary<string, Dictionary<string, object>> inc = Included(root);
            List<BmPlayer> list = new List<BmPlayer>();
            foreach (object o in data)
            {
                // Single mode is enabled only when data holds exactly one element, even if that
                // element is later rejected.
                BmPlayer p = PlayerFrom(o as Dictionary<string, object>, inc, data.Count == 1);
                if (p != null) list.Add(p);
            }
            return list;
        }

        public static BmPlayer ParsePlayer(string json)
        {
            Dictionary<string, object> root = TrackerUtil.TryParseObject(json);
            // Null when the root or its data object is missing, since PlayerFrom rejects a null
            // resource.
            return PlayerFrom(Json.GetObject(root, "data"), Included(root), true);
        }

        // attributes = {start, stop}; relationship server -> name and address.
        // Output is descending by start.
        public static List<PlayerSession> ParseSessions(string json)
        {
            Dictionary<string, object> root = TrackerUtil.TryParseObject(json);
            List<object> data = TrackerUtil.JArr(root, "data");
            if (data == null) return null;
            Dictionary<string, Dictionary<string, object>> inc = Included(root);
            List<PlayerSession> list = new List<PlayerSession>();
            foreach (object o in data)
            {
                Dictionary<string, object> r = o as Dictionary<string, object>;
                if (r == null) continue;
                string t = TrackerUtil.JStr(r, "type");
                if (t != null && t != "session") continue;
                Dictionary<string, object> a = Json.GetObject(r, "attributes");
                DateTime start = TrackerUtil.ParseIsoUtc(TrackerUtil.JStr(a, "start"));
                // A session with no parseable start cannot be ordered, so it is skipped.
                if (start == DateTime.MinValue) continue;
                PlayerSession s = new PlayerSession();
                s.StartUtc = start;
                // A missing stop leaves the session open; a stop earlier than
                // the start is clamped to the start so no span is negative.
                s.StopUtc = TrackerUtil.ParseIsoUtc(TrackerUtil.JStr(a, "stop"));
                if (s.StopUtc != DateTime.MinValue && s.StopUtc < start) s.StopUtc = start;
                // Tags the session as coming from this directory.
                s.Source = "bm";
                Dictionary<string, object> sv =
                    Json.GetObject(Json.GetObject(Json.GetObject(r, "relationships"),
                    "server"), "data");
                string svid = TrackerUtil.JStr(sv, "id");
                Dictionary<string, object> resObj;
                if (svid != null && inc.TryGetValue(Key("server", svid), out resObj))
                {
                    BmServer sr = ServerFrom(resObj);
                    // An unresolved server leaves the name and address null while the session
                    // itself is still kept.
                    if (sr != null) { s.ServerName = sr.Name; s.ServerAddress = sr.Address; }
                }
                list.Add(s);
            }
            list.Sort(byStartDesc);
            return list;
        }

        // Exact name (falling back to a trimmed, case-insensitive match) AND,
        // where both sides have one, steamID equality; multiple survivors need a
        // unique steamID match. Null when ambiguous or absent.
        public static BmPlayer PickExact(List<BmPlayer> list, string name, string steamId)
        {
            // An empty name never matches, so a blank query cannot select a player.
            if (list == null || string.IsNullOrEmpty(name)) return null;
            List<BmPlayer> hits = new List<BmPlayer>();
            foreach (BmPlayer p in list)
                if (p.Name == name && (p.SteamId == null || steamId == null ||
                    p.SteamId == steamId)) hits.Add(p);
            if (hits.Count == 0)
            {
                string ask = name.Trim();
                foreach (BmPlayer p in list)
                    if (p.Name != null && string.Equals(p.Name.Trim(), ask,
                        StringComparison.OrdinalIgnoreCase) && (p.SteamId == null || steamId == null ||
                        p.SteamId == steamId)) hits.Add(p);
            }
            if (hits.Count == 1) return hits[0];
            // Candidates without a steamID still pass the name filter, so n counts only the ones
            // that actually carry the asked id.
            if (hits.Count > 1 && steamId != null)
            {
                BmPlayer w = null;
                int n = 0;
                foreach (BmPlayer p in hits)
                    if (p.SteamId == steamId) { w = p; n++; }
                if (n == 1) return w;
            }
            return null;
        }

        // The most recently seen server whose pair meta reports the player
        // online and which has an address. Null when no such server exists.
        public static BmServer OnlineServer(BmPlayer p)
        {
            if (p == null) return null;
            BmServer best = null;
            foreach (BmServer s in p.Servers)
                if (s.HasMeta && s.MetaOnline && s.Address != null &&
                    (best == null || s.LastSeenUtc > best.LastSeenUtc)) best = s;
            return best;
        }
    }
}
