/*
 * Start launches a poll thread, which feeds parsed updates into events, plus one send thread and
 * one photo thread. The public send methods build request bodies into TgOut items, and Enqueue
 * routes each item to hi, lo or photos. Execute retries each item and turns the result into a Sent
 * event. The caller pulls every output through Drain or TryDequeue. Status is shared under
 * statusLock, offset is accessed atomically, and Stop sets stopping, aborts the open poll and
 * completes the queues, which ends all three loops.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading;

namespace JalteTec.RustPlus
{
    /// <summary>
    /// Bot client: a background poller for incoming updates, a background sender that drains a priority queue and a
    /// normal queue (with a minimum send interval and 429-aware retry), and a separate photo sender. Results are
    /// written into an event queue that the caller drains, so no send blocks the caller's thread.
    /// </summary>
    public sealed class TelegramBot : IDisposable
    {
        private readonly string token;
        private Thread pollThread;
        private Thread sendThread;
        private Thread photoThread;
        /// <summary>
        /// Volatile because the poll, send and photo threads all read it while Stop writes it from
        /// the caller's thread.
        /// </summary>
        private volatile bool stopping;
        /// <summary>
        /// The in-flight getUpdates request, held under pollLock so that Stop can abort a long poll
        /// from another thread.
        /// </summary>
        private HttpWebRequest pollReq;
        /// <summary>
        /// The next update_id to request. It is read and written only through Offset, whose
        /// Interlocked calls keep the 64-bit value atomic on every platform.
        /// </summary>
        private long offset;
        /// <summary>
        /// Ensures deleteWebhook is attempted at most once for the lifetime of this instance.
        /// </summary>
        private bool webhookCleared;

        // outputs: drained by the caller
        private readonly ConcurrentQueue<TgEvent> events = new ConcurrentQueue<TgEvent>();

        // sending
        private readonly BlockingCollection<TgOut> hi = new BlockingCollection<TgOut>(new ConcurrentQueue<TgOut>());
        /// <summary>
        /// hi takes callback answers and items tagged "feed" or "relay", and lo takes every other
        /// non-photo item.
        /// </summary>
        private readonly BlockingCollection<TgOut> lo = new BlockingCollection<TgOut>(new ConcurrentQueue<TgOut>());
        /// <summary>
        /// Photos have their own queue and thread, so a 45-second upload does not hold up text
        /// sends.
        /// </summary>
        private readonly BlockingCollection<TgOut> photos = new BlockingCollection<TgOut>(new ConcurrentQueue<TgOut>());
        private readonly object pollLock = new object();
        /// <summary>
        /// The time of the last successful poll, used to detect a long gap that counts as a
        /// backlog.
        /// </summary>
        private DateTime lastPollOk = DateTime.MinValue;
        private string status = "stopped";
        private string statusText = string.Empty;
        private readonly object statusLock = new object();

        /// <summary>
        /// The long-poll wait in seconds. The HTTP timeout adds 15 seconds to it, so 25 gives 40000
        /// ms.
        /// </summary>
        public int PollTimeout = 25;
        /// <summary>
        /// The minimum gap, measured after each send finishes, between two text sends; callback
        /// answers skip this pause.
        /// </summary>
        public int MinSendIntervalMs = 350;
        /// <summary>
        /// A message older than this many seconds, measured against the server's clock, is flagged
        /// as Backlog.
        /// </summary>
        public int StaleSeconds = 120;
        public int ConflictRetryMs = 15000;

        public TelegramBot(string token)
        {
            if (string.IsNullOrEmpty(token)) throw new ArgumentException("нет токена бота");
            this.token = token.Trim();   // paste residue silently 404s otherwise
        }

        public string Status { get { lock (statusLock) return status; } }
        public string StatusText { get { lock (statusLock) return statusText; } }
        /// <summary>
        /// Returns false as soon as Stop is called, even while the poll thread is still finishing
        /// its last request.
        /// </summary>
        public bool IsRunning { get { return pollThread != null && pollThread.IsAlive && !stopping; } }
        public long Offset { get { return Interlocked.Read(ref offset); } set { Interlocked.Exchange(ref offset, value); } }

        /// <summary>
        /// After Stop, stopping stays true and the guard below returns, so a stopped instance never
        /// starts again.
        /// </summary>
        public void Start()
        {
            // After a refused token only the poll thread has ended, and only it starts again.
            if (pollThread != null && (pollThread.IsAlive || stopping)) return;
            stopping = false;
            pollThread = new Thread(PollLoop); pollThread.IsBackground = true; pollThread.Name = "TelegramPoll"; pollThread.Start();
            // The send and photo threads are created once; a restart after an unauthorized reply
            // only replaces the poll thread.
            if (sendThread != null) return;
            sendThread = new Thread(SendLoop); sendThread.IsBackground = true; sendThread.Name = "TelegramSend"; sendThread.Start();
            photoThread = new Thread(PhotoLoop); photoThread.IsBackground = true; photoThread.Name = "TelegramPhoto"; photoThread.Start();
        }

        public void Stop()
        {
            stopping = true;
            // Aborting the pending getUpdates makes Tg.Request return at once, so the poll loop
            // sees stopping instead of waiting out the long poll.
            lock (pollLock) { try { if (pollReq != null) pollReq.Abort(); } catch { } }
            // Completing each queue wakes any Take or TakeFromAny that is blocked in a loop. Items
            // still queued are not sent, because each loop checks stopping after it takes an item.
            foreach (BlockingCollection<TgOut> q in new[] { hi, lo, photos })
            {
                try { q.CompleteAdding(); } catch { }
            }
            SetStatus("stopped", string.Empty);
        }

        public void Dispose() { Stop(); }

        public bool TryDequeue(out TgEvent ev) { return events.TryDequeue(out ev); }

        /// <summary>Drain at most <paramref name="max"/> events (so the UI stays responsive).</summary>
        public TgEvent[] Drain(int max)
        {
            List<TgEvent> list = new List<TgEvent>();
            TgEvent ev;
            while (list.Count < max && events.TryDequeue(out ev)) list.Add(ev);
            return list.ToArray();
        }

        /// <summary>
        /// A momentary sum that can change while it is being computed, since the worker threads
        /// keep taking items.
        /// </summary>
        public int QueuedSends { get { return hi.Count + lo.Count + photos.Count; } }

        // ----- events -----

        private void SetStatus(string s, string text)
        {
            bool changed;
            // A Status event is raised only when the state or its text changes, so repeated
            // identical failures do not flood the caller.
            lock (statusLock) { changed = status != s || statusText != text; status = s; statusText = text ?? string.Empty; }
            if (changed) events.Enqueue(new TgEvent { Kind = "Status", Status = s, Text = text ?? string.Empty });
        }

        private void Log(string text) { events.Enqueue(new TgEvent { Kind = "Log", Text = text }); }

        // ----- poll loop -----

        private void PollLoop()
        {
            // Exponential backoff after failures: 2, 4, 8, 16, 32 and then a cap of 60 seconds. It
            // resets to 2 seconds after any good poll.
            int failDelayMs = 2000;
            bool firstPoll = true;     // the first poll is instant so "bot is running" appears right away
            while (!stopping)
            {
                try
                {
                    // A timeout of 0 makes the first poll return at once instead of waiting up to
                    // PollTimeout seconds.
                    int timeout = firstPoll ? 0 : PollTimeout;
                    // Passing offset confirms every update below it, so Telegram stops resending
                    // those; allowed_updates limits the results to messages and button presses.
                    string url = Tg.MethodUrl(token, "getUpdates") + "?timeout=" + timeout.ToString(CultureInfo.InvariantCulture)
                        + "&offset=" + Offset.ToString(CultureInfo.InvariantCulture)
                        + "&allowed_updates=" + Uri.EscapeDataString("[\"message\",\"callback_query\"]");
                    TgCallResult r;
                    try
                    {
                        // The delegate stores the request object so that Stop can abort it; the
                        // finally block clears it again on both success and failure.
                        r = Tg.Request(url, null, null, (timeout + 15) * 1000, delegate(HttpWebRequest q)
                        {
                            lock (pollLock) pollReq = q;
                        });
                    }
                    finally
                    {
                        lock (pollLock) pollReq = null;
                    }
                    // Once Stop has aborted the request, the result is ignored.
                    if (stopping) break;

                    if (!string.IsNullOrEmpty(r.NetworkError))
                    {
                        // Resetting firstPoll makes the next poll instant and marks the updates it
                        // returns as backlog.
                        firstPoll = true;
                        SetStatus("offline", r.NetworkError);
                        SleepUnlessStopping(failDelayMs);
                        failDelayMs = Math.Min(failDelayMs * 2, 60000);
                        continue;
                    }
                    // The loop ends and the thread exits; only a later Start creates a new poll
                    // thread.
                    if (r.Status == 401 || r.Status == 404)
                    {
                        SetStatus("unauthorized", "Telegram не принял токен бота — проверь его или создай новый в @BotFather");
                        break;
                    }
                    if (r.Status == 409)
                    {
                        // Telegram refuses getUpdates while a webhook is set. Clearing it once and
                        // retrying without a pause lets polling take over; on a repeat conflict
                        // the code falls through to the conflict branch below.
                        if (r.Description.IndexOf("webhook", StringComparison.OrdinalIgnoreCase) >= 0 && !webhookCleared)
                        {
                            webhookCleared = true;
                            Tg.CallJson(token, "deleteWebhook", "{\"drop_pending_updates\":false}", 20000);
                            Log("у бота был настроен вебхук — снял его, чтобы программа могла получать сообщения");
                            continue;
                        }
                        firstPoll = true;
                        SetStatus("conflict", "Этого бота уже опрашивает другая программа или копия JALTETEC — у каждого ПК должен быть свой бот");
                        SleepUnlessStopping(ConflictRetryMs);
                        continue;
                    }
                    // Rate limited: wait the requested number of seconds, at least 1, without
                    // changing the status or the backoff.
                    if (r.Status == 429 || r.ErrorCode == 429)
                    {
                        SleepUnlessStopping(Math.Max(1, r.RetryAfter) * 1000);
                        continue;
                    }
                    if (!r.Ok)
                    {
                        firstPoll = true;
                        SetStatus("offline", "Telegram ответил ошибкой: " + (string.IsNullOrEmpty(r.Description) ? "HTTP " + r.Status.ToString(CultureInfo.InvariantCulture) : r.Description));
                        SleepUnlessStopping(failDelayMs);
                        failDelayMs = Math.Min(failDelayMs * 2, 60000);
                        continue;
                    }

                    // backlog detection: the first poll, or a long gap since the previous one
                    bool backlog = firstPoll || (DateTime.UtcNow - lastPollOk).TotalSeconds > PollTimeout + 35;
                    // Ages are measured against the time reported with the response when there is
                    // one, so a skewed local clock does not mark fresh messages as stale. With
                    // PollTimeout 25, the backlog flag above turns on after a gap of more than 60
                    // seconds.
                    DateTime serverNow = r.ServerDateUtc != DateTime.MinValue ? r.ServerDateUtc : DateTime.UtcNow;
                    lastPollOk = DateTime.UtcNow;
                    firstPoll = false;
                    failDelayMs = 2000;
                    SetStatus("online", string.Empty);

                    // A result that is not a list leaves the offset unchanged and yields no
                    // updates.
                    List<object> updates = r.Result as List<object>;
                    if (updates == null) continue;
                    foreach (object o in updates)
                    {
                        Dictionary<string, object> raw = o as Dictionary<string, object>;
                        if (raw == null) continue;
                        long uid = Tg.Long(raw, "update_id");
                        // The offset is advanced before parsing, so an update that fails to parse
                        // is not fetched again and again; for example, update_id 100 makes the
                        // offset 101. The comparison keeps the offset from moving backward.
                        if (uid + 1 > Offset) Offset = uid + 1;
                        TgUpdate u;
                        try { u = TgUpdate.FromJson(raw); }
                        catch (Exception ex) { Log("сообщение Telegram не разобралось: " + ex.Message); continue; }
                        if (u == null) continue;
                        // A button press has no age of its own here, so it inherits the poll-wide
                        // backlog flag; a message is judged by its own age, for example older than
                        // 120 seconds.
                        if (u.IsCallback) u.Backlog = backlog;
                        else u.Backlog = u.AgeAt(serverNow) > StaleSeconds;
                        events.Enqueue(new TgEvent { Kind = "Update", Update = u });
                    }
                }
                catch (Exception ex)
                {
                    // An abort during Stop surfaces as an exception, and it ends the loop quietly.
                    if (stopping) break;
                    firstPoll = true;
                    SetStatus("offline", "сбой опроса Telegram: " + ex.Message);
                    SleepUnlessStopping(failDelayMs);
                    failDelayMs = Math.Min(failDelayMs * 2, 60000);
                }
            }
        }

        private void SleepUnlessStopping(int ms)
        {
            // Sleeps in slices of up to 250 ms, so Stop is noticed quickly; for example, 15000 ms
            // becomes 60 slices.
            for (int t = ms; t > 0 && !stopping; t -= 250) Thread.Sleep(Math.Min(250, t));
        }

        // ----- sender -----

        private void Enqueue(TgOut o)
        {
            // Items are dropped once stopping is set or a queue has been completed. The catch
            // covers Stop completing the queue between the check and the Add.
            if (stopping) return;
            BlockingCollection<TgOut> q;
            if (o.Photo != null) q = photos;
            else if (o.Method == "answerCallbackQuery" || o.Tag == "feed" || o.Tag == "relay") q = hi;
            else q = lo;
            if (q.IsAddingCompleted) return;
            try { q.Add(o); }
            catch (InvalidOperationException) { }
        }

        private static string Bool(bool b) { return b ? "true" : "false"; }
        private static string Num(long n) { return n.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Builds the JSON by hand: text goes through Json.Quote, while markup is inserted raw and
        /// so must already be valid JSON. With replyTo set, allow_sending_without_reply lets the
        /// send succeed even if the original message has been deleted.
        /// </summary>
        private static string MessageJson(long chatId, string text, bool html, string markup, bool silent, long replyTo)
        {
            StringBuilder sb = new StringBuilder("{\"chat_id\":").Append(Num(chatId));
            sb.Append(",\"text\":").Append(Json.Quote(text));
            if (html) sb.Append(",\"parse_mode\":\"HTML\"");
            sb.Append(",\"disable_web_page_preview\":true");
            if (silent) sb.Append(",\"disable_notification\":true");
            if (replyTo > 0) sb.Append(",\"reply_to_message_id\":").Append(Num(replyTo)).Append(",\"allow_sending_without_reply\":true");
            if (!string.IsNullOrEmpty(markup)) sb.Append(",\"reply_markup\":").Append(markup);
            sb.Append('}');
            return sb.ToString();
        }

        public void SendMessage(long chatId, string html, string markup, bool silent, long replyTo, string tag)
        {
            // The text is truncated before both bodies are built, so the plain fallback is the
            // same text with its tags stripped.
            string text = Tg.Truncate(html ?? string.Empty, 4000);
            Enqueue(new TgOut
            {
                Method = "sendMessage", ChatId = chatId, Tag = tag ?? string.Empty, Html = true,
                Json = MessageJson(chatId, text, true, markup, silent, replyTo),
                PlainJson = MessageJson(chatId, Tg.StripHtml(text), false, markup, silent, replyTo)
            });
        }

        /// <summary>
        /// The HTML and plain bodies share the same head and tail; the plain body leaves out
        /// parse_mode.
        /// </summary>
        public void EditMessage(long chatId, long messageId, string html, string markup, string tag)
        {
            string text = Tg.Truncate(html ?? string.Empty, 4000);
            string head = "{\"chat_id\":" + Num(chatId) + ",\"message_id\":" + Num(messageId);
            string tail = ",\"disable_web_page_preview\":true" + (string.IsNullOrEmpty(markup) ? string.Empty : ",\"reply_markup\":" + markup) + "}";
            Enqueue(new TgOut
            {
                Method = "editMessageText", ChatId = chatId, Tag = tag ?? string.Empty, Html = true,
                Json = head + ",\"text\":" + Json.Quote(text) + ",\"parse_mode\":\"HTML\"" + tail,
                PlainJson = head + ",\"text\":" + Json.Quote(Tg.StripHtml(text)) + tail
            });
        }

        public void AnswerCallback(string callbackId, string text, bool alert)
        {
            if (string.IsNullOrEmpty(callbackId)) return;
            StringBuilder sb = new StringBuilder("{\"callback_query_id\":").Append(Json.Quote(callbackId));
            if (!string.IsNullOrEmpty(text))
                sb.Append(",\"text\":").Append(Json.Quote(text.Length > 190 ? text.Substring(0, 190) : text));
            if (alert) sb.Append(",\"show_alert\":true");
            sb.Append('}');
            Enqueue(new TgOut { Method = "answerCallbackQuery", Json = sb.ToString(), Tag = "cb" });
        }

        public void SendPhoto(long chatId, byte[] jpeg, string caption, string markup, bool silent, string tag)
        {
            // An empty or missing image is ignored and no event is raised.
            if (jpeg == null || jpeg.Length == 0) return;
            string cap = Tg.Truncate(caption ?? string.Empty, 1000);
            List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
            fields.Add(new KeyValuePair<string, string>("chat_id", Num(chatId)));
            if (cap.Length > 0)
            {
                fields.Add(new KeyValuePair<string, string>("caption", cap));
                fields.Add(new KeyValuePair<string, string>("parse_mode", "HTML"));
            }
            if (silent) fields.Add(new KeyValuePair<string, string>("disable_notification", "true"));
            // Sent as a multipart form field, so markup is passed as a JSON string rather than a
            // nested object.
            if (!string.IsNullOrEmpty(markup)) fields.Add(new KeyValuePair<string, string>("reply_markup", markup));
            Enqueue(new TgOut { Method = "sendPhoto", ChatId = chatId, Photo = jpeg, Fields = fields, Tag = tag ?? string.Empty });
        }

        public void SendChatAction(long chatId, string action)
        {
            Enqueue(new TgOut { Method = "sendChatAction", ChatId = chatId,
                Json = "{\"chat_id\":" + Num(chatId) + ",\"action\":" + Json.Quote(action) + "}", Tag = "action" });
        }

        public void DeleteMessage(long chatId, long messageId)
        {
            Enqueue(new TgOut { Method = "deleteMessage", ChatId = chatId,
                Json = "{\"chat_id\":" + Num(chatId) + ",\"message_id\":" + Num(messageId) + "}", Tag = "delete" });
        }

        public void SetCommands(string commandsJson)
        {
            // The JSON is passed through unchanged, and the call goes to the lo queue.
            Enqueue(new TgOut { Method = "setMyCommands", Json = commandsJson, Tag = "commands" });
        }

        /// <summary>Synchronous send, bypassing the queues.</summary>
        public bool SendMessageNow(long chatId, string html, bool silent, int timeoutMs)
        {
            // Blocks the caller and has no retry, no plain-text fallback and no event; only Ok is
            // reported.
            TgCallResult r = Tg.Request(Tg.MethodUrl(token, "sendMessage"),
                Encoding.UTF8.GetBytes(MessageJson(chatId, Tg.Truncate(html ?? string.Empty, 4000), true, string.Empty, silent, 0)),
                "application/json; charset=utf-8", timeoutMs, null);
            return r.Ok;
        }

        // ----- sender / photo / response loops -----

        private void SendLoop()
        {
            // hi is placed ahead of lo in the array; TakeFromAny blocks until either of them has
            // an item.
            BlockingCollection<TgOut>[] qs = new[] { hi, lo };
            DateTime lastSent = DateTime.MinValue;
            while (!stopping)
            {
                TgOut o;
                // TakeFromAny throws ArgumentException once every collection has completed adding,
                // which happens after Stop.
                try { BlockingCollection<TgOut>.TakeFromAny(qs, out o); }
                catch (ArgumentException) { break; }
                catch (InvalidOperationException) { break; }
                if (stopping || o == null) break;

                // For example, if the last send finished 100 ms ago, the wait is 250 ms. The cap
                // keeps the wait at one interval if the clock has moved backward and the elapsed
                // time is negative.
                int wait = MinSendIntervalMs - (int)(DateTime.UtcNow - lastSent).TotalMilliseconds;
                if (wait > MinSendIntervalMs) wait = MinSendIntervalMs;
                if (wait > 0 && o.Method != "answerCallbackQuery") Thread.Sleep(wait);
                Run(o);
                lastSent = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Photos are sent one at a time with no minimum interval.
        /// </summary>
        private void PhotoLoop()
        {
            while (!stopping)
            {
                TgOut o;
                try { o = photos.Take(); }
                catch (InvalidOperationException) { break; }
                if (stopping) break;
                Run(o);
            }
        }

        /// <summary>
        /// Any exception becomes a failed Sent event, so the worker thread keeps running.
        /// </summary>
        private void Run(TgOut o)
        {
            try
            {
                TgEvent ev = Execute(o);
                if (ev != null) events.Enqueue(ev);
            }
            catch (Exception ex)
            {
                events.Enqueue(new TgEvent { Kind = "Sent", Tag = o.Tag, ChatId = o.ChatId, Ok = false, Error = "сбой отправки: " + ex.Message });
            }
        }

        private TgEvent Execute(TgOut o)
        {
            TgCallResult r = null;
            string json = o.Json;
            // Photos get 2 attempts, because each try re-uploads the image with up to 45 seconds
            // of timeout; other items get 4. Rate-limit waits and the parse fallback also use up
            // attempts.
            int attempts = o.Photo != null ? 2 : 4;
            for (int attempt = 0; attempt < attempts && !stopping; attempt++)
            {
                int timeout = o.Photo != null ? 45000 : 20000;
                if (o.Photo != null)
                {
                    // A fresh boundary and body are built on every attempt.
                    string boundary = "----JalteTec" + Guid.NewGuid().ToString("N");
                    byte[] body = Tg.Multipart(boundary, o.Fields, "photo", "prime.jpg", "image/jpeg", o.Photo);
                    r = Tg.Request(Tg.MethodUrl(token, o.Method), body, "multipart/form-data; boundary=" + boundary, timeout, null);
                }
                else
                {
                    r = Tg.Request(Tg.MethodUrl(token, o.Method), Encoding.UTF8.GetBytes(json),
                        "application/json; charset=utf-8", timeout, null);
                }
                if (r.Ok) break;

                if (r.ErrorCode == 429)
                {
                    if (o.Method == "answerCallbackQuery") break;   // stale query — the user has lost interest
                    // The wait is the requested time clamped to 1–30 seconds; a stale callback
                    // answer gives up instead of retrying.
                    Thread.Sleep(Math.Min(30, Math.Max(1, r.RetryAfter)) * 1000);
                    continue;
                }
                if (r.ErrorCode == 400 && r.Description.IndexOf("not modified", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    r.Ok = true;                                    // the board is already showing exactly this
                    break;
                }
                if (r.ErrorCode == 400 && o.Html && o.PlainJson != null && json != o.PlainJson
                    && r.Description.IndexOf("parse", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The json != PlainJson check allows this fallback only once.
                    json = o.PlainJson;                             // never lose a message over a parse error
                    continue;
                }
                // Network errors are retried after 1.5 seconds, on attempts 0 and 1 only.
                if (!string.IsNullOrEmpty(r.NetworkError) && o.Method != "answerCallbackQuery" && attempt < attempts - 1 && attempt < 2)
                {
                    Thread.Sleep(1500);
                    continue;
                }
                break;
            }
            // r stays null only when Stop came before the first attempt, and then no event is
            // raised.
            if (r == null) return null;
            if (o.Method == "answerCallbackQuery" || o.Method == "sendChatAction") return null;

            TgEvent ev = new TgEvent { Kind = "Sent", Tag = o.Tag, ChatId = o.ChatId, Ok = r.Ok, Code = r.ErrorCode, Error = r.Ok ? string.Empty : r.Description };
            Dictionary<string, object> res = r.Result as Dictionary<string, object>;
            // The message_id lets the caller later edit or delete the message it sent.
            if (res != null) ev.MessageId = Tg.Long(res, "message_id");
            if (!r.Ok && r.ErrorCode == 403)
                SetStatus("blocked", "Бот заблокирован в Telegram — открой его и нажми «Перезапустить» (/start)");
            // Any later success clears the blocked state, but no other status.
            if (r.Ok && Status == "blocked") SetStatus("online", string.Empty);
            if (!r.Ok && r.ErrorCode == 401) SetStatus("unauthorized", "Telegram не принял токен бота");
            return ev;
        }

        /// <summary>getMe — returns the bot's id, username and name.</summary>
        public static TgBotInfo GetMe(string token)
        {
            // Unlike the instance methods, GetMe throws a typed exception for each kind of
            // failure, so the caller can tell an offline network from a rejected token.
            TgCallResult r = Tg.Request(Tg.MethodUrl(token.Trim(), "getMe"), null, null, 20000, null);
            if (!string.IsNullOrEmpty(r.NetworkError)) throw new WebException(r.NetworkError);
            if (r.Status == 401 || r.Status == 404) throw new UnauthorizedAccessException("Telegram не принял токен — скопируй его из @BotFather ещё раз");
            if (!r.Ok) throw new InvalidOperationException("Telegram ответил ошибкой: " + r.Description);
            Dictionary<string, object> me = r.Result as Dictionary<string, object>;
            if (me == null) throw new InvalidOperationException("Telegram прислал пустой ответ");
            return new TgBotInfo { Id = Tg.Long(me, "id"), Username = Json.GetString(me, "username") ?? string.Empty, FirstName = Json.GetString(me, "first_name") ?? string.Empty };
        }

        public static AsyncOp StartGetMe(string token)
        {
            // The token is passed unchanged; GetMe does the trimming itself.
            return AsyncOp.Start(delegate { return GetMe(token); });
        }
    }
}
