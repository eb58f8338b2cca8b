/*
 * Talks to a tuner sensor over a serial port or a TCP endpoint through an IDeviceHelper, sending
 * "#CMD;" requests and turning the framed replies into SensorData events. Replies arrive in
 * DataReceived, which rebuilds frames across chunks and passes each one to ProcessMessage. Once
 * the buffer is fully used up, DataReceived sends the next poll itself, so readings keep flowing
 * as a request and reply chain. A worker thread, started by Start or by setting AutoPoll, polls
 * again whenever no reply has been parsed for MaximumStale, which restarts a stalled chain. Start
 * also starts the peer, and Stop disposes the peer and joins the worker.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;

using NORMETO.IO;

namespace NORMETO.AutoCap {
    public class AutoCapSensorV1 : ISensor, IStart, IQueryVersion, IReportsVersion, IDisposable {
        /// <summary>
        /// Frame delimiters: every request and reply is SOH, then a body, then ETB.
        /// </summary>
        private const char SOH = '#';
        private const char ETB = ';';

        private Thread m_Thread;
        private IDeviceHelper m_Peer;
        /// <summary>
        /// Time the last non-empty reply body was parsed; the worker compares it with MaximumStale.
        /// </summary>
        private DateTimeOffset m_LastUpdate;
        /// <summary>
        /// Time of the last request, used by DataReceived to space requests at least
        /// MinimumPollInterval apart.
        /// </summary>
        private DateTimeOffset m_LastPoll;
        /// <summary>
        /// Received text not yet used, kept between DataReceived calls so a frame split across
        /// chunks can be finished later.
        /// </summary>
        private string m_RxBuffer;
        private bool m_AutoPoll;
        private bool m_Quit;

        public event EventHandler<SensorDataEvent> SensorData;
        /// <summary>
        /// Only a real change starts or stops the worker; setting the current value again does
        /// nothing.
        /// </summary>
        public bool AutoPoll {
            get { return m_AutoPoll;  }
            set {
                if (m_AutoPoll != value) {
                    m_AutoPoll = value;
                    if (m_AutoPoll) {
                        this.Start();
                    } else {
                        this.Stop();
                    }
                }
            }
        }

        private TimeSpan MaximumStale { get; set; }
        public TimeSpan MinimumPollInterval { get; set; }

        public string VersionString { get; private set; }
        public bool ReadOnlySWR { get; set; }

        /// <summary>
        /// Defaults: the worker polls again after 250 ms with no reply, and polls are spaced at
        /// least 50 ms apart.
        /// </summary>
        private AutoCapSensorV1() {
            this.MaximumStale = new TimeSpan(0, 0, 0, 0, 250);
            this.MinimumPollInterval = new TimeSpan(0, 0, 0, 0, 50);

            this.m_RxBuffer = "";
        }

        /// <summary>
        /// Opens the named port with 8 data bits, no parity and one stop bit at the given baud
        /// rate.
        /// </summary>
        public AutoCapSensorV1(string portName, int speed = 9600) : this() {
            var port = new System.IO.Ports.SerialPort(portName);
            port.BaudRate = speed;
            port.Parity = System.IO.Ports.Parity.None;
            port.DataBits = 8;
            port.StopBits = System.IO.Ports.StopBits.One;
            this.m_Peer = new SerialPortHelper(port);
            this.m_Peer.DataReceived += this.DataReceived;
        }

        public AutoCapSensorV1(IPEndPoint ep) : this() {
            this.m_Peer = new SocketHelper(ep);
            this.m_Peer.DataReceived += this.DataReceived;
        }

        /// <summary>
        /// Asks for all readings, or only SWR when ReadOnlySWR is set. Write failures are
        /// swallowed, so a failed write shows only as missing replies.
        /// </summary>
        public void Poll() {
            try {
                this.m_LastPoll = DateTimeOffset.UtcNow;
                if (this.ReadOnlySWR) {
                    this.m_Peer.Write(SOH + "SWR" + ETB);
                } else {
                    this.m_Peer.Write(SOH + "ALL" + ETB);
                }
            } catch {
                // ignore errors
            }
        }

        /// <summary>
        /// Does nothing when a worker already exists, so repeated calls are harmless.
        /// </summary>
        public void Start() {
            if (this.m_Thread != null) { return; }
            this.m_Quit = false;
            this.m_Peer.Start();
            this.m_Thread = new Thread(this.Worker) {
                Name = "AutoCapSensorV1 AutoPoll Thread"
            };
            this.m_Thread.Start();
        }

        /// <summary>
        /// m_Quit is set before the join so the worker loop exits after at most one MaximumStale
        /// sleep. The peer is disposed even when no worker was running.
        /// </summary>
        public void Stop() {
            this.m_Quit = true;
            try { this.m_Peer.Dispose(); } catch { }
            if (this.m_Thread == null) { return; }
            this.m_Thread.Join();
            this.m_Thread = null;
        }

        public void Dispose() {
            this.Stop();
        }

        /// <summary>
        /// Only sends the request; VersionString is filled in later, when the VERSION reply is
        /// parsed. True means only that the write did not throw.
        /// </summary>
        public bool QueryVersion() {
            try {
                this.m_Peer.Write(SOH + "VERSION" + ETB);
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Scans the whole buffer: each SOH starts a new frame and drops any unfinished one, text
        /// between frames is ignored, and each ETB with a non-empty body dispatches it. Example:
        /// "#ALL=1.5,20,0;#SW" dispatches "ALL=1.5,20,0", ends with lastHandled at the second SOH,
        /// and keeps "#SW" for the next chunk.
        /// </summary>
        private void DataReceived(object sender, ReceivedDataEventArgs e) {
            this.m_RxBuffer += e.Data;
            string msg = "";
            bool collecting = false;
            int lastHandled = 0;

            for (int i = 0; i != this.m_RxBuffer.Length; i++) {
                if (this.m_RxBuffer[i] == SOH) {
                    collecting = true;
                    msg = "";
                    lastHandled = i;
                    continue;
                }
                if (this.m_RxBuffer[i] == ETB) {
                    collecting = false;
                    if (!string.IsNullOrEmpty(msg)) {
                        // if msg is empty, do not process
                        this.ProcessMessage(msg);
                    }
                    msg = "";
                    lastHandled = i + 1;
                    continue;
                }
                if (collecting) {
                    msg += this.m_RxBuffer[i];
                }
            }

            // lastHandled stays 0 when no frame ended and no SOH was found past index 0, so the
            // buffer is kept as it is.
            if (lastHandled != 0) {
                this.m_RxBuffer = this.m_RxBuffer.Substring(lastHandled);
            }
            
            // An empty buffer means every received frame has been handled, so the next request
            // goes out here. For example, with a 50 ms interval and the last poll 20 ms ago, this
            // thread sleeps 30 ms first; a zero interval skips the wait.
            if (this.m_RxBuffer.Length == 0) {
                if (!this.MinimumPollInterval.Equals(TimeSpan.Zero)) {
                    var delta = DateTimeOffset.UtcNow - this.m_LastPoll;
                    if (delta < this.MinimumPollInterval) {
                        Thread.Sleep(this.MinimumPollInterval - delta);
                    }
                }
                this.Poll();
            }
        }

        /// <summary>
        /// Bodies look like "KEY=VALUE", with an optional "OK:" prefix in any case. A body without
        /// exactly one '=' is dropped, but it still refreshes m_LastUpdate.
        /// </summary>
        private void ProcessMessage(string msg) {
            this.m_LastUpdate = DateTimeOffset.UtcNow;
            if (msg.StartsWith("OK:", StringComparison.InvariantCultureIgnoreCase)) {
                msg = msg.Substring(3);
            }
            if (string.IsNullOrEmpty(msg)) { return; }

            var parts = msg.Split('=');
            if (parts.Length != 2) { return; }

            var key = parts[0];
            SensorData data = new SensorData();

            switch (key.ToUpper()) {
                // The value is trimmed and parsed with the invariant culture; if parsing fails,
                // the frame is dropped with no event.
                case "SWR":
                    data.Z = null;
                    data.Phi = null;
                    data.ID = "";
                    data.Power = null;
                    try {
                        data.SWR = decimal.Parse(parts[1].Trim(),
                            CultureInfo.InvariantCulture);
                    } catch {
                        return;
                    }
                    if (this.SensorData != null) {
                        var evt = new SensorDataEvent {
                            Data = data
                        };
                        this.SensorData(this, evt);
                    }
                    break;
                // The value must be three comma-separated fields: SWR first, power second, and a
                // third that is not read. "ALL=1.5,20,0" gives SWR 1.5 and Power 20. Unlike the
                // SWR case, these fields are not trimmed.
                case "ALL":
                    parts = parts[1].Split(',');
                    if (parts.Length != 3) { return; }
                    data.Z = null;
                    data.Phi = null;
                    data.ID = "";
                    try {
                        data.Power = decimal.Parse(parts[1],
                            CultureInfo.InvariantCulture);
                        data.SWR = decimal.Parse(parts[0],
                            CultureInfo.InvariantCulture);
                    } catch {
                        return;
                    }
                    if (this.SensorData != null) {
                        var evt = new SensorDataEvent {
                            Data = data
                        };
                        this.SensorData(this, evt);
                    }
                    break;
                case "VERSION":
                    this.VersionString = parts[1];
                    break;
            }
        }

        /// <summary>
        /// Polls once right away, then wakes every MaximumStale. m_LastUpdate is reset at each
        /// poll, so the next poll waits a full MaximumStale even if no reply comes.
        /// </summary>
        private void Worker() {
            this.Poll();
            while (!this.m_Quit) {
                var now = DateTimeOffset.UtcNow;
                if (now - this.m_LastUpdate > this.MaximumStale) {
                    this.m_LastUpdate = now;
                    this.Poll();
                }
                Thread.Sleep(this.MaximumStale);
            }
        }

    }
}
