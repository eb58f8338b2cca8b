/*
 * Plays the radio control program for the FLDigi and HRD links and checks that Core's Frequency
 * follows it. RadioCore starts from SimCore with tuning off and points the radio at the loopback
 * host. It sets no port, so the servers listen on fixed ones. FLDigi is served as XML-RPC over
 * HTTP and answers only main.get_frequency, with a value changed mid-run to show the link keeps
 * asking. HRD is served over TCP in the framing that Frame builds, with each reply split across
 * two writes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace NORMETO.AutoCap.Tests {
    /// <summary>The radio links as Core builds them, with the test as the radio program.</summary>
    public class RadioTests {
        private static Core RadioCore(RadioTypes type) {
            var core = SimulatorTests.SimCore();
            core.Automatic = false;
            core.Config.RadioType = type;
            core.Config.RadioHost = "127.0.0.1";
            return core;
        }

        [Fact]
        public void FlDigiFrequencyReachesCore() {
            // Captured by the server thread, so changing it below changes the next answer.
            var frequency = "7070000.000000";
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:7362/");
            listener.Start();
            var server = new Thread(() => {
                try {
                    while (true) {
                        var context = listener.GetContext();
                        var request = new StreamReader(context.Request.InputStream).ReadToEnd();
                        // Any other method gets a fault, so the link must ask for the frequency by
                        // this name.
                        var answer = request.Contains("<methodName>main.get_frequency</methodName>")
                            ? "<?xml version=\"1.0\"?><methodResponse><params><param><value><double>"
                                + frequency + "</double></value></param></params></methodResponse>"
                            : "<?xml version=\"1.0\"?><methodResponse><fault/></methodResponse>";
                        var bytes = Encoding.UTF8.GetBytes(answer);
                        context.Response.ContentType = "text/xml";
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                } catch {
                    // the listener was stopped
                }
            });
            server.Start();
            try {
                using (var core = RadioCore(RadioTypes.FLDigi)) {
                    core.Start();
                    // "7070000.000000" must parse to the decimal 7070000.
                    Assert.True(Peer.Until(() => core.Frequency == 7070000m), "Frequency " + core.Frequency);
                    frequency = "14070500.5";
                    // A fractional frequency must come through unrounded.
                    Assert.True(Peer.Until(() => core.Frequency == 14070500.5m), "Frequency " + core.Frequency);
                }
            } finally {
                // Close makes the blocked GetContext throw, ending the server loop so Join
                // returns.
                listener.Close();
                server.Join();
            }
        }

        /// <summary>HRD's framing: length, magic, four zero bytes, UTF-16LE text, zero padding.</summary>
        private static byte[] Frame(string text) {
            // Encoding.Unicode is UTF-16LE; "Test" becomes 8 bytes, and the two zero characters
            // add 4 more.
            var body = Encoding.Unicode.GetBytes(text + "\0\0");
            // The 16-byte header keeps zeros at offsets 12 to 15 from the new array; "Test" gives
            // a 28-byte frame.
            var frame = new byte[16 + body.Length];
            // The length counts the whole frame, header included.
            BitConverter.GetBytes(frame.Length).CopyTo(frame, 0);
            new byte[] { 0xcd, 0xab, 0x34, 0x12, 0x34, 0x12, 0xcd, 0xab }.CopyTo(frame, 4);
            body.CopyTo(frame, 16);
            return frame;
        }

        [Fact]
        public void HrdFrequencyReachesCore() {
            var listener = new TcpListener(IPAddress.Loopback, 7809);
            listener.Start();
            var server = new Thread(() => {
                try {
                    using (var client = listener.AcceptTcpClient()) {
                        var stream = client.GetStream();
                        var reader = new BinaryReader(stream);
                        while (true) {
                            var length = reader.ReadInt32();
                            // The length includes its own four bytes, so length - 4 remain;
                            // skipping the other 12 header bytes leaves length - 16 of text. A
                            // 28-byte frame leaves 24 to read and 12 of text.
                            var query = Encoding.Unicode.GetString(reader.ReadBytes(length - 4), 12, length - 16)
                                .TrimEnd('\0');
                            // A long radio list, and every reply in two segments.
                            var answer = query == "Get Radios" ? "1:Test radio" + new string(' ', 200)
                                : query == "[1] Get Frequency" ? "14074000" : "Test";
                            var frame = Frame(answer);
                            // Twenty bytes end four bytes into the text, so the link must keep
                            // reading until the whole length has arrived.
                            stream.Write(frame, 0, 20);
                            Thread.Sleep(20);
                            stream.Write(frame, 20, frame.Length - 20);
                        }
                    }
                } catch {
                    // the link was closed
                }
            });
            server.Start();
            try {
                using (var core = RadioCore(RadioTypes.HRD)) {
                    core.Start();
                    Assert.True(Peer.Until(() => core.Frequency == 14074000m), "Frequency " + core.Frequency);
                }
            } finally {
                // Stop breaks an accept that is still waiting; once a link is taken, the loop ends
                // when a read on it fails.
                listener.Stop();
                server.Join();
            }
        }
    }
}
