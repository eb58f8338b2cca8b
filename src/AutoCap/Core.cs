/*
 * Drives a tuning motor from SWR sensor readings through a state machine run on a background
 * thread. Start builds the sensor, motor and radio from Config, subscribes to sensor readings and
 * launches the thread. Stop sets the quit flag, joins the thread, then unsubscribes, disposes the
 * devices and clears the status fields. The sensor event stores each reading and bumps a counter,
 * so the thread acts on each reading at most once. Manual Move, Pulse and Step only set fields
 * that the thread picks up on its next Sampling pass.
 */
using System;
using System.Net;
using System.Threading;

namespace NORMETO.AutoCap {
  /// <summary>Auto Cap Core.</summary>
  public class Core: IDisposable {
    /// <summary>Constructor.</summary>
    public Core() {
      Config = new CoreConfig();
      // The hint counter lives across Start and Stop cycles; only the FrequencyHint setter or a
      // polarity change resets it.
      m_FreqHintCounter = new BipolarCounter();
      m_SensorVersion = 0UL;
      Automatic = true;
    }
    /// <summary>Shutdown / destroy object.</summary>
    public void Dispose() {
      // Stop checks the thread and every device for null, so disposing a never-started object does
      // nothing harmful.
      Stop();
    }

    /// <summary>Get the configuration.</summary>
    public CoreConfig Config {
      get;
      private set;
    }

    /// <summary>Last sensor reading.</summary>
    public SensorData Data {
      get {
        return m_Data;
      }
    }

