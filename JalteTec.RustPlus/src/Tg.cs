/*
 * Sends calls to the Telegram Bot API with plain HttpWebRequest and builds what those calls carry:
 * method URLs, JSON and multipart bodies, keyboard and command JSON, and HTML-safe message text. A
 * call goes CallJson → Request → Parse, and Request turns every failure into a TgCallResult
 * instead of throwing, with network faults worded by DescribeNetwork. The static constructor runs
 * before any member is used, so TLS 1.2 is enabled before the first request. ApiBase is shared
 * mutable state read by every MethodUrl call. TgOut only carries the fields of one outgoing
 * message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace JalteTec.RustPlus {
// ========== Telegram: запросы + исходящие ==========================
// Без библиотек - только HttpWebRequest. TLS 1.2 включён.
public static class Tg {
    static Tg() {
        // OR-ing adds TLS 1.2 without dropping protocols already enabled. The exception is
        // swallowed because a throwing static constructor would leave the whole class unusable.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
    }

    /// <summary>
    /// Returns 0 for a null dictionary, a missing key, a null value or text that is not an integer.
    /// Doubles are truncated toward zero, so 2.9 gives 2. Other values go through invariant text,
    /// so "12.5" gives 0.
    /// </summary>
    public static long Long(Dictionary<string, object> d, string key) {
        object v;
        if (d == null || !d.TryGetValue(key, out v) || v == null) return 0;
        if (v is double) return (long)(double)v;
        long n;
        return long.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Integer,
                             CultureInfo.InvariantCulture, out n) ? n : 0;
    }

    /// <summary>
    /// Accepts 5 to 15 digits, a colon, then 30 to 60 letters, digits, '_' or '-'. Surrounding
    /// whitespace is ignored here.
    /// </summary>
    public static bool LooksLikeToken(string token) {
        return !string.IsNullOrEmpty(token)
            && Regex.IsMatch(token.Trim(), @"^\d{5,15}:[A-Za-z0-9_\-]{30,60}$");
    }

    /// <summary>
    /// Mutable and shared. MethodUrl trims a trailing '/', so a base given with or without one
    /// yields the same URL.
    /// </summary>
    public static string ApiBase = "https://api.telegram.org";

    public static string MethodUrl(string token, string method) {
        // Example: token "123:abc" and method "getMe" give ApiBase + "/bot123:abc/getMe".
        return ApiBase.TrimEnd('/') + "/bot" + token + "/" + method;
    }

    // ===== HTML-текст Telegram =====

    public static string Html(string s) {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // '&' has to be replaced first, or the "&lt;" and "&gt;" produced here would become
        // "&amp;lt;" and "&amp;gt;".
        return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    }

    public static string StripHtml(string s) {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // Removes any '<' … '>' run. A '<' with no later '>' stays as text.
        string r = Regex.Replace(s, "<[^>]+>", string.Empty);
        // "&amp;" is decoded last. Decoding it first would turn "&amp;lt;" into "<" instead of the
        // text "&lt;".
        return r.Replace("&lt;", "<").Replace("&gt;", ">")
                .Replace("&quot;", "\"").Replace("&amp;", "&");
    }

    // Длинное сообщение: режем без разорванных тегов. Режем перед тегом, а не
    // после: иначе обрезался бы ровно посередине тега <code>.
    public static string Truncate(string s, int max) {
        // Text that fits is returned as is, and null becomes empty. Otherwise cut = max - 1 leaves
        // room for the '…', so the result is max characters before any closing tags are added.
        if (s == null || s.Length <= max) return s ?? string.Empty;
        int cut = max - 1;
        // Both searches start at cut - 1, so they look only at characters that will be kept.
        // Example: "ab<code>xyz" with max 5 gives cut 4, lt 2, gt -1, so cut becomes 2 and the
        // result is "ab…".
        int lt = s.LastIndexOf('<', cut - 1 < 0 ? 0 : cut - 1);
        int gt = s.LastIndexOf('>', cut - 1 < 0 ? 0 : cut - 1);
        if (lt > gt) cut = lt; // тег начался до среза - не рвём его пополам
        int amp = s.LastIndexOf('&', cut - 1 < 0 ? 0 : cut - 1);
        int semi = s.LastIndexOf(';', cut - 1 < 0 ? 0 : cut - 1);
        // An '&' without a later ';' within 10 characters is taken as a broken entity such as
        // "&amp", and the cut moves back to it. Farther away it is left as plain text.
        if (amp > semi && cut - amp < 10) cut = amp;
        // Math.Max covers a negative cut, which happens when max is 0 or less.
        string r = s.Substring(0, Math.Max(0, cut)) + "…";
        // открытые теги дозакрываем
        foreach (string t in new [] { "b", "i", "code", "u" }) {
            int open = Regex.Matches(r, "<" + t + ">").Count;
            int close = Regex.Matches(r, "</" + t + ">").Count;
            for (int i = close; i < open; i++) r = r + "</" + t + ">";
        }
        return r;
    }

    // Разбор ответа. error_code и description из тела.
    public static TgCallResult Parse(int status, string body) {
        // Status and Raw are set before parsing, so they survive a body that is not JSON.
        var r = new TgCallResult();
        r.Status = status;
        r.Raw = body ?? string.Empty;
        try {
            Dictionary<string, object> o = Json.ParseObject(body);
            object ok;
            // Only a JSON boolean true counts. A string "true" leaves Ok false.
            r.Ok = o.TryGetValue("ok", out ok) && ok is bool && (bool)ok;
            r.ErrorCode = (int)Long(o, "error_code");
            r.Description = Json.GetString(o, "description") ?? string.Empty;
            var p = Json.GetObject(o, "parameters");
            // RetryAfter stays at its default when "parameters" or "retry_after" is absent.
            if (p != null) r.RetryAfter = (int)Long(p, "retry_after");
            object res;
            if (o.TryGetValue("result", out res)) r.Result = res;
        } catch (Exception) {
            // Any parse failure, such as an HTML error page, marks the call failed. The HTTP
            // status becomes the error code and a readable description is filled in.
            r.Ok = false;
            if (r.ErrorCode == 0) r.ErrorCode = status;
            if (string.IsNullOrEmpty(r.Description))
                r.Description = "ответ Telegram не разобрался (HTTP "
                    + status.ToString(CultureInfo.InvariantCulture) + ")";
        }
        // A failed reply without error_code still gets a code by falling back to the HTTP status.
        if (!r.Ok && r.ErrorCode == 0) r.ErrorCode = status;
        return r;
    }

    public static TgCallResult Request(string url, byte[] body, string contentType, int timeoutMs,
                                              Action<HttpWebRequest> created) {
        TgCallResult r;
        var req = (HttpWebRequest)WebRequest.Create(url);
        // A null body means GET, and any body means POST with contentType.
        req.Method = body == null ? "GET" : "POST";
        // Timeout limits getting the request stream and the response. ReadWriteTimeout limits each
        // stream read and write.
        req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
        req.UserAgent = Http.UserAgent;
        req.KeepAlive = true;
        // The callback runs after the defaults and before anything is sent, so it can override any
        // of them.
        if (created != null) created(req);
        try {
            if (body != null) {
                req.ContentType = contentType;
                req.ContentLength = body.Length;
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            HttpWebResponse resp;
            try {
                resp = (HttpWebResponse)req.GetResponse();
            } catch (WebException we) {
                // У ответа с ошибкой HTTP есть тело - его тоже разбираем.
                resp = we.Response as HttpWebResponse;
                // With no response there is nothing to parse. The rethrow reaches the outer
                // WebException handler.
                if (resp == null) throw;
            }
            using (resp) {
                using (Stream s = resp.GetResponseStream()) {
                    using (var ms = new MemoryStream()) {
                        if (s != null) s.CopyTo(ms);
                        // The body is decoded as UTF-8 whatever the response headers say.
                        r = Parse((int)resp.StatusCode, Encoding.UTF8.GetString(ms.ToArray()));
                        DateTime d;
                        string date = resp.Headers["Date"];
                        // The Date header is read as UTC. If it is missing or does not parse,
                        // ServerDateUtc is left unset.
                        if (!string.IsNullOrEmpty(date) && DateTime.TryParse(date,
                                CultureInfo.InvariantCulture,
                                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d))
                            r.ServerDateUtc = DateTime.SpecifyKind(d, DateTimeKind.Utc);
                    }
                }
            }
        } catch (WebException we) {
            // Each failure handler starts a fresh result and fills only NetworkError and
            // Description, so Ok and the HTTP fields keep their defaults.
            r = new TgCallResult();
            r.NetworkError = DescribeNetwork(we);
            r.Description = r.NetworkError;
        } catch (IOException ioe) {
            r = new TgCallResult();
            r.NetworkError = "связь оборвалась: " + ioe.Message;
            r.Description = r.NetworkError;
        } catch (Exception e) {
            r = new TgCallResult();
            r.NetworkError = "запрос к Telegram не удался: " + e.Message;
            r.Description = r.NetworkError;
        }
        return r;
    }

    public static string DescribeNetwork(WebException we) {
        // Maps each connection-level failure to a short user-facing Russian message. Statuses not
        // listed fall through to a generic message that names the enum value.
        switch (we.Status) {
            case WebExceptionStatus.NameResolutionFailure:
                return "не найден адрес api.telegram.org (нет интернета или DNS)";
            case WebExceptionStatus.ConnectFailure:
                return "Telegram недоступен (соединение не установилось)";
            case WebExceptionStatus.Timeout:
                return "Telegram не ответил вовремя";
            case WebExceptionStatus.TrustFailure:
            case WebExceptionStatus.SecureChannelFailure:
                return "не удалось установить защищённое соединение с Telegram";
            case WebExceptionStatus.RequestCanceled:
                return "запрос отменён";
            case WebExceptionStatus.ReceiveFailure:
            case WebExceptionStatus.SendFailure:
            case WebExceptionStatus.ConnectionClosed:
                return "связь с Telegram оборвалась";
            default:
                return "нет связи с Telegram (" + we.Status + ")";
        }
    }

    public static TgCallResult CallJson(string token, string method, string json, int timeoutMs) {
        // A null json sends "{}".
        return Request(MethodUrl(token, method),
            Encoding.UTF8.GetBytes(json ?? "{}"), "application/json; charset=utf-8", timeoutMs, null);
    }

    public static byte[] Multipart(string boundary, IList<KeyValuePair<string, string>> fields,
                                          string fileField, string fileName, string fileType, byte[] file) {
        // Builds a multipart/form-data body. The caller's Content-Type header must name the same
        // boundary. Field names, values and the file name are inserted unescaped.
        using (var ms = new MemoryStream()) {
            Encoding enc = new UTF8Encoding(false);
            foreach (var f in fields) {
                // Fields with null values are skipped entirely rather than sent empty.
                if (f.Value == null) continue;
                byte[] h = enc.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\""
                    + f.Key + "\"\r\n\r\n" + f.Value + "\r\n");
                ms.Write(h, 0, h.Length);
            }
            if (file != null) {
                byte[] h = enc.GetBytes("--" + boundary
                    + "\r\nContent-Disposition: form-data; name=\"" + fileField + "\"; filename=\"" + fileName + "\""
                    + "\r\nContent-Type: " + fileType + "\r\n\r\n");
                ms.Write(h, 0, h.Length);
                ms.Write(file, 0, file.Length);
                // The CRLF ends the file bytes before the next delimiter. The closing
                // "--boundary--" is written even when there are no fields and no file.
                byte[] e = enc.GetBytes("\r\n");
                ms.Write(e, 0, e.Length);
            }
            byte[] end = enc.GetBytes("--" + boundary + "--\r\n");
            ms.Write(end, 0, end.Length);
            return ms.ToArray();
        }
    }

    // Клавиатура к сообщению. Формат spec: строки через \n, кнопки строки
    // через \t, каждая "Подпись|данные" либо "Подпись|url:ссылка".
    public static string InlineKeyboard(string spec) {
        // An empty spec returns an empty string, not an empty keyboard. ReplyKeyboard behaves
        // differently here.
        if (string.IsNullOrEmpty(spec)) return string.Empty;
        var sb = new StringBuilder("{\"inline_keyboard\":[");
        bool firstRow = true;
        foreach (string row in spec.Split('\n')) {
            if (row.Length == 0) continue;
            if (!firstRow) sb.Append(',');
            firstRow = false;
            sb.Append('[');
            bool firstBtn = true;
            foreach (string btn in row.Split('\t')) {
                if (btn.Length == 0) continue;
                // The split is at the last '|', so labels may contain '|': "A|B|c" gives label
                // "A|B" and data "c". With no '|', the whole text is both label and data.
                int cut = btn.LastIndexOf('|');
                string label = cut >= 0 ? btn.Substring(0, cut) : btn;
                string val = cut >= 0 ? btn.Substring(cut + 1) : btn;
                if (!firstBtn) sb.Append(',');
                firstBtn = false;
                sb.Append("{\"text\":").Append(Json.Quote(label));
                if (val.StartsWith("url:", StringComparison.Ordinal)) {
                    sb.Append(",\"url\":").Append(Json.Quote(val.Substring(4)));
                } else {
                    byte[] vb = Encoding.UTF8.GetBytes(val);
                    // callback_data is capped at 64 UTF-8 bytes. A multibyte character cut in half
                    // decodes as U+FFFD, which is trimmed. Example: 33 Cyrillic letters (66 bytes)
                    // are cut to 64 bytes, or 32 letters, and nothing is trimmed.
                    if (vb.Length > 64)
                        val = Encoding.UTF8.GetString(vb, 0, 64).TrimEnd('\uFFFD');
                    sb.Append(",\"callback_data\":").Append(Json.Quote(val));
                }
                sb.Append('}');
            }
            sb.Append(']');
        }
        sb.Append("]}");
        return sb.ToString();
    }

    // Reply-клавиатура: кнопки постоянного меню под полем ввода. Формат
    // spec: строки через \n, кнопки через \t, каждая запись - подпись кнопки.
    public static string ReplyKeyboard(string spec, string placeholder) {
        // An empty or null spec still yields a valid keyboard with no rows.
        var sb = new StringBuilder("{\"keyboard\":[");
        bool firstRow = true;
        foreach (string row in (spec ?? string.Empty).Split('\n')) {
            if (row.Length == 0) continue;
            if (!firstRow) sb.Append(',');
            firstRow = false;
            sb.Append('[');
            bool firstBtn = true;
            foreach (string btn in row.Split('\t')) {
                if (btn.Length == 0) continue;
                if (!firstBtn) sb.Append(',');
                firstBtn = false;
                sb.Append("{\"text\":").Append(Json.Quote(btn)).Append('}');
            }
            sb.Append(']');
        }
        // resize_keyboard and is_persistent are always set. The placeholder is added only when it
        // is non-empty.
        sb.Append("],\"resize_keyboard\":true,\"is_persistent\":true");
        if (!string.IsNullOrEmpty(placeholder))
            sb.Append(",\"input_field_placeholder\":").Append(Json.Quote(placeholder));
        sb.Append('}');
        return sb.ToString();
    }

    public static string RemoveKeyboard() {
        // Fixed reply_markup JSON that hides a reply keyboard.
        return "{\"remove_keyboard\":true}";
    }

    public static string Commands(string spec) {
        var sb = new StringBuilder("{\"commands\":[");
        bool first = true;
        foreach (string line in (spec ?? string.Empty).Split('\n')) {
            // Each line is "command|description". Lines without '|' or starting with '|' are
            // skipped. " /status | Show state" gives command "status" and description "Show
            // state".
            int bar = line.IndexOf('|');
            if (bar <= 0) continue;
            if (!first) sb.Append(',');
            first = false;
            sb.Append("{\"command\":").Append(Json.Quote(line.Substring(0, bar).Trim().TrimStart('/')))
              .Append(",\"description\":").Append(Json.Quote(line.Substring(bar + 1).Trim()))
              .Append('}');
        }
        sb.Append("]}");
        return sb.ToString();
    }
}

// Исходящее сообщение в очереди
internal sealed class TgOut {
    /// <summary>
    /// Method and Tag start as empty strings. Json, Photo, Fields and PlainJson stay null until
    /// assigned.
    /// </summary>
    public string Method = string.Empty;
    public string Json;
    public byte[] Photo;
    public List<KeyValuePair<string, string>> Fields;
    public long ChatId;
    public string Tag = string.Empty;
    public bool Html;
    public string PlainJson;
}
}
