// Stand-in for the Telegram Bot API (the host behind Tg.ApiBase), for TelegramBot and Tg.
// Bot side: /bot<token>/<method> for the methods the project calls. One bot token is known (from
// the data file or --token); any other gets 401. Chats, messages, updates and callback queries are
// kept in memory. User side (a person in a private chat with the bot), JSON in and out:
//   POST /user/send  {"user_id","first_name","text","age"(s ago),"reply_to"}  a message to the bot
//   POST /user/press {"user_id","message_id","button"(label) or "data"}      presses an inline button
//   POST /user/limit {"method","count","retry_after"}  the next count calls of method answer 429
//   GET  /user/state   what the bot sent (messages, callback answers, actions, commands, calls)
//   GET  /user/photo?chat_id=&message_id=   the bytes of a photo the bot sent
// Start: TelegramApi --data FILE | --token TOKEN. Data file: {"token","username","first_name",
// "webhook"}. Prints "port=N", "user_port=M" (bot and user side, 127.0.0.1), then "ready".
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// Main reads the token settings, starts one HttpListener on two free loopback ports and runs
/// Handle for each request, telling the user side from the bot side by the port the request came in
/// on. Bot calls are checked against the token and against the rate limits set through /user/limit,
/// parsed by Params and passed to GetUpdates or BotCall. The shared static collections are read and
/// changed under the Gate lock. GetUpdates waits outside that lock on the Changed task, which
/// Signal completes and replaces each time AddUpdate queues an update.
/// </summary>
static class Program
{
    sealed class TgError : Exception
    {
        public readonly int Code; public readonly int RetryAfter;
        public TgError(int code, string description, int retryAfter = 0) : base(description) { Code = code; RetryAfter = retryAfter; }
    }

    sealed class Chat { public long Id; public string FirstName = "", Username = ""; public long Next = 1; }

    sealed class Msg
    {
        public long ChatId, Id, Date, ReplyTo; public bool FromBot, Edited;
        public string Text, ParseMode, Caption; public JsonNode Markup; public byte[] Photo;
    }

    sealed class Callback { public string Id, Data, Text; public long ChatId, MessageId; public bool Answered, Alert; }

    static readonly object Gate = new object();
    static string Token = "", Username = "test_bot", FirstName = "Test bot", Webhook = "";
    static long BotId, NextUpdate = 1, NextCallback = 7000000001;
    static readonly Dictionary<long, Chat> Chats = new();
    static readonly List<Msg> Messages = new();
    static readonly List<JsonObject> Updates = new();
    static readonly Dictionary<string, Callback> Callbacks = new();
    static readonly JsonArray Actions = new(), Calls = new();
    static JsonNode Commands;
    static readonly Dictionary<string, (int Count, int RetryAfter)> Limits = new();
    static TaskCompletionSource Changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    static readonly HashSet<string> HtmlTags = new() { "b", "strong", "i", "em", "u", "ins", "s", "strike", "del",
        "a", "code", "pre", "span", "tg-spoiler", "tg-emoji", "blockquote" };

