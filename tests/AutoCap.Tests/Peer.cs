using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The links and the simulator are shared by the tests, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NORMETO.AutoCap.Tests {
    /// <summary>A device played by a test: a TcpListener on 127.0.0.1 that takes one link.</summary>
    sealed class Peer : IDisposable {
        private readonly TcpListener m_Listener;
        private TcpClient m_Client;
        private string m_Received = "";

        public Peer(int port = 0) {
            m_Listener = new TcpListener(IPAddress.Loopback, port);
            m_Listener.Start();
        }

        public string Endpoint {
            get { return "127.0.0.1:" + ((IPEndPoint)m_Listener.LocalEndpoint).Port; }
        }

        public NetworkStream Stream {
            get {
                if (m_Client == null) {
                    var accept = m_Listener.AcceptTcpClientAsync();
                    Assert.True(accept.Wait(5000), "no link to the peer");
                    m_Client = accept.Result;
                    m_Client.ReceiveTimeout = 5000;
                }
                return m_Client.GetStream();
            }
        }

        /// <summary>Reads until the text received holds what is expected, then drops it.</summary>
        public void Expect(string expected) {
            var buffer = new byte[1024];
            while (!m_Received.Contains(expected)) {
                int n = Stream.Read(buffer, 0, buffer.Length);
                Assert.True(n > 0, "link closed before " + expected);
                m_Received += Encoding.ASCII.GetString(buffer, 0, n);
            }
            m_Received = m_Received.Substring(m_Received.IndexOf(expected) + expected.Length);
        }

        public void Send(string text) {
            var bytes = Encoding.ASCII.GetBytes(text);
            Stream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose() {
            if (m_Client != null) {
                m_Client.Close();
            }
            m_Listener.Stop();
        }

        /// <summary>Waits up to the given time for a condition.</summary>
        public static bool Until(Func<bool> condition, int milliseconds = 5000) {
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition()) {
                if (DateTime.UtcNow > end) {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