    /// <summary>Start the system.</summary>
    public void Start() {
      // A restart first ends the running algorithm thread and disposes its devices, so ports are
      // reopened instead of stacked and the new thread caches the new devices.
      Stop();
      try {
          // A port string that parses as a network endpoint is used as one; otherwise it must name
          // an existing serial port. The LP100A opens at 115200 baud, the AutoCapV1 at 9600.
          switch (Config.SensorType) {
          case SensorTypes.LP100A:
            {
              IPEndPoint ep;
              if (PortUtils.TryParse(Config.SensorPort, out ep)) {
                m_Sensor = new LP100A(ep);
              }
              else {
                if (!PortUtils.PortExists(Config.SensorPort)) {
                  throw new ApplicationException("Invalid serial device: " + Config.SensorPort);
                }
                m_Sensor = new LP100A(Config.SensorPort, 115200);
              }
              break;
            }
          case SensorTypes.AutoCapV1:
            {
              IPEndPoint ep;
              if (PortUtils.TryParse(Config.SensorPort, out ep)) {
                m_Sensor = new AutoCapSensorV1(ep);
              }
              else {
                if (!PortUtils.PortExists(Config.SensorPort)) {
                  throw new ApplicationException("Invalid serial device: " + Config.SensorPort);
                }
                m_Sensor = new AutoCapSensorV1(Config.SensorPort, 9600);
              }
              break;
            }
          case SensorTypes.Sim:
            {
              m_Sensor = TestHardware.Instance;
              break;
            }
          }
          // An undefined SensorType leaves m_Sensor null, so this line throws and the catch below
          // reports the sensor failure.
          m_Sensor.SensorData += SensorDataReceived;
      }
      catch(Exception ex) {
        throw new ApplicationException("Unable to create " + Config.SensorType + " sensor object: " + ex.Message);
      }
      try {
        switch(Config.MotorType) {
        case MotorTypes.RS232:
          if (!PortUtils.PortExists(Config.MotorControlPort)) {
            throw new ApplicationException("Invalid serial device: " + Config.MotorControlPort);
          }
          // The relay-roles flag selects which control line carries power and which carries
          // polarity.
          m_Motor = new RS232Motor(Config.MotorControlPort) {
            WireConfig = Config.MotorRelayRolesReversed ? RS232Motor.WireConfigOptions.RtsPowerDtrPolarity : RS232Motor.WireConfigOptions.DtrPowerRtsPolarity
          };
          break;
        case MotorTypes.RS232Bridge:
          if (!PortUtils.PortExists(Config.MotorControlPort)) {
            throw new ApplicationException("Invalid serial device: " + Config.MotorControlPort);
          }
          m_Motor = new RS232MotorH(Config.MotorControlPort);
          break;
        case MotorTypes.AutoCapV1:
          {
            IPEndPoint ep;
            if (PortUtils.TryParse(Config.MotorControlPort, out ep)) {
              // A MotorOutputPort value that does not fit UInt16 throws here, and the catch
              // reports it as a motor failure.
              m_Motor = new AutoCapMotorV1(ep) {
                OutputPort = Convert.ToUInt16(Config.MotorOutputPort)
              };
            }
            else {
              if (!PortUtils.PortExists(Config.MotorControlPort)) {
                throw new ApplicationException("Invalid serial device: " + Config.MotorControlPort);
              }
              m_Motor = new AutoCapMotorV1(Config.MotorControlPort, 9600) {
                OutputPort = Convert.ToUInt16(Config.MotorOutputPort)
              };
            }
            break;
          }
        case MotorTypes.Sim:
          m_Motor = TestHardware.Instance;
          break;
        }
        // The thread applies polarity again in each Sampling pass, so later config changes also
        // take effect.
        m_Motor.MotorReversed = Config.MotorPolarityReversed;
      } catch(Exception ex) {
        throw new ApplicationException("Unable to create " + Config.MotorType + " motor object: " + ex.Message);
      }
      try {
        // None and any other unmatched type fall to NullRadio, so the thread always gets a radio
        // object.
        switch (Config.RadioType) {
        case RadioTypes.Sim:
          m_Radio = TestHardware.Instance;
          break;
        case RadioTypes.HRD:
          m_Radio = new RadioHRD(Config.RadioHost);
          break;
        case RadioTypes.FLDigi:
          m_Radio = new RadioFlDigi(Config.RadioHost);
          break;
        default:
          m_Radio = new NullRadio();
          break;
        }
      } catch {
        // The bare catch drops the inner message and reports only the type and host, or "none".
        throw new ApplicationException("Unable to create " + Config.RadioType + " radio object (" + (Config.RadioHost ?? "none") + ")");
      }
      // Clearing m_Data makes the thread wait for a fresh reading from the new sensor. m_Quit must
      // be false before the thread starts, because Stop left it true and the loop would exit at
      // once.
      m_Data = null;
      m_Quit = false;
      // The thread casts the device fields to capability interfaces when it starts, so every
      // device must be assigned before this point.
      m_AlgoThread = new Thread(PulseAlgorithmThread) {
        Name = "NORMETO.AutoCap.Core.SimpleAlgorithm",
      };
      m_AlgoThread.Start();
    }
    /// <summary>Stop the controller (and possibly the whole system.).</summary>
    public void Stop() {
      // The quit flag comes first so the loop ends, and Join may wait through a running pulse
      // sleep or ReadDelay. The thread's last lines still use m_Sensor and m_Motor, so these
      // devices are disposed and nulled only after Join returns.
      m_Quit = true;
      Thread at = m_AlgoThread;
      if (!object.ReferenceEquals(at, null)) {
        at.Join();
        m_AlgoThread = null;
      }
      if (!object.ReferenceEquals(m_Sensor, null)) {
        // Unsubscribing before disposal stops the handler from taking readings from the old
        // sensor.
        m_Sensor.SensorData -= SensorDataReceived;
      }
      // Disposal failures are swallowed so one device cannot keep the others open. When several
      // roles use TestHardware.Instance, that one object appears more than once in this array.
      foreach (var v in new IDisposable[] { m_Motor as IDisposable, m_Sensor as IDisposable, m_Radio as IDisposable }) {
        if (!object.ReferenceEquals(v, null)) {
          try {
            v.Dispose();
          }
          catch {
          }
        }
      }
      m_Motor = null;
      m_Sensor = null;
      m_Radio = null;
      // With these fields zeroed, MotorEffort, Frequency and TunedFrequency read zero after a
      // stop.
      m_LastTunedFreq = 0;
      m_LastReadFreq = 0;
      m_LastAction = 0;
      m_CurrentAction = 0;
      m_LastActionSWR = 0;
      m_UserPulse = null;
      m_Data = null;
    }

