/*
 * Drives a motor through the DTR and RTS lines of a serial port, one switching power and the other
 * setting direction, with WireConfig choosing which is which. The constructor opens the port and
 * drops both lines, so the motor starts stopped.
 */
using System;
using System.IO.Ports;

namespace NORMETO.AutoCap
{
    public class RS232Motor : IMotor, IReportsVersion, IDisposable
    {
        private SerialPort m_Port;

        public WireConfigOptions WireConfig { get; set; }
        public bool              MotorReversed { get; set; }

        public string VersionString { get; private set; }

        public enum WireConfigOptions {
            DtrPowerRtsPolarity = 0,
            RtsPowerDtrPolarity = 1,
        };

        public RS232Motor(string portName) {
            // WireConfig is read on every call, so changing it later leaves the lines driven
            // before as they were until the next Move.
            WireConfig = WireConfigOptions.DtrPowerRtsPolarity;
            m_Port = new SerialPort(portName);
            m_Port.Open();
            SetPower(false);
            SetDirection(false);
            VersionString = String.Format("Generic RTS/DTR Interface ({0})",
                                portName);
        }

        public void Dispose()
        {
            try
            {
                m_Port.Close();
            } catch {}
        }

        /// <summary>
        /// Speed is reduced to stop or one of two directions; its size is not used.
        /// </summary>
        public bool Move(decimal speed = 0) {
            // The sign is flipped before the tests, so with MotorReversed set, Move(-5) raises the
            // direction line.
            if (MotorReversed) {
                speed *= -1;
            }
            if (speed == 0) {
                SetPower(false);
                return true;
            }
            // Direction is set before power is turned on. Stopping drops only the power line and
            // leaves direction as it was.
            if (speed < 0) {
                SetDirection(false);
            } else {
                SetDirection(true);
            }
            SetPower(true);
            return true;
        }

        private void SetDirection(bool polarity) {
            switch (WireConfig) {
            case WireConfigOptions.DtrPowerRtsPolarity:
                m_Port.RtsEnable = polarity;
                break;
            case WireConfigOptions.RtsPowerDtrPolarity:
                m_Port.DtrEnable = polarity;
                break;
            }
        }
        private void SetPower(bool onoff) {
            switch (WireConfig) {
            case WireConfigOptions.DtrPowerRtsPolarity:
                m_Port.DtrEnable = onoff;
                break;
            case WireConfigOptions.RtsPowerDtrPolarity:
                m_Port.RtsEnable = onoff;
                break;
            }
        }
    }
}
