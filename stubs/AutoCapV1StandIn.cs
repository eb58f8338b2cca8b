// Stand-in for the AutoCap V1 board (a device, sensor and motor in one): listens on a TCP port,
// answers "#ALL;", "#SWR;" and "#VERSION;" with the SWR and power given on the command line, keeps a
// position per motor output that MOVE, PULSE, STEP, SEEK and RESET change and "#POS=port;" reports,
// and prints every command it receives but the sensor's polls (ALL, SWR), which come many times a
// second.
// Build and run: mcs stubs/AutoCapV1StandIn.cs -out:AutoCapV1StandIn.exe && mono AutoCapV1StandIn.exe 4002 1.8 100
// (port, SWR, power in W).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

static class AutoCapV1StandIn {
    /// <summary>Steps a second that an output moves at effort 1.</summary>
    const double StepsPerSecond = 100;

    static readonly CultureInfo c = CultureInfo.InvariantCulture;
    static readonly object s_Lock = new object();
    static readonly Dictionary<string, double> s_Position = new Dictionary<string, double>();
    static readonly Dictionary<string, double> s_Effort = new Dictionary<string, double>();
    static readonly Dictionary<string, DateTime> s_Since = new Dictionary<string, DateTime>();
    static string s_Swr, s_Power;

    static void Main(string[] args) {
        s_Swr = args[1];
        s_Power = args[2];
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("AutoCap V1 stand-in on {0}, SWR {1}, power {2} W", listener.LocalEndpoint, s_Swr, s_Power);
        while (true) {
            var client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client) {
        try {
            using (client) {
                var stream = client.GetStream();
                var frame = new StringBuilder();
                int b;
                while ((b = stream.ReadByte()) >= 0) {
                    if (b == '#') {
                        frame.Clear();
                    } else if (b != ';') {
                        frame.Append((char)b);
                    } else {
                        var reply = Handle(frame.ToString());
                        if (reply != null) {
                            var bytes = Encoding.ASCII.GetBytes("#" + reply + ";");
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
            }
        } catch (Exception) {
        }
    }

    static string Handle(string command) {
        var parts = command.Split('=');
        var args = parts.Length > 1 ? parts[1].Split(',') : new string[0];
        if (parts[0] != "ALL" && parts[0] != "SWR") {
            Console.WriteLine(command);
        }
        switch (parts[0]) {
            case "ALL": return "ALL=" + s_Swr + "," + s_Power + ",0";
            case "SWR": return "SWR=" + s_Swr;
            case "VERSION": return "VERSION=AutoCap V1 stand-in";
        }
        if (args.Length == 0) { return null; }
        lock (s_Lock) {
            var output = args[0];
            var position = Position(output);
            switch (parts[0]) {
                case "MOVE":
                    s_Effort[output] = double.Parse(args[1], c);
                    break;
                case "PULSE":
                    position += double.Parse(args[1], c) * double.Parse(args[2], c) * StepsPerSecond;
                    break;
                case "STEP":
                    position += Math.Sign(double.Parse(args[1], c)) * double.Parse(args[2], c);
                    break;
                case "SEEK":
                    position = double.Parse(args[1], c);
                    break;
                case "RESET":
                    position = 0;
                    break;
                case "POS":
                    return "POS=" + Math.Round(position).ToString(c);
            }
            s_Position[output] = position;
        }
        return null;
    }

    /// <summary>The output's position, moved on by its running effort since the last call.</summary>
    static double Position(string output) {
        double position, effort;
        DateTime since;
        s_Position.TryGetValue(output, out position);
        s_Effort.TryGetValue(output, out effort);
        var now = DateTime.UtcNow;
        if (s_Since.TryGetValue(output, out since)) {
            position += effort * (now - since).TotalSeconds * StepsPerSecond;
        }
        s_Since[output] = now;
        return position;
    }
}
