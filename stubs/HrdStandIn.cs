// Stand-in for Ham Radio Deluxe (a Windows program): a TCP server on port 7809 that answers the
// queries that RadioHRD and RadioSupport/HRD.cs send, in the same framing. It serves one radio whose
// frequency in Hz is given on the command line and changed by typing a new one on the input.
// Build and run: mcs stubs/HrdStandIn.cs -out:HrdStandIn.exe && mono HrdStandIn.exe 14074000
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

static class HrdStandIn {
    static long s_Frequency;

    static void Main(string[] args) {
        s_Frequency = long.Parse(args[0]);
        var listener = new TcpListener(IPAddress.Loopback, 7809);
        listener.Start();
        Console.WriteLine("HRD stand-in on {0}, frequency {1} Hz; type a new frequency to change it",
            listener.LocalEndpoint, s_Frequency);
        new Thread(() => {
            while (true) {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
        string line;
        while ((line = Console.ReadLine()) != null) {
            long f;
            if (long.TryParse(line.Trim(), out f)) {
                s_Frequency = f;
                Console.WriteLine("frequency {0} Hz", f);
            }
        }
        Thread.Sleep(Timeout.Infinite);
    }

    // Each query: 4-byte little-endian length, 8 magic bytes, 4 zero bytes, UTF-16LE text, zeros.
    static void Serve(TcpClient client) {
        try {
            using (client) {
                var stream = client.GetStream();
                var reader = new BinaryReader(stream);
                while (true) {
                    int length = reader.ReadInt32();
                    var rest = reader.ReadBytes(length - 4);
                    var query = Encoding.Unicode.GetString(rest, 12, rest.Length - 12).TrimEnd('\0');
                    var text = Encoding.Unicode.GetBytes(Answer(query) + "\0\0");
                    var reply = new byte[16 + text.Length];
                    BitConverter.GetBytes(reply.Length).CopyTo(reply, 0);
                    Array.Copy(rest, 0, reply, 4, 8); // the magic bytes, as the query had them
                    text.CopyTo(reply, 16);
                    stream.Write(reply, 0, reply.Length);
                }
            }
        } catch (EndOfStreamException) {
        } catch (IOException) {
        }
    }

    static string Answer(string query) {
        if (query == "Get ID") { return "HRD stand-in"; }
        if (query == "Get Version") { return "5.0 stand-in"; }
        if (query == "Get Radios") { return "1:Stand-in radio"; }
        if (query == "[1] Get Frequency") { return s_Frequency.ToString(); }
        return "";
    }
}