    /// <summary>Manual Move</summary>
    /// <param name="effort">Effort in range -1..+1</param>
    public void Move(decimal effort) {
      // When the requested direction is opposite to m_LastAction, m_LastAction is flipped so the
      // next automatic search continues the user's way. For example, m_LastAction 1 and effort
      // -0.5 give a product of -0.5, so m_LastAction becomes -1. An effort of zero leaves it
      // unchanged.
      if (m_LastAction * effort < 0) {
        m_LastAction = -m_LastAction;
      }
      m_UserMoveEffort = effort;
    }

    /// <summary>Manual Pulse.</summary>
    /// <param name="effort">Effort in range -1..+1</param>
    /// <param name="seconds">Duration in seconds.</param>
    public void Pulse(decimal effort, decimal seconds) {
      if (m_LastAction * effort < 0) {
        m_LastAction = -m_LastAction;
      }
      // Size is read as seconds. The thread copies the pulse in Sampling, and a manual pulse takes
      // precedence over a manual move and over automatic tuning.
      m_UserPulse = new PulseNode(effort, seconds, false);
    }

    /// <summary>Manual Step.</summary>
    /// <param name="effort">Effort in range -1..+1</param>
    /// <param name="count">Count of steps.</param>
    public void Step(decimal effort, decimal count) {
      if (m_LastAction * effort < 0) {
        m_LastAction = -m_LastAction;
      }
      // The count becomes the pulse size with the step flag set, and it is consumed the same way
      // as Pulse.
      m_UserPulse = new PulseNode(effort, count, true);
    }

    /// <summary>
    /// Both delays are in milliseconds. The idle delay paces Sampling passes and the pause after an
    /// exception; the spin delay paces waits inside a timed pulse or a user move.
    /// </summary>
    public const int IdlePollDelay = 100;    // 1/10 sec
    public const int TimedSpinDelay = 25;    // 1/40 sec

