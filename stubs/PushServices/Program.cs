// Stand-in for the push hosts the library calls: FCM check-in and registration
// (android.clients.google.com /checkin, /c2dm/register3), Expo (/--/api/v2/push/getExpoPushToken)
// and the Rust+ companion API (/api/push/register). One HTTP server on 127.0.0.1.
// Usage: dotnet PushServices.dll DATA.json
//   DATA.json: { "sender": "976529667804", "authTokens": ["..."], "checkinCut": 0 }
//   sender      the sender id register3 accepts;
//   authTokens  the auth tokens the companion API knows;
//   checkinCut  when above 0, the check-in answer is cut to that many bytes.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

static class Program
{
    static string sender;
    static readonly HashSet<string> authTokens = new HashSet<string>();
    static int checkinCut;
    static readonly Dictionary<ulong, ulong> devices = new Dictionary<ulong, ulong>();     // android id -> security token
    static readonly Dictionary<string, ulong> fcmTokens = new Dictionary<string, ulong>(); // FCM token -> android id
    static readonly Dictionary<string, Dictionary<string, string>> registered = new Dictionary<string, Dictionary<string, string>>(); // auth -> device -> push token

    static void Main(string[] args)
    {
        using (JsonDocument data = JsonDocument.Parse(File.ReadAllText(args[0])))
        {
            JsonElement root = data.RootElement, e;
            sender = root.TryGetProperty("sender", out e) ? e.GetString() : "976529667804";
            if (root.TryGetProperty("authTokens", out e)) foreach (JsonElement t in e.EnumerateArray()) authTokens.Add(t.GetString());
            if (root.TryGetProperty("checkinCut", out e)) checkinCut = e.GetInt32();
        }
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        HttpListener http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        Console.WriteLine("port=" + port);
        Console.WriteLine("ready");
        Console.Out.Flush();
        while (true)
        {
            HttpListenerContext ctx = http.GetContext();
            try { Handle(ctx); }
            catch (Exception ex) { Answer(ctx, 500, "text/plain", ex.Message); }
        }
    }

    static void Handle(HttpListenerContext ctx)
    {
        byte[] body;
        using (MemoryStream ms = new MemoryStream()) { ctx.Request.InputStream.CopyTo(ms); body = ms.ToArray(); }
        string path = ctx.Request.Url.AbsolutePath;
        if (ctx.Request.HttpMethod != "POST") Answer(ctx, 405, "text/plain", "POST only");
        else if (path == "/checkin") CheckIn(ctx, body);
        else if (path == "/c2dm/register3") Register3(ctx, Encoding.UTF8.GetString(body));
        else if (path == "/--/api/v2/push/getExpoPushToken") Expo(ctx, Encoding.UTF8.GetString(body));
        else if (path == "/api/push/register") Companion(ctx, Encoding.UTF8.GetString(body));
        else Answer(ctx, 404, "text/plain", "not found: " + path);
    }

    // Check-in: the request must be a protobuf message holding the checkin sub-message (field 4).
    // The answer holds a new android id (field 7) and security token (field 8), both fixed64.
    static void CheckIn(HttpListenerContext ctx, byte[] req)
    {
        bool hasCheckin = false;
        int pos = 0;
        while (pos < req.Length)
        {
            ulong tag = Varint(req, ref pos);
            int field = (int)(tag >> 3), wire = (int)(tag & 7);
            if (wire == 0) Varint(req, ref pos);
            else if (wire == 1) pos += 8;
            else if (wire == 5) pos += 4;
            else if (wire == 2) { int len = (int)Varint(req, ref pos); pos += len; if (field == 4) hasCheckin = true; }
            else { Answer(ctx, 400, "text/plain", "bad protobuf"); return; }
            if (pos > req.Length) { Answer(ctx, 400, "text/plain", "bad protobuf"); return; }
        }
        if (!hasCheckin) { Answer(ctx, 400, "text/plain", "no checkin"); return; }
        // The real check-in service's answer carries further fields besides these two. This stub
        // answers with only a random android id and security token.
        ulong id = RandomNonZero(), token = RandomNonZero();
        devices[id] = token;
        byte[] answer = new byte[18];
        answer[0] = (7 << 3) | 1;
        BinaryPrimitives.WriteUInt64LittleEndian(new Span<byte>(answer, 1, 8), id);
        answer[9] = (8 << 3) | 1;
        BinaryPrimitives.WriteUInt64LittleEndian(new Span<byte>(answer, 10, 8), token);
        // Cutting the answer to checkinCut bytes is a setting of this stub only. The real service
        // sends its whole message.
        if (checkinCut > 0 && checkinCut < answer.Length) Array.Resize(ref answer, checkinCut);
        Answer(ctx, 200, "application/x-protobuf", answer);
    }

