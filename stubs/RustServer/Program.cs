// Stand-in for a Rust+ game server: a WebSocket on 127.0.0.1 that reads binary AppRequest and answers AppMessage.
// Its state comes from the JSON data file named on the command line (server info, map JPEG, team, switches,
// markers, clan, cameras); "silent" lists request kinds it receives but never answers.
// Prints "port=N" and "ready" on stdout.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

static class Program
{
    static JsonObject data;
    static string dataDir;
    static readonly object gate = new object();
    static readonly List<Conn> conns = new List<Conn>();
    static readonly DateTime started = DateTime.UtcNow;

    static readonly Dictionary<int, string> Kinds = new Dictionary<int, string> {
        [8] = "GetInfo", [9] = "GetTime", [10] = "GetMap", [11] = "GetTeamInfo", [12] = "GetTeamChat",
        [13] = "SendTeamMessage", [14] = "GetEntityInfo", [15] = "SetEntityValue", [16] = "CheckSubscription",
        [17] = "SetSubscription", [18] = "GetMapMarkers", [20] = "PromoteToLeader", [21] = "GetClanInfo",
        [22] = "SetClanMotd", [23] = "GetClanChat", [24] = "SendClanMessage", [30] = "CameraSubscribe",
        [31] = "CameraUnsubscribe", [32] = "CameraInput" };

    sealed class Conn
    {
        public WebSocket Ws;
        public readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
        public CancellationTokenSource Camera;
        public JsonObject Cam;
        public double X, Y, Z, Yaw, Pitch;
    }

    static async Task Main(string[] args)
    {
        string path = Path.GetFullPath(args[0]);
        dataDir = Path.GetDirectoryName(path);
        data = JsonNode.Parse(File.ReadAllText(path)).AsObject();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        Console.WriteLine("port=" + port);
        Console.WriteLine("ready");
        Console.Out.Flush();
        while (true)
        {
            HttpListenerContext ctx = await http.GetContextAsync();
            if (!ctx.Request.IsWebSocketRequest) { ctx.Response.StatusCode = 400; ctx.Response.Close(); continue; }
            _ = Task.Run(() => Serve(ctx));
        }
    }

    static async Task Serve(HttpListenerContext ctx)
    {
        var c = new Conn { Ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket };
        lock (gate) conns.Add(c);
        var buf = new byte[65536];
        var ms = new MemoryStream();
        try
        {
            while (c.Ws.State == WebSocketState.Open)
            {
                WebSocketReceiveResult r = await c.Ws.ReceiveAsync(buf, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                ms.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                byte[] req = ms.ToArray();
                ms.SetLength(0);
                await Handle(c, req);
            }
        }
        catch (WebSocketException) { } // the client went away
        c.Camera?.Cancel();
        lock (gate) conns.Remove(c);
        try { await c.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); } catch { }
    }

    static async Task Send(Conn c, byte[] msg)
    {
        await c.SendLock.WaitAsync();
        try { if (c.Ws.State == WebSocketState.Open) await c.Ws.SendAsync(msg, WebSocketMessageType.Binary, true, CancellationToken.None); }
        finally { c.SendLock.Release(); }
    }

    static async Task Broadcast(W b)
    {
        byte[] msg = new W().M(2, b).ToArray();
        Conn[] all;
        // Each broadcast goes to every open connection, whatever its player, team or
        // subscriptions. The game server sends team, clan and entity changes only to the players
        // they concern.
        lock (gate) all = conns.ToArray();
        foreach (Conn c in all) { try { await Send(c, msg); } catch { } }
    }

    // ---------------- requests ----------------

    static async Task Handle(Conn c, byte[] req)
    {
        uint seq = 0, entityId = 0; ulong playerId = 0; long token = 0; int kind = 0; R body = null;
        var r = new R(req);
        while (r.Next(out int f, out int w))
        {
            if (f == 1) seq = (uint)r.Varint();
            else if (f == 2) playerId = r.Varint();
            else if (f == 3) token = (int)r.Varint();
            else if (f == 4) entityId = (uint)r.Varint();
            else if (w == 2 && Kinds.ContainsKey(f)) { kind = f; body = new R(r.Bytes()); }
            else r.Skip(w);
        }
        string name = Kinds.GetValueOrDefault(kind, "");
        if ((data["silent"] as JsonArray)?.Any(n => (string)n == name) == true) return;
        W resp = new W().U(1, seq);
        W cast = null;
        lock (gate)
        {
            JsonNode player = Arr(data, "players").FirstOrDefault(p => U64(p, "steamId") == playerId);
            if (player == null || (long)Num(player, "token") != token) resp.M(5, new W().S(1, "not_authorized"));
            else cast = Answer(c, name, resp, playerId, entityId, body);
        }
        await Send(c, new W().M(1, resp).ToArray());
        if (cast != null) await Broadcast(cast);
        if (name == "CameraSubscribe" && c.Cam != null && c.Camera == null) StartFrames(c);
    }