    /// <summary>Algorithm thread.</summary>
    private void PulseAlgorithmThread() {
      // Each cast yields null when the motor, sensor or radio lacks that capability, and every use
      // below checks for null first.
      m_State = SimpleState.Initialize;
      ITimedMotor etm = m_Motor as ITimedMotor;
      IBrakedMotor ebm = m_Motor as IBrakedMotor;
      IStepperMotor esm = m_Motor as IStepperMotor;
      IQueryVersion eqvMotor = m_Motor as IQueryVersion;
      IQueryVersion eqvSensor = m_Sensor as IQueryVersion;
      IQueryVersion eqvRadio = m_Radio as IQueryVersion;
      while (!m_Quit) {
        try {
          switch (m_State) {
          case SimpleState.Initialize:
            // The search starts in the positive direction with an SWR baseline of 100. The first
            // reading processed overwrites that baseline, because no search is running yet.
            m_LastActionSWR = 100;
            m_LastAction = 1;
            // The state is set to Sampling before any device call, so a throw further down is not
            // retried through Initialize.
            m_State = SimpleState.Sampling;
            m_Searching = false;
            m_LastTunedFreq = 0;
            m_AlarmCount = 0;
            if (m_Sensor.ReadOnlySWR != Config.ReadOnlySWR) {
              m_Sensor.ReadOnlySWR = Config.ReadOnlySWR;
            }
            // Each device that implements IStart is started, and a failure is ignored so the other
            // devices still start.
            foreach (var v in new NORMETO.IO.IStart[] { m_Motor as NORMETO.IO.IStart, m_Sensor as NORMETO.IO.IStart, m_Radio as NORMETO.IO.IStart }) {
              if (!object.ReferenceEquals(v, null)) {
                try {
                  v.Start();
                }
                catch (Exception) {
                }
              }
            }
            m_Motor.MotorReversed = Config.MotorPolarityReversed;
            if (!object.ReferenceEquals(ebm, null)) {
              ebm.SetBraking(Config.MotorBrakingEnabled);
            }
            m_Motor.Move(0);
            break;
          case SimpleState.Sampling: {
              try {
                // Config changes made while running are applied here. A polarity change resets the
                // hint counter to 0, because the learned link between motor direction and
                // frequency flips with it.
                if (m_Motor.MotorReversed != Config.MotorPolarityReversed) {
                  m_Motor.MotorReversed = Config.MotorPolarityReversed;
                  m_FreqHintCounter.Reset(0);
                }
                if (m_Sensor.ReadOnlySWR != Config.ReadOnlySWR) {
                  m_Sensor.ReadOnlySWR = Config.ReadOnlySWR;
                }
                if (!object.ReferenceEquals(ebm, null) && Config.MotorBrakingEnabled != ebm.Brake) {
                  ebm.SetBraking(Config.MotorBrakingEnabled);
                }
                // A device's version is requested on every pass until it reports a non-null
                // string.
                if (!object.ReferenceEquals(eqvMotor, null) && object.ReferenceEquals(eqvMotor.VersionString, null)) {
                  eqvMotor.QueryVersion();
                }
                if (!object.ReferenceEquals(eqvSensor, null) && object.ReferenceEquals(eqvSensor.VersionString, null)) {
                  eqvSensor.QueryVersion();
                }
                if (!object.ReferenceEquals(eqvRadio, null) && object.ReferenceEquals(eqvRadio.VersionString, null)) {
                  eqvRadio.QueryVersion();
                }
                // The order of precedence is manual pulse, then manual move, then automatic
                // tuning. Zeroing m_LastTunedFreq turns off the frequency-based direction and
                // learning for the next search.
                if (m_UserPulse != null) {
                  m_AutoPulse = new PulseNode(m_UserPulse);
                  m_CurrentAction = m_UserPulse.Effort;
                  m_State = SimpleState.PulseStarted;
                  m_LastTunedFreq = 0;
                  break;
                }
                decimal? uma = m_UserMoveEffort;
                if (uma.HasValue) {
                  m_LastUserMove = uma.Value;
                  m_State = SimpleState.UserMove;
                  m_Motor.Move(uma.Value);
                  m_CurrentAction = m_LastUserMove;
                  m_LastTunedFreq = 0;
                  break;
                }
                // The frequency is read on every pass, even before any reading arrives, so the
                // Frequency property stays current.
                decimal currentFreq = m_Radio.Frequency;
                m_LastReadFreq = currentFreq;
                if (m_Data == null) {
                  break;
                }
                // The reading counter is compared with the last one processed, so an unchanged
                // counter means no new reading and the pass ends.
                var sv = m_SensorVersion;
                if (m_LastSensorScan == sv) {
                  break;
                }
                m_LastSensorScan = sv;
                // A reading whose Power is below MinPower is not acted on and clears the alarm
                // count. A null Power passes this check.
                if (m_Data.Power != null && m_Data.Power < Config.MinPower) {
                  m_AlarmCount = 0;
                  break;
                }
                // In manual mode readings are still marked as processed, but no tuning happens.
                if (!Automatic) {
                  break;
                }
                decimal swr = m_Data.SWR;
                var needsPulse = false;
                var skipEpsilonDetect = true;
                var foundCurve = false;
                // The first threshold in table order that the SWR exceeds decides the outcome.
                // Take entries {3, effort 1, 0.5} and {1.5, effort 0.3, 0.1}, AlarmCount 3, SWR
                // 2.0 and no search running. Entry 0 is skipped, entry 1 raises the alarm count to
                // 1 and the loop breaks. On the third such reading the count reaches 3, and a
                // 0.1-size pulse at 0.3 times m_LastAction starts.
                for (int i = 0; i != Config.Thresholds.Length; i++) {
                  if (swr > Config.Thresholds[i].SWR) {
                    foundCurve = true;
                    // The count is capped at AlarmCount, so it cannot grow without bound while SWR
                    // stays high.
                    if (m_AlarmCount < Config.AlarmCount) {
                      m_AlarmCount++;
                    }
                    if (m_Searching || m_AlarmCount >= Config.AlarmCount) {
                      needsPulse = true;
                    }
                  }
                  if (foundCurve && !needsPulse) {
                    break;
                  }
                  if (needsPulse) {
                    if (m_Searching) {
                      // During a search, an SWR worse than the baseline by more than epsilon
                      // reverses the direction. With epsilon 0.05, baseline 2.0 and SWR 2.1, the
                      // delta of 0.1 reverses it. An SWR within epsilon keeps both the direction
                      // and the old baseline, so slow drift is measured against the same
                      // reference.
                      int dir = CompareSWR(swr, m_LastActionSWR, Config.SensorEpsilon);
                      if (dir > 0) {
                        m_LastAction = -m_LastAction;
                      }
                      else {
                        if (dir == 0) {
                          skipEpsilonDetect = false;
                        }
                      }
                    }
                    else {
                      // A new search after the frequency has moved from the last tuned one takes
                      // its direction from the hint counter's BinarySign: positive for a higher
                      // frequency, negated for a lower one.
                      if (currentFreq != 0 && m_LastTunedFreq != 0 && currentFreq != m_LastTunedFreq) {
                        if (currentFreq < m_LastTunedFreq) {
                          m_LastAction = -m_FreqHintCounter.BinarySign;
                        }
                        else {
                          m_LastAction = m_FreqHintCounter.BinarySign;
                        }
                      }
                    }
                    // A step pulse is used only when the threshold asks for steps and the motor is
                    // a stepper; otherwise Size is read as seconds.
                    m_AutoPulse = new PulseNode(m_LastAction * Config.Thresholds[i].Effort, Config.Thresholds[i].Size, (Config.Thresholds[i].IsStep && !object.ReferenceEquals(esm, null)));
                    m_State = SimpleState.PulseStarted;
                    m_CurrentAction = m_LastAction * Config.Thresholds[i].Effort;
                    // While searching, every reading above a threshold pulses at once, without
                    // waiting for the alarm count.
                    m_Searching = true;
                    break;
                  }
                }
                if (skipEpsilonDetect) {
                  m_LastActionSWR = swr;
                }
                if (!foundCurve) {
                  m_AlarmCount = 0;
                }
                // A running search always pulses while any threshold is exceeded, so reaching this
                // point means the SWR is below all thresholds. For learning, a frequency rise with
                // a final direction of -1 gives Update(-1), so the counter tracks which motor
                // direction goes with rising frequency.
                if (!needsPulse) {
                  if (m_Searching) {
                    m_Searching = false;
                    m_UserPulse = null;
                    if (currentFreq != 0 && m_LastTunedFreq != 0 && Config.RadioLearningEnabled) {
                      if (currentFreq > m_LastTunedFreq) {
                        m_FreqHintCounter.Update(m_LastAction >= 0 ? 1 : -1);
                      }
                      else if (currentFreq < m_LastTunedFreq) {
                        m_FreqHintCounter.Update(m_LastAction >= 0 ? -1 : 1);
                      }
                    }
                    m_LastTunedFreq = currentFreq;
                  }
                  // Only an SWR below all thresholds is tuned; while alarms are counted the
                  // frequency tuned before stays, for the next search's direction and learning.
                  if (!foundCurve) {
                    m_LastTunedFreq = currentFreq;
                  }
                  // With no pulse needed, MotorEffort reports zero.
                  m_CurrentAction = 0;
                }
              }
              finally {
                // The pause applies only when the pass stays in Sampling, so a new state starts
                // without delay.
                if (m_State == SimpleState.Sampling) {
                  Thread.Sleep(IdlePollDelay);
                }
              }
            }
            break;
          case SimpleState.PulseStarted: {
              long now = DateTimeOffset.UtcNow.UtcTicks;
              if (m_AutoPulse.IsStep) {
                // Settle time is ReadDelay plus the pulse length. For steps, for example 50 steps
                // at effort 0.5 and MaxStepRate 100 gives 50/(0.5*100) = 1 s, so the reading is
                // taken ReadDelay+1 s after the start. A zero rate moves nothing, so only ReadDelay
                // is waited.
                decimal rate = Math.Abs(m_AutoPulse.Effort) * Config.MaxStepRate;
                m_NextRead = now + (long)(Config.ReadDelay * TimeSpan.TicksPerSecond) + (rate == 0 ? 0 : (long)(m_AutoPulse.Size / rate * TimeSpan.TicksPerSecond));
              }
              else {
                // For a timed pulse, ReadDelay 0.5 and Size 0.2 give a reading 0.7 s after the
                // start, in 100 ns ticks.
                m_NextRead = now + (long)(Config.ReadDelay * TimeSpan.TicksPerSecond) + (long)(m_AutoPulse.Size * TimeSpan.TicksPerSecond);
              }
              // Convert.ToUInt64 needs a non-negative value, hence Math.Abs; the sign of the
              // effort alone gives the direction.
              if (m_AutoPulse.IsStep && !object.ReferenceEquals(esm, null)) {
                esm.Step(m_AutoPulse.Effort, Convert.ToUInt64(Math.Abs(m_AutoPulse.Size)));
                m_State = SimpleState.PulseEnded;
              }
              else if (!object.ReferenceEquals(etm, null)) {
                etm.Pulse(m_AutoPulse.Effort, m_AutoPulse.Size);
                m_State = SimpleState.PulseEnded;
              }
              else {
                // Without a timed or stepper interface, this thread times the pulse itself. For
                // steps there is no sleep, so the motor is started and stopped at once.
                m_Motor.Move(m_AutoPulse.Effort);
                if (!m_AutoPulse.IsStep) {
                  // For example, a size of 0.25 s sleeps 250 ms.
                  Thread.Sleep(Convert.ToInt32(m_AutoPulse.Size * 1000));
                }
                m_Motor.Move(0);
                m_CurrentAction = 0;
                m_State = SimpleState.PulseEnded;
              }
            }
            break;
          case SimpleState.PulseEnded:
            // With a timed or stepper motor the device runs the pulse, so this state polls every
            // spin delay until m_NextRead. Otherwise the pulse has already ended and only
            // ReadDelay is waited.
            if (!object.ReferenceEquals(etm, null) || !object.ReferenceEquals(esm, null)) {
              if (DateTimeOffset.UtcNow.UtcTicks >= m_NextRead) {
                m_State = SimpleState.Sampling;
                // Clearing the manual pulse here ends it; left set, Sampling would start it again.
                m_UserPulse = null;
                m_AutoPulse = null;
                m_CurrentAction = 0;
              }
              else {
                Thread.Sleep(TimedSpinDelay);
              }
            }
            else {
              // ReadDelay is in seconds.
              Thread.Sleep(Convert.ToInt32(Config.ReadDelay * 1000));
              m_State = SimpleState.Sampling;
              m_UserPulse = null;
              m_AutoPulse = null;
              m_CurrentAction = 0;
            }
            break;
          case SimpleState.UserMove: {
              // The motor follows changes to the requested effort every spin delay. A null or zero
              // effort stops the motor and returns to Sampling.
              decimal? uma = m_UserMoveEffort;
              if (!uma.HasValue || uma.Value == 0) {
                m_UserMoveEffort = null;
                m_LastUserMove = 0;
                m_CurrentAction = m_LastUserMove;
                m_Motor.Move(0);
                m_State = SimpleState.Sampling;
              }
              else {
                if (uma.Value != m_LastUserMove) {
                  m_LastUserMove = uma.Value;
                  m_Motor.Move(uma.Value);
                }
                m_CurrentAction = m_LastUserMove;
                Thread.Sleep(TimedSpinDelay);
              }
            }
            break;
          }
        }
        catch (Exception) {
          // A failing device call is retried after an idle pause, not at once.
          Thread.Sleep(IdlePollDelay);
        }
      }
      // On quit, polling is turned off and the motor stopped, while Stop still holds both devices
      // until Join returns.
      m_Sensor.AutoPoll = false;
      m_Motor.Move(0);
    }

