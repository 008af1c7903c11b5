/*
 * Drives TelegramBot against a local Bot API stub process. Open writes a data file naming the bot,
 * starts the stub and points Tg.ApiBase at it. A second port lets the test act as a user through
 * send, press, limit and state calls, and read back the messages, callbacks and call codes the
 * stub recorded. Next polls the bot's event queue and keeps unmatched events in seen. Dispose
 * stops the bot before the stub. The last tests check the Tg helpers and TgUpdate.FromJson
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using JalteTec.RustPlus;
using Xunit;

namespace JalteTec.Tests
{
    /// <summary>The Telegram bot's jobs through TelegramBot against the Bot API stand-in
    /// (stubs/TelegramApi), a user writing and pressing buttons through its user side; then the
    /// rules of Tg and TgUpdate.</summary>
    public class TelegramTests : IDisposable
    {
        /// <summary>
        /// The data file registers this token. The wrong-token test uses another token with the
        /// same numeric prefix.
        /// </summary>
        const string Token = "5550001234:AAtest-token-for-the-stand-in_0123456789";
        const long User1 = 42;
        Stub api;
        string userBase;
        TelegramBot bot;
        /// <summary>
        /// Holds events drained from the bot but not matched yet.
        /// </summary>
        readonly List<TgEvent> seen = new List<TgEvent>();

        void Open(string webhook = "")
        {
            // Each test writes a data file with a unique name, and passes its path to the stub
            // quoted.
            string data = Path.Combine(Path.GetTempPath(), "tg-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(data, "{\"token\":\"" + Token + "\",\"username\":\"jaltetec_test_bot\","
                + "\"first_name\":\"Тестовый бот\",\"webhook\":\"" + webhook + "\"}");
            api = new Stub("TelegramApi", "--data \"" + data + "\"");
            File.Delete(data);   // read at start
            // ApiBase is set on the Tg class, so later Tg calls and the bot in this test go to
            // this stub.
            Tg.ApiBase = "http://127.0.0.1:" + api.Port() + "/";
            userBase = "http://127.0.0.1:" + api.Port("user_port") + "/user/";
        }

        public void Dispose()
        {
            // Both are null-checked, since some tests never start a bot.
            if (bot != null) bot.Stop();
            if (api != null) api.Dispose();
        }

        void StartBot(string token = Token)
        {
            // A one-second poll and no gap between sends keep the bot quick enough for the short
            // waits here.
            bot = new TelegramBot(token) { PollTimeout = 1, MinSendIntervalMs = 0 };
            bot.Start();
        }

        /// <summary>
        /// Drains up to 100 events per pass into seen, then returns and removes the first match. On
        /// timeout it fails, listing the kind, status, text and error of every unmatched event.
        /// </summary>
        TgEvent Next(Func<TgEvent, bool> match, int ms = 15000)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                seen.AddRange(bot.Drain(100));
                TgEvent e = seen.FirstOrDefault(match);
                if (e != null) { seen.Remove(e); return e; }
                if (sw.ElapsedMilliseconds > ms)
                    Assert.Fail("no such event; seen: " + string.Join(", ", seen.Select(x => x.Kind + ":" + x.Status + x.Text + x.Error)));
                Thread.Sleep(20);
            }
        }

        TgEvent NextSent() { return Next(e => e.Kind == "Sent"); }

        void Online()
        {
            StartBot();
            // Only the status event is consumed. Earlier events such as logs stay in seen for
            // later asserts.
            Next(e => e.Kind == "Status" && e.Status == "online");
        }

        /// <summary>
        /// Sends a GET when json is null and a POST otherwise, and returns the reply's result field
        /// as parsed objects, lists and values.
        /// </summary>
        object User(string call, string json = null)
        {
            using (var wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                string body = json == null ? wc.DownloadString(userBase + call) : wc.UploadString(userBase + call, json);
                return Json.ParseObject(body)["result"];
            }
        }

        /// <summary>
        /// age sets how old the user's message should be, in seconds. The backlog test passes 600
        /// for a stale message.
        /// </summary>
        long Send(string text, long age = 0)
        {
            var r = (Dictionary<string, object>)User("send", "{\"user_id\":" + User1 + ",\"first_name\":\"Иван\",\"username\":\"ivan\","
                + "\"text\":" + Json.Quote(text) + ",\"age\":" + age + "}");
            return Tg.Long(r, "message_id");
        }

        void Press(long messageId, string button)
        {
            User("press", "{\"user_id\":" + User1 + ",\"message_id\":" + messageId + ",\"button\":" + Json.Quote(button) + "}");
        }

        List<Dictionary<string, object>> State(string key)
        {
            var state = (Dictionary<string, object>)User("state");
            return ((List<object>)state[key]).Cast<Dictionary<string, object>>().ToList();
        }

        /// <summary>
        /// Joins the HTTP codes of every recorded call to one method in call order, such as
        /// 400,200, so retries show in the string.
        /// </summary>
        string Codes(string method)
        {
            return string.Join(",", State("calls").Where(c => (string)c["method"] == method).Select(c => Tg.Long(c, "code")));
        }

        [Fact]
        public void GetMeNamesTheBot()
        {
            Open();
            TgBotInfo me = TelegramBot.GetMe(Token);
            Assert.Equal(5550001234L, me.Id);
            Assert.Equal("jaltetec_test_bot", me.Username);
            Assert.Equal("Тестовый бот", me.FirstName);
        }

        [Fact]
        public void StartedBotGoesOnlineAndReceivesMessages()
        {
            // With a webhook registered in the data file, going online is expected to log a line
            // about it.
            Open("https://127.0.0.1/hook");
            Online();
            Assert.Contains(seen, e => e.Kind == "Log" && e.Text.Contains("вебхук"));
            // The user writes after the bot is online, so this update is not backlog.
            Send("/start");
            TgUpdate u = Next(e => e.Kind == "Update").Update;
            Assert.False(u.IsCallback);
            Assert.Equal("/start", u.Text);
            Assert.Equal(User1, u.ChatId);
            Assert.Equal(User1, u.FromId);
            Assert.Equal("Иван", u.FromName);
            Assert.False(u.Backlog);
            Send("статус");
            Assert.Equal("статус", Next(e => e.Kind == "Update").Update.Text);
            Thread.Sleep(300);   // a poll that had not moved the offset would bring them again at once
            Assert.DoesNotContain(bot.Drain(100), e => e.Kind == "Update");
        }

        [Fact]
        public void SendMessageReportsItsMessageId()
        {
            Open();
            Send("/start");
            Online();
            // The last argument is a tag, and it comes back on the Sent event.
            bot.SendMessage(User1, "<b>Сервер</b> онлайн", Tg.InlineKeyboard("Обновить|refresh"), false, 0, "status");
            TgEvent s = NextSent();
            Assert.True(s.Ok, s.Error);
            Assert.Equal("status", s.Tag);
            // Single also asserts that the stub stored exactly one message.
            var m = State("messages").Single();
            Assert.Equal(Tg.Long(m, "message_id"), s.MessageId);
            Assert.Equal("<b>Сервер</b> онлайн", m["text"]);
            Assert.Equal("HTML", m["parse_mode"]);
        }

        [Fact]
        public void EditMessageChangesItsText()
        {
            Open();
            Send("/start");
            Online();
            bot.SendMessage(User1, "Счёт: 1", null, false, 0, "board");
            long id = NextSent().MessageId;
            // The Sent event for an edit reports the id of the edited message.
            bot.EditMessage(User1, id, "Счёт: <b>2</b>", null, "board");
            TgEvent s = NextSent();
            Assert.True(s.Ok, s.Error);
            Assert.Equal(id, s.MessageId);
            var m = State("messages").Single();
            Assert.Equal("Счёт: <b>2</b>", m["text"]);
            Assert.True((bool)m["edited"]);
        }

        [Fact]
        public void SendPhotoUploadsItsBytes()
        {
            Open();
            Send("/start");
            Online();
            // The random bytes use a fixed seed, and the upload is compared byte for byte with
            // what the stub stores.
            byte[] jpeg = new byte[5000];
            new Random(7).NextBytes(jpeg);
            bot.SendPhoto(User1, jpeg, "<b>Камера</b> 1", null, true, "cam");
            TgEvent s = NextSent();
            Assert.True(s.Ok, s.Error);
            var m = State("messages").Single();
            Assert.Equal(s.MessageId, Tg.Long(m, "message_id"));
            Assert.Equal("<b>Камера</b> 1", m["caption"]);
            using (var wc = new WebClient())
                Assert.Equal(jpeg, wc.DownloadData(userBase + "photo?chat_id=" + User1 + "&message_id=" + s.MessageId));
        }

        [Fact]
        public void ButtonPressArrivesAndIsAnswered()
        {
            Open();
            Send("/start");
            Online();
            // Each button is written as text|data, and buttons in one row are separated by tabs.
            bot.SendMessage(User1, "Свет?", Tg.InlineKeyboard("Вкл|on\tВыкл|off"), false, 0, "menu");
            long id = NextSent().MessageId;
            Press(id, "Выкл");
            TgUpdate u = Next(e => e.Kind == "Update" && e.Update.IsCallback).Update;
            Assert.Equal("off", u.Data);
            Assert.Equal(User1, u.ChatId);
            Assert.Equal(id, u.MessageId);
            Assert.False(u.Backlog);
            // The stub's callback record is polled until it shows answered or 10 seconds pass.
            bot.AnswerCallback(u.CallbackId, "Выключено", false);
            var sw = Stopwatch.StartNew();
            Dictionary<string, object> cb;
            while (!(bool)(cb = State("callbacks").Single())["answered"] && sw.ElapsedMilliseconds < 10000) Thread.Sleep(20);
            Assert.True((bool)cb["answered"]);
            Assert.Equal("Выключено", cb["text"]);
        }

        [Fact]
        public void WrongTokenEndsInUnauthorized()
        {
            Open();
            // GetMe throws for a rejected token, while a started bot ends in the unauthorized
            // status.
            Assert.Throws<UnauthorizedAccessException>(() => TelegramBot.GetMe("5550001234:AAwrong"));
            StartBot("5550001234:AAwrong");
            Next(e => e.Kind == "Status" && e.Status == "unauthorized");
            Assert.Equal("unauthorized", bot.Status);
        }

        [Fact]
        public void HtmlParseErrorFallsBackToPlainTextOnce()
        {
            Open();
            Send("/start");
            Online();
            // The unclosed i tag makes the first send fail with 400. The bot then sends once
            // without parse mode and with the tags removed, giving the codes 400,200.
            bot.SendMessage(User1, "<b>Рейд</b> на <i>базу", null, false, 0, "raid");
            TgEvent s = NextSent();
            Assert.True(s.Ok, s.Error);
            var m = State("messages").Single();
            Assert.Equal("Рейд на базу", m["text"]);
            Assert.Null(m["parse_mode"]);
            Assert.Equal("400,200", Codes("sendMessage"));
        }

        [Fact]
        public void EditNotModifiedCountsAsSentAndMissingMessageFails()
        {
            Open();
            Send("/start");
            Online();
            bot.SendMessage(User1, "<b>Онлайн: 3</b>", null, false, 0, "board");
            long id = NextSent().MessageId;
            // Editing to identical text gets a 400 yet counts as sent. Editing a missing message
            // also gets a 400 but is reported as a failure with the error text.
            bot.EditMessage(User1, id, "<b>Онлайн: 3</b>", null, "board");
            TgEvent same = NextSent();
            Assert.True(same.Ok, same.Error);
            bot.EditMessage(User1, id + 100, "<b>Онлайн: 4</b>", null, "board");
            TgEvent missing = NextSent();
            Assert.False(missing.Ok);
            Assert.Equal(400, missing.Code);
            Assert.Contains("not found", missing.Error);
            Assert.Equal("400,400", Codes("editMessageText"));
        }

        [Fact]
        public void TooManyRequestsIsWaitedOut()
        {
            Open();
            Send("/start");
            Online();
            // The stub answers the next sendMessage with 429 and retry_after 1, so the bot must
            // wait about a second and retry. The 950 ms threshold allows for timer slack.
            User("limit", "{\"method\":\"sendMessage\",\"count\":1,\"retry_after\":1}");
            var sw = Stopwatch.StartNew();
            bot.SendMessage(User1, "после паузы", null, false, 0, "feed");
            TgEvent s = NextSent();
            Assert.True(s.Ok, s.Error);
            Assert.True(sw.ElapsedMilliseconds >= 950, "sent after " + sw.ElapsedMilliseconds + " ms");
            Assert.Equal("429,200", Codes("sendMessage"));
            // Only one message exists, so the rejected attempt stored nothing.
            Assert.Single(State("messages"));
        }

        [Fact]
        public void BacklogMarksStaleMessagesAndFirstPollCallbacks()
        {
            Open();
            // Before the bot starts, the user sends a 600-second-old message, the menu is sent
            // straight through Tg.CallJson, the user presses its button and then sends a fresh
            // message.
            Send("старое", 600);
            var menu = (Dictionary<string, object>)Tg.CallJson(Token, "sendMessage", "{\"chat_id\":" + User1
                + ",\"text\":\"Меню\",\"reply_markup\":" + Tg.InlineKeyboard("Да|yes") + "}", 5000).Result;
            long id = Tg.Long(menu, "message_id");
            Press(id, "Да");
            Send("свежее");
            Online();
            // The old message counts as backlog by age and the fresh one does not. The press made
            // before startup arrives in the first poll and is backlog, while a press after startup
            // is not.
            Assert.True(Next(e => e.Kind == "Update" && e.Update.Text == "старое").Update.Backlog);
            Assert.False(Next(e => e.Kind == "Update" && e.Update.Text == "свежее").Update.Backlog);
            Assert.True(Next(e => e.Kind == "Update" && e.Update.IsCallback).Update.Backlog);
            Press(id, "Да");
            Assert.False(Next(e => e.Kind == "Update" && e.Update.IsCallback).Update.Backlog);
        }

        [Fact]
        public void TruncateNeverCutsTagOrEntity()
        {
            // max counts raw characters, including opening tags and the ellipsis. Tags open at the
            // cut are closed after the ellipsis. An entity is kept whole or dropped: in the second
            // case the entity does not fit within 5, in the third case it fits within 7.
            Assert.Equal("<b>abc…</b>", Tg.Truncate("<b>abc</b>zzzzzzzzzzzzzzzzzzzz", 10));
            Assert.Equal("a …", Tg.Truncate("a &amp; b c d e f", 5));
            Assert.Equal("x &lt;…", Tg.Truncate("x &lt; yyyyyyyyy", 7));
            Assert.Equal("<b>zzzzzz…</b>", Tg.Truncate("<b>zzzzzzzzzzzzzzzzzzzz", 10));
            Assert.Equal("коротко", Tg.Truncate("коротко", 10));
            // Every length from 2 up is tried. After removing the allowed tags and entities, no
            // stray < > or & may remain, and the result may exceed max only by the length of one
            // closing code tag.
            string s = "<b>Рейд</b> &amp; <code>x&lt;y</code> и <i>ещё</i> &quot;база&quot; <u>конец</u>";
            for (int max = 2; max < s.Length; max++)
            {
                string r = Tg.Truncate(s, max);
                Assert.DoesNotMatch("[<>]", Regex.Replace(r, "</?(b|i|u|code)>", ""));
                Assert.DoesNotContain("&", Regex.Replace(r, "&(lt|gt|amp|quot);", ""));
                Assert.True(r.Length <= max + "</code>".Length, r);
            }
        }

        [Fact]
        public void KeyboardAndCommandJson()
        {
            // Rows are split by newlines and buttons by tabs, and empty rows are skipped. A url:
            // prefix makes a link button, and only the last | separates text from data. Callback
            // data is cut to fit 64 UTF-8 bytes: x plus 31 two-byte letters is 63 bytes, and one
            // more letter would make 65.
            var ik = Json.ParseObject(Tg.InlineKeyboard("Вкл|on\tСайт|url:https://127.0.0.1/x\n\nA|B|c\n\"Да\"|x" + new string('я', 40)));
            var rows = ((List<object>)ik["inline_keyboard"]).Cast<List<object>>().ToList();
            Assert.Equal(3, rows.Count);
            var on = (Dictionary<string, object>)rows[0][0];
            var site = (Dictionary<string, object>)rows[0][1];
            var ab = (Dictionary<string, object>)rows[1][0];
            var cut = (Dictionary<string, object>)rows[2][0];
            Assert.Equal("Вкл", on["text"]);
            Assert.Equal("on", on["callback_data"]);
            Assert.Equal("https://127.0.0.1/x", site["url"]);
            Assert.False(site.ContainsKey("callback_data"));
            Assert.Equal("A|B", ab["text"]);
            Assert.Equal("c", ab["callback_data"]);
            Assert.Equal("\"Да\"", cut["text"]);
            Assert.Equal("x" + new string('я', 31), cut["callback_data"]);

            // Reply keyboards use the same row and button separators, set resize and persistent,
            // and take the second argument as the input placeholder.
            var rk = Json.ParseObject(Tg.ReplyKeyboard("Статус\tКарта\n\nКоманда", "Напиши…"));
            var keys = ((List<object>)rk["keyboard"]).Cast<List<object>>()
                .Select(r => string.Join("+", r.Cast<Dictionary<string, object>>().Select(b => (string)b["text"])));
            Assert.Equal(new[] { "Статус+Карта", "Команда" }, keys);
            Assert.Equal(true, rk["resize_keyboard"]);
            Assert.Equal(true, rk["is_persistent"]);
            Assert.Equal("Напиши…", rk["input_field_placeholder"]);

            // Each line is command|description. Lines with no | or an empty command are dropped,
            // and spaces and a leading slash are trimmed.
            var cmds = ((List<object>)Json.ParseObject(Tg.Commands("/start | Начать\nбез черты\n|пусто\nmap|Карта"))["commands"])
                .Cast<Dictionary<string, object>>().Select(c => c["command"] + "=" + c["description"]);
            Assert.Equal(new[] { "start=Начать", "map=Карта" }, cmds);
        }

        [Fact]
        public void UpdateFromJsonReadsMessageAndCallbackWithoutMessage()
        {
            // For a group message, FromName joins the first and last name with a space, and the
            // reply target's id is read from the nested message.
            TgUpdate m = TgUpdate.FromJson(Json.ParseObject("{\"update_id\":10,\"message\":{\"message_id\":5,\"date\":1700000000,"
                + "\"chat\":{\"id\":-100,\"type\":\"group\"},\"from\":{\"id\":42,\"is_bot\":false,\"first_name\":\"Иван\","
                + "\"last_name\":\"Петров\",\"username\":\"ivan\"},\"text\":\"привет\",\"reply_to_message\":{\"message_id\":3}}}"));
            Assert.Equal(10, m.UpdateId);
            Assert.False(m.IsCallback);
            Assert.Equal(5, m.MessageId);
            Assert.Equal(1700000000, m.Date);
            Assert.Equal(-100, m.ChatId);
            Assert.Equal("group", m.ChatType);
            Assert.Equal(42, m.FromId);
            Assert.Equal("Иван Петров", m.FromName);
            Assert.Equal("ivan", m.FromUsername);
            Assert.Equal("привет", m.Text);
            Assert.Equal(3, m.ReplyToMessageId);

            // A callback with no message takes the sender's id as the chat id and private as the
            // chat type, with message id and age 0.
            TgUpdate cb = TgUpdate.FromJson(Json.ParseObject("{\"update_id\":11,\"callback_query\":{\"id\":\"99\","
                + "\"from\":{\"id\":42,\"is_bot\":false,\"first_name\":\"Иван\"},\"data\":\"on\"}}"));
            Assert.True(cb.IsCallback);
            Assert.Equal("99", cb.CallbackId);
            Assert.Equal("on", cb.Data);
            Assert.Equal(42, cb.ChatId);
            Assert.Equal("private", cb.ChatType);
            Assert.Equal(0, cb.MessageId);
            Assert.Equal(0, cb.AgeSeconds);

            // An edited_message update gives null.
            Assert.Null(TgUpdate.FromJson(Json.ParseObject("{\"update_id\":12,\"edited_message\":{\"message_id\":5}}")));
        }
    }
}
