using System;
using System.Threading;

using NORMETO.IO;

namespace NORMETO.AutoCap {
    /// <summary>
    /// Simulated antenna, motor, meter and radio in one. A simulation cycle lasts 100 ms: while the
    /// motor runs at effort e it moves the antenna's resonance by e * HzPerCycle every cycle, and
    /// once started the meter reports the carrier's SWR on that antenna every cycle.
    /// </summary>
    public class TestHardware : ISensor, IMotor, IRadio, IStart, IDisposable {
        /// <summary>Length of one simulation cycle in milliseconds.</summary>
        public const int CycleMilliseconds = 100;
        /// <summary>Highest frequency the antenna can be moved to, in Hz.</summary>
        private const decimal MaximumFrequency = 100000000m;

        public static readonly TestHardware Instance = new TestHardware();

        private readonly object m_Lock = new object();
        private decimal m_AntennaCenterFrequency;
        private decimal m_AntennaFrequency;
        private decimal m_Effort;
        private DateTimeOffset m_LastAdvance;
        private Thread m_Thread;
        private bool m_Quit;

        public event EventHandler<SensorDataEvent> SensorData;

        private TestHardware() {
            this.AntennaCenterFrequency = 14200000m;
            this.AntennaBandwidth = 50000m;
            this.AntennaEdgeSWR = 3m;
            this.HzPerCycle = 2000m;
            this.CarrierFrequency = 14250000m;
            this.CarrierPower = 100m;
        }

        /// <summary>Setting the centre puts the antenna back at it.</summary>
        public decimal AntennaCenterFrequency {
            get { return this.m_AntennaCenterFrequency; }
            set {
                lock (this.m_Lock) {
                    this.Advance();
                    this.m_AntennaCenterFrequency = value;
                    this.m_AntennaFrequency = value;
                }
            }
        }

        /// <summary>Resonant frequency, including the motion of a motor running now.</summary>
        public decimal AntennaFrequency {
            get {
                lock (this.m_Lock) {
                    this.Advance();
                    return this.m_AntennaFrequency;
                }
            }
        }

        /// <summary>Width of the band whose edges have AntennaEdgeSWR.</summary>
        public decimal AntennaBandwidth { get; set; }
        public decimal AntennaEdgeSWR { get; set; }
        public decimal HzPerCycle { get; set; }
        public decimal CarrierFrequency { get; set; }
        public decimal CarrierPower { get; set; }

        public decimal Frequency {
            get { return this.CarrierFrequency; }
        }

        public bool MotorReversed { get; set; }
        public bool ReadOnlySWR { get; set; }

        public bool AutoPoll {
            get { return this.m_Thread != null; }
            set {
                if (value) {
                    this.Start();
                } else {
                    this.Stop();
                }
            }
        }

        public bool Move(decimal speed = 0m) {
            lock (this.m_Lock) {
                this.Advance();
                this.m_Effort = this.MotorReversed ? -speed : speed;
            }
            return true;
        }

        /// <summary>
        /// SWR is 1 at resonance and AntennaEdgeSWR at half the bandwidth away, rising with the
        /// square of the distance.
        /// </summary>
        public void Poll() {
            var half = Math.Max(this.AntennaBandwidth / 2, 1m);
            var x = Math.Abs(this.CarrierFrequency - this.AntennaFrequency) / half;
            var data = new SensorData {
                ID = "Sim",
                SWR = 1m + (this.AntennaEdgeSWR - 1m) * x * x,
                Power = this.ReadOnlySWR ? (decimal?)null : this.CarrierPower,
            };
            var handler = this.SensorData;
            if (handler != null) {
                handler(this, new SensorDataEvent { Data = data });
            }
        }

        /// <summary>Core starts each of its devices; sensor, motor and radio share one thread.</summary>
        public void Start() {
            if (this.m_Thread != null) { return; }
            this.m_Quit = false;
            this.m_Thread = new Thread(this.Worker) {
                Name = "TestHardware Simulation Thread"
            };
            this.m_Thread.Start();
        }

        /// <summary>Core disposes its devices when it stops; the simulation stops with them.</summary>
        public void Dispose() {
            this.Stop();
        }

        private void Stop() {
            this.m_Quit = true;
            if (this.m_Thread == null) { return; }
            this.m_Thread.Join();
            this.m_Thread = null;
        }

        /// <summary>Moves the antenna by the motor's effort over the time since the last call.</summary>
        private void Advance() {
            var now = DateTimeOffset.UtcNow;
            var cycles = (decimal)(now - this.m_LastAdvance).TotalMilliseconds / CycleMilliseconds;
            this.m_LastAdvance = now;
            var f = this.m_AntennaFrequency + this.m_Effort * this.HzPerCycle * cycles;
            this.m_AntennaFrequency = Math.Min(MaximumFrequency, Math.Max(0m, f));
        }

        private void Worker() {
            while (!this.m_Quit) {
                this.Poll();
                Thread.Sleep(CycleMilliseconds);
            }
        }
    }
}