    // Registration: "AidLogin id:token" must be a pair check-in handed out, device that id, sender the expected one.
    static void Register3(HttpListenerContext ctx, string form)
    {
        Dictionary<string, string> f = new Dictionary<string, string>();
        foreach (string kv in form.Split('&'))
        {
            int eq = kv.IndexOf('=');
            if (eq > 0) f[Uri.UnescapeDataString(kv.Substring(0, eq))] = Uri.UnescapeDataString(kv.Substring(eq + 1).Replace('+', ' '));
        }
        string auth = ctx.Request.Headers["Authorization"] ?? "";
        string[] pair = auth.StartsWith("AidLogin ") ? auth.Substring(9).Split(':') : new string[0];
        ulong id = 0, token = 0, known;
        string error = null;
        if (pair.Length != 2 || !ulong.TryParse(pair[0], out id) || !ulong.TryParse(pair[1], out token)
            || !devices.TryGetValue(id, out known) || known != token) error = "AUTHENTICATION_FAILED";
        else if (!f.ContainsKey("device") || f["device"] != pair[0]) error = "DEVICE_MISMATCH";
        else if (!f.ContainsKey("sender") || f["sender"] != sender) error = "INVALID_SENDER";
        else if (!f.ContainsKey("app") || f["app"].Length == 0) error = "MISSING_APP";
        if (error != null) { Answer(ctx, 200, "text/plain", "Error=" + error); return; }
        // Here the FCM token is the android id in hex, a colon, and a SHA-256 hex digest that
        // mixes in a random number. Real registration tokens are opaque strings issued by the
        // service and are not built from these fields.
        string fcm = id.ToString("x16") + ":" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id + "/" + f["app"] + "/" + sender + "/" + RandomNonZero()))).ToLowerInvariant();
        fcmTokens[fcm] = id;
        Answer(ctx, 200, "text/plain", "token=" + fcm);
    }

    // Expo: a push token only for an FCM token that registration handed out.
    static void Expo(HttpListenerContext ctx, string json)
    {
        JsonElement r = JsonDocument.Parse(json).RootElement;
        string type = Str(r, "type"), device = Str(r, "deviceToken"), app = Str(r, "appId"), deviceId = Str(r, "deviceId");
        string error = null;
        if (type != "fcm") error = "type must be fcm";
        else if (!fcmTokens.ContainsKey(device)) error = "unknown deviceToken";
        else if (app.Length == 0 || deviceId.Length == 0) error = "appId and deviceId are required";
        if (error != null) { Answer(ctx, 400, "application/json", JsonSerializer.Serialize(new { errors = new[] { new { code = "VALIDATION_ERROR", message = error } } })); return; }
        // Here the Expo token is a hash of the FCM token and deviceId, so the same pair always
        // gets the same token. The real Expo service issues the token itself.
        string expo = "ExponentPushToken[" + Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(device + "/" + deviceId))).Substring(0, 22).Replace('+', '-').Replace('/', '_') + "]";
        Answer(ctx, 200, "application/json", JsonSerializer.Serialize(new { data = new { expoPushToken = expo } }));
    }

    // Companion API: registers a push token for a known auth token.
    static void Companion(HttpListenerContext ctx, string json)
    {
        JsonElement r = JsonDocument.Parse(json).RootElement;
        string auth = Str(r, "AuthToken"), device = Str(r, "DeviceId"), push = Str(r, "PushToken");
        if (auth.Length == 0 || !authTokens.Contains(auth)) { Answer(ctx, 401, "text/plain", "unknown auth token"); return; }
        if (device.Length == 0 || push.Length == 0) { Answer(ctx, 400, "text/plain", "DeviceId and PushToken are required"); return; }
        Dictionary<string, string> mine;
        if (!registered.TryGetValue(auth, out mine)) registered[auth] = mine = new Dictionary<string, string>();
        mine[device] = push;
        Answer(ctx, 200, "application/json", JsonSerializer.Serialize(new { devices = mine.Count }));
    }

    static string Str(JsonElement o, string key)
    {
        JsonElement e;
        return o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out e) && e.ValueKind == JsonValueKind.String ? e.GetString() : "";
    }

    static ulong Varint(byte[] b, ref int pos)
    {
        ulong v = 0;
        for (int shift = 0; pos < b.Length && shift < 64; shift += 7)
        {
            byte x = b[pos++];
            v |= (ulong)(x & 0x7F) << shift;
            if ((x & 0x80) == 0) return v;
        }
        throw new FormatException("bad varint");
    }

    static ulong RandomNonZero()
    {
        ulong v;
        do v = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8)); while (v == 0);
        return v;
    }

    static void Answer(HttpListenerContext ctx, int status, string type, string text) { Answer(ctx, status, type, Encoding.UTF8.GetBytes(text)); }

    static void Answer(HttpListenerContext ctx, int status, string type, byte[] body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body, 0, body.Length);
        ctx.Response.Close();
    }
}