    /// <summary>Fills the response from the state (under the lock); returns a broadcast to send, if any.</summary>
    static W Answer(Conn c, string kind, W resp, ulong player, uint entityId, R body)
    {
        JsonObject team = data["team"] as JsonObject, clan = data["clan"] as JsonObject;
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        switch (kind)
        {
            case "GetInfo":
                {
                    var i = data["info"];
                    // Field 7, the player count, is the number of online team members here. The
                    // game server reports the players online on the whole server.
                    resp.M(6, new W().S(1, Str(i, "name")).S(2, Str(i, "headerImage")).S(3, Str(i, "url")).S(4, Str(i, "map"))
                        .U(5, (ulong)Num(i, "mapSize")).U(6, (ulong)Num(i, "wipeTime")).U(7, (ulong)Arr(team, "members").Count(m => Bool(m, "isOnline")))
                        .U(8, (ulong)Num(i, "maxPlayers")).U(9, (ulong)Num(i, "queuedPlayers")).U(10, (ulong)Num(i, "seed")).U(11, (ulong)Num(i, "salt")));
                    return null;
                }
            case "GetTime":
                {
                    var t = data["time"];
                    double day = Num(t, "dayLengthMinutes", 60);
                    // game hours run 24 per day length in real minutes, from the file's time at start
                    double hours = (Num(t, "time") + (DateTime.UtcNow - started).TotalMinutes * 24 / day) % 24;
                    resp.M(7, new W().F(1, day).F(2, Num(t, "timeScale", 1)).F(3, Num(t, "sunrise", 7)).F(4, Num(t, "sunset", 20)).F(5, hours));
                    return null;
                }
            case "GetMap":
                {
                    var m = data["map"];
                    // The map image is read from the JPEG named in the data file and sized from
                    // its frame header. The game server renders the map of its own world instead.
                    byte[] jpg = File.ReadAllBytes(Path.Combine(dataDir, Str(m, "jpg")));
                    JpegSize(jpg, out int w, out int h);
                    W map = new W().U(1, (ulong)w).U(2, (ulong)h).B(3, jpg).I(4, (long)Num(m, "oceanMargin"));
                    foreach (var mo in Arr(m, "monuments")) map.M(5, new W().S(1, Str(mo, "token")).F(2, Num(mo, "x")).F(3, Num(mo, "y")));
                    resp.M(8, map.S(6, Str(m, "background")));
                    return null;
                }
            case "GetTeamInfo": resp.M(9, Team(team)); return null;
            case "GetTeamChat": resp.M(10, Chat(Arr(data, "teamChat"), false)); return null;
            case "SendTeamMessage":
            case "SendClanMessage":
                {
                    bool isClan = kind == "SendClanMessage";
                    if (isClan && clan == null) return Error(resp, "no_clan");
                    var msg = new JsonObject { ["steamId"] = player, ["name"] = MemberName(player), ["message"] = Text(body), ["color"] = "#5af", ["time"] = now };
                    JsonArray chat = data[isClan ? "clanChat" : "teamChat"] as JsonArray ?? new JsonArray();
                    data[isClan ? "clanChat" : "teamChat"] = chat;
                    chat.Add(msg);
                    resp.M(4, new W());
                    W one = ChatMessage(msg, isClan);
                    return isClan ? new W().M(8, new W().I(1, (long)Num(clan, "clanId")).M(2, one)) : new W().M(5, new W().M(1, one));
                }
            case "GetEntityInfo":
            case "SetEntityValue":
            case "CheckSubscription":
            case "SetSubscription":
                {
                    JsonNode e = Arr(data, "switches").FirstOrDefault(s => U64(s, "entityId") == entityId);
                    if (e == null) return Error(resp, "not_found");
                    if (kind == "GetEntityInfo") resp.M(11, new W().I(1, (long)Num(e, "type", 1)).M(3, Payload(e)));
                    else if (kind == "CheckSubscription") resp.M(12, new W().Bool(1, Bool(e, "subscribed")));
                    else
                    {
                        e[kind == "SetEntityValue" ? "value" : "subscribed"] = BodyBool(body);
                        resp.M(4, new W());
                        if (kind == "SetEntityValue") return new W().M(6, new W().U(1, entityId).M(2, Payload(e)));
                    }
                    return null;
                }
            case "GetMapMarkers":
                {
                    W list = new W();
                    foreach (var m in Arr(data, "markers"))
                        list.M(1, new W().U(1, U64(m, "id")).I(2, (long)Num(m, "type")).F(3, Num(m, "x")).F(4, Num(m, "y"))
                            .U(5, U64(m, "steamId")).F(6, Num(m, "rotation")).F(7, Num(m, "radius")).S(11, Str(m, "name")));
                    resp.M(13, list);
                    return null;
                }
            case "PromoteToLeader":
                {
                    ulong target = body.Next(out _, out _) ? body.Varint() : 0;
                    if (team == null || U64(team, "leaderSteamId") != player) return Error(resp, "not_leader");
                    if (!Arr(team, "members").Any(m => U64(m, "steamId") == target)) return Error(resp, "not_found");
                    team["leaderSteamId"] = target;
                    resp.M(4, new W());
                    return new W().M(4, new W().U(1, player).M(2, Team(team)));
                }
            case "GetClanInfo":
                resp.M(15, clan == null ? new W() : new W().M(1, Clan(clan)));
                return null;
            case "SetClanMotd":
                if (clan == null) return Error(resp, "no_clan");
                clan["motd"] = Text(body); clan["motdTimestamp"] = now; clan["motdAuthor"] = player;
                resp.M(4, new W());
                return new W().M(7, new W().M(1, Clan(clan)));
            case "GetClanChat": resp.M(16, Chat(Arr(data, "clanChat"), true)); return null;
            case "CameraSubscribe":
                {
                    string id = Text(body);
                    JsonObject cam = Arr(data, "cameras").FirstOrDefault(x => Str(x, "id") == id) as JsonObject;
                    if (cam == null) return Error(resp, "not_found");
                    c.Camera?.Cancel();
                    c.Camera = null;
                    c.Cam = cam; c.X = Num(cam, "x"); c.Y = Num(cam, "y", 1.7); c.Z = Num(cam, "z"); c.Yaw = Num(cam, "yaw"); c.Pitch = Num(cam, "pitch");
                    resp.M(20, new W().I(1, (long)Num(cam, "width")).I(2, (long)Num(cam, "height")).F(3, Num(cam, "near", 0)).F(4, Num(cam, "far", 100))
                        .I(5, (long)Num(cam, "controlFlags")));
                    return null;
                }
            case "CameraUnsubscribe":
                c.Camera?.Cancel();
                c.Camera = null; c.Cam = null;
                resp.M(4, new W());
                return null;
            case "CameraInput":
                {
                    if (c.Cam == null) return Error(resp, "no_camera");
                    int buttons = 0; double mx = 0, my = 0;
                    while (body.Next(out int f, out int w))
                    {
                        if (f == 1) buttons = (int)body.Varint();
                        else if (f == 2) { var md = new R(body.Bytes()); while (md.Next(out int f2, out int w2)) { if (f2 == 1) mx = md.Float(); else if (f2 == 2) my = md.Float(); else md.Skip(w2); } }
                        else body.Skip(w);
                    }
                    c.Yaw += mx; c.Pitch = Math.Clamp(c.Pitch + my, -80, 80);
                    double fwd = ((buttons & 2) != 0 ? 1 : 0) - ((buttons & 4) != 0 ? 1 : 0), side = ((buttons & 16) != 0 ? 1 : 0) - ((buttons & 8) != 0 ? 1 : 0);
                    double yr = c.Yaw * Math.PI / 180;
                    c.X += fwd * Math.Sin(yr) + side * Math.Cos(yr);
                    c.Z += fwd * Math.Cos(yr) - side * Math.Sin(yr);
                    resp.M(4, new W());
                    return null;
                }
        }
        return Error(resp, "unknown_request");
    }

