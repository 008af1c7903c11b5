// Stand-in for the Steam Web API, the Steam community profile XML, the BattleMetrics API and the
// A2S (Source query) UDP protocol, as PlayerTracker calls them. One HTTP port on 127.0.0.1 serves
// all three web services (set SteamApiBase, CommunityBase and BmApiBase to http://127.0.0.1:PORT),
// one UDP port answers A2S_INFO / A2S_PLAYER (set A2SHost to 127.0.0.1). Every answer is computed
// from the JSON data file named on the command line, re-read on each request:
// { "key": "...", "servers": [ { "id", "name", "ip", "port", "queryPort", "map", "players",
//   "maxPlayers", "wipe" } ], "players": [ { "steamid", "name", "vanity", "state", "public",
//   "server", "since", "created", "minutes", "minutes2w", "stats": {..}, "bans": {..}, "bm",
//   "names": [..], "sessions": [ { "server", "start", "stop" } ] } ] }
// Times are Unix seconds. A player with "server" set is in Rust on that server since "since".
// The UDP port answers for the server whose "queryPort" equals it.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

/// <summary>
/// Main binds an HttpListener and a UdpClient to free loopback ports, prints them and then hands
/// each HTTP request to Serve on the thread pool, while a background thread runs UdpLoop for the
/// A2S side. Every handler parses the data file afresh through Data, so no answer depends on an
/// earlier request. Serve picks SteamApi, ProfileXml or Bm by path, and all of them read the data
/// through the same S, N and B helpers.
/// </summary>
static class Program
{
    static string dataPath;
    static int httpPort, udpPort;
    /// <summary>
    /// Every client gets this one fixed challenge and it stays valid for good, whereas a real
    /// Source server issues its own challenge to each client.
    /// </summary>
    static readonly byte[] challenge = { 0x4A, 0x54, 0x31, 0x07 };

