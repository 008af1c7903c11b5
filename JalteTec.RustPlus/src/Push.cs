using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace JalteTec.RustPlus
{
	/// <summary>
	/// Регистрация Android-устройства в FCM: check-in (protobuf) даёт android id и security token,
	/// затем register3 выдаёт FCM-токен для отправителя Rust+ Companion.
	/// </summary>
	public static class AndroidFcm
	{
		public static string ApiBase = "https://android.clients.google.com";
		public const string AppId = "com.facepunch.rust.companion";
		public const string SenderId = "976529667804";

		/// <summary>
		/// Check-in must run first, because its android id and security token authorize the
		/// register3 call. Any failure surfaces as InvalidOperationException.
		/// </summary>
		public static FcmCredentials Register()
		{
			FcmCredentials c = CheckIn();
			// The device id is formatted with the invariant culture so the current culture never
			// changes its digits.
			string form = "app=" + Uri.EscapeDataString(AppId)
				+ "&device=" + c.AndroidId.ToString(System.Globalization.CultureInfo.InvariantCulture)
				+ "&sender=" + SenderId;
			// TrimEnd('/') lets ApiBase be set with or without a trailing slash without doubling
			// it in the path.
			string text = Encoding.UTF8.GetString(PushHttp.Post(ApiBase.TrimEnd('/') + "/c2dm/register3", Encoding.UTF8.GetBytes(form),
				"application/x-www-form-urlencoded", "AidLogin " + c.AndroidId + ":" + c.SecurityToken, "FCM")).Trim();
			// The length check rejects a bare "token=" with nothing after it. For example,
			// "token=abc" yields "abc".
			if (text.StartsWith("token=", StringComparison.Ordinal) && text.Length > 6)
			{
				c.FcmToken = text.Substring(6);
				return c;
			}
			// The text after the six-character "Error=" prefix is passed on as the refusal reason.
			if (text.StartsWith("Error=", StringComparison.Ordinal)) throw new InvalidOperationException("FCM отказал в регистрации: " + text.Substring(6));
			throw new InvalidOperationException("FCM: непонятный ответ регистрации");
		}

		/// <summary>
		/// Only fields 7 and 8 with wire type 1 (fixed64) are read from the answer. Every other
		/// field is skipped, so unknown fields do not break parsing.
		/// </summary>
		static FcmCredentials CheckIn()
		{
			ProtoWriter checkin = new ProtoWriter();
			checkin.Int32(12, 1); // тип устройства: Android
			ProtoWriter req = new ProtoWriter();
			req.Int64(2, 0);
			req.Message(4, checkin);
			req.Int32(14, 3); // версия протокола check-in
			req.Int32(16, 0);
			byte[] answer = PushHttp.Post(ApiBase.TrimEnd('/') + "/checkin", req.ToArray(), "application/x-protobuf", null, "FCM");
			FcmCredentials c = new FcmCredentials();
			// A malformed answer raises FormatException in the reader, which becomes the same
			// InvalidOperationException type as the other failures.
			try
			{
				ProtoReader r = new ProtoReader(answer);
				int field, wire;
				while (r.Next(out field, out wire))
				{
					if (field == 7 && wire == 1) c.AndroidId = r.ReadFixed64();
					else if (field == 8 && wire == 1) c.SecurityToken = r.ReadFixed64();
					else r.Skip(wire);
				}
			}
			catch (FormatException) { throw new InvalidOperationException("FCM: ответ check-in не разобрался"); }
			// Zero is treated as "not issued", so an answer missing either field fails here rather
			// than in register3.
			if (c.AndroidId == 0 || c.SecurityToken == 0) throw new InvalidOperationException("FCM: check-in не выдал android id");
			return c;
		}
	}

	/// <summary>Expo push-токен и регистрация его в API Rust+ Companion.</summary>
	public static class RustCompanion
	{
		public static string ExpoBase = "https://exp.host";
		public static string ApiBase = "https://companion-rust.facepunch.com";

		/// <summary>
		/// Every call sends a new random device id, so two calls never present the same device.
		/// </summary>
		public static string GetExpoPushToken(string fcmToken)
		{
			string body = "{\"type\":\"fcm\",\"deviceToken\":" + Json.Quote(fcmToken)
				+ ",\"appId\":" + Json.Quote(AndroidFcm.AppId)
				+ ",\"deviceId\":" + Json.Quote(Guid.NewGuid().ToString()) + "}";
			string answer = Encoding.UTF8.GetString(PushHttp.Post(ExpoBase.TrimEnd('/') + "/--/api/v2/push/getExpoPushToken",
				Encoding.UTF8.GetBytes(body), "application/json", null, "Expo"));
			Dictionary<string, object> root;
			try { root = Json.ParseObject(answer); }
			catch (FormatException) { throw new InvalidOperationException("Expo: ответ не разобрался"); }
			string token = Json.GetString(Json.GetObject(root, "data"), "expoPushToken");
			// The token is rejected here when it is null or empty.
			if (string.IsNullOrEmpty(token)) throw new InvalidOperationException("Expo не выдал push-токен");
			return token;
		}

		/// <summary>
		/// Always returns true once Post returns. HTTP failures arrive as exceptions from
		/// PushHttp.Post, and the response body is ignored.
		/// </summary>
		public static object RegisterPush(string authToken, string expoPushToken, string deviceId)
		{
			string body = "{\"AuthToken\":" + Json.Quote(authToken)
				+ ",\"DeviceId\":" + Json.Quote(deviceId)
				+ ",\"PushKind\":3,\"PushToken\":" + Json.Quote(expoPushToken) + "}";
			PushHttp.Post(ApiBase.TrimEnd('/') + "/api/push/register", Encoding.UTF8.GetBytes(body), "application/json", null, "Rust+ Companion");
			return true;
		}
	}

	/// <summary>POST для регистрации push: тело ответа как есть; ошибка HTTP — исключение.</summary>
	internal static class PushHttp
	{
		/// <summary>
		/// Timeout bounds getting the request stream and the response; ReadWriteTimeout bounds each
		/// read or write. Both are 20 s.
		/// </summary>
		public static byte[] Post(string url, byte[] body, string contentType, string authorization, string service)
		{
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
			req.Method = "POST";
			req.Timeout = 20000;
			req.ReadWriteTimeout = 20000;
			req.UserAgent = Http.UserAgent;
			req.ContentType = contentType;
			if (authorization != null) req.Headers[HttpRequestHeader.Authorization] = authorization;
			// ContentLength is set before GetRequestStream, and exactly that many bytes are
			// written.
			req.ContentLength = body.Length;
			try
			{
				using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
				using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
				using (Stream s = resp.GetResponseStream())
				using (MemoryStream ms = new MemoryStream())
				{
					// A null response stream yields an empty array, not an exception.
					if (s != null) s.CopyTo(ms);
					return ms.ToArray();
				}
			}
			catch (WebException we)
			{
				// With a response, only the status code is reported and the error body is dropped.
				// Without one (DNS, connect or timeout failures), the text comes from
				// TrkHttp.Describe.
				HttpWebResponse resp = we.Response as HttpWebResponse;
				if (resp != null) throw new InvalidOperationException(service + " отказал (HTTP " + (int)resp.StatusCode + ")");
				throw new InvalidOperationException(TrkHttp.Describe(we, service));
			}
		}
	}
}