    /// <summary>
    /// Runs on whichever thread the sensor raises its event on. The counter increment is what tells
    /// Sampling that a new reading exists.
    /// </summary>
    private void SensorDataReceived(object sender, SensorDataEvent e) {
      m_Data = e.Data;
      m_SensorVersion++;
    }

    private PulseNode m_UserPulse;

    /// <summary>
    /// Returns 1 for worse, -1 for better and 0 within epsilon. For example, current 1.8, previous
    /// 2.0 and epsilon 0.05 give a delta of -0.2, which returns -1.
    /// </summary>
    private static int CompareSWR(decimal current, decimal previous, decimal epsilon) {
      decimal delta = (current - previous);
      if (delta > epsilon) {
        return 1;
      }
      if (delta < -epsilon) {
        return -1;
      }
      return 0;
    }

    /// <summary>Sensor.</summary>
    private ISensor m_Sensor;
    /// <summary>Motor.</summary>
    private IMotor m_Motor;
    /// <summary>Radio CAT adapter.</summary>
    private IRadio m_Radio;
    /// <summary>Algorithm thread.</summary>
    private Thread m_AlgoThread;
    /// <summary>Last sensor reading.</summary>
    private SensorData m_Data;
    /// <summary>Frequency hint guess.</summary>
    private BipolarCounter m_FreqHintCounter;
    /// <summary>Number of sensor readings received.</summary>
    private UInt64 m_SensorVersion;
    /// <summary>Trip for shutdown</summary>
    private bool m_Quit;
    /// <summary>Move effort if action is variable.</summary>
    private decimal? m_UserMoveEffort;

