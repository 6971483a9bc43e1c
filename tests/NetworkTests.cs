using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ZpLauncher.Tests
{
    // Rcon a ServerQuery proti malému UDP serveru v teste na 127.0.0.1.
    public class NetworkTests
    {
        private sealed class UdpPeer : IDisposable
        {
            private readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            public int Port => ((IPEndPoint)udp.Client.LocalEndPoint).Port;

            public UdpPeer(Func<byte[], byte[][]> answer)
            {
                Task.Run(() =>
                {
                    try
                    {
                        while (true)
                        {
                            IPEndPoint from = null;
                            foreach (var r in answer(udp.Receive(ref from))) udp.Send(r, r.Length, from);
                        }
                    }
                    catch { }
                });
            }

            public void Dispose() => udp.Close();
        }

        private static byte[] Pkt(params byte[] b) => new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }.Concat(b).ToArray();
        private static byte[] Pkt(string s) => Pkt(Encoding.UTF8.GetBytes(s));

        [Fact]
        public void RconAnswersChallengeAndJoinsSplitReply()
        {
            var got = new List<string>();
            using (var peer = new UdpPeer(q =>
            {
                string t = Encoding.UTF8.GetString(q, 4, q.Length - 4);
                got.Add(t);
                return t.StartsWith("challenge rcon") ? new[] { Pkt("challenge rcon 4242\n") }
                    : new[] { Pkt("l\"yb_quota\" is \"5\"\n"), Pkt("lpoznámka\n\0") };
            }))
            {
                string r = new Rcon("127.0.0.1", peer.Port, "tajne").Send("yb_quota");
                Assert.Equal("rcon 4242 \"tajne\" yb_quota\n", got[1]);
                Assert.Equal("\"yb_quota\" is \"5\"\npoznámka\n", r);
                Assert.Equal("5", Rcon.CvarValue(r));
            }
            Assert.Null(Rcon.CvarValue("Unknown command \"yb_quota\""));
            Assert.Null(Rcon.CvarValue(null));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ServerInfoIsReadWithOrWithoutChallenge(bool challenge)
        {
            var info = Pkt(new byte[] { 0x49, 48 }.Concat(Encoding.UTF8.GetBytes("Zombie Plague\0zm_long_jump\0cstrike\0Counter-Strike\0"))
                .Concat(new byte[] { 10, 0, 5, 32, 2 }).ToArray());
            var ch = new byte[] { 1, 2, 3, 4 };
            using (var peer = new UdpPeer(q => !challenge || q.Skip(q.Length - 4).SequenceEqual(ch)
                ? new[] { info } : new[] { Pkt(new byte[] { 0x41 }.Concat(ch).ToArray()) }))
            {
                var s = ServerQuery.Info("127.0.0.1", peer.Port);
                Assert.Equal(("Zombie Plague", "zm_long_jump", "Counter-Strike", 5, 32, 2),
                    (s.Name, s.Map, s.Game, s.Players, s.MaxPlayers, s.Bots));
            }
        }

        [Fact]
        public void NothingAnsweringGivesNull()
        {
            int port = Temp.FreePort();
            Assert.Null(ServerQuery.Info("127.0.0.1", port));
            Assert.Null(new Rcon("127.0.0.1", port, "x").Send("status"));
        }
    }
}
