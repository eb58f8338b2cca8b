/*
 * Drives one output port of the AutoCap V1 board over a serial or TCP link. Each motor call builds
 * a "#COMMAND=port,args;" frame through Send, writes it and returns whether the write succeeded.
 * Replies arrive on the link's reading thread, where DataReceived cuts them into frames and
 * ProcessMessage parses each one, raising PositionUpdate or storing VersionString. The link opens
 * only in Start, so Start must be called after construction; DataReceived is subscribed before
 * that.
 */
using System;
using System.Globalization;
using System.Net;

using NORMETO.IO;

namespace NORMETO.AutoCap {
    /// <summary>
    /// Motor outputs of the AutoCap V1 board. Commands are framed like the sensor's ("#...;") and
    /// carry the output port first; replies are KEY=value, with an optional "OK:" prefix.
    /// </summary>
    public class AutoCapMotorV1 : IMotor, ITimedMotor, IBrakedMotor, IStepperMotor, IQueryVersion, IStart, IDisposable {
        private const char SOH = '#';
        private const char ETB = ';';

        private IDeviceHelper m_Peer;
        private string m_RxBuffer = "";

        public event EventHandler<PositionEventArgs> PositionUpdate;

        public ushort OutputPort { get; set; }
        public bool MotorReversed { get; set; }
        public bool Brake { get; private set; }
        public string VersionString { get; private set; }

        /// <summary>
        /// The serial link is set to 8 data bits, no parity and one stop bit at the given baud
        /// rate, and the port stays closed until Start.
        /// </summary>
        public AutoCapMotorV1(string portName, int speed = 9600) {
            var port = new System.IO.Ports.SerialPort(portName);
            port.BaudRate = speed;
            port.Parity = System.IO.Ports.Parity.None;
            port.DataBits = 8;
            port.StopBits = System.IO.Ports.StopBits.One;
            this.m_Peer = new SerialPortHelper(port);
            this.m_Peer.DataReceived += this.DataReceived;
        }

        public AutoCapMotorV1(IPEndPoint ep) {
            this.m_Peer = new SocketHelper(ep);
            this.m_Peer.DataReceived += this.DataReceived;
        }

        public void Start() {
            this.m_Peer.Start();
        }

        public void Dispose() {
            this.m_Peer.Dispose();
        }

        public bool Move(decimal speed = 0m) {
            return this.Send("MOVE", this.Effort(speed));
        }

        public bool Pulse(decimal speed, decimal duration) {
            return this.Send("PULSE", this.Effort(speed), duration);
        }

        public bool Step(decimal speed, ulong steps) {
            return this.Send("STEP", this.Effort(speed), steps);
        }

        /// <summary>
        /// Brake records the requested state before the write, so it changes even when Send returns
        /// false.
        /// </summary>
        public bool SetBraking(bool enabled) {
            this.Brake = enabled;
            return this.Send("BRAKE", enabled ? 1 : 0);
        }

        public bool Seek(long target) {
            return this.Send("SEEK", target);
        }

        public bool ResetPosition() {
            return this.Send("RESET");
        }

        public bool QueryPosition() {
            return this.Send("POS");
        }

        /// <summary>
        /// The frame is "#VERSION;", with no output port or arguments.
        /// </summary>
        public bool QueryVersion() {
            return this.m_Peer.Write(SOH + "VERSION" + ETB);
        }

        /// <summary>
        /// Reversal is applied here for every command that carries an effort, so Move(0.5) sends
        /// -0.5 when MotorReversed is set.
        /// </summary>
        private decimal Effort(decimal speed) {
            return this.MotorReversed ? -speed : speed;
        }

        /// <summary>Writes "#COMMAND=port,arg,...;" with numbers in the invariant culture.</summary>
        private bool Send(string command, params object[] args) {
            // Example: with OutputPort 2 and MotorReversed set, Pulse(0.5m, 1.5m) gives
            // "#PULSE=2,-0.5,1.5;". The invariant culture keeps '.' as the decimal point whatever
            // the system locale.
            var msg = SOH + command + "=" + this.OutputPort.ToString(CultureInfo.InvariantCulture);
            foreach (var arg in args) {
                msg += "," + Convert.ToString(arg, CultureInfo.InvariantCulture);
            }
            return this.m_Peer.Write(msg + ETB);
        }

        /// <summary>Handles each complete "#...;" frame and keeps a partial one for later.</summary>
        private void DataReceived(object sender, ReceivedDataEventArgs e) {
            this.m_RxBuffer += e.Data;
            int end;
            // Example: the buffer "xx#POS=3;#VER" yields the frame "xx#POS=3", which is handled as
            // "POS=3", and "#VER" is kept until its ';' arrives. LastIndexOf drops anything before
            // the last '#', and a frame with no '#' is discarded.
            while ((end = this.m_RxBuffer.IndexOf(ETB)) >= 0) {
                var frame = this.m_RxBuffer.Substring(0, end);
                this.m_RxBuffer = this.m_RxBuffer.Substring(end + 1);
                var start = frame.LastIndexOf(SOH);
                if (start >= 0) {
                    this.ProcessMessage(frame.Substring(start + 1));
                }
            }
        }

        private void ProcessMessage(string msg) {
            // "OK:POS=120" is reduced to "POS=120". Splitting at the first '=' only keeps any '='
            // inside the value whole, and a message without '=' is ignored.
            if (msg.StartsWith("OK:", StringComparison.InvariantCultureIgnoreCase)) {
                msg = msg.Substring(3);
            }
            var parts = msg.Split(new char[] { '=' }, 2);
            if (parts.Length != 2) { return; }
            switch (parts[0].ToUpper()) {
                case "POS":
                    long pos;
                    // The handler is copied to a local so that an unsubscribe between the null
                    // check and the call cannot make it null. A value that is not an integer
                    // raises no event.
                    var handler = this.PositionUpdate;
                    if (handler != null && long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out pos)) {
                        handler(this, new PositionEventArgs(pos));
                    }
                    break;
                case "VERSION":
                    this.VersionString = parts[1];
                    break;
            }
        }
    }
}