    /// <summary>
    /// Value of the reading counter at the last reading the thread processed.
    /// </summary>
    private ulong m_LastSensorScan;
    private decimal m_LastActionSWR;
    /// <summary>
    /// Search direction sign, multiplied by the threshold effort to set the pulse effort.
    /// </summary>
    private decimal m_LastAction;
    private decimal m_CurrentAction;
    /// <summary>
    /// Frequency when the SWR was last below all thresholds; 0 means unknown and turns off hint
    /// direction and learning.
    /// </summary>
    private decimal m_LastTunedFreq;
    private decimal m_LastReadFreq;

    private long m_NextRead;
    private bool m_Searching;
    private SimpleState m_State;
    private PulseNode m_AutoPulse;
    private decimal m_LastUserMove;
    private int FreqHint {
      get {
        return m_FreqHintCounter.BinarySign;
      }
    }
    /// <summary>
    /// Consecutive above-threshold readings, reset when a reading is under all thresholds or below
    /// MinPower.
    /// </summary>
    private UInt16 m_AlarmCount;

    public decimal MotorEffort {
      get {
        return m_CurrentAction;
      }
    }
    public decimal Frequency {
      get {
        return m_LastReadFreq;
      }
    }
    public decimal TunedFrequency {
      get {
        return m_LastTunedFreq;
      }
    }
    /// <summary>
    /// Returns null when the device lacks IReportsVersion or has not yet reported a version.
    /// </summary>
    public string MotorVersion {
      get {
        var v = m_Motor as IReportsVersion;
        if (!object.ReferenceEquals(v, null)) {
          return v.VersionString;
        }
        return null;
      }
    }
    public string SensorVersion {
      get {
        var v = m_Sensor as IReportsVersion;
        if (!object.ReferenceEquals(v, null)) {
          return v.VersionString;
        }
        return null;
      }
    }
    public string RadioVersion {
      get {
        var v = m_Radio as IReportsVersion;
        if (!object.ReferenceEquals(v, null)) {
          return v.VersionString;
        }
        return null;
      }
    }

