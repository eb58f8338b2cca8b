/*
 * Exchanges CRLF-terminated lines of comma-separated key=value pairs over a socket. SendMessage
 * formats a GenericMessage and sends it synchronously. After Open, an asynchronous receive loop
 * appends incoming bytes to m_RxBuffer. ProcessRxBuffer then cuts out each complete line, parses
 * it into a GenericMessage and raises MessageReceived, or raises MalformedMessage if parsing
 * throws. The loop re-arms itself until a zero-length read, an exception or Close sets IsClosed.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace NORMETO.AutoCap
{
    /// <summary>
    /// Keys are matched ignoring case under the invariant culture, so "Freq" and "FREQ" are one
    /// key. A line that repeats a key in either case fails in Add and is reported as malformed.
    /// </summary>
    public sealed class GenericMessage : Dictionary<string, string>
    {
        public GenericMessage() : base(StringComparer.InvariantCultureIgnoreCase)
        {
        }
    }

    public sealed class GenericMessageEvent : EventArgs
    {
        public GenericMessage Message { get; internal set; }
    }

    public sealed class GenericMessageError : EventArgs
    {
        public string Data { get; internal set; }
    }

    public class GenericBase : IDisposable
    {
        public bool IsClosed { get; private set; }

        public const string CRLF = "\r\n";
        private Socket           m_Sock;
        private byte[]           m_IoBuffer;
        private string           m_RxBuffer;

        public event EventHandler<GenericMessageEvent> MessageReceived;
        public event EventHandler<GenericMessageError> MalformedMessage;

        public GenericBase(Socket s)
        {
            m_Sock = s;
            IsClosed = true;
            m_RxBuffer = "";
            m_IoBuffer = new byte[1024];
            s.UseOnlyOverlappedIO = true;
        }

        public void Open() {
            if (IsClosed) {
                IsClosed = false;
                StartRx();
            }
        }

        public void Dispose() {
            Close();
        }

        public void Close() {
            // The flag is set before the socket closes, so the callback of a pending receive will
            // not start another one.
            IsClosed = true;
            try {
                m_Sock.Close();
            } catch {}
        }

        /// <summary>
        /// Pairs are written as key=value, joined by commas and ended with CRLF. For example,
        /// Freq=7.1 and Mode=USB give "Freq=7.1,Mode=USB\r\n", and an empty message sends only
        /// CRLF. Send errors reach the caller.
        /// </summary>
        public void SendMessage(GenericMessage msg) {
            string msgstring = "";
            foreach (var k in msg) {
                if (msgstring.Length != 0)
                {
                    msgstring += ",";
                }
                msgstring += String.Format("{0}={1}", k.Key, k.Value);
            }
            msgstring += CRLF;
            // Each char is narrowed to one byte, so only single-byte characters survive intact. The
            // bytes get a buffer of their own, as a receive may be filling m_IoBuffer.
            var txBuffer = new byte[msgstring.Length];
            for (int i = 0; i != msgstring.Length; ++i) {
                txBuffer[i] = (byte)msgstring[i];
            }
            m_Sock.Send(txBuffer, 0, txBuffer.Length, SocketFlags.None);
        }


        /// <summary>
        /// Subscriber exceptions are swallowed here; otherwise the catch in ProcessRxBuffer would
        /// report a well-formed line as malformed.
        /// </summary>
        protected virtual void OnMessageReceived(GenericMessageEvent e) {
            var handler = MessageReceived;
            if (handler != null)
            {
                try
                {
                    handler(this, e);
                } catch {}
            }
        }

        protected virtual void OnMalformedMessage(GenericMessageError e)
        {
            var handler = MalformedMessage;
            if (handler != null)
            {
                try
                {
                    handler(this, e);
                } catch {}
            }
        }

        private void StartRx() {
            try {
                // Only one receive is outstanding at a time, because the next one starts only from
                // the finally block of RxCallback.
                m_Sock.BeginReceive(m_IoBuffer, 0, m_IoBuffer.Length, SocketFlags.None, RxCallback, null);
            } catch {
                IsClosed = true;
            }
        }

        private void RxCallback(IAsyncResult ar) {
            try {
                int len = m_Sock.EndReceive(ar);
                // A zero-length read means the peer has closed. Bytes already buffered are still
                // processed below, but no new receive starts.
                if (len <= 0) {
                    IsClosed = true;
                }
                for (int i = 0; i != len; ++i) {
                    m_RxBuffer += (char)m_IoBuffer[i];
                }
                ProcessRxBuffer();
            } catch {
                IsClosed = true;
            } finally {
                if (IsClosed == false) {
                    StartRx();
                }
            }
        }

        private void ProcessRxBuffer() {
            int msgEnd = m_RxBuffer.IndexOf(CRLF);
            while (msgEnd >= 0) {
                // The CRLF is dropped from the message string, so the last value ends without it.
                string msgString = m_RxBuffer.Substring(0, msgEnd);
                m_RxBuffer = m_RxBuffer.Substring(msgEnd + CRLF.Length);
                try
                {
                    var msg = new GenericMessage();
                    var elements = msgString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string element in elements)
                    {
                        // Only the first '=' splits, so "a=b=c" gives key a with value "b=c". An
                        // element without '=' has no parts[1], which throws and makes the whole
                        // line malformed. Pairs with an empty key or value, such as "=x" or "a=",
                        // are skipped.
                        var parts = element.Split(new char[] { '=' }, 2);
                        if (String.IsNullOrEmpty(parts[0]) == false
                            && String.IsNullOrEmpty(parts[1]) == false)
                        {
                            msg.Add(parts[0], parts[1]);
                        }
                    }
                    OnMessageReceived(new GenericMessageEvent() { Message = msg });
                }
                catch
                {
                    OnMalformedMessage(new GenericMessageError() { Data = msgString });
                }
                msgEnd = m_RxBuffer.IndexOf(CRLF);
            }
        }
    }
}
