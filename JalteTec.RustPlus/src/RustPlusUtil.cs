/*
 * Helpers for sign-in and pairing. AsyncOp runs a delegate on a background thread and exposes its
 * result or error for polling, and Pairing wraps push setup and token registration in such
 * operations and parses the login page's message. LoginCallbackServer listens on a free loopback
 * port and serves a page that opens the Rust+ login window. When that window posts its message,
 * the page redirects to /callback, where the server stores token and steamId. Util hashes strings
 * and converts Unix time, and FcmCredentials carries registration data.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace JalteTec.RustPlus
{
	/// <summary>Фоновая операция, результат которой проверяется опросом.</summary>
	public sealed class AsyncOp
	{
		private readonly Func<object> work;
		/// <summary>
		/// Result and Error are written before this volatile flag is set, so readers should check
		/// IsCompleted before reading them.
		/// </summary>
		private volatile bool completed;
		public object Result;
		public string Error = string.Empty;
		public string Stage = string.Empty;
		public DateTime StartedAt = DateTime.Now;

		public AsyncOp(Func<object> work) { this.work = work; }
		public bool IsCompleted { get { return completed; } }
		/// <summary>
		/// Work that returns null still counts as success.
		/// </summary>
		public bool Failed { get { return completed && !string.IsNullOrEmpty(Error); } }

		public static AsyncOp Start(Func<object> work)
		{
			AsyncOp op = new AsyncOp(work);
			Thread t = new Thread(op.Run);
			t.IsBackground = true;
			t.Name = "RustPlusOp";
			t.Start();
			return op;
		}

		private void Run()
		{
			try { Result = work(); }
			catch (Exception ex)
			{
				Exception e = ex;
				while (e.InnerException != null && (e is AggregateException || e is System.Reflection.TargetInvocationException)) e = e.InnerException;
				Error = e.Message;
				// Falling back to the type name keeps Error non-empty for every exception, so
				// Failed is true for any thrown error.
				if (string.IsNullOrEmpty(Error)) Error = e.GetType().Name;
			}
			finally { completed = true; }
		}
	}

	// ---------------- Вход и привязка ----------------

	public sealed class PushSetup
	{
		public FcmCredentials Fcm;
		public string ExpoPushToken = string.Empty;
	}

	public static class Pairing
	{
		/// <summary>FCM-регистрация и регистрация в Expo — фоновая операция: это сетевой запрос.</summary>
		public static AsyncOp StartPushSetup()
		{
			// The steps must run in this order: the Expo token is requested with the FcmToken from
			// registration; the Result is a PushSetup.
			return AsyncOp.Start(delegate()
			{
				PushSetup p = new PushSetup();
				p.Fcm = AndroidFcm.Register();
				p.ExpoPushToken = RustCompanion.GetExpoPushToken(p.Fcm.FcmToken);
				return p;
			});
		}

		/// <summary>Регистрация push-токена для аккаунта игрока — фоновая операция.</summary>
		public static AsyncOp StartRegister(string authToken, string expoPushToken, string deviceId)
		{
			return AsyncOp.Start(delegate() { return RustCompanion.RegisterPush(authToken, expoPushToken, deviceId); });
		}

		/// <summary>Сообщение страницы входа Rust+ → (steamId, token). Оно приходит как JSON: объект или строка с JSON внутри.</summary>
		public static bool TryParseLoginMessage(string message, out string steamId, out string token)
		{
			steamId = string.Empty; token = string.Empty;
			if (string.IsNullOrEmpty(message)) return false;
			string msg = message.Trim();
			// A quoted message is unwrapped once into its inner JSON text; a non-string result
			// fails the cast and returns false.
			if (msg.StartsWith("\"", StringComparison.Ordinal))
			{
				try { msg = (string)Json.Parse(msg); } catch { return false; }
			}
			try
			{
				Dictionary<string, object> o = Json.ParseObject(msg);
				steamId = Json.GetString(o, "SteamId") ?? Json.GetString(o, "steamId") ?? string.Empty;
				token = Json.GetString(o, "Token") ?? Json.GetString(o, "token") ?? string.Empty;
				// Only the token is required; steamId may stay empty.
				return !string.IsNullOrEmpty(token);
			}
			catch { return false; }
		}
	}

	/// <summary>Локальный сервер, принимающий (steamId, token) от страницы входа и открывающий страницу привязки.</summary>
	public sealed class LoginCallbackServer : IDisposable
	{
		private TcpListener listener;
		private Thread thread;
		private volatile bool stopping;
		public int Port;
		public volatile bool Received;
		public string Token = string.Empty;
		public string SteamId = string.Empty;

		public string Url { get { return "http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture) + "/"; } }

		public void Start()
		{
			// Port 0 lets the system pick a free port, read back on the next lines.
			listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			thread = new Thread(Loop);
			thread.IsBackground = true;
			thread.Name = "RustPlusLogin";
			thread.Start();
		}

		public void Stop()
		{
			stopping = true;
			// Stopping the listener makes the blocking AcceptTcpClient throw, which ends Loop.
			try { if (listener != null) listener.Stop(); } catch { }
		}

		public void Dispose() { Stop(); }

		private void Loop()
		{
			while (!stopping)
			{
				TcpClient c;
				try { c = listener.AcceptTcpClient(); }
				catch { break; }
				// Clients are served one at a time on this thread; errors in Handle are ignored,
				// and the connection is always closed.
				try { Handle(c); }
				catch { }
				finally { try { c.Close(); } catch { } }
			}
		}

		private void Handle(TcpClient c)
		{
			// Bounds how long a silent client can block the only serving thread.
			c.ReceiveTimeout = 5000;
			NetworkStream stream = c.GetStream();
			StringBuilder req = new StringBuilder();
			byte[] b = new byte[1];
			// Reads byte by byte up to the blank line or 8192 chars, mapping each byte to one
			// char; any request body is ignored.
			while (req.Length < 8192)
			{
				int n = stream.Read(b, 0, 1);
				if (n <= 0) break;
				req.Append((char)b[0]);
				if (req.Length >= 4)
				{
					string tail = req.ToString(req.Length - 4, 4);
					if (tail == "\r\n\r\n") break;
				}
			}
			string first = req.ToString().Split('\n')[0].Trim();
			string[] parts = first.Split(' ');
			// For "GET /callback?token=… HTTP/1.1" the path is the second word.
			string path = parts.Length > 1 ? parts[1] : "/";
			string body;
			string contentType = "text/html; charset=utf-8";
			if (path.StartsWith("/callback", StringComparison.Ordinal))
			{
				string query = path.IndexOf('?') >= 0 ? path.Substring(path.IndexOf('?') + 1) : string.Empty;
				foreach (string kv in query.Split('&'))
				{
					int eq = kv.IndexOf('=');
					if (eq <= 0) continue;
					string key = kv.Substring(0, eq);
					// '+' becomes a space before unescaping, and a repeated key overwrites the
					// earlier value.
					string val = Uri.UnescapeDataString(kv.Substring(eq + 1).Replace('+', ' '));
					if (key == "token") Token = val;
					else if (key == "steamId") SteamId = val;
				}
				// A callback without a token leaves an earlier Token in place, so Received stays
				// true once any token has been stored.
				Received = !string.IsNullOrEmpty(Token);
				body = Received ? "<html><body style=\"font-family:Segoe UI,sans-serif;background:#0B0B0C;color:#F2F2F0;padding:40px\"><h2>Готово</h2><p>Steam привязан к JALTETEC. Это окно можно закрыть.</p></body></html>" : "<html><body>Нет токена.</body></html>";
			}
			else if (path == "/" || path.StartsWith("/?", StringComparison.Ordinal))
			{
				body = PairPage(Port);
			}
			else { body = "Not found"; contentType = "text/plain"; }
			byte[] bytes = Encoding.UTF8.GetBytes(body);
			// Every reply, including "Not found", is sent as 200 with the connection closed.
			string hdr = "HTTP/1.1 200 OK\r\nContent-Type: " + contentType + "\r\nCache-Control: no-store\r\nConnection: close\r\nContent-Length: " + bytes.Length + "\r\n\r\n";
			byte[] hb = Encoding.ASCII.GetBytes(hdr);
			stream.Write(hb, 0, hb.Length);
			stream.Write(bytes, 0, bytes.Length);
			stream.Flush();
		}

		/// <summary>Страница входа Rust+ ждёт message-событие от (window/frame).ReactNativeWebView.postMessage.</summary>
		public static string PairPage(int port)
		{
			return "<!doctype html><html lang=\"ru\"><head><meta charset=\"utf-8\"><title>JALTETEC · вход Rust+</title></head><body style=\"font-family:Segoe UI,sans-serif;background:#0B0B0C;color:#F2F2F0;padding:40px\"><h2>Вход через Steam для Rust+</h2><p id=\"t\">Откроется окно входа Rust+. Если не открылось — разреши всплывающие окна для этой страницы и обнови её.</p><script>var w=window.open('https://companion-rust.facepunch.com/login','rustplus','width=520,height=760');var h=setInterval(function(){try{if(w&&w.ReactNativeWebView===undefined){w.ReactNativeWebView={postMessage:function(m){clearInterval(h);var a=JSON.parse(m);window.location.href='http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/callback?token='+encodeURIComponent(a.Token)+'&steamId='+encodeURIComponent(a.SteamId||'');try{w.close();}catch(e){}}};}}catch(e){}},250);</script></body></html>";
		}
	}

	public static class Util
	{
		/// <summary>SHA-256 строки (UTF-8) в виде строчных шестнадцатеричных цифр.</summary>
		public static string Sha256Hex(string s)
		{
			using (SHA256 h = SHA256.Create())
			{
				// A null string hashes as empty; the output is always 64 hex characters.
				byte[] b = h.ComputeHash(Encoding.UTF8.GetBytes(s ?? string.Empty));
				StringBuilder sb = new StringBuilder();
				foreach (byte x in b) sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
				return sb.ToString();
			}
		}

		public static DateTime FromUnix(long seconds)
		{
			// The input counts seconds since 1970-01-01 UTC; the result is converted to local
			// time.
			return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds).ToLocalTime();
		}
	}

	/// <summary>Учётные данные FCM-регистрации Android-устройства.</summary>
	public sealed class FcmCredentials
	{
		public ulong AndroidId;
		public ulong SecurityToken;
		public string FcmToken = string.Empty;
	}
}