    static W Error(W resp, string e) { resp.M(5, new W().S(1, e)); return null; }

    static string MemberName(ulong id) => Str(Arr(data["team"], "members").FirstOrDefault(m => U64(m, "steamId") == id), "name");

    static string Text(R body) { string s = ""; while (body.Next(out int f, out int w)) { if (f == 1 && w == 2) s = Encoding.UTF8.GetString(body.Bytes()); else body.Skip(w); } return s; }

    static bool BodyBool(R body) { bool v = false; while (body.Next(out int f, out int w)) { if (f == 1 && w == 0) v = body.Varint() != 0; else body.Skip(w); } return v; }

    static W Payload(JsonNode e)
    {
        W p = new W().Bool(1, Bool(e, "value"));
        foreach (var it in Arr(e, "items")) p.M(2, new W().I(1, (long)Num(it, "itemId")).I(2, (long)Num(it, "quantity")).Bool(3, Bool(it, "isBlueprint")));
        return p.I(3, (long)Num(e, "capacity"));
    }

    static W Team(JsonNode team)
    {
        W t = new W().U(1, U64(team, "leaderSteamId"));
        foreach (var m in Arr(team, "members"))
            t.M(2, new W().U(1, U64(m, "steamId")).S(2, Str(m, "name")).F(3, Num(m, "x")).F(4, Num(m, "y")).Bool(5, Bool(m, "isOnline"))
                .U(6, (ulong)Num(m, "spawnTime")).Bool(7, Bool(m, "isAlive", true)).U(8, (ulong)Num(m, "deathTime")));
        return t;
    }

