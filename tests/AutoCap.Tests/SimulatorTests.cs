using System;
using System.IO.Ports;
using System.Threading;
using Xunit;

namespace NORMETO.AutoCap.Tests {
    /// <summary>Core with sensor, motor and radio all simulated, as the program joins them.</summary>
    public class SimulatorTests {
        private readonly TestHardware m_Sim = TestHardware.Instance;

        /// <summary>An antenna at 14.2 MHz, 50 kHz wide with SWR 3 at its edges, moved 20 kHz/s.</summary>
        internal static Core SimCore() {
            var sim = TestHardware.Instance;
            sim.AntennaBandwidth = 50000m;
            sim.AntennaEdgeSWR = 3m;
            sim.HzPerCycle = 2000m;
            sim.CarrierPower = 100m;
            sim.CarrierFrequency = 14200000m;
            sim.AntennaCenterFrequency = 14200000m;
            var core = new Core();
            core.Config.SensorType = SensorTypes.Sim;
            core.Config.MotorType = MotorTypes.Sim;
            core.Config.RadioType = RadioTypes.Sim;
            return core;
        }

        [Fact]
        public void AutomaticTuningBringsSwrBelowLowestThresholdAndLearnsDirection() {
            using (var core = SimCore()) {
                // The carrier lies below the antenna: the first pulse goes up, the wrong way, and
                // the direction must reverse.
                m_Sim.CarrierFrequency = 14160000m;
                core.Start();
                Assert.True(Peer.Until(() => core.Data != null && core.Data.SWR > 6m));
                Assert.True(Peer.Until(() => core.Data.SWR < 1.5m, 30000), "SWR " + core.Data.SWR);
                Assert.True(m_Sim.AntennaFrequency < 14200000m);
                // The frequency didn't change, so there is nothing to learn.
                Thread.Sleep(500);
                Assert.Equal(0, core.FrequencyHint);
                // The carrier moves down, off the air, and tuning ends moving down: learning
                // records that a lower frequency takes a negative turn, as a positive hint.
                m_Sim.CarrierPower = 0m;
                Assert.True(Peer.Until(() => core.Data.Power == 0m));
                m_Sim.CarrierFrequency = 14130000m;
                m_Sim.CarrierPower = 100m;
                Assert.True(Peer.Until(() => core.Data.SWR > 2m));
                Assert.True(Peer.Until(() => core.FrequencyHint == 1, 30000), "Hint " + core.FrequencyHint);
                Assert.True(core.Data.SWR < 1.5m, "SWR " + core.Data.SWR);
            }
        }

        [Fact]
        public void ManualPulseAndMoveTurnTheMotorAndLowPowerHoldsItStill() {
            using (var core = SimCore()) {
                core.Automatic = false;
                core.Start();
                Assert.True(Peer.Until(() => core.Data != null));
                var start = m_Sim.AntennaFrequency;
                // One second at effort 1 is ten cycles of HzPerCycle.
                var oneSecond = 1000m / TestHardware.CycleMilliseconds * m_Sim.HzPerCycle;
                // A step at zero effort moves nothing and must not stall the tuner.
                core.Step(0m, 10m);
                Thread.Sleep(500);

                core.Pulse(1m, 1m);
                Thread.Sleep(2000);
                Assert.InRange(m_Sim.AntennaFrequency - start, oneSecond * 0.95m, oneSecond * 1.15m);
                core.Pulse(-1m, 1m);
                Thread.Sleep(2000);
                Assert.InRange(m_Sim.AntennaFrequency - start, -oneSecond * 0.15m, oneSecond * 0.15m);

                start = m_Sim.AntennaFrequency;
                core.Move(0.5m);
                Thread.Sleep(500);
                core.Move(0m);
                Thread.Sleep(300);
                var moved = m_Sim.AntennaFrequency;
                Assert.True(moved > start, "the antenna did not move up");
                Thread.Sleep(500);
                Assert.Equal(moved, m_Sim.AntennaFrequency);

                // Far off tune but below MinPower: automatic tuning leaves the antenna alone.
                m_Sim.CarrierPower = core.Config.MinPower - 1m;
                m_Sim.CarrierFrequency = moved + 60000m;
                core.Automatic = true;
                Thread.Sleep(1500);
                Assert.Equal(moved, m_Sim.AntennaFrequency);
            }
        }

        [Fact]
        public void StartReportsASerialPortThatDoesNotExist() {
            using (var core = new Core()) {
                core.Config.SensorType = SensorTypes.LP100A;
                core.Config.SensorPort = "COM99";
                var ex = Assert.Throws<ApplicationException>(() => core.Start());
                Assert.Contains("LP100A", ex.Message);
                Assert.Contains("COM99", ex.Message);

                // One more digit after a port that exists names a port that doesn't.
                var ports = SerialPort.GetPortNames();
                core.Config.SensorPort = (ports.Length > 0 ? ports[0] : "COM1") + "7";
                ex = Assert.Throws<ApplicationException>(() => core.Start());
                Assert.Contains(core.Config.SensorPort, ex.Message);
            }
        }
    }
}
