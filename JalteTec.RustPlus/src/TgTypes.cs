/*
 * Plain data holders for a Telegram Bot API client, plus parsing of a single update.
 * TgUpdate.FromJson takes one update already parsed into nested dictionaries and flattens either a
 * message or a callback_query into one object, filling in the chat when a callback carries none.
 * TgBotInfo, TgEvent and TgCallResult only carry fields; nothing in these types fills them.
 */
using System;
using System.Collections.Generic;

namespace JalteTec.RustPlus
{
    /// <summary>
    /// Ответ getMe: плоские поля бота.
    /// </summary>
    public sealed class TgBotInfo
    {
        public long Id;
        public string Username = string.Empty;
        public string FirstName = string.Empty;
    }

    /// <summary>
    /// Входящее обновление Bot API: сообщение или callback_query.
    /// </summary>
    public sealed class TgUpdate
    {
        public long UpdateId;
        public bool IsCallback;
        public long ChatId;
        public long FromId;
        public bool FromIsBot;
        public long MessageId;
        public long Date;            // unix-сек отправки, 0 если поля нет
        public long ReplyToMessageId;
        public bool Backlog;
        public string ChatType = string.Empty;
        public string FromName = string.Empty;
        public string FromUsername = string.Empty;
        public string Text = string.Empty;
        public string CallbackId = string.Empty;
        public string Data = string.Empty;

        /// <summary>Сколько секунд событию от сейчас (UTC); 0 если даты нет.</summary>
        public double AgeSeconds { get { return AgeAt(DateTime.UtcNow); } }

        /// <summary>
        /// Subtracts the Unix-seconds Date from nowUtc. A Date 1000 seconds before now gives 1000,
        /// and a Date after nowUtc gives a negative age.
        /// </summary>
        public double AgeAt(DateTime nowUtc)
        {
            if (Date <= 0) return 0.0;
            return (nowUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(Date)).TotalSeconds;
        }

        public static TgUpdate FromJson(Dictionary<string, object> u)
        {
            // Returns null for null input and for an update with neither callback_query nor
            // message.
            if (u == null) return null;
            var t = new TgUpdate();
            t.UpdateId = Tg.Long(u, "update_id");
            Dictionary<string, object> cb = Json.GetObject(u, "callback_query");
            Dictionary<string, object> msg;
            Dictionary<string, object> from;
            // A callback takes its sender from the callback itself and its chat from the attached
            // message, which may be missing. Text and ReplyToMessageId stay empty for callbacks.
            if (cb != null)
            {
                t.IsCallback = true;
                t.CallbackId = Json.GetString(cb, "id") ?? string.Empty;
                t.Data = Json.GetString(cb, "data") ?? string.Empty;
                from = Json.GetObject(cb, "from");
                msg = Json.GetObject(cb, "message");
            }
            else
            {
                msg = Json.GetObject(u, "message");
                // A plain update with no message object is not turned into a TgUpdate.
                if (msg == null) return null;
                from = Json.GetObject(msg, "from");
                t.Text = Json.GetString(msg, "text") ?? string.Empty;
                Dictionary<string, object> rpl = Json.GetObject(msg, "reply_to_message");
                if (rpl != null) t.ReplyToMessageId = Tg.Long(rpl, "message_id");
            }
            if (msg != null)
            {
                t.MessageId = Tg.Long(msg, "message_id");
                t.Date = Tg.Long(msg, "date");
                Dictionary<string, object> chat = Json.GetObject(msg, "chat");
                if (chat != null)
                {
                    t.ChatId = Tg.Long(chat, "id");
                    t.ChatType = Json.GetString(chat, "type") ?? string.Empty;
                }
            }
            if (from != null)
            {
                t.FromId = Tg.Long(from, "id");
                string fn = Json.GetString(from, "first_name") ?? string.Empty;
                string ln = Json.GetString(from, "last_name") ?? string.Empty;
                // Trimming removes the gap when either name is missing, so "Ann" plus an empty
                // last name gives "Ann".
                t.FromName = (fn + " " + ln).Trim();
                t.FromUsername = Json.GetString(from, "username") ?? string.Empty;
                object b;
                // is_bot counts only when it is a real boolean true; any other value leaves it
                // false.
                t.FromIsBot = from.TryGetValue("is_bot", out b) && b is bool && (bool)b;
            }
            // A callback with no message or no chat in it falls back to the sender's id as a
            // private chat.
            if (t.IsCallback && t.ChatId == 0)
            {
                t.ChatId = t.FromId;
                t.ChatType = "private";
            }
            return t;
        }
    }

    /// <summary>Событие Telegram-бота.</summary>
    public sealed class TgEvent
    {
        public TgUpdate Update;
        public bool Ok;
        public long MessageId;
        public long ChatId;
        public int Code;
        public string Kind = string.Empty;
        public string Tag = string.Empty;
        public string Error = string.Empty;
        public string Status = string.Empty;
        public string Text = string.Empty;
    }

    /// <summary>
    /// Результат вызова Bot API.
    /// </summary>
    public sealed class TgCallResult
    {
        public bool Ok;
        public int Status;          // HTTP-код
        public int ErrorCode;       // error_code из тела ответа
        public int RetryAfter;      // сек из parameters.retry_after
        public object Result;
        public string Description = string.Empty;
        public string Raw = string.Empty;
        public string NetworkError = string.Empty;
        /// <summary>
        /// Stays DateTime.MinValue until a response Date header is stored.
        /// </summary>
        public DateTime ServerDateUtc = DateTime.MinValue; // заголовок Date ответа
    }
}
