/*
 * Keeps a WebSocket connection to a Rust+ server alive on a worker thread (Run → ConnectOnce →
 * ReceiveLoop) and sends requests from a second thread (SendLoop), which takes the priority queue
 * before the background queue and paces sends with a local token bucket. Callers enqueue with
 * Send, which returns a sequence number, and learn every outcome by polling TryDequeue or
 * DrainEvents. Connection changes, responses, broadcasts, timeouts and errors all arrive as
 * RpEvent items in one queue. The pending dictionary ties each sent sequence number to its
 * deadline: SendLoop fills it, and ReceiveLoop, CheckTimeouts and Run empty it. Both threads read
 * the socket and its cancellation source under wsLock, and once Stop has run on a started client,
 * Start does nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace JalteTec.RustPlus
{
	/// <summary>
	/// One item of the event queue. Seq links a response, timeout or error to the number Send
	/// returned, and stays 0 for connection, log and broadcast events.
	/// </summary>
	public sealed class RpEvent
	{
		public RpEventKind Kind;
		public uint Seq;
		public RpMessage Message;
		/// <summary>
		/// Set only on Connecting events: the attempt number since the last connection that lasted
		/// at least 30 s.
		/// </summary>
		public int Attempt;
		public string Text = string.Empty;
		public DateTime At = DateTime.Now;
	}

	// ---------------- Соединение Rust+ ----------------
	public sealed class RustPlusClient : IDisposable
	{
		/// <summary>Бакет запросов: 24 токена, пополнение 2,7 в секунду; фоновые запросы оставляют запас в 4 токена.</summary>
		private const double TokenMax = 24.0;
		/// <summary>
		/// A background request of cost 1 runs only while at least 5 tokens are available, so 4
		/// stay free for priority requests; refilling from 0 to 24 takes about 24 / 2.7 ≈ 8.9 s.
		/// </summary>
		private const double TokenRate = 2.7;
		private const double BackgroundReserve = 4.0;

		public readonly string Server;
		public readonly int Port;
		public readonly ulong PlayerId;
		public readonly int PlayerToken;

		/// <summary>Резервный путь Facepunch: wss://companion-rust.facepunch.com/game/{ip}/{port}.</summary>
		public bool UseFacepunchProxy;
		/// <summary>
		/// Lets Run flip UseFacepunchProxy, and with it Address, after two failed connects, but
		/// only before any connection has ever opened.
		/// </summary>
		public bool ProxyFallback = true;
		public bool AutoReconnect = true;
		public int RequestTimeoutMs = 15000;
		public int ConnectTimeoutMs = 10000;
		/// <summary>
		/// Used only for GetMap, whose deadline is the larger of this and RequestTimeoutMs.
		/// </summary>
		public int MapTimeoutMs = 60000;

		private ClientWebSocket ws;
		private CancellationTokenSource cts;
		private Thread worker;
		private Thread sender;
		private volatile bool stopping;
		private volatile bool connected;
		/// <summary>
		/// Bumped with Interlocked from any caller thread; 0 is skipped because 0 marks events tied
		/// to no request.
		/// </summary>
		private int seq;
		/// <summary>
		/// Counts connects that threw before the socket opened; a drop after opening does not
		/// count.
		/// </summary>
		private int failures;

		private readonly ConcurrentQueue<RpEvent> events = new ConcurrentQueue<RpEvent>();
		private readonly BlockingCollection<KeyValuePair<uint, RpRequest>> sendQueue =
			new BlockingCollection<KeyValuePair<uint, RpRequest>>(new ConcurrentQueue<KeyValuePair<uint, RpRequest>>());
		private readonly BlockingCollection<KeyValuePair<uint, RpRequest>> priorityQueue =
			new BlockingCollection<KeyValuePair<uint, RpRequest>>(new ConcurrentQueue<KeyValuePair<uint, RpRequest>>());
		/// <summary>
		/// Sequence number → UTC deadline for requests sent and not yet answered.
		/// </summary>
		private readonly ConcurrentDictionary<uint, DateTime> pending = new ConcurrentDictionary<uint, DateTime>();
		private readonly object wsLock = new object();
		/// <summary>
		/// Set on every successful connect and never reset, so the proxy fallback only happens
		/// before the first connection.
		/// </summary>
		private DateTime connectedAt = DateTime.MinValue;

		// локальный бакет токенов
		private double tokens = TokenMax;
		/// <summary>
		/// The token fields are touched only by the sender thread, so they need no lock.
		/// </summary>
		private DateTime tokensAt = DateTime.UtcNow;

		public RustPlusClient(string server, int port, ulong playerId, int playerToken)
		{
			if (string.IsNullOrEmpty(server)) throw new ArgumentException("Нет адреса сервера");
			if (port <= 0 || port > 65535) throw new ArgumentException("Неверный порт Rust+");
			this.Server = server.Trim(); this.Port = port; this.PlayerId = playerId; this.PlayerToken = playerToken;
		}

		public bool IsConnected { get { return connected; } }
		public bool IsRunning { get { return worker != null && worker.IsAlive && !stopping; } }
		/// <summary>
		/// Counts requests still queued; sent requests waiting for a reply are not included.
		/// </summary>
		public int QueueLength { get { return sendQueue.Count + priorityQueue.Count; } }
		public DateTime ConnectedAt { get { return connectedAt; } }
		public string Address { get { return UseFacepunchProxy ? "wss://companion-rust.facepunch.com/game/" + Server + "/" + Port : "ws://" + Server + ":" + Port; } }

		public void Start()
		{
			// A worker that ended on its own (a drop with AutoReconnect off) is started again; the
			// sender keeps running. After Stop nothing starts.
			if (worker != null && (worker.IsAlive || stopping)) return;
			stopping = false;
			worker = new Thread(Run);
			worker.IsBackground = true;
			worker.Name = "RustPlus";
			worker.Start();
			// The sender is created once and outlives worker restarts.
			if (sender != null) return;
			sender = new Thread(SendLoop);
			sender.IsBackground = true;
			sender.Name = "RustPlusSend";
			sender.Start();
		}

		public void Stop()
		{
			stopping = true;
			// Clearing AutoReconnect also makes a Run loop that has already passed its stopping
			// check exit instead of waiting.
			AutoReconnect = false;
			try { if (cts != null) cts.Cancel(); } catch { }
			CloseSocket();
			// After CompleteAdding, Send catches the InvalidOperationException from Add and queues
			// an Error event instead of the request.
			try { sendQueue.CompleteAdding(); } catch { }
			try { priorityQueue.CompleteAdding(); } catch { }
			connected = false;
		}

		public void Dispose() { Stop(); }

		public bool TryDequeue(out RpEvent e) { return events.TryDequeue(out e); }

		public RpEvent[] DrainEvents(int max)
		{
			List<RpEvent> list = new List<RpEvent>();
			RpEvent e;
			while (list.Count < max && events.TryDequeue(out e)) list.Add(e);
			return list.ToArray();
		}

		public uint Send(RpRequest request)
		{
			if (request == null) throw new ArgumentNullException("request");
			// The int counter wraps; cast to uint, the single value that maps to 0 is skipped by
			// taking the next one.
			uint s = (uint)Interlocked.Increment(ref seq);
			if (s == 0) s = (uint)Interlocked.Increment(ref seq);
			try
			{
				if (IsPriority(request.Kind)) priorityQueue.Add(new KeyValuePair<uint, RpRequest>(s, request));
				else sendQueue.Add(new KeyValuePair<uint, RpRequest>(s, request));
			}
			catch (InvalidOperationException) { Push(RpEventKind.Error, "Соединение Rust+ закрыто", s); }
			return s;
		}

		// ============================================================
		//  Приоритетная очередь отдельно от фоновой:
		//  камера, сообщения и управление устройствами
		//  отправляются раньше фоновых запросов.
		// ============================================================
		public static bool IsPriority(RpRequestKind k)
		{
			switch (k)
			{
				case RpRequestKind.CameraSubscribe:
				case RpRequestKind.CameraUnsubscribe:
				case RpRequestKind.CameraInput:
				case RpRequestKind.SendTeamMessage:
				case RpRequestKind.SetEntityValue:
				case RpRequestKind.PromoteToLeader:
				case RpRequestKind.SendClanMessage:
					return true;
				default: return false;
			}
		}

		private void Push(RpEventKind kind, string text, uint s)
		{
			RpEvent e = new RpEvent();
			e.Kind = kind; e.Text = text ?? string.Empty; e.Seq = s;
			events.Enqueue(e);
		}

		// ------------- сеть -------------

		private void Run()
		{
			// The attempt number drives the backoff delay at the bottom of the loop.
			int attempt = 0;
			while (!stopping)
			{
				attempt++;
				RpEvent ce = new RpEvent();
				ce.Kind = RpEventKind.Connecting; ce.Attempt = attempt; ce.Text = Address;
				events.Enqueue(ce);
				string reason = string.Empty;
				DateTime opened = DateTime.MinValue;
				try
				{
					ConnectOnce();
					failures = 0;
					connected = true;
					connectedAt = DateTime.Now;
					opened = connectedAt;
					Push(RpEventKind.Connected, Address, 0);
					// ReceiveLoop returns a reason on a normal close and throws on a fault; either
					// way the code below runs.
					reason = ReceiveLoop();
				}
				catch (Exception ex)
				{
					reason = Describe(ex);
					// Only failures before the socket opened feed the proxy fallback.
					if (opened == DateTime.MinValue) failures++;
				}
				if (opened != DateTime.MinValue && (DateTime.Now - opened).TotalSeconds >= 30) attempt = 0;
				connected = false;
				CloseSocket();
				// запросы без ответа — на этом соединении они уже не вернутся
				foreach (uint s in new List<uint>(pending.Keys))
				{
					DateTime t;
					if (pending.TryRemove(s, out t)) Push(RpEventKind.Timeout, "Соединение прервано", s);
				}
				// After Stop, no Disconnected event is raised.
				if (stopping) break;
				Push(RpEventKind.Disconnected, reason, 0);
				if (!AutoReconnect) break;
				// запасной путь через прокси Facepunch: если подключиться так и не удалось, переключаем способ
				if (ProxyFallback && failures >= 2 && connectedAt == DateTime.MinValue)
				{
					UseFacepunchProxy = !UseFacepunchProxy;
					failures = 0;
					Push(RpEventKind.Log, UseFacepunchProxy ? "Напрямую сервер не отвечает — пробую через прокси Facepunch" : "Через прокси тоже не вышло — снова напрямую", 0);
				}
				// Backoff example: attempt 1 → 2<<1 = 4 s, 2 → 8 s, 3 → 16 s, 4 → 32 s, 5 and
				// above → min(60, 64) = 60 s; after a reset to 0 it is 2 s.
				int delayMs = Math.Min(60, 2 << Math.Min(attempt, 5)) * 1000;
				// Sleeping in 250 ms slices lets Stop end the wait quickly.
				for (int i = 0; i < delayMs / 250 && !stopping; i++) Thread.Sleep(250);
			}
			connected = false;
		}

		/// <summary>
		/// Unwraps AggregateException and WebSocketException chains to the inner cause, so the
		/// event text names the real error.
		/// </summary>
		private static string Describe(Exception ex)
		{
			Exception e = ex;
			while ((e is AggregateException || e is WebSocketException) && e.InnerException != null) e = e.InnerException;
			string m = e.Message;
			if (e is TimeoutException) m = "сервер не ответил вовремя";
			return m;
		}

		private void ConnectOnce()
		{
			ClientWebSocket s = new ClientWebSocket();
			s.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
			CancellationTokenSource c = new CancellationTokenSource();
			// The new pair is published before connecting so Stop and CloseSocket can reach a
			// socket that is still connecting.
			lock (wsLock) { ws = s; cts = c; }
			Task t = s.ConnectAsync(new Uri(Address), c.Token);
			// Task.Wait rethrows a faulted or cancelled connect as AggregateException, which
			// Describe unwraps in Run.
			if (!t.Wait(ConnectTimeoutMs))
			{
				try { c.Cancel(); } catch { }
				throw new TimeoutException("Rust+: сервер не ответил за " + (ConnectTimeoutMs / 1000) + " с");
			}
			if (t.IsFaulted && t.Exception != null) throw t.Exception;
			if (s.State != WebSocketState.Open) throw new IOException("Rust+: соединение не открылось (" + s.State + ")");
		}

		private string ReceiveLoop()
		{
			// Frames are read in 64 KiB pieces and joined in ms until EndOfMessage; the 32 MiB cap
			// applies to the joined message.
			byte[] buf = new byte[65536];
			MemoryStream ms = new MemoryStream();
			while (!stopping)
			{
				ClientWebSocket s;
				CancellationTokenSource c;
				// The socket is read again on each pass because CloseSocket on another thread may
				// have cleared it.
				lock (wsLock) { s = ws; c = cts; }
				if (s == null) return "закрыто";
				Task<WebSocketReceiveResult> t = s.ReceiveAsync(new ArraySegment<byte>(buf), c.Token);
				// Waiting in one-second slices keeps deadlines checked and Stop honoured while no
				// data arrives.
				while (!t.Wait(1000))
				{
					CheckTimeouts();
					if (stopping) return "остановлено";
				}
				if (t.IsFaulted) throw t.Exception;
				WebSocketReceiveResult r = t.Result;
				if (r.MessageType == WebSocketMessageType.Close)
				{
					string why = r.CloseStatusDescription;
					if (string.IsNullOrEmpty(why)) why = "сервер закрыл соединение";
					return why;
				}
				ms.Write(buf, 0, r.Count);
				// This throw ends the connection in Run after it opened, so it does not count
				// toward the proxy fallback.
				if (ms.Length > 32 * 1024 * 1024) throw new IOException("Rust+: слишком большое сообщение");
				if (!r.EndOfMessage) continue;
				byte[] data = ms.ToArray();
				ms.SetLength(0);
				RpMessage m;
				// A message that fails to decode becomes an Error event; the connection keeps
				// going.
				try { m = RpMessage.Decode(data); }
				catch (Exception ex) { Push(RpEventKind.Error, "Rust+: не разобрал сообщение сервера: " + ex.Message, 0); continue; }
				RpEvent e = new RpEvent();
				e.Message = m;
				if (m.Response != null)
				{
					e.Kind = RpEventKind.Response;
					e.Seq = m.Response.Seq;
					DateTime removed;
					// Removing the entry here keeps CheckTimeouts from later reporting an answered
					// request.
					pending.TryRemove(e.Seq, out removed);
				}
				else e.Kind = RpEventKind.Broadcast;
				events.Enqueue(e);
				CheckTimeouts();
			}
			return "остановлено";
		}

		/// <summary>
		/// Runs only on the worker thread from ReceiveLoop; at the one-second idle checks, a
		/// request sent with a 15000 ms budget times out on the first check after 15 s have passed.
		/// </summary>
		private void CheckTimeouts()
		{
			if (pending.IsEmpty) return;
			DateTime now = DateTime.UtcNow;
			foreach (KeyValuePair<uint, DateTime> p in pending)
			{
				if (now <= p.Value) continue;
				DateTime removed;
				if (pending.TryRemove(p.Key, out removed)) Push(RpEventKind.Timeout, "Сервер не ответил на запрос", p.Key);
			}
		}

		private void SendLoop()
		{
			BlockingCollection<KeyValuePair<uint, RpRequest>>[] queues = new[] { priorityQueue, sendQueue };
			try
			{
				while (!stopping)
				{
					KeyValuePair<uint, RpRequest> item;
					// TryTakeFromAny tries the array in order, so index 0 (priority) wins when
					// both queues hold items; it returns −1 after 250 ms with nothing taken.
					int taken = BlockingCollection<KeyValuePair<uint, RpRequest>>.TryTakeFromAny(queues, out item, 250);
					if (taken < 0) continue; // очереди пусты — ждём дальше
					if (stopping) break;
					// соединения нет — ждём его; по таймауту сообщаем об ошибке вызывающему коду
					DateTime deadline = DateTime.UtcNow.AddMilliseconds(RequestTimeoutMs);
					while (!connected && !stopping && DateTime.UtcNow < deadline) Thread.Sleep(100);
					// A request that waited out RequestTimeoutMs without a connection is dropped,
					// not requeued.
					if (!connected) { Push(RpEventKind.Timeout, "Нет соединения с сервером Rust+", item.Key); continue; }
					WaitForTokens(item.Value.Cost, taken == 0 ? 0 : BackgroundReserve);
					byte[] data = item.Value.Encode(item.Key, PlayerId, PlayerToken);
					int budget = item.Value.Kind == RpRequestKind.GetMap ? Math.Max(RequestTimeoutMs, MapTimeoutMs) : RequestTimeoutMs;
					// The deadline is recorded before sending so a fast response finds the entry
					// to remove; otherwise the entry would be added afterwards and later time out.
					pending[item.Key] = DateTime.UtcNow.AddMilliseconds(budget);
					try
					{
						ClientWebSocket s;
						CancellationTokenSource c;
						lock (wsLock) { s = ws; c = cts; }
						if (s == null) throw new IOException("нет соединения");
						Task t = s.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, c.Token);
						if (!t.Wait(ConnectTimeoutMs)) throw new TimeoutException("отправка не завершилась");
						if (t.IsFaulted && t.Exception != null) throw t.Exception;
					}
					catch (Exception ex)
					{
						DateTime rm;
						pending.TryRemove(item.Key, out rm);
						Push(RpEventKind.Timeout, "Не отправилось: " + Describe(ex), item.Key);
						if (ex is TimeoutException) CloseSocket(); // соединение могло повиснуть — переустановит цикл приёма
					}
				}
			}
			catch (InvalidOperationException) { } // CompleteAdding
			catch (ArgumentException) { }
		}

		/// <summary>Локальный бакет: не даём потоку запросов опередить лимит сервера.</summary>
		private void WaitForTokens(double cost, double reserve)
		{
			// Tokens are refilled from the elapsed time, capped at 24. On a shortfall the thread
			// sleeps for the estimated gap, clamped to 20–1000 ms; for example, cost 1, reserve 4
			// and 2.3 tokens give 2.7 / 2.7 s → 1000 ms. On stop it returns without taking tokens.
			while (!stopping)
			{
				DateTime now = DateTime.UtcNow;
				tokens = Math.Min(TokenMax, tokens + (now - tokensAt).TotalSeconds * TokenRate);
				tokensAt = now;
				if (tokens >= cost + reserve) { tokens -= cost; return; }
				int ms = (int)Math.Ceiling(((cost + reserve - tokens) / TokenRate) * 1000.0);
				Thread.Sleep(Math.Max(20, Math.Min(ms, 1000)));
			}
		}

		private void CloseSocket()
		{
			ClientWebSocket s;
			// Taking the socket out under the lock means only one caller closes it; cts is left in
			// place.
			lock (wsLock) { s = ws; ws = null; }
			if (s == null) return;
			try
			{
				if (s.State == WebSocketState.Open)
				{
					Task t = s.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
					t.Wait(1000);
				}
			}
			catch { }
			// Abort and Dispose run even after a graceful close, so pending sends and receives on
			// this socket end.
			try { s.Abort(); } catch { }
			try { s.Dispose(); } catch { }
		}
	}
}