    /// <summary>User can gives the algorithm a hint of which way to turn.</summary>
    public int FrequencyHint {
      // The getter converts the counter's Value; the setter resets the counter to the given value.
      // The search itself uses only the counter's BinarySign.
      get {
        return Convert.ToInt32(m_FreqHintCounter.Value);
      }
      set {
        m_FreqHintCounter.Reset(value);
      }
    }

    /// <summary>True to tune without user intervention.</summary>
    public bool Automatic { get; set; }

    /// <summary>
    /// Initialize runs once per thread start. Sampling is the hub: it goes to PulseStarted, then
    /// PulseEnded, or to UserMove, and each of those returns to Sampling.
    /// </summary>
    private enum SimpleState {
      Initialize = 0,
      Sampling = 1,
      PulseStarted = 2,
      PulseEnded = 3,
      UserMove =4,
    }

    /// <summary>
    /// Immutable pulse description. The copy constructor gives the thread its own m_AutoPulse,
    /// separate from the m_UserPulse that the manual calls replace.
    /// </summary>
    private sealed class PulseNode {
      public readonly decimal Effort;
      public readonly decimal Size;
      public readonly bool IsStep;
      public PulseNode(decimal effort, decimal size, bool isStep) {
        this.Effort = effort;
        this.Size = size;
        this.IsStep = isStep;
      }
      public PulseNode(PulseNode n) {
        this.Effort = n.Effort;
        this.Size = n.Size;
        this.IsStep = n.IsStep;
      }
    }
  }
}
