// Stand-in for the LP-100A wattmeter (a device): listens on a TCP port and answers each "P" with the
// 43-char packet that LP100A parses: ";" then power, Z, phase, ID, four more fields and the SWR,
// which it computes from Z and phase against 50 ohm.
// Build and run: mcs stubs/LP100AStandIn.cs -out:LP100AStandIn.exe && mono LP100AStandIn.exe 4001 100 75 20
// (port, power in W, |Z| in ohm, phase in degrees).
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading;

static class LP100AStandIn {
    static void Main(string[] args) {
        var c = CultureInfo.InvariantCulture;
        int port = int.Parse(args[0]);
        double power = double.Parse(args[1], c), z = double.Parse(args[2], c), phase = double.Parse(args[3], c);
        var load = Complex.FromPolarCoordinates(z, phase * Math.PI / 180);
        double rho = Complex.Abs((load - 50) / (load + 50));
        double swr = Math.Min(99.99, (1 + rho) / (1 - rho));
        var packet = string.Format(c, ";{0:0000.0},{1:000.00},{2:+00.00;-00.00},1,0,0,0,0,{3:00.00}",
            power, z, phase, swr);
        packet += ",".PadRight(43 - packet.Length, '0');
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("LP-100A stand-in on {0}, answering P with {1}", listener.LocalEndpoint, packet);
        while (true) {
            var client = listener.AcceptTcpClient();
            Console.WriteLine("link from {0}", client.Client.RemoteEndPoint);
            new Thread(() => {
                try {
                    using (client) {
                        var stream = client.GetStream();
                        var reply = Encoding.ASCII.GetBytes(packet);
                        int b;
                        while ((b = stream.ReadByte()) >= 0) {
                            if (b == 'P') {
                                stream.Write(reply, 0, reply.Length);
                            }
                        }
                    }
                } catch (Exception) {
                }
            }) { IsBackground = true }.Start();
        }
    }
}
