using System;
using System.Linq;
using System.Threading;
using System.IO.Ports;
using System.Globalization;
using System.Net;

using NORMETO.IO;

namespace NORMETO.AutoCap {
  public class LP100A : ISensor, IStart, IReportsVersion, IDisposable {
    /// <summary>Start-Of-Header character.</summary>
    private const char SOH = ';';
    /// <summary>Number of bytes to a valid packet.</summary>
    private const int PacketLength = 43;

    private Thread m_Thread;
    private IDeviceHelper m_Peer;
    private DateTimeOffset m_LastUpdate;
    private DateTimeOffset m_LastPoll;
    private string m_RxBuffer;
    private bool m_AutoPoll;
    private bool m_Quit;
    /// <summary>Maximum amount of time since last update.</summary>
    private TimeSpan MaximumStale { get; set; }
    /// <summary>Enable continuous polling rather than single queries.</summary>
    public bool AutoPoll {
      get { return (m_AutoPoll); }
      set {
        // Setting the same value twice does not start a second worker or stop an idle one.
        if (m_AutoPoll == value) return;
        m_AutoPoll = value;
        if (m_AutoPoll)
          Start();
        else
          Stop();
      }
    }
    /// <summary>Enable read-only operation</summary>
    /// <remarks>
    /// This property is to bridge around the LP-100A occasional bug,
    /// which causes it to stream values in read-only operation. Until
    /// the bug is better understood, no report of SWR or Impedance
    /// can be used.
    /// </remarks>
    public bool ReadOnlySWR { get; set; }
    /// <summary>Minimum time between requests.</summary>
    /// <remarks>
    /// Testing shows that the meter must always have this delay, or data
    /// misses will occur. Use zero to disable this feature.
    /// </remarks>
    public TimeSpan MinimumPollInterval { get; set; }
    /// <summary>Identify the version to the host program.</summary>
    public string VersionString { get { return ("LP-100A Serial Meter"); } }
    /// <summary>Event raised when sensor data received.</summary>
    public event EventHandler<SensorDataEvent> SensorData;

    /// <summary>
    /// Hide default constructor.
    /// </summary>
    private LP100A() {
      // A reading older than 250 ms triggers a fresh poll from the worker, which also sleeps this
      // long between checks.
      MaximumStale = new TimeSpan(0, 0, 0, 0, 250);
      // A 50 ms gap is kept between polls sent from the receive handler.
      MinimumPollInterval = new TimeSpan(0, 0, 0, 0, 50);
      m_RxBuffer = "";
    }

    /// <summary>
    /// Create a new serial meter.
    /// </summary>
    /// <param name="portName">Port name to use.</param>
    /// <param name="speed">Bits-per-second to run port.</param>
    public LP100A(string portName, int speed = 115200) : this() {
      var port = new SerialPort(portName);

      m_Peer = new SerialPortHelper(port);
      m_Peer.DataReceived += DataReceived;

      // The port is configured after the helper is built but before any Start opens it.
      port.BaudRate = speed;
      port.Parity = Parity.None;
      port.DataBits = 8;
      port.StopBits = StopBits.One;
    } // SerialPort constructor

    /// <summary>
    /// Create a new Ethernet-based LP-100A.
    /// </summary>
    public LP100A(IPEndPoint addr) : this() {
      m_Peer = new SocketHelper(addr);
      m_Peer.DataReceived += DataReceived;
    }

    /// <summary>
    /// Ask for an update from the meter.
    /// </summary>
    public void Poll() {
      try {
        // The poll time is recorded before writing so the receive handler can enforce the minimum
        // interval even when the write throws.
        m_LastPoll = DateTimeOffset.UtcNow;
        m_Peer.Write("P");
      } catch {
        // Ignore
      } // try/catch
    } // Poll()

    /// <summary>
    /// Start continuous updates from the meter.
    /// </summary>
    public void Start() {
      if (m_Thread != null)
        return; // already running
      // The quit flag is cleared before the thread starts, or a thread started after a Stop would
      // exit at once.
      m_Quit = false;
      m_Peer.Start();
      m_Thread = new Thread(Worker);
      m_Thread.Name = "LP100 AutoPoll Thread";
      m_Thread.Start();
    } // Start()

    /// <summary>
    /// Stop continuous updates.
    /// </summary>
    public void Stop() {
      m_Quit = true;
      try {
        // The peer is disposed before joining so the worker loop sees the quit flag within one
        // sleep period and exits.
        m_Peer.Dispose();
      } catch {
        // ignore
      }
      if (m_Thread == null)
        return;
      m_Thread.Join();
      m_Thread = null;
    } // Stop()

    /// <summary>
    /// Interface for IDisposable. Stops updates from the meter.
    /// </summary>
    public void Dispose() {
      Stop();
    }

