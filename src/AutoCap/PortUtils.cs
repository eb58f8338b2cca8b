/*
 * Checks connection targets typed as text: a "host:port" network endpoint or a serial port name.
 */
using System;
using System.Net;
using System.IO.Ports;

namespace NORMETO.AutoCap {
    public static class PortUtils {
        /// <summary>
        /// Accepts "address:port" or "hostname:port". Input with other than exactly one colon, such
        /// as an IPv6 literal, returns false. A hostname is resolved through DNS and its first
        /// address is used; any lookup failure returns false.
        /// </summary>
        public static bool TryParse(string s, out IPEndPoint ep) {
            ep = null;
            var parts = s.Split(':');
            if (parts.Length != 2) { return false; }
            var port = 0;
            if (!Int32.TryParse(parts[1], out port)) { return false; }
            if (port < IPEndPoint.MinPort) { return false; }
            if (port > IPEndPoint.MaxPort) { return false; }
            IPAddress addr;
            if (IPAddress.TryParse(parts[0], out addr)) {
                ep = new IPEndPoint(addr, port);
                return true;
            }
            try {
                var entry = Dns.GetHostEntry(parts[0]);
                if (entry == null) { return false; }
                if (entry.AddressList.Length == 0) { return false; }
                ep = new IPEndPoint(entry.AddressList[0], port);
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Compares names without regard to case against the serial ports present at the moment of
        /// the call.
        /// </summary>
        public static bool PortExists(string s) {
            foreach (var name in SerialPort.GetPortNames()) {
                if (s.Equals(name,
                    StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