    static W ChatMessage(JsonNode m, bool clan)
    {
        W w = new W().U(1, U64(m, "steamId")).S(2, Str(m, "name")).S(3, Str(m, "message"));
        return clan ? w.I(4, (long)Num(m, "time")) : w.S(4, Str(m, "color")).U(5, (ulong)Num(m, "time"));
    }

    static W Chat(List<JsonNode> list, bool clan)
    {
        W w = new W();
        foreach (var m in list) w.M(1, ChatMessage(m, clan));
        return w;
    }

    static W Clan(JsonNode c)
    {
        int color = (int)Num(c, "color");
        W w = new W().I(1, (long)Num(c, "clanId")).S(2, Str(c, "name")).I(3, (long)Num(c, "created")).U(4, U64(c, "creator"))
            .S(5, Str(c, "motd")).I(6, (long)Num(c, "motdTimestamp")).U(7, U64(c, "motdAuthor")).U(9, (uint)((color << 1) ^ (color >> 31)));
        foreach (var r in Arr(c, "roles")) w.M(10, new W().I(1, (long)Num(r, "roleId")).I(2, (long)Num(r, "rank")).S(3, Str(r, "name")));
        foreach (var m in Arr(c, "members"))
            w.M(11, new W().U(1, U64(m, "steamId")).I(2, (long)Num(m, "roleId")).I(3, (long)Num(m, "joined")).I(4, (long)Num(m, "lastSeen"))
                .S(5, Str(m, "notes")).Bool(6, Bool(m, "online")));
        return w.I(13, (long)Num(c, "maxMemberCount"));
    }