    static async Task Main(string[] args)
    {
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--token") Token = args[i + 1];
            else if (args[i] == "--data")
            {
                var d = JsonNode.Parse(File.ReadAllText(args[i + 1])).AsObject();
                Token = (string)d["token"] ?? Token;
                Username = (string)d["username"] ?? Username;
                FirstName = (string)d["first_name"] ?? FirstName;
                Webhook = (string)d["webhook"] ?? Webhook;
            }
        }
        if (Token.Length == 0) { Console.Error.WriteLine("usage: TelegramApi --data FILE | --token TOKEN"); Environment.Exit(2); }
        long.TryParse(Token.Split(':')[0], out BotId);
        int port = FreePort(), userPort = FreePort();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Prefixes.Add("http://127.0.0.1:" + userPort + "/");
        listener.Start();
        Console.WriteLine("port=" + port);
        Console.WriteLine("user_port=" + userPort);
        Console.WriteLine("ready");
        Console.Out.Flush();
        while (true)
        {
            HttpListenerContext ctx = await listener.GetContextAsync();
            _ = Task.Run(() => Handle(ctx, ctx.Request.Url.Port == userPort));
        }
    }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    static async Task Handle(HttpListenerContext ctx, bool userSide)
    {
        int code = 200;
        JsonNode reply;
        string method = "";
        try
        {
            var ms = new MemoryStream();
            await ctx.Request.InputStream.CopyToAsync(ms);
            byte[] body = ms.ToArray();
            string path = ctx.Request.Url.AbsolutePath;
            if (userSide)
            {
                if (path == "/user/photo")
                {
                    byte[] photo;
                    lock (Gate) photo = Find(long.Parse(ctx.Request.QueryString["chat_id"]), long.Parse(ctx.Request.QueryString["message_id"]))?.Photo;
                    if (photo == null) throw new TgError(404, "Not Found: no such photo");
                    ctx.Response.ContentType = "image/jpeg";
                    await ctx.Response.OutputStream.WriteAsync(photo);
                    ctx.Response.Close();
                    return;
                }
                JsonObject q = body.Length > 0 ? JsonNode.Parse(body).AsObject() : new JsonObject();
                lock (Gate) reply = UserCall(path, q);
            }
            else
            {
                Match m = Regex.Match(path, "^/bot([^/]+)/([A-Za-z]+)$");
                if (!m.Success) throw new TgError(404, "Not Found");
                method = m.Groups[2].Value;
                if (m.Groups[1].Value != Token) throw new TgError(401, "Unauthorized");
                var files = new Dictionary<string, byte[]>();
                JsonObject p = Params(ctx.Request, body, files);
                lock (Gate)
                {
                    if (Limits.TryGetValue(method, out var lim) && lim.Count > 0)
                    {
                        Limits[method] = (lim.Count - 1, lim.RetryAfter);
                        throw new TgError(429, "Too Many Requests: retry after " + lim.RetryAfter, lim.RetryAfter);
                    }
                }
                reply = method == "getUpdates" ? await GetUpdates(p) : BotCall(method, p, files);
            }
            reply = new JsonObject { ["ok"] = true, ["result"] = reply };
        }
        catch (Exception e)
        {
            var err = e as TgError ?? new TgError(400, "Bad Request: " + e.Message);
            code = err.Code;
            var o = new JsonObject { ["ok"] = false, ["error_code"] = err.Code, ["description"] = err.Message };
            if (err.RetryAfter > 0) o["parameters"] = new JsonObject { ["retry_after"] = err.RetryAfter };
            reply = o;
        }
        if (method.Length > 0) lock (Gate) Calls.Add(new JsonObject { ["method"] = method, ["code"] = code });
        try
        {
            byte[] bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
            ctx.Response.StatusCode = code;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
        catch (Exception) { } // the bot gave up waiting (a stopped long poll)
    }

    // Parameters from the query string, then the body: JSON or multipart (files kept apart).
    static JsonObject Params(HttpListenerRequest req, byte[] body, Dictionary<string, byte[]> files)
    {
        var p = new JsonObject();
        foreach (string k in req.QueryString.AllKeys) if (k != null) p[k] = req.QueryString[k];
        string type = req.ContentType ?? "";
        if (body.Length == 0) return p;
        if (type.StartsWith("application/json"))
            foreach (var kv in JsonNode.Parse(body).AsObject()) p[kv.Key] = kv.Value?.DeepClone();
        else if (type.StartsWith("multipart/form-data"))
        {
            byte[] delim = Encoding.ASCII.GetBytes("--" + Regex.Match(type, "boundary=\"?([^\";]+)").Groups[1].Value);
            int pos = Index(body, delim, 0);
            while (pos >= 0)
            {
                int start = pos + delim.Length;
                if (start + 1 < body.Length && body[start] == '-' && body[start + 1] == '-') break;
                int next = Index(body, delim, start);
                int head = Index(body, "\r\n\r\n"u8.ToArray(), start);
                if (next < 0 || head < 0 || head > next) throw new TgError(400, "Bad Request: can't parse multipart body");
                string headers = Encoding.UTF8.GetString(body, start, head - start);
                string name = Regex.Match(headers, "(?<![A-Za-z])name=\"([^\"]*)\"").Groups[1].Value;
                byte[] data = body[(head + 4)..(next - 2)];
                if (headers.Contains("filename=")) files[name] = data;
                else p[name] = Encoding.UTF8.GetString(data);
                pos = next;
            }
        }
        return p;
    }

    static int Index(byte[] b, byte[] what, int from)
    {
        int i = b.AsSpan(from).IndexOf(what);
        return i < 0 ? -1 : i + from;
    }

    static string S(JsonObject p, string k)
    {
        JsonNode n = p[k];
        if (n == null) return null;
        return n is JsonValue v && v.TryGetValue(out string s) ? s : n.ToJsonString();
    }

    static long L(JsonObject p, string k) { return long.TryParse(S(p, k), out long x) ? x : 0; }

    // A JSON parameter may come as JSON or as a string holding JSON (multipart).
    static JsonNode J(JsonObject p, string k)
    {
        JsonNode n = p[k];
        if (n is JsonValue v && v.TryGetValue(out string s))
        {
            try { return JsonNode.Parse(s); }
            catch (Exception) { throw new TgError(400, "Bad Request: can't parse " + k + " JSON object"); }
        }
        return n?.DeepClone();
    }

    static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

    static void Signal()
    {
        TaskCompletionSource old = Changed;
        Changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        old.TrySetResult();
    }

    static void AddUpdate(string kind, JsonNode value)
    {
        Updates.Add(new JsonObject { ["update_id"] = NextUpdate++, [kind] = value });
        Signal();
    }

    static Chat ChatOf(JsonObject p)
    {
        if (!Chats.TryGetValue(L(p, "chat_id"), out Chat c)) throw new TgError(400, "Bad Request: chat not found");
        return c;
    }

    static Msg Find(long chatId, long id) { return Messages.Find(m => m.ChatId == chatId && m.Id == id); }

    static JsonObject UserJson(Chat c)
    {
        return new JsonObject { ["id"] = c.Id, ["is_bot"] = false, ["first_name"] = c.FirstName, ["username"] = c.Username };
    }

    static JsonObject MsgJson(Msg m)
    {
        Chat c = Chats[m.ChatId];
        var o = new JsonObject
        {
            ["message_id"] = m.Id,
            ["from"] = m.FromBot ? new JsonObject { ["id"] = BotId, ["is_bot"] = true, ["first_name"] = FirstName, ["username"] = Username } : UserJson(c),
            ["chat"] = new JsonObject { ["id"] = c.Id, ["type"] = "private", ["first_name"] = c.FirstName, ["username"] = c.Username },
            ["date"] = m.Date
        };
        // edit_date is set to the time of each serialization, not to the time of the edit, unlike
        // Telegram, which keeps the moment the message was last edited.
        if (m.Edited) o["edit_date"] = Now();
        if (m.Photo != null)
        {
            // A single photo size is given, with no file_unique_id, width or height, whereas
            // Telegram returns several sizes that each carry those fields.
            o["photo"] = new JsonArray(new JsonObject { ["file_id"] = "photo-" + m.ChatId + "-" + m.Id, ["file_size"] = m.Photo.Length });
            if (!string.IsNullOrEmpty(m.Caption)) o["caption"] = Render(m.Caption, m.ParseMode);
        }
        else o["text"] = Render(m.Text, m.ParseMode);
        if (m.ReplyTo > 0 && Find(m.ChatId, m.ReplyTo) is Msg r) o["reply_to_message"] = MsgJson(r);
        if (m.Markup != null) o["reply_markup"] = m.Markup.DeepClone();
        return o;
    }

    // The text a user sees: HTML checked for balanced, known tags and decoded, or an error.
    static string Render(string text, string parseMode)
    {
        // Only HTML is parsed; text sent with Markdown or MarkdownV2 comes back unchanged, markup
        // included, where Telegram would parse it. Even for HTML only the decoded plain text is
        // returned, with no entities array of the kind Telegram sends next to the text.
        if (!string.Equals(parseMode, "HTML", StringComparison.OrdinalIgnoreCase)) return text;
        var open = new Stack<string>();
        var sb = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '<')
            {
                int end = text.IndexOf('>', i);
                if (end < 0) throw Parse("Unclosed start tag at byte offset " + Offset(text, i));
                string inner = text.Substring(i + 1, end - i - 1);
                bool closing = inner.StartsWith('/');
                string name = Regex.Match(closing ? inner.Substring(1) : inner, "^[A-Za-z-]*").Value.ToLowerInvariant();
                if (!HtmlTags.Contains(name))
                    throw Parse("Unsupported " + (closing ? "end" : "start") + " tag \"" + name + "\" at byte offset " + Offset(text, i));
                if (!closing) open.Push(name);
                else if (open.Count == 0 || open.Peek() != name)
                    throw Parse(open.Count == 0 ? "Unexpected end tag at byte offset " + Offset(text, i)
                        : "Can't find end tag corresponding to start tag \"" + open.Peek() + "\"");
                else open.Pop();
                i = end;
                continue;
            }
            if (c == '&')
            {
                Match e = Regex.Match(text.Substring(i), "^&(lt|gt|amp|quot|#[0-9]{1,6});");
                if (e.Success)
                {
                    string n = e.Groups[1].Value;
                    sb.Append(n == "lt" ? "<" : n == "gt" ? ">" : n == "amp" ? "&" : n == "quot" ? "\"" : char.ConvertFromUtf32(int.Parse(n.Substring(1))));
                    i += e.Length - 1;
                    continue;
                }
            }
            sb.Append(c);
        }
        if (open.Count > 0) throw Parse("Can't find end tag corresponding to start tag \"" + open.Peek() + "\"");
        return sb.ToString();
    }

    static TgError Parse(string what) { return new TgError(400, "Bad Request: can't parse entities: " + what); }

    static int Offset(string s, int i) { return Encoding.UTF8.GetByteCount(s.AsSpan(0, i)); }

    static JsonNode Markup(JsonObject p)
    {
        if (p["reply_markup"] == null) return null;
        if (J(p, "reply_markup") is not JsonObject m) throw new TgError(400, "Bad Request: can't parse reply keyboard markup JSON object");
        JsonNode rows = m["inline_keyboard"] ?? m["keyboard"];
        if (rows == null) return m;
        foreach (JsonNode row in rows.AsArray())
            foreach (JsonNode b in row.AsArray())
            {
                if (string.IsNullOrEmpty((string)b["text"])) throw new TgError(400, "Bad Request: text of a button is empty");
                if (m["inline_keyboard"] == null) continue;
                string data = (string)b["callback_data"];
                if (data == null && b["url"] == null) throw new TgError(400, "Bad Request: text buttons are unallowed in the inline keyboard");
                if (data != null && (data.Length == 0 || Encoding.UTF8.GetByteCount(data) > 64)) throw new TgError(400, "Bad Request: BUTTON_DATA_INVALID");
            }
        return m;
    }

    static async Task<JsonNode> GetUpdates(JsonObject p)
    {
        long offset = L(p, "offset");
        DateTime until = DateTime.UtcNow.AddSeconds(Math.Clamp(L(p, "timeout"), 0, 50));
        JsonNode allowedNode = p["allowed_updates"] == null ? null : J(p, "allowed_updates");
        var allowed = allowedNode is JsonArray a && a.Count > 0 ? a.Select(x => (string)x).ToHashSet() : null;
        while (true)
        {
            Task changed;
            lock (Gate)
            {
                if (Webhook.Length > 0)
                    throw new TgError(409, "Conflict: can't use getUpdates method while webhook is active; use deleteWebhook to delete the webhook first");
                // A negative offset is ignored here, whereas Telegram takes it as a count of
                // updates from the end of the queue.
                if (offset > 0) Updates.RemoveAll(u => (long)u["update_id"] < offset);
                // The limit parameter is not read: up to 100 updates are always returned, while
                // Telegram returns at most the limit the caller asks for.
                var list = Updates.Where(u => allowed == null || u.Any(kv => allowed.Contains(kv.Key))).Take(100).ToList();
                if (list.Count > 0 || DateTime.UtcNow >= until) return new JsonArray(list.Select(u => u.DeepClone()).ToArray());
                changed = Changed.Task;
            }
            TimeSpan left = until - DateTime.UtcNow;
            if (left > TimeSpan.Zero) await Task.WhenAny(changed, Task.Delay(left));
        }
    }

    static JsonNode BotCall(string method, JsonObject p, Dictionary<string, byte[]> files)
    {
        lock (Gate)
        {
            switch (method)
            {
                case "getMe":
                    return new JsonObject { ["id"] = BotId, ["is_bot"] = true, ["first_name"] = FirstName, ["username"] = Username };
                case "deleteWebhook":
                    Webhook = "";
                    if (S(p, "drop_pending_updates") == "true") Updates.Clear();
                    return true;
                case "sendMessage":
                case "sendPhoto":
                {
                    Chat c = ChatOf(p);
                    var m = new Msg { ChatId = c.Id, FromBot = true, Date = Now(), ParseMode = S(p, "parse_mode"), ReplyTo = L(p, "reply_to_message_id") };
                    if (method == "sendMessage")
                    {
                        m.Text = S(p, "text") ?? "";
                        string shown = Render(m.Text, m.ParseMode);
                        if (shown.Trim().Length == 0) throw new TgError(400, "Bad Request: message text is empty");
                        if (shown.Length > 4096) throw new TgError(400, "Bad Request: message is too long");
                    }
                    else
                    {
                        if (!files.TryGetValue("photo", out m.Photo) || m.Photo.Length == 0) throw new TgError(400, "Bad Request: there is no photo in the request");
                        m.Caption = S(p, "caption");
                        if (m.Caption != null && Render(m.Caption, m.ParseMode).Length > 1024) throw new TgError(400, "Bad Request: message caption is too long");
                    }
                    if (m.ReplyTo > 0 && Find(c.Id, m.ReplyTo) == null && S(p, "allow_sending_without_reply") != "true")
                        throw new TgError(400, "Bad Request: message to be replied not found");
                    m.Markup = Markup(p);
                    m.Id = c.Next++;
                    Messages.Add(m);
                    return MsgJson(m);
                }
                case "editMessageText":
                {
                    Msg m = Find(ChatOf(p).Id, L(p, "message_id"));
                    if (m == null || !m.FromBot) throw new TgError(400, "Bad Request: message to edit not found");
                    if (m.Photo != null) throw new TgError(400, "Bad Request: there is no text in the message to edit");
                    string text = S(p, "text") ?? "", mode = S(p, "parse_mode");
                    if (Render(text, mode).Trim().Length == 0) throw new TgError(400, "Bad Request: message text is empty");
                    JsonNode markup = Markup(p);
                    if (Render(text, mode) == Render(m.Text, m.ParseMode) && JsonNode.DeepEquals(markup, m.Markup))
                        throw new TgError(400, "Bad Request: message is not modified: specified new message content and reply markup are exactly the same as a current content and reply markup of the message");
                    m.Text = text; m.ParseMode = mode; m.Markup = markup; m.Edited = true;
                    return MsgJson(m);
                }
                case "deleteMessage":
                {
                    Msg m = Find(ChatOf(p).Id, L(p, "message_id"));
                    if (m == null) throw new TgError(400, "Bad Request: message to delete not found");
                    // Any message in the chat is removed, from either side and of any age, while
                    // Telegram refuses to delete some older messages.
                    Messages.Remove(m);
                    return true;
                }
                case "answerCallbackQuery":
                {
                    if (!Callbacks.TryGetValue(S(p, "callback_query_id") ?? "", out Callback cb) || cb.Answered)
                        throw new TgError(400, "Bad Request: query is too old and response timeout expired or query ID is invalid");
                    cb.Answered = true; cb.Text = S(p, "text"); cb.Alert = S(p, "show_alert") == "true";
                    return true;
                }
                case "sendChatAction":
                    Actions.Add(new JsonObject { ["chat_id"] = ChatOf(p).Id, ["action"] = S(p, "action") });
                    return true;
                case "setMyCommands":
                {
                    JsonArray list = J(p, "commands") as JsonArray ?? throw new TgError(400, "Bad Request: parameter \"commands\" is required");
                    foreach (JsonNode c in list)
                    {
                        if (!Regex.IsMatch((string)c?["command"] ?? "", "^[a-z0-9_]{1,32}$")) throw new TgError(400, "Bad Request: BOT_COMMAND_INVALID");
                        if (string.IsNullOrEmpty((string)c["description"])) throw new TgError(400, "Bad Request: command description is empty");
                    }
                    // One command list is kept and scope and language_code are not read, whereas
                    // Telegram keeps separate lists per scope and language.
                    Commands = list;
                    return true;
                }
                default:
                    throw new TgError(404, "Not Found");
            }
        }
    }

    static JsonNode UserCall(string path, JsonObject q)
    {
        switch (path)
        {
            case "/user/send":
            {
                long uid = L(q, "user_id");
                if (!Chats.TryGetValue(uid, out Chat c)) Chats[uid] = c = new Chat { Id = uid };
                c.FirstName = S(q, "first_name") ?? c.FirstName;
                c.Username = S(q, "username") ?? c.Username;
                var m = new Msg { ChatId = uid, Id = c.Next++, Date = Now() - L(q, "age"), Text = S(q, "text") ?? "", ReplyTo = L(q, "reply_to") };
                Messages.Add(m);
                AddUpdate("message", MsgJson(m));
                return new JsonObject { ["message_id"] = m.Id, ["update_id"] = NextUpdate - 1 };
            }
            case "/user/press":
            {
                long uid = L(q, "user_id");
                Msg m = Find(uid, L(q, "message_id"));
                JsonNode button = m?.Markup?["inline_keyboard"]?.AsArray().SelectMany(r => r.AsArray())
                    .FirstOrDefault(b => (string)b["text"] == S(q, "button") || (string)b["callback_data"] == S(q, "data"));
                if (m == null || !m.FromBot || button?["callback_data"] == null) throw new TgError(400, "Bad Request: no such button");
                var cb = new Callback { Id = (NextCallback++).ToString(), Data = (string)button["callback_data"], ChatId = uid, MessageId = m.Id };
                Callbacks[cb.Id] = cb;
                AddUpdate("callback_query", new JsonObject
                {
                    ["id"] = cb.Id, ["from"] = UserJson(Chats[uid]), ["message"] = MsgJson(m),
                    ["chat_instance"] = (BotId ^ uid).ToString(), ["data"] = cb.Data
                });
                return new JsonObject { ["callback_query_id"] = cb.Id };
            }
            case "/user/limit":
                Limits[S(q, "method") ?? ""] = ((int)L(q, "count"), (int)Math.Max(1, L(q, "retry_after")));
                return true;
            case "/user/state":
            {
                var msgs = new JsonArray();
                foreach (Msg m in Messages.Where(m => m.FromBot))
                    msgs.Add(new JsonObject
                    {
                        ["chat_id"] = m.ChatId, ["message_id"] = m.Id, ["text"] = m.Text, ["caption"] = m.Caption,
                        ["parse_mode"] = m.ParseMode, ["reply_markup"] = m.Markup?.DeepClone(), ["edited"] = m.Edited,
                        ["photo_size"] = m.Photo?.Length
                    });
                var cbs = new JsonArray();
                foreach (Callback cb in Callbacks.Values)
                    cbs.Add(new JsonObject { ["id"] = cb.Id, ["data"] = cb.Data, ["answered"] = cb.Answered, ["text"] = cb.Text, ["show_alert"] = cb.Alert });
                return new JsonObject
                {
                    ["messages"] = msgs, ["callbacks"] = cbs, ["actions"] = Actions.DeepClone(),
                    ["commands"] = Commands?.DeepClone(), ["calls"] = Calls.DeepClone(), ["webhook"] = Webhook
                };
            }
            default:
                throw new TgError(404, "Not Found");
        }
    }
}