    /// <summary>
    /// Extract packets from received data.
    /// </summary>
    /// <param name="sender">Object that raised this event.</param>
    /// <param name="e">Arguments for this event.</param>
    private void DataReceived(object sender, ReceivedDataEventArgs e) {

      m_RxBuffer += e.Data;
      // The earliest header found wins and earlier bytes are discarded, so a buffer already aligned
      // on a header is kept whole.
      for (int n = 0; n != m_RxBuffer.Length; ++n) {
        if (m_RxBuffer[n] == SOH) {
          // look for sync every time through this loop, until packet arrives
          m_RxBuffer = m_RxBuffer.Substring(n);
          break;
        }
      } // resync on SOH

      // Packets are cut by fixed length alone; the header is not checked again here.
      while (m_RxBuffer.Length >= PacketLength) {
        // got a packet
        var s = m_RxBuffer.Substring(0, PacketLength);
        m_RxBuffer = m_RxBuffer.Substring(PacketLength);
        ProcessMessage(s);
      } // process accumulated packets

      // A new poll is sent only when the buffer ends exactly on a packet boundary, so a partial
      // packet waits for more data first.
      if (m_RxBuffer.Length == 0) {
        // no residual from last packet, prime LP-100A for next packet
        if (!MinimumPollInterval.Equals(TimeSpan.Zero)) {
          var interval = DateTimeOffset.UtcNow - m_LastPoll;
          // Sleeping here blocks the receive callback until the minimum gap since the last poll
          // has passed.
          if (interval < MinimumPollInterval)
            Thread.Sleep(MinimumPollInterval-interval);
        }
        Poll();
      }
    } // DataReceived()

    /// <summary>
    /// Parse a response message from the LP-100A.
    /// </summary>
    /// <param name="msg">Message to parse.</param>
    private void ProcessMessage(string msg) {

      // The update time is stamped even for packets that are then rejected, which holds off the
      // worker's stale-data poll.
      m_LastUpdate = DateTimeOffset.UtcNow;
      if (SensorData == null)
        return; // nothing to do

      if (msg.Length != PacketLength)
        return; // not a sensible message

      // After dropping the header, fields are comma separated; at least nine are needed because
      // the reported SWR is field 8.
      msg = msg.Substring(1); // strip header
      var parts = msg.Split(',');
      if (parts.Length < 9)
        return; // not sensible LP-100A response

      var sd = new SensorData();
      try {
        // these could be malformed by noise or buggy serial drivers
        var power = decimal.Parse(parts[0], CultureInfo.InvariantCulture);

        var Z = decimal.Parse(parts[1], CultureInfo.InvariantCulture);

        var Phi = decimal.Parse(parts[2], CultureInfo.InvariantCulture);

        // Values are still parsed in read-only mode so bad data is rejected either way.
        if (ReadOnlySWR) {
          // firmware bug causes meter to stream all values in read-only
          // mode. Since they're uncalibrated, exclude them.
          sd.Power = null;
          sd.Z = null;
          sd.Phi = null;
        } else {
          sd.Power = power;
          sd.Z = Z;
          sd.Phi = Phi;
        }

        var reportedSWR = decimal.Parse(parts[8], CultureInfo.InvariantCulture);

        // SWR is recomputed from impedance and phase against a 50-ohm reference instead of
        // trusting the meter's value.
        decimal swr = Convert.ToDecimal(SWR.ComputeSWR(50, Convert.ToDouble(Z),
          Convert.ToDouble(Phi)));
        var diffSWR = Math.Abs(reportedSWR - swr);
        // When the meter reports 0.1 and the computed value differs by 0.1 or more, the reading
        // counts as no signal and power is zeroed.
        if ((reportedSWR == 0.1m) && (diffSWR >= 0.1m)) {
          // reported SWR disagrees with the computed one; treat as no reading
          swr = 0.1m;
          sd.Power = 0;
        }
        // Zero power always reports an SWR of 0.1, whatever was computed.
        if (power == 0)
          sd.SWR = 0.1m;
        else
          sd.SWR = swr;
      } catch {
        // ignore invalid data
        return;
      }
      
      try {
        // The ID field is optional in effect; a failure here still sends the event without it.
        sd.ID = parts[3].Trim();
      } catch {
        // ignore missing data
      }

      SensorDataEvent sde = new SensorDataEvent();
      sde.Data = sd;
      SensorData(this, sde);
    } // ProcessMessage

    private void Worker() {
      Poll();

      while (!m_Quit) {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // A poll is only forced when no packet has arrived within MaximumStale, so normal traffic
        // is driven by the receive handler.
        if (now - m_LastUpdate > MaximumStale) {
          m_LastUpdate = now;
          Poll();
        }
        Thread.Sleep(MaximumStale);
      }
    } // Worker
  } // LP100A class
} // NORMETO.AutoCap
