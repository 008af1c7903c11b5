/*
 * Runs pairing against a local Stub process that serves push endpoints from a JSON file, pointing
 * AndroidFcm and RustCompanion at it before each test. Pairing calls return AsyncOp objects, which
 * Wait polls until complete before the tests read Failed, Error and Result. LoginCallbackServer is
 * driven over HTTP with WebClient, and TryParseLoginMessage is called directly, neither using the
 * stub.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using JalteTec.RustPlus;
using Xunit;

namespace JalteTec.Tests
{
    /// <summary>Push setup, push registration and the Steam login hand-off page, against the
    /// PushServices stand-in. The push URLs are static settings, so these tests share one collection.</summary>
    [Collection("Push settings")]
    public class PairingTests
    {
        /// <summary>
        /// The one auth token these tests list in the stub's authTokens data.
        /// </summary>
        const string Auth = "auth-7f3c";

        /// <summary>Starts the stand-in with the given data and points all three push settings at it.</summary>
        static Stub PushServices(string dataJson)
        {
            // The JSON goes to a temp file whose path, quoted, is the stub's only argument.
            string data = Path.Combine(Path.GetTempPath(), "jt-push-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(data, dataJson);
            Stub stub = new Stub("PushServices", "\"" + data + "\"");
            string url = "http://127.0.0.1:" + stub.Port() + "/";
            AndroidFcm.ApiBase = url;
            RustCompanion.ExpoBase = url;
            RustCompanion.ApiBase = url;
            return stub;
        }

        /// <summary>
        /// Polls every 20 ms for up to 60 seconds, then fails if the operation is still running, so
        /// a hung request cannot stall the run.
        /// </summary>
        static AsyncOp Wait(AsyncOp op)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(60);
            while (!op.IsCompleted && DateTime.UtcNow < until) Thread.Sleep(20);
            Assert.True(op.IsCompleted, "operation did not finish");
            return op;
        }

        [Fact]
        public void PushSetupCompletesWithFcmAndExpoTokens()
        {
            using (PushServices("{\"authTokens\":[]}"))
            {
                AsyncOp op = Wait(Pairing.StartPushSetup());
                Assert.False(op.Failed, op.Error);
                PushSetup p = Assert.IsType<PushSetup>(op.Result);
                // The FCM token starts with the Android id as 16 lowercase hex digits and a colon.
                Assert.NotEqual(0UL, p.Fcm.AndroidId);
                Assert.NotEqual(0UL, p.Fcm.SecurityToken);
                Assert.StartsWith(p.Fcm.AndroidId.ToString("x16") + ":", p.Fcm.FcmToken);
                Assert.StartsWith("ExponentPushToken[", p.ExpoPushToken);
            }
        }

        [Fact]
        public void RegisterCompletesForKnownAuthTokenAndFailsReadablyOtherwise()
        {
            using (PushServices("{\"authTokens\":[\"" + Auth + "\"]}"))
            {
                AsyncOp ok = Wait(Pairing.StartRegister(Auth, "ExponentPushToken[abc]", "device-1"));
                Assert.False(ok.Failed, ok.Error);
                Assert.Equal(true, ok.Result);

                // An unknown auth token and an empty one both get the same readable HTTP 401
                // message.
                foreach (string bad in new[] { "auth-unknown", "" })
                {
                    AsyncOp op = Wait(Pairing.StartRegister(bad, "ExponentPushToken[abc]", "device-1"));
                    Assert.True(op.Failed);
                    Assert.Equal("Rust+ Companion отказал (HTTP 401)", op.Error);
                }
            }
        }

        [Fact]
        public void LoginCallbackServerServesPageAndTakesToken()
        {
            using (LoginCallbackServer server = new LoginCallbackServer())
            using (WebClient web = new WebClient { Encoding = Encoding.UTF8 })
            {
                // Port is read after Start; the page served at Url embeds the callback address on
                // that port.
                server.Start();
                Assert.NotEqual(0, server.Port);
                string page = web.DownloadString(server.Url);
                Assert.Contains("http://127.0.0.1:" + server.Port + "/callback?token=", page);

                // A callback without a token is answered but not recorded.
                web.DownloadString(server.Url + "callback?steamId=76561198000000001");
                Assert.False(server.Received);

                // Query values are URL-decoded: %2B becomes a plus and + becomes a space, giving
                // "a+b c".
                string done = web.DownloadString(server.Url + "callback?token=a%2Bb+c&steamId=76561198000000001");
                Assert.True(server.Received);
                Assert.Equal("a+b c", server.Token);
                Assert.Equal("76561198000000001", server.SteamId);
                Assert.Contains("Готово", done);
            }
        }

        [Fact]
        public void RegistrationErrorAndMalformedCheckInSurfaceAsError()
        {
            // The stand-in expects another sender: register3 answers Error=INVALID_SENDER.
            using (PushServices("{\"sender\":\"1\"}"))
            {
                AsyncOp op = Wait(Pairing.StartPushSetup());
                Assert.True(op.Failed);
                Assert.Equal("FCM отказал в регистрации: INVALID_SENDER", op.Error);
            }
            // The check-in answer is cut inside the security token's fixed64.
            using (PushServices("{\"checkinCut\":12}"))
            {
                AsyncOp op = Wait(Pairing.StartPushSetup());
                Assert.True(op.Failed);
                Assert.Equal("FCM: ответ check-in не разобрался", op.Error);
            }
        }

        [Fact]
        public void TryParseLoginMessageReadsObjectStringAndBothKeyCases()
        {
            string steamId, token;
            // The message may be a JSON object or a JSON string holding one, with surrounding
            // spaces, and with key names in either capitalisation.
            Assert.True(Pairing.TryParseLoginMessage("{\"SteamId\":\"76561198000000001\",\"Token\":\"tok1\"}", out steamId, out token));
            Assert.Equal("76561198000000001", steamId);
            Assert.Equal("tok1", token);

            Assert.True(Pairing.TryParseLoginMessage("\"{\\\"SteamId\\\":\\\"76561198000000002\\\",\\\"Token\\\":\\\"tok2\\\"}\"", out steamId, out token));
            Assert.Equal("76561198000000002", steamId);
            Assert.Equal("tok2", token);

            Assert.True(Pairing.TryParseLoginMessage(" {\"steamId\":\"76561198000000003\",\"token\":\"tok3\"} ", out steamId, out token));
            Assert.Equal("76561198000000003", steamId);
            Assert.Equal("tok3", token);

            // Without a token the parse fails and token comes back empty, not null.
            Assert.False(Pairing.TryParseLoginMessage("{\"SteamId\":\"76561198000000004\"}", out steamId, out token));
            Assert.Equal(string.Empty, token);
        }
    }
}
