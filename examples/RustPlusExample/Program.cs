/*
 * Connects to one Rust+ server using the address, port, Steam id and player token from the command
 * line. It asks for the server info and the map, prints the server name, and writes the map drawn
 * by MapSnapshot to a JPEG file. Both requests go out at once, and the client's event queue is
 * polled until both replies arrive or the deadline passes. Exit code 2 means wrong usage, 1 means
 * an error event, a server error or a missing reply, and 0 means success.
 */
using System;
using System.IO;
using JalteTec.RustPlus;

namespace JalteTec.RustPlus.Example
{
	/// <summary>Пример: подключиться к серверу Rust+, узнать его имя и сохранить карту с сеткой в JPEG.</summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 4)
			{
				Console.Error.WriteLine("Использование: RustPlusExample.exe <сервер> <порт> <steamId> <playerToken> [map.jpg]");
				return 2;
			}
			string file = args.Length > 4 ? args[4] : "map.jpg";
			using (RustPlusClient client = new RustPlusClient(args[0], int.Parse(args[1]), ulong.Parse(args[2]), int.Parse(args[3])))
			{
				client.ProxyFallback = false;
				client.Start();
				uint infoSeq = client.Send(new RpRequest(RpRequestKind.GetInfo));
				uint mapSeq = client.Send(new RpRequest(RpRequestKind.GetMap));
				RpInfo info = null;
				RpMap map = null;
				DateTime deadline = DateTime.UtcNow.AddMilliseconds(client.MapTimeoutMs + client.ConnectTimeoutMs);
				while ((info == null || map == null) && DateTime.UtcNow < deadline)
				{
					RpEvent e;
					if (!client.TryDequeue(out e)) { System.Threading.Thread.Sleep(20); continue; }
					if (e.Kind == RpEventKind.Timeout || e.Kind == RpEventKind.Error)
					{
						Console.Error.WriteLine("Ошибка: " + e.Text);
						return 1;
					}
					if (e.Kind != RpEventKind.Response) continue;
					if (!string.IsNullOrEmpty(e.Message.Response.Error))
					{
						Console.Error.WriteLine("Сервер ответил ошибкой: " + e.Message.Response.Error);
						return 1;
					}
					// Replies are matched to the two requests by the sequence numbers Send
					// returned. A response that matches neither number is dropped, and the loop
					// keeps waiting.
					if (e.Seq == infoSeq) info = e.Message.Response.Info;
					else if (e.Seq == mapSeq) map = e.Message.Response.Map;
				}
				if (info == null || map == null)
				{
					Console.Error.WriteLine("Сервер не ответил");
					return 1;
				}
				Console.WriteLine("Сервер: " + info.Name);
				MapSnapshot snap = new MapSnapshot();
				snap.Jpg = map.JpgImage;
				snap.Width = (int)map.Width;
				snap.Height = (int)map.Height;
				snap.Ocean = map.OceanMargin;
				snap.MapSize = info.MapSize;
				snap.Title = info.Name;
				foreach (RpMonument m in map.Monuments) snap.AddMonument(m.Token, m.X, m.Y);
				File.WriteAllBytes(file, snap.RenderJpeg(1600, 90));
				Console.WriteLine("Карта: " + Path.GetFullPath(file));
				return 0;
			}
		}
	}
}