    /// <summary>Width and height from the JPEG's start-of-frame marker.</summary>
    static void JpegSize(byte[] j, out int w, out int h)
    {
        w = h = 0;
        for (int i = 2; i + 9 < j.Length;)
        {
            if (j[i] != 0xFF) { i++; continue; }
            int m = j[i + 1], len = (j[i + 2] << 8) | j[i + 3];
            if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC) { h = (j[i + 5] << 8) | j[i + 6]; w = (j[i + 7] << 8) | j[i + 8]; return; }
            i += 2 + len;
        }
    }

    // ---------------- camera ----------------

    static void StartFrames(Conn c)
    {
        var cts = new CancellationTokenSource();
        c.Camera = cts;
        JsonObject cam = c.Cam;
        int width = (int)Num(cam, "width"), height = (int)Num(cam, "height"), cells = width * height;
        int perFrame = (int)Num(cam, "raysPerFrame", cells), frameMs = (int)Num(cam, "frameMs", 100);
        short[] pos = SamplePositions(width, height);
        // Rays here are traced against the fixed ground, box and ball of Ray and move only with
        // CameraInput. A game server's camera sees its own world.
        _ = Task.Run(async () =>
        {
            int next = 0;
            while (!cts.IsCancellationRequested)
            {
                var rays = new List<byte>();
                int[] cd = new int[64], ca = new int[64], cm = new int[64];
                for (int k = 0; k < perFrame; k++)
                {
                    int cell = (next + k) % cells;
                    Ray(c, cam, width, height, pos[2 * cell], pos[2 * cell + 1], out int d, out int a, out int m);
                    EncodeRay(rays, cd, ca, cm, d, a, m);
                }
                var frame = new W().F(1, Num(cam, "fov", 60)).I(2, next).B(3, rays.ToArray()).F(4, Num(cam, "far", 100));
                next = (next + perFrame) % cells;
                await Broadcast1(c, new W().M(10, frame));
                try { await Task.Delay(frameMs, cts.Token); } catch (TaskCanceledException) { }
            }
        });
    }

    static async Task Broadcast1(Conn c, W b) { try { await Send(c, new W().M(2, b).ToArray()); } catch { } }

    /// <summary>
    /// One ray of the scene (ground plane y = 0, a red box and a blue ball in front of the start pose): 10-bit distance
    /// (share of the far plane), 6-bit alignment (|cos| between ray and surface normal), material; sky is 1023/0/0.
    /// Frame y grows upward.
    /// </summary>
    static void Ray(Conn c, JsonNode cam, int w, int h, int px, int py, out int dist, out int align, out int mat)
    {
        double far = Num(cam, "far", 100), tanH = Math.Tan(Num(cam, "fov", 60) * Math.PI / 360);
        double sx = ((px + 0.5) / w * 2 - 1) * tanH * w / h, sy = ((py + 0.5) / h * 2 - 1) * tanH;
        double yaw = c.Yaw * Math.PI / 180, pitch = c.Pitch * Math.PI / 180;
        // camera frame: forward (yaw about y, pitch up), right, up
        double fx = Math.Sin(yaw) * Math.Cos(pitch), fy = Math.Sin(pitch), fz = Math.Cos(yaw) * Math.Cos(pitch);
        double rx = Math.Cos(yaw), rz = -Math.Sin(yaw);
        double ux = -Math.Sin(yaw) * Math.Sin(pitch), uy = Math.Cos(pitch), uz = -Math.Cos(yaw) * Math.Sin(pitch);
        double dx = fx + sx * rx + sy * ux, dy = fy + sy * uy, dz = fz + sx * rz + sy * uz;
        double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        dx /= len; dy /= len; dz /= len;
        double best = far; double nx = 0, ny = 0, nz = 0; mat = -1;
        if (dy < 0) { double t = -c.Y / dy; if (t < best) { best = t; nx = 0; ny = 1; nz = 0; mat = 0; } }
        // box 2 x 2 x 2 centred at (0, 1, 10)
        double tmin = 0, tmax = best; int axis = -1;
        double[] o = { c.X, c.Y, c.Z }, d = { dx, dy, dz }, lo = { -1, 0, 9 }, hi = { 1, 2, 11 };
        for (int i = 0; i < 3 && tmin <= tmax; i++)
        {
            if (Math.Abs(d[i]) < 1e-12) { if (o[i] < lo[i] || o[i] > hi[i]) tmin = tmax + 1; continue; }
            double t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > tmin) { tmin = t1; axis = i; }
            tmax = Math.Min(tmax, t2);
        }
        if (tmin <= tmax && axis >= 0 && tmin < best) { best = tmin; nx = axis == 0 ? 1 : 0; ny = axis == 1 ? 1 : 0; nz = axis == 2 ? 1 : 0; mat = 6; }
        // ball radius 1.5 at (4, 1.5, 12)
        double ox = c.X - 4, oy = c.Y - 1.5, oz = c.Z - 12, b = ox * dx + oy * dy + oz * dz, q = b * b - (ox * ox + oy * oy + oz * oz - 2.25);
        if (q >= 0) { double t = -b - Math.Sqrt(q); if (t > 0 && t < best) { best = t; nx = (ox + t * dx) / 1.5; ny = (oy + t * dy) / 1.5; nz = (oz + t * dz) / 1.5; mat = 2; } }
        if (mat < 0) { dist = 1023; align = 0; mat = 0; return; }
        dist = Math.Min(1022, (int)Math.Round(best / far * 1023));
        align = (int)Math.Round(Math.Abs(nx * dx + ny * dy + nz * dz) * 63);
    }

    /// <summary>
    /// Ray forms: 0..63 repeat of cached slot; 64|slot + (distance delta + 15) &lt;&lt; 3 | (alignment delta + 3);
    /// 128|slot + distance delta + 127; 192|material + 10-bit distance and alignment (255 + 3 bytes when the material
    /// does not fit 6 bits). Only full forms fill the 64-slot cache, at a hash of the ray.
    /// </summary>
    static void EncodeRay(List<byte> o, int[] cd, int[] ca, int[] cm, int d, int a, int m)
    {
        int h = (3 * (d / 128) + 5 * (a / 16) + 7 * m) & 63;
        int dd = d - cd[h], da = a - ca[h];
        if (cm[h] == m && dd == 0 && da == 0) { o.Add((byte)h); return; }
        if (cm[h] == m && da == 0 && dd >= -127 && dd <= 128) { o.Add((byte)(128 | h)); o.Add((byte)(dd + 127)); return; }
        if (cm[h] == m && dd >= -15 && dd <= 16 && da >= -3 && da <= 4) { o.Add((byte)(64 | h)); o.Add((byte)(((dd + 15) << 3) | (da + 3))); return; }
        o.Add((byte)(m < 63 ? 192 | m : 255));
        o.Add((byte)(d >> 2));
        o.Add((byte)(((d & 3) << 6) | a));
        if (m >= 63) o.Add((byte)m);
        cd[h] = d; ca[h] = a; cm[h] = m;
    }

    /// <summary>Cell order of the rays: cells row by row, shuffled from the last down by xorshift seeded 1337.</summary>
    static short[] SamplePositions(int w, int h)
    {
        var pos = new short[w * h * 2];
        int i = 0;
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) { pos[i++] = (short)x; pos[i++] = (short)y; }
        uint s = Xorshift(1337);
        for (int n = w * h - 1; n >= 1; n--)
        {
            int a = 2 * n, b = 2 * (int)(s * (double)(n + 1) / 4294967295.0);
            s = Xorshift(s);
            (pos[a], pos[b]) = (pos[b], pos[a]);
            (pos[a + 1], pos[b + 1]) = (pos[b + 1], pos[a + 1]);
        }
        return pos;
    }

    static uint Xorshift(uint x) { x ^= x << 13; x ^= x >> 17; x ^= x << 5; return x; }

    // ---------------- data ----------------

    static List<JsonNode> Arr(JsonNode o, string k) => (o?[k] as JsonArray)?.Where(n => n != null).ToList() ?? new List<JsonNode>();
    static string Str(JsonNode o, string k) => o?[k] is JsonValue v ? v.ToString() : "";
    static double Num(JsonNode o, string k, double d = 0) => o?[k] is JsonValue v ? (v.TryGetValue(out double x) ? x : double.Parse(v.ToString(), System.Globalization.CultureInfo.InvariantCulture)) : d;
    static bool Bool(JsonNode o, string k, bool d = false) => o?[k] is JsonValue v ? v.GetValue<bool>() : d;
    static ulong U64(JsonNode o, string k) => o?[k] is JsonValue v ? (v.TryGetValue(out ulong u) ? u : ulong.Parse(v.ToString())) : 0;

    // ---------------- protobuf ----------------

    sealed class W
    {
        readonly MemoryStream ms = new MemoryStream();
        void Var(ulong v) { while (v >= 0x80) { ms.WriteByte((byte)(v | 0x80)); v >>= 7; } ms.WriteByte((byte)v); }
        void Tag(int f, int w) => Var((ulong)((f << 3) | w));
        public W U(int f, ulong v) { Tag(f, 0); Var(v); return this; }
        public W I(int f, long v) { Tag(f, 0); Var((ulong)v); return this; }
        public W Bool(int f, bool v) => U(f, v ? 1UL : 0UL);
        public W F(int f, double v) { Tag(f, 5); ms.Write(BitConverter.GetBytes((float)v)); return this; }
        public W B(int f, byte[] b) { Tag(f, 2); Var((ulong)b.Length); ms.Write(b); return this; }
        public W S(int f, string s) => B(f, Encoding.UTF8.GetBytes(s ?? ""));
        public W M(int f, W sub) => B(f, sub.ToArray());
        public byte[] ToArray() => ms.ToArray();
    }

    sealed class R
    {
        readonly byte[] b; int p;
        public R(byte[] b) { this.b = b; }
        public bool Next(out int f, out int w) { f = w = 0; if (p >= b.Length) return false; ulong t = Varint(); f = (int)(t >> 3); w = (int)(t & 7); return true; }
        public ulong Varint() { ulong v = 0; for (int s = 0; ; s += 7) { byte x = b[p++]; v |= (ulong)(x & 0x7F) << s; if (x < 0x80) return v; } }
        public byte[] Bytes() { int n = (int)Varint(); byte[] r = b[p..(p + n)]; p += n; return r; }
        public float Float() { float v = BitConverter.ToSingle(b, p); p += 4; return v; }
        public void Skip(int w) { if (w == 0) Varint(); else if (w == 1) p += 8; else if (w == 2) Bytes(); else if (w == 5) p += 4; }
    }
}
