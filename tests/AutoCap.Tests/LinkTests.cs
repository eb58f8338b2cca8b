/*
 * Drives each sensor protocol and GenericBase against a peer on the loopback address. SensorCore
 * points a manual core at the peer with a simulated motor. Each sensor test waits for the request
 * the sensor sends, replies, and polls Core's Data or version until the reply shows. Packet builds
 * LP-100A text in a fixed layout padded to 43 characters. The GenericBase test joins two instances
 * over a real socket pair and checks round trips, malformed lines and sending in both directions
 * at once.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace NORMETO.AutoCap.Tests {
    /// <summary>The sensors over SocketHelper, and GenericBase, each with a peer on 127.0.0.1.</summary>
    public class LinkTests {
        private static Core SensorCore(SensorTypes type, Peer peer) {
            // Automatic off keeps tuning out of these tests, which only watch readings.
            var core = new Core { Automatic = false };
            core.Config.SensorType = type;
            core.Config.SensorPort = peer.Endpoint;
            core.Config.MotorType = MotorTypes.Sim;
            return core;
        }

        /// <summary>An LP-100A packet: power, Z, phase, ID, four more fields, the meter's SWR.</summary>
        private static string Packet(decimal power, decimal z, decimal phase, decimal swr) {
            var s = string.Format(CultureInfo.InvariantCulture,
                ";{0:0000.0},{1:000.00},{2:+00.00;-00.00},A,0,0,0,0,{3:00.00}", power, z, phase, swr);
            // For Packet(100, 100, 0, 1.5) the formatted text
            // ";0100.0,100.00,+00.00,A,0,0,0,0,01.50" is 37 characters, so "," is padded to
            // ",00000" to reach 43.
            return s + ",".PadRight(43 - s.Length, '0');
        }

        [Fact]
        public void LP100AGivesPowerAndTheSwrItComputesFromZAndPhase() {
            using (var peer = new Peer())
            using (var core = SensorCore(SensorTypes.LP100A, peer)) {
                core.Start();
                peer.Expect("P");
                // 100 ohm at 0 degrees is SWR 2 on 50 ohm, whatever the meter's own field says.
                // The chunk that completes a packet may carry the start of the next.
                var next = Packet(0m, 100m, 0m, 1.5m);
                // The first reading must appear although ten characters of the next packet trail
                // it; the rest is sent below.
                peer.Send(Packet(100m, 100m, 0m, 1.5m) + next.Substring(0, 10));
                Assert.True(Peer.Until(() => core.Data != null));
                Assert.Equal(100m, core.Data.Power);
                // With 100 ohm at 0 degrees, rho = |100-50|/|100+50| = 1/3 and SWR =
                // (1+1/3)/(1-1/3) = 2, ignoring the packet's 1.5.
                Assert.Equal(2.0, (double)core.Data.SWR, 6);

                peer.Send(next.Substring(10));
                // The completed second packet has zero power, and its reading is expected to carry
                // SWR 0.1 instead of the 2 that Z and phase give.
                Assert.True(Peer.Until(() => core.Data != null && core.Data.SWR == 0.1m));

                core.Config.ReadOnlySWR = true;
                // The pause lets the setting take hold before the next request is matched; the
                // reading after it is expected to carry no power.
                Thread.Sleep(500);
                peer.Expect("P");
                peer.Send(Packet(100m, 100m, 0m, 2m));
                Assert.True(Peer.Until(() => core.Data != null && core.Data.Power == null));
                core.Stop();
                // The simulated motor's thread ends with the core, or the program could not exit.
                Assert.False(TestHardware.Instance.AutoPoll);
            }
        }

        [Fact]
        public void AutoCapSensorV1GivesSwrPowerAndVersion() {
            using (var peer = new Peer())
            using (var core = SensorCore(SensorTypes.AutoCapV1, peer)) {
                core.Start();
                peer.Expect("#ALL;");
                // Reply fields are SWR, power and a third value that the test does not check.
                peer.Send("#ALL=1.8,100,0;");
                Assert.True(Peer.Until(() => core.Data != null));
                Assert.Equal(1.8m, core.Data.SWR);
                Assert.Equal(100m, core.Data.Power);

                peer.Expect("#VERSION;");
                peer.Send("#VERSION=V1 test;");
                Assert.True(Peer.Until(() => core.SensorVersion == "V1 test"));

                core.Config.ReadOnlySWR = true;
                // With ReadOnlySWR set, the sensor must switch its request from #ALL; to #SWR;.
                peer.Expect("#SWR;");
            }
        }

        [Fact]
        public void AutoCapSensorV1IgnoresMalformedReplies() {
            using (var peer = new Peer()) {
                IPEndPoint ep;
                Assert.True(PortUtils.TryParse(peer.Endpoint, out ep));
                var sensor = new AutoCapSensorV1(ep);
                var readings = 0;
                sensor.SensorData += (s, e) => readings++;
                try {
                    sensor.Start();
                    peer.Expect("#ALL;");
                    // Only the last message is well formed: the first has two fields, the second a
                    // non-numeric SWR, the third an empty value, so exactly one reading must come.
                    peer.Send("#ALL=1.8,100;#ALL=x,100,0;#SWR=;#ALL=1.7,90,0;");
                    Assert.True(Peer.Until(() => readings > 0));
                    // Gives any wrongly accepted message time to raise a second reading before the
                    // count is checked.
                    Thread.Sleep(200);
                    Assert.Equal(1, readings);
                } finally {
                    sensor.Dispose();
                }
            }
        }

        [Fact]
        public void GenericBaseCarriesKeyValueMessages() {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            client.Connect(listener.LocalEndpoint);
            var server = listener.AcceptSocket();
            // Stopping the listener leaves the two connected sockets, one for each GenericBase.
            listener.Stop();
            using (var sender = new GenericBase(client))
            using (var receiver = new GenericBase(server)) {
                GenericMessage received = null;
                string malformed = null;
                receiver.MessageReceived += (s, e) => received = e.Message;
                receiver.MalformedMessage += (s, e) => malformed = e.Data;
                receiver.Open();

                var msg = new GenericMessage();
                msg["A"] = "1";
                msg["B"] = "2";
                sender.SendMessage(msg);
                Assert.True(Peer.Until(() => received != null));
                Assert.Equal(2, received.Count);
                // Keys sent as A and B are read back as a and b, so lookup ignores case.
                Assert.Equal("1", received["a"]);
                Assert.Equal("2", received["b"]);

                // Raw bytes show lines end in CR LF; a part without "=" gets the whole line
                // reported, without its line ending.
                client.Send(Encoding.ASCII.GetBytes("A=1,broken\r\n"));
                Assert.True(Peer.Until(() => malformed != null));
                Assert.Equal("A=1,broken", malformed);

                // Messages sent while others arrive leave those intact.
                var count = 0;
                malformed = null;
                // 900-character values make each message large, so writes from two threads could
                // interleave unless each message goes out whole.
                msg["B"] = new string('b', 900);
                receiver.MessageReceived += (s, e) => { if (e.Message["B"] == msg["B"]) count++; };
                // Opening the sender too makes both ends read and write at the same time.
                sender.Open();
                var reply = new GenericMessage();
                reply["R"] = new string('r', 900);
                var echo = new Thread(() => { for (int i = 0; i != 2000; ++i) { receiver.SendMessage(reply); } });
                echo.Start();
                for (int i = 0; i != 2000; ++i) {
                    sender.SendMessage(msg);
                }
                echo.Join();
                // All 2000 messages must arrive with their full B value and none may be malformed;
                // the wait is longer for the volume.
                Assert.True(Peer.Until(() => count == 2000, 10000), "received " + count);
                Assert.Null(malformed);
            }
        }
    }
}
