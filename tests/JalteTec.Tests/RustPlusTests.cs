/*
 * Runs RustPlusClient against the RustServer stub process, which reads a JSON data file and
 * answers with Rust+ responses and broadcasts. The data file holds one authorized player, server
 * info, a map picture, one team, one switch and one camera. Each test opens a Session that writes
 * these files to a fresh temp folder, starts the stub and connects a client with proxy fallback
 * and reconnecting turned off. Session buffers the client's events so a test can wait for them by
 * kind, seq or content, in any order. The last tests call CameraRenderer, MapSnapshot and
 * IndexGenerator directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using JalteTec.RustPlus;
using Xunit;

namespace JalteTec.Tests
{
    /// <summary>Rust+ connection, camera and map against the game-server stand-in (stubs/RustServer).</summary>
    public class RustPlusTests
    {
        /// <summary>
        /// These match the single entry in the data file's players list, which the client uses to
        /// connect.
        /// </summary>
        const ulong Player = 76561198000000001;
        const int Token = 1234567;

        /// <summary>A stand-in on a data file and map picture written here, and a client connected to it.</summary>
        sealed class Session : IDisposable
        {
            /// <summary>
            /// Each session gets a unique folder, so concurrent sessions never share files.
            /// </summary>
            readonly string dir = Path.Combine(Path.GetTempPath(), "rustplus-" + Guid.NewGuid().ToString("N"));
            readonly Stub stub;
            /// <summary>
            /// Holds events dequeued from the client but not matched yet. Wait keeps them so a
            /// later wait can still find them.
            /// </summary>
            readonly List<RpEvent> seen = new List<RpEvent>();
            public readonly RustPlusClient Client;

            /// <summary>
            /// silent replaces the SILENT placeholder in the data file's silent list, and the
            /// timeout test passes a request kind here. Passing start false lets a test queue
            /// requests before the client connects.
            /// </summary>
            public Session(string silent = "", bool start = true)
            {
                Directory.CreateDirectory(dir);
                // Draws a 600x600 picture, a filled circle on a flat background, and saves it as
                // map.jpg. The data file refers to it by that name.
                using (var bmp = new Bitmap(600, 600))
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.FromArgb(40, 90, 110));
                    g.FillEllipse(Brushes.OliveDrab, 80, 80, 440, 440);
                    bmp.Save(Path.Combine(dir, "map.jpg"), ImageFormat.Jpeg);
                }
                string json = @"{ ""players"": [ { ""steamId"": 76561198000000001, ""token"": 1234567 } ],
  ""info"": { ""name"": ""Сервер тестов"", ""mapSize"": 3000, ""maxPlayers"": 50 },
  ""map"": { ""jpg"": ""map.jpg"", ""oceanMargin"": 50, ""monuments"": [ { ""token"": ""Маяк"", ""x"": 600, ""y"": 900 } ] },
  ""team"": { ""leaderSteamId"": 76561198000000001, ""members"": [ { ""steamId"": 76561198000000001, ""name"": ""Игрок"", ""isOnline"": true } ] },
  ""switches"": [ { ""entityId"": 1001, ""type"": 1, ""value"": false } ],
  ""cameras"": [ { ""id"": ""CAM1"", ""width"": 64, ""height"": 36, ""far"": 100, ""fov"": 60, ""y"": 1.7, ""raysPerFrame"": 1152, ""frameMs"": 50 } ],
  ""silent"": [ ""SILENT"" ] }";
                File.WriteAllText(Path.Combine(dir, "data.json"), json.Replace("SILENT", silent));
                // The path is quoted so a temp folder whose name contains spaces stays one
                // argument.
                stub = new Stub("RustServer", "\"" + Path.Combine(dir, "data.json") + "\"");
                Client = new RustPlusClient("127.0.0.1", stub.Port(), Player, Token);
                // With no proxy fallback and no reconnects, each test stays on its one direct
                // connection.
                Client.ProxyFallback = false;
                Client.AutoReconnect = false;
                if (start) Client.Start();
            }

            /// <summary>The first event (kept or new) that matches; others are kept for later waits.</summary>
            public RpEvent Wait(Func<RpEvent, bool> match, int ms = 10000)
            {
                // Each pass first searches the buffered events, then pulls one new event from the
                // client and searches again. It sleeps and checks the deadline only when the
                // client's queue is empty, so a full queue is drained before a timeout can fire.
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(ms);
                while (true)
                {
                    RpEvent hit = seen.Find(e => match(e));
                    // A matched event is removed, so one event cannot satisfy two waits.
                    if (hit != null) { seen.Remove(hit); return hit; }
                    RpEvent next;
                    if (Client.TryDequeue(out next)) { seen.Add(next); continue; }
                    if (DateTime.UtcNow > deadline) throw new TimeoutException("no matching Rust+ event");
                    Thread.Sleep(10);
                }
            }

            /// <summary>
            /// Responses are matched by seq, so the order in which the server answers several
            /// requests does not matter.
            /// </summary>
            public RpResponse Response(uint seq) { return Wait(e => e.Kind == RpEventKind.Response && e.Seq == seq).Message.Response; }

            public RpBroadcast Broadcast(Func<RpBroadcast, bool> match)
            {
                return Wait(e => e.Kind == RpEventKind.Broadcast && match(e.Message.Broadcast)).Message.Broadcast;
            }

            public void Dispose()
            {
                Client.Stop();
                stub.Dispose();
                try { Directory.Delete(dir, true); } catch { }
            }
        }

        [Fact]
        public void GetInfo_ResponseIsDecodedAndMatchedBySeq()
        {
            using (var s = new Session())
            {
                // Both requests go out before either response is read, and the second is awaited
                // first. Correct results therefore show that responses are paired with requests by
                // seq, not by arrival order.
                uint team = s.Client.Send(new RpRequest(RpRequestKind.GetTeamInfo));
                uint info = s.Client.Send(new RpRequest(RpRequestKind.GetInfo));
                RpInfo i = s.Response(info).Info;
                Assert.Equal("Сервер тестов", i.Name);
                Assert.Equal(3000u, i.MapSize);
                Assert.Equal(50u, i.MaxPlayers);
                Assert.Equal(Player, s.Response(team).TeamInfo.LeaderSteamId);
            }
        }

        [Fact]
        public void TeamMessage_ComesBackAsBroadcast()
        {
            using (var s = new Session())
            {
                uint seq = s.Client.Send(RpRequest.Message(RpRequestKind.SendTeamMessage, "рейд на базе"));
                Assert.True(s.Response(seq).Success);
                // The client's own team message must come back as a broadcast carrying the
                // sender's id and the member name from the data file.
                RpChatMessage m = s.Broadcast(b => b.TeamMessage != null).TeamMessage;
                Assert.Equal("рейд на базе", m.Message);
                Assert.Equal(Player, m.SteamId);
                Assert.Equal("Игрок", m.Name);
            }
        }

        [Fact]
        public void SetEntityValue_SucceedsAndBroadcastsTheChange()
        {
            using (var s = new Session())
            {
                // Entity 1001 is the switch in the data file, which starts as false.
                uint seq = s.Client.Send(RpRequest.Entity(RpRequestKind.SetEntityValue, 1001, true));
                RpResponse r = s.Response(seq);
                Assert.True(r.Success);
                Assert.Null(r.Error);
                // The entity-changed broadcast must carry the same id and the new value true.
                RpBroadcast b = s.Broadcast(x => x.HasEntityChanged);
                Assert.Equal(1001u, b.EntityId);
                Assert.True(b.EntityPayload.Value);
            }
        }

        [Fact]
        public void UnansweredRequest_EndsAsTimeout()
        {
            // GetTime is put in the data file's silent list, and the test expects it to go
            // unanswered.
            using (var s = new Session("GetTime"))
            {
                // A short timeout keeps the test quick. It is set before Send, so it applies to
                // this request.
                s.Client.RequestTimeoutMs = 300;
                uint seq = s.Client.Send(new RpRequest(RpRequestKind.GetTime));
                // Matching either a Timeout or a Response for this seq means an unexpected answer
                // fails as the wrong kind instead of waiting out the full five seconds.
                RpEvent e = s.Wait(x => x.Seq == seq && (x.Kind == RpEventKind.Timeout || x.Kind == RpEventKind.Response), 5000);
                Assert.Equal(RpEventKind.Timeout, e.Kind);
                Assert.Equal("Сервер не ответил на запрос", e.Text);
            }
        }

        [Fact]
        public void CameraFrames_RenderToJpegOfTheRightSize()
        {
            using (var s = new Session())
            {
                // Subscribing to CAM1 answers with the camera size set in the data file, 64 by 36.
                RpCameraInfo info = s.Response(s.Client.Send(RpRequest.Camera("CAM1"))).CameraInfo;
                Assert.Equal(64, info.Width);
                Assert.Equal(36, info.Height);
                var renderer = new CameraRenderer(info.Width, info.Height);
                // The data file sets 1152 rays per frame for 64 * 36 = 2304 cells, so four frames
                // supply 4608 rays, about two per cell.
                for (int i = 0; i < 4; i++) renderer.Add(s.Broadcast(b => b.CameraRays != null).CameraRays);
                byte[] bgra = renderer.RenderBgra();
                // the stand-in's scene: sky along the top row, ground along the bottom row
                int sky = 0, ground = 0;
                for (int x = 0; x < 64; x++)
                {
                    // Pixels are 4 bytes each in B, G, R, A order. The top row starts at byte 0
                    // and the bottom row, row 35, at 35 * 64 * 4 = 8960.
                    int top = x * 4, bottom = (35 * 64 + x) * 4;
                    // The sky must match this exact color. Ground only needs equal blue and red
                    // bytes within a middle brightness range, so its shading may vary.
                    if (bgra[top] == 252 && bgra[top + 1] == 230 && bgra[top + 2] == 208) sky++;
                    if (bgra[bottom] == bgra[bottom + 2] && bgra[bottom] > 30 && bgra[bottom] < 200) ground++;
                }
                // Requiring 60 of 64 lets a few pixels per row differ.
                Assert.True(sky >= 60, "sky pixels in the top row: " + sky);
                Assert.True(ground >= 60, "ground pixels in the bottom row: " + ground);
                // RenderJpeg scales the 64x36 frame to a width of 256, and the height follows the
                // aspect ratio: 256 * 36 / 64 = 144.
                using (var ms = new MemoryStream(CameraSnapshot.RenderJpeg(bgra, info.Width, info.Height, 256, 80)))
                using (var img = Image.FromStream(ms))
                {
                    Assert.Equal(ImageFormat.Jpeg.Guid, img.RawFormat.Guid);
                    Assert.Equal(new Size(256, 144), img.Size);
                }
                // Unsubscribing must also succeed before the session is disposed.
                Assert.True(s.Response(s.Client.Send(new RpRequest(RpRequestKind.CameraUnsubscribe))).Success);
            }
        }

        [Fact]
        public void Map_RendersServedPictureWithGrid_AndGridCells()
        {
            using (var s = new Session())
            {
                // GetInfo is sent alongside GetMap because the map size used for the grid comes
                // from the info response.
                uint info = s.Client.Send(new RpRequest(RpRequestKind.GetInfo));
                uint mapSeq = s.Client.Send(new RpRequest(RpRequestKind.GetMap));
                RpMap map = s.Response(mapSeq).Map;
                Assert.Equal("Маяк", map.Monuments[0].Token);
                // Picture, size and ocean margin come from the map response, and MapSize from the
                // info response.
                var snap = new MapSnapshot { Jpg = map.JpgImage, Width = (int)map.Width, Height = (int)map.Height, Ocean = map.OceanMargin, MapSize = s.Response(info).Info.MapSize };
                foreach (RpMonument m in map.Monuments) snap.AddMonument(m.Token, m.X, m.Y);
                // The same snapshot is rendered with the grid and then with Grid off. Nothing else
                // changes, so any difference between the two is the grid.
                byte[] withGrid = snap.RenderJpeg(1000, 85);
                snap.Grid = false;
                byte[] plain = snap.RenderJpeg(1000, 85);
                using (var a = new Bitmap(new MemoryStream(withGrid)))
                using (var b = new Bitmap(new MemoryStream(plain)))
                {
                    // 600 px picture, 50 px ocean, 3000 m map: the 20-cell grid plus 30 px each side, scaled 1.6
                    Assert.Equal(new Size(876, 876), a.Size);
                    // Every third pixel in both directions is sampled, and the green differences
                    // are averaged. A mean above 2 counts as a visible grid.
                    long diff = 0, n = 0;
                    for (int y = 0; y < a.Height; y += 3)
                        for (int x = 0; x < a.Width; x += 3, n++)
                            diff += Math.Abs(a.GetPixel(x, y).G - b.GetPixel(x, y).G);
                    Assert.True(diff / (double)n > 2, "grid not drawn: mean difference " + diff / (double)n);
                }
            }
            // A 3000 m map is exactly 20 cells, while 3050 needs 21.
            double cell = MapSnapshot.GridCell, grid = MapSnapshot.GridSize(3000);
            Assert.Equal(20 * cell, grid, 6);
            Assert.Equal(21 * cell, MapSnapshot.GridSize(3050), 6); // remainder 124 rounds up
            // Columns start at A at x = 0 and switch to B exactly at one cell width. Rows run from
            // 19 at y = 0 down to 0 where y equals the grid size. A point past the grid gets an
            // empty name.
            Assert.Equal("A19", MapSnapshot.GridName(cell - 0.01, 0, 3000));
            Assert.Equal("B19", MapSnapshot.GridName(cell, 0, 3000));
            Assert.Equal("A18", MapSnapshot.GridName(0, cell, 3000));
            Assert.Equal("A0", MapSnapshot.GridName(0, grid, 3000));
            Assert.Equal("", MapSnapshot.GridName(grid + 1, 0, 3000));
            // Columns count from 0, so 25 is Z, 26 is AA and 27 is AB.
            Assert.Equal("AB3", MapSnapshot.ColumnName(27) + "3");
        }

        [Fact]
        public void PriorityRequests_AreSentBeforeQueuedBackgroundOnes()
        {
            // Camera control, chat, switch, leader and clan-message requests must be priority.
            // Info, map, entity info, subscription and clan MOTD requests must not.
            foreach (RpRequestKind k in new[] { RpRequestKind.CameraSubscribe, RpRequestKind.CameraUnsubscribe, RpRequestKind.CameraInput,
                RpRequestKind.SendTeamMessage, RpRequestKind.SetEntityValue, RpRequestKind.PromoteToLeader, RpRequestKind.SendClanMessage })
                Assert.True(RustPlusClient.IsPriority(k), k.ToString());
            foreach (RpRequestKind k in new[] { RpRequestKind.GetInfo, RpRequestKind.GetMap, RpRequestKind.GetEntityInfo, RpRequestKind.SetSubscription, RpRequestKind.SetClanMotd })
                Assert.False(RustPlusClient.IsPriority(k), k.ToString());
            // The client is not started, so all three requests wait in its queues. After Start,
            // the first response must be the team message, even though it was sent after the two
            // background requests.
            using (var s = new Session(start: false))
            {
                s.Client.Send(new RpRequest(RpRequestKind.GetInfo));
                s.Client.Send(new RpRequest(RpRequestKind.GetTeamInfo));
                uint msg = s.Client.Send(RpRequest.Message(RpRequestKind.SendTeamMessage, "первым"));
                s.Client.Start();
                Assert.Equal(msg, s.Wait(e => e.Kind == RpEventKind.Response).Seq);
            }
        }

        [Fact]
        public void CameraRenderer_DecodesEveryRayForm()
        {
            // A 3 by 2 renderer has six cells, so one ray block covers all of them.
            var r = new CameraRenderer(3, 2);
            r.Add(new RpCameraRays
            {
                // -1 starts at the last cell and wraps to the first
                SampleOffset = -1,
                RayData = new byte[] {
                    0xFF, 250, 0, 0,     // full: distance 1000, alignment 0, material 0 (slot 21)
                    128 | 21, 127 + 23,  // slot 21, distance +23 = 1023: sky
                    192 | 2, 100, 60,    // material 2 in the first byte: distance 400, alignment 60 (slot 38)
                    38,                  // slot 38 again
                    64 | 38, (15 << 3) | (3 - 2), // slot 38, distance +0, alignment -2
                    0xFF, 2, (2 << 6) | 63, 6 },  // distance 10, alignment 63, material 6
            });
            int[][] rgb = { new[] { 0, 0, 0 }, new[] { 208, 230, 252 }, new[] { 73, 170, 243 }, new[] { 73, 170, 243 }, new[] { 70, 164, 235 }, new[] { 255, 102, 102 } };
            // Gives each cell's x, y pair in the order that rays fill the cells.
            short[] pos = CameraRenderer.BuildSamplePositions(3, 2);
            byte[] px = r.RenderBgra();
            for (int k = 0; k < 6; k++)
            {
                // With offset -1, ray k lands in cell (5 + k) % 6: ray 0 in cell 5, ray 1 in cell
                // 0, and so on. The pixel row is 1 - y because sample row 0 is the bottom row of
                // the image. Bytes are read as R, G, B from their B, G, R positions.
                int cell = (5 + k) % 6, x = pos[2 * cell], y = pos[2 * cell + 1], p = ((1 - y) * 3 + x) * 4;
                Assert.Equal(rgb[k], new[] { (int)px[p + 2], px[p + 1], px[p] });
            }
        }

        [Fact]
        public void IndexGenerator_GivesTheSharedCellOrder()
        {
            // The generator with this seed must give exactly this sequence, and
            // BuildSamplePositions must give the fixed order checked below.
            var g = new IndexGenerator(1337);
            var first = new int[8];
            for (int i = 0; i < 8; i++) first[i] = g.NextInt(100);
            Assert.Equal(new[] { 7, 80, 89, 22, 90, 53, 33, 28 }, first);
            // For 3 by 2, the twelve shorts are six x, y pairs, and each cell appears once.
            Assert.Equal(new short[] { 2, 0, 1, 0, 2, 1, 0, 1, 1, 1, 0, 0 }, CameraRenderer.BuildSamplePositions(3, 2));
        }
    }
}