    static int Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: SteamServices DATA.json"); return 2; }
        dataPath = Path.GetFullPath(args[0]);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        httpPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + httpPort + "/");
        http.Start();
        var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        udpPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        new Thread(() => UdpLoop(udp)) { IsBackground = true }.Start();
        Console.WriteLine("port=" + httpPort);
        Console.WriteLine("a2s=" + udpPort);
        Console.WriteLine("ready");
        Console.Out.Flush();
        while (true)
        {
            HttpListenerContext ctx = http.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
        }
    }

    static JsonObject Data()
    {
        // The test may be rewriting the file at this moment: a few tries.
        for (int i = 0; ; i++)
        {
            try { return (JsonObject)JsonNode.Parse(File.ReadAllText(dataPath)); }
            catch (Exception) when (i < 30) { Thread.Sleep(20); }
        }
    }

    static IEnumerable<JsonObject> Items(JsonObject d, string name)
    {
        return d[name] is JsonArray a ? a.OfType<JsonObject>() : Enumerable.Empty<JsonObject>();
    }

    static string S(JsonObject o, string k) { return o?[k] == null ? null : o[k].ToString(); }
    static long N(JsonObject o, string k, long def = 0) { return o?[k] == null ? def : (long)o[k].GetValue<double>(); }
    static bool B(JsonObject o, string k) { return o?[k] != null && o[k].GetValue<bool>(); }
    static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }
    static string Iso(long unix) { return DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"); }

    static JsonObject Server(JsonObject d, string id)
    {
        return id == null ? null : Items(d, "servers").FirstOrDefault(s => S(s, "id") == id);
    }

    static string Address(JsonObject srv) { return srv == null ? null : S(srv, "ip") + ":" + N(srv, "port"); }

    // ---------------- HTTP ----------------

    static void Serve(HttpListenerContext ctx)
    {
        int status = 200;
        string type = "application/json; charset=utf-8", body;
        try
        {
            JsonObject d = Data();
            string path = ctx.Request.Url.AbsolutePath;
            var q = ctx.Request.QueryString;
            string[] seg = path.Trim('/').Split('/');
            if (path.StartsWith("/ISteam") || path.StartsWith("/IPlayerService"))
            {
                if (q["key"] == null || q["key"] != S(d, "key"))
                { status = 403; type = "text/html"; body = "<html><body><h1>Forbidden</h1>Verify your key= parameter.</body></html>"; }
                else body = SteamApi(d, path, q, out status);
            }
            else if ((seg[0] == "profiles" || seg[0] == "id") && seg.Length >= 2)
            {
                type = "text/xml; charset=utf-8";
                JsonObject p = Items(d, "players").FirstOrDefault(x => seg[0] == "profiles"
                    ? S(x, "steamid") == seg[1] : string.Equals(S(x, "vanity"), seg[1], StringComparison.OrdinalIgnoreCase));
                body = p == null
                    ? "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><response><error><![CDATA[The specified profile could not be found.]]></error></response>"
                    : ProfileXml(d, p);
            }
            else if (seg[0] == "servers" || seg[0] == "players")
            {
                type = "application/vnd.api+json";
                body = Bm(d, seg, q, out status);
            }
            else { status = 404; body = "{\"errors\":[{\"status\":\"404\",\"title\":\"Not Found\"}]}"; }
        }
        catch (Exception ex) { status = 500; body = "{\"error\":" + JsonValue.Create(ex.Message).ToJsonString() + "}"; }
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = bytes.Length;
        try { ctx.Response.OutputStream.Write(bytes, 0, bytes.Length); ctx.Response.Close(); } catch (Exception) { }
    }

    static string SteamApi(JsonObject d, string path, System.Collections.Specialized.NameValueCollection q, out int status)
    {
        status = 200;
        string[] asked = (q["steamids"] ?? q["steamid"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
        var players = Items(d, "players").Where(p => asked.Contains(S(p, "steamid"))).ToList();
        string host = "http://127.0.0.1:" + httpPort;
        if (path.StartsWith("/ISteamUser/GetPlayerSummaries/"))
        {
            var list = new JsonArray();
            foreach (JsonObject p in players)
            {
                string id = S(p, "steamid");
                // lastlogoff is always one hour before the request, whatever the data holds,
                // whereas Steam reports the player's actual last logoff time.
                var o = new JsonObject
                {
                    ["steamid"] = id, ["communityvisibilitystate"] = B(p, "public") ? 3 : 1, ["profilestate"] = 1,
                    ["personaname"] = S(p, "name"), ["profileurl"] = host + "/profiles/" + id + "/",
                    ["avatarmedium"] = host + "/avatars/" + id + "_medium.jpg",
                    ["personastate"] = N(p, "state"), ["lastlogoff"] = Now - 3600, ["timecreated"] = N(p, "created"),
                };
                JsonObject srv = Server(d, S(p, "server"));
                if (srv != null)
                {
                    o["gameid"] = "252490";
                    o["gameextrainfo"] = "Rust";
                    o["gameserverip"] = Address(srv);
                }
                list.Add(o);
            }
            return new JsonObject { ["response"] = new JsonObject { ["players"] = list } }.ToJsonString();
        }
        if (path.StartsWith("/ISteamUser/ResolveVanityURL/"))
        {
            JsonObject p = Items(d, "players").FirstOrDefault(x => string.Equals(S(x, "vanity"), q["vanityurl"], StringComparison.OrdinalIgnoreCase));
            return (p == null ? new JsonObject { ["response"] = new JsonObject { ["success"] = 42, ["message"] = "No match" } }
                : new JsonObject { ["response"] = new JsonObject { ["steamid"] = S(p, "steamid"), ["success"] = 1 } }).ToJsonString();
        }
        if (path.StartsWith("/ISteamUserStats/GetUserStatsForGame/"))
        {
            JsonObject p = players.FirstOrDefault();
            if (p == null || !(p["stats"] is JsonObject st)) { status = 400; return "{\"playerstats\":{\"error\":\"Requested app has no stats\"}}"; }
            var list = new JsonArray();
            foreach (var kv in st) list.Add(new JsonObject { ["name"] = kv.Key, ["value"] = kv.Value.GetValue<double>() });
            return new JsonObject { ["playerstats"] = new JsonObject { ["steamID"] = S(p, "steamid"), ["gameName"] = "Rust", ["stats"] = list } }.ToJsonString();
        }
        // Only Rust is ever listed and no query options such as include_appinfo are read, whereas
        // Steam lists every game the profile owns.
        if (path.StartsWith("/IPlayerService/GetOwnedGames/"))
        {
            JsonObject p = players.FirstOrDefault();
            if (p == null || p["minutes"] == null) return "{\"response\":{}}";
            var game = new JsonObject { ["appid"] = 252490, ["playtime_forever"] = N(p, "minutes"), ["playtime_2weeks"] = N(p, "minutes2w") };
            return new JsonObject { ["response"] = new JsonObject { ["game_count"] = 1, ["games"] = new JsonArray(game) } }.ToJsonString();
        }
        if (path.StartsWith("/ISteamUser/GetPlayerBans/"))
        {
            var list = new JsonArray();
            foreach (JsonObject p in players)
            {
                JsonObject b = p["bans"] as JsonObject;
                // EconomyBan is always "none" here, while Steam gives other values for accounts
                // under a trade ban.
                list.Add(new JsonObject
                {
                    ["SteamId"] = S(p, "steamid"), ["CommunityBanned"] = B(b, "CommunityBanned"), ["VACBanned"] = B(b, "VACBanned"),
                    ["NumberOfVACBans"] = N(b, "NumberOfVACBans"), ["DaysSinceLastBan"] = N(b, "DaysSinceLastBan"),
                    ["NumberOfGameBans"] = N(b, "NumberOfGameBans"), ["EconomyBan"] = "none",
                });
            }
            return new JsonObject { ["players"] = list }.ToJsonString();
        }
        status = 404;
        return "{}";
    }

    static string X(string s) { return "<![CDATA[" + (s ?? "") + "]]>"; }

    static string ProfileXml(JsonObject d, JsonObject p)
    {
        JsonObject srv = Server(d, S(p, "server"));
        long state = N(p, "state");
        string online = srv != null ? "in-game" : state == 0 ? "offline" : "online";
        string message = srv != null ? "In-Game<br/>Rust" : state == 0 ? "Offline" : "Online";
        // Only this handful of profile elements is written; the Steam community XML carries more,
        // such as the custom URL, headline and summary.
        var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><profile>");
        sb.Append("<steamID64>").Append(S(p, "steamid")).Append("</steamID64>");
        sb.Append("<steamID>").Append(X(S(p, "name"))).Append("</steamID>");
        sb.Append("<onlineState>").Append(online).Append("</onlineState>");
        sb.Append("<stateMessage>").Append(X(message)).Append("</stateMessage>");
        sb.Append("<privacyState>").Append(B(p, "public") ? "public" : "private").Append("</privacyState>");
        sb.Append("<visibilityState>").Append(B(p, "public") ? 3 : 1).Append("</visibilityState>");
        sb.Append("<avatarMedium>").Append(X("http://127.0.0.1:" + httpPort + "/avatars/" + S(p, "steamid") + "_medium.jpg")).Append("</avatarMedium>");
        sb.Append("<vacBanned>").Append(B(p["bans"] as JsonObject, "VACBanned") ? 1 : 0).Append("</vacBanned>");
        if (srv != null)
            sb.Append("<inGameServerIP>").Append(Address(srv)).Append("</inGameServerIP><inGameInfo><gameName>")
              .Append(X("Rust")).Append("</gameName><gameLink>").Append(X("http://127.0.0.1:" + httpPort + "/app/252490")).Append("</gameLink></inGameInfo>");
        if (p["created"] != null)
            sb.Append("<memberSince>").Append(DateTimeOffset.FromUnixTimeSeconds(N(p, "created")).UtcDateTime.ToString("MMMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture)).Append("</memberSince>");
        if (p["minutes"] != null)
            sb.Append("<mostPlayedGames><mostPlayedGame><gameName>").Append(X("Rust")).Append("</gameName><hoursPlayed>")
              .Append((N(p, "minutes2w") / 60.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)).Append("</hoursPlayed><hoursOnRecord>")
              .Append((N(p, "minutes") / 60.0).ToString("#,##0.0", System.Globalization.CultureInfo.InvariantCulture)).Append("</hoursOnRecord></mostPlayedGame></mostPlayedGames>");
        return sb.Append("</profile>").ToString();
    }

    // ---------------- BattleMetrics (JSON:API) ----------------

    static JsonObject BmServer(JsonObject s)
    {
        // status is always "online" here, while BattleMetrics reports the server's actual status.
        var attrs = new JsonObject
        {
            ["id"] = S(s, "id"), ["name"] = S(s, "name"), ["ip"] = S(s, "ip"), ["port"] = N(s, "port"),
            ["players"] = N(s, "players"), ["maxPlayers"] = N(s, "maxPlayers"), ["status"] = "online",
            ["details"] = new JsonObject { ["map"] = S(s, "map"), ["rust_last_wipe"] = s["wipe"] == null ? null : Iso(N(s, "wipe")) },
        };
        if (s["queryPort"] != null) attrs["portQuery"] = N(s, "queryPort");
        return new JsonObject { ["type"] = "server", ["id"] = S(s, "id"), ["attributes"] = attrs };
    }

    // The player's sessions, newest first: the ones in the data plus the open one on "server".
    static List<(string server, long start, long stop)> Sessions(JsonObject p)
    {
        var list = Items(p, "sessions").Select(s => (S(s, "server"), N(s, "start"), N(s, "stop"))).ToList();
        if (S(p, "server") != null) list.Add((S(p, "server"), N(p, "since", Now), 0));
        return list.OrderByDescending(s => s.Item2).ToList();
    }

    static JsonObject BmPlayer(JsonObject d, JsonObject p, string include, JsonArray included, HashSet<string> added)
    {
        string bm = S(p, "bm");
        var player = new JsonObject { ["type"] = "player", ["id"] = bm, ["attributes"] = new JsonObject { ["id"] = bm, ["name"] = S(p, "name") } };
        var sessions = Sessions(p);
        if (include.Contains("server"))
        {
            var rel = new JsonArray();
            foreach (string sid in sessions.Select(s => s.server).Distinct())
            {
                var mine = sessions.Where(s => s.server == sid).ToList();
                bool on = S(p, "server") == sid;
                rel.Add(new JsonObject
                {
                    ["type"] = "server", ["id"] = sid,
                    ["meta"] = new JsonObject
                    {
                        ["firstSeen"] = Iso(mine.Min(s => s.start)), ["lastSeen"] = Iso(on ? Now : mine.Max(s => s.stop)),
                        ["timePlayed"] = mine.Sum(s => (s.stop == 0 ? Now : s.stop) - s.start), ["online"] = on,
                    },
                });
                JsonObject srv = Server(d, sid);
                if (srv != null && added.Add("server:" + sid)) included.Add(BmServer(srv));
            }
            player["relationships"] = new JsonObject { ["servers"] = new JsonObject { ["data"] = rel } };
        }
        if (include.Contains("identifier"))
        {
            var ids = new List<(string type, string value, long seen)> { ("steamID", S(p, "steamid"), Now), ("name", S(p, "name"), Now) };
            int age = 0;
            foreach (JsonNode n in p["names"] as JsonArray ?? new JsonArray()) ids.Add(("name", n.ToString(), Now - 86400 * ++age));
            foreach (var i in ids)
                included.Add(new JsonObject
                {
                    ["type"] = "identifier", ["id"] = bm + "-" + i.type + "-" + i.value,
                    ["attributes"] = new JsonObject { ["type"] = i.type, ["identifier"] = i.value, ["lastSeen"] = Iso(i.seen) },
                    ["relationships"] = new JsonObject { ["player"] = new JsonObject { ["data"] = new JsonObject { ["type"] = "player", ["id"] = bm } } },
                });
        }
        return player;
    }

    static string Bm(JsonObject d, string[] seg, System.Collections.Specialized.NameValueCollection q, out int status)
    {
        status = 200;
        // page[size] only cuts the list short: no links or meta are ever returned, so there is
        // never a next page, whereas BattleMetrics pages larger results through links.next.
        int size = int.TryParse(q["page[size]"], out int ps) ? ps : 100;
        string include = q["include"] ?? "";
        string search = (q["filter[search]"] ?? "").Trim('"');
        var included = new JsonArray();
        var added = new HashSet<string>();
        if (seg[0] == "servers")
        {
            var list = new JsonArray();
            foreach (JsonObject s in Items(d, "servers").Where(s => S(s, "ip") == search
                || (S(s, "name") ?? "").Contains(search, StringComparison.OrdinalIgnoreCase)).Take(size))
                list.Add(BmServer(s));
            return new JsonObject { ["data"] = list }.ToJsonString();
        }
        var known = Items(d, "players").Where(p => S(p, "bm") != null).ToList();
        if (seg.Length == 1)
        {
            string online = q["filter[online]"], server = q["filter[servers]"];
            var list = new JsonArray();
            foreach (JsonObject p in known.Where(p => (S(p, "name") ?? "").Contains(search, StringComparison.OrdinalIgnoreCase)
                && (online != "true" || S(p, "server") != null)
                && (server == null || (online == "true" ? S(p, "server") == server : Sessions(p).Any(s => s.server == server)))).Take(size))
                list.Add(BmPlayer(d, p, include, included, added));
            return new JsonObject { ["data"] = list, ["included"] = included }.ToJsonString();
        }
        JsonObject pl = known.FirstOrDefault(p => S(p, "bm") == seg[1]);
        if (pl == null) { status = 404; return "{\"errors\":[{\"status\":\"404\",\"title\":\"Unknown Player\"}]}"; }
        if (seg.Length == 2)
            return new JsonObject { ["data"] = BmPlayer(d, pl, include, included, added), ["included"] = included }.ToJsonString();
        if (seg.Length == 4 && seg[2] == "relationships" && seg[3] == "sessions")
        {
            var list = new JsonArray();
            int n = 0;
            foreach (var s in Sessions(pl).Take(size))
            {
                list.Add(new JsonObject
                {
                    ["type"] = "session", ["id"] = S(pl, "bm") + "-" + n++,
                    ["attributes"] = new JsonObject { ["start"] = Iso(s.start), ["stop"] = s.stop == 0 ? null : Iso(s.stop), ["name"] = S(pl, "name") },
                    ["relationships"] = new JsonObject
                    {
                        ["server"] = new JsonObject { ["data"] = new JsonObject { ["type"] = "server", ["id"] = s.server } },
                        ["player"] = new JsonObject { ["data"] = new JsonObject { ["type"] = "player", ["id"] = S(pl, "bm") } },
                    },
                });
                JsonObject srv = Server(d, s.server);
                if (include.Contains("server") && srv != null && added.Add("server:" + s.server)) included.Add(BmServer(srv));
            }
            return new JsonObject { ["data"] = list, ["included"] = included }.ToJsonString();
        }
        status = 404;
        return "{\"errors\":[{\"status\":\"404\",\"title\":\"Not Found\"}]}";
    }

    // ---------------- A2S (UDP) ----------------

    static void UdpLoop(UdpClient udp)
    {
        while (true)
        {
            IPEndPoint from = null;
            byte[] req;
            try { req = udp.Receive(ref from); } catch (SocketException) { continue; }
            try
            {
                byte[] answer = A2s(req);
                if (answer != null) udp.Send(answer, answer.Length, from);
            }
            catch (Exception ex) { Console.Error.WriteLine("a2s: " + ex.Message); }
        }
    }

    static byte[] A2s(byte[] req)
    {
        if (req.Length < 5 || req[0] != 0xFF || req[1] != 0xFF || req[2] != 0xFF || req[3] != 0xFF) return null;
        JsonObject d = Data();
        JsonObject srv = Items(d, "servers").FirstOrDefault(s => N(s, "queryPort", -1) == udpPort);
        if (srv == null) return null;
        var o = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF };
        byte[] got = req.Length >= 9 ? req[^4..] : null;
        bool ok = got != null && got.SequenceEqual(challenge);
        if (req[4] == 0x54)
        {
            // A2S_INFO: "Source Engine Query\0" then the challenge once one was handed out.
            if (!ok || req.Length != 5 + 20 + 4) { o.Add(0x41); o.AddRange(challenge); return o.ToArray(); }
            long players = N(srv, "players"), max = N(srv, "maxPlayers");
            o.Add(0x49); o.Add(17);
            Str(o, S(srv, "name")); Str(o, S(srv, "map")); Str(o, "rust"); Str(o, "Rust");
            o.AddRange(BitConverter.GetBytes((short)0));
            o.Add((byte)Math.Min(255, players)); o.Add((byte)Math.Min(255, max)); o.Add(0);
            o.Add((byte)'d'); o.Add((byte)'l'); o.Add(0); o.Add(1);
            Str(o, "2590");
            o.Add(0x80 | 0x20);
            o.AddRange(BitConverter.GetBytes((short)N(srv, "port")));
            Str(o, "mp" + max + ",cp" + players + (srv["wipe"] != null ? ",born" + N(srv, "wipe") : "") + ",oxide");
            return o.ToArray();
        }
        if (req[4] == 0x55)
        {
            if (!ok) { o.Add(0x41); o.AddRange(challenge); return o.ToArray(); }
            var here = Items(d, "players").Where(p => S(p, "server") == S(srv, "id")).ToList();
            o.Add(0x44); o.Add((byte)here.Count);
            int i = 0;
            foreach (JsonObject p in here)
            {
                o.Add((byte)i++);
                Str(o, S(p, "name"));
                o.AddRange(BitConverter.GetBytes(0));
                o.AddRange(BitConverter.GetBytes((float)(Now - N(p, "since", Now))));
            }
            return o.ToArray();
        }
        return null;
    }

    static void Str(List<byte> o, string s) { o.AddRange(Encoding.UTF8.GetBytes(s ?? "")); o.Add(0); }
}
