/*
 * Drives a motor through an H-bridge whose two relays are driven by DTR and RTS. The sign of speed
 * picks which relay is on, and both off means stop. The constructor opens the port and calls
 * Move() with its default of 0, so the motor starts stopped.
 */
using System;
using System.IO.Ports;

namespace NORMETO.AutoCap
{
    public class RS232MotorH : IMotor, IReportsVersion, IDisposable
    {
        private SerialPort m_Port;

        public bool MotorReversed { get; set; }

        public string VersionString { get; private set; }

        public RS232MotorH(string portName) {
            m_Port = new SerialPort(portName);
            m_Port.Open();
            Move();
            VersionString = String.Format("Generic RTS/DTR H-Bridge Interface ({0})",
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
        /// Only the sign of speed counts: 0 stops, negative drives one way, positive the other.
        /// </summary>
        public bool Move(decimal speed = 0) {
            if (MotorReversed) {
                speed *= -1;
            }
            if (speed == 0) {
                SetRelay(0, false);
                SetRelay(1, false);
                return true;
            }
            // Negative speed turns RTS on and DTR off; positive speed does the reverse.
            if (speed < 0) {
                SetRelay(0, false);
                SetRelay(1, true);
            } else {
                SetRelay(0, true);
                SetRelay(1, false);
            }
            return true;
        }

        /// <summary>
        /// Relay 0 is DTR and relay 1 is RTS; any other number changes nothing.
        /// </summary>
        private void SetRelay(int number, bool state) {
            switch (number) {
            case 0:
                m_Port.DtrEnable = state;
                break;
            case 1:
                m_Port.RtsEnable = state;
                break;
            }
        }
    }
}
